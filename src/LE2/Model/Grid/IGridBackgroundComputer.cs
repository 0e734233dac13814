using System;

namespace LE2.Model.Grid
{
    /// <summary>Computes a grid's background values each frame (from a media slot) and hands them to the grid.</summary>
    public interface IGridBackgroundComputer : IDisposable
    {
        void evaluate();
        /// <summary>Copies the values into the grid's value array; false when nothing was copied.</summary>
        bool copyToGridValues(double[,] values);
        void copyToResultBuffer(GridSimulationResultBuffer buffer);
        void addToResultBuffer(GridSimulationResultBuffer buffer);
        double getValueAt(int x, int y);
    }
}
