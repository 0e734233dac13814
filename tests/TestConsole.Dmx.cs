/*
 * Adds a constructor for a console whose one universe sends through any IDMXWriter, for tests that
 * need their own writer instead of a FrameWriter. The network, USB and DMX input members throw
 * NotSupportedException, so a test that reaches one of them fails at once.
 */
using System;
using LE.Model;
using LE.Model.DmxDevice;
using LE2.Model;
using LE2.Model.ACN;
using LE2.Model.Artnet;
using LE2.Model.KiNet;

namespace Jalromex.Tests
{
    public partial class TestConsole
    {
        /// <summary>A console whose one universe sends through the given writer.</summary>
        public TestConsole(IDMXWriter writer) : this(0)
        {
            // this(0) creates no universe and no FrameWriter, so this is universe 0 and Writers
            // stays empty.
            m_universes.Add(new DMXUniverse(0, "test.1", writer, LockObject));
        }

        public ArtnetManager ArtnetManager => throw new NotSupportedException();
        public ACNServer ACNServer => throw new NotSupportedException();
        public KiNetV1Server KiNetV1Server => throw new NotSupportedException();
        public KiNetServer KiNetV2Server => throw new NotSupportedException();
        public AutoEnttecDmxWriter UsbDmxWriter => throw new NotSupportedException();
        public NetworkAdapterManager NetworkAdapterManager => throw new NotSupportedException();
        public DMXUniversesBuffer DMXInputBuffer => throw new NotSupportedException();
    }
}
