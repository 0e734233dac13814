/*
 * Checks that a project built on the real Console through the program's own commands survives a
 * save and reopen, and that replacing the patch with fixtures read back from the saved file keeps
 * the grid's receptors on live fixtures, both after the swap and after undo. Each test runs inside
 * a TemporaryDataDirectory so the default templates are found. Each test also resets the static
 * CommandKeeper before building the Console with RealConsole.init. save writes the model through
 * the manager's private saveModel, and loadProjectXml reads the file back into XML, which either
 * loadModel or the registrar consumes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using LE.Model;
using LE.Model.Fixtures;
using LE.View;
using LE2.Controller.Command;
using LE2.Model.Grid;
using Xunit;

namespace Jalromex.Tests
{
    /// <summary>Projects on the real Console: save and open again, import of a patch that replaces the old one.</summary>
    public class ProjectTests
    {
        /// <summary>A matrix "Wall" of width x 1 RGB fixtures, made as the patch panel makes it: a grid with a receptor on each.</summary>
        internal static GridSimulation patchWall(LE.Model.Console console, int width)
        {
            // A width by 1 matrix on address 0; with width 2 the first test expects 2 receptors,
            // one per cell.
            var configuration = new NewFixturesMatrixConfiguration { name = "Wall", modeId = "rgb", dmxUniverseId = 16, dmxAddress = 0, width = width, height = 1 };
            // Going through CommandKeeper records the command like a user action;
            // RealConsole.MainView answers every call with a default value.
            CommandKeeper.execute(new NewFixturesMatrixCommand(RealConsole.MainView, console.Registrar, console.Registrar.FixtureLibrary.getFixtureTemplate("GENERIC-RGB"), configuration));
            // Single throws when no grid or more than one is named "Wall", so a second patchWall
            // on the same console would fail here.
            return console.GridManager.MasterGrids.Single(g => g.Name == "Wall");
        }

        /// <summary>The project file as File > Save writes it (saveAs's model part).</summary>
        internal static string save(ConsoleViewManager manager, string directory)
        {
            manager.Console.MediaManager.BaseDir = directory;
            var doc = new XmlDocument();
            // The root is "console"; the import test later finds the registrar at
            // //console/model/registrar in this same file.
            XmlNode node = doc.AppendChild(doc.CreateElement("console"));
            // RealConsole.call invokes the private method by reflection, so an exception thrown
            // inside it arrives wrapped in TargetInvocationException.
            RealConsole.call(manager, "saveModel", node);
            string path = Path.Combine(directory, "project.ljp");
            doc.Save(path);
            return path;
        }

        /// <summary>
        /// True when every receptor's attribute belongs to a fixture now in the registrar; a grid
        /// with no receptors also gives true, because All is true on an empty sequence.
        /// </summary>
        private static bool linkedToThePatch(GridSimulation grid, FixtureRegistrar registrar)
        {
            return grid.Receptors.All(r => registrar.Fixtures.Contains(r.Attribute.Fixture));
        }

        [Fact]
        public void AProjectWithFixturesOfEachDefaultTemplateAndAGridOpensAgain()
        {
            // The using block restores ProgramData and deletes the folder even when an assertion
            // fails.
            using (var data = new TemporaryDataDirectory())
            {
                // Cleared first so commands left by another test can't be undone or counted here.
                CommandKeeper.reset();
                ConsoleViewManager manager = RealConsole.init();
                LE.Model.Console console = manager.Console;
                patchWall(console, 2);
                // One fixture each of three more templates with its mode, all on universe 17.
                foreach (string[] mode in new[] { new[] { "GENERIC-DIMMER", "8bit" }, new[] { "GENERIC-RGBW", "rgbw" }, new[] { "GENERIC-MOVINGHEAD", "std" } })
                {
                    var template = console.Registrar.FixtureLibrary.getFixtureTemplate(mode[0]);
                    CommandKeeper.execute(new NewFixtureCommand(console.Registrar, template, new NewFixtureConfiguration { modeId = mode[1], dmxUniverseId = 17 }, 1));
                }
                // Id and template id in registrar order, so the comparison below checks order as
                // well as identity and template.
                List<string> saved = console.Registrar.Fixtures.Select(f => f.Id + ":" + f.FixtureTemplateDescriptor.Id).ToList();
                string path = save(manager, data.Root);

                console.newProject();
                // Checked empty before loading, so the later match can only come from the file.
                Assert.Equal(0, console.Registrar.NbFixtures);
                XmlNode root;
                manager.loadProjectXml(path, out root);
                RealConsole.call(manager, "loadModel", root, new WorkProgress());

                // Assert.Equal compares the two sequences element by element.
                Assert.Equal(saved, console.Registrar.Fixtures.Select(f => f.Id + ":" + f.FixtureTemplateDescriptor.Id));
                GridSimulation wall = console.GridManager.MasterGrids.Single(g => g.Name == "Wall");
                Assert.Equal(2, wall.Receptors.Count);
                // The reloaded receptors must point at the reloaded fixture objects.
                Assert.True(linkedToThePatch(wall, console.Registrar));
            }
        }

        [Fact]
        public void ImportPatchReplaceLinksTheReceptorsToTheNewFixturesAndUndoToTheOldOnes()
        {
            using (var data = new TemporaryDataDirectory())
            {
                CommandKeeper.reset();
                ConsoleViewManager manager = RealConsole.init();
                FixtureRegistrar registrar = manager.Console.Registrar;
                GridSimulation wall = patchWall(manager.Console, 3);
                // A snapshot of the three original fixture objects, for the checks after the swap
                // and after undo.
                List<Fixture> old = registrar.Fixtures.ToList();
                XmlNode root;
                // The file is read only for its XML; the model is not reloaded, so the registrar
                // still holds the old fixtures.
                manager.loadProjectXml(save(manager, data.Root), out root);

                // ConsoleViewManager.importPatch(path, replace: true, ...), less its progress window
                var swap = new SwapFixturesCommand(registrar, registrar.Fixtures);
                swap.deleteOldFixtures();
                // The registrar loads the saved patch after the old fixtures are deleted;
                // findNewId is the strategy it is given for id conflicts.
                swap.setNewFixtures(registrar.load(root.SelectSingleNode("//console/model/registrar"), new WorkProgress(), FixtureRegistrar.ELoadConflictStrategy.findNewId));
                CommandKeeper.execute(swap);

                Assert.Equal(3, registrar.NbFixtures);
                // The new fixtures are different objects from the old ones, even though they come
                // from the same patch.
                Assert.Empty(registrar.Fixtures.Intersect(old));
                Assert.True(linkedToThePatch(wall, registrar));
                CommandKeeper.undo();
                // Undo must bring back the same old objects in their former order.
                Assert.Equal(old, registrar.Fixtures);
                Assert.True(linkedToThePatch(wall, registrar));
            }
        }
    }
}
