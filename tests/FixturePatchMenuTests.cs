using System.Collections.Generic;
using System.Linq;
using LE.Model.Fixtures;
using LE2.Controller.Command;
using LE2.Model.Grid;
using Xunit;

namespace Jalromex.Tests
{
    public class FixturePatchMenuTests
    {
        /// <summary>
        /// The patch menu's "Change mode...": the dimmers of a matrix (16 bit, at 0, 2, 4, 6, a grid with a receptor on
        /// each) go to 8 bit with their ids and addresses, and the grid's receptors follow them to the new mode's
        /// attributes; undo gives the 16-bit fixtures back, the receptors linked to them again.
        /// </summary>
        [Fact]
        public void AModeChangeKeepsTheFixturesIdsAddressesAndReceptorsAndUndoGivesTheOldModeBack()
        {
            using (new TemporaryDataDirectory())
            {
                CommandKeeper.reset();
                LE.Model.Console console = RealConsole.start();
                // The real console is stopped even when an assertion fails.
                try
                {
                    FixtureRegistrar registrar = console.Registrar;
                    var configuration = new NewFixturesMatrixConfiguration { name = "Dimmers", modeId = "16bit", dmxUniverseId = 0, dmxAddress = 0, width = 2, height = 2 };
                    CommandKeeper.execute(new NewFixturesMatrixCommand(RealConsole.MainView, registrar, registrar.FixtureLibrary.getFixtureTemplate("GENERIC-DIMMER"), configuration));
                    // This same grid object is checked after the change and after undo, so its
                    // receptors must be relinked, not the grid replaced.
                    GridSimulation grid = console.GridManager.MasterGrids.Single(g => g.Name == "Dimmers");
                    // Ids and addresses before the change. Both the mode change and its undo must
                    // give this exact string back.
                    string patch = string.Join(" ", registrar.Fixtures.OrderBy(f => f.Id).Select(f => f.Id + "@" + f.DMXAddress));

                    CommandKeeper.execute(new ChangeFixturesModeCommand(registrar, registrar.Fixtures.ToList(), "8bit"));
                    assertPatchAndReceptors(registrar, grid, patch, "8bit");

                    CommandKeeper.undo();
                    assertPatchAndReceptors(registrar, grid, patch, "16bit");
                }
                finally { console.stop(); }
            }
        }

        /// <summary>The patch menu's "Change universe": a dimmer moved to another universe, at 100 in it, is sent there.</summary>
        [Fact]
        public void AFixtureMovedToAnotherUniverseIsSentAtItsNewAddress()
        {
            using (new TemporaryDataDirectory())
            {
                CommandKeeper.reset();
                var console = new TestConsole();
                Fixture dimmer = FixtureTests.patch(console, "GENERIC-DIMMER", "8bit", 0, 0, 1).Single();

                CommandKeeper.execute(new SetFixtureDMXUniverseCommand(new List<Fixture> { dimmer }, console.DMXUniverses[1], 100));
                dimmer.getAttributeById("dimmer").addValue(50, 1, 1);
                console.frame();
                // 50 % of 255 is 127.5, sent as 128 at byte 100 of the second universe's frame.
                Assert.Equal(128, console.Writers[1].LastFrame[100]);
            }
        }

        private static void assertPatchAndReceptors(FixtureRegistrar registrar, GridSimulation grid, string patch, string modeId)
        {
            Assert.Equal(patch, string.Join(" ", registrar.Fixtures.OrderBy(f => f.Id).Select(f => f.Id + "@" + f.DMXAddress)));
            Assert.All(registrar.Fixtures, f => Assert.Equal(modeId, f.Mode.Id));
            Assert.Equal(4, grid.Receptors.Count);
            // Assert.Same: each receptor must hold the attribute of the fixture now registered
            // under that id, not an attribute of a replaced one.
            Assert.All(grid.Receptors, r => Assert.Same(registrar.getFixtureById(r.Attribute.Fixture.Id).getAttributeById("dimmer"), r.Attribute));
        }
    }
}
