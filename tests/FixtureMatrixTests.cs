using System;
using System.Collections.Generic;
using System.Linq;
using LE.Model.Fixtures;
using LE2.Controller.Command;
using Xunit;

namespace Jalromex.Tests
{
    public class FixtureMatrixTests
    {
        /// <summary>
        /// The matrix's fixtures are patched at consecutive addresses and the universe breaks every N fixtures (the panel
        /// asks for a 512-channel gap, which rolls over to the next universe of the group). The grid that the command then
        /// makes (and so the matrix order of the receptors: orientation, start corner, snake) needs a GridSimulation, which
        /// can't be built here: the test console has no grid manager, so the command fails there and must leave no fixture.
        /// </summary>
        [Fact]
        public void AMatrixIsPatchedAtConsecutiveAddressesWithAUniverseBreakAndLeavesNothingWhenItsGridFails()
        {
            using (new TemporaryDataDirectory())
            {
                CommandKeeper.reset();
                var console = new TestConsole();
                var registrar = console.Registrar;
                var placed = new List<string>();
                // The failed command leaves no fixture, so each fixture's universe:address is
                // recorded as it is added, in patch order.
                registrar.OnFixturesAdded += fixtures => placed.AddRange(fixtures.Select(f => f.DMXUniverse.Id + ":" + f.DMXAddress));

                var configuration = new NewFixturesMatrixConfiguration
                {
                    name = "Wall", modeId = "rgb", dmxUniverseId = 0, dmxAddress = 10, width = 3, height = 2,
                    gapNbFixtures = 4, gapToInsertAfterNbFixtures = 512
                };
                var command = new NewFixturesMatrixCommand(null, registrar, registrar.FixtureLibrary.getFixtureTemplate("GENERIC-RGB"), configuration);

                // The test console has no grid manager, so the command throws only after its
                // fixtures have been added.
                Assert.Throws<NotSupportedException>(() => CommandKeeper.execute(command));
                // An RGB fixture takes 3 channels: 10, 13, 16, 19 in universe 0. After 4 fixtures
                // the break starts universe 1 at 0, then 3.
                Assert.Equal(new[] { "0:10", "0:13", "0:16", "0:19", "1:0", "1:3" }, placed);
                // Every fixture added before the failure must be removed again.
                Assert.Equal(0, registrar.NbFixtures);
            }
        }
    }
}
