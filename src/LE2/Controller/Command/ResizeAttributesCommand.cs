/*
 * Spreads or packs selected receptors on a grid by integer factors, keeping the selection's lowest
 * X and lowest Y as the anchor. If the scaled box would cross the far edge, the anchor shifts back
 * so the box fits inside the grid. execute computes the bounding box and the new positions, then
 * moves every receptor in one moveReceptors call. Initial and new positions are kept in item order
 * for undo and redo.
 */
using LE.Model;
using LE2.Model.Grid;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LE2.Controller.Command
{
    public class ResizeAttributesCommand : Command
    {
        private int m_scaleX;
        private int m_scaleY;
        private GridSimulation m_grid;
        private List<Receptor> m_items;
        private List<IntPoint> m_initialPositions = new List<IntPoint>();
        private List<IntPoint> m_newPositions = new List<IntPoint>();
    
        public ResizeAttributesCommand(GridSimulation grid, List<Receptor> items, int scaleX, int scaleY) {
            m_scaleX = scaleX;
            m_scaleY = scaleY;
            m_grid = grid;                           
            m_items = items;
        }

        public bool execute() {
            if (m_items.Count == 0)
                return false;

            // topLeft tracks the smallest X and largest Y, and bottomRight the largest X and
            // smallest Y. Each starts at the opposite extreme, so the first item sets both.
            IntPoint topLeft = new IntPoint(int.MaxValue, int.MinValue);
            IntPoint bottomRight = new IntPoint(int.MinValue, int.MaxValue);
            foreach (var item in m_items) {
                // Get xmin, ymin and lengths
                if (item.Position.X < topLeft.X) topLeft.X = item.Position.X;
                if (item.Position.X > bottomRight.X) bottomRight.X = item.Position.X;
                if (item.Position.Y > topLeft.Y) topLeft.Y = item.Position.Y;
                if (item.Position.Y < bottomRight.Y) bottomRight.Y = item.Position.Y;             

                m_initialPositions.Add(item.Position);
            }

            // Lengths count cells inclusively: X from 3 to 5 gives 3.
            int lengthX = bottomRight.X - topLeft.X + 1;
            int lengthY = topLeft.Y - bottomRight.Y + 1;

            // The gaps are scaled, not the cells: length 3 with factor 2 becomes (3-1)*2+1 = 5, so
            // X values 3, 4, 5 map to 3, 5, 7.
            int scaledLengthX = (lengthX - 1) * m_scaleX + 1;
            int scaledLengthY = (lengthY - 1) * m_scaleY + 1;
            
            // For the bounds checks, the box is never taken as shorter than its original length.
            if(scaledLengthX < lengthX)
            {
                scaledLengthX = lengthX;
            }

            if(scaledLengthY < lengthY)
            {
                scaledLengthY = lengthY;
            }

            // The anchor is the smallest X and the smallest Y.
            int topX = topLeft.X;
            int topY = bottomRight.Y;

            // Shifts left just enough to fit: width 10, topX 6 and scaled length 7 give topX 3.
            if(topX + scaledLengthX > m_grid.Width) {
                topX -= topX + scaledLengthX - m_grid.Width;
            }

            // A negative value means the box is wider than the grid, so nothing is moved and false
            // is returned.
            if (topX < 0)
            {
                m_grid.Console.EventHandler.onInfo("Not enough horizontal space", "Please resize the grid to have a width of at least " + scaledLengthX + ".");
                return false;
            }

            if (topY + scaledLengthY > m_grid.Height)
            {
                topY -= topY + scaledLengthY - m_grid.Height;
            }

            if (topY < 0)
            {
                m_grid.Console.EventHandler.onInfo("Not enough vertical space", "Please resize the grid to have a height of at least " + scaledLengthY + ".");
                return false;
            }
             
            m_newPositions = new List<IntPoint>(m_items.Count);

            foreach (var item in m_items)
            {
                // The offset from the anchor is multiplied, then placed at the possibly shifted
                // anchor: X 5 with minimum X 3, factor 2 and topX 3 gives 7.
                int scaledX = (item.Position.X - topLeft.X) * m_scaleX + topX;
                int scaledY = (item.Position.Y - bottomRight.Y) * m_scaleY + topY;
                m_newPositions.Add(new IntPoint(scaledX, scaledY));
            }

            try
            {
                // A ValidationException from the grid, such as one caused by an occupied position,
                // cancels the resize with a message.
                m_grid.moveReceptors(m_items, m_newPositions);
            }
            catch (ValidationException)
            {
                m_grid.Console.EventHandler.onInfo("There's something in the way!", "Cannot resize the selection until other attributes are moved.");
                return false;
            }

            return true;
        }

        public void undo() {           
            m_grid.moveReceptors(m_items, m_initialPositions);           
        }

        public void redo() {         
            m_grid.moveReceptors(m_items, m_newPositions);           
        }

        public string Name { get { return "Resize Selection"; } }
    }
}
