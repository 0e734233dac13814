/*
 * Sends and receives DMX over streaming ACN (sACN): there are 128 output and 16 input universe
 * slots, and each local zero-based index maps to a wire universe number of index + 1 + offset.
 * Setting CurNetworkAdapter closes any open socket, opens a new one on the adapter's IP, rejoins
 * the subscribed input universes and starts a one-second timer. That timer turns per-universe
 * packet counters into activity flags. Outgoing data goes through sendOutput, and
 * evaluateBeforeSendingNewPackets emits a sync packet for the previous batch. Incoming packets
 * inside the input offset window are written into the shared DMXUniversesBuffer. Adapter choice is
 * persisted separately from the session settings.
 */
using Acn;
using Acn.Packets.sAcn;
using Acn.Sockets;

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

using LE.Model;

namespace LE2.Model.ACN
{
    public class ACNServer
    {
        public const Int32 ACN_OUT_UNIVERSES = 128;
        public const Int32 ACN_IN_UNIVERSES = 16;
        public const Int32 ACN_LAST_UNIVERSE_INDEX = 63999;

        /// <summary>
        /// Put into every outgoing DMX packet. 100 is also the value that reset() and a missing
        /// load() attribute fall back to.
        /// </summary>
        private Byte m_priority = 100;
        private Boolean m_alwaysSend;
        private bool m_sendSync;

        /// <summary>
        /// Shifts local indices to wire universes: with an offset of 10, local index 0 is sent or
        /// joined as universe 11.
        /// </summary>
        private int m_inputUniverseOffset;
        private int m_outputUniverseOffset;

        /// <summary>
        /// Created once per instance and passed to every socket it opens, so switching adapters
        /// keeps the same source identifier.
        /// </summary>
        private Guid m_sessionGuid = Guid.NewGuid( );

        private DMXUniversesBuffer m_dmxDataBuffer;

        /// <summary>
        /// A Windows Forms timer, so its Tick runs on the UI message loop. It only runs while a
        /// connected adapter's socket is open.
        /// </summary>
        private Timer m_updateTimer;

        private List<UniverseInfo> m_outputUniversesInfo = new List<UniverseInfo>();

        private List<UniverseInfo> m_inputUniversesInfo = new List<UniverseInfo>();

        private StreamingAcnSocket m_streamerSocket;
        private NetworkAdapter m_networkAdapter;
        /// <summary>
        /// Guards socket creation, closing and join/drop calls. sendOutput does not take it and
        /// instead reads the field once into a local.
        /// </summary>
        private object m_streamerLock = new Object( );

        private SubsystemStatus m_status = new SubsystemStatus();

        /// <summary>
        /// Holds the adapter loaded from preferences until an adapter is actually in use. It is
        /// only replaced by loadPreferences.
        /// </summary>
        private string m_preferredNetworkAdapterMAC ="";
        private string m_preferredNetworkAdapterIP = "";

        /// <summary>
        /// Both lists are filled to their fixed sizes here, and their entries are never replaced
        /// afterwards. The other methods index them directly and reset their fields in place.
        /// </summary>
        public ACNServer(DMXUniversesBuffer dmxInBuffer)
        {
            m_dmxDataBuffer = dmxInBuffer;

            for (Int32 i = 0; i < ACN_OUT_UNIVERSES; i++)
            {
                m_outputUniversesInfo.Add(new UniverseInfo());
            }

            for (Int32 i = 0; i < ACN_IN_UNIVERSES; i++)
            {
                m_inputUniversesInfo.Add(new UniverseInfo());
            }

            m_updateTimer = new Timer();
            m_updateTimer.Interval = 1000;
            m_updateTimer.Tick += m_updateTimer_Tick;
        }

        /// <summary>
        /// While an adapter is in use, its MAC and IP are written. Otherwise the loaded preference
        /// is written back, so it survives a session in which that adapter was unavailable.
        /// </summary>
        public void savePreferences(XmlNode node)
        {
            XmlHelpers.setChildValue(node, "networkAdapter", CurNetworkAdapter != null ? CurNetworkAdapter.mac : m_preferredNetworkAdapterMAC);
            XmlHelpers.setChildValue(node, "networkAdapterIP", CurNetworkAdapter != null ? CurNetworkAdapter.ip : m_preferredNetworkAdapterIP);
        }

        public void save(XmlNode node)
        {
            XmlHelpers.setChildValue(node, "outputUniverseOffset", (Double)m_outputUniverseOffset);
            XmlHelpers.setChildValue(node, "inputUniverseOffset", (Double)m_inputUniverseOffset);
            XmlHelpers.setAttribute(node, "alwaysSend", AlwaysSend);
            XmlHelpers.setAttribute(node, "priority", (Int32)Priority);
            XmlHelpers.setAttribute(node, "sync", SendSync);

            // Only universes that differ from the default are written, as explained in the two
            // helpers below.
            saveOutputUniverses(XmlHelpers.createChild(node, "universes"));
            saveInputUniverses(XmlHelpers.createChild(node, "inputUniverses"));
        }

        public event EventHandler PreferencesChanged;

        public void loadPreferences(XmlNode node)
        {
            m_preferredNetworkAdapterMAC = XmlHelpers.getOptionalChildAsString(node, "networkAdapter", "");
            m_preferredNetworkAdapterIP = XmlHelpers.getOptionalChildAsString(node, "networkAdapterIP", "");
        }

        /// <summary>
        /// Missing offsets keep their current values, while missing attributes reset to defaults.
        /// The offset fields are written directly, so OutputUniverseOffsetChange does not fire and
        /// the socket is not rejoined. The loaded subscription flags are not applied to an open
        /// socket here. PreferencesChanged at the end is the single notification.
        /// </summary>
        public void load(XmlNode node)
        {
            m_outputUniverseOffset = (Int32)XmlHelpers.getOptionalChildAsDouble(node, "outputUniverseOffset", m_outputUniverseOffset);
            m_inputUniverseOffset = (Int32)XmlHelpers.getOptionalChildAsDouble(node, "inputUniverseOffset", m_inputUniverseOffset);
            AlwaysSend = XmlHelpers.getOptionalAttributeAsBool(node, "alwaysSend", false);
            // The cast to Byte truncates values above 255, so 300 becomes 44.
            Priority = (Byte)XmlHelpers.getOptionalAttributeAsInt(node, "priority", 100);
            SendSync = XmlHelpers.getOptionalAttributeAsBool(node, "sync", false);

            XmlNode universeNode = XmlHelpers.getOptionalChild(node, "universes");
            if (universeNode != null)
            {
                loadOutputUniverses(universeNode);
            }

            XmlNode inputUniverseNode = XmlHelpers.getOptionalChild(node, "inputUniverses");
            if (inputUniverseNode != null)
            {
                loadInputUniverses(inputUniverseNode);
            }

            if (PreferencesChanged != null)
                PreferencesChanged(this, new EventArgs());
        }

        /// <summary>
        /// Priority and SendSync go through their setters and fire their own events. Offsets,
        /// unicast targets and subscription flags are changed in place without touching the socket.
        /// </summary>
        public void reset()
        {
            m_outputUniverseOffset = 0;
            m_inputUniverseOffset = 0;
            AlwaysSend = false;
            Priority = 100;
            SendSync = false;

            foreach (UniverseInfo uinfo in m_outputUniversesInfo)
            {
                uinfo.unicastAddress = null;
            }

            foreach (UniverseInfo uinfo in m_inputUniversesInfo)
            {
                uinfo.subscribed = false;
            }

            if (PreferencesChanged != null)
                PreferencesChanged(this, new EventArgs());
        }

        /// <summary>
        /// Set by each sendOutput and cleared when evaluateBeforeSendingNewPackets sends a sync
        /// packet.
        /// </summary>
        private Boolean PacketsSentSinceLastSync { get; set; }

        public Boolean AlwaysSend { get; set; }

        public Int32 NbOutUniverses
        {
            get { return ACN_OUT_UNIVERSES; }
        }

        public Int32 NbInUniverses
        {
            get { return ACN_IN_UNIVERSES; }
        }

        /// <summary>
        /// The index is not range-checked here, so a value outside 0..127 throws from the list
        /// indexer. A null result means the universe uses the default destination.
        /// </summary>
        public IPAddress getUniverseUnicastAddress(Int32 universe)
        {
            return m_outputUniversesInfo[universe].unicastAddress;
        }

        /// <summary>
        /// Returns the address just stored. The change takes effect on the next sendOutput for that
        /// universe.
        /// </summary>
        public IPAddress setUniverseUnicastAddress(Int32 universe, IPAddress address)
        {
            return (m_outputUniversesInfo[universe].unicastAddress = address);
        }

        public SubsystemStatus Status
        {
            get { return m_status; }
        }

        public event EventHandler<Byte> PriorityChanged;

        /// <summary>
        /// PriorityChanged fires only when the value actually changes.
        /// </summary>
        public Byte Priority
        {
            get { return m_priority; }
            set
            {
                if (m_priority == value)
                    return;

                m_priority = value;

                if (PriorityChanged != null)
                    PriorityChanged(this, m_priority);
            }
        }

        /// <summary>
        /// The flag reflects the last completed one-second timer window, not the current instant.
        /// </summary>
        public Boolean isOutputUniverseActive( Int32 universe )
        {
            if (universe < 0 || universe >= ACN_OUT_UNIVERSES)
                throw new Exception( "Bad universe" );
            return (m_outputUniversesInfo[universe].isActive);
        }

        public Boolean isInputUniverseActive(Int32 universe)
        {
            if (universe < 0 || universe >= ACN_IN_UNIVERSES)
                throw new Exception("Bad universe");
            return (m_inputUniversesInfo[universe].isActive);
        }

        public Boolean isInputUniverseSubscribed(Int32 universe)
        {
            if (universe < 0 || universe >= ACN_IN_UNIVERSES)
                throw new Exception("Bad universe");
            return (m_inputUniversesInfo[universe].subscribed);
        }

        /// <summary>
        /// The flag is stored before the socket call, so it keeps the new value even if the join or
        /// drop throws. The failure is reported through Status instead. With no socket open, that
        /// call fails too. The flag is then joined later by initSocket.
        /// </summary>
        public void setInputUniverseSubscribed(Int32 universe, Boolean subscribed)
        {
            if (universe < 0 || universe >= ACN_IN_UNIVERSES)
                throw new Exception("Bad universe");

            if (m_inputUniversesInfo[universe].subscribed == subscribed)
                return;

            m_inputUniversesInfo[universe].subscribed = subscribed;

            lock (m_streamerLock)
            {
                try
                {
                    if (subscribed)
                    {
                        // Wire universe = index + 1 + offset, so index 3 with an offset of 0 joins
                        // universe 4.
                        m_streamerSocket.JoinDmxUniverse(universe + 1 + m_inputUniverseOffset);
                    }
                    else
                    {
                        m_streamerSocket.DropDmxUniverse(universe + 1 + m_inputUniverseOffset);
                    }
                }
                catch (Exception ex)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.CONFIG, "Error subscribing to input universe", ex);
                }
            }
        }

        public delegate void OutputUniverseOffsetChangeHandler(ACNServer server, Int32 offset);
        public event OutputUniverseOffsetChangeHandler OutputUniverseOffsetChange;

        /// <summary>
        /// Only the stored value and an event change. The new offset applies from the next
        /// sendOutput and also moves SynchronizationUniverse.
        /// </summary>
        public Int32 OutputUniverseOffset
        {
            get { return m_outputUniverseOffset; }
            set
            {
                if (m_outputUniverseOffset == value)
                    return;

                m_outputUniverseOffset = value;

                if( OutputUniverseOffsetChange != null )
                    OutputUniverseOffsetChange(this, m_outputUniverseOffset);
            }
        }

        /// <summary>
        /// Order matters: memberships are dropped while the old offset is still in place, then
        /// rejoined with the new one. Going from 0 to 20, index 0 drops universe 1 and joins
        /// universe 21.
        /// </summary>
        public Int32 InputUniverseOffset
        {
            get { return m_inputUniverseOffset; }
            set
            {
                if (m_inputUniverseOffset == value)
                    return;

                internalUnsubscribeToAllInputUniverses();

                m_inputUniverseOffset = value;

                internalSubscribeToAllInputUniverses();
            }
        }

        public String PreferredNetworkAdapterMAC
        {
            get { return m_preferredNetworkAdapterMAC; }
        }
        
        public String PreferredNetworkAdapterIP
        {
            get { return m_preferredNetworkAdapterIP; }
        }

        /// <summary>
        /// Null, or the same instance, is ignored. Any other value stops the current socket first.
        /// A disconnected adapter is still stored, but no socket or timer is started and an error
        /// is reported instead.
        /// </summary>
        public NetworkAdapter CurNetworkAdapter
        {
            get { return m_networkAdapter; }
            set
            {
                try
                {
                    // The casts to Object force a reference comparison, so an adapter that is
                    // equal but a different instance still triggers a restart.
                    if (value == null || (Object)m_networkAdapter == (Object)value)
                        return;

                    stop();

                    m_networkAdapter = value;

                    if (m_networkAdapter.connected)
                    {
                        initSocket();

                        m_updateTimer.Start();

                        Status.clearError();
                    }
                    else
                    {
                        Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.CONFIG, "Network adapter " + m_networkAdapter.ip + " is disconnected.", "");
                    }
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    // Socket errors from opening the port are mapped to specific status messages.
                    // Any other failure gets the generic message below.
                    if (ex.SocketErrorCode == System.Net.Sockets.SocketError.AddressAlreadyInUse)
                    {
                        Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.CONFIG, "Address Already In Use.", "The address "+ m_networkAdapter.ip +" is already used by another service. Make sure OSC or TUIO isn't using it.");
                    }
                    else if (ex.SocketErrorCode == System.Net.Sockets.SocketError.AccessDenied)
                    {
                        Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.CONFIG, "Access Denied", "Looks like another application is using this address (" + m_networkAdapter.ip + ") and has locked it. You can retry after closing it.");
                    }
                    else
                    {
                        Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.CONFIG, "Error setting network adapter.", ex);
                    }
                }
                catch (Exception ex)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.CONFIG, "Error setting network adapter.", ex);
                }
            }
        }

        /// <summary>
        /// The handlers are attached after Open succeeds. Subscriptions recorded while no socket
        /// existed are then joined from the flags.
        /// </summary>
        private void initSocket()
        {
            lock (m_streamerLock)
            {
                m_streamerSocket = new StreamingAcnSocket(m_sessionGuid, "Jalromex");
                m_streamerSocket.Open(IPAddress.Parse(m_networkAdapter.ip), true, ACN_IN_UNIVERSES, ACN_OUT_UNIVERSES);
                m_streamerSocket.UnhandledException += M_streamerSocket_UnhandledException;
                m_streamerSocket.NewPacket += m_streamerSocket_NewPacket;

                internalSubscribeToAllInputUniverses();
            }
        }

        /// <summary>
        /// Errors that the socket raises outside the calls made here end up only in Status.
        /// </summary>
        private void M_streamerSocket_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.CONFIG, "Error receiving sACN.", e.ExceptionObject as Exception);
        }

        /// <summary>
        /// Call this before each new batch of sendOutput calls. The sync packet releases the frames
        /// sent in the previous batch, and it is skipped when nothing was sent since the last one.
        /// </summary>
        public void evaluateBeforeSendingNewPackets()
        {
            if( SendSync && PacketsSentSinceLastSync )
            {
                PacketsSentSinceLastSync = false;
                sendSyncPacket();
            }
        }

        /// <summary>
        /// The socket field is read once into a local, so a concurrent stop() that nulls the field
        /// cannot cause a null call between the check and the send. The universe index is not
        /// range-checked.
        /// </summary>
        public void sendOutput(Int32 universe, Byte[] data)
        {
            var streamerSocket = m_streamerSocket;
            if (streamerSocket == null)
                return;

            UniverseInfo uinfo = m_outputUniversesInfo[universe];
            uinfo.counter++;

            // A null unicast address means the SendDmx overload without a destination is used.
            IPAddress destAddress = uinfo.unicastAddress;

            // On a loopback adapter every universe is forced onto the address path, which then
            // becomes broadcast below.
            if( m_networkAdapter.type == NetworkInterfaceType.Loopback )
            {
                destAddress = IPAddress.Loopback;
            }

            if (destAddress == null)
            {
                streamerSocket.SendDmx(universe + 1 + m_outputUniverseOffset, data, Priority, SynchronizationUniverse);
            }
            else
            {
                if (destAddress == IPAddress.Loopback)
                {
                    destAddress = IPAddress.Broadcast;
                }
                streamerSocket.SendDmx(universe + 1 + m_outputUniverseOffset, data, Priority, destAddress, SynchronizationUniverse);
            }

            // Marks the batch so that the next evaluateBeforeSendingNewPackets emits a sync.
            PacketsSentSinceLastSync = true;
        }

        /// <summary>
        /// 0 means no synchronization. Otherwise it is the first output wire universe, so an offset
        /// of 10 gives 11. Loopback adapters never use sync.
        /// </summary>
        private Int32 SynchronizationUniverse
        {
            get
            {
                if (!SendSync || m_networkAdapter.type == NetworkInterfaceType.Loopback)
                    return 0;
                return OutputUniverseOffset + 1;
            }
        }

        public event EventHandler<Boolean> SendACNSyncChanged;

        public Boolean SendSync
        {
            get { return m_sendSync; }
            set
            {
                if (m_sendSync == value)
                    return;

                m_sendSync = value;

                if (SendACNSyncChanged != null)
                    SendACNSyncChanged(this, value);
            }
        }

        /// <summary>
        /// Does nothing when sync is off or the adapter is loopback. The null-conditional call
        /// tolerates a stopped socket.
        /// </summary>
        public void sendSyncPacket()
        {
            if (SynchronizationUniverse == 0)
            {
                return;
            }
            m_streamerSocket?.SendSyncPacket(SynchronizationUniverse);
        }

        /// <summary>
        /// Chooses an adapter from the list using the stored MAC and IP preferences. A null result
        /// is ignored by the CurNetworkAdapter setter.
        /// </summary>
        public void start(List<NetworkAdapter> adapters)
        {
            try
            {
                CurNetworkAdapter = NetworkAdapter.findSuitableFromList( adapters, m_preferredNetworkAdapterMAC, m_preferredNetworkAdapterIP );
            }
            catch (Exception ex)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.CONFIG, "Unable to set network adapter", ex);
            }
        }

        /// <summary>
        /// The timer is stopped first, so activity flags keep their last values. Handlers are
        /// detached before Close so that no packet callbacks reach this object afterwards. Close
        /// failures are swallowed, and the field is nulled regardless, which makes sendOutput skip
        /// from then on.
        /// </summary>
        public void stop()
        {
            m_updateTimer.Stop();

            if ( m_streamerSocket != null)
            {
                lock (m_streamerLock)
                {
                    try
                    {
                        m_streamerSocket.UnhandledException -= M_streamerSocket_UnhandledException;
                        m_streamerSocket.NewPacket -= m_streamerSocket_NewPacket;
                        m_streamerSocket.Close(500 /* time out in milliseconds */);
                    }
                    catch (Exception) { }
                    m_streamerSocket = null;
                }
            }

            Status.clearError();
        }

        /// <summary>
        /// Only universes with a unicast target are written, and id is the zero-based list index.
        /// </summary>
        private void saveOutputUniverses(XmlNode universesNode)
        {
            Int32 universe = 0;
            foreach (UniverseInfo uinfo in m_outputUniversesInfo)
            {
                if (uinfo.unicastAddress != null)
                {
                    XmlNode universeNode = XmlHelpers.createChild(universesNode, "universe");
                    XmlHelpers.setAttribute(universeNode, "id", universe);
                    XmlHelpers.setAttribute(universeNode, "unicastIP", uinfo.unicastAddress.ToString());
                }
                universe++;
            }
        }

        private void saveInputUniverses(XmlNode universesNode)
        {
            Int32 universe = 0;
            foreach (UniverseInfo uinfo in m_inputUniversesInfo)
            {
                if (uinfo.subscribed)
                {
                    XmlNode universeNode = XmlHelpers.createChild(universesNode, "universe");
                    XmlHelpers.setAttribute(universeNode, "id", universe);
                    XmlHelpers.setAttribute(universeNode, "subscribed", true);
                }
                universe++;
            }
        }

        /// <summary>
        /// Every target is cleared first, so a universe absent from the XML goes back to the
        /// default destination. Ids outside the list are skipped. An unparsable IP leaves the entry
        /// null, because TryParse outputs null on failure.
        /// </summary>
        private void loadOutputUniverses(XmlNode universesNode)
        {
            foreach (UniverseInfo uinfo in m_outputUniversesInfo)
            {
                uinfo.unicastAddress = null;
            }

            foreach (XmlNode node in universesNode.ChildNodes)
            {
                if (node.Name == "universe")
                {
                    Int32 id = XmlHelpers.getMandatoryAttributeAsInt(node, "id");

                    if (id >= 0 && id < m_outputUniversesInfo.Count)
                    {
                        String ipString = XmlHelpers.getOptionalAttributeAsString(node, "unicastIP", null);
                        if (ipString != null)
                        {
                            IPAddress.TryParse(ipString, out m_outputUniversesInfo[id].unicastAddress);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// All flags are cleared first, so the fallback value for a universe entry without the
        /// attribute is false. Ids outside 0..15 are ignored.
        /// </summary>
        private void loadInputUniverses(XmlNode universesNode)
        {
            foreach (UniverseInfo uinfo in m_inputUniversesInfo)
            {
                uinfo.subscribed = false;
            }

            foreach (XmlNode node in universesNode.ChildNodes)
            {
                if (node.Name == "universe")
                {
                    Int32 id = XmlHelpers.getMandatoryAttributeAsInt(node, "id");

                    if (id >= 0 && id < m_inputUniversesInfo.Count)
                    {
                        m_inputUniversesInfo[id].subscribed = XmlHelpers.getOptionalAttributeAsBool( node, "subscribed", m_inputUniversesInfo[id].subscribed);
                    }
                }
            }
        }

        /// <summary>
        /// Converts the wire universe to a local index: with an offset of 20, wire universe 25
        /// gives 24, which lies within [20, 36) and becomes local 4. Universes outside the window
        /// are dropped without counting.
        /// </summary>
        void m_streamerSocket_NewPacket(object sender, NewPacketEventArgs<DmxPacket> e)
        {
            int localUniverse = e.Packet.Framing.Universe - 1;
            if (localUniverse < m_inputUniverseOffset || localUniverse >= (m_inputUniverseOffset + ACN_IN_UNIVERSES))
            {
                return;
            }
            localUniverse -= m_inputUniverseOffset;

            // Packets with priority 0 are not written but still count as activity below.
            if (e.Packet.Framing.Priority > 0)
            {
                int startCode = e.Packet.Dmx.Data.Length == 0 ? 0 : e.Packet.Dmx.Data[0];

                // Only start code 0 carries level data. The start code byte is skipped by writing
                // from position 1 with one byte less.
                if (startCode == 0)
                {
                    m_dmxDataBuffer.write(localUniverse, e.Packet.Dmx.Data, 1, e.Packet.Dmx.Data.Length - 1);
                }
            }

            // Counts every in-window packet for the next timer tick, whatever its priority or
            // start code.
            m_inputUniversesInfo[localUniverse].counter ++;
        }

        /// <summary>
        /// Each tick marks a universe active if it saw at least one packet since the previous tick,
        /// then restarts the count.
        /// </summary>
        private void m_updateTimer_Tick(object sender, EventArgs e)
        {
            for (Int32 i = 0; i < ACN_OUT_UNIVERSES; i++)
            {
                m_outputUniversesInfo[i].isActive = (m_outputUniversesInfo[i].counter > 0);
                m_outputUniversesInfo[i].counter = 0;
            }

            for (Int32 i = 0; i < ACN_IN_UNIVERSES; i++)
            {
                m_inputUniversesInfo[i].isActive = (m_inputUniversesInfo[i].counter > 0);
                m_inputUniversesInfo[i].counter = 0;
            }
        }

        /// <summary>
        /// Uses the current input offset, so InputUniverseOffset calls this before changing the
        /// field. With no socket open it does nothing.
        /// </summary>
        private void internalUnsubscribeToAllInputUniverses()
        {
            for (Int32 i = 0; i < m_inputUniversesInfo.Count; i++)
            {
                if (isInputUniverseSubscribed(i))
                {
                    m_streamerSocket?.DropDmxUniverse(i + 1 + m_inputUniverseOffset);
                }
            }
        }

        /// <summary>
        /// Joins every flagged universe at the current offset. It is used both after a socket opens
        /// and after an offset change.
        /// </summary>
        private void internalSubscribeToAllInputUniverses()
        {
            for (Int32 i = 0; i < m_inputUniversesInfo.Count; i++)
            {
                if (isInputUniverseSubscribed(i))
                {
                    m_streamerSocket?.JoinDmxUniverse(i + 1 + m_inputUniverseOffset);
                }
            }
        }

        /// <summary>
        /// Per-universe state: counter and isActive track traffic, unicastAddress is only used for
        /// outputs, where null means the default destination, and subscribed is only used for
        /// inputs.
        /// </summary>
        private class UniverseInfo
        {
            public Int32 counter = 0;
            public Boolean isActive = false;
            public IPAddress unicastAddress = null;
            public Boolean subscribed = false;
        }
    }
}
