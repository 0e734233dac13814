using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LE.Model;
using LE.Model.Fixtures;
using LE2.Controller.Command;
using LE2.Model;
using LE2.Model.OS2L;
using LE2.Model.OSC;
using MTPARSERCOMLib;
using Xunit;

namespace Jalromex.Tests
{
    /// <summary>OSC in and out, OS2L and TUIO over loopback sockets, and the date-time manager's sun times.</summary>
    public class OscTests
    {
        /// <summary>
        /// Every socket, sending or listening, uses this address, so all traffic stays on this
        /// computer.
        /// </summary>
        private static readonly IPAddress Loopback = IPAddress.Parse("127.0.0.1");

        /// <summary>An adapter on this computer only (not of the loopback type, whose destination would be its broadcast address).</summary>
        private static List<NetworkAdapter> localAdapter()
        {
            return new List<NetworkAdapter> { new NetworkAdapter { name = "test", ip = "127.0.0.1", mac = "", broadcastIp = "127.0.0.1" } };
        }

        private static int freeUdpPort()
        {
            // Binding to port 0 makes the system pick an unused port; the probe is disposed at
            // once so the manager can bind that number.
            using (var probe = new UdpClient(new IPEndPoint(Loopback, 0))) return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        private static int freeTcpPort()
        {
            // The same for TCP: Stop releases the port whose number is returned.
            var probe = new TcpListener(Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 10 ms for up to 3 s, then asserts the condition once more, so a timeout
        /// fails the test instead of letting it go on.
        /// </summary>
        private static void waitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 3000) Thread.Sleep(10);
            Assert.True(condition());
        }

        /// <summary>
        /// Like the MIDI tests' eval, but each formula gets its own lock, and the formula itself is
        /// returned so a test can evaluate it again later.
        /// </summary>
        private static BaseFormula formula(string expression, params IMTFunction[] functions)
        {
            var parser = new MTParser();
            FormulaFunctions.defineAll(parser);
            foreach (var f in functions) parser.defineFunc(f);
            var result = new ThreadSafeBaseFormula(parser, new object()) { Name = "f" };
            result.Formula = expression;
            result.evaluate();
            Assert.Null(result.Error);
            return result;
        }

        private static byte[] bytes(params string[] hexWords)
        {
            // The words only group digits for reading; the joined hex digits are read two at a
            // time into bytes.
            return string.Concat(hexWords).Chunk(2).Select(c => Convert.ToByte(new string(c), 16)).ToArray();
        }

        private static byte[] receive(UdpClient client)
        {
            IPEndPoint from = null;
            // Blocks until a datagram arrives; the callers set ReceiveTimeout to 3000 ms, so a
            // missing packet ends in a SocketException.
            return client.Receive(ref from);
        }

        [Fact]
        public void AnOscMessageReachesItsMappedChannelAndTheOscFunction()
        {
            var console = new TestConsole();
            var input = new OSCInputManager(console);
            console.OSCInputManager = input;
            input.addAddressMapping("/fader", 5);                  // 0..1 scaled to 0..100
            // The port is chosen before setup, which receives on it.
            input.Port = freeUdpPort();
            input.setup(localAdapter());
            try
            {
                using (var sender = new UdpClient(new IPEndPoint(Loopback, 0)))
                {
                    // "/fader" ,f 0.5
                    byte[] packet = bytes("2f666164", "65720000", "2c660000", "3f000000");
                    sender.Send(packet, packet.Length, new IPEndPoint(Loopback, input.Port));
                    // The raw value is the 0.5 the packet carried; once it shows, the packet has
                    // been handled.
                    waitFor(() => input.getValueRaw(5) == 0.5);
                }
                // The scaled value and the received flag are read after this frame.
                input.evaluate();
                // 0.5 on the 0..1 range scales to 50.
                Assert.Equal(50, formula("osc(5)", new OSCInputManager.GetOSCInFunction(input)).Value);
                Assert.Equal(100, formula("osc.onreceived(5)", new OSCInputManager.GetOSCValueReceivedFunction(input)).Value);
                // Channel 6 got no message, so its flag reads 0.
                Assert.Equal(0, formula("osc.onreceived(6)", new OSCInputManager.GetOSCValueReceivedFunction(input)).Value);
            }
            finally { input.stop(); }
        }

        [Fact]
        public void ABundleOfLjAddressesFillsChannelsAndTheMappedValuesAreSentBackToTheSender()
        {
            var console = new TestConsole();
            var input = new OSCInputManager(console);
            input.addAddressMapping("/xy", 10).min = -1;           // -1..1 scaled to 0..100
            // With feedback on and FeedbackPort set to the sender's own port, replies come back to
            // the sending socket.
            input.SendFeedback = true;
            input.Port = freeUdpPort();
            using (var sender = new UdpClient(new IPEndPoint(Loopback, 0)))
            {
                input.FeedbackPort = ((IPEndPoint)sender.Client.LocalEndPoint).Port;
                input.setup(localAdapter());
                try
                {
                    var bundle = new OSC.NET.OSCBundle();
                    var xy = new OSC.NET.OSCMessage("/xy");
                    xy.Append(0f); xy.Append(1f);
                    var lj = new OSC.NET.OSCMessage("/lj/osc/3");
                    lj.Append(42);
                    bundle.Append(xy); bundle.Append(lj);
                    byte[] data = bundle.BinaryData;
                    sender.Send(data, data.Length, new IPEndPoint(Loopback, input.Port));
                    // The two values of /xy fill channels 10 and 11 with raw 0 and 1, and
                    // /lj/osc/3 writes 42 to channel 3 without any mapping.
                    waitFor(() => input.getValueRaw(3) == 42 && input.getValueRaw(11) == 1);
                    // On -1..1, raw 0 scales to (0 + 1) / 2 * 100 = 50, and raw 1 scales to 100.
                    Assert.Equal(50, input.getValue(10));
                    Assert.Equal(100, input.getValue(11));

                    byte[] ask = new OSC.NET.OSCMessage(OSCInputManager.OSCMESSAGEADDRESS_SENDALLVALUES).BinaryData;
                    sender.Send(ask, ask.Length, new IPEndPoint(Loopback, input.Port));
                    sender.Client.ReceiveTimeout = 3000;
                    // #bundle, time tag 1, one message of 16 bytes: "/xy" ,ff 0 1 (raw values)
                    Assert.Equal(bytes("2362756e", "646c6500", "00000000", "00000001", "00000010",
                        "2f787900", "2c666600", "00000000", "3f800000"), receive(sender));
                }
                finally { input.stop(); }
            }
        }

        [Fact]
        public void AFixtureValueAndAnExtraOutputLeaveAsOscPackets()
        {
            using (new TemporaryDataDirectory())
            using (var listener = new UdpClient(new IPEndPoint(Loopback, 0)))
            {
                listener.Client.ReceiveTimeout = 3000;
                var console = new TestConsole();
                // The count before Add is the new universe's place in the list.
                var universe = new OSCDMXUniverse(new OSCManager(), console.DMXUniverses.Count, console.LockObject);
                console.DMXUniverses.Add(universe);
                universe.Broadcast = false;                        // the default is broadcast: unicast here
                universe.DestinationIp = "127.0.0.1";
                universe.Port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
                universe.CurNetworkAdapter = localAdapter()[0];

                var template = console.Registrar.FixtureLibrary.getFixtureTemplate("GENERIC-DIMMER");
                var config = new NewFixtureConfiguration { modeId = "8bit", dmxUniverseId = universe.Id, dmxAddress = 7, useNextAvailableAddress = false };
                // One generic dimmer in 8-bit mode at address 7 of this universe, added through
                // the command path.
                CommandKeeper.execute(new NewFixtureCommand(console.Registrar, template, config, 1));
                Fixture dimmer = console.Registrar.Fixtures.Single();
                dimmer.getAttributeById("dimmer").addValue(50, 1, 1);
                universe.setExtraOutputValues(3, new double[] { 0.25, 0.75 });
                // One frame sends the channel bundle first and the extra-output message after it,
                // the order the two receives expect.
                console.frame();

                // #bundle, time tag 1, one message of 20 bytes: "/lj/osc/7" ,f 0.5
                Assert.Equal(bytes("2362756e", "646c6500", "00000000", "00000001", "00000014",
                    "2f6c6a2f", "6f73632f", "37000000", "2c660000", "3f000000"), receive(listener));
                // "/lj/extra3" ,ff 0.25 0.75
                Assert.Equal(bytes("2f6c6a2f", "65787472", "61330000", "2c666600", "3e800000", "3f400000"), receive(listener));

                // nothing changed: nothing is sent again; a changed extra output alone goes out
                dimmer.getAttributeById("dimmer").addValue(50, 1, 1);
                // With the value unchanged, this frame sends nothing.
                console.frame();
                dimmer.getAttributeById("dimmer").addValue(50, 1, 1);
                universe.setExtraOutputValues(3, new double[] { 0.25, 1 });
                console.frame();
                // As the next datagram to arrive, it also shows that neither of the last two
                // frames sent the unchanged dimmer value.
                Assert.Equal(bytes("2f6c6a2f", "65787472", "61330000", "2c666600", "3e800000", "3f800000"), receive(listener));
                universe.CurNetworkAdapter = null;
            }
        }

        [Fact]
        public void AnOs2lBeatOverTcpArrivesAsTheOs2lInput()
        {
            var console = new TestConsole();
            console.OSCInputManager = new OSCInputManager(console);
            // The OS2L manager writes into the console's OSCInputManager; its beat and bpm
            // addresses are mapped to channels 20 and 21.
            console.OSCInputManager.addAddressMapping("/os2l/beat", 20);
            console.OSCInputManager.addAddressMapping("/os2l/bpm", 21);
            var os2l = new OS2LManager(console);
            os2l.Port = freeTcpPort();
            os2l.start();
            try
            {
                using (var client = new TcpClient())
                {
                    var watch = Stopwatch.StartNew();
                    // The server may not be listening yet; the filter lets connect retry every 20
                    // ms and lets the exception escape after 3 s.
                    while (!client.Connected)
                    {
                        try { client.Connect(Loopback, os2l.Port); }
                        catch (SocketException) when (watch.ElapsedMilliseconds < 3000) { Thread.Sleep(20); }
                    }
                    // Two JSON objects with no separator: a beat at position 3 and 128 BPM, then a
                    // command for id 30 with parameter 42.5.
                    byte[] json = Encoding.UTF8.GetBytes("{\"evt\":\"beat\",\"change\":false,\"pos\":3,\"bpm\":128,\"strength\":1}{\"evt\":\"cmd\",\"id\":30,\"param\":42.5}");
                    client.GetStream().Write(json, 0, json.Length);
                    // The command's parameter is written to channel 30 without any mapping.
                    waitFor(() => console.OSCInputManager.getValueRaw(21) == 128 && console.OSCInputManager.getValue(30) == 42.5);
                    // The beat's position lands on the channel mapped to the beat address.
                    Assert.Equal(3, console.OSCInputManager.getValueRaw(20));
                }
            }
            finally { os2l.stop(); }
        }

        [Fact]
        public void ATuioCursorFrameShowsInTheTuioFunctions()
        {
            var tuio = new TuioManager();
            tuio.Port = freeUdpPort();
            tuio.setup(localAdapter());
            try
            {
                // The formulas are built before any cursor exists and evaluated again once frames
                // arrive.
                var on = formula("tuio.cursor.on(1)", new TuioManager.GetCursorOnFunction(tuio));
                var x = formula("tuio.cursor.x(1)", new TuioManager.GetCursorXFunction(tuio));
                var y = formula("tuio.cursor.y(1)", new TuioManager.GetCursorYFunction(tuio));
                using (var sender = new UdpClient(new IPEndPoint(Loopback, 0)))
                {
                    // Cursor 77 is alive and set at x 0.25, y 0.75.
                    sendTuioFrame(sender, tuio.Port, 1, new[] { 77 }, new[] { 77 });
                    waitFor(() => { on.evaluate(); return on.Value == 100; });
                    x.evaluate(); y.evaluate();
                    // x 0.25 reads 25, and y 0.75 reads (1 - 0.75) * 100 = 25.
                    Assert.Equal(25, x.Value, 3);
                    Assert.Equal(25, y.Value, 3);                   // TUIO's y goes down, the function's goes up

                    // A later frame with nothing alive takes the cursor away.
                    sendTuioFrame(sender, tuio.Port, 2, new int[0], new int[0]);
                    waitFor(() => { on.evaluate(); return on.Value == 0; });
                }
            }
            finally { tuio.stop(); }
        }

        /// <summary>A TUIO 1.1 frame: /tuio/2Dcur source, alive s_ids, set s x y X Y m for each, fseq.</summary>
        private static void sendTuioFrame(UdpClient sender, int port, int fseq, int[] alive, int[] set)
        {
            var bundle = new OSC.NET.OSCBundle();
            // Each call appends its message to the bundle, so the messages go out in call order
            // with fseq last.
            OSC.NET.OSCMessage msg(params object[] args)
            {
                var m = new OSC.NET.OSCMessage("/tuio/2Dcur");
                foreach (object a in args) m.Append(a);
                bundle.Append(m);
                return m;
            }
            msg("source", "test@127.0.0.1");
            // The alive message's arguments are the word alive followed by each id.
            msg(new object[] { "alive" }.Concat(alive.Cast<object>()).ToArray());
            // Position x and y, then velocity X, Y and acceleration m, all zero.
            foreach (int id in set) msg("set", id, 0.25f, 0.75f, 0f, 0f, 0f);
            msg("fseq", fseq);
            byte[] data = bundle.BinaryData;
            sender.Send(data, data.Length, new IPEndPoint(Loopback, port));
        }

        [Fact]
        public void SunriseAndSunsetFollowThePositionTheDayAndTheOffsets()
        {
            var manager = new DateTimeManager { Latitude = 51.4779, Longitude = 0 };     // Greenwich
            DateTime day = new DateTime(2024, 6, 21, 12, 0, 0);
            // The offset moves the manager's clock to noon on the chosen day; rounding to whole
            // minutes stays well inside the 3-minute tolerance.
            manager.AddedMinutes = (int)Math.Round((day - DateTime.Now).TotalMinutes);
            manager.MinutesOffsetToSunset = 30;
            DateTime sunRise, sunSet;
            manager.computeTodaySunRiseAndSunSet(out sunRise, out sunSet);
            // almanac: 03:43 and 20:21 UTC
            DateTime rise = TimeZoneInfo.ConvertTimeFromUtc(new DateTime(2024, 6, 21, 3, 43, 0, DateTimeKind.Utc), TimeZoneInfo.Local);
            // The expected sunset carries the same 30-minute offset as MinutesOffsetToSunset.
            DateTime set = TimeZoneInfo.ConvertTimeFromUtc(new DateTime(2024, 6, 21, 20, 21, 0, DateTimeKind.Utc), TimeZoneInfo.Local).AddMinutes(30);
            Assert.InRange((sunRise - rise).TotalMinutes, -3, 3);
            Assert.InRange((sunSet - set).TotalMinutes, -3, 3);

            manager.Latitude = 80;                                                      // midnight sun
            // At latitude 80 the sun does not set on that day, and the computation throws instead
            // of giving times.
            Assert.Throws<InvalidOperationException>(() => manager.computeTodaySunRiseAndSunSet(out sunRise, out sunSet));
        }
    }
}
