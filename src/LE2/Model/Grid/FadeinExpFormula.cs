#if WITH_GRID_SIMULATION

using LE2.Model.Grid;
using System;

namespace LE2.Model.Grid
{

    public class FadeinExpFormula : FadeInFormula
    {
        protected override double computeNextValue(double lastValue, double posInc)
        {
            double value = (110 - Math.Abs(LE.Model.Constants.scaleFromPercentRange(lastValue, 100, 0))) / 100;
            return lastValue + value * posInc * 250;
        }
    }

}
#endif
