/*
 * Finds grid cells for new items and adds them to the simulation, with subclasses deciding what
 * counts as a free cell and how an item is added. insertItems first tries to place the whole group
 * as one rigid pattern, keeping each item's offset from the group's middle point and anchoring it
 * at the free cell nearest the suggested insert point. If no anchor fits, each item goes
 * separately to the free cell nearest its own ideal position. Both searches walk square rings of
 * growing radius around a centre, and because each item is added before the next search, later
 * items see earlier ones as occupied.
 */
using LE.Model;
using System.Collections.Generic;

namespace LE2.Model.Grid
{
    public abstract class GridSimulationInserter<T> where T:GridItem
    {
        /// <summary>
        /// Grid size copied at construction; it bounds the number of ring radii tried and clamps
        /// ring edges to the grid.
        /// </summary>
        private int m_width;
        private int m_height;
        protected GridSimulation m_simulation;

        public abstract bool isPositionFree(int x, int y);
        public abstract void addItem(T item);

        public GridSimulationInserter(GridSimulation simulation)
        {
            m_width = simulation.Width;
            m_height = simulation.Height;
            m_simulation = simulation;
        }

        // find first free position according to rectangular distance
        // r=0 -> x,y
        // r=1 -> begin at x-1,y-1
        public IntPoint findFreePositionNear(int cx, int cy)
        {
            // Radius 0 is the centre itself; radii 1 up to max(width, height) - 1 are then tried
            // in turn, e.g. a 10x4 grid tries r = 1..9, and (-1, -1) is returned when every ring
            // is full.
            if (isPositionFree(cx, cy))
            {
                return new IntPoint(cx, cy);
            }

            for (int r = 1; r < System.Math.Max(m_width, m_height); r++)
            {
                int x;
                int y;
                // Takes the first free cell of the ring in scan order: top row, bottom row, left
                // column, right column.
                if (findFirstFreePositionNear(cx, cy, r, out x, out y))
                {
                    return new IntPoint(x, y);
                }
            }

            return new IntPoint(-1, -1);
        }

        /// <summary>
        /// idealPositions is read in parallel with items by index, so it needs at least as many
        /// entries as items; bestInsertPoint is used only as the centre of the group's anchor
        /// search.
        /// </summary>
        public void insertItems(List<T> items, List<IntPoint> idealPositions, IntPoint bestInsertPoint)
        {
            if (items.Count == 0)
                return;

            // try to find a position for the items by keeping its inner organisation
            // if it doesn't work, so try to place them one by one separately
            if (!tryFindPositionsPreservingOrganisation(items, idealPositions, bestInsertPoint))
            {
                int i = 0;
                foreach (var item in items)
                {
                    // Fallback: each item is placed alone at the free cell nearest its own ideal
                    // position, and adding it before the next search makes its cell occupied for
                    // the items that follow.
                    var p = idealPositions[i];
                    p = findFreePositionNear(p.X, p.Y);
                    item.Position = p;
                    addItem(item);
                    i++;
                }
            }
        }

        private bool findFirstFreePositionNear(int cx, int cy, int r, out int x, out int y)
        {
            List<IntPoint> points;

            points = findFreePositionsNear(cx, cy, r);
            if (points.Count > 0)
            {
                x = points[0].X;
                y = points[0].Y;
                return true;
            }

            x = 0;
            y = 0;
            return false;
        }

        /// <summary>
        /// Collects the free cells on the border of the square of half-side r around (cx, cy),
        /// after clamping its edges to the grid. Corners lie on both a row and a column, so they
        /// can appear twice in the list. Example: centre (0,0) with r = 1 clamps to x 0..1 and y
        /// 0..1, so the scanned border covers all four cells, centre included.
        /// </summary>
        private List<IntPoint> findFreePositionsNear(int cx, int cy, int r)
        {
            var points = new List<IntPoint>();
            int minX;
            int minY;
            int maxX;
            int maxY;

            minX = cx - r;
            if (minX < 0)
                minX = 0;
            maxX = cx + r;
            if (maxX >= m_width)
                maxX = m_width - 1;
            minY = cy - r;
            if (minY < 0)
                minY = 0;
            maxY = cy + r;
            if (maxY >= m_height)
                maxY = m_height - 1;
            // With r = 0 the box is a single cell, tested directly instead of being scanned as
            // four edges.
            if (r == 0)
            {
                if (isPositionFree(minX, minY))
                {
                    points.Add(new IntPoint(minX, minY));
                }
                return points;
            }

            // Top and bottom rows first, then left and right columns; each call passes a rectangle
            // one cell thick.
            addFreePositions(minX, minY, maxX, minY, points);
            addFreePositions(minX, maxY, maxX, maxY, points);
            addFreePositions(minX, minY, minX, maxY, points);
            addFreePositions(maxX, minY, maxX, maxY, points);

            return points;
        }

        /// <summary>
        /// Scans the inclusive rectangle with x in the outer loop and y in the inner loop,
        /// appending every free cell in that order.
        /// </summary>
        private void addFreePositions(int firstX, int firstY, int lastX, int lastY, List<IntPoint> points)
        {
            for (int x = firstX; x <= lastX; x++)
            {
                for (int y = firstY; y <= lastY; y++)
                {
                    if (isPositionFree(x, y))
                    {
                        points.Add(new IntPoint(x, y));
                    }
                }
            }
        }

        /// <summary>
        /// Averages the points and truncates each coordinate toward zero, e.g. (1,1) and (2,4) give
        /// (1.5, 2.5) and so (1, 2).
        /// </summary>
        private IntPoint computeMiddlePoint(List<IntPoint> points)
        {
            double x = 0;
            double y = 0;
            foreach (var p in points)
            {
                x += p.X;
                y += p.Y;
            }
            x /= points.Count;
            y /= points.Count;
            return new IntPoint((int)x, (int)y);
        }

        /// <summary>
        /// Tries anchor cells in rings of growing radius around bestInsertPoint, starting with the
        /// point itself. For an anchor A, item i goes to A + positions[i] - middlePoint; the anchor
        /// is accepted only if every such cell is inside the grid and free, and then all items are
        /// placed there. Example: ideal positions (1,1) and (3,1) have middle (2,1), so anchor
        /// (5,5) puts them at (4,5) and (6,5). Returns false when no anchor works.
        /// </summary>
        private bool tryFindPositionsPreservingOrganisation(List<T> items, List<IntPoint> positions, IntPoint bestInsertPoint)
        {
            var middlePoint = computeMiddlePoint(positions);
            int i = 0;
            int x;
            int y;
            bool valid = true;
            x = bestInsertPoint.X;
            y = bestInsertPoint.Y;
            for (int r = 0; r < System.Math.Max(m_width, m_height); r++)
            {
                foreach (IntPoint pt in findFreePositionsNear(x, y, r))
                {
                    int px = pt.X;
                    int py = pt.Y;
                    // valid and i are reset for each candidate anchor, since a previous anchor may
                    // have stopped partway through the items.
                    valid = true;
                    i = 0;
                    foreach (var item in items)
                    {
                        int ixi = px + positions[i].X - middlePoint.X;
                        int ixj = py + positions[i].Y - middlePoint.Y;
                        if (ixi < 0 || ixi > m_width - 1 || ixj < 0 || ixj > m_height - 1 || !isPositionFree(ixi, ixj))
                        {
                            valid = false;
                            break;
                        }
                        i++;
                    }
                    // Placement happens in a second pass, so nothing is added until every cell of
                    // the pattern has been checked.
                    if (valid)
                    {
                        i = 0;
                        foreach (var item in items)
                        {
                            int ixi = px + positions[i].X - middlePoint.X;
                            int ixj = py + positions[i].Y - middlePoint.Y;
                            item.Position = new IntPoint(ixi, ixj);
                            addItem(item);
                            i++;
                        }
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
