/*
 * A WPF user control for picking a network adapter from the list kept by a NetworkAdapterManager
 * and for entering a port, reporting both choices through the PortChange and AdapterChange events.
 * init subscribes to the manager and fills the combo box. Each later adapter-list change from the
 * manager rebuilds the list on the dispatcher and reselects the best match for the preferred MAC
 * and IP. Every selection, whether from the user or from code, passes through the Adapter setter.
 * That setter shows a refreshing indicator and raises AdapterChange only after a deferral. The
 * preferred MAC and IP persist across rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using LE.View;
using LE.Model;

namespace LE2.View.Config
{
    /// <summary>
    /// NetworkSelectorControl.xaml 的交互逻辑
    /// </summary>
    public partial class NetworkSelectorControl : UserControl
    {
        /// <summary>
        /// When true, updateNetworkAdapter puts the manager's AnyAdapter at the front of the list.
        /// </summary>
        bool m_allowTheAnyAdapter = false;

        /// <summary>
        /// True only while updateSelectedItem changes the combo selection, so the SelectionChanged
        /// this causes does not overwrite the preferred MAC and IP.
        /// </summary>
        bool m_suspendAdapterUpdate = false;

        /// <summary>
        /// Passed to findSuitableFromList on every rebuild; empty until the owner sets it or the
        /// user picks an adapter.
        /// </summary>
        string m_preferredMAC = "";
        string m_preferredIP = "";
        LE.Model.NetworkAdapter m_curAdapter;

        LE2.Model.NetworkAdapterManager m_manager;
        LE.View.IMainView m_view;
        /// <summary>
        /// Runs fireAdapterChanged once the delay given to Defer in the Adapter setter has passed.
        /// </summary>
        SnappyFiltering.DeferredAction m_deferredAdapterChangedAction;
        public delegate void PortChangeHandler(int port);
        public event PortChangeHandler PortChange;

        public delegate void AdapterChangeHandler(NetworkAdapter adapter);
        public event AdapterChangeHandler AdapterChange;
        public NetworkSelectorControl()
        {
            InitializeComponent();
            portBox.MinValue = 1;
            portBox.MaxValue = 65535;
            portBox.DecimalPlaces = 0;

            defaultLabel.Visibility = Visibility.Hidden;
            broadcastAddressLabel.Visibility = Visibility.Hidden;

            portBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(portBox_ValueChanged);
            networkInterfaceBox.SelectionChanged += new SelectionChangedEventHandler(networkInterfaceBox_SelectionChanged);

            m_deferredAdapterChangedAction = SnappyFiltering.DeferredAction.Create(new Action(() => { fireAdapterChanged(); }));
        }

        /// <summary>
        /// May be called again with another manager; the old subscription is removed first so the
        /// previous manager no longer triggers rebuilds. The list is filled at once.
        /// </summary>
        public void init(LE2.Model.NetworkAdapterManager manager, LE.View.IMainView view)
        {

            if (m_manager != null)
            {
                m_manager.AdaptersChange -= m_manager_AdaptersChange;
            }
            m_view = view;
            m_manager = manager;
            m_manager.AdaptersChange += m_manager_AdaptersChange;
            updateNetworkAdapter();
        }

        public bool PortVisible
        {
            get { return portGrid.Visibility == Visibility.Visible; }
            set { portGrid.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool BroadcastAddressVisible
        {
            get { return broadcastAddressLabel.Visibility == Visibility.Visible; }
            set { broadcastAddressLabel.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Write-only; the first assignment reveals the hint label hidden by the constructor.
        /// </summary>
        public int DefaultPort
        {
            set
            {
                defaultLabel.Visibility = Visibility.Visible;
                string str = "default is " + value;
                defaultLabel.Content = str;
                defaultLabel.ToolTip = str;
            }
        }

        public int Port
        {
            get { return (int)portBox.Value; }
            // PortChange is raised on every assignment, including typed edits routed here by
            // portBox_ValueChanged, even when the value is unchanged.
            set
            {
                portBox.Value = value;
                if (PortChange != null)
                {
                    PortChange(value);
                }
            }
        }

        public NetworkAdapter Adapter
        {
            get { return m_curAdapter; }
            set
            {
                // A null adapter is ignored and the current one stays selected.
                if (value == null)
                {
                    return;
                }

                // With no current adapter, macIsEqual compares null with the new MAC and
                // connectedChanged compares null with a bool, so the first non-null-MAC adapter
                // always counts as a change.
                bool macIsEqual = m_curAdapter?.mac == value.mac;
                // True only for the same MAC with a new IP or broadcast address; the && stops
                // m_curAdapter being dereferenced when it is null.
                bool valueChanged = macIsEqual && (m_curAdapter.ip != value.ip || m_curAdapter.broadcastIp != value.broadcastIp);
                bool connectedChanged = m_curAdapter?.connected != value.connected;

                // Same MAC, same addresses and same connection state: only the selection and label
                // are refreshed, and no event is queued.
                if (macIsEqual && !valueChanged && !connectedChanged)
                {
                    updateSelectedItem(value);
                    return;
                }

                m_curAdapter = value;
                // Once the preferred adapter is connected, its current IP becomes the preferred
                // IP, so later rebuilds match it.
                if (m_curAdapter.mac == m_preferredMAC && m_curAdapter.connected)
                {
                    m_preferredIP = m_curAdapter.ip;
                }
                updateSelectedItem(value);

                // Example: same MAC, IP changed, still connected gives 5000 ms; a different MAC or
                // a connect/disconnect gives 200 ms.
                int deferTime = valueChanged && !connectedChanged ? 5000 : 200;
                adapterRefreshing.Visibility = Visibility.Visible;
                m_deferredAdapterChangedAction.Defer(TimeSpan.FromMilliseconds(deferTime));
            }
        }

        /// <summary>
        /// Reports m_curAdapter as it is when the deferral expires, which may be a later adapter
        /// than the one that started it.
        /// </summary>
        private void fireAdapterChanged()
        {
            adapterRefreshing.Visibility = Visibility.Collapsed;
            if (AdapterChange != null)
            {
                AdapterChange(m_curAdapter);
            }
        }

        /// <summary>
        /// Sets the selection under the suspend flag so the SelectionChanged handler re-enters the
        /// Adapter setter without touching the preferences.
        /// </summary>
        private void updateSelectedItem(NetworkAdapter adapter)
        {
            m_suspendAdapterUpdate = true;
            networkInterfaceBox.SelectedItem = adapter;
            broadcastAddressLabel.Content = "broadcast to " + adapter.broadcastIp;
            m_suspendAdapterUpdate = false;
        }
        public string PreferredMAC
        {
            get
            {
                return m_preferredMAC;
            }
            set
            {
                m_preferredMAC = value;
            }
        }

        public string PreferredIP
        {
            get
            {
                return m_preferredIP;
            }
            set
            {
                m_preferredIP = value;
            }
        }

        public string Title
        {
            get { return titleBox.Content as string; }
            set { titleBox.Content = value; }
        }

        public bool AllowTheAnyAdapter
        {
            get { return m_allowTheAnyAdapter; }
            set { m_allowTheAnyAdapter = value; }
        }

        /// <summary>
        /// Rebuilds the combo items from the manager, then selects the best match through the
        /// Adapter setter.
        /// </summary>
        private void updateNetworkAdapter()
        {
            adapterRefreshing.Visibility = Visibility.Collapsed;
            networkInterfaceBox.Items.Clear();
            List<LE.Model.NetworkAdapter> list = m_manager.NetworkAdapters;
            if (AllowTheAnyAdapter)
            {
                list.Insert(0, m_manager.AnyAdapter);
            }

            NetworkAdapter curAdapter = LE.Model.NetworkAdapter.findSuitableFromList(list, m_preferredMAC, m_preferredIP);
            // Appending keeps the object that Adapter is about to select present among the combo
            // items.
            if (!list.Contains(curAdapter))
            {
                list.Add(curAdapter); //the selected adapter is selected possible offline-adapter(has preferred mac)
            }
            foreach (var net in list)
            {
                networkInterfaceBox.Items.Add(net);
            }

            // An unchanged adapter only reselects here, while a changed one starts a deferred
            // AdapterChange.
            Adapter = curAdapter;
        }

        void m_manager_AdaptersChange(List<NetworkAdapter> adapters)
        {
            // Queues the rebuild on the control's dispatcher thread, so it runs asynchronously
            // after the manager's event returns.
            this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate ()
            {
                updateNetworkAdapter();
            }));
        }

        void networkInterfaceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var adapter = networkInterfaceBox.SelectedItem as LE.Model.NetworkAdapter;
            if (adapter != null)
            {
                // Only selections not made by updateSelectedItem update the preferences.
                if (!m_suspendAdapterUpdate)
                {
                    m_preferredMAC = adapter.mac;
                    m_preferredIP = adapter.ip;
                }
                Adapter = adapter;
            }
        }

        private void portBox_ValueChanged(NumericEntryControl control)
        {
            Port = (int)portBox.Value;
        }
    }
}
