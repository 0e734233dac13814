/*
 * Copies or adds another grid's values into this grid's value array or result buffer, cropping to
 * the area the two grids share. evaluate must run first to store the source grid and its array.
 * Until then, every copy and add call returns without touching its target, and getValueAt returns
 * 0. Arrays are indexed [y, x], while result-buffer calls take (x, y).
 */
using System;

using LE.Model;

namespace LE2.Model.Grid
{
    public class GridOtherGridBackgroundComputer
    {
        private double[,] m_sourceValues = null;
        private GridSimulation m_source = null;
        private GridSimulation m_dest;

        public GridOtherGridBackgroundComputer(GridSimulation destGrid)
        {
            m_dest = destGrid;
        }
        
        /// <summary>
        /// Only the array reference is kept, so later calls read whatever the caller's array holds
        /// at that time.
        /// </summary>
        public void evaluate(GridSimulation source, double[,] values)
        {
            m_source = source;
            m_sourceValues = values;
        }
        
        public void copyToGridValues(double[,] gridValues)
        {
            if (m_sourceValues == null)
                return;

            // With equal dimensions the whole array is copied as raw bytes, e.g. a 10x4 grid is 40
            // doubles, or 320 bytes.
            if ((m_source.Width == m_dest.Width) && (m_source.Height == m_dest.Height))
            {
                Buffer.BlockCopy(m_sourceValues, 0, gridValues, 0, m_sourceValues.Length * sizeof(double));
                return;
            }

            int width = m_dest.Width;
            int height = m_dest.Height;

            // A source smaller in either direction cannot cover every destination cell, so the
            // destination is zeroed first and cells outside the overlap end at 0. A larger source
            // overwrites every cell, so the clear is skipped.
            if ( (m_source.Height < height)||(m_source.Width < width))
            {
                Array.Clear(gridValues, 0, width * height);
            }
            double[,] sourceValues = this.m_sourceValues;
            // Both loops stop at the smaller extent, e.g. an 8x6 source into a 10x4 grid copies 8
            // columns and 4 rows.
            for(int y=0; ((y < m_source.Height)&&(y < height)); y++)
            {
                for (int x = 0; ((x < m_source.Width) && (x < width)); x++)
                {
                    gridValues[y, x] = sourceValues[y, x];
                }
            }
        }
        /// <summary>
        /// Nothing is cleared here, so buffer cells outside the overlap keep their current values.
        /// </summary>
        public void copyToResultBuffer(GridSimulationResultBuffer resultBuffer)
        {
            if (m_sourceValues == null)
                return;

            int width = m_dest.Width;
            int height = m_dest.Height;
            double[,] sourceValues = this.m_sourceValues;
            for (int y = 0; ((y < m_source.Height) && (y < height)); y++)
            {
                for (int x = 0; ((x < m_source.Width) && (x < width)); x++)
                {
                    resultBuffer.setCurrentValue(x, y, sourceValues[y, x]);
                }
            }
        }
        public void addToResultBuffer(GridSimulationResultBuffer resultBuffer)
        {
            if (m_sourceValues == null)
                return;
            int width = m_dest.Width;
            int height = m_dest.Height;
            double[,] sourceValues = this.m_sourceValues;
            for (int y = 0; ((y < m_source.Height) && (y < height)); y++)
            {
                for (int x = 0; ((x < m_source.Width) && (x < width)); x++)
                {
                    double value = sourceValues[y, x];
                    // A double.MinValue cell is skipped, leaving the buffer's existing value for
                    // that cell unchanged.
                    if (value != double.MinValue)
                        resultBuffer.addCurrentValue(x, y, value);
                }
            }
        }
        public double getValueAt(int x, int y)
        {
            if(m_sourceValues == null)
                return 0;
            // Coordinates are checked against the source's size, not the destination's, and
            // anything outside returns 0.
            if ((x < 0) || (x >= m_source.Width) || (y < 0) || (y >= m_source.Height))
                return 0;
            return m_sourceValues[y, x];
        }
       
    }
}
