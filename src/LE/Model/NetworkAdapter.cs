/*
 * Holds one network adapter's addresses and picks the adapter to use from a list. The choice
 * prefers an IP match, then a MAC match, then a non-loopback adapter over a loopback first entry.
 * When both preferences are given but neither the IP nor the MAC matched, it returns a
 * disconnected placeholder that keeps them. ValidationException carries a message and a title.
 */
using System;
using System.Collections.Generic;

namespace LE.Model
{
    public class NetworkAdapter
    {
        public string name;
        public string ip;
        public byte[] ipBytes;
        public string mac;
        public byte[] macBytes;
        public string mask;
        public byte[] maskBytes;
        public string broadcastIp;
        public bool connected = true;
        public const string ANY_ADAPTER_IP = "0.0.0.0";
        public System.Net.NetworkInformation.NetworkInterfaceType type;

        public override string ToString()
        {
            return ip + " (" + name + ")";
        }

        /// <summary>
        /// An empty list throws. With no preferences and a list of [loopback, eth0], the loop moves
        /// from the loopback to eth0 at grade 1.
        /// </summary>
        public static NetworkAdapter findSuitableFromList(List<NetworkAdapter> adapters, string preferredMAC, string preferredIP)
        {
            if (adapters.Count == 0)
                throw new Exception("No network adapter found. Please setup at least one network adapter in order to be able to use ArtNet.");

            var selectedAdapter = adapters[0];
            int selectedAdapterGrade = 0;

            foreach (var a in adapters)
            {
                // The IP test has no grade guard, so a later adapter with the same IP replaces an
                // earlier one, and an IP match beats any MAC match.
                if (preferredIP == a.ip)
                {
                    selectedAdapter = a;
                    selectedAdapterGrade = 3;
                }
                // The grade guard lets the first MAC match win and stops it from overriding an IP
                // match.
                if (selectedAdapterGrade < 2 && a.mac == preferredMAC)
                {
                    selectedAdapter = a;
                    selectedAdapterGrade = 2;
                }
                // This tests the current pick, so only a loopback first entry that is still at
                // grade 0 is replaced.
                if (selectedAdapterGrade < 1 && selectedAdapter.type == System.Net.NetworkInformation.NetworkInterfaceType.Loopback && a.type != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                {
                    selectedAdapter = a;
                    selectedAdapterGrade = 1;
                }
            }

            // After an IP match the grade is 3, so the placeholder is built only when neither IP
            // nor MAC matched, and it keeps both preferred values.
            if (selectedAdapterGrade < 2 && !string.IsNullOrEmpty(preferredMAC) && !string.IsNullOrEmpty(preferredIP))
            {
                selectedAdapter = new NetworkAdapter();
                selectedAdapter.broadcastIp = "255.255.255.255";
                selectedAdapter.ip = preferredIP;
                selectedAdapter.mac = preferredMAC;
                selectedAdapter.macBytes = new byte[3];
                selectedAdapter.ipBytes = new byte[4];
                selectedAdapter.mask = "255.255.255.255";
                selectedAdapter.type = System.Net.NetworkInformation.NetworkInterfaceType.Unknown;
                selectedAdapter.name = "Disconnected";
                selectedAdapter.connected = false;
            }

            return selectedAdapter;
        }
    }

    public class ValidationException : Exception
    {
        public string Title { get; set; } = "Oh My!";

        public ValidationException(string msg, string title = "") : base(msg)
        {
            // The title is always reassigned here, so omitting it yields an empty string rather
            // than the initializer's value.
            Title = title;
        }
    }
}
