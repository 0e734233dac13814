/*
 * Wraps fixtures that were already registered into an undoable step. execute changes nothing and
 * only reports whether there are any, undo deletes them, and redo registers the same objects
 * again, each time posting a short info message.
 */
using System;
using System.Collections.Generic;
using LE.Model.Fixtures;
using LE.View;
using LE.Controller.SwitchController;
using LE.Controller.Commands;

namespace LE2.Controller.Command
{
    public class ImportAddFixturesCommand : Command
    {
        private FixtureRegistrar m_registrar;       
        private List<Fixture> m_fixtures;

        public ImportAddFixturesCommand(FixtureRegistrar registrar, List<Fixture> fixtures)
        {
            m_registrar = registrar;
            // A copy of the caller's list, fixed at construction.
            m_fixtures = new List<Fixture>(fixtures);
        }

        public bool execute()
        {
            // An empty list gives false, and in that case undo and redo do nothing either.
            return m_fixtures.Count > 0;
        }

        public void undo()
        {

            if (m_fixtures.Count == 0)
                return;

            m_registrar.deleteFixtures(m_fixtures);
            notify("Deleted");
        }

        public void redo()
        {
            if (m_fixtures.Count == 0)
                return;

            m_registrar.newFixtures(m_fixtures);
            notify("Added");
        }

        private void notify(string verb)
        {
            if (m_fixtures.Count > 0)
            {
                // The detail line names only the first fixture's manufacturer and name, and it
                // stands for the whole list.
                string fixtureTemplateName = m_fixtures[0].Manufacturer + " " + m_fixtures[0].Name;
                m_registrar.Console.EventHandler.onInfo(string.Format("{0} {1} {2}", m_fixtures.Count, ViewConstants.pluralize("Fixture", m_fixtures.Count), verb), fixtureTemplateName);
            }
        }

        public string Name
        {
            get
            {
                return "Import fixtures";
            }
        }
    }
}
