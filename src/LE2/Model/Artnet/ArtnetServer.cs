/*
 * Runs Art-Net over UDP on one adapter and port. restartNetwork binds a broadcast-enabled socket
 * and starts a background thread, which reads ArtDmx into the input buffer, answers ArtPoll with
 * this program's ArtPollReply, and records nodes from other replies. sendOutput stamps a sequence
 * number and port-address into a prepared ArtDmx packet, then unicasts it to every node taking
 * that address, or broadcasts it when none does; sendSyncPacket follows with an ArtSync. The node
 * list, subscriptions and socket are shared between the caller's thread and the receive thread,
 * hence the locks and the local copies of m_socket. Preferences are set before start, which picks
 * the adapter and opens the socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LE.Model;

namespace LE2.Model.Artnet
{
    /// <summary>
    /// Art-Net on one network adapter and UDP port. Out: ArtDmx for each universe, unicast to the nodes that take it
    /// (broadcast when none does), and ArtSync. In: ArtDmx of the input subnet into the DMX input buffer. Nodes: detected
    /// from their ArtPollReply to our ArtPoll, or entered by hand; an ArtPoll gets our ArtPollReply, whose output ports
    /// are the subscribed input universes (four at most, the ports of one reply).
    /// </summary>
    public class ArtnetServer
    {
        public const int DEFAULT_PORT = 6454;
        public const int MAX_PORTS = 4;
        /// <summary>
        /// newPacket writes these opcodes low byte first, and receiveLoop reads them back the same
        /// way.
        /// </summary>
        private const int OP_POLL = 0x2000, OP_POLL_REPLY = 0x2100, OP_DMX = 0x5000, OP_SYNC = 0x5200;
        private const int DMX_HEADER_SIZE = 18;
        private const int ACTIVE_MS = 3000;
        private static readonly byte[] ID = Encoding.ASCII.GetBytes("Art-Net\0");

        /// <summary>An Art-Net node: a device that takes universes from us (or sends some to us).</summary>
        public class ArtnetServerNode
        {
            public string longName = "";
            public string ip = "";
            public bool isAManualEntry;
            /// <summary>Port-addresses (net, subnet, universe: 15 bits) of the node's DMX outputs; none means every universe.</summary>
            public List<int> universes = new List<int>();

            public void copyFrom(ArtnetServerNode node)
            {
                longName = node.longName;
                ip = node.ip;
                isAManualEntry = node.isAManualEntry;
                // The list is copied so the two nodes don't share it.
                universes = new List<int>(node.universes);
            }

            /// <summary>
            /// An empty list takes every port-address, so a node with no known outputs gets all
            /// universes.
            /// </summary>
            public bool takes(int portAddress) { return universes.Count == 0 || universes.Contains(portAddress); }

            public string formatInputString()
            {
                return universes.Count == 0 ? "All universes" : string.Join(", ", universes.Select(u => "U" + u));
            }

            public override string ToString() { return longName + " (" + ip + ")"; }
        }

        public class ArtnetNodeSendException : Exception
        {
            public ArtnetServerNode node;

            public ArtnetNodeSendException(ArtnetServerNode node) : base("Unable to send to the ArtNET node " + node)
            {
                this.node = node;
            }
        }

        public delegate void ArtnetNodeDetectedHandler(ArtnetServerNode node);
        public delegate void ArtnetNodeChangeHandler(ArtnetServerNode node);
        public event ArtnetNodeDetectedHandler ArtnetNodeDetected;
        public event ArtnetNodeChangeHandler ArtnetNodeChange;
        public event EventHandler<int> OutputSubnetChanged;

        private readonly SubsystemStatus m_status;
        private readonly DMXUniversesBuffer m_inputBuffer;
        private readonly List<ArtnetServerNode> m_nodes = new List<ArtnetServerNode>();
        /// <summary>
        /// Holds the last send or receive time of each universe in Environment.TickCount64
        /// milliseconds, with 0 meaning never. Input and output both write to this same array.
        /// </summary>
        private readonly long[] m_lastActivity = new long[128];
        private readonly object m_lockObject = new object();
        private NetworkAdapter m_networkAdapter;
        private UdpClient m_socket;
        private int m_port = DEFAULT_PORT;
        private int m_outputSubnet;
        private byte m_sequence;
        private bool m_sentSinceSync;
        private string m_preferredNetworkAdapterMAC = "", m_preferredNetworkAdapterIP = "";

        /// <param name="inputBuffer">where received ArtDmx goes; null for a server that only sends</param>
        public ArtnetServer(SubsystemStatus status, DMXUniversesBuffer inputBuffer)
        {
            m_status = status;
            m_inputBuffer = inputBuffer;
        }

        public SubsystemStatus Status { get { return m_status; } }
        public bool AlwaysSend { get; set; }
        public bool SendArtSync { get; set; }
        public int InputSubnet { get; set; }
        /// <summary>The input universes (0-15 of the input subnet) announced in our ArtPollReply.</summary>
        public readonly List<int> SubscribedUniverses = new List<int>();

        public int OutputSubnet
        {
            get { return m_outputSubnet; }
            set
            {
                if (m_outputSubnet == value) return;
                m_outputSubnet = value;
                OutputSubnetChanged?.Invoke(this, value);
            }
        }

        public int Port
        {
            get { return m_port; }
            set
            {
                if (m_port == value) return;
                m_port = value;
                // Reopens the socket on the new port at once. setPreferences instead sets the port
                // without a restart, ahead of start.
                restartNetwork();
            }
        }

        public string PreferredNetworkAdapterMAC { get { return m_preferredNetworkAdapterMAC; } }
        public string PreferredNetworkAdapterIP { get { return m_preferredNetworkAdapterIP; } }

        public void setPreferences(string mac, string ip, int port)
        {
            m_preferredNetworkAdapterMAC = mac;
            m_preferredNetworkAdapterIP = ip;
            m_port = port;
        }

        public NetworkAdapter CurNetworkAdapter
        {
            get { return m_networkAdapter; }
            set
            {
                // Null is ignored, so a failed adapter search keeps the current adapter. Choosing
                // the same adapter again doesn't reopen the socket.
                if (value == null || m_networkAdapter == value) return;
                m_networkAdapter = value;
                restartNetwork();
            }
        }

        public void start(List<NetworkAdapter> adapters)
        {
            try
            {
                CurNetworkAdapter = NetworkAdapter.findSuitableFromList(adapters, m_preferredNetworkAdapterMAC, m_preferredNetworkAdapterIP);
            }
            catch (Exception ex)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet, "Unable to set network adapter", ex);
            }
        }

        public void stop()
        {
            lock (m_lockObject)
            {
                if (m_socket != null)
                {
                    // Closing makes the receive thread's pending Receive throw; its loop then sees
                    // that m_socket no longer matches its own socket and ends.
                    try { m_socket.Close(); } catch { }
                    m_socket = null;
                }
            }
            Status.clearError();
        }

        private void restartNetwork()
        {
            if (m_networkAdapter == null) return;
            // The old socket is closed and the error is cleared before a new socket and thread
            // start.
            stop();
            if (!m_networkAdapter.connected)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet, "Network adapter " + m_networkAdapter.ip + " is disconnected.", "");
                return;
            }
            lock (m_lockObject)
            {
                try
                {
                    var socket = new UdpClient();
                    // Address reuse lets another socket bind the same port. Broadcast is needed
                    // for ArtPoll, ArtSync and ArtDmx that no node takes.
                    socket.ExclusiveAddressUse = false;
                    socket.EnableBroadcast = true;
                    socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    socket.Client.Bind(new IPEndPoint(IPAddress.Parse(m_networkAdapter.ip), m_port));
                    m_socket = socket;
                    // Each socket gets its own thread, and the thread is passed its socket so it
                    // can tell when that socket has been replaced.
                    new Thread(() => receiveLoop(socket)) { IsBackground = true, Name = "ArtNET receive" }.Start();
                }
                catch (Exception ex)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet,
                        "Unable to open ArtNET on " + m_networkAdapter.ip + ":" + m_port + ". Make sure no other program or protocol uses it.", ex);
                }
            }
        }

        #region Output

        /// <summary>An ArtDmx packet without its sequence and universe, which sendOutput sets, followed by 512 slots.</summary>
        public byte[] generateOutputHeader()
        {
            byte[] header = newPacket(OP_DMX, DMX_HEADER_SIZE);
            // Bytes 16 and 17 carry the slot count high byte first: 512 gives 0x02 and 0x00.
            header[16] = 512 >> 8;
            header[17] = 512 & 0xFF;
            return header;
        }

        private static byte[] newPacket(int opCode, int size)
        {
            byte[] packet = new byte[size];
            ID.CopyTo(packet, 0);
            packet[8] = (byte)opCode;
            packet[9] = (byte)(opCode >> 8);
            packet[11] = 14;    // protocol version
            return packet;
        }

        /// <summary>Sends an ArtDmx datagram of an output universe (0-127, from the output subnet on).</summary>
        public void sendOutput(int universe, byte[] datagram)
        {
            var socket = m_socket;
            if (socket == null) return;
            // Output universe 5 with output subnet 2 gives port-address 37, so bytes 14 and 15
            // then hold 37 and 0, low byte first.
            int portAddress = m_outputSubnet * 16 + universe;
            // Cycles from 1 to 255 and never writes 0: 255 % 255 + 1 is 1.
            m_sequence = (byte)(m_sequence % 255 + 1);
            datagram[12] = m_sequence;
            datagram[14] = (byte)portAddress;
            datagram[15] = (byte)(portAddress >> 8);
            m_lastActivity[universe] = Environment.TickCount64;
            m_sentSinceSync = true;

            bool sent = false;
            foreach (var node in ServerNodes.Where(n => n.takes(portAddress)))
            {
                sent = true;
                // The first node that can't be sent to stops the loop with an exception naming
                // that node, so later nodes don't get this packet.
                if (!sendOutput(node, datagram)) throw new ArtnetNodeSendException(node);
            }
            // Broadcasts only when no node takes the address, so a universe with a listener is not
            // also sent to everyone.
            if (!sent) socket.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Parse(m_networkAdapter.broadcastIp), m_port));
        }

        /// <summary>Sends a datagram to one node; false when it can't be sent.</summary>
        public bool sendOutput(ArtnetServerNode node, byte[] datagram)
        {
            var socket = m_socket;
            if (socket == null) return false;
            try
            {
                socket.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Parse(node.ip), m_port));
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>After a frame's universes: an ArtSync, when asked for and something was sent.</summary>
        public void sendSyncPacket()
        {
            var socket = m_socket;
            // m_sentSinceSync gives one ArtSync per frame that sent data, and none for a frame
            // that sent nothing.
            if (socket == null || !SendArtSync || !m_sentSinceSync) return;
            m_sentSinceSync = false;
            socket.Send(newPacket(OP_SYNC, 14), 14, new IPEndPoint(IPAddress.Parse(m_networkAdapter.broadcastIp), m_port));
        }

        public bool isUniverseActive(int universe)
        {
            long last = m_lastActivity[universe];
            // 0 means never active; otherwise a universe stays active for ACTIVE_MS, 3000 ms,
            // after its last packet.
            return last != 0 && Environment.TickCount64 - last < ACTIVE_MS;
        }

        #endregion

        #region Nodes

        public List<ArtnetServerNode> ServerNodes
        {
            // Returns a copy taken under the lock, so callers can loop over it or change it while
            // the receive thread changes the list.
            get { lock (m_nodes) return new List<ArtnetServerNode>(m_nodes); }
        }

        public bool isValidNode(ArtnetServerNode node)
        {
            lock (m_nodes) return m_nodes.Contains(node);
        }

        public void addNode(ArtnetServerNode node)
        {
            lock (m_nodes) m_nodes.Add(node);
            // The event is raised after the lock is released, so handlers run without holding it.
            ArtnetNodeDetected?.Invoke(node);
        }

        public void removeNode(ArtnetServerNode node)
        {
            lock (m_nodes) m_nodes.Remove(node);
            ArtnetNodeChange?.Invoke(node);
        }

        public void modifyNode(ArtnetServerNode node)
        {
            ArtnetNodeChange?.Invoke(node);
        }

        /// <summary>Forgets the detected nodes and polls the network: the nodes that answer come back.</summary>
        public void refreshServerNodes()
        {
            lock (m_nodes) m_nodes.RemoveAll(n => !n.isAManualEntry);
            // Raised with null, since several nodes may have gone at once.
            ArtnetNodeChange?.Invoke(null);
            var socket = m_socket;
            // Replies arrive on the receive thread, and receivePollReply adds the answering nodes
            // back. With no socket, the list simply stays cleared of detected nodes.
            if (socket != null) socket.Send(newPacket(OP_POLL, 14), 14, new IPEndPoint(IPAddress.Parse(m_networkAdapter.broadcastIp), m_port));
        }

        #endregion

        #region Input

        private void receiveLoop(UdpClient socket)
        {
            while (true)
            {
                try
                {
                    IPEndPoint source = null;
                    byte[] packet = socket.Receive(ref source);
                    // Anything too short to hold the opcode, or lacking the Art-Net identifier, is
                    // dropped.
                    if (packet.Length < 12 || !packet.Take(8).SequenceEqual(ID)) continue;
                    int opCode = packet[8] | (packet[9] << 8);
                    // ArtDmx is read only by a server with an input buffer, and only with at least
                    // one byte past the 18-byte header. ArtPoll is answered to the sender's
                    // address on our port. ArtPollReply needs 207 bytes to hold the fields that
                    // are read.
                    if (opCode == OP_DMX && m_inputBuffer != null && packet.Length > DMX_HEADER_SIZE) receiveDmx(packet);
                    else if (opCode == OP_POLL) socket.Send(pollReply(), 239, new IPEndPoint(source.Address, m_port));
                    else if (opCode == OP_POLL_REPLY && packet.Length >= 207) receivePollReply(packet);
                }
                catch (Exception)
                {
                    // Errors on the live socket are skipped and the loop goes on. Once stop or
                    // restartNetwork has replaced or cleared m_socket, the thread of the old
                    // socket ends.
                    if (socket != m_socket) return;
                }
            }
        }

        private void receiveDmx(byte[] packet)
        {
            // Input subnet 1 and port-address 20 give buffer universe 4. Addresses below the
            // subnet or past the buffer's universes are dropped.
            int universe = (packet[14] | (packet[15] << 8)) - InputSubnet * 16;
            if (universe < 0 || universe >= m_inputBuffer.NbUniverses) return;
            // Uses the declared length, bounded by the bytes actually received: a packet that
            // declares 512 slots but carries 100 writes 100.
            int length = Math.Min((packet[16] << 8) | packet[17], packet.Length - DMX_HEADER_SIZE);
            m_inputBuffer.write(universe, packet, DMX_HEADER_SIZE, length);
            m_lastActivity[universe] = Environment.TickCount64;
        }

        /// <summary>Our ArtPollReply: the subscribed input universes are its output ports.</summary>
        private byte[] pollReply()
        {
            byte[] reply = newPacket(OP_POLL_REPLY, 239);
            // Our adapter's IPv4 address goes at bytes 10 to 13, followed by DEFAULT_PORT low byte
            // first.
            IPAddress.Parse(m_networkAdapter.ip).GetAddressBytes().CopyTo(reply, 10);
            reply[14] = DEFAULT_PORT & 0xFF;
            reply[15] = DEFAULT_PORT >> 8;
            reply[17] = 14;
            // The input subnet is split in two, the way receivePollReply reads it back: subnet 18
            // gives byte 18 = 1 and byte 19 = 2, which read back as (1 << 8) | (2 << 4) = 288 = 18
            // * 16.
            reply[18] = (byte)(InputSubnet >> 4);
            reply[19] = (byte)(InputSubnet & 0x0F);
            Encoding.ASCII.GetBytes("Jalromex").CopyTo(reply, 26);
            Encoding.ASCII.GetBytes("Jalromex").CopyTo(reply, 44);
            List<int> ports;
            // A copy of at most MAX_PORTS subscriptions is taken under the lock, so the list can
            // change while the reply is being built.
            lock (SubscribedUniverses) ports = SubscribedUniverses.Take(MAX_PORTS).ToList();
            reply[173] = (byte)ports.Count;
            for (int i = 0; i < ports.Count; i++)
            {
                reply[174 + i] = 0x80;      // DMX512 output port
                // Each port carries only its universe within the subnet, since the subnet itself
                // sits in bytes 18 and 19.
                reply[190 + i] = (byte)ports[i];
            }
            return reply;
        }

        private void receivePollReply(byte[] packet)
        {
            string ip = new IPAddress(packet.Skip(10).Take(4).ToArray()).ToString();
            // Our own reply, received back through broadcast, is not recorded as a node.
            if (m_networkAdapter != null && ip == m_networkAdapter.ip) return;
            var node = new ArtnetServerNode { ip = ip, longName = Encoding.ASCII.GetString(packet, 44, 64).TrimEnd('\0') };
            // Byte 18 gives bits 8 to 14 and the low nibble of byte 19 gives bits 4 to 7, then
            // each output port adds its universe nibble: bytes 0 and 1 with port universe 3 give
            // 16 | 3 = 19.
            int subnet = ((packet[18] & 0x7F) << 8) | ((packet[19] & 0x0F) << 4);
            for (int i = 0; i < Math.Min((int)packet[173], MAX_PORTS); i++)
            {
                // Only ports with the 0x80 flag count. A node with no such port ends up with an
                // empty list, which takes every universe.
                if ((packet[174 + i] & 0x80) != 0) node.universes.Add(subnet | (packet[190 + i] & 0x0F));
            }
            ArtnetServerNode known;
            lock (m_nodes)
            {
                known = m_nodes.FirstOrDefault(n => n.ip == ip);
                // Nodes are matched by IP. A new IP is added, a known detected node is updated in
                // place, and a hand-entered node keeps its data but still raises a change event.
                if (known == null) m_nodes.Add(node);
                else if (!known.isAManualEntry) known.copyFrom(node);
            }
            if (known == null) ArtnetNodeDetected?.Invoke(node);
            else ArtnetNodeChange?.Invoke(known);
        }

        #endregion
    }
}
