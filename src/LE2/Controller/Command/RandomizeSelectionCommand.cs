/*
 * Shuffles the positions of a selection of receptors among themselves on the grid, as an undoable
 * command. execute records each receptor's current position, draws a random permutation of those
 * same positions and passes both lists to the grid's moveReceptors. undo and redo replay the
 * stored before and after lists, so they rely on an earlier execute.
 */
using LE2.Model.Grid;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LE2.Controller.Command
{
    public class RandomizeSelectionCommand : Command
    {

        private GridSimulation m_grid;
        private List<Receptor> m_items;
        private List<LE.Model.IntPoint> m_initialPositions = new List<LE.Model.IntPoint>();
        private List<LE.Model.IntPoint> m_newPositions = new List<LE.Model.IntPoint>();

        public RandomizeSelectionCommand(GridSimulation grid, List<Receptor> items)
        {
            m_grid = grid;
            m_items = items;
        }

        public bool execute()
        {
            if (m_items.Count == 0 )
            {
                return false;
            }

            // Copies are taken so the pool can be drained with RemoveAt without touching the
            // receptors' own positions.
            List<LE.Model.IntPoint> availablePositions = new List<LE.Model.IntPoint>(m_items.Select(item => { return new LE.Model.IntPoint(item.Position.X, item.Position.Y); }));
            m_initialPositions = new List<LE.Model.IntPoint>(availablePositions);
            m_newPositions = new List<LE.Model.IntPoint>();

            Random rnd = new Random();
            foreach (var item in m_items)
            {
                // Drawing without replacement means each pooled position goes to exactly one item;
                // with three items the pool shrinks 3, 2, 1.
                int index = rnd.Next(availablePositions.Count);
                m_newPositions.Add(availablePositions[index]);
                availablePositions.RemoveAt(index);
            }

            try
            {
                m_grid.moveReceptors(m_items, m_newPositions);
            }
            catch (LE.Model.ValidationException)
            {
                // A move the grid rejects is reported to the user, and the command returns false.
                m_grid.Console.EventHandler.onInfo("There's something in the way!", "Cannot flip the selection.");
                return false;
            }

            return true;
        }

        public void undo()
        {
            m_grid.moveReceptors(m_items, m_initialPositions);
        }

        public void redo()
        {

            m_grid.moveReceptors(m_items, m_newPositions);
        }

        public string Name
        {
            get
            {
                return "Randomize Selection";
            }
        }
    }
}
