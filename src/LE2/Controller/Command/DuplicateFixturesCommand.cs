/*
 * Copies a list of fixtures as an undoable command, shifting each copy's DMX address and universe
 * id by fixed offsets. execute starts the copying on a worker thread behind a modal progress
 * dialog, and the worker builds m_fixtures. If a copy fails, the worker deletes the copies made so
 * far and reports the error. undo deletes the copies, asking for confirmation above ten fixtures,
 * and redo registers the same fixture objects again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LE.Model;
using LE.Model.Fixtures;
using LE.View;
using LE.Controller.SwitchController;
using LE.Controller.Commands;
using LE2.View;
using System.Windows;

namespace LE2.Controller.Command
{
    class DuplicateFixturesCommand : Command
    {
        private FixtureRegistrar m_registrar;
       
        private int m_universeOffset;
        private int m_addressOffset;
        private List<Fixture> m_fixtures;
        private List<Fixture> m_fixturesToDuplicate;

        public DuplicateFixturesCommand(FixtureRegistrar registrar, List<Fixture> fixturesToDuplicate, int universeOffset, int addressOffset)
        {
            m_registrar = registrar;
            m_fixturesToDuplicate = fixturesToDuplicate;
            m_universeOffset = universeOffset;
            m_addressOffset = addressOffset;
        }

        public bool execute()
        {
            // Open progress dialog
            WorkProgress progress = new WorkProgress();
            WorkProgressForm form = new WorkProgressForm(progress);
            System.Threading.Thread thread = new System.Threading.Thread(() => { executeThread(progress); });
            thread.Start();
            form.ShowDialog();

            return Succeeded;
        }

        /// <summary>
        /// False before the worker has created the list and when nothing was copied.
        /// </summary>
        public bool Succeeded { get { return m_fixtures != null && m_fixtures.Count > 0; } }

        private void executeThread(WorkProgress progress)
        {
            try
            {
                progress.Title = "Duplicating fixtures";             
                // Created before the loop, so the catch handlers can read its count.
                m_fixtures = new List<Fixture>();                               

                foreach (var fixture in m_fixturesToDuplicate)
                {
                    if (progress.IsCancelled)
                        break;

                    // The copy keeps the source's id, group, mode and position, and only the
                    // address and universe id are shifted: address 10 with offset 16 becomes 26.
                    NewFixtureConfiguration configuration = new NewFixtureConfiguration()
                    {
                        dmxAddress = fixture.DMXAddress + m_addressOffset,
                        dmxUniverseId = fixture.DMXUniverse.Id + m_universeOffset,
                        id = fixture.Id,
                        group = fixture.Group,
                        modeId = fixture.Mode.Id,
                        position = fixture.Position
                    };

                    // Registers a single fixture from the same template and takes the one created.
                    var newFixture = m_registrar.newFixtures(fixture.FixtureTemplateDescriptor, configuration, 1, new WorkProgress()).First();
                    // Carries the source mode's pan and tilt settings over to the copy.
                    newFixture.Mode.copyPanTilt(fixture.Mode);
                    m_fixtures.Add(newFixture);

                    // This is not supposed to happen given the increment values we calculated
                    if (newFixture.DMXUniverse.Group != fixture.DMXUniverse.Group) 
                    {
                        throw new ValidationException("No more space in the DMX universe " + fixture.DMXUniverse.ToString(), "");
                    }

                    // Percent done: 3 of 12 copies gives 25.
                    progress.Percent = (int)((double)m_fixtures.Count / m_fixturesToDuplicate.Count * 100.0);
                }
                // Reported only when the loop finishes or is cancelled without an error.
                notify("Duplicated");
            }
            catch (ValidationException err)
            {
                // Rolls back the copies made so far. A ValidationException is shown as information
                // rather than as an error.
                if (m_fixtures.Count > 0)
                    m_registrar.deleteFixtures(m_fixtures);
                m_registrar.Console.EventHandler.onInfo(err.Title, err.Message);
            }
            catch (Exception err)
            {
                if (m_fixtures.Count > 0)
                    m_registrar.deleteFixtures(m_fixtures);
                m_registrar.Console.EventHandler.onError("Error duplicating fixtures", err);
            }

            // Reached on every path, including after an error.
            progress.end();
        }

        public void undo()
        {
            // Undoing more than ten fixtures needs confirmation, and declining throws
            // CancelledException.
            if (m_fixtures.Count > 10)
            {
                var dlg = new View.DoYouWantToWindow(string.Format("Do you want to undo the duplication of {0} fixtures?", m_fixtures.Count), "Undo", "Cancel");
                dlg.Owner = Application.Current.MainWindow;
                if (dlg.show() != System.Windows.Forms.DialogResult.Yes)
                    throw new CommandKeeper.CancelledException();
            }
            m_registrar.deleteFixtures(m_fixtures);
            notify("Deleted");
        }

        public void redo()
        {
            // Re-registers the fixture objects that execute created; it makes no new copies.
            m_registrar.newFixtures(m_fixtures);
            notify("Duplicated");
        }

        private void notify(string verb)
        {
            // The format puts the count, then the pluralized word Fixture, then the verb.
            m_registrar.Console.EventHandler.onInfo(string.Format("{0} {2} {1}", m_fixtures.Count, verb, ViewConstants.pluralize("Fixture", m_fixtures.Count)), "");
        }

        public string Name
        {
            get
            {
                return "Duplicate Fixtures";
            }
        }
    }
}
