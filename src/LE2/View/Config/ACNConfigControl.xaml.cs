/*
 * Configuration panel for the sACN server. It shows the server's settings in WPF controls and
 * writes each user edit straight back to the ACNServer: universe offsets, priority, frame
 * optimisation, sync, input subscriptions, per-universe unicast targets and the network adapter.
 * setModel must run before the control is first shown, because the visibility handler calls
 * doLateInit, which uses m_server to build the per-universe rows and subscribe to server events.
 * While the panel is visible, a one-second timer polls the server for per-universe activity.
 * Preference changes raised by the server are queued to the dispatcher and applied again through
 * updateFromModel.
 */
using LE.Model;
using LE2.Model.ACN;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LE2.View.Config
{
	/// <summary>
	/// Logique d'interaction pour ACNConfigControl.xaml
	/// </summary>
	public partial class ACNConfigControl : UserControl
    {
        private ACNServer m_server;
        private IConsole m_console;
        private LE.View.IMainView m_view;

        /// <summary>
        /// Set while updateFromModel pushes model values into the widgets, so
        /// PriorityBox_SelectionChanged can tell code-driven changes from user ones and does not
        /// mark the project modified.
        /// </summary>
        private bool m_isRefreshing = false;
        /// <summary>
        /// One row per output universe, in universe order; a non-empty list also tells doLateInit
        /// that initialisation has already run.
        /// </summary>
        private List<ACNUniverseControl> m_universeControls = new List<ACNUniverseControl>();
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread's message loop; doLateInit configures it
        /// and the visibility handler starts and stops it.
        /// </summary>
        private System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();

        public ACNConfigControl(LE.View.IMainView view)
        {
            InitializeComponent();

            this.networkSelector.PortVisible = false;
            this.networkSelector.Title = "Network";

            // The offset boxes are 1-based for display while the model stores 0-based offsets;
            // updateFromModel and the ValueChanged handlers convert between the two.
            inputOffsetBox.MinValue = 1;
            inputOffsetBox.MaxValue = ACNServer.ACN_LAST_UNIVERSE_INDEX;

            outputOffsetBox.MinValue = 1;
            outputOffsetBox.MaxValue = ACNServer.ACN_LAST_UNIVERSE_INDEX;

            optimizeFrames.Click += OptimizeFrames_Click;


            priorityBox.SelectionChanged += PriorityBox_SelectionChanged;

            sendSync.Click += SendSync_Click;

            m_view = view;
            // Heavy initialisation waits until the control is first shown.
            this.IsVisibleChanged += ACNConfigControl_IsVisibleChanged;
        }

        public void setModel(ACNServer server, IConsole console)
        {
            m_server = server;
            m_console = console;

            // The server's preferred MAC and IP and its current adapter are handed to the selector
            // before init, so the selector starts from the server's current choice.
            this.networkSelector.PreferredMAC = m_server.PreferredNetworkAdapterMAC;
            this.networkSelector.PreferredIP = m_server.PreferredNetworkAdapterIP;
            this.networkSelector.Adapter = m_server.CurNetworkAdapter;

            this.networkSelector.init(m_console.NetworkAdapterManager, m_view);
            // Adapter picks made in the selector go straight to the server.
            this.networkSelector.AdapterChange += networkSelector_AdapterChange;
        }

        /// <summary>
        /// We use the fact that controls are not rendered to optimize the load time of the app.
        /// Because this ACNConfigControl is not visible most of the time, we do
        /// initialization as late as possible to reduce the loading time of the app.
        /// </summary>
        private void doLateInit()
        {
            // Run-once guard: once populateUniverses has added rows, later visibility changes skip
            // all of this, so controls and event handlers are not added twice.
            if (m_universeControls.Count > 0)
                return;

            // create all the output and input indicator status controls 
            for (int i = 0; i < ACNServer.ACN_OUT_UNIVERSES; i++)
            {
                // Output indicators up to index 31 get a 1-pixel bottom margin; later ones get
                // none.
                this.outputStatsContainer.Children.Add(new ActiveStatusControl(i + 100, "Sending.", "Not sending.")
                        { Margin = (i < 32) ? new Thickness(2, 0, 2, 1) : new Thickness(2, 0, 2, 0) });
            }

            for (int i = 0; i < ACNServer.ACN_IN_UNIVERSES; i++)
            {
                this.intputStatsContainer.Children.Add(new ActiveStatusControl(i + 1000, "Receiving.", "Not receiving."));

                // add the subscription checkbox
                CheckBox box = new CheckBox();
                box.Width = 20; box.Height = 20; box.Margin = new Thickness(2, 0, 2, 0);
                // The 0-based input universe index is stored in Tag so subscribeBox_Click knows
                // which universe to toggle.
                box.Tag = i;
                box.IsChecked = m_server.isInputUniverseSubscribed(i);
                box.Click += subscribeBox_Click;

                this.intputSubscribedContainer.Children.Add(box);
            }

            // The offset handlers are attached only now because updateUniverseIndicators, which
            // they call, indexes the status controls and universe rows created above.
            inputOffsetBox.ValueChanged += inputOffsetBox_ValueChanged;
            outputOffsetBox.ValueChanged += outputOffsetBox_ValueChanged;

            populateUniverses();

            // The model is pushed into every widget first; PreferencesChanged is subscribed
            // afterwards, once every control that updateFromModel touches exists.
            updateFromModel();

            m_server.PreferencesChanged += M_server_PreferencesChanged;

            // Ticks every 1000 ms once the visibility handler starts the timer.
            m_refreshTimer.Interval = 1000;
            m_refreshTimer.Tick += m_refreshTimer_Tick;
        }

        private void M_server_PreferencesChanged(object sender, System.EventArgs e)
        {
            // Queued on the control's dispatcher so widgets are only touched on the UI thread,
            // whichever thread raises the event.
            this.Dispatcher.BeginInvoke(new System.Action(() => updateFromModel()));
        }

        private void OptimizeFrames_Click(object sender, RoutedEventArgs e)
        {
            m_view.forceIsProjectModified();

            // The checkbox is the inverse of AlwaysSend: checked means frames are optimised, so
            // AlwaysSend becomes false.
            m_server.AlwaysSend = !this.optimizeFrames.IsChecked.Value;
        }

        private void updateSelectedPriority()
        {
            // Picks the ComboBoxItem whose Tag converts to the server's Priority; if no tag
            // matches, FirstOrDefault yields null and the selection is cleared.
            this.priorityBox.SelectedItem = 
                this.priorityBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => System.Convert.ToUInt32(i.Tag) == m_server.Priority);
        }

        private void PriorityBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes made by updateSelectedPriority during updateFromModel.
            if (m_isRefreshing)
                return;

            m_view.forceIsProjectModified();

            ComboBoxItem item = this.priorityBox.SelectedItem as ComboBoxItem;
            // The item is null when the selection was cleared, in which case the priority is left
            // as it was.
            if (item != null)
                m_server.Priority = System.Convert.ToByte(item.Tag);
        }

        private void SendSync_Click(object sender, RoutedEventArgs e)
        {
            m_server.SendSync = this.sendSync.IsChecked.Value;
            m_view.forceIsProjectModified();

            // Turning sync off shows a notice; turning it on does not.
            if (!m_server.SendSync)
            {
                m_view.EventHandler.onInfo("sACN Sync Off", "The lights may not respond for a few seconds, until they switch the sync mode off.");
            }
        }

        private void updateFromModel()
        {
            // Must be reset at the end, because every widget touched between here and there may
            // fire handlers that check this flag.
            m_isRefreshing = true;

            // For example, an OutputUniverseOffset of 4 shows as 5 in the box.
            this.inputOffsetBox.Value = m_server.InputUniverseOffset + 1;
            this.outputOffsetBox.Value = m_server.OutputUniverseOffset + 1;

            this.optimizeFrames.IsChecked = !m_server.AlwaysSend;
            this.sendSync.IsChecked = m_server.SendSync;

            updateSelectedPriority();

            // Relies on the checkboxes created in doLateInit, stored in input-universe order.
            for (int i = 0; i < ACNServer.ACN_IN_UNIVERSES; i++)
            {
                (this.intputSubscribedContainer.Children[i] as CheckBox).IsChecked = m_server.isInputUniverseSubscribed(i);
            }

            updateIPAddresses();

            foreach (ACNUniverseControl control in m_universeControls)
                control.updateFromModel();

            // Relabels the indicators and rows, since the offsets may have changed.
            updateUniverseIndicators();

            m_isRefreshing = false;
        }

        private void subscribeBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox box = (sender as CheckBox);
            // Tag was set to the input universe index when the box was created.
            int universeId = (int)box.Tag;

            m_server.setInputUniverseSubscribed(universeId, box.IsChecked.Value);
        }

        private void populateUniverses()
        {
            List<string> ips      = getAllAddresses();
            
            // Adds one row per output universe the server reports; every row gets the same address
            // list, so an address set on one universe can be picked on the others.
            for (int i = 0; i < m_server.NbOutUniverses; i ++)
            {
                ACNUniverseControl control = new ACNUniverseControl(m_server, i, ips);
                control.IPAddressChange += control_IPAddressChange;
                m_universeControls.Add(control);
                this.universesPanel.Children.Add(control);
            }
        }

        private void control_IPAddressChange(ACNUniverseControl control, string newAddress, bool isNew)
        {
            // Only an address the sender's list did not contain triggers a refresh; the sender is
            // skipped because it already shows the text the user entered.
            if (isNew)
                updateIPAddresses(control);
        }

        private void updateIPAddresses(ACNUniverseControl except = null)
        {
            // The list is rebuilt from the server so every row offers the same choices.
            List<string> ips = getAllAddresses();
            
            foreach (ACNUniverseControl control in m_universeControls)
            {
                if (control != except)
                    control.setIPAddresses(ips);
            }
        }

        /// <summary>
        /// Collects the distinct unicast targets across output universes as strings; universes
        /// whose address is null are skipped.
        /// </summary>
        private List<string> getAllAddresses()
        {
            List<string> ret = new List<string>();

            for (int i = 0;i < m_server.NbOutUniverses; i++)
            {
                System.Net.IPAddress ip = m_server.getUniverseUnicastAddress(i);
                if (ip != null && !ret.Contains(ip.ToString()))
                    ret.Add(ip.ToString());
            }

            ret.Sort();
            return ret;
        }

        private void networkSelector_AdapterChange(NetworkAdapter adapter)
        {
            m_server.CurNetworkAdapter = adapter;
        }

        void ACNConfigControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                doLateInit();
                // Read again each time the control appears, since the adapter may have changed
                // while it was hidden.
                this.networkSelector.Adapter = m_server.CurNetworkAdapter;
                m_refreshTimer.Start();
            }
            else
            {
                m_refreshTimer.Stop();
            }
        }

        private void m_refreshTimer_Tick(object sender, System.EventArgs e)
        {
            // Covers a tick that was already queued when the control was hidden.
            if (!this.IsVisible)
                return;
            
            updateStatus();
        }

        private void updateStatus()
        {
            // Refreshes only the active flags, relying on doLateInit having created the status
            // controls in index order.
            for (int i = 0; i < ACNServer.ACN_OUT_UNIVERSES; i++)
            {
                ((this.outputStatsContainer.Children[i]) as ActiveStatusControl).IsActive = m_server.isOutputUniverseActive(i);
            }

            for (int i = 0; i < ACNServer.ACN_IN_UNIVERSES; i++)
            {
                ((this.intputStatsContainer.Children[i]) as ActiveStatusControl).IsActive = m_server.isInputUniverseActive(i);
            }
        }

        private void outputOffsetBox_ValueChanged(NumericEntryControl control)
        {
            // Converts the 1-based box value back to the 0-based model offset: a box value of 5
            // stores 4.
            m_server.OutputUniverseOffset = (int)outputOffsetBox.Value - 1;
            updateUniverseIndicators();
        }

        private void inputOffsetBox_ValueChanged(NumericEntryControl control)
        {
            m_server.InputUniverseOffset = (int)inputOffsetBox.Value - 1;
            updateUniverseIndicators();
        }

        /// <summary>
        /// Labels are offset + i + 1: with OutputUniverseOffset 4, output row 0 reads U5 and row 2
        /// reads U7; input labels follow InputUniverseOffset the same way.
        /// </summary>
        private void updateUniverseIndicators()
        {
            // Output indicators
            for (int i = 0; i < ACNServer.ACN_OUT_UNIVERSES; i++)
            {
                ((this.outputStatsContainer.Children[i]) as ActiveStatusControl).Index = 
                    m_server.OutputUniverseOffset + i + 1;
                m_universeControls[i].DisplayedUniverseId = m_server.OutputUniverseOffset + i + 1;
            }

            // Input indicators
            for (int i = 0; i < ACNServer.ACN_IN_UNIVERSES; i++)
            {
                ((this.intputStatsContainer.Children[i]) as ActiveStatusControl).Index = m_server.InputUniverseOffset + i + 1;
            }
        }


  }
}
