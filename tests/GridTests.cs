using System.Xml;
using LE.Model;
using LE.Model.Color;
using LE2.Model.ColorPalette;
using LE2.Model.Grid;
using Xunit;

namespace Jalromex.Tests
{
    /// <summary>
    /// The parts of the grid simulation that can be built here: GridSimulation, GridGroup and GridManager need the
    /// WPF dispatcher (their status tree), so the grid jobs are tested through the pieces they are made of.
    /// </summary>
    public class GridTests
    {
        [Fact]
        public void ValuesRadiatedAheadArriveWhenTheHistoryReachesThem()
        {
            // A 3 by 2 grid of histories.
            var buffer = new GridSimulationResultBuffer(3, 2);
            buffer.addHistoryValue(2, 1, 0, 10);     // now
            buffer.addHistoryValue(2, 1, 2, 30);     // two frames ahead
            buffer.addHistoryValue(2, 1, 2, 5);      // values of one frame add up
            // Offset 12 is past the history's length, so the history grows to hold it.
            buffer.setHistoryValueIfGreater(0, 0, 12, 7); // further than the history: it grows
            Assert.Equal(10, buffer.getCurrentValue(2, 1));

            buffer.incHistoryPos();
            // An empty slot reads double.MinValue.
            Assert.Equal(double.MinValue, buffer.getCurrentValue(2, 1));
            buffer.incHistoryPos();
            // Two frames on, 30 + 5 = 35.
            Assert.Equal(35, buffer.getCurrentValue(2, 1));

            for (int i = 0; i < 10; i++) buffer.incHistoryPos();
            // The value written at offset 12 arrives after 12 increments.
            Assert.Equal(7, buffer.getCurrentValue(0, 0));

            buffer.resetAllHistories();
            Assert.Equal(double.MinValue, buffer.getCurrentValue(0, 0));
        }

        [Fact]
        public void FadesRiseAndFallAtTheirRate()
        {
            FadeInFormula fadeIn = new FadeinLinearFormula();
            // 0.1 * 105 = 10.5, then 21 after a second step.
            Assert.Equal(10.5, fadeIn.evaluate(0.1, 100), 6);   // 105 % per unit of position
            Assert.Equal(21, fadeIn.evaluate(0.1, 100), 6);
            Assert.True(fadeIn.IsActive);
            // Falling jumps straight to the target.
            Assert.Equal(5, fadeIn.evaluate(0.1, 5));            // falling is not slowed
            Assert.Equal(0, fadeIn.evaluate(0.1, 0));
            // The fade is inactive once it rests at 0.
            Assert.False(fadeIn.IsActive);
        }

        [Fact]
        public void APaletteGradientIsLookedUpAlongTheColourWheel()
        {
            var gradient = new SuperColor("Red to green", new[] { new HSL(0, 1, 0.5f), new HSL(120, 1, 0.5f) });
            Assert.Equal(0, gradient.hueAt(0), 3);
            Assert.Equal(120, gradient.hueAt(1), 3);
            // halfway along the straight line between red and green on the wheel
            Assert.Equal(60, gradient.hueAt(0.5), 3);
            Assert.Equal(0.5, gradient.saturationAt(0.5), 3);

            gradient.SnapTransitions = true;
            // With snapping, 0.4 takes the first stop and 0.6 the second.
            Assert.Equal(0, gradient.hueAt(0.4), 3);
            Assert.Equal(120, gradient.hueAt(0.6), 3);
        }

        [Fact]
        public void AnImportedPaletteReplacesColoursWithTheSameId()
        {
            var source = new ColorPaletteManager();
            var red = new SuperColor("Red", 0, 1, 0.5f);
            source.addColor(red);
            source.addColor(new SuperColor("Blue", 240, 1, 0.5f));
            var doc = new XmlDocument();
            XmlNode node = doc.createChild("colorPalette");
            source.save(node);

            var target = new ColorPaletteManager();
            var oldRed = new SuperColor("Red", 10, 1, 0.5f);
            target.addColor(oldRed);
            // A colour whose id already exists keeps its object and takes the imported values: hue
            // 0, not 10.
            target.mergeOverwrite(node);

            // Red is merged and Blue is added, giving 2 colours.
            Assert.Equal(2, System.Linq.Enumerable.Count(target.Colors));
            Assert.Same(oldRed, target.getColorById("Red"));
            Assert.Equal(0, oldRed.Colors[0].Hue);
            Assert.Equal("Blue", target.getColorById("Blue").Name);
            Assert.Null(target.getColorById("Green"));
        }
    }
}
