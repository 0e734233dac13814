/*
 * Places receptors on the simulation grid: a cell counts as free when it lies inside the grid
 * bounds and holds no receptor, and inserting adds the receptor to the simulation.
 */
using LE.Model;

namespace LE2.Model.Grid
{
    public class ReceptorGridSimulationInserter : GridSimulationInserter<Receptor>
    {
        public ReceptorGridSimulationInserter(GridSimulation simulation) : base(simulation)
        {
        }

        public override bool isPositionFree(int x, int y)
        {
            return x >= 0 && x < m_simulation.Width && y >= 0 && y < m_simulation.Height && !m_simulation.isReceptorAt(x, y);
        }

        public override void addItem(Receptor item)
        {
            m_simulation.addReceptor(item);
        }
    }
}
