/*
 * Checks shared building blocks: reading and writing numbers and values in XML, RGB-HSL
 * conversion, and the undo history kept by the static CommandKeeper. The undo tests each call
 * CommandKeeper.reset first, since the history is shared by the whole process and would otherwise
 * hold other tests' commands.
 */
using System.Globalization;
using System.Threading;
using System.Xml;
using LE.Model;
using LE.Model.Color;
using LE2.Controller.Command;
using LE2.Model.ColorPalette;
using Xunit;

namespace Jalromex.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void ProjectXmlRoundTripsNumbersWhateverTheCulture()
        {
            // The thread culture is switched to ones that write a comma for decimals, and it is
            // restored in finally so other tests keep their own culture.
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
                var color = new SuperColor("Sunset", new[] { new HSL(12.5f, 0.75f, 0.5f), new HSL(300.25f, 1f, 0.25f) });
                var doc = new XmlDocument();
                XmlNode node = doc.createChild("color");
                color.save(node);
                node.setChildValue("speed", 0.125);
                // 12.5 written with a point under a French culture shows that numbers are written
                // independently of the culture.
                Assert.Contains("12.5", doc.OuterXml);

                // Reading under another comma culture must still parse the point, or hues and
                // luminances would come back wrong.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                var loaded = new SuperColor();
                loaded.load(XmlHelpers.getMandatoryChild(doc, "color"));
                Assert.Equal("Sunset", loaded.Name);
                Assert.Equal(color.Id, loaded.Id);
                Assert.Equal(300.25f, loaded.Colors[1].Hue);
                Assert.Equal(0.25f, loaded.Colors[1].Luminance);
                // Child names are matched regardless of case, and a missing optional child yields
                // the default given.
                Assert.Equal(0.125, node.getOptionalChildAsDouble("SPEED", 0));
                Assert.Equal(7.0, node.getOptionalChildAsDouble("missing", 7.0));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }

        [Fact]
        public void MandatoryXmlValuesThatAreMissingOrInvalidAreReported()
        {
            var doc = new XmlDocument();
            XmlNode node = doc.createChild("n");
            node.setAttribute("v", "abc");
            Assert.ThrowsAny<System.Exception>(() => node.getMandatoryChild("absent"));
            Assert.ThrowsAny<System.Exception>(() => node.getMandatoryAttributeAsDouble("v"));
            // double.MaxValue must survive writing and reading unchanged, which takes a
            // round-trippable number format.
            Assert.Equal(double.MaxValue, XmlHelpers.getMandatoryChildAsDouble(withChild(double.MaxValue), "d"));
        }

        private static XmlNode withChild(double value)
        {
            var doc = new XmlDocument();
            XmlNode node = doc.createChild("n");
            node.setChildValue("d", value);
            return node;
        }

        [Theory]
        [InlineData(255, 0, 0, 0f, 1f, 0.5f)]
        [InlineData(0, 0, 255, 240f, 1f, 0.5f)]
        [InlineData(128, 128, 128, 0f, 0f, 0.502f)]
        [InlineData(0, 255, 0, 120f, 1f, 0.5f)]
        public void ColoursConvertBetweenRgbAndHsl(byte r, byte g, byte b, float hue, float saturation, float luminance)
        {
            // Grey 128 has luminance 128/255, about 0.502, and converting back must give exactly
            // the same bytes.
            ColorConverter.RGB2HSL(r, g, b, out float h, out float s, out float l);
            Assert.Equal(hue, h, 0.1f);
            Assert.Equal(saturation, s, 0.01f);
            Assert.Equal(luminance, l, 0.01f);

            var rgb = new RGB();
            ColorConverter.HSL2RGB(new HSL(h, s, l), rgb);
            Assert.Equal(new RGB(r, g, b), rgb);
        }

        [Fact]
        public void RenamingAColourIsUndoneAndRedone()
        {
            CommandKeeper.reset();
            var color = new SuperColor("Red", 0, 1, 0.5f);

            CommandKeeper.execute(new RenameSuperColorCommand(color, "Warm red"));
            Assert.Equal("Warm red", color.Name);
            // Any command that is kept marks the project as modified.
            Assert.True(CommandKeeper.IsModified);

            CommandKeeper.undo();
            Assert.Equal("Red", color.Name);
            CommandKeeper.redo();
            Assert.Equal("Warm red", color.Name);

            // a command that changes nothing is not kept: undo goes back past it to the rename
            CommandKeeper.execute(new RenameSuperColorCommand(color, "Warm red"));
            CommandKeeper.undo();
            Assert.Equal("Red", color.Name);

            // a new command drops what could be redone
            CommandKeeper.execute(new RenameSuperColorCommand(color, "Crimson"));
            CommandKeeper.redo();
            Assert.Equal("Crimson", color.Name);

            // reset clears both the modified flag and the history, so the undo after it changes
            // nothing.
            CommandKeeper.reset();
            Assert.False(CommandKeeper.IsModified);
            CommandKeeper.undo();
            Assert.Equal("Crimson", color.Name);
        }

        [Fact]
        public void CompositeCommandUndoesItsChangesAsOneAndIsDroppedWhenEmpty()
        {
            CommandKeeper.reset();
            var a = new SuperColor("A", 0, 1, 0.5f);
            var b = new SuperColor("B", 0, 1, 0.5f);

            // An empty composite is not kept, so the project stays unmodified.
            CommandKeeper.execute(new CompositeCommand());
            Assert.False(CommandKeeper.IsModified);

            var both = new CompositeCommand();
            both.add(new RenameSuperColorCommand(a, "A2"));
            // Renaming b to its own name changes nothing, yet the composite still holds a's change
            // and undoes and redoes it as one step.
            both.add(new RenameSuperColorCommand(b, "B"));
            CommandKeeper.execute(both);
            Assert.Equal("A2", a.Name);

            CommandKeeper.undo();
            Assert.Equal("A", a.Name);
            Assert.Equal("B", b.Name);
            CommandKeeper.redo();
            Assert.Equal("A2", a.Name);
        }

        /// <summary>
        /// Stands for a command whose undo the user cancels: execute returns true, and undo throws
        /// CommandKeeper.CancelledException.
        /// </summary>
        private class DeclinedCommand : Command
        {
            public bool execute() { return true; }
            public void undo() { throw new CommandKeeper.CancelledException(); }
            public void redo() { }
            public string Name { get { return "declined"; } }
        }

        [Fact]
        public void AnUndoTheUserDeclinesStaysOnTheStack()
        {
            CommandKeeper.reset();
            var color = new SuperColor("Red", 0, 1, 0.5f);
            CommandKeeper.execute(new RenameSuperColorCommand(color, "Blue"));
            CommandKeeper.execute(new DeclinedCommand());

            // Both undos reach the declined command and neither gets past it, so the earlier
            // rename to Blue is never undone.
            CommandKeeper.undo();
            CommandKeeper.undo();
            Assert.Equal("Blue", color.Name);
        }
    }
}
