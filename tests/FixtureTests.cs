/*
 * Exercises the fixture patch on a TestConsole inside a TemporaryDataDirectory: fixtures are made
 * from library templates through NewFixtureCommand, turned into DMX bytes, saved and reloaded,
 * moved, and their templates written back to disk. Every patch goes through the static
 * CommandKeeper, so tests that undo call CommandKeeper.reset first to start from an empty history.
 * The patch helper returns all of the registrar's fixtures, not only the new ones, so later
 * patches in a test pick out their new fixture with Single.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using LE.Model;
using LE.Model.Fixtures;
using LE2.Controller.Command;
using Xunit;

namespace Jalromex.Tests
{
    public class FixtureTests
    {
        /// <summary>
        /// Patches nb fixtures from one template at an explicit address, with next-free addressing
        /// turned off. It asserts that the command succeeded and returns every fixture of the
        /// registrar sorted by DMX address, so a caller that already has fixtures must filter out
        /// the old ones.
        /// </summary>
        internal static List<Fixture> patch(TestConsole console, string templateId, string modeId, int universe, int address, int nb, int alignment = 1)
        {
            var registrar = console.Registrar;
            var template = registrar.FixtureLibrary.getFixtureTemplate(templateId);
            var config = new NewFixtureConfiguration { modeId = modeId, dmxUniverseId = universe, dmxAddress = address, useNextAvailableAddress = false, alignment = alignment };
            var command = new NewFixtureCommand(registrar, template, config, nb);
            CommandKeeper.execute(command);
            Assert.True(command.Succeeded);
            return registrar.Fixtures.OrderBy(f => f.DMXAddress).ToList();
        }

        [Fact]
        public void ATemplateOfTheLibraryPatchesFixturesAtConsecutiveAddresses()
        {
            using (new TemporaryDataDirectory())
            {
                // Empties the shared undo history, so the undo below can reach only this test's
                // patch.
                CommandKeeper.reset();
                var console = new TestConsole();
                Assert.Contains("Generic", console.Registrar.Manufacturers);
                Assert.Contains(console.Registrar.FixtureLibrary.getManufacturerFixtures("Generic"), d => d.Name == "RGB");

                var fixtures = patch(console, "GENERIC-RGB", "rgb", 0, 10, 4);
                // Four rgb fixtures from address 10 land three apart, at 10-12, 13-15, 16-18 and
                // 19-21; each one starts right after the previous one's channels.
                Assert.Equal(new[] { 10, 13, 16, 19 }, fixtures.Select(f => f.DMXAddress));
                Assert.Equal(4, fixtures.Select(f => f.Id).Distinct().Count());

                // All four fixtures come from one command, so one undo removes them all and one
                // redo brings all four back.
                CommandKeeper.undo();
                Assert.Equal(0, console.Registrar.NbFixtures);
                CommandKeeper.redo();
                Assert.Equal(4, console.Registrar.NbFixtures);
            }
        }

        [Fact]
        public void AttributeValuesBecomeDmxBytes()
        {
            using (new TemporaryDataDirectory())
            {
                var console = new TestConsole();
                Fixture dimmer = patch(console, "GENERIC-DIMMER", "8bit", 0, 0, 1)[0];
                Fixture rgb = patch(console, "GENERIC-RGB", "rgb", 0, 1, 1).Single(f => f != dimmer);
                Fixture head = patch(console, "GENERIC-MOVINGHEAD", "std", 1, 0, 1).Single(f => f.DMXUniverse.Id == 1);

                dimmer.getAttributeById("dimmer").addValue(50, 1, 1);
                // A hue of a third of 100 is a third of the way round the wheel. With full
                // saturation and intensity 50 it must give pure green: 0, 255, 0 in the RGB
                // fixture's three channels from address 1.
                rgb.getAttributeById("hue").addValue(100 / 3.0, 1, 1);         // green
                rgb.getAttributeById("saturation").addValue(100, 1, 1);
                rgb.getAttributeById("intensity").addValue(50, 1, 1);
                head.getAttributeById("pan").mergeValue(25, 1, 1, 0, 1);
                console.frame();

                byte[] u1 = console.Writers[0].LastFrame;
                // The dimmer at address 0 got 50, and half of 255 is 127.5, which comes out as
                // 128.
                Assert.Equal(128, u1[0]);
                Assert.Equal(new byte[] { 0, 255, 0 }, u1.Skip(1).Take(3));

                byte[] u2 = console.Writers[1].LastFrame;
                Assert.Equal(new byte[] { 0x40, 0x00 }, u2.Take(2));   // 25% of 65535 = 16384, MSB first
                Assert.Equal(8, head.NbChannels);                       // pan 2 + tilt 2 + dimmer 1 + RGB 3
            }
        }

        [Fact]
        public void ThePatchIsSavedInTheProjectAndLoadedBack()
        {
            using (var data = new TemporaryDataDirectory())
            {
                var console = new TestConsole();
                patch(console, "GENERIC-RGB", "drgb", 1, 100, 3);
                var doc = new XmlDocument();
                XmlNode registrarNode = doc.createChild("registrar");
                console.Registrar.save(registrarNode);

                // Deleting the library files makes loading rely on the project XML alone; the last
                // check shows the template file is written back from it.
                foreach (string file in Directory.GetFiles(data.FixturesDirectory)) File.Delete(file);
                var other = new TestConsole();
                List<Fixture> loaded = other.Registrar.load(registrarNode, new WorkProgress());

                // Fixtures are compared as id, address and mode joined into one sorted list of
                // strings, so the order of loading does not matter.
                Assert.Equal(console.Registrar.Fixtures.Select(f => f.Id + f.DMXAddress + f.Mode.Id).OrderBy(s => s),
                             loaded.Select(f => f.Id + f.DMXAddress + f.Mode.Id).OrderBy(s => s));
                Assert.All(loaded, f => Assert.Same(other.DMXUniverses[1], f.DMXUniverse));
                Assert.True(File.Exists(Path.Combine(data.FixturesDirectory, "GENERIC-RGB.xml")));
            }
        }

        [Fact]
        public void AnAddressConflictIsRefused()
        {
            using (new TemporaryDataDirectory())
            {
                CommandKeeper.reset();
                var console = new TestConsole();
                Fixture first = patch(console, "GENERIC-RGB", "rgb", 0, 0, 1)[0];
                Fixture second = patch(console, "GENERIC-RGB", "rgb", 0, 3, 1).Single(f => f != first);

                // An address of -1 must be refused, and the fixture stays where it was.
                Assert.ThrowsAny<System.Exception>(() => CommandKeeper.execute(new SetFixtureDMXAddressCommand(new List<Fixture> { second }, -1)));
                Assert.Equal(3, second.DMXAddress);

                var template = console.Registrar.FixtureLibrary.getFixtureTemplate("GENERIC-RGB");
                var config = new NewFixtureConfiguration { modeId = "rgb", dmxAddress = 4, useNextAvailableAddress = false };
                // A new fixture at 4 would overlap the second fixture's channels 3-5, so it is
                // refused and the count stays at 2.
                Assert.ThrowsAny<System.Exception>(() => CommandKeeper.execute(new NewFixtureCommand(console.Registrar, template, config, 1)));
                Assert.Equal(2, console.Registrar.NbFixtures);

                // both move up together without colliding, and come back on undo
                CommandKeeper.execute(new SetFixtureDMXAddressCommand(new List<Fixture> { first, second }, 3));
                // The first fixture takes the second's old address 3, which works only because the
                // moved fixtures do not conflict with their own former channels; the pair keeps
                // its spacing of three.
                Assert.Equal(new[] { 3, 6 }, new[] { first.DMXAddress, second.DMXAddress });
                CommandKeeper.undo();
                Assert.Equal(new[] { 0, 3 }, new[] { first.DMXAddress, second.DMXAddress });
            }
        }

        [Fact]
        public void ASavedTemplateKeepsItsDefaultModeAndItsFile()
        {
            using (var data = new TemporaryDataDirectory())
            {
                // Copies the RGB template under another file name with its default mode switched
                // to drgb, then deletes the original, so the library finds the template only in
                // my-rgb.xml.
                string renamed = Path.Combine(data.FixturesDirectory, "my-rgb.xml");
                File.WriteAllText(renamed, File.ReadAllText(Path.Combine(data.FixturesDirectory, "GENERIC-RGB.xml")).Replace("default=\"rgb\"", "default=\"drgb\""));
                File.Delete(Path.Combine(data.FixturesDirectory, "GENERIC-RGB.xml"));
                var library = new TestConsole().Registrar.FixtureLibrary;
                var template = new FixtureTemplate();
                template.load(library.getFixtureTemplate("GENERIC-RGB").FilePath, false);
                library.saveFixtureTemplateToFile(template);

                // Exactly one XML file carries the template's id, so saving rewrote my-rgb.xml
                // instead of adding a GENERIC-RGB.xml beside it.
                Assert.Single(Directory.GetFiles(data.FixturesDirectory, "*.xml"), f => File.ReadAllText(f).Contains("<Id>GENERIC-RGB</Id>"));
                var reloaded = new FixtureTemplate();
                reloaded.load(renamed, false);
                Assert.Equal("drgb", reloaded.DefaultMode.Id);
            }
        }
    }
}
