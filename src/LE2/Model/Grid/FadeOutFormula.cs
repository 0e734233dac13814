#if WITH_GRID_SIMULATION

using LE2.Model.Grid;
using System;


namespace LE2.Model.Grid
{

    public abstract class FadeOutFormula
    {
        private double m_lastValue;

        public void reset()
        {
            this.m_lastValue = 0;
        }

        public bool IsActive
        {
            get
            {
                return this.m_lastValue > 0;
            }
        }

        public double evaluate(double posInc, double value)
        {
            if (value < this.m_lastValue && posInc > 0)
            {
                var nextValue = this.computeNextValue(this.m_lastValue, posInc);
                if (nextValue > value && Math.Abs(nextValue - value) > 0.001)
                {
                    value = nextValue;
                }
            }
            this.m_lastValue = value;
            return value;
        }

        protected abstract double computeNextValue(double lastValue, double posInc);
    }

}
#endif
