/*
 * Builds and publishes the list of IPv4 network adapters on this computer, each as a
 * NetworkAdapter holding text and byte forms of its address, physical address, mask and broadcast
 * address. scanForAdapters rebuilds the list from system interfaces that are up or dormant, puts
 * the fixed loopback entry first and raises AdaptersChange with the result. The constructor
 * prepares the loopback and "any" entries and subscribes to system network change notifications,
 * so later address or availability changes trigger a rescan without the caller asking.
 * NetworkAdapters hands out a copy of the list, while LoopbackAdapter and AnyAdapter return the
 * same shared objects on every read.
 */
using System;
using System.Collections.Generic;
using LE.Model;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace LE2.Model
{
    /// <summary>
    /// Manager for network adapters.
    /// </summary>
    public class NetworkAdapterManager
    {
        /// <summary>
        /// Fixed loopback entry; this same instance is inserted at the head of every scanned list
        /// and is also returned by LoopbackAdapter.
        /// </summary>
        private NetworkAdapter m_defaultNetworkAdapter;
        private NetworkAdapter m_anyNetworkAdapter;
        /// <summary>
        /// A scan assigns a new list here rather than editing the old one, so a list passed to
        /// AdaptersChange earlier is not altered by a later scan.
        /// </summary>
        private List<NetworkAdapter> m_adapters = new List<NetworkAdapter>();

        /// <summary>
        /// Default constructor.
        /// </summary>
        public NetworkAdapterManager()
        {
            m_defaultNetworkAdapter = new NetworkAdapter();
            m_defaultNetworkAdapter.ip = "127.0.0.1";
            m_defaultNetworkAdapter.ipBytes = new byte[] { 127, 0, 0, 1 };
            m_defaultNetworkAdapter.mac = "127.0.0.1";
            m_defaultNetworkAdapter.macBytes = new byte[] { 127, 0, 0, 1 };
            m_defaultNetworkAdapter.mask = "255.255.255.255";
            m_defaultNetworkAdapter.maskBytes = new byte[] { 255, 255, 255, 255 };
            m_defaultNetworkAdapter.broadcastIp = "255.255.255.255";
            m_defaultNetworkAdapter.type = NetworkInterfaceType.Loopback;
            m_defaultNetworkAdapter.name = "Inside this computer only";
            defineTheAnyAdapter();
            // Both handlers lead to scanForAdapters, so the list and the AdaptersChange event
            // follow system network changes.
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
        }

        private void defineTheAnyAdapter()
        {
            m_anyNetworkAdapter = new NetworkAdapter();
            m_anyNetworkAdapter.ip = "0.0.0.0";
            // TuioManager only opens a listener on adapters whose connected flag is set, so this
            // wildcard entry is marked connected here.
            m_anyNetworkAdapter.connected = true;
            m_anyNetworkAdapter.ipBytes = new byte[4];
            m_anyNetworkAdapter.mac = "0.0.0.0";
            m_anyNetworkAdapter.macBytes = new byte[4];
            m_anyNetworkAdapter.mask = "255.255.255.255";
            m_anyNetworkAdapter.maskBytes = new byte[] { 255, 255, 255, 255 };
            m_anyNetworkAdapter.broadcastIp = "255.255.255.255";
            m_anyNetworkAdapter.type = NetworkInterfaceType.Ethernet;
            m_anyNetworkAdapter.name = "Any network adapters";
        }

        /// <summary>
        /// Handler for when the list of network adapters changes.
        /// </summary>
        /// <param name="adapters"></param>
        public delegate void AdaptersChangeHandler(List<NetworkAdapter> adapters);
        /// <summary>
        /// Event for when the list of network adapters changes.
        /// </summary>
        public event AdaptersChangeHandler AdaptersChange;
        /// <summary>
        /// Scan the computer to find all network adapters.
        /// </summary>
        public void scanForAdapters()
        {
            // m_adapters is replaced with a fresh list first; inserting the loopback afterwards
            // puts it at index 0. For example, two IPv4 addresses found give a three-entry list
            // with loopback first.
            collectNetworkInferfaceInformation();
            // Add loopback adapter to front of list.
            m_adapters.Insert(0, m_defaultNetworkAdapter);
            // Subscribers receive the internal list itself, not the copy that NetworkAdapters
            // returns.
            if (AdaptersChange != null) AdaptersChange(m_adapters);
        }

        /// <summary>
        /// Return a copy of the list of network adapters.
        /// </summary>
        public List<NetworkAdapter> NetworkAdapters
        {
            // Only the list is copied; the NetworkAdapter objects inside are shared with this
            // manager.
            get { return new List<NetworkAdapter>(m_adapters); }
        }

        /// <summary>
        /// Return a network adapter object to connect/disconnect.
        /// </summary>
        public NetworkAdapter LoopbackAdapter
        {
            get { return m_defaultNetworkAdapter; }
        }

        /// <summary>
        /// Return a network adapter object to connect/disconnect.
        /// </summary>
        public NetworkAdapter AnyAdapter
        {
            get { return m_anyNetworkAdapter; }
        }

        /// <summary>
        /// Collect all the network adapter information on this computer.
        /// </summary>
        private void collectNetworkInferfaceInformation()
        {
            // Create a new list of items to return.
            List<NetworkAdapter> fixedAdapters = new List<NetworkAdapter>();

            // Get network adapter information.
            IPGlobalProperties adapterProperties = IPGlobalProperties.GetIPGlobalProperties();
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            // No interfaces still replaces the list with an empty one, so the scan ends with the
            // loopback as the only entry.
            if (adapters == null || adapters.Length < 1)
            {
                m_adapters = fixedAdapters;
                return;
            }
            foreach (NetworkInterface adapter in adapters)
            {
                // Interfaces in any other operational state, such as down, contribute nothing.
                if ((adapter.OperationalStatus == OperationalStatus.Up) || (adapter.OperationalStatus == OperationalStatus.Dormant))
                {
                    UnicastIPAddressInformationCollection unicastAddresses = adapter.GetIPProperties().UnicastAddresses;
                    foreach (UnicastIPAddressInformation address in unicastAddresses)
                    {
                        // Only IPv4 addresses are kept; an interface with several IPv4 addresses
                        // yields one entry per address, all sharing its description and physical
                        // address.
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            NetworkAdapter info = new NetworkAdapter();
                            info.name = adapter.Description;
                            info.type = adapter.NetworkInterfaceType;
                            info.mac = adapter.GetPhysicalAddress().ToString();
                            info.macBytes = adapter.GetPhysicalAddress().GetAddressBytes();
                            info.ip = address.Address.ToString();
                            info.ipBytes = address.Address.GetAddressBytes();
                            if (address.IPv4Mask != null)
                            {
                                info.mask = address.IPv4Mask.ToString();
                                info.maskBytes = address.IPv4Mask.GetAddressBytes();
                            }
                            else
                            {
                                // LINUX version returns null sometimes.
                                info.mask = "255.255.255.255";
                                // With this all-ones fallback mask, computeBroadcastIp returns the
                                // adapter's own address as the broadcast address.
                                info.maskBytes = new byte[] { 255, 255, 255, 255 };
                            }
                            info.broadcastIp = computeBroadcastIp(info.ipBytes, info.maskBytes); // NOTE: This does not seem to be available in the .NET library.

                            // Skip localhost.
                            if (info.ip != "127.0.0.1")
                                fixedAdapters.Add(info);
                        }
                    }
                }
            }

            // Save the new list of items.
            m_adapters = fixedAdapters;
        }

        private string computeBroadcastIp(byte[] ipBytes, byte[] maskBytes)
        {
            string output = "";
            for (int i = 0; i < 4; i++)
            {
                // The inversion is done on an int, so the cast keeps only the low eight bits: ~255
                // | 20 becomes 20, and ~0 | 20 becomes 255.
                byte value = (byte)(~maskBytes[i] | ipBytes[i]);
                output += value.ToString();
                if (i < 3) output += ".";
            }
            return output;
        }

        /// <summary>
        /// Exceptions from the rescan are caught and dropped; if the system query fails before the
        /// new list is stored, the previous m_adapters stays in place.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            try
            {
                scanForAdapters();
            }
            catch { }
        }

        /// <summary>
        /// Runs the same rescan as the availability handler, here whenever an interface address
        /// changes.
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, System.EventArgs e)
        {
            try
            {
                scanForAdapters();
            }
            catch { }
        }
    }
}
