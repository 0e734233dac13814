using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace LE2.Model
{
    // What the program knows of the computer it runs on: shown in the About window, compared by the updater,
    // and the hardware id a licence is issued for.
    public class SystemInfo
    {
        /// <summary>
        /// Computed on first read and kept for the life of this instance.
        /// </summary>
        private string m_uniqueID2;

        public SystemInfo()
        {
            // No lower bound until a saved date is set.
            MinDate = DateTime.MinValue;
        }

        public static bool Is64BitsApp
        {
            get { return Environment.Is64BitProcess; }
        }

        public Version AppVersion
        {
            get { return typeof(SystemInfo).Assembly.GetName().Version; }
        }

        public string CLR
        {
            get { return RuntimeInformation.FrameworkDescription; }
        }

        public string OS
        {
            get { return RuntimeInformation.OSDescription + " (" + RuntimeInformation.OSArchitecture + ")"; }
        }

        public string RAM
        {
            get
            {
                // Memory the GC may use. For example, 17179869184 bytes shows as "16.0 GB"; the
                // decimal separator follows the current culture.
                long bytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
                return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0") + " GB";
            }
        }

        public string CPU
        {
            get
            {
                // Set by Windows; where it is absent, the process architecture stands in.
                string name = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
                if (string.IsNullOrEmpty(name))
                    name = RuntimeInformation.ProcessArchitecture.ToString();
                return name + ", " + Environment.ProcessorCount + " logical processors";
            }
        }

        // The hardware id of this computer, the one a licence is issued for: SHA-256 (hex) of the machine name,
        // the MAC addresses of the network adapters (sorted, so their order does not matter) and the processor count.
        public string UniqueID2
        {
            get
            {
                if (m_uniqueID2 == null)
                {
                    List<string> macs = new List<string>();
                    foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        switch (nic.NetworkInterfaceType)
                        {
                            case NetworkInterfaceType.Ethernet:
                            case NetworkInterfaceType.Ethernet3Megabit:
                            case NetworkInterfaceType.FastEthernetT:
                            case NetworkInterfaceType.FastEthernetFx:
                            case NetworkInterfaceType.GigabitEthernet:
                            case NetworkInterfaceType.Wireless80211:
                                // Only wired and Wi-Fi adapters count. An empty or all-zero
                                // address is skipped, and each address is kept once.
                                string mac = nic.GetPhysicalAddress().ToString();
                                if (mac.Trim('0').Length > 0 && !macs.Contains(mac))
                                    macs.Add(mac);
                                break;
                        }
                    }
                    // Ordinal sort keeps the id independent of adapter order and culture.
                    macs.Sort(StringComparer.Ordinal);

                    // Gives, for example, "NAME|MAC1,MAC2|8". Changing the machine name, an
                    // adapter or the processor count changes the id, and so does any change to
                    // this format.
                    string text = Environment.MachineName + "|" + string.Join(",", macs) + "|" + Environment.ProcessorCount;
                    // 64 uppercase hex digits.
                    m_uniqueID2 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
                }
                return m_uniqueID2;
            }
        }

        // The latest date the program has seen (the date of the last settings save): a time licence counts time from
        // no earlier than this, so turning the clock back does not give it more days.
        public DateTime MinDate { get; set; }

        public override string ToString()
        {
            // Lines are separated by "\r" alone.
            return "version: " + AppVersion + (Is64BitsApp ? " (64 bits)" : " (32 bits)") + "\r" +
                   "clr: " + CLR + "\r" +
                   "os: " + OS + "\r" +
                   "ram: " + RAM + "\r" +
                   "cpu: " + CPU + "\r" +
                   "hardware id: " + UniqueID2;
        }
    }
}
