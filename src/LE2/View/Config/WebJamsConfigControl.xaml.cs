/*
 * A WPF panel that displays and edits the settings of a WebJams manager. It offers a
 * Connect/Disconnect toggle, a status light, ping, FPS and waiting-line readouts, one connection
 * light per player, and the password, close-location and base-URL settings. The constructor only
 * wires events, so setModel must run before any handler or tick touches m_manager. While the panel
 * is visible, a one-second timer calls updateStatus, which rereads everything from the manager.
 * Each save button is enabled by an edit to its fields and disabled again only after its save
 * succeeds.
 */
using System;
using System.Windows.Controls;

using LE2.Model;

namespace LE2.View.Config
{
    public partial class WebJamsConfigControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Polls the manager for status changes. It is a Windows Forms timer, so Tick is raised on
        /// the thread that created it and updateStatus can touch controls directly.
        /// </summary>
        private System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();

        private LE.View.IMainView m_view;
        private LE2.Model.WebJamsManager m_manager;

        /// <summary>
        /// The view is kept only to report save errors. Both save buttons start disabled until the
        /// user edits something.
        /// </summary>
        public WebJamsConfigControl(LE.View.IMainView view)
        {
            InitializeComponent();
            m_view = view;
            statusControl.ToolTipTitle = "WebJams";

            connectBtn.Click += new System.Windows.RoutedEventHandler(connectBtn_Click);

            // The timer is configured here but only started when the control becomes visible.
            m_refreshTimer.Interval = 1000;
            m_refreshTimer.Tick += new System.EventHandler(m_refreshTimer_Tick);

            saveSecurityBtn.IsEnabled = false;
            saveSecurityBtn.Click += new System.Windows.RoutedEventHandler(saveSecurityBtn_Click);
            passwordBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(passwordBox_TextChanged);
            validateCloseLocationBox.Click +=new System.Windows.RoutedEventHandler(validateCloseLocationBox_Click);

            saveBaseUrlBtn.Click += new System.Windows.RoutedEventHandler(saveBaseUrlBtn_Click);
            saveBaseUrlBtn.IsEnabled = false;
            baseUrlBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(baseUrlBox_TextChanged);
            baseUrlBox.KeyDown += new System.Windows.Input.KeyEventHandler(baseUrlBox_KeyDown);

            this.IsVisibleChanged +=new System.Windows.DependencyPropertyChangedEventHandler(WebJamsConfigControl_IsVisibleChanged);
        }

        /// <summary>
        /// Polling runs only while the panel is shown, so a hidden panel costs nothing.
        /// </summary>
        private void WebJamsConfigControl_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
                m_refreshTimer.Start();
            else
                m_refreshTimer.Stop();
        }

        /// <summary>
        /// Toggles the connection. AutoStart is set to the state the user just chose: true after
        /// start, false after stop. The status is refreshed immediately instead of waiting up to
        /// one tick.
        /// </summary>
        private void connectBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (m_manager.IsConnected)
            {
                m_manager.stop();
                m_manager.AutoStart = false;
            } else
            {
                m_manager.start();
                m_manager.AutoStart = true;
            }

            updateStatus();
        }

        /// <summary>
        /// Visibility is checked again here so that a tick arriving after the panel is hidden does
        /// nothing.
        /// </summary>
        private void m_refreshTimer_Tick(object sender, System.EventArgs e)
        {
            if (!this.IsVisible)
                return;

            updateStatus();
        }

        /// <summary>
        /// Each player gets one light, labelled 1..NbPlayers. updateStatus pairs the lights with
        /// 0-based player indexes in the same order.
        /// </summary>
        public void setModel(WebJamsManager manager)
        {
            m_manager = manager;
            sessionBox.Text = manager.SessionId;
            manager.Status.OnEventCleared += new LE.Model.SubsystemStatus.OnEventClearedHandler(Status_OnEventCleared);
            for (int i=0; i<manager.NbPlayers; i++)
                connectionPanel.Children.Add(new ActiveStatusControl(i+1, "Connected.", "Not connected."));
            
            // Filling the boxes raises TextChanged, which enables the save buttons. They are
            // therefore disabled again below, so loading values does not count as an unsaved edit.
            passwordBox.Text = m_manager.Password;
            validateCloseLocationBox.IsChecked = m_manager.ValidateCloseLocation;
            saveSecurityBtn.IsEnabled = false;

            baseUrlBox.Text = m_manager.BaseUrl;
            saveBaseUrlBtn.IsEnabled = false;

            updateStatus();
        }

        private void Status_OnEventCleared(LE.Model.SubsystemStatus.Event e)
        {
            updateStatus();
        }

        /// <summary>
        /// The error state wins over connected. For example, a connected manager with errors shows
        /// the error light and the error text. The per-player loop assumes connectionPanel holds
        /// only the ActiveStatusControls added in setModel, in player order.
        /// </summary>
        private void updateStatus()
        {
            if (m_manager.Status.HasErrors)
            {
                statusControl.Status = DeviceStatusControl.EStatus.error;
                statusControl.ToolTipText = m_manager.Status.Error.ToString();
            } else if (m_manager.IsConnected)
            {
                statusControl.Status = DeviceStatusControl.EStatus.connected;
                statusControl.ToolTipText = "WebJams is on!";
            } else
            {
                statusControl.Status = DeviceStatusControl.EStatus.disconnected;
                statusControl.ToolTipText = "WebJams isn't running. Enter a session to begin.";
            }

            if (m_manager.IsConnected)
            {
                connectBtn.Content = "Disconnect";
                statusContainer.Visibility = System.Windows.Visibility.Visible;
            } else
            {
                connectBtn.Content = "Connect";
                // Hidden, not Collapsed, so the readouts keep their layout space while
                // disconnected.
                statusContainer.Visibility = System.Windows.Visibility.Hidden;
            }

            string waitingLineLabel = "";
            // Examples: 3 gives "3 players waiting.", 1 gives "1 player waiting.", and 0 or
            // anything lower gives "No player waiting.".
            if (m_manager.WaitingLineTotal > 1)
                waitingLineLabel = m_manager.WaitingLineTotal.ToString() + " players waiting.";
            else if (m_manager.WaitingLineTotal == 1)
                waitingLineLabel = "1 player waiting.";
            else
                waitingLineLabel = "No player waiting.";

            pingBox.Content = m_manager.Ping.ToString() + " ms.";
            fpsBox.Content = m_manager.FPS.ToString();
            waitingLineTotalBox.Content = waitingLineLabel;

            int i = 0;
            foreach(object o in connectionPanel.Children)
            {
                ((ActiveStatusControl)o).IsActive = m_manager.isPlayerConnected(i);
                i++;
            }
        }

        /// <summary>
        /// Both security fields go to the manager before saving, so after a failed save the manager
        /// still holds the new values. The button stays enabled so the user can retry.
        /// </summary>
        private void saveSecurityBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            m_manager.Password = passwordBox.Text;
            m_manager.ValidateCloseLocation = validateCloseLocationBox.IsChecked.Value;

            try
            {
                m_manager.saveJamInfo();
                saveSecurityBtn.IsEnabled = false;
            } catch(Exception x)
            {
                m_view.EventHandler.onError("Error saving jam", x);
            }
        }

        private void validateCloseLocationBox_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            saveSecurityBtn.IsEnabled = true;
        }

        private void passwordBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            saveSecurityBtn.IsEnabled = true;
        }

        private void baseUrlBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            saveBaseUrlBtn.IsEnabled = true;
        }

        /// <summary>
        /// Enter commits the URL. Handled stops the key from bubbling further. A save happens only
        /// when there is an unsaved edit, and the null arguments are fine because the click handler
        /// ignores them.
        /// </summary>
        private void baseUrlBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                e.Handled = true;

                if (saveBaseUrlBtn.IsEnabled)
                    saveBaseUrlBtn_Click(null, null);
            }
        }

        /// <summary>
        /// The button is disabled only if the BaseUrl setter does not throw. A rejected URL leaves
        /// it enabled and reports the error through the view.
        /// </summary>
        private void saveBaseUrlBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                m_manager.BaseUrl = baseUrlBox.Text;
                saveBaseUrlBtn.IsEnabled = false;
            } catch(Exception x)
            {
                m_view.EventHandler.onError("Error setting webjams server url", x);
            }
        }
    }
}
