#if WITH_GRID_SIMULATION
using LE.Model;
using LE2.Model.Grid;
using System;


namespace LE2.Model.Grid
{

    public abstract class FadeInFormula
    {
        private double m_lastValue;

        public void reset()
        {
            this.m_lastValue = 0;
        }

        public void setStart(double value)
        {
            this.m_lastValue = value;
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
            if (value > this.m_lastValue && posInc > 0)
            {
                var nextValue = this.computeNextValue(this.m_lastValue, posInc);
                if (nextValue < value && Math.Abs(nextValue - value) > 0.001)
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
