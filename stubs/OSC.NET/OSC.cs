// Stand-in for OSC.NET (the modified fork the program was built with; not served): OSC 1.0 messages and bundles,
// encoded and decoded (big-endian; i f s b h d T F N I), sent and received over UDP. Only the members the program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace OSC.NET
{
    public abstract class OSCPacket
    {
        protected List<object> m_values = new List<object>();

        public string Address { get; set; }
        public List<object> Values { get { return m_values; } }
        /// <summary>Bundles leave out the packets that need not be sent.</summary>
        public bool NeedToSend { get; set; } = true;
        public abstract bool IsBundle();
        public abstract void Append(object value);
        public byte[] BinaryData { get { var s = new MemoryStream(); write(s); return s.ToArray(); } }
        protected abstract void write(MemoryStream s);

        /// <summary>One datagram: a message or a bundle; null when it is not OSC.</summary>
        public static OSCPacket Unpack(byte[] data)
        {
            try
            {
                int pos = 0;
                return unpack(data, ref pos, data.Length);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is IndexOutOfRangeException || ex is FormatException)
            {
                return null;
            }
        }

        private static OSCPacket unpack(byte[] data, ref int pos, int end)
        {
            string address = readString(data, ref pos, end);
            if (address == "#bundle")
            {
                var bundle = new OSCBundle();
                pos += 8; // time tag: applied at once
                while (pos < end)
                {
                    int size = readInt(data, ref pos);
                    if (size < 0 || pos + size > end) throw new ArgumentException("bundle element size");
                    int elementEnd = pos + size;
                    OSCPacket element = unpack(data, ref pos, elementEnd);
                    if (element == null) return null;
                    bundle.Append(element);
                    pos = elementEnd;
                }
                return bundle;
            }
            if (!address.StartsWith("/")) return null;
            var msg = new OSCMessage(address);
            if (pos >= end) return msg;
            string tags = readString(data, ref pos, end);
            if (!tags.StartsWith(",")) return null;
            foreach (char tag in tags.Substring(1))
            {
                switch (tag)
                {
                    case 'i': msg.Append(readInt(data, ref pos)); break;
                    case 'f': msg.Append(BitConverter.Int32BitsToSingle(readInt(data, ref pos))); break;
                    case 'h': msg.Append((float)readLong(data, ref pos)); break;
                    case 'd': msg.Append(BitConverter.Int64BitsToDouble(readLong(data, ref pos))); break;
                    case 's': msg.Append(readString(data, ref pos, end)); break;
                    case 'b':
                        int size = readInt(data, ref pos);
                        if (size < 0 || pos + size > end) throw new ArgumentException("blob size");
                        msg.Append(data.Skip(pos).Take(size).ToArray());
                        pos += (size + 3) & ~3;
                        break;
                    case 'T': msg.Append(1); break;
                    case 'F': msg.Append(0); break;
                    case 'N': case 'I': break;
                    default: return null;
                }
            }
            if (pos > end) return null;
            return msg;
        }

        private static string readString(byte[] data, ref int pos, int end)
        {
            int zero = Array.IndexOf(data, (byte)0, pos, end - pos);
            if (zero < 0) throw new ArgumentException("unterminated string");
            string s = Encoding.ASCII.GetString(data, pos, zero - pos);
            pos = (zero + 4) & ~3;
            return s;
        }

        private static int readInt(byte[] data, ref int pos)
        {
            int v = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
            pos += 4;
            return v;
        }

        private static long readLong(byte[] data, ref int pos)
        {
            long high = (uint)readInt(data, ref pos);
            long low = (uint)readInt(data, ref pos);
            return (high << 32) | low;
        }

        protected static void writeString(MemoryStream s, string value)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(value ?? "");
            s.Write(bytes, 0, bytes.Length);
            for (int i = bytes.Length; i < ((bytes.Length + 4) & ~3); i++) s.WriteByte(0);
        }

        protected static void writeInt(MemoryStream s, int v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }
    }

    public class OSCMessage : OSCPacket
    {
        /// <summary>The numeric arguments, in order (ints, floats, doubles as floats).</summary>
        public List<float> numbers = new List<float>();
        /// <summary>How many of the numbers are sent (received: all of them).</summary>
        public int NbValidNumbers { get; set; }

        public OSCMessage(string address)
        {
            Address = address;
        }

        public override bool IsBundle() { return false; }

        public float minNumber { get { return numbers.Take(NbValidNumbers).DefaultIfEmpty(0).Min(); } }
        public float maxNumber { get { return numbers.Take(NbValidNumbers).DefaultIfEmpty(0).Max(); } }

        public void set(string address, float value)
        {
            Address = address;
            m_values.Clear();
            numbers.Clear();
            NbValidNumbers = 0;
            Append(value);
        }

        public override void Append(object value)
        {
            if (value is int || value is float || value is double || value is long)
            {
                numbers.Add(Convert.ToSingle(value));
                NbValidNumbers = numbers.Count;
            }
            m_values.Add(value);
        }

        protected override void write(MemoryStream s)
        {
            writeString(s, Address);
            var tags = new StringBuilder(",");
            var args = new MemoryStream();
            int number = 0;
            foreach (object value in m_values)
            {
                if (value is string str) { tags.Append('s'); writeString(args, str); }
                else if (value is byte[] blob) { tags.Append('b'); writeInt(args, blob.Length); args.Write(blob, 0, blob.Length); for (int i = blob.Length; (i & 3) != 0; i++) args.WriteByte(0); }
                else
                {
                    if (number >= NbValidNumbers || number >= numbers.Count) { number++; continue; }
                    float v = numbers[number++];
                    if (value is int) { tags.Append('i'); writeInt(args, (int)v); }
                    else { tags.Append('f'); writeInt(args, BitConverter.SingleToInt32Bits(v)); }
                }
            }
            writeString(s, tags.ToString());
            args.WriteTo(s);
        }
    }

    /// <summary>A message of float numbers, pre-filled with zeros.</summary>
    public class OSCFloatsMessage : OSCMessage
    {
        public OSCFloatsMessage(int count) : base("")
        {
            for (int i = 0; i < count; i++) Append(0f);
        }
    }

    public class OSCBundle : OSCPacket
    {
        public override bool IsBundle() { return true; }

        public override void Append(object value)
        {
            m_values.Add((OSCPacket)value);
        }

        protected override void write(MemoryStream s)
        {
            writeString(s, "#bundle");
            writeInt(s, 0);
            writeInt(s, 1); // time tag "immediately"
            foreach (OSCPacket packet in m_values)
            {
                if (!packet.NeedToSend) continue;
                byte[] data = packet.BinaryData;
                writeInt(s, data.Length);
                s.Write(data, 0, data.Length);
            }
        }
    }

    /// <summary>Receives one packet per datagram on a UDP endpoint; answers feedback from the same socket.</summary>
    public class OSCReceiver
    {
        private readonly UdpClient m_client;

        public bool SendFeedback { get; set; }
        public int FeedbackPort { get; set; }
        public IPEndPoint LastReceivedSender { get; private set; }

        public OSCReceiver(IPEndPoint local)
        {
            m_client = new UdpClient(local);
        }

        /// <summary>Waits for a datagram: its packet, or null when it isn't OSC or the receiver was closed.</summary>
        public OSCPacket Receive()
        {
            try
            {
                IPEndPoint sender = null;
                byte[] data = m_client.Receive(ref sender);
                LastReceivedSender = sender;
                return OSCPacket.Unpack(data);
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                return null;
            }
        }

        public void sendFeedback(byte[] data, IPEndPoint to)
        {
            m_client.Send(data, data.Length, to);
        }

        public void Close()
        {
            m_client.Close();
        }
    }

    /// <summary>Sends packets from a UDP socket bound to a local address (broadcast allowed).</summary>
    public class OSCTransmitter
    {
        private readonly UdpClient m_client;

        public OSCTransmitter(IPAddress localIp)
        {
            m_client = new UdpClient(new IPEndPoint(localIp, 0));
            m_client.EnableBroadcast = true;
        }

        public int Send(OSCPacket packet, string ip, int port)
        {
            byte[] data = packet.BinaryData;
            return m_client.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(ip), port));
        }

        public void Close()
        {
            m_client.Close();
        }
    }
}
