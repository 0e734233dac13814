/*
 * Each test builds its own console from RealConsole inside a TemporaryDataDirectory. The network
 * test starts its console with an Art-Net node on a loopback address that a test listener watches,
 * and it stops the console in finally whatever the outcome. The other tests check values kept by
 * hand through evaluation and a media slot that resolves a grid by its id.
 */
using System.Collections.Generic;
using System.Linq;
using LE.Model;
using LE2.Controller.Command;
using LE2.Model.Artnet;
using LE2.Model.Grid;
using LE2.Model.Media;
using Xunit;

namespace Jalromex.Tests
{
    /// <summary>Grid jobs on the real Console: manual values, a matrix that lights, a grid as a media source.</summary>
    public class GridJobsTests
    {
        [Fact]
        public void AFormulaInManualModeAndABoardSliderKeepTheValueGivenByHand()
        {
            using (new TemporaryDataDirectory())
            {
                CommandKeeper.reset();
                LE.Model.Console console = RealConsole.init().Console;
                console.newProject();
                GridSimulation grid = console.GridManager.newGrid("Grid", 4, 4, console.GridManager.RootGroup);
                // Puts the grid's activation formula in manual mode before any value is set, so
                // the values set below are the ones checked after evaluation.
                var manual = new FormulaManualInputMode { Formulas = new List<BaseFormula> { grid.ActivationFormula } };
                manual.set();
                manual.apply();
                BaseFormula slider = console.BoardManager.Users[0];
                foreach (var (formula, value) in new[] { (grid.ActivationFormula, 80.0), (slider, 60.0) })
                {
                    var command = new SetFormulasValue(new List<BaseFormula> { formula });
                    // Here the value is set before the command runs, while in a drag it follows
                    // execute.
                    command.setValue(value);
                    CommandKeeper.execute(command);
                }
                // Two evaluations show that the values hold past more than one pass of evaluation.
                console.evaluate();
                console.evaluate();
                Assert.Equal(80, grid.ActivationFormula.Value);
                Assert.Equal(60, slider.Value);
            }
        }

        [Fact]
        public void AMatrixOfColourFixturesLightsWhereItsEmittersAre()
        {
            using (new TemporaryDataDirectory())
            using (var node = DmxTests.listen("127.0.0.7", 16471))
            {
                CommandKeeper.reset();
                LE.Model.Console console = RealConsole.start(c =>
                {
                    // The console is configured before it starts, so it sends to the port and
                    // address the listener was opened on.
                    c.ArtnetManager.OutputServer.Port = 16471;
                    c.ArtnetManager.addNode(new ArtnetServer.ArtnetServerNode { ip = "127.0.0.7" });
                });
                try
                {
                    GridSimulation wall = ProjectTests.patchWall(console, 2);
                    for (int x = 0; x < 2; x++) wall.addEmitter(x, 0).Formula.Value = 100;
                    byte[] packet = DmxTests.receive(node);
                    // The DMX data starts at byte 18, after the ArtDmx header. Packets are read
                    // until any of the first six channels is lit, for at most 100 more packets,
                    // before the two triples are checked.
                    for (int i = 0; i < 100 && packet.Skip(18).Take(6).All(b => b == 0); i++) packet = DmxTests.receive(node);
                    Assert.Contains(packet.Skip(18).Take(3), b => b > 0);
                    Assert.Contains(packet.Skip(21).Take(3), b => b > 0);
                }
                finally { console.stop(); }
            }
        }

        [Fact]
        public void AGridMediaSlotReadsItsGridAndIsCleared()
        {
            using (new TemporaryDataDirectory())
            {
                LE.Model.Console console = RealConsole.init().Console;
                GridSimulation grid = console.GridManager.newGrid("Grid", 3, 2, console.GridManager.RootGroup);
                MediaSlot slot = console.MediaManager.getSlot(0);
                // The slot takes a path built from the grid's id, and the source it makes must
                // resolve to that same grid and its 3 by 2 size.
                slot.setSourceFromPath(GridMediaSource.PathForGrid(grid.Id), "grid");
                var source = (GridMediaSource)slot.Source;
                Assert.Same(grid, source.Grid);
                Assert.Equal(new System.Drawing.Size(3, 2), source.Dimensions);
                slot.Source = null;
            }
        }
    }
}
