// Stand-in for 32feet.NET (InTheHand.Net, the Bluetooth library), which no served NuGet package provides.
// There is no Bluetooth radio here: a BluetoothClient can't be made (PlatformNotSupportedException, as 32feet throws
// when no supported radio is found).
using System;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        public BluetoothAddress(long address) { Address = address; }
        public long Address { get; private set; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public struct BluetoothService
    {
        private readonly Guid m_guid;
        public BluetoothService(Guid guid) { m_guid = guid; }
        public static readonly Guid HumanInterfaceDevice = new Guid(0x00001124, 0x0000, 0x1000, 0x80, 0x00, 0x00, 0x80, 0x5F, 0x9B, 0x34, 0xFB);
        public static implicit operator Guid(BluetoothService service) { return service.m_guid; }
        public static implicit operator BluetoothService(Guid guid) { return new BluetoothService(guid); }
    }

    public class ServiceRecord { }

    public static class BluetoothSecurity
    {
        /// <summary>
        /// Always returns false and removes nothing, whereas 32feet removes the device's pairing
        /// and returns true when that succeeds.
        /// </summary>
        public static bool RemoveDevice(InTheHand.Net.BluetoothAddress device) { return false; }
    }
}

namespace InTheHand.Net.Sockets
{
    using InTheHand.Net.Bluetooth;

    public class BluetoothDeviceInfo
    {
        public string DeviceName { get; set; } = "";
        public bool Connected { get; set; }
        public bool Remembered { get; set; }
        public InTheHand.Net.BluetoothAddress DeviceAddress { get; set; }
        public Guid[] InstalledServices { get; set; } = new Guid[0];
        public void Refresh() { }
        /// <summary>
        /// Always gives an empty array here, whereas 32feet queries the device for its service
        /// records.
        /// </summary>
        public ServiceRecord[] GetServiceRecords(Guid service) { return new ServiceRecord[0]; }
        /// <summary>
        /// Does nothing here, whereas 32feet turns the given service on or off for the device.
        /// </summary>
        public void SetServiceState(Guid service, bool state) { }
    }

    public class BluetoothClient : IDisposable
    {
        public BluetoothClient()
        {
            throw new PlatformNotSupportedException("No supported Bluetooth protocol stack found.");
        }
        public TimeSpan InquiryLength { get; set; }
        public BluetoothDeviceInfo[] DiscoverDevices() { return new BluetoothDeviceInfo[0]; }
        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown) { return new BluetoothDeviceInfo[0]; }
        public void Dispose() { }
    }
}
