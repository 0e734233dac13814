using System;
using System.Collections.Generic;
using LE.Model;
using LE.Model.Fixtures;
using LE.View;
using LE2.Model.Grid;

namespace LE2.Controller.Command
{
    /// <summary>
    /// Patches width x height fixtures of a template at consecutive addresses (the universe breaks every gapNbFixtures
    /// fixtures), then makes a grid named after the matrix where each fixture's dimmer or intensity (else first) attribute has a receptor in its
    /// cell: the fixtures fill the rows (horizontal) or the columns (vertical) from the start corner, every other line
    /// backwards when snake. All or none; undo removes the grid and the fixtures.
    /// </summary>
    public class NewFixturesMatrixCommand : Command
    {
        private readonly IMainView m_mainView;
        private readonly FixtureRegistrar m_registrar;
        private readonly FixtureTemplateDescriptor m_template;
        private readonly NewFixturesMatrixConfiguration m_configuration;
        private List<Fixture> m_fixtures;
        private GridSimulation m_grid;

        public NewFixturesMatrixCommand(IMainView mainView, FixtureRegistrar registrar, FixtureTemplateDescriptor template, NewFixturesMatrixConfiguration configuration)
        {
            m_mainView = mainView;
            m_registrar = registrar;
            m_template = template;
            m_configuration = configuration;
        }

        public bool execute()
        {
            // The new fixtures go after all those already patched (position is the current fixture
            // count).
            NewFixtureConfiguration fixtureConfiguration = new NewFixtureConfiguration
            {
                modeId = m_configuration.modeId,
                dmxUniverseId = m_configuration.dmxUniverseId,
                dmxAddress = m_configuration.dmxAddress,
                gapNbFixtures = m_configuration.gapNbFixtures,
                gapToInsertAfterNbFixtures = m_configuration.gapToInsertAfterNbFixtures,
                position = m_registrar.NbFixtures
            };
            // Asks for width x height fixtures. If none come back, there is no grid to make and
            // nothing to undo.
            m_fixtures = m_registrar.newFixtures(m_template, fixtureConfiguration, m_configuration.width * m_configuration.height, new WorkProgress());
            if (m_fixtures.Count == 0) return false;

            // Declared outside the try so the catch can delete the grid through it.
            GridManager manager = null;
            try
            {
                manager = m_registrar.Console.GridManager;
                m_grid = manager.newGrid(m_configuration.name, m_configuration.width, m_configuration.height, manager.RootGroup);
                for (int i = 0; i < m_fixtures.Count; i++)
                {
                    int x, y;
                    cell(i, out x, out y);
                    // the dimmer, else the intensity, lights the fixture; else its first attribute
                    var attribute = m_fixtures[i].Attributes.Find(a => a.Type == LE.Model.Fixtures.Attribute.EAttributeType.dimmer)
                        ?? m_fixtures[i].Attributes.Find(a => a.Type == LE.Model.Fixtures.Attribute.EAttributeType.intensity);
                    // A fixture with no attributes gets no receptor, and its cell stays empty.
                    if (m_fixtures[i].Attributes.Count > 0) m_grid.addReceptor(x, y, attribute ?? m_fixtures[i].Attributes[0]);
                }
            }
            catch (Exception)
            {
                // Rollback. m_grid is still null if newGrid itself threw, and then only the
                // fixtures are removed.
                if (m_grid != null) manager.deleteGrid(m_grid);
                m_registrar.deleteFixtures(m_fixtures);
                throw;
            }
            m_mainView.VisibleSimulation = m_grid;
            return true;
        }

        /// <summary>Cell of the index-th fixture in the matrix order.</summary>
        private void cell(int index, out int x, out int y)
        {
            int width = m_configuration.width, height = m_configuration.height;
            bool horizontal = m_configuration.orientation == NewFixturesMatrixConfiguration.Orientation.horizontal;
            int lineLength = horizontal ? width : height;
            int line = index / lineLength, along = index % lineLength;
            if (m_configuration.snake && line % 2 == 1) along = lineLength - 1 - along;
            x = horizontal ? along : line;
            y = horizontal ? line : along;

            NewFixturesMatrixConfiguration.StartCorner corner = m_configuration.startCorner;
            // The corner mirrors the cell after orientation and snake are applied. For top_right,
            // (2, 1) in width 4 becomes (1, 1).
            if (corner == NewFixturesMatrixConfiguration.StartCorner.top_right || corner == NewFixturesMatrixConfiguration.StartCorner.bottom_right)
                x = width - 1 - x;
            if (corner == NewFixturesMatrixConfiguration.StartCorner.bottom_left || corner == NewFixturesMatrixConfiguration.StartCorner.bottom_right)
                y = height - 1 - y;
        }

        public void undo()
        {
            // The grid goes before the fixtures whose attributes its receptors use; redo adds them
            // in the opposite order.
            m_registrar.Console.GridManager.deleteGrid(m_grid);
            m_registrar.deleteFixtures(m_fixtures);
        }

        public void redo()
        {
            // Puts back the same fixture and grid objects made by execute, not new ones.
            m_registrar.newFixtures(m_fixtures);
            m_registrar.Console.GridManager.newGrid(m_grid);
            m_mainView.VisibleSimulation = m_grid;
        }

        public string Name
        {
            get { return "New fixtures matrix"; }
        }
    }
}
