// Stands in for the ACN library (a modified fork of the Acn streaming library; not served): the sACN (ANSI E1.31)
// socket with only the members the program calls. It really builds and sends E1.31 data and synchronization packets
// (multicast to 239.255.hi.lo or unicast, UDP port 5568) and receives data packets, raised as NewPacket events.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Acn.Packets.sAcn;
using Acn.Sockets;

namespace Acn.Packets.sAcn
{
    public class DmxPacket
    {
        public class FramingPdu
        {
            public short Universe;
            public byte Priority;
        }

        public class DmxPdu
        {
            /// <summary>The start code followed by the slots.</summary>
            public byte[] Data;
        }

        public FramingPdu Framing = new FramingPdu();
        public DmxPdu Dmx = new DmxPdu();
    }
}

namespace Acn.Sockets
{
    public class NewPacketEventArgs<T> : EventArgs
    {
        public NewPacketEventArgs(IPEndPoint source, T packet)
        {
            Source = source;
            Packet = packet;
        }

        public T Packet { get; private set; }
        public IPEndPoint Source { get; private set; }
    }

    public class StreamingAcnSocket : Socket
    {
        public const int PORT = 5568;
        private const int DATA_HEADER = 125;   // bytes before the start code
        private static readonly byte[] PACKET_ID = Encoding.ASCII.GetBytes("ASC-E1.17\0\0\0");

        private readonly Guid m_cid;
        private readonly byte[] m_sourceName = new byte[64];
        private readonly Dictionary<int, byte> m_sequences = new Dictionary<int, byte>();
        private IPAddress m_adapterIp;
        private volatile bool m_closed;
        private Thread m_receiveThread;

        public event UnhandledExceptionEventHandler UnhandledException;
        public event EventHandler<NewPacketEventArgs<DmxPacket>> NewPacket;

        public StreamingAcnSocket(Guid cid, string sourceName) : base(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        {
            m_cid = cid;
            byte[] name = Encoding.UTF8.GetBytes(sourceName);
            Array.Copy(name, m_sourceName, Math.Min(name.Length, 63));
        }

        /// <summary>
        /// Binds port 5568 and starts receiving. A socket bound to a unicast address receives no multicast on Linux, so
        /// only a loopback adapter (which carries no multicast) is bound to its own address; others bind every address.
        /// </summary>
        public void Open(IPAddress adapterIp, bool receive, int nbInputUniverses, int nbOutputUniverses)
        {
            m_adapterIp = adapterIp;
            SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            Bind(new IPEndPoint(IPAddress.IsLoopback(adapterIp) ? adapterIp : IPAddress.Any, PORT));
            if (!adapterIp.Equals(IPAddress.Any))
                SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, adapterIp.GetAddressBytes());
            if (!receive) return;
            m_receiveThread = new Thread(receiveLoop) { IsBackground = true, Name = "sACN receive" };
            m_receiveThread.Start();
        }

        public static IPAddress getUniverseAddress(int universe)
        {
            return new IPAddress(new byte[] { 239, 255, (byte)(universe >> 8), (byte)universe });
        }

        public void JoinDmxUniverse(int universe)
        {
            SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(getUniverseAddress(universe), m_adapterIp));
        }

        public void DropDmxUniverse(int universe)
        {
            SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, new MulticastOption(getUniverseAddress(universe), m_adapterIp));
        }

        public void SendDmx(int universe, byte[] data, byte priority, int syncUniverse)
        {
            SendDmx(universe, data, priority, getUniverseAddress(universe), syncUniverse);
        }

        /// <summary>Sends a data packet; data holds the start code then the slots.</summary>
        public void SendDmx(int universe, byte[] data, byte priority, IPAddress destination, int syncUniverse)
        {
            byte[] packet = new byte[DATA_HEADER + data.Length];
            writeRoot(packet, 0x00000004);
            writeShort(packet, 38, 0x7000 | (packet.Length - 38));
            writeInt(packet, 40, 0x00000002);
            m_sourceName.CopyTo(packet, 44);
            packet[108] = priority;
            writeShort(packet, 109, syncUniverse);
            packet[111] = nextSequence(universe);
            writeShort(packet, 113, universe);
            writeShort(packet, 115, 0x7000 | (packet.Length - 115));
            packet[117] = 0x02;
            packet[118] = 0xA1;
            writeShort(packet, 121, 1);
            writeShort(packet, 123, data.Length);
            data.CopyTo(packet, DATA_HEADER);
            SendTo(packet, new IPEndPoint(destination, PORT));
        }

        public void SendSyncPacket(int syncUniverse)
        {
            byte[] packet = new byte[49];
            writeRoot(packet, 0x00000008);
            writeShort(packet, 38, 0x7000 | (packet.Length - 38));
            writeInt(packet, 40, 0x00000001);
            packet[44] = nextSequence(-syncUniverse);
            writeShort(packet, 45, syncUniverse);
            SendTo(packet, new IPEndPoint(getUniverseAddress(syncUniverse), PORT));
        }

        private void writeRoot(byte[] packet, int vector)
        {
            writeShort(packet, 0, 0x0010);
            PACKET_ID.CopyTo(packet, 4);
            writeShort(packet, 16, 0x7000 | (packet.Length - 16));
            writeInt(packet, 18, vector);
            m_cid.ToByteArray().CopyTo(packet, 22);
        }

        private byte nextSequence(int universe)
        {
            lock (m_sequences)
            {
                byte sequence;
                m_sequences.TryGetValue(universe, out sequence);
                m_sequences[universe] = (byte)(sequence + 1);
                return sequence;
            }
        }

        private static void writeShort(byte[] b, int offset, int value)
        {
            b[offset] = (byte)(value >> 8);
            b[offset + 1] = (byte)value;
        }

        private static void writeInt(byte[] b, int offset, int value)
        {
            writeShort(b, offset, value >> 16);
            writeShort(b, offset + 2, value);
        }

        private static int readShort(byte[] b, int offset) { return (b[offset] << 8) | b[offset + 1]; }
        private static int readInt(byte[] b, int offset) { return (readShort(b, offset) << 16) | readShort(b, offset + 2); }

        /// <summary>Raises NewPacket for every E1.31 data packet received, until the socket is closed.</summary>
        private void receiveLoop()
        {
            byte[] buffer = new byte[1500];
            while (!m_closed)
            {
                try
                {
                    EndPoint source = new IPEndPoint(IPAddress.Any, 0);
                    int length = ReceiveFrom(buffer, ref source);
                    if (length <= DATA_HEADER || Encoding.ASCII.GetString(buffer, 4, 12) != "ASC-E1.17\0\0\0" || readInt(buffer, 18) != 0x00000004
                        || readInt(buffer, 40) != 0x00000002 || buffer[117] != 0x02)
                        continue;
                    var packet = new DmxPacket();
                    packet.Framing.Priority = buffer[108];
                    packet.Framing.Universe = (short)readShort(buffer, 113);
                    int count = Math.Min(readShort(buffer, 123), length - DATA_HEADER);
                    packet.Dmx.Data = new byte[count];
                    Array.Copy(buffer, DATA_HEADER, packet.Dmx.Data, 0, count);
                    NewPacket?.Invoke(this, new NewPacketEventArgs<DmxPacket>((IPEndPoint)source, packet));
                }
                catch (Exception e)
                {
                    if (m_closed) return;
                    if (e is SocketException || e is ObjectDisposedException) return;
                    UnhandledException?.Invoke(this, new UnhandledExceptionEventArgs(e, false));
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            m_closed = true;
            base.Dispose(disposing);
            // the port is free once the receiving thread has left the socket
            if (m_receiveThread != null && m_receiveThread != Thread.CurrentThread) m_receiveThread.Join(1000);
        }
    }
}
