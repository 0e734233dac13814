/*
 * Supplies background values for a grid simulation from a media slot. The constructor takes an
 * output sized to the grid from the slot and subscribes to its source changes. acquireData then
 * picks one of two modes. When the slot's source is a grid, values come from a
 * GridOtherGridBackgroundComputer that evaluate feeds. Otherwise they come from a flat double
 * array fetched from the output for the chosen output type. The copy, add and lookup methods read
 * whichever mode is active, and Dispose unsubscribes and releases the output back to the slot.
 */
using LE2.Model.Media;
using System;

namespace LE2.Model.Grid
{
    /**
     * Manages getting pixels from a media slot.
     * Can act as a GridBackgroundComputer
     */
    public class GridMediaBackgroundComputer : IGridBackgroundComputer, IDisposable
    {
        MediaSlot m_slot;
        MediaSlotOutput m_output;
        GridSimulation m_grid;
        double[] m_data = null;
        MediaSlotOutput.OutputType m_outputType;
        /// <summary>
        /// After acquireData, at most one of m_data and m_backgroundGridData is set; the other is
        /// null, and every reader checks m_data first.
        /// </summary>
        GridOtherGridBackgroundComputer m_backgroundGridData = null;

        public GridMediaBackgroundComputer(GridSimulation grid, MediaSlot slot, MediaSlotOutput.OutputType outputType)
        {
            this.m_grid = grid;
            this.m_slot = slot;
            this.m_outputType = outputType;
            // The output must exist before acquireData runs, because the non-grid branch reads
            // from m_output.
            this.m_output = m_slot.acquireOutput(grid.Width, grid.Height);
            acquireData();
            this.m_output.SourceChange += m_output_SourceChange;
        }

        /**
         * If the media gives us frames, we need to indicate it somehow
         */
        public void evaluate()
        {
            m_slot.indicateInUse(m_grid.TimeMultiplier);
            // Grid-sourced data is produced here each time evaluate runs, so the copy methods see
            // fresh values only if evaluate was called first.
            if (m_backgroundGridData != null && m_slot.Source is GridMediaSource)
            {
                var gridMedia = (GridMediaSource)m_slot.Source;
                m_backgroundGridData.evaluate(gridMedia.Grid, gridMedia.Values);
            }
        }

        /**
         * Copies the data to the simulation's gridValues
         */
        public bool copyToGridValues(double[,] gridValues)
        {
            if (m_data != null)
            {
                // BlockCopy counts in bytes (Length × 8 for doubles) and fills the 2D array in
                // row-major order; it throws if gridValues holds fewer bytes than m_data.
                System.Buffer.BlockCopy(m_data, 0, gridValues, 0, m_data.Length * sizeof(double));
                return true;
            } else if (m_backgroundGridData != null)
            {
                m_backgroundGridData.copyToGridValues(gridValues);
                return true;
            }
            // False tells the caller that neither mode had data, so gridValues was left untouched.
            return false;
        }

        /**
         * Copies the data to a ResultBuffer's current values
         */
        public void copyToResultBuffer(GridSimulationResultBuffer resultBuffer)
        {
            if (m_data != null)
            {
                resultBuffer.copyFrom(m_data);
            } else if (m_backgroundGridData != null)
            {
                m_backgroundGridData.copyToResultBuffer(resultBuffer);
            }
        }

        /**
         * Adds data to an existing Result Buffer
         * The data are expected to be in the correct order
         */
        public void addToResultBuffer(GridSimulationResultBuffer resultBuffer)
        {
            if (m_data != null)
            {
                resultBuffer.addCurrentValuesOrderedByXY(m_data);
            }
            else if (m_backgroundGridData != null)
            {
                m_backgroundGridData.addToResultBuffer(resultBuffer);
            }
        }

        public double getValueAt(int x, int y)
        {
            if (m_data != null)
            {
                // The flat array is row-major by width, e.g. Width 10, x 3, y 2 gives offset 23;
                // only the flat offset is range-checked, and an out-of-range offset yields 0.
                int offset = m_output.Width * y + x;
                if (offset < 0 || offset >= m_data.Length)
                {
                    return 0.0;
                }
                else
                {
                    return m_data[offset];
                }
            } else if (m_backgroundGridData != null)
            {
                return m_backgroundGridData.getValueAt(x, y);
            } else
            {
                return 0.0;
            }
        }

        /// <summary>
        /// A new source may switch between grid and non-grid mode, so the data holder is rebuilt.
        /// </summary>
        void m_output_SourceChange(MediaSlotOutput slot)
        {
            acquireData();
        }

        private void acquireData()
        {
            // The null-conditional makes a slot with no source fall into the non-grid branch.
            if (m_slot.Source?.Type == MediaSourceType.grid)
            {
                m_backgroundGridData = new GridOtherGridBackgroundComputer(m_grid);
                m_data = null;
            } else
            {
                m_backgroundGridData = null;
                m_data = m_output.getOutput(m_outputType);
            }
        }

        public void Dispose()
        {
            m_output.SourceChange -= m_output_SourceChange;
            m_slot.releaseOutput(m_output);
        }
    }
}
