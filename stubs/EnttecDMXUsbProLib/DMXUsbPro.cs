// Stands in for EnttecDMXUsbProLib, Enttec's vendor .NET wrapper (over FTD2XX) of the DMX USB Pro device.
// Plain stand-in: it finds no device, so opening one fails and the program reports that no device is connected.
using System;

namespace EnttecDMXUsbProLib
{
    public class DMXUsbPro
    {
        public int getNbDevices() { return 0; }

        public void getDeviceInfo(int index, out string description, out string serial)
        {
            throw new InvalidOperationException("No Enttec DMX USB Pro device");
        }

        public void open(int index) { throw new InvalidOperationException("No Enttec DMX USB Pro device"); }
        public void close() { }
        public int getFrameRate() { return 0; }
        public int getSerial() { return 0; }
        public void setAllChannels(byte[] buffer) { }
        public void receive(byte[] buffer) { }
    }
}
