/*
 * A WPF panel for editing OSC input and output settings. setModel must run before the controls are
 * used; the handlers attached in the constructor read the managers it stores. setModel copies the
 * model values into the UI, hooks the edit handlers and configures two NetworkSelectorControls
 * whose PortChange and AdapterChange write back to the managers and report errors through the main
 * view. Checkbox and text handlers write straight into the input manager or the output universe,
 * and PreferencesChanged from either manager refreshes the UI on the dispatcher. Buttons open
 * modal mapping or extra-output dialogs, or at most one modeless message monitor per direction.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using LE.Model;
using LE.View;
using LE2.Model.OSC;
using LE2.View.Config.OSC;
namespace LE2.View.Config
{
    /// <summary>
    /// Interaction logic for OSCConfigControl.xaml
    /// </summary>
    public partial class OSCConfigControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Open monitor windows; each is null while none is open, and its Closed handler resets it
        /// so the next click creates a new one.
        /// </summary>
        MessageWindow m_inputMessageWindow;
        MessageWindow m_outputMessageWindow;

        LE2.Model.OSC.OSCInputManager m_inputManager;
        LE2.Model.OSC.OSCOutputManager m_outputManager;

        LE.Model.IConsole m_console;
        LE.View.IMainView m_view;

        public OSCConfigControl(LE.View.IMainView view)
        {
            InitializeComponent();

            m_view = view;

            inputNetworkSelector.Title = "Input";
            // Only the input selector offers the manager's AnyAdapter entry.
            inputNetworkSelector.AllowTheAnyAdapter = true;
            outputNetworkSelector.Title = "Output";

            this.IsVisibleChanged += control_IsVisibleChanged;

            saveChannelsBox.Click += new RoutedEventHandler(SaveChannelsBox_Click);
            sendFeedbackBox.Click += new RoutedEventHandler(SendFeedbackBox_Click);
            feedbackPortBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(FeedbackPortBox_ValueChanged);
            inputMonitorBtn.Click += new RoutedEventHandler(inputMonitorBtn_Click);
            inputMappingBtn.Click += inputMappingBtn_Click;

            outputMonitorBtn.Click += new RoutedEventHandler(outputMonitorBtn_Click);

            extraOutputsBtn.Click += extraOutputsBtn_Click;

            feedbackSendAllBox.Text = "address to request all mapped values: /lj/osc/sendMeAllMappedValues";
        }

        private void FeedbackPortBox_ValueChanged(NumericEntryControl control)
        {
            m_inputManager.FeedbackPort = (int)feedbackPortBox.Value;
        }

        private void SendFeedbackBox_Click(object sender, RoutedEventArgs e)
        {
            m_inputManager.SendFeedback = sendFeedbackBox.IsChecked.Value;
        }

        private void SaveChannelsBox_Click(object sender, RoutedEventArgs e)
        {
            m_inputManager.SaveChannelsToProjectFile = saveChannelsBox.IsChecked.Value;
        }

        private void outputMonitorBtn_Click(object sender, RoutedEventArgs e)
        {
            // A second click only brings the existing monitor to the front.
            if (m_outputMessageWindow != null)
            {
                ViewConstants.makeSureWindowIsFocused(m_outputMessageWindow);
                return;
            }

            m_outputMessageWindow = showMessageWindow(m_outputManager, "Outgoing OSC Messages");
            // This handler only clears the field; showMessageWindow's own Closed handler
            // unsubscribes from the message log.
            EventHandler handler = null;
            handler = delegate (object s, EventArgs args)
            {
                m_outputMessageWindow = null;
            };
            m_outputMessageWindow.Closed += handler;
        }

        private void inputMonitorBtn_Click(object sender, RoutedEventArgs e)
        {
            if (m_inputMessageWindow != null)
            {
                ViewConstants.makeSureWindowIsFocused(m_inputMessageWindow);
                return;
            }

            m_inputMessageWindow = showMessageWindow(m_inputManager, "Incoming OSC Messages");
            EventHandler handler = null;
            handler = delegate (object s, EventArgs args)
            {
                m_inputMessageWindow = null;
            };
            m_inputMessageWindow.Closed += handler;
        }

        /// <summary>
        /// Subscribes a closure that appends each logged message to the new window, and removes it
        /// on close so a closed window stops receiving messages. Show is modeless, so this returns
        /// at once.
        /// </summary>
        private MessageWindow showMessageWindow(LE2.Model.OSC.OSCManager mng, string title)
        {
            MessageWindow window = new MessageWindow();
            OSCManager.MessageLogHandler handler = delegate (string msg)
            {
                window.addMessage(msg);
            };
            mng.MessageLog += handler;
            EventHandler windowClosedHandler = delegate (object sender, EventArgs args)
            {
                mng.MessageLog -= handler;
            };
            window.Closed += windowClosedHandler;
            window.Owner = m_view.MainWindow;
            window.Title = title;
            window.Show();
            return window;
        }

        /// <summary>
        /// ShowDialog blocks until the mapping window is closed.
        /// </summary>
        private void inputMappingBtn_Click(object sender, RoutedEventArgs e)
        {
            new OSCMappingWindow(m_inputManager, m_view)
            {
                Owner = m_view.MainWindow
            }.ShowDialog();
        }

        private void extraOutputsBtn_Click(object sender, RoutedEventArgs e)
        {
            new OSCExtraOutputsWindow(m_outputManager)
            {
                Owner = m_view.MainWindow
            }.ShowDialog();
        }

        /// <summary>
        /// Each time the panel becomes visible, the output adapter and the three feedback settings
        /// are reloaded from the model, picking up changes made while it was hidden.
        /// </summary>
        void control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                // Goes through the Adapter setter, so a different adapter queues a deferred
                // AdapterChange that writes it back to the universe.
                outputNetworkSelector.Adapter = m_outputManager.Universe.CurNetworkAdapter;
                saveChannelsBox.IsChecked = m_inputManager.SaveChannelsToProjectFile;
                sendFeedbackBox.IsChecked = m_inputManager.SendFeedback;
                feedbackPortBox.Value = m_inputManager.FeedbackPort;
            }
        }

        public void setModel(LE2.Model.OSC.OSCInputManager inputManager, LE2.Model.OSC.OSCOutputManager outputManager, LE.Model.IConsole console)
        {
            m_inputManager = inputManager;
            m_outputManager = outputManager;

            m_inputManager.PreferencesChanged += M_inputManager_PreferencesChanged;
            m_outputManager.PreferencesChanged += M_outputManager_PreferencesChanged;
            m_console = console;

            // Runs before the destination, broadcast, bundles and prefix handlers are attached, so
            // filling those controls does not write back through them. The prefix handler is still
            // called directly inside updateFromModel.
            updateFromModel();

            destinationIp.TextChanged += new TextChangedEventHandler(destinationIp_TextChanged);

            broadcastBox.Click += new RoutedEventHandler(broadcastBox_Click);
            bundlesBox.Click += new RoutedEventHandler(bundlesBox_Click);

            prefixBox.TextChanged += prefixBox_TextChanged;

            // The preferences are set before Adapter and init, so the first rebuild in init
            // matches them.
            inputNetworkSelector.PreferredMAC = inputManager.PreferredNetworkAdapterMAC;
            inputNetworkSelector.PreferredIP = inputManager.PreferredNetworkAdapterIP;
            inputNetworkSelector.DefaultPort = 9001;
            // Set before PortChange is subscribed, so the initial value is not written back to the
            // manager.
            inputNetworkSelector.Port = inputManager.Port;
            inputNetworkSelector.Adapter = inputManager.CurNetworkAdapter;
            inputNetworkSelector.init(console.NetworkAdapterManager, m_view);
            inputNetworkSelector.PortChange += inputNetworkSelector_PortChange;
            inputNetworkSelector.AdapterChange += inputNetworkSelector_AdapterChange;

            outputNetworkSelector.PreferredMAC = outputManager.PreferredNetworkAdapterMAC;
            outputNetworkSelector.PreferredIP = outputManager.PreferredNetworkAdapterIP;
            outputNetworkSelector.DefaultPort = 9002;
            outputNetworkSelector.Port = outputManager.Universe.Port;
            outputNetworkSelector.Adapter = outputManager.Universe.CurNetworkAdapter;
            outputNetworkSelector.init(console.NetworkAdapterManager, m_view);
            outputNetworkSelector.PortChange += outputNetworkSelector_PortChange;
            outputNetworkSelector.AdapterChange += outputNetworkSelector_AdapterChange;
        }

        /// <summary>
        /// setModel passes false because it sets the ports itself; PreferencesChanged passes true.
        /// A port is assigned only when it differs, since the Port setter raises PortChange, which
        /// writes the value back to the manager.
        /// </summary>
        private void updateFromModel(bool updatePorts = false)
        {
            saveChannelsBox.IsChecked = m_inputManager.SaveChannelsToProjectFile;
            sendFeedbackBox.IsChecked = m_inputManager.SendFeedback;
            feedbackPortBox.Value = m_inputManager.FeedbackPort;
            prefixBox.Text = m_outputManager.Universe.Prefix;
            broadcastBox.IsChecked = m_outputManager.Universe.Broadcast;
            bundlesBox.IsChecked = m_outputManager.Universe.UseBundles;
            outputNetworkSelector.BroadcastAddressVisible = m_outputManager.Universe.Broadcast;
            destinationIp.Text = m_outputManager.Universe.DestinationIp;
            destinationIp.IsEnabled = !m_outputManager.Universe.Broadcast;

            // Called directly to refresh the format example and store the trimmed prefix in the
            // universe.
            prefixBox_TextChanged(null, null);

            if (updatePorts)
            {
                if (inputNetworkSelector.Port != m_inputManager.Port)
                {
                    inputNetworkSelector.Port = m_inputManager.Port;
                }
                if (outputNetworkSelector.Port != m_outputManager.Universe.Port)
                {
                    outputNetworkSelector.Port = m_outputManager.Universe.Port;
                }
            }
        }

        private void M_outputManager_PreferencesChanged(object sender, EventArgs e)
        {
            // Queues the refresh on the panel's dispatcher thread instead of running it inside the
            // manager's event.
            this.Dispatcher.BeginInvoke(new System.Action(delegate ()
            {
                updateFromModel(true);
            }));
        }

        private void M_inputManager_PreferencesChanged(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(new System.Action(delegate ()
            {
                updateFromModel(true);
            }));
        }

        void inputNetworkSelector_AdapterChange(NetworkAdapter adapter)
        {
            m_inputManager.CurNetworkAdapter = adapter;
            // Adapter errors are shown only while the panel is visible, because adapter changes
            // also arrive from list rebuilds and from setModel. Port errors are shown regardless.
            if (this.IsVisible && m_inputManager.Status.HasErrors)
            {
                m_view.EventHandler.onError("Unable to change network adapter", m_inputManager.Status.ToString());
            }
        }

        void inputNetworkSelector_PortChange(int port)
        {
            m_inputManager.Port = port;
            if (m_inputManager.Status.HasErrors)
            {
                m_view.EventHandler.onError("Unable to change port", m_inputManager.Status.ToString());
            }
        }

        void outputNetworkSelector_AdapterChange(NetworkAdapter adapter)
        {
            m_outputManager.Universe.CurNetworkAdapter = adapter;
            if (this.IsVisible && m_outputManager.Status.HasErrors)
            {
                m_view.EventHandler.onError("Unable to change network adapter", m_outputManager.Status.ToString());
            }
        }

        void outputNetworkSelector_PortChange(int port)
        {
            m_outputManager.Universe.Port = port;
            if (m_outputManager.Status.HasErrors)
            {
                m_view.EventHandler.onError("Unable to change port", m_outputManager.Status.ToString());
            }
        }

        /// <summary>
        /// A blank or whitespace prefix is ignored, so the universe keeps its previous prefix and
        /// the example stays unchanged. Example: " dmx " becomes prefix "dmx" and example
        /// "/dmx/start-dmx-address float0 float1...floatN".
        /// </summary>
        void prefixBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (prefixBox.Text.Trim().Length == 0) return;
            m_outputManager.Universe.Prefix = prefixBox.Text.Trim();
            formatExampleBox.Content = "/" + m_outputManager.Universe.Prefix + "/start-dmx-address float0 float1...floatN";
        }

        /// <summary>
        /// With broadcast on, the destination IP box is disabled and the selector shows its
        /// broadcast address.
        /// </summary>
        void broadcastBox_Click(object sender, RoutedEventArgs e)
        {
            m_outputManager.Universe.Broadcast = broadcastBox.IsChecked.Value;
            destinationIp.IsEnabled = !m_outputManager.Universe.Broadcast;
            outputNetworkSelector.BroadcastAddressVisible = m_outputManager.Universe.Broadcast;
        }

        void bundlesBox_Click(object sender, RoutedEventArgs e)
        {
            m_outputManager.Universe.UseBundles = bundlesBox.IsChecked.Value;
        }

        /// <summary>
        /// Each text change is written to the universe as typed.
        /// </summary>
        void destinationIp_TextChanged(object sender, TextChangedEventArgs e)
        {
            m_outputManager.Universe.DestinationIp = destinationIp.Text;
        }
    }
}
