using System.Xml;
using LE.Model.DmxDevice;
using LE2.Model;
using LE2.Model.ACN;
using LE2.Model.Artnet;
using LE2.Model.KiNet;
using MTPARSERCOMLib;

namespace LE.Model
{
    /// <summary>
    /// The DMX outputs and inputs of the Console: 128 universes each of Art-Net, sACN, KiNet v1 and KiNet v2 and the
    /// USB-DMX universe (logical ids "artnet.1", "acn.1", "kinetv1.1", "kinet.1"..., "usb.1"), Art-Net and sACN input
    /// into the DMX input buffer, and the dmxin/dmxactive formula functions.
    /// </summary>
    public partial class Console
    {
        /// <summary>
        /// Size of the input buffer that Art-Net and sACN input write into; the universe argument
        /// of dmxin (0-15) indexes it.
        /// </summary>
        public const int NB_DMX_INPUT_UNIVERSES = 16;

        private DMXUniversesBuffer m_dmxInputBuffer;
        private NetworkAdapterManager m_networkAdapterManager;
        private ArtnetManager m_artnetManager;
        private ACNServer m_acnServer;
        private KiNetV1Server m_kiNetV1Server;
        private KiNetServer m_kiNetV2Server;
        private AutoEnttecDmxWriter m_usbDmxWriter;

        public DMXUniversesBuffer DMXInputBuffer { get { return m_dmxInputBuffer; } }
        public NetworkAdapterManager NetworkAdapterManager { get { return m_networkAdapterManager; } }
        public ArtnetManager ArtnetManager { get { return m_artnetManager; } }
        public ACNServer ACNServer { get { return m_acnServer; } }
        public KiNetV1Server KiNetV1Server { get { return m_kiNetV1Server; } }
        public KiNetServer KiNetV2Server { get { return m_kiNetV2Server; } }
        public AutoEnttecDmxWriter UsbDmxWriter { get { return m_usbDmxWriter; } }

        partial void initDmx()
        {
            m_dmxInputBuffer = new DMXUniversesBuffer(NB_DMX_INPUT_UNIVERSES);
            m_networkAdapterManager = new NetworkAdapterManager();
            // Only Art-Net and sACN get the input buffer; the KiNet servers and the USB writer are
            // given none.
            m_artnetManager = new ArtnetManager(m_dmxInputBuffer);
            m_acnServer = new ACNServer(m_dmxInputBuffer);
            m_kiNetV1Server = new KiNetV1Server();
            m_kiNetV2Server = new KiNetServer();
            m_usbDmxWriter = new AutoEnttecDmxWriter();
            // The protocol statuses hang under the DMX status; addDMXUniverse hangs each writer's
            // own status there too.
            foreach (SubsystemStatus status in new[] { m_artnetManager.Status, m_acnServer.Status, m_kiNetV1Server.Status, m_kiNetV2Server.Status })
            {
                status.Parent = m_dmxStatus;
            }
            // A universe's index is the list length when it is added, so this order fixes the
            // indices: Art-Net, sACN, KiNet v1, KiNet v2, then usb.1, all after the 16 unpatched
            // ones. Ids count from 1, so writer 0 is "artnet.1".
            for (ushort i = 0; i < ArtnetManager.NB_OUTPUT_UNIVERSES; i++)
                addDMXUniverse(new ArtnetDmxWriter(i, m_artnetManager.OutputServer), "artnet." + (i + 1));
            for (ushort i = 0; i < ACNServer.ACN_OUT_UNIVERSES; i++)
                addDMXUniverse(new ACNDmxWriter(i, m_acnServer), "acn." + (i + 1));
            for (ushort i = 0; i < KiNetV1Server.NB_OUTPUT_UNIVERSES; i++)
                addDMXUniverse(new KinetV1DmxWriter(i, m_kiNetV1Server), "kinetv1." + (i + 1));
            for (ushort i = 0; i < KiNetServer.NB_OUTPUT_UNIVERSES; i++)
                addDMXUniverse(new KinetDmxWriter(i, m_kiNetV2Server), "kinet." + (i + 1));
            addDMXUniverse(m_usbDmxWriter, "usb.1");
        }

        partial void defineDmxFunctions(MTParser parser)
        {
            // A formula made before initDmx has run gets no dmxin function.
            if (m_dmxInputBuffer == null) return;
            parser.defineFunc(new DMXInFunction(m_dmxInputBuffer));
            parser.defineFunc(new GetDMXActiveFunction(this));
        }

        /// <summary>dmxin(universe, channel): the value (0-100) last received on a channel (1-512) of an input universe (0-15).</summary>
        private class DMXInFunction : FormulaFunctions.Function
        {
            private readonly DMXUniversesBuffer m_buffer;

            public DMXInFunction(DMXUniversesBuffer buffer)
                : base("dmxin", 2, "dmxin(universe, channel)", "The value (0-100%) received over Art-Net or sACN on a channel (1-512) of an input universe (0-15).")
            {
                m_buffer = buffer;
            }

            public override double evaluate2(double universe, double channel)
            {
                // Channels are 1-based here and 0-based in the buffer, and the cast truncates, so
                // 3.9 reads channel 3. A byte of 255 gives 100 and 128 gives about 50.2.
                return m_buffer.value((int)universe, (int)channel - 1) * 100.0 / 255;
            }
        }

        /// <summary>Each protocol on its chosen adapter (the preferences' one, else the first suitable).</summary>
        partial void startDmx()
        {
            // One scan serves all four protocols, and each picks its adapter from the same list.
            m_networkAdapterManager.scanForAdapters();
            var adapters = m_networkAdapterManager.NetworkAdapters;
            m_artnetManager.start(adapters);
            m_acnServer.start(adapters);
            m_kiNetV1Server.start(adapters);
            m_kiNetV2Server.start(adapters);
        }

        partial void stopDmx()
        {
            m_artnetManager.stop();
            m_acnServer.stop();
            m_kiNetV1Server.stop();
            m_kiNetV2Server.stop();
        }

        /// <summary>After the frame's universes are sent: the synchronization packets.</summary>
        partial void evaluateDmx()
        {
            m_artnetManager.evaluate();
            // This runs after the frame's packets are sent, so it prepares for the next frame's.
            m_acnServer.evaluateBeforeSendingNewPackets();
            // KiNet v2 sends its sync packet only while its output is active; no other protocol
            // sends one here.
            if (m_kiNetV2Server.IsOutputActive) m_kiNetV2Server.sendSyncPacket();
        }

        partial void resetDmx()
        {
            m_artnetManager.reset();
            m_acnServer.reset();
            m_kiNetV1Server.reset();
            m_kiNetV2Server.reset();
        }

        partial void saveDmx(XmlNode model)
        {
            // These element names must match the ones loadDmx reads. The USB writer has
            // preferences only and no project settings.
            m_artnetManager.save(model.createChild("artnet"));
            m_acnServer.save(model.createChild("acn"));
            m_kiNetV1Server.save(model.createChild("kiNetV1"));
            m_kiNetV2Server.save(model.createChild("kiNet"));
        }

        partial void loadDmx(XmlNode model, WorkProgress progress)
        {
            // If a project lacks one of these children, that protocol stays as reset() left it.
            XmlNode node = model.getOptionalChild("artnet");
            if (node != null) m_artnetManager.load(node);
            node = model.getOptionalChild("acn");
            if (node != null) m_acnServer.load(node);
            node = model.getOptionalChild("kiNetV1");
            if (node != null) m_kiNetV1Server.load(node);
            node = model.getOptionalChild("kiNet");
            if (node != null) m_kiNetV2Server.load(node);
        }

        partial void savePreferencesDmx(XmlNode model)
        {
            m_artnetManager.savePreferences(model.createChild("artnet"));
            m_acnServer.savePreferences(model.createChild("acn"));
            m_kiNetV1Server.savePreferences(model.createChild("kiNetV1"));
            m_kiNetV2Server.savePreferences(model.createChild("kiNet"));
            m_usbDmxWriter.savePreferences(model.createChild("usbDmx"));
        }

        partial void loadPreferencesDmx(XmlNode model)
        {
            XmlNode node = model.getOptionalChild("artnet");
            if (node != null) m_artnetManager.loadPreferences(node);
            node = model.getOptionalChild("acn");
            if (node != null) m_acnServer.loadPreferences(node);
            node = model.getOptionalChild("kiNetV1");
            if (node != null) m_kiNetV1Server.loadPreferences(node);
            node = model.getOptionalChild("kiNet");
            if (node != null) m_kiNetV2Server.loadPreferences(node);
            node = model.getOptionalChild("usbDmx");
            if (node != null) m_usbDmxWriter.loadPreferences(node);
        }
    }
}
