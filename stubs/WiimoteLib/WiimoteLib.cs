// Stand-in for WiimoteLib (Brian Peek's Wii remote library over Bluetooth HID), which no served NuGet package provides.
// There is no HID device here: FindAllWiimotes finds no remote. A Wiimote can still be made and its state set, so the
// code that reads a remote's state runs.
using System;
using System.Collections;
using System.Collections.Generic;

namespace WiimoteLib
{
    public enum InputReport { Buttons = 0x30, ButtonsAccel = 0x31, IRAccel = 0x33, ExtensionAccel = 0x35, IRExtensionAccel = 0x37 }

    public enum ExtensionType : long { None = 0, Nunchuk = 0x0000a4200000, ClassicController = 0x0000a4200101 }

    public class WiimoteNotFoundException : Exception
    {
        public WiimoteNotFoundException(string message) : base(message) { }
    }

    public struct Point3F { public float X, Y, Z; }

    public struct AccelState { public Point3F Values; }

    public struct ButtonState { public bool A, B, Plus, Home, Minus, One, Two, Up, Down, Left, Right; }

    public struct NunchukState { public AccelState AccelState; public bool C, Z; }

    public class WiimoteState
    {
        public ButtonState ButtonState;
        public AccelState AccelState;
        public NunchukState NunchukState;
        public float Battery;
        public bool Extension;
        public ExtensionType ExtensionType;
    }

    public class WiimoteExtensionChangedEventArgs : EventArgs
    {
        public WiimoteExtensionChangedEventArgs(ExtensionType type, bool inserted) { ExtensionType = type; Inserted = inserted; }
        public ExtensionType ExtensionType { get; private set; }
        public bool Inserted { get; private set; }
    }

    public class Wiimote
    {
        public Wiimote(string hidDevicePath) { HIDDevicePath = hidDevicePath; }
        public string HIDDevicePath { get; private set; }
        public WiimoteState WiimoteState { get; } = new WiimoteState();
        public event EventHandler<WiimoteExtensionChangedEventArgs> WiimoteExtensionChanged;
        public void Connect() { }
        public void Disconnect() { }
        public void SetReportType(InputReport type, bool continuous) { }
        public void SetLEDs(int leds) { }
        public void SetLEDs(bool led1, bool led2, bool led3, bool led4) { }
    }

    public class WiimoteCollection : IEnumerable<Wiimote>
    {
        private readonly List<Wiimote> m_wiimotes = new List<Wiimote>();

        /// <summary>No Bluetooth HID device here: none found.</summary>
        public void FindAllWiimotes()
        {
            throw new WiimoteNotFoundException("No Wiimotes found in HID device list.");
        }

        public IEnumerator<Wiimote> GetEnumerator() { return m_wiimotes.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
