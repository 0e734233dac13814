/*
 * Sends data packets for 128 output universes over UDP port 6038 from one local network adapter,
 * with an optional unicast address and a port byte per universe. start picks an adapter using
 * saved MAC and IP preferences. Assigning CurNetworkAdapter closes any open socket, then binds a
 * new one and starts a one-second timer if the adapter is connected. Callers build packets from
 * generateOutputHeader and pass them to sendOutput, which stamps the universe's port byte and
 * sends unicast or broadcast. Each send bumps a per-universe counter that the timer turns into
 * activity flags before clearing it. Setup failures are recorded in Status rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Concurrent;
using System.Xml;

using LE;
using LE.Model;

namespace LE2.Model.KiNet
{
    public class KiNetServer
    {
        /// <summary>
        /// Universe numbers used by the public methods are indexes 0 to 127 into
        /// m_outputUniversesStats.
        /// </summary>
        public const int NB_OUTPUT_UNIVERSES = 128;

        /// <summary>
        /// Built once in the constructor as a 16-byte array: the 12-byte common header with the
        /// sync opcode, followed by four zero bytes.
        /// </summary>
        private byte[] m_syncPacket;

        //***********************************
        // Common Specs
        private const int PORT = 6038;
        private const byte VERSION = 1;

        //***********************************
        // Packets
        private const int HEADER_SIZE = 12;
        /// <summary>
        /// The port-out header is 24 bytes: the common 12, plus 12 written by fillPortOutHeader.
        /// </summary>
        private const int PORTOUT_HEADER_SIZE = HEADER_SIZE + 12;
        
        private const UInt16 OPCODE_SYNC = 0x0109;
        private const UInt16 OPCODE_PORTOUT = 0x0108;

        //**********************************
        // Network Vars
        private NetworkAdapter m_networkAdapter;
        /// <summary>
        /// Written only by the timer tick; true when at least one universe was sent to during the
        /// last interval.
        /// </summary>
        private bool m_isOutputActive = false;
        private string m_preferredNetworkAdapterMAC = ""; //Constraint that MAC is the first item in adapter list XML
        private string m_preferredNetworkAdapterIP = "";

        /// <summary>
        /// Serialises socket creation in initSocket with socket closing in stop. The send methods
        /// copy m_socket into a local without taking this lock.
        /// </summary>
        object m_lockObject = new object();
        /// <summary>
        /// A Windows Forms timer raises Tick through the message loop of the thread that owns it,
        /// so the tick handler runs there rather than on a pool thread.
        /// </summary>
        private System.Windows.Forms.Timer m_updateTimer;
        private UdpClient m_socket = null;
        private SubsystemStatus m_status = new SubsystemStatus();
        /// <summary>
        /// One entry per universe, created in the constructor and never replaced; load and reset
        /// change the entries in place.
        /// </summary>
        private UniverseStats[] m_outputUniversesStats;
        /// <summary>
        /// The fallback destination for sends is the limited broadcast address 255.255.255.255.
        /// </summary>
        private IPAddress m_broadcastIp = IPAddress.Broadcast;
        
        //*******************************
        // Nested classes
        private class UniverseStats
        {
            /// <summary>
            /// The number of sendOutput calls since the last timer tick.
            /// </summary>
            public int counter = 0;
            public bool isActive = false;
            public IPAddress unicastAddress = null;

            /// <summary>
            /// A universe whose port equals this default and that has no unicast address is left
            /// out when saving.
            /// </summary>
            public const byte DEFAULT_PORT = 1;
            public byte Port = DEFAULT_PORT;
        }

        //**************************
        // Construction

        public KiNetServer()
        {
            // The sync packet depends only on constants, so it is built once here and reused for
            // every sendSyncPacket call.
            createSyncPacket();
            m_outputUniversesStats = new UniverseStats[NB_OUTPUT_UNIVERSES];
            for (int i = 0; i < NB_OUTPUT_UNIVERSES; ++i)
            {
                m_outputUniversesStats[i] = new UniverseStats();
            }
            m_updateTimer = new System.Windows.Forms.Timer();
            // Activity is judged over one-second windows.
            m_updateTimer.Interval = 1000;
            m_updateTimer.Tick += new System.EventHandler(this.m_updateTimer_Tick);
        }

        public string PreferredNetworkAdapterMAC
        {
            get { return m_preferredNetworkAdapterMAC; }
        }
        public string PreferredNetworkAdapterIP
        {
            get { return m_preferredNetworkAdapterIP; }
        }
        public void savePreferences(XmlNode node)
        {
            // Saves the active adapter when there is one; otherwise the preferences loaded earlier
            // are written back so they are not lost.
            XmlHelpers.setChildValue(node, "networkAdapter", CurNetworkAdapter != null ? CurNetworkAdapter.mac : m_preferredNetworkAdapterMAC);
            XmlHelpers.setChildValue(node, "networkAdapterIP", CurNetworkAdapter != null ? CurNetworkAdapter.ip : m_preferredNetworkAdapterIP);                
        }
        public void save(XmlNode node)
        {
            saveOutputUniverses(XmlHelpers.createChild(node, "universes"));
        }
        /// <summary>
        /// Raised after load and reset, but not after loadPreferences.
        /// </summary>
        public event EventHandler PreferencesChanged;
        public void loadPreferences(XmlNode node)
        {
            // Only stores the preferences; they take effect at the next start call.
            m_preferredNetworkAdapterMAC = XmlHelpers.getOptionalChildAsString(node, "networkAdapter", "");
            m_preferredNetworkAdapterIP = XmlHelpers.getOptionalChildAsString(node, "networkAdapterIP", "");
        }
        public void load(XmlNode node)
        {
            // When the node is absent, the current universe settings stay as they are, but
            // PreferencesChanged is still raised.
            XmlNode universesNode = XmlHelpers.getOptionalChild(node, "universes");
            if (universesNode != null)
            {
                loadOutputUniverses(universesNode);
            }
            if(PreferencesChanged != null)
                PreferencesChanged(this, new EventArgs());
        }
        private void saveOutputUniverses(XmlNode universesNode)
        {
            int id = 0;
            foreach (UniverseStats universeStats in m_outputUniversesStats)
            {
                // Only universes with a non-default port or a unicast address are written. Their
                // id is the array index, which advances for skipped entries too. For example, if
                // only universe 5 has port 2, one element is written with id 5, port 2 and no
                // unicastIP.
                if ((universeStats.Port != UniverseStats.DEFAULT_PORT)||(universeStats.unicastAddress != null))
                {
                    var universeNode = XmlHelpers.createChild(universesNode, "universe");
                    XmlHelpers.setAttribute(universeNode, "id", id);
                    if (universeStats.unicastAddress != null)
                        XmlHelpers.setAttribute(universeNode, "unicastIP", universeStats.unicastAddress.ToString());
                    XmlHelpers.setAttribute(universeNode, "port", (int)universeStats.Port);
                }
                id++;
            }
        }
        private void loadOutputUniverses(XmlNode universesNode)
        {
            // Every universe is reset to its defaults first, so universes missing from the file do
            // not keep earlier settings.
            foreach (UniverseStats universeStats in m_outputUniversesStats)
            {
                universeStats.unicastAddress = null;
                universeStats.Port = UniverseStats.DEFAULT_PORT;
            }

            foreach (XmlNode node in universesNode.ChildNodes)
            {
                if (node.Name == "universe")
                {
                    int id = XmlHelpers.getMandatoryAttributeAsInt(node, "id");
                    // Ids outside 0 to 127 are ignored without an error.
                    if ((id >= 0) && (id < m_outputUniversesStats.Length))
                    {
                        string address = XmlHelpers.getOptionalAttributeAsString(node, "unicastIP", null);
                        if (address != null)
                        {
                            // If the text does not parse, TryParse stores null, so that universe
                            // falls back to broadcast.
                            IPAddress.TryParse(address, out m_outputUniversesStats[id].unicastAddress);
                        }
                        m_outputUniversesStats[id].Port = (byte)XmlHelpers.getOptionalAttributeAsInt(node, "port", UniverseStats.DEFAULT_PORT);
                    }
                }
            }
        }

        /// <summary>
        /// Clears only the per-universe addresses and ports; the adapter, socket and preferences
        /// are untouched.
        /// </summary>
        public void reset()
        {
            foreach (UniverseStats universeStats in m_outputUniversesStats)
            {
                universeStats.unicastAddress = null;
                universeStats.Port = UniverseStats.DEFAULT_PORT;
            }
            if (PreferencesChanged != null)
                PreferencesChanged(this, new EventArgs());
        }
       

        /// <summary>
        /// A null value, or one equal to the current adapter by ==, is ignored, so reassigning the
        /// same adapter does not restart the socket. Any exception is stored in Status.
        /// </summary>
        public NetworkAdapter CurNetworkAdapter
        {
            get { return m_networkAdapter; }
            set 
            {
                try
                {
                    if (value == null)
                        return;
                    if (m_networkAdapter == value)
                        return;

                    m_networkAdapter = value;
                    restartNetwork();
                }
                catch (Exception ex)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error setting network adapter.", ex);
                }
            }
        }
        private void restartNetwork()
        {
            try
            {
                if (m_networkAdapter == null)
                    return;

                // stop must close the old socket first, because initSocket throws if m_socket is
                // still set.
                stop();

                // For a disconnected adapter, the socket stays closed and the timer stays stopped,
                // but the adapter remains selected. A later assignment of that same adapter is
                // then ignored by the setter's equality check.
                if (m_networkAdapter.connected)
                {
                    afterNetworkConfigChanged();
                }
                else
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Network adapter " + m_networkAdapter.ip + " is disconnected.",
                        "");
                }
            }
            catch (Exception ex)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error setting network adapter.", ex);
            }
        }
        public void start(List<NetworkAdapter> adapters)
        {
            try
            {
                // When findSuitableFromList gives null, the setter ignores it and no socket is
                // opened.
                CurNetworkAdapter = NetworkAdapter.findSuitableFromList(adapters, m_preferredNetworkAdapterMAC, m_preferredNetworkAdapterIP);
            }
            catch (Exception ex)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Unable to set network adapter", ex);
            }

        }
        public void stop()
        {
            // With the timer stopped, isActive and IsOutputActive keep their last values until it
            // runs again.
            m_updateTimer.Stop();
            lock (m_lockObject)
            {
                try
                {
                    if (m_socket != null)
                    {
                        m_socket.Close();
                    }

                }
                catch { }
                // Clearing here means that any error shown afterwards comes from the restart that
                // follows.
                Status.clearError();

                // Once this is null, sendOutput and sendSyncPacket return without sending.
                m_socket = null;
            }
        }
        private void afterNetworkConfigChanged()
        {
            // The timer starts only when a socket was bound, so activity flags update only while
            // output is possible.
            if (!initSocket())
                return;
            m_updateTimer.Start();      
        }


        public string DefaultOutputIP
        {
            get { return "broadcast"; }
        }

        public int FirstOutputUniverseOffset
        {
            get { return 0; }
        }
        public int FirstUniverseDisplayOffset
        {
            get { return 1; }
        }
        /// <summary>
        /// There is no range check, so a universe outside 0 to 127 raises IndexOutOfRangeException.
        /// </summary>
        public void getUniverseConfig(int universe, out System.Net.IPAddress ip, out byte port)
        {
            ip = m_outputUniversesStats[universe].unicastAddress;
            port = m_outputUniversesStats[universe].Port;
        }
        public void setUniverseConfig(int universe, System.Net.IPAddress ip, byte port )
        {
            m_outputUniversesStats[universe].unicastAddress = ip;
            m_outputUniversesStats[universe].Port = port;
        }

        public SubsystemStatus Status { get { return m_status; } }

        /// <summary>
        /// Returns a fresh 24-byte array on each call, so callers can keep and fill their own copy.
        /// </summary>
        public byte[] generateOutputHeader()
        {
            var header = new byte[PORTOUT_HEADER_SIZE];
            fillPortOutHeader(header);
            return header;
        }
        private void createSyncPacket()
        {
            m_syncPacket = new byte[HEADER_SIZE + 4];
            fillHeader(m_syncPacket, OPCODE_SYNC);
        }
        /// <summary>
        /// Bytes 0 to 3 are fixed values, byte 4 is the version, and the opcode goes in low byte
        /// first: 0x0108 becomes 0x08 at index 6 and 0x01 at index 7.
        /// </summary>
        private void fillHeader(byte[] header, UInt16 opCode)
        {
            header[0] = (byte)'\x04';
            header[1] = (byte)'\x01';
            header[2] = (byte)'\xdc';
            header[3] = (byte)'\x4a';
            header[4] = VERSION;
            header[5] = 0; //Sequence
            header[6] = (byte)(opCode & 0xFF);
            header[7] = (byte)(opCode >>8);
            header[8] = 0;//Universe = 0
            header[9] = 0;
            header[10] = 0;
            header[11] = 0;
        }
        private void fillPortOutHeader(byte[] header)
        {
            fillHeader(header, OPCODE_PORTOUT);
            var index = HEADER_SIZE;
            //fill with FF for footer support
            header[index++] = 0xFF;
            header[index++] = 0xFF;
            header[index++] = 0xFF;
            header[index++] = 0xFF;
            header[index++] = 0;
            header[index++] = 0;
            header[index++] = 0;
            header[index++] = 0;
            header[index++] = 0; //Port count
            //Port definition
            header[index++] = 2; //RGB
            header[index++] = 0; //Footer
            header[index++] = 0; //Universe
        }
        private void setBufferPort(byte[] buffer, byte port)
        {
            // Writes into the caller's array, so the passed buffer is modified in place and must
            // be at least 17 bytes long.
            buffer[16] = port;
        }
        public void sendOutput(int universe, byte[] data)
        {
            var socket = m_socket;
            if (socket == null)
                return;

            // The counter is incremented only after the socket check, so sends while stopped do
            // not count as activity.
            UniverseStats universeStats = m_outputUniversesStats[universe];
            universeStats.counter++;

            IPAddress dest = universeStats.unicastAddress;
            // Broadcast is used when the universe has no unicast address, and always on a loopback
            // adapter.
            if (dest == null || m_networkAdapter.type == NetworkInterfaceType.Loopback)
                dest = m_broadcastIp;

            try
            {
                setBufferPort(data, universeStats.Port);
                // The port byte is stamped just before sending, so one shared header layout serves
                // every universe. Send errors propagate to the caller.
                socket.Send(data, data.Length, new IPEndPoint(dest, PORT));
            }
            catch (Exception)
            {
                throw;
            }            
        }
        public void sendSyncPacket()
        {
            try
            {
                var socket = m_socket;
                if (socket == null)
                    return;

                socket.Send(m_syncPacket, m_syncPacket.Length, new IPEndPoint(m_broadcastIp, PORT));
            }
            catch (Exception)
            {
                throw;
            }
        }

        public bool isOutputUniverseActive(int universe)
        {
            // Unlike getUniverseConfig, this method checks the range and throws a plain Exception
            // for a bad index.
            if ((universe < 0) || (universe >= NB_OUTPUT_UNIVERSES))
                throw new Exception("Bad universe");
            return m_outputUniversesStats[universe].isActive;
        }

        public bool IsOutputActive { get { return m_isOutputActive; } }
        /// <summary>
        /// Each tick marks a universe active if it had at least one send since the previous tick.
        /// For example, a universe sent 40 times in the last second becomes active, and after a
        /// silent second it becomes inactive.
        /// </summary>
        private void m_updateTimer_Tick(object sender, EventArgs e)
        {
            bool isActiveAny = false;
            for(int i = 0; i < NB_OUTPUT_UNIVERSES; i++)
            {
                m_outputUniversesStats[i].isActive = m_outputUniversesStats[i].counter > 0;
                isActiveAny |= m_outputUniversesStats[i].isActive;
            }
            m_isOutputActive = isActiveAny;
            resetCounters();
        }
        
        private void resetCounters()
        {
            for(int i = 0; i < m_outputUniversesStats.Length; i++)
                m_outputUniversesStats[i].counter = 0;
        }

   
        private bool initSocket()
        {
            // Holding the lock keeps stop from closing the socket while it is being set up.
            lock (m_lockObject)
            {
                // Precondition: stop has run, or no socket was ever opened.
                if (m_socket != null)
                    throw new Exception("Socket should be closed");

                try
                {
                    // A malformed adapter IP makes IPAddress.Parse throw. The general catch below
                    // records it.
                    IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Parse(CurNetworkAdapter.ip), PORT);

                    m_socket = new UdpClient();
                    m_socket.ExclusiveAddressUse = false;
                    m_socket.EnableBroadcast = true;
                    // The send buffer is raised to at least 343040 bytes and never lowered below
                    // the system default.
                    m_socket.Client.SendBufferSize = Math.Max(m_socket.Client.SendBufferSize, 343040);
                    // A blocked send gives up after 100 ms.
                    m_socket.Client.SendTimeout = 100;
                    // ReuseAddress, together with ExclusiveAddressUse set to false, lets other
                    // sockets bind the same address and port.
                    m_socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    m_socket.Client.Bind(localEndPoint);
                    // An error recorded earlier is cleared once binding succeeds.
                    Status.clearError();
                }
                catch (SocketException e)
                {
                    if (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
                    {
                        m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Address Already In Use.",
                            "The address " + m_networkAdapter.ip + ":" + PORT + " is already used by another service. Make sure OSC or TUIO isn't using it.");
                    }
                    else if (e.SocketErrorCode == SocketError.AccessDenied)
                    {
                        m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Access Denied", 
                            "Looks like another application is using this address (" + m_networkAdapter.ip + ":" + PORT + ") and has locked it. You can retry after closing it.");
                    }
                    else
                    {
                        m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error setting network adapter.", e);
                    }
                }
                catch (Exception ex)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error initializing KiNet server. Network adapter ip: " + CurNetworkAdapter.ip + ".", ex);
                }
                // On any recorded error, a partly created socket is closed and m_socket reset to
                // null. The false return then keeps afterNetworkConfigChanged from starting the
                // timer.
                if (Status.HasErrors)
                {
                    if (m_socket != null)
                    {
                        m_socket.Close();
                        m_socket = null;
                    }
                    return false;
                }
            }
            return true;

        }
    }
}
