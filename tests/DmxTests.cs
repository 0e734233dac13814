using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using LE.Model;
using LE.Model.DmxDevice;
using LE.Model.Fixtures;
using LE2.Controller.Command;
using LE2.Model;
using LE2.Model.ACN;
using LE2.Model.Artnet;
using LE2.Model.KiNet;
using Xunit;

namespace Jalromex.Tests
{
    public class DmxTests
    {
        /// <summary>An adapter on a loopback address that the servers treat as a network card (a loopback adapter broadcasts).</summary>
        private static NetworkAdapter adapter(string ip)
        {
            return new NetworkAdapter { ip = ip, mac = ip, name = "test", broadcastIp = "127.255.255.255", type = NetworkInterfaceType.Ethernet };
        }

        internal static UdpClient listen(string ip, int port)
        {
            var socket = new UdpClient();
            socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Client.Bind(new IPEndPoint(IPAddress.Parse(ip), port));
            // With a 2000 ms timeout, Receive throws a SocketException instead of blocking forever
            // when nothing is sent, which fails the test.
            socket.Client.ReceiveTimeout = 2000;
            return socket;
        }

        internal static byte[] receive(UdpClient socket)
        {
            IPEndPoint source = null;
            // The sender's endpoint is discarded: the first datagram from any source is returned.
            return socket.Receive(ref source);
        }

        /// <summary>A dimmer at the first channel of a console's universe that sends through the writer, at 50%, one frame.</summary>
        private static void sendDimmerFrame(IDMXWriter writer)
        {
            using (new TemporaryDataDirectory())
            {
                var console = new TestConsole(writer);
                var template = console.Registrar.FixtureLibrary.getFixtureTemplate("GENERIC-DIMMER");
                // The fixture sits in console universe 0 at address 0; the writer passed in
                // decides which network universe that frame goes out as (Art-Net universe 2 and
                // sACN universe 1 in the tests below).
                var config = new NewFixtureConfiguration { modeId = "8bit", dmxUniverseId = 0, dmxAddress = 0, useNextAvailableAddress = false, alignment = 1 };
                CommandKeeper.execute(new NewFixtureCommand(console.Registrar, template, config, 1));
                // In every output test below this level comes out as 128 on the first channel:
                // half of 255 is 127.5, sent as 128.
                console.Registrar.Fixtures.Single().getAttributeById("dimmer").addValue(50, 1, 1);
                // One frame is computed and written before the temporary data directory is
                // disposed; the caller reads the datagram after that.
                console.frame();
            }
        }

        private static void waitFor(Func<bool> condition)
        {
            // Polls at most 200 times, 10 ms apart, about two seconds, and returns early once the
            // condition holds; it never fails by itself, so the Assert that follows is what
            // reports a frame that didn't arrive.
            for (int i = 0; i < 200 && !condition(); i++) System.Threading.Thread.Sleep(10);
        }

        /// <summary>
        /// Opens a server on an adapter. The sACN and KiNet servers then start their activity timer, a WinForms timer,
        /// which can't start here: their socket is open by then, and the error they report needs the WPF dispatcher.
        /// </summary>
        private static void open(Action setAdapter)
        {
            // Any exception is dropped, so the test goes on with whatever the setter did before
            // throwing; if the socket wasn't opened, the receive that follows times out and the
            // test fails there.
            try { setAdapter(); } catch (Exception) { }
        }

        private static byte[] frame(byte first)
        {
            // Channel 1 carries the given value and channel 512 carries 1, so the input tests can
            // check that both ends of the universe reached the buffer.
            var data = new byte[512];
            data[0] = first;
            data[511] = 1;
            return data;
        }

        [Fact]
        public void ArtnetSendsAUniverseAsArtDmxToTheNodeThatTakesIt()
        {
            // No input buffer: in this test the manager is used only for output.
            var artnet = new ArtnetManager(null);
            // 16454 is used rather than Art-Net's standard 6454; the listener below binds the same
            // port.
            artnet.OutputServer.Port = 16454;
            // Output subnet 1 shows up in the high nibble of the universe byte checked below.
            artnet.OutputSubnet = 1;
            artnet.addNode(new ArtnetServer.ArtnetServerNode { ip = "127.0.0.2" });
            artnet.OutputServer.CurNetworkAdapter = adapter("127.0.0.1");
            using (var listener = listen("127.0.0.2", 16454))
            {
                try
                {
                    sendDimmerFrame(new ArtnetDmxWriter(2, artnet.OutputServer));
                    byte[] packet = receive(listener);
                    // An 18-byte ArtDmx header plus 512 channels gives 530 bytes.
                    Assert.Equal(18 + 512, packet.Length);
                    Assert.Equal("Art-Net\0", System.Text.Encoding.ASCII.GetString(packet, 0, 8));
                    // The opcode 0x5000 is written low byte first, while the protocol version is
                    // written high byte first.
                    Assert.Equal(new byte[] { 0x00, 0x50, 0, 14 }, packet.Skip(8).Take(4));   // OpDmx, protocol 14
                    // Subnet 1 and universe 2 give 1 × 16 + 2 = 18; the length 512 is big-endian,
                    // 2 × 256 + 0.
                    Assert.Equal(new byte[] { 16 + 2, 0, 2, 0 }, packet.Skip(14).Take(4));     // subnet 1 universe 2, length 512
                    // Byte 18 is the first channel, where the dimmer sits.
                    Assert.Equal(128, packet[18]);
                }
                finally { artnet.stop(); }
            }
        }

        [Fact]
        public void ArtnetInputOfTheInputSubnetFillsTheDmxInputBuffer()
        {
            var buffer = new DMXUniversesBuffer(16);
            var receiver = new ArtnetManager(buffer);
            var sender = new ArtnetManager(null);
            // Both ends share port 16455, which differs from the output test's port.
            receiver.InputServer.Port = sender.OutputServer.Port = 16455;
            // Subnet 1 on both sides, so the datagram's subnet equals the receiver's input subnet.
            receiver.InputSubnet = sender.OutputSubnet = 1;
            // The sender's only node is the receiver's address.
            sender.addNode(new ArtnetServer.ArtnetServerNode { ip = "127.0.0.1" });
            try
            {
                receiver.InputServer.CurNetworkAdapter = adapter("127.0.0.1");
                sender.OutputServer.CurNetworkAdapter = adapter("127.0.0.3");
                // sendFrame is called straight on the writer, with no console or fixture involved.
                new ArtnetDmxWriter(2, sender.OutputServer).sendFrame(frame(77));
                waitFor(() => buffer.value(2, 0) == 77);
                Assert.Equal(77, buffer.value(2, 0));
                Assert.Equal(1, buffer.value(2, 511));
                // Only universe 2 received data, so universe 3 stays inactive.
                Assert.True(receiver.isInputUniverseActive(2));
                Assert.False(receiver.isInputUniverseActive(3));
            }
            finally { receiver.stop(); sender.stop(); }
        }

        [Fact]
        public void ArtnetSubscribesToFourInputUniversesAtMost()
        {
            var artnet = new ArtnetManager(null);
            // Universes 0 to 3 fill the four slots; 9 is refused while they are held, and once 0
            // is released the freed slot takes 9.
            for (int i = 0; i < 4; i++) Assert.True(artnet.setInputUniverseSubscribed(i, true));
            Assert.False(artnet.setInputUniverseSubscribed(9, true));
            Assert.True(artnet.setInputUniverseSubscribed(0, false));
            Assert.True(artnet.setInputUniverseSubscribed(9, true));
            Assert.True(artnet.isInputUniverseSubscribed(9));
            Assert.False(artnet.isInputUniverseSubscribed(0));
        }

        [Fact]
        public void ArtnetSettingsAreSavedWithTheProjectAndLoadedBack()
        {
            var artnet = new ArtnetManager(null);
            artnet.InputSubnet = 3;
            artnet.OutputSubnet = 2;
            artnet.OutputServer.SendArtSync = true;
            artnet.setInputUniverseSubscribed(5, true);
            var node = new ArtnetServer.ArtnetServerNode { ip = "127.0.0.9", longName = "wall" };
            node.universes.Add(33);
            artnet.addNode(node);
            var doc = new System.Xml.XmlDocument();
            // save writes into this root element, and load reads the same element back.
            var xml = doc.AppendChild(doc.CreateElement("artnet"));
            artnet.save(xml);

            var loaded = new ArtnetManager(null);
            loaded.load(xml);
            Assert.Equal(3, loaded.InputSubnet);
            Assert.Equal(2, loaded.OutputSubnet);
            Assert.True(loaded.OutputServer.SendArtSync);
            Assert.True(loaded.isInputUniverseSubscribed(5));
            var loadedNode = loaded.ServerNodes.Single();
            Assert.Equal("wall (127.0.0.9)", loadedNode.ToString());
            // The node added through addNode comes back as a manual entry, with its long name, ip
            // and universe list.
            Assert.True(loadedNode.isAManualEntry);
            Assert.Equal("U33", loadedNode.formatInputString());
        }

        [Fact]
        public void SacnSendsAUniverseAsAnE131DataPacketToItsUnicastAddress()
        {
            var acn = new ACNServer(new DMXUniversesBuffer(16));
            // Universe index 0 goes out as sACN universe 1, as the bytes at offset 113 show.
            acn.setUniverseUnicastAddress(0, IPAddress.Parse("127.0.0.2"));
            // 5568 is the sACN (E1.31) port; the destination here is unicast, not multicast.
            using (var listener = listen("127.0.0.2", 5568))
            {
                try
                {
                    open(() => acn.CurNetworkAdapter = adapter("127.0.0.1"));
                    sendDimmerFrame(new ACNDmxWriter(0, acn));
                    byte[] packet = receive(listener);
                    // 126 header bytes (root, framing and DMP layers, including the start code)
                    // plus 512 channels gives 638.
                    Assert.Equal(638, packet.Length);
                    Assert.Equal("ASC-E1.17", System.Text.Encoding.ASCII.GetString(packet, 4, 9));
                    // In 0x72 0x6E the flags 7 sit in the top nibble and the length is 0x26E =
                    // 622, that is 638 minus the 16-byte preamble.
                    Assert.Equal(new byte[] { 0x72, 0x6E, 0, 0, 0, 4 }, packet.Skip(16).Take(6));      // root length 622, vector data
                    // 0x258 = 600 = 638 − 38, where 38 is the framing layer's offset.
                    Assert.Equal(new byte[] { 0x72, 0x58, 0, 0, 0, 2 }, packet.Skip(38).Take(6));      // framing length 600, vector data
                    // The source name field starts at byte 44.
                    Assert.Equal("Jalromex", System.Text.Encoding.UTF8.GetString(packet, 44, 8));
                    Assert.Equal(100, packet[108]);                                                  // priority
                    Assert.Equal(new byte[] { 0, 1 }, packet.Skip(113).Take(2));                     // universe 1
                    // In the DMP layer the length is 0x20B = 523 = 638 − 115, followed by vector
                    // 2, address type 0xA1, first address 0 and increment 1; 0x0201 = 513 values
                    // covers the start code and 512 channels.
                    Assert.Equal(new byte[] { 0x72, 0x0B, 2, 0xA1, 0, 0, 0, 1, 0x02, 0x01 }, packet.Skip(115).Take(10));
                    Assert.Equal(new byte[] { 0, 128 }, packet.Skip(125).Take(2));                   // start code, channel 1
                }
                finally { acn.stop(); }
            }
        }

        [Fact]
        public void SacnInputFillsTheDmxInputBuffer()
        {
            var buffer = new DMXUniversesBuffer(16);
            var receiver = new ACNServer(buffer);
            var sender = new ACNServer(new DMXUniversesBuffer(16));
            sender.setUniverseUnicastAddress(2, IPAddress.Parse("127.0.0.1"));
            try
            {
                open(() => receiver.CurNetworkAdapter = adapter("127.0.0.1"));
                open(() => sender.CurNetworkAdapter = adapter("127.0.0.3"));
                new ACNDmxWriter(2, sender).sendFrame(frame(77));
                waitFor(() => buffer.value(2, 0) == 77);
                Assert.Equal(77, buffer.value(2, 0));
                Assert.Equal(1, buffer.value(2, 511));
            }
            finally { receiver.stop(); sender.stop(); }
        }

        [Fact]
        public void KinetV2SendsAUniverseAsPortOutWithItsPortToItsUnicastAddress()
        {
            var kinet = new KiNetServer();
            kinet.setUniverseConfig(0, IPAddress.Parse("127.0.0.2"), 5);
            // 6038 is the KiNet port; the v1 test below binds the same address and port.
            using (var listener = listen("127.0.0.2", 6038))
            {
                try
                {
                    open(() => kinet.CurNetworkAdapter = adapter("127.0.0.1"));
                    sendDimmerFrame(new KinetDmxWriter(0, kinet));
                    byte[] packet = receive(listener);
                    // A 24-byte header plus 512 channels gives 536 bytes.
                    Assert.Equal(24 + 512, packet.Length);
                    Assert.Equal(new byte[] { 0x04, 0x01, 0xDC, 0x4A, 1, 0, 0x08, 0x01 }, packet.Take(8));
                    Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 5 }, packet.Skip(12).Take(5));
                    // The first channel comes right after the 24-byte header.
                    Assert.Equal(128, packet[24]);
                }
                finally { kinet.stop(); }
            }
        }

        [Fact]
        public void KinetV1SendsAUniverseAsDmxOutToItsUnicastAddress()
        {
            var kinet = new KiNetV1Server();
            // The v1 server takes no port number, only the address.
            kinet.setUniverseConfig(0, IPAddress.Parse("127.0.0.2"));
            using (var listener = listen("127.0.0.2", 6038))
            {
                try
                {
                    open(() => kinet.CurNetworkAdapter = adapter("127.0.0.1"));
                    sendDimmerFrame(new KinetV1DmxWriter(0, kinet));
                    byte[] packet = receive(listener);
                    // A 21-byte header plus 512 channels gives 533 bytes.
                    Assert.Equal(21 + 512, packet.Length);
                    Assert.Equal(new byte[] { 0x04, 0x01, 0xDC, 0x4A, 1, 0, 0x01, 0x01 }, packet.Take(8));
                    // Byte 20 is 0, and the first channel, 128, is byte 21.
                    Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0, 128 }, packet.Skip(16).Take(6));
                }
                finally { kinet.stop(); }
            }
        }
    }
}
