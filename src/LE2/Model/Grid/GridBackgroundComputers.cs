/*
 * Supplies a grid simulation with a background array taken from a media slot output sized to the
 * grid's width and height. The array is replaced whenever the output's source changes, and each
 * read of Data reports use to the slot; disposal releases the output.
 */
using LE2.Model.Media;

namespace LE2.Model.Grid
{
    public class GridBackgroundComputer : System.IDisposable
    {
        private MediaSlot m_slot;
        private MediaSlotOutput m_output;
        private GridSimulation m_grid;
        private double[] m_data;
        private MediaSlotOutput.OutputType m_outputType;
        public GridBackgroundComputer(GridSimulation grid, MediaSlot slot, MediaSlotOutput.OutputType outputType)
        {
            m_grid = grid;
            m_slot = slot;
            m_outputType = outputType;
            m_output = m_slot.acquireOutput(grid.Width, grid.Height);
            m_data = m_output.getOutput(outputType);
            m_output.SourceChange += m_output_SourceChange;
        }

        /// <summary>
        /// Every read reports use to the slot, scaled by the grid's time multiplier.
        /// </summary>
        public double[] Data { get { m_slot.indicateInUse(m_grid.TimeMultiplier);  return m_data; } }

        private void m_output_SourceChange(MediaSlotOutput slot)
        {
            // The field is replaced rather than filled in, so a caller holding an earlier array
            // will not see the new source.
            m_data = m_output.getOutput(m_outputType);
        }

        public void Dispose()
        {
            // Unsubscribing before releasing means a later source change cannot update this
            // disposed instance.
            m_output.SourceChange -= m_output_SourceChange;
            m_slot.releaseOutput(m_output);
        }
    }

        

}
