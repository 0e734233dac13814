/*
 * Starts the real Console and checks what reaches the network, then checks that network adapter
 * choices in the preferences survive a load and save. The first test sets Art-Net output to a
 * local listener before start, then patches a dimmer on universe artnet.1. It then reads packets
 * until the dimmer's channel carries the value. The second test only builds the Console, then
 * round-trips a preferences tree naming one adapter per network section.
 */
using System.Linq;
using System.Xml;
using LE.Model;
using LE.Model.Fixtures;
using LE2.Controller.Command;
using LE2.Model.Artnet;
using Xunit;

namespace Jalromex.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheProgramsStartRunsThePlayerWhichSendsAPatchedUniverseOverArtnet()
        {
            using (new TemporaryDataDirectory())
            using (var node = DmxTests.listen("127.0.0.6", 16470))
            {
                // Port and node are set in the callback, which RealConsole.start runs before
                // console.start, so the Player sends to the listener from its first frame.
                LE.Model.Console console = RealConsole.start(c =>
                {
                    c.ArtnetManager.OutputServer.Port = 16470;
                    c.ArtnetManager.addNode(new ArtnetServer.ArtnetServerNode { ip = "127.0.0.6" });
                });
                try
                {
                    // The index in DMXUniverses is what NewFixtureConfiguration takes as
                    // dmxUniverseId.
                    int artnet1 = console.DMXUniverses.FindIndex(u => u.LogicalId == "artnet.1");
                    var template = console.Registrar.FixtureLibrary.getFixtureTemplate("GENERIC-DIMMER");
                    // Address 0 with no search for a free address puts the dimmer on the
                    // universe's first channel, the byte checked at packet[18].
                    var config = new NewFixtureConfiguration { modeId = "8bit", dmxUniverseId = artnet1, dmxAddress = 0, useNextAvailableAddress = false, alignment = 1 };
                    CommandKeeper.execute(new NewFixtureCommand(console.Registrar, template, config, 1));
                    console.Registrar.Fixtures.Single().getAttributeById("dimmer").addValue(50, 1, 1);
                    byte[] packet = DmxTests.receive(node);
                    // Frames sent before the value was set carry 0 there; after 100 more reads the
                    // asserts below fail on the last packet.
                    for (int i = 0; i < 100 && packet[18] == 0; i++) packet = DmxTests.receive(node);   // the frames before the value was set
                    Assert.Equal("Art-Net\0", System.Text.Encoding.ASCII.GetString(packet, 0, 8));
                    // Byte 14 of an ArtDmx packet is its SubUni field; the DMX data starts at byte
                    // 18.
                    Assert.Equal(0, packet[14]);                                       // universe 0 of subnet 0
                    // 128 is the byte expected on the wire for the value 50 set on the dimmer.
                    Assert.Equal(128, packet[18]);
                }
                finally { console.stop(); }
            }
        }

        /// <summary>
        /// The settings saved at exit keep the network adapter chosen for each network input and output, also when the
        /// start found none of them (here the Console is not started).
        /// </summary>
        [Fact]
        public void TheSettingsKeepTheNetworkAdaptersThatTheStartDidNotFind()
        {
            using (new TemporaryDataDirectory())
            {
                // Path of each section under "model"; "artnet/output" is nested two levels deep.
                string[] sections = { "artnet/output", "acn", "kiNetV1", "kiNet", "oscIn", "oscOut", "tuio", "musicPlayer" };
                var settings = new XmlDocument();
                XmlNode model = settings.createChild("model");
                foreach (string section in sections)
                {
                    XmlNode node = model;
                    // Creates each path step that is missing, so "artnet" is made once, then
                    // "output" under it.
                    foreach (string name in section.Split('/')) node = node.getOrCreateChild(name);
                    node.setChildValue("networkAdapterIP", "10.9.8.7");
                }
                // Only init, so no adapter is looked up before the preferences are loaded.
                LE.Model.Console console = RealConsole.init().Console;
                console.loadPreferences(model);

                var saved = new XmlDocument();
                console.savePreferences(saved.createChild("model"));
                // The ?. turns a missing node into null, so the failure names the section instead
                // of throwing NullReferenceException.
                Assert.All(sections, section => Assert.Equal("10.9.8.7", saved.SelectSingleNode("model/" + section + "/networkAdapterIP")?.InnerText));
            }
        }
    }
}
