/*
 * A single device row: name, status light, battery bar, and a connected or not-connected panel,
 * with hover storyboards. Display updates wait for the first render: OnRender sets m_isReady and
 * calls updateStatus, which returns early until then. The Device setter moves the status and
 * extension subscriptions from the old device to the new one. Connect asks the parent
 * WiiConfigControl to scan for this row's index, and Disconnect closes the device directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using LE.Model;
using LE.Model.Wii;

namespace LE2.View.Config
{
    public partial class WiiRemoteControl : System.Windows.Controls.UserControl
    {
        private int m_index;
        private LE.Model.Wii.WiiManager.WiiDevice m_device;
        private WiiConfigControl m_configControl;
        /// <summary>
        /// False until the first OnRender. Until then updateStatus does nothing, so updates
        /// requested during construction or before layout are dropped, and the first render applies
        /// the current state.
        /// </summary>
        private bool m_isReady;

        public WiiRemoteControl(int index, WiiConfigControl configControl)
        {
            InitializeComponent();
            // The bar's range matches a percentage, so Battery is shown as-is.
            battery.Minimum = 0;
            battery.Maximum = 100;
            m_index = index;
            m_configControl = configControl;
            connectBtn.Click += new System.Windows.RoutedEventHandler(connectBtn_Click);
            disconnectBtn.Click += new System.Windows.RoutedEventHandler(disconnectBtn_Click);
        }

        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            if(!m_isReady)
            {
                m_isReady = true;
                updateStatus();
            }
        }

        protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            BeginStoryboard((System.Windows.Media.Animation.Storyboard)FindResource("HoverOn"));
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            BeginStoryboard((System.Windows.Media.Animation.Storyboard)FindResource("HoverOff"));
        }

        /// <summary>
        /// Removing handlers with new delegate instances works because delegates compare equal by
        /// target and method. Setting null only detaches the row, which is what
        /// WiiConfigControl.populate uses before discarding rows.
        /// </summary>
        public LE.Model.Wii.WiiManager.WiiDevice Device
        {
            set
            {
                if(m_device != null)
                {
                    m_device.Status.OnEvent -= new LE.Model.SubsystemStatus.OnEventHandler(Status_OnEvent);
                    m_device.ExtensionChange -= new LE.Model.Wii.WiiManager.WiiDevice.ExtensionChangeHandler(m_device_ExtensionChange);
                }
                m_device = value;
                if (m_device == null)
                    return;

                m_device.Status.OnEvent += new LE.Model.SubsystemStatus.OnEventHandler(Status_OnEvent);
                m_device.ExtensionChange += new LE.Model.Wii.WiiManager.WiiDevice.ExtensionChangeHandler(m_device_ExtensionChange);

                updateStatus();
            }
        }

        /// <summary>
        /// The extension event is marshalled onto the dispatcher before refreshing, so the update
        /// runs on the UI thread.
        /// </summary>
        private void m_device_ExtensionChange(LE.Model.Wii.WiiManager.WiiDevice wm)
        {
            Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => {
                updateStatus();
            } ));
        }

        /// <summary>
        /// Both panels are hidden first, then at most one is shown. On error neither appears.
        /// Example: a connected device with Battery 73 sets the bar to 73 and the tooltip to
        /// "Battery: 73%".
        /// </summary>
        private void updateStatus()
        {
            if (!m_isReady)
                return;

            nameBox.Content = m_device.Name;
            statusControl.ToolTipTitle = m_device.Name;

            connectedPanel.Visibility = System.Windows.Visibility.Hidden;
            notConnectedPanel.Visibility = System.Windows.Visibility.Hidden;

            if(m_device.Status.HasErrors)
            {
                statusControl.Status = DeviceStatusControl.EStatus.error;
                statusControl.ToolTipText = m_device.Status.Error.ToString();
            } else
            if(m_device.IsConnected)
            {
                statusControl.Status = DeviceStatusControl.EStatus.connected;
                statusControl.ToolTipText = "Your wiimote is connected and working properly";
                connectedPanel.Visibility = System.Windows.Visibility.Visible;

                int nb = m_device.Battery;
                battery.Value = nb;
                batteryPanel.ToolTip = "Battery: " + nb.ToString() + "%";
            } else
            {
                statusControl.Status = DeviceStatusControl.EStatus.disconnected;
                statusControl.ToolTipText = "No wiimote detected";
                notConnectedPanel.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void Status_OnEvent(LE.Model.SubsystemStatus.Event e)
        {
            updateStatus();
        }

        public override string ToString()
        {
            return m_device.Name;
        }

        private void connectBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            m_configControl.tryConnectDevice(m_index);
        }

        /// <summary>
        /// A close failure is reported through the parent's console, and the row is refreshed
        /// either way.
        /// </summary>
        private void disconnectBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (m_device == null)
                return;

            try
            {
                m_device.close();
            }
            catch (System.Exception x)
            {
                m_configControl.Console.EventHandler.onError("Error disconnecting wiimote.", x);
            }

            updateStatus();
        }
    }
}
