/*
 * Turns selected receptors a quarter turn about the middle of their bounding box. In 45-degree
 * projection mode it instead maps each point relative to a corner of the box. execute first shifts
 * the centre so the turned box should fit in the grid. It then calls rotateReceptors up to 20
 * times, each time moving the centre by the offset reported for a point that fell outside.
 * Receptors are moved only when every point fits, and initial and new positions are kept in item
 * order for undo and redo.
 */
using LE.Model;
using LE2.Model.Grid;
using System;
using System.Collections.Generic;

namespace LE2.Controller.Command
{
    public class Rotate90SelectionCommand : Command
    {
        private bool m_projection45deg;
        private GridSimulation m_grid;
        private List<Receptor> m_items;
        private List<IntPoint> m_initialPositions = new List<IntPoint>();
        private List<IntPoint> m_newPositions = new List<IntPoint>();

        public Rotate90SelectionCommand(GridSimulation grid, List<Receptor> items, bool projection45deg = false) {
            m_grid = grid;         
            m_items = items;
            m_projection45deg = projection45deg;
        }

        public bool execute() {
            if (m_items.Count == 0)
                return false;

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

            // These are extents, not cell counts: X from 2 to 6 gives 4.
            int lengthX = bottomRight.X - topLeft.X;
            int lengthY = topLeft.Y - bottomRight.Y;
            double halfLengthX = lengthX / 2.0;
            double halfLengthY = lengthY / 2.0;
            // Integer division floors the centre: an extent of 5 from X 2 gives 2 + 2 = 4.
            double centerX = lengthX / 2 + topLeft.X;
            double centerY = lengthY / 2 + bottomRight.Y;

            // The center must be within the window (because we rotate around it)           
            if(centerX + halfLengthY >= m_grid.Width) {
                // Pulls the centre back inside the last column: width 10, centre 8 and half-span
                // 2.5 give 8 - (10.5 - 10 + 1) = 6.5.
                centerX -= centerX + halfLengthY - m_grid.Width + 1;
            }

            if (centerX - halfLengthY < 0) {
                // Pushes the centre right so the left edge lands on 0: centre 1 with half-span 2.5
                // becomes 2.5.
                centerX += halfLengthY - centerX;
            }

            if(centerY + halfLengthX >= m_grid.Height) {
                centerY -= centerY + halfLengthX - m_grid.Height + 1;
            }

            if (centerY - halfLengthX < 0)
            {
                centerY += halfLengthX - centerY;
            }

            int count = 0;
            double rotationOffsetX= 0;
            double rotationOffsetY = 0;
            do
            {
                // Each try reports, through the out values, how far the first point found outside
                // overshot, and the centre moves by that amount before the next try.
                m_newPositions = rotateReceptors(centerX, centerY, topLeft.X, topLeft.Y, out rotationOffsetX, out rotationOffsetY);
                centerX += rotationOffsetX;
                centerY += rotationOffsetY;
                count++;
            } while (m_newPositions.Count == 0 && count < 20); // Keep trying until we manage to align the pixel properly;

            if (m_newPositions.Count > 0) {
                try {
                    m_grid.moveReceptors(m_items, m_newPositions);
                }
                catch( ValidationException){
                    m_grid.Console.EventHandler.onInfo("There's something in the way!", "Cannot rotate the selection.");
                    return false;
                }
            }
            else {
                // The failure message names the axis of the last reported offset, with horizontal
                // checked first.
                if (rotationOffsetX != 0) {
                    m_grid.Console.EventHandler.onInfo("Not enough horizontal space", "Move the attributes or resize the grid.");
                }
                else if(rotationOffsetY != 0) {
                    m_grid.Console.EventHandler.onInfo("Not enough vertical space", "Move the attributes or resize the grid.");
                }
                return false;
            }
            
            return true;
        }

    /// <summary>
    /// Turns every item and returns the new positions. As soon as one point lands outside the grid,
    /// it returns an empty list and sets offsetX and offsetY to the shift that would bring that
    /// point back to the nearest edge. For example, X of -2 gives offsetX 2, and X of 11 on width
    /// 10 gives -2.
    /// </summary>
    private List<IntPoint> rotateReceptors(double cx, double cy, int topX, int topY, out double offsetX, out double offsetY)
    {
        var points = new List<IntPoint>();
        offsetX = 0.0;
        offsetY = 0.0;

        foreach (var item in m_items)
        {
            var p = m_projection45deg ? rotate45(item.Position, topX, topY) : rotate(item.Position, cx, cy);

            // Check if we are in bounds
            if (p.X < 0)
            {
                offsetX = -p.X;
            }
            if (p.X >= m_grid.Width)
            {
                offsetX = m_grid.Width - p.X - 1;
            }
            if (p.Y < 0)
            {
                offsetY = -p.Y;
            }
            if (p.Y >= m_grid.Height)
            {
                offsetY = m_grid.Height - p.Y - 1;
            }

            if (offsetX != 0 || offsetY != 0)
            {
                return new List<IntPoint>();
            }

            points.Add(p);
        }

        return points;
    }

    
        private IntPoint rotate(IntPoint p, double cx, double cy) {
            // Quarter turn about (cx, cy), rounded up: (x, y) goes to (cx - (y - cy), cy + (x -
            // cx)), so point (5, 3) about (4, 4) gives (5, 5).
            return new IntPoint((int)(Math.Ceiling(-(p.Y - cy) + cx)), (int)Math.Ceiling((p.X - cx) + cy));
        }

        private IntPoint rotate45(IntPoint p, int topX, int topY)
        {
            // topY is the selection's largest Y here. Point (3, 1) with corner X 2 and topY 0
            // gives (2, 2).
            return new IntPoint(p.X - (p.Y - topY), p.Y + p.X - topX);
        }

        public void undo() {           
            m_grid.moveReceptors(m_items, m_initialPositions);           
        }

        public void redo() {         
            m_grid.moveReceptors(m_items, m_newPositions);           
        }

        public string Name { get { return "Rotate Selection"; } }
    }
}
