/*
 * Lets the user pick a network adapter for a KiNetV1Server, choose a destination address for each
 * output universe, and watch which universes are sending. setModel must be called before the
 * control first becomes visible, because the visibility handler reads the server. On first show,
 * doLateInit builds one activity indicator and one KiNetV1UniverseControl per universe; both sit
 * at the same index i as the universe. All universe controls share one sorted list of distinct
 * configured addresses, which is rebuilt whenever a new address is committed or the server's
 * preferences change. A one-second timer polls each universe's sending state, but only while the
 * control is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using LE.View;
using LE.Model;
using LE2.Model.KiNet;
using System.Net;

namespace LE2.View.Config
{
    /// <summary>
    /// Interaction logic for KiNetV1ConfigControl.xaml
    /// </summary>
    public partial class KiNetV1ConfigControl : UserControl
    {
        /// <summary>
        /// One control per output universe, stored at the universe's index. The list stays empty
        /// until doLateInit runs, and its count doubles as the flag that initialisation has already
        /// happened.
        /// </summary>
        List<KiNetV1UniverseControl> m_universeControls = new List<KiNetV1UniverseControl>();        
        /// <summary>
        /// The interval and Tick handler are set once in doLateInit. The timer is started and
        /// stopped only by visibility changes.
        /// </summary>
        System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();
        KiNetV1Server m_server;
        IConsole m_console;
        IMainView m_view;

        public KiNetV1ConfigControl(IMainView view)
        {
            InitializeComponent();
            networkSelector.PortVisible = false;
            networkSelector.Title = "Network";
            m_view = view;
            IsVisibleChanged += Control_IsVisibleChanged;
        }

        /// <summary>
        /// The preferred MAC, preferred IP and current adapter are handed to the selector before
        /// init. The AdapterChange handler is attached after init, so an AdapterChange raised
        /// during init does not reach the server.
        /// </summary>
        public void setModel(KiNetV1Server server, IConsole console)
        {
            m_server = server;
            m_console = console;
            networkSelector.PreferredMAC = m_server.PreferredNetworkAdapterMAC;
            networkSelector.PreferredIP = m_server.PreferredNetworkAdapterIP;
            networkSelector.Adapter = m_server.CurNetworkAdapter;
            networkSelector.init(m_console.NetworkAdapterManager, m_view);
            networkSelector.AdapterChange += networkSelector_AdapterChange;
        }

        /// <summary>
        /// BeginInvoke queues updateFromModel on this control's dispatcher, so the refresh runs on
        /// the UI thread whichever thread raised the event.
        /// </summary>
        private void M_server_PreferencesChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(updateFromModel));
        }

        /// <summary>
        /// The address lists are refreshed first, so that each universe control's combo already
        /// holds the server's address before that control selects it. The labels and indicators are
        /// then renumbered from the server's offsets.
        /// </summary>
        void updateFromModel()
        {
            updateIPAddresses();

            foreach (KiNetV1UniverseControl control in m_universeControls)
            {
                control.updateFromModel();
            }
            updateUniverseIndicators();
        }

        /// <summary>
        /// Every control starts with the same address snapshot. The loop index is the server's
        /// universe index, which the control uses for all its reads and writes.
        /// </summary>
        void populateUniverses()
        {
            List<string> addresses = getAllAddresses();
            for (int i = 0; i < KiNetV1Server.NB_OUTPUT_UNIVERSES; i++)
            {
                KiNetV1UniverseControl control = new KiNetV1UniverseControl(m_server, i, addresses);
                control.IPAddressChange += control_IPAddressChange;
                m_universeControls.Add(control);
                universesPanel.Children.Add(control);
            }
        }


        /// <summary>
        /// Only an address that was not already among the choices triggers a rebuild. The control
        /// that raised the change is skipped and keeps its current items.
        /// </summary>
        void control_IPAddressChange(KiNetV1UniverseControl control, string newAddress, bool isNew)
        {
            if (isNew)
                updateIPAddresses(control);
        }

        /// <summary>
        /// With no argument, every universe control gets the rebuilt list.
        /// </summary>
        void updateIPAddresses(KiNetV1UniverseControl except = null)
        {
            List<string> addresses = getAllAddresses();
            foreach (KiNetV1UniverseControl control in m_universeControls)
            {
                if (control != except)
                    control.setIPAddresses(addresses);
            }
        }

        List<string> getAllAddresses()
        {
            List<string> ret = new List<string>();
            for (int i = 0; i < KiNetV1Server.NB_OUTPUT_UNIVERSES; i++)
            {
                IPAddress address;
                m_server.getUniverseConfig(i, out address);
                if (address != null && !ret.Contains(address.ToString()))
                {
                    ret.Add(address.ToString());
                }
            }
            ret.Sort();
            return ret;
        }


        private void networkSelector_AdapterChange(NetworkAdapter adapter)
        {
            m_server.CurNetworkAdapter = adapter;
        }

        /// <summary>
        /// On each show, the selector is re-synced with the server's current adapter, which may
        /// have changed while the control was hidden.
        /// </summary>
        void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                doLateInit();
                networkSelector.Adapter = m_server.CurNetworkAdapter;
                m_refreshTimer.Start();
            }
            else
            {
                m_refreshTimer.Stop();
            }
        }

        /// <summary>
        /// The indicators are added before populateUniverses and updateFromModel run, because
        /// updateUniverseIndicators indexes outputStatsContainer.Children by universe. The event
        /// and Tick subscriptions are made here, after the count guard, so they happen once.
        /// </summary>
        private void doLateInit()
        {
            if (m_universeControls.Count > 0)
                return;

            for (int i = 0; i < KiNetV1Server.NB_OUTPUT_UNIVERSES; i++)
            {
                // The first 32 indicators get a one-pixel bottom margin and the rest get none.
                outputStatsContainer.Children.Add(new ActiveStatusControl(i + 100, "Sending.", "Not sending.") { Margin = (i < 32 ? new Thickness(2, 0, 2, 1) : new Thickness(2, 0, 2, 0)) });
            }

            populateUniverses();
            updateFromModel();

            m_server.PreferencesChanged += M_server_PreferencesChanged;
            m_refreshTimer.Interval = 1000;
            m_refreshTimer.Tick += m_refreshTimer_Tick;
        }

        /// <summary>
        /// Ticks that arrive while the control is hidden are ignored.
        /// </summary>
        void m_refreshTimer_Tick(object sender, EventArgs e)
        {
            if (!IsVisible)
                return;
            updateStatus();
        }

        /// <summary>
        /// Child i of outputStatsContainer is the ActiveStatusControl for universe i, which holds
        /// only while that panel contains just the indicators added in doLateInit.
        /// </summary>
        void updateStatus()
        {
            for (int i = 0; i < KiNetV1Server.NB_OUTPUT_UNIVERSES; i++)
            {
                (outputStatsContainer.Children[i] as ActiveStatusControl).IsActive = m_server.isOutputUniverseActive(i);
            }
        }

        /// <summary>
        /// The shown number is FirstOutputUniverseOffset + i + FirstUniverseDisplayOffset, written
        /// to both the universe label and the indicator. For example, offsets 0 and 1 make universe
        /// 0 display as 1.
        /// </summary>
        void updateUniverseIndicators()
        {
            for (int i = 0; i < KiNetV1Server.NB_OUTPUT_UNIVERSES; i++)
            {
                (outputStatsContainer.Children[i] as ActiveStatusControl).Index = 
                    (m_universeControls[i].DisplayedUniverseId = m_server.FirstOutputUniverseOffset + i + m_server.FirstUniverseDisplayOffset);
            }
        }
    }
}
