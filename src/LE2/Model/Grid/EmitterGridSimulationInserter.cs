/*
 * Places emitters on the simulation grid: a cell counts as free when it lies inside the grid
 * bounds and holds no emitter, and inserting adds the emitter to the simulation.
 */
using LE.Model;

namespace LE2.Model.Grid
{
    public class EmitterGridSimulationInserter : GridSimulationInserter<Emitter>
    {
        public EmitterGridSimulationInserter(GridSimulation simulation) : base(simulation)
        {
        }

        public override bool isPositionFree(int x, int y)
        {
            return x >= 0 && x < m_simulation.Width && y >= 0 && y < m_simulation.Height && !m_simulation.isEmitterAt(x, y);
        }

        public override void addItem(Emitter item)
        {
            m_simulation.addEmitter(item);
        }
    }
}
