/*
 * Configuration panel for the KiNet server that shows a status indicator and an address row for
 * each output universe. It passes adapter changes to the KiNetServer and keeps the rows' address
 * lists in step with each other. setModel must be called before the control is first shown. The
 * visibility handler runs doLateInit once to build the rows, push the model into them and
 * subscribe to PreferencesChanged. While the panel is visible, a one-second timer polls which
 * universes are sending, and preference changes from the server are applied again on the UI
 * thread.
 */
using LE.Model;
using LE2.Model.KiNet;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace LE2.View.Config
{
    /// <summary>
    /// Logique d'interaction pour KiNetConfigControl.xaml
    /// </summary>
    public partial class KiNetConfigControl : UserControl
    {
        private KiNetServer m_server;
        private IConsole m_console;
        private LE.View.IMainView m_view;

        /// <summary>
        /// Rows in universe order; a non-empty list means doLateInit has already run.
        /// </summary>
        private List<KiNetUniverseControl> m_universeControls = new List<KiNetUniverseControl>();
        /// <summary>
        /// A WinForms timer, so ticks arrive on the UI thread; it is started when the control is
        /// shown and stopped when it is hidden.
        /// </summary>
        private System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();

        public KiNetConfigControl(LE.View.IMainView view)
        {
            InitializeComponent();

            this.networkSelector.PortVisible = false;
            this.networkSelector.Title = "Network";
            m_view = view;
            this.IsVisibleChanged += Control_IsVisibleChanged;
        }

        public void setModel(KiNetServer server, IConsole console)
        {
            m_server = server;
            m_console = console;

            // The server's preferred MAC and IP and its current adapter are given to the selector
            // before init.
            this.networkSelector.PreferredMAC = m_server.PreferredNetworkAdapterMAC;
            this.networkSelector.PreferredIP = m_server.PreferredNetworkAdapterIP;
            this.networkSelector.Adapter = m_server.CurNetworkAdapter;

            this.networkSelector.init(m_console.NetworkAdapterManager, m_view);
            this.networkSelector.AdapterChange += networkSelector_AdapterChange;
        }

        private void M_server_PreferencesChanged(object sender, System.EventArgs e)
        {
            // Dispatched so widget updates run on the UI thread, whichever thread raises the
            // event.
            this.Dispatcher.BeginInvoke(new System.Action(() => updateFromModel()));
        }

        private void updateFromModel()
        {
            // Address lists are refreshed first, so each row's updateFromModel can select its
            // address from the new items.
            updateIPAddresses();

            foreach (KiNetUniverseControl control in m_universeControls)
                control.updateFromModel();

            updateUniverseIndicators();
        }

        private void populateUniverses()
        {
            List<string> ips      = getAllAddresses();
            
            // Every row receives the same sorted list of addresses already in use, so an address
            // set on one universe can be picked on the others.
            for (int i = 0; i < KiNetServer.NB_OUTPUT_UNIVERSES; i ++)
            {
                KiNetUniverseControl control = new KiNetUniverseControl(m_server, i, ips);
                control.IPAddressChange += control_IPAddressChange;
                m_universeControls.Add(control);
                this.universesPanel.Children.Add(control);
            }
        }

        private void control_IPAddressChange(KiNetUniverseControl control, string newAddress, bool isNew)
        {
            // Only an address the sender's list lacked triggers a refresh, and the sender is
            // skipped since it already shows that address.
            if (isNew)
                updateIPAddresses(control);
        }

        private void updateIPAddresses(KiNetUniverseControl except = null)
        {
            List<string> ips = getAllAddresses();
            
            foreach (KiNetUniverseControl control in m_universeControls)
            {
                if (control != except)
                    control.setIPAddresses(ips);
            }
        }

        private List<string> getAllAddresses()
        {
            List<string> ret = new List<string>();

            for (int i = 0; i < KiNetServer.NB_OUTPUT_UNIVERSES; i++)
            {
                System.Net.IPAddress ip;
                byte port;

                // The port is fetched but only the address is collected.
                m_server.getUniverseConfig(i, out ip, out port);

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

        void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                doLateInit();
                // Read again on every show in case the adapter changed while the control was
                // hidden.
                this.networkSelector.Adapter = m_server.CurNetworkAdapter;
                m_refreshTimer.Start();
            }
            else
            {
                m_refreshTimer.Stop();
            }
        }

        /// <summary>
        /// We use the fact that controls are not rendered to optimize the load time of the app.
        /// Because this KiNetConfigControl is not visible most of the time, we do
        /// initialization as late as possible to reduce the loading time of the app.
        /// </summary>
        private void doLateInit()
        {
            // Run-once guard; without it, each show would add duplicate rows and event
            // subscriptions.
            if (m_universeControls.Count > 0)
                return;

            for (int i = 0; i < KiNetServer.NB_OUTPUT_UNIVERSES; i++)
            {
                // Indicators up to index 31 get a 1-pixel bottom margin.
                this.outputStatsContainer.Children.Add(new ActiveStatusControl(i + 100, "Sending.", "Not sending.")
                    {
                        Margin = (i < 32) ? new Thickness(2, 0, 2, 1) : new Thickness(2, 0, 2, 0)
                    });
            }

            populateUniverses();

            // PreferencesChanged is subscribed only after the rows exist, because updateFromModel
            // walks them.
            updateFromModel();

            m_server.PreferencesChanged += M_server_PreferencesChanged;

            m_refreshTimer.Interval = 1000;
            m_refreshTimer.Tick += m_refreshTimer_Tick;
        }

        private void m_refreshTimer_Tick(object sender, System.EventArgs e)
        {
            // Covers a tick queued just before the control was hidden.
            if (!this.IsVisible)
                return;
            
            updateStatus();
        }

        private void updateStatus()
        {
            // Relies on the indicators being stored in universe order, as created in doLateInit.
            for (int i = 0; i < KiNetServer.NB_OUTPUT_UNIVERSES; i++)
            {
                ((this.outputStatsContainer.Children[i]) as ActiveStatusControl).IsActive = m_server.isOutputUniverseActive(i);
            }
        }

     

        /// <summary>
        /// The chained assignment sets the row label and the indicator Index to the same value,
        /// FirstOutputUniverseOffset + i + FirstUniverseDisplayOffset; with an offset of 0 and a
        /// display offset of 1, universe 2 shows as 3.
        /// </summary>
        private void updateUniverseIndicators()
        {
            // Output indicators
            for (int i = 0; i < KiNetServer.NB_OUTPUT_UNIVERSES; i++)
            {
                ((this.outputStatsContainer.Children[i]) as ActiveStatusControl).Index =
                    m_universeControls[i].DisplayedUniverseId = m_server.FirstOutputUniverseOffset + i + m_server.FirstUniverseDisplayOffset;
            }
        }
  }
}
