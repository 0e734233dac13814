using System;
using System.Collections.Generic;
using LE.Model;
using LE.Model.Fixtures;
using LE.View;
using LE.Controller.SwitchController;
using LE.Controller.Commands;
using System.Xml;
using System.Xml.Serialization;
using LE.Controller.Commands.SelectionCommands;
using LE2.Model.Grid;
using System.Collections;

namespace LE2.Controller.Command
{
    /// <summary>
    /// Replaces fixtures while keeping the receptors that used them. The caller runs
    /// deleteOldFixtures, patches the new fixtures, then calls setNewFixtures. Execute itself does
    /// nothing more.
    /// </summary>
    public class SwapFixturesCommand : Command
    {
        private DeleteFixturesCommand m_deleteFixturesCommand;
        private List<GridSimulation> m_masterSimulations;
        private FixtureRegistrar m_registrar;
        private List<Fixture> m_oldFixtures;
        private List<Fixture> m_newFixtures;
        private List<XmlDocument> m_savedReceptorsXmlDocs = new List<XmlDocument>();

        public SwapFixturesCommand(FixtureRegistrar registrar, IEnumerable<Fixture> oldFixtures) 
        {
            m_registrar = registrar;
            m_masterSimulations = registrar.Console.GridManager.MasterGrids;
            m_oldFixtures = new List<Fixture>(oldFixtures);
        }

        /**
         * Store the receptors  of the removed fixtures and delete the fixtures.
         * Return the delete command because the caller needs to set up the same receptors to the new fixtures.
         */
        public Command deleteOldFixtures()
        {
            // No notice for the deletion, since it is only one step of the swap.
            var deleteCommand = new DeleteFixturesCommand(m_registrar, m_oldFixtures)
            {
                Notify = false
            };

            deleteCommand.execute();
            m_deleteFixturesCommand = deleteCommand;

            return deleteCommand;
        }

        /**
         * Must be called after deleteOldFixtures.
         */
        public void setNewFixtures(IEnumerable<Fixture> fixtures)
        {
            m_newFixtures = new List<Fixture>(fixtures);
            restoreReceptors();
        }


        public bool execute()
        {
            return true;
        }

        public void undo()
        {
            restore(m_newFixtures, m_oldFixtures);
        }

        public void redo()
        {
            restore(m_oldFixtures, m_newFixtures);
        }

        private void restore(List<Fixture> fixturesToRemove, List<Fixture> fixturesToAdd)
        {
            // First get rid of the new fixtures   
            var deleteCommand = new DeleteFixturesCommand(m_registrar, fixturesToRemove);
            // A fresh delete command each time. The receptors put back always come from the
            // records of the first deletion.
            deleteCommand.execute();

            // Set the old fixtures
            m_registrar.newFixtures(fixturesToAdd);

            restoreReceptors();
        }

        private void restoreReceptors()
        {
            // Undoing the first deletion's receptor removals brings the receptors back. They are
            // then relinked to whichever fixtures are patched now.
            m_deleteFixturesCommand.DeleteReceptorsCommands.ForEach(c => c.undo());
            // the receptors find the fixture of their id among the ones now patched
            foreach (GridSimulation grid in m_masterSimulations)
                foreach (var receptor in grid.Receptors) receptor.relinkToAttribute(m_registrar);
        }

        public string Name
        {
            get { return "Swap fixtures."; }
        }
    }
}
