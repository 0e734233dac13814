/*
 * A WPF panel that lists a Wii manager's devices as WiiRemoteControl rows and shows the subsystem
 * error box. Assigning WiiManager subscribes to status events, builds the rows and wires the
 * Refresh button. A refresh disables the button, and a background thread calls scanForDevices with
 * the last row index that asked to connect. The thread then dispatches afterRefresh to the UI
 * thread to rebuild the rows. tryConnectDevice runs a Bluetooth scan behind a modal dialog, and
 * when a wiimote is found it starts a two-second one-shot timer that triggers a refresh.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using LE.Model;
using LE.Model.Wii;

namespace LE2.View.Config
{
    public partial class WiiConfigControl : System.Windows.Controls.UserControl
    {
        private System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// Holds -1 until a row calls tryConnectDevice. After that it keeps that row's index for
        /// every later scanForDevices call.
        /// </summary>
        private int m_newWiimoteIndex = -1;
        /// <summary>
        /// Written by the scan thread and read on the UI thread once the dialog closes.
        /// </summary>
        private bool m_newWiimoteFound;
        private IConsole m_console;
        private WiiManager m_manager;

        public WiiConfigControl(LE.Model.IConsole console)
        {
            InitializeComponent();
            m_console = console;
            errorBox.Visibility = System.Windows.Visibility.Collapsed;
            m_refreshTimer.Interval = 2000;
            m_refreshTimer.Tick += new System.EventHandler(m_refreshTimer_Tick);
        }

        /// <summary>
        /// The Refresh click is wired here rather than in the constructor, so it cannot fire before
        /// a manager exists.
        /// </summary>
        public WiiManager WiiManager
        {
            set
            {
                m_manager = value;
                m_manager.Status.OnEvent += new SubsystemStatus.OnEventHandler(Status_OnEvent);
                m_manager.Status.OnEventCleared += new SubsystemStatus.OnEventClearedHandler(Status_OnEventCleared);
                populate();
                refreshBtn.Click += new System.Windows.RoutedEventHandler(refreshBtn_Click);
            }
        }

        public IConsole Console
        { get { return m_console; } }

        private void Status_OnEventCleared(SubsystemStatus.Event e)
        {
            updateStatus();
        }

        private void Status_OnEvent(SubsystemStatus.Event e)
        {
            updateStatus();
        }

        /// <summary>
        /// Status events may arrive on any thread, so the call is re-posted to the dispatcher and
        /// the off-thread call returns without touching controls.
        /// </summary>
        private void updateStatus()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(() => {
                    updateStatus();
                }));

                return;
            }

            if (m_manager.Status.HasErrors)
            {
                errorText.Text = m_manager.Status.ToString();
                errorBox.Visibility = System.Windows.Visibility.Visible;
            }
            else
                errorBox.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Each old row gets Device set to null first, which removes its device subscriptions, so
        /// discarded rows stop reacting. A row's index is its position in Devices and comes back
        /// through tryConnectDevice.
        /// </summary>
        private void populate()
        {
            foreach (object o in deviceList.Children)
                ((WiiRemoteControl)o).Device = null;

            deviceList.Children.Clear();

            int index = 0;
            foreach (WiiManager.WiiDevice d in m_manager.Devices)
            {
                WiiRemoteControl wc = new WiiRemoteControl(index, this);
                wc.Device = d;
                deviceList.Children.Add(wc);
                index++;
            }

            updateStatus();
        }

        private void refreshBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            refresh();
        }

        /// <summary>
        /// Only starting the thread is inside this try. Scan failures are caught in refreshThread.
        /// The button stays disabled until afterRefresh re-enables it.
        /// </summary>
        private void refresh()
        {
            refreshBtn.IsEnabled = false;
            refreshBtn.Content = "Refreshing...";

            try
            {
                System.Threading.Thread th = new System.Threading.Thread(new System.Threading.ThreadStart(() => {
                    refreshThread();
                }));

                th.IsBackground = true;
                th.Start();
            }
            catch (Exception x)
            {
                m_console.EventHandler.onError("Error resfreshing Wiimotes", x);
            }
        }

        /// <summary>
        /// Runs on a background thread. The finally block always posts afterRefresh, so the rows
        /// are rebuilt and the button comes back even when the scan throws.
        /// </summary>
        private void refreshThread()
        {
            try
            {
                m_manager.scanForDevices(m_newWiimoteIndex);
            }
            catch (Exception x)
            {
                m_console.EventHandler.onError("Error resfreshing Wiimotes", x);
            }
            finally
            {
                Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => {
                    afterRefresh();
                }));
            }
        }

        private void afterRefresh()
        {
            populate();
            refreshBtn.IsEnabled = true;
            refreshBtn.Content = "Refresh";
        }

        /// <summary>
        /// ShowDialog blocks this UI call while the background thread scans with the shared
        /// WorkProgress. m_newWiimoteFound is read only after the dialog returns.
        /// </summary>
        public void tryConnectDevice(int index)
        {
            m_newWiimoteIndex = index;

            try
            {
                LE.Model.WorkProgress wp = new LE.Model.WorkProgress();
                wp.Title = "Looking for new wiimote...";
                wp.SubTitle = "";

                ScanWiimoteDevicesForm dlg = new ScanWiimoteDevicesForm(wp);

                System.Threading.Thread th = new System.Threading.Thread(new System.Threading.ThreadStart(() => {
                    scanForNewBluetoothDevicesThread(wp);
                }));
                th.IsBackground = true;
                th.Start();
                dlg.ShowDialog();

                if(m_newWiimoteFound)
                {
                    m_console.EventHandler.onInfo("Hooray! Wiimote Connected.", "");
                    m_refreshTimer.Start();
                }
                else
                    m_console.EventHandler.onInfo("No Wiimote Found.", "Make sure to press the 1 and 2 wiimote buttons to put it in discovery mode.");
            }
            catch (Exception x)
            {
                m_console.EventHandler.onError("Error scanning for new Wiimotes", x);
            }
        }

        private void scanForNewBluetoothDevicesThread(LE.Model.WorkProgress wp)
        {
            try
            {
                // Reset first so that an exception from the scan leaves the flag false.
                m_newWiimoteFound = false;
                m_newWiimoteFound = m_manager.scanForNewBluetoothDevices(wp);
            }
            catch (Exception x)
            {
                m_console.EventHandler.onError("Error scanning for new Wiimotes", x);
            }
        }

        /// <summary>
        /// Stopping before refresh makes each Start produce exactly one refresh.
        /// </summary>
        private void m_refreshTimer_Tick(object sender, System.EventArgs e)
        {
            m_refreshTimer.Stop();
            refresh();
        }
    }
}
