/*
 * Resizes a grid together with every grid linked to it, as an undoable command. When given a
 * linked grid, execute switches to its master. It lists the master first and the linked grids
 * after, and collects receptors on any master grid whose attribute belongs to an activable item of
 * these grids. The resize runs on a worker thread while a modal progress window is shown; each
 * grid yields a replacement grid from the manager, and the collected receptors are relinked
 * afterwards. undo and redo swap originals and replacements by matching index and relink again.
 */
using System;
using System.Collections.Generic;
using LE.View;
using LE2.Model.Grid;
using LE.Model;
using System.Threading;
using LE.Model.Fixtures;
using LE2.View;
using Attribute = LE.Model.Fixtures.Attribute;

namespace LE2.Controller.Command
{
    class ResizeGridCommand : Command
    {
        private GridManager m_manager;
        private IMainView m_view;
        private List<GridSimulation> m_newGrids = new List<GridSimulation>();
        private int m_newWidth, m_newHeight;
        private GridSimulation m_grid;
        private List<GridSimulation> m_gridAndLinkedGrids = new List<GridSimulation>();
        private List<Receptor> m_receptorsUsingGridActivableAttributes = new List<Receptor>();
        public ResizeGridCommand(GridManager manager, IMainView view, GridSimulation grid, int newWidth, int newHeight)
        {
            m_manager = manager;
            m_view = view;
            m_grid = grid;
            m_newWidth = newWidth;
            m_newHeight = newHeight;
        }

        public bool execute()
        {
            // The size check uses the grid as it was passed in, before any switch to its master.
            if (m_newWidth == m_grid.Width && m_newHeight == m_grid.Height)
                return false;

            if (m_grid.Master != null)
                m_grid = m_grid.Master;

            m_receptorsUsingGridActivableAttributes = new List<Receptor>();

            m_gridAndLinkedGrids = m_manager.enumerateLinkedGrid(m_grid);
            // The master goes first, so m_newGrids[0] is the master's replacement, which execute
            // and redo make visible.
            m_gridAndLinkedGrids.Insert(0, m_grid);

            foreach (var grid in m_gridAndLinkedGrids)
            {
                enumerateReceptorsLinkedToActivableAttributes(grid);
            }

            WorkProgress progress = new WorkProgress();
            WorkProgressForm window = new WorkProgressForm(progress);
            progress.Title = "Resizing grid...";
            Thread t1 = new Thread(() => resizeThread(progress));
            t1.Start();
            // ShowDialog blocks this thread, so m_newGrids is read only after this call returns.
            window.ShowDialog();


            if (m_newGrids.Count > 0)
                m_view.VisibleSimulation = m_newGrids[0];

            return m_newGrids.Count > 0;
        }

        private void enumerateReceptorsLinkedToActivableAttributes(GridSimulation grid)
        {
            // For each attribute, the receptors of every master grid are scanned, not only those
            // of the grids being resized.
            List<Attribute> foundAttributes = new List<Attribute>(m_manager.getAttributesForActivableItem(grid));
            foreach (var attribute in foundAttributes)
            {
                foreach (var theGrid in m_manager.MasterGrids)
                {
                    foreach (var receptor in theGrid.Receptors)
                    {
                        if (receptor.Attribute == attribute)
                            m_receptorsUsingGridActivableAttributes.Add(receptor);
                    }
                }
            }
        }

        private void resizeThread(WorkProgress progress)
        {
            int index = 0;
            try
            {
                foreach (GridSimulation grid in m_gridAndLinkedGrids)
                {
                    WorkProgress subProgress = new WorkProgress();
                    subProgress.Parent = progress;
                    // Each grid gets an equal share of the progress bar: with four grids, the
                    // third starts at 50 and covers a quarter.
                    subProgress.setParentTransform((int)(((double)index / m_gridAndLinkedGrids.Count) * 100), 1 / (double)m_gridAndLinkedGrids.Count);
               
                    // The last argument is true for every grid except the master.
                    m_newGrids.Add(m_manager.resizeGrid(grid, m_newWidth, m_newHeight, (grid != m_grid), subProgress)); //Update those grids instances
                    index++;
                }

                relinkReceptors();
            }
            catch (GridSimulation.GridFullException)
            {
                m_view.EventHandler.onInfo("Grid Is Full", "Please remove a few sources/attributes before resizing.");
                // Clearing the list makes execute return false and skip switching the visible
                // grid.
                m_newGrids = new List<GridSimulation>();

            }
            catch (Exception e)
            {
                m_view.EventHandler.onError("Error resizing grid", e);
            }

            // Reached after success and after either handled failure.
            progress.end();
        }

        private void relinkReceptors()
        {
            foreach (var receptor in m_receptorsUsingGridActivableAttributes)
            {
                // The Registrar of the view's console model is used, so receptors are relinked
                // against the current set of grids.
                receptor.relinkToAttribute(m_view.ConsoleViewModel.Model.Registrar);
            }
        }

        public void undo()
        {
            int index = 0;
            foreach (GridSimulation newGrid in m_newGrids)
            {
                // Pairs each new grid with the original at the same index, which puts the original
                // grid back.
                m_manager.deleteAndAddGrid(newGrid, m_gridAndLinkedGrids[index++]);
            }

            m_view.VisibleSimulation = m_grid;
            relinkReceptors();
        }

        public void redo()
        {

            int index = 0;
            foreach (GridSimulation grid in m_gridAndLinkedGrids)
            {
                // This reverses undo, putting back each replacement in place of its original.
                m_manager.deleteAndAddGrid(grid, m_newGrids[index++]);
            }

            m_view.VisibleSimulation = m_newGrids[0];
            relinkReceptors();
        }

        public string Name
        {
            get
            {
                return "Resize grid";
            }
        }
    }
}
