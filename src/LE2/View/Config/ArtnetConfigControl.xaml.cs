/*
 * Configures and monitors an ArtnetManager's input and output servers: subnets, adapters and
 * ports, subscribed input universes, output options, and the list of known nodes. setModel must
 * run before the control is shown. It stores the manager and builds the per-universe indicators
 * and subscription boxes, which the other methods look up by universe number. While the control is
 * visible, a one-second timer refreshes the indicators and rebuilds the node list when node events
 * have arrived since the last rebuild. Node edits, removals and additions go to the manager, and
 * any failures are passed to the view's error handler.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using LE.Model;
using LE2.Model.Artnet;
using LE.View;
using LE;
using CheckBox = System.Windows.Controls.CheckBox;

namespace LE2.View.Config
{
    /// <summary>
    /// Interaction logic for ArtnetConfigControl.xaml
    /// </summary>
    public partial class ArtnetConfigControl : System.Windows.Controls.UserControl
    {
               
        LE.Model.IConsole m_console;
        IMainView m_view;
        ArtnetManager m_server;

        /// <summary>
        /// These are Windows Forms timers, so Tick runs on the UI thread and can touch the controls
        /// directly; intervals are in milliseconds.
        /// </summary>
        Timer m_refreshTimer = new Timer();
        Timer m_refreshNodesTimer = new Timer();

        /// <summary>
        /// Node events only increment m_nodeChangeVersion. updateStatus compares it with the
        /// handled version and rebuilds once, so several events between two ticks cost a single
        /// rebuild.
        /// </summary>
        long m_nodeChangeVersion = 0;
        long m_nodeChangeHandledversion = 0;

        public ArtnetConfigControl(IMainView view)
        {
            InitializeComponent();
            m_view = view;
            inputSubnetBox.MinValue = 0;
            inputSubnetBox.MaxValue = 15;
            inputSubnetBox.DecimalPlaces = 0;
            outputSubnetBox.MinValue = 0;
            outputSubnetBox.MaxValue = 14;
            outputSubnetBox.DecimalPlaces = 0;
            outputNetworkSelector.BroadcastAddressVisible = true;
            nodeListContainer.Visibility = Visibility.Collapsed;
            noNodesLabel.Visibility = Visibility.Collapsed;
            networkSelector.Title = "Input";
            outputNetworkSelector.Title = "Output";

            refreshNodeButton.Click += RefreshNodeButton_Click;
            addNodeButton.Click += AddNodeButton_Click;
            sendArtSync.Click += SendArtSync_Click;
            optimizeFrames.Click += OptimizeFrames_Click;

            m_refreshNodesTimer.Interval = 4000;
            m_refreshNodesTimer.Tick += M_refreshNodesTimer_Tick;
            m_refreshTimer.Interval = 1000;
            m_refreshTimer.Tick += M_refreshTimer_Tick;
            IsVisibleChanged += ArtnetConfigControl_IsVisibleChanged;
        }

        /// <summary>
        /// Called from a node row's remove button; this method does not change nodeList itself.
        /// </summary>
        public void removeNode(ArtnetNodeControl control)
        {
            try
            {
                m_server.removeNode(control.Node);
            }
            catch (Exception e)
            {
                m_view.EventHandler.onError("Error removing ArtNET node: " + control.Node.ToString(), e);
            }
        }

        public void editNode(ArtnetNodeControl control)
        {
            try
            {
                // The dialog edits a copy, so cancelling leaves the row's node unchanged. On OK
                // the edits are flagged as a manual entry, copied back into the same node object
                // the row holds, reported with modifyNode, and the row is redrawn.
                ArtnetServer.ArtnetServerNode node = new ArtnetServer.ArtnetServerNode();
                node.copyFrom(control.Node);
                EditArtnetNodeWindow edi = new EditArtnetNodeWindow(node);
                if (edi.show() != System.Windows.Forms.DialogResult.OK) return;
                node.isAManualEntry = true;
                control.Node.copyFrom(node);

                m_server.modifyNode(control.Node);

                control.updateFromNode();
            }
            catch (Exception e)
            {
                m_view.EventHandler.onError("Unable to edit ArtNET Node", e);
            }
        }

        private void M_refreshTimer_Tick(object sender, EventArgs e)
        {
            // Also called directly with null arguments when the control becomes visible.
            if (!IsVisible) return;

            updateStatus();
        }

        void updateStatus()
        {
            // The list is rebuilt only when a node event arrived since the last rebuild.
            if(m_nodeChangeVersion != m_nodeChangeHandledversion)
            {
                m_nodeChangeHandledversion = m_nodeChangeVersion;
                populateNodes();
            }

            // Children[i] is the indicator for universe i, because setModel adds them in universe
            // order.
            for(int i=0; i<ArtnetManager.NB_INPUT_UNIVERSES; i++)
            {
                (inputStatsContainer.Children[i] as ActiveStatusControl).IsActive = m_server.isInputUniverseActive(i);
            }

            for(int i=0; i<ArtnetManager.NB_OUTPUT_UNIVERSES; i++)
            {
                (outputStatsContainer.Children[i] as ActiveStatusControl).IsActive = m_server.isOutputUniverseActive(i);
            }
        }

        private void SendArtSync_Click(object sender, RoutedEventArgs e)
        {
            m_server.OutputServer.SendArtSync = sendArtSync.IsChecked.Value;
        }

        /// <summary>
        /// The checkbox is the inverse of AlwaysSend: checked means frames are not always sent.
        /// </summary>
        private void OptimizeFrames_Click(object sender, RoutedEventArgs e)
        {
            m_server.OutputServer.AlwaysSend = !(optimizeFrames.IsChecked.Value);
        }

        private void AddNodeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ArtnetServer.ArtnetServerNode node = new ArtnetServer.ArtnetServerNode();
                EditArtnetNodeWindow edi = new EditArtnetNodeWindow(node);
                if (edi.show() != System.Windows.Forms.DialogResult.OK) return;
                
                m_server.addNode(node);
            }
            catch (Exception ee)
            {
                m_view.EventHandler.onError("Unable to Add ArtNET Node", ee);
                return;
            }
        }

        private void ArtnetConfigControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if(IsVisible)
            {
                // The input selector's adapter is resynced from the server every time the control
                // is shown.
                networkSelector.Adapter = m_server.InputServer.CurNetworkAdapter;
                // One immediate update, so the indicators are current without waiting a second for
                // the first tick.
                M_refreshTimer_Tick(null, null);
                m_refreshTimer.Start();
            }else
            {
                m_refreshTimer.Stop();
            }
        }

        public void setModel(ArtnetManager server, LE.Model.IConsole console)
        {
            m_server = server;
            m_console = console;

            // Builds one indicator and one subscription box per input universe, and one indicator
            // per output universe, in index order.
            for(int i=0; i<ArtnetManager.NB_INPUT_UNIVERSES; i++)
            {
                inputStatsContainer.Children.Add(new ActiveStatusControl(i, "Receiving.", "Not receiving."));
                CheckBox box = new CheckBox();

                box.Width = 20;
                box.Height = 20;
                box.Margin = new Thickness(2, 0, 2, 0);
                // Tag carries the universe index that subscribeBox_Click reads back.
                box.Tag = i;
                box.IsChecked = server.isInputUniverseSubscribed(i);
                box.ToolTip = string.Format("Universe {0}", i);
                box.Click += subscribeBox_Click;
                inputSubscribedUniversesContainer.Children.Add(box);
            }


            for (int i = 0; i < ArtnetManager.NB_OUTPUT_UNIVERSES; i++)
            {
                outputStatsContainer.Children.Add(new ActiveStatusControl(i, "Sending.", "Not sending.")
                {
                    Margin = (i < 32 ? new Thickness(2, 0, 2, 1) : new Thickness(2, 0, 2, 0))
                });
            }
            
            // Runs before the subnet and selector handlers are attached, so filling the boxes here
            // is not written back to the manager.
            updateFromModel();

            m_server.PreferencesChanged += M_server_PreferencesChanged;
            server.InputServer.ArtnetNodeDetected += new ArtnetServer.ArtnetNodeDetectedHandler(server_ArtnetNodeDetected);
            server.InputServer.ArtnetNodeChange += new ArtnetServer.ArtnetNodeChangeHandler(server_ArtnetNodeChange);
            server.OutputServer.ArtnetNodeDetected += new ArtnetServer.ArtnetNodeDetectedHandler(server_ArtnetNodeDetected);
            server.OutputServer.ArtnetNodeChange += new ArtnetServer.ArtnetNodeChangeHandler(server_ArtnetNodeChange);

            inputSubnetBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(inputSubnetBox_ValueChanged);
            outputSubnetBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(outputSubnetBox_ValueChanged);
            initNetworkSelector(networkSelector, m_server.InputServer);
            initNetworkSelector(outputNetworkSelector, m_server.OutputServer);
            networkSelector.PortChange += new NetworkSelectorControl.PortChangeHandler(networkSelector_PortChange);
            networkSelector.AdapterChange += new NetworkSelectorControl.AdapterChangeHandler(networkSelector_AdapterChange);
            outputNetworkSelector.PortChange += outputNetworkSelector_PortChange;
            outputNetworkSelector.AdapterChange += outputNetworkSelector_AdapterChange;
        }

        private void M_server_PreferencesChanged(object sender, EventArgs e)
        {
            // BeginInvoke queues the refresh on the control's dispatcher, so it works whichever
            // thread raised the event, and the handler returns without waiting.
            Dispatcher.BeginInvoke(new Action(()=> {
                updateFromModel();
            }));
        }

        private void updateFromModel()
        {
            inputSubnetBox.Value = m_server.InputSubnet;
            outputSubnetBox.Value = m_server.OutputSubnet;
            sendArtSync.IsChecked = m_server.OutputServer.SendArtSync;
            optimizeFrames.IsChecked = !(m_server.OutputServer.AlwaysSend);
            populateNodes();
            updateUniversesTooltips();
            for (int i = 0; i < ArtnetManager.NB_INPUT_UNIVERSES; i++)
            {
                (inputSubscribedUniversesContainer.Children[i] as CheckBox).IsChecked = m_server.isInputUniverseSubscribed(i);
            }
        }

        void updateUniversesTooltips()
        {
            for (int i = 0; i < ArtnetManager.NB_INPUT_UNIVERSES; i++)
            {
                ActiveStatusControl c = (inputStatsContainer.Children[i] as ActiveStatusControl);
                c.ActiveText = formatUniverse(m_server.InputSubnet, i) + ", receiving";
                c.DesactiveText = formatUniverse(m_server.InputSubnet, i) + ", not receiving";
                // Index is the absolute universe number: subnet 2, position 5 gives 2 * 16 + 5 =
                // 37.
                c.Index = m_server.InputSubnet * 16 + i;
            }

            for (int i = 0; i < ArtnetManager.NB_OUTPUT_UNIVERSES; i++)
            {
                ActiveStatusControl c = (outputStatsContainer.Children[i] as ActiveStatusControl);
                c.ActiveText = formatUniverse(m_server.OutputSubnet, i) + ", sending";
                c.DesactiveText = formatUniverse(m_server.OutputSubnet, i) + ", not sending";
                c.Index = m_server.OutputSubnet * 16 + i;
            }
        }

        /// <summary>
        /// Indexes past 15 roll into following subnets: firstSubnet 2 and universeIndex 18 give
        /// "subnet 3 : universe 2".
        /// </summary>
        string formatUniverse(int firstSubnet, int universeIndex)
        {
            int subnetIndex = firstSubnet + universeIndex / 16;
            int universeStepIndex = universeIndex % 16;
            return String.Format("subnet {0} : universe {1}", subnetIndex, universeStepIndex);
        }

        private void subscribeBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            int index = (int)box.Tag;
            
            // A false return means the manager refused the change; the box is forced back to
            // unchecked and the info message is shown.
            if(!m_server.setInputUniverseSubscribed(index, box.IsChecked.Value))
            {
                box.IsChecked = false;
                m_view.EventHandler.onInfo("Max 4 Universes", "There is a limit of 4 subscribed universes. Please uncheck an universe before selecting another.");
            }
        }

        private void initNetworkSelector(NetworkSelectorControl control, ArtnetServer server)
        {
            // Preferences, the default port, and the current port and adapter are all assigned
            // before init receives the console's adapter manager and the view.
            control.PreferredMAC = server.PreferredNetworkAdapterMAC;
            control.PreferredIP = server.PreferredNetworkAdapterIP;
            control.DefaultPort = ArtnetServer.DEFAULT_PORT;

            control.Port = server.Port;
            control.Adapter = server.CurNetworkAdapter;
            control.init(m_console.NetworkAdapterManager, m_view);
        }

        private void networkSelector_AdapterChange(LE.Model.NetworkAdapter adapter)
        {
            m_server.InputServer.CurNetworkAdapter = adapter;
        }

        private void networkSelector_PortChange(int port)
        {
            m_server.InputServer.Port = port;
        }

        private void outputNetworkSelector_AdapterChange(LE.Model.NetworkAdapter adapter)
        {
            m_server.OutputServer.CurNetworkAdapter = adapter;
        }

        private void outputNetworkSelector_PortChange(int port)
        {
            m_server.OutputServer.Port = port;
        }

        /// <summary>
        /// Only counts the change; updateStatus rebuilds the list on the next refresh tick.
        /// </summary>
        void server_ArtnetNodeChange(ArtnetServer.ArtnetServerNode node)
        {
            m_nodeChangeVersion++;
        }

        void server_ArtnetNodeDetected(ArtnetServer.ArtnetServerNode node)
        {
            m_nodeChangeVersion++;
        }

        void outputSubnetBox_ValueChanged(NumericEntryControl control)
        {
            // Tooltips and indicator numbers depend on the subnet, so they are recomputed after
            // each change.
            m_server.OutputSubnet = (int)outputSubnetBox.Value;
            updateUniversesTooltips();
        }

        void inputSubnetBox_ValueChanged(NumericEntryControl control)
        {
            m_server.InputSubnet = (int)inputSubnetBox.Value;
            updateUniversesTooltips();
        }

        void populateNodes()
        {
            List<ArtnetServer.ArtnetServerNode> nodes = m_server.ServerNodes;
            // Each call discards all rows and creates new ArtnetNodeControl instances from the
            // manager's current list; an empty list shows noNodesLabel instead of the container.
            nodeList.Children.Clear();
            if(nodes.Count == 0)
            {
                noNodesLabel.Visibility = Visibility.Visible;
                nodeListContainer.Visibility = Visibility.Collapsed;
            }else
            {
                noNodesLabel.Visibility = Visibility.Collapsed;
                nodeListContainer.Visibility = Visibility.Visible;
            }
            foreach(ArtnetServer.ArtnetServerNode node in nodes)
            {
                ArtnetNodeControl control = new ArtnetNodeControl(node, this);
                control.Margin = new Thickness(0, 0, 0, 5);
                nodeList.Children.Add(control);
            }
        }

        void RefreshNodeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // refreshServerNodes runs first, so if it throws, the button and the list keep
                // their state.
                m_server.refreshServerNodes();
                refreshNodeButton.IsEnabled = false;
                refreshNodeButton.Content = "Refreshing...";
                nodeListContainer.Visibility = Visibility.Collapsed;
                noNodesLabel.Visibility = Visibility.Collapsed;
                // The list stays hidden and the button disabled until the four-second tick.
                m_refreshNodesTimer.Start();
            }
            catch (Exception ee)
            {
                m_view.EventHandler.onError("Error refreshing nodes", ee);
                return;
            }
        }

        private void M_refreshNodesTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the timer fire once per refresh.
            m_refreshNodesTimer.Stop();
            refreshNodeButton.IsEnabled = true;
            refreshNodeButton.Content = "Refresh";
            populateNodes();
        }
    }
}
