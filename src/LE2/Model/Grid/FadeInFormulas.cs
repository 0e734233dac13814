/*
 * Fade-in curves that each compute the next value of a rising fade from the last value and a
 * position increment. Each adds a step to lastValue, and the step size depends on where lastValue
 * sits in the 0–100 range.
 */
using System;

namespace LE2.Model.Grid {
    public class FadeinSigmoidFormula : FadeInFormula {
        protected override double computeNextValue(double lastValue, double posInc) {
            // diff is 1 at lastValue 50 and 0.5 at 0 or 100, so the squared step is 210·posInc at
            // mid-range and 52.5·posInc at the ends.
            double diff = (100 - Math.Abs(LE.Model.Constants.restrainValue(lastValue, 0, 100) - 50)) / 100.0;
            return lastValue + diff * diff * posInc * 210.0;
        }
    }

    public class FadeinLogFormula : FadeInFormula {
        protected override double computeNextValue(double lastValue, double posInc) {
            // coef runs from 1.1 at 0 down to 0.1 at 100, so the step is 264·posInc at the start
            // and 24·posInc near the top.
            double coef = (110.0 - Math.Abs(LE.Model.Constants.restrainValue(lastValue, 0, 100))) / 100.0;
            return lastValue + coef * posInc * 240.0;
        }
    }

    public class FadeinLinearFormula : FadeInFormula {
        protected override double computeNextValue(double lastValue, double posInc) {
            // Constant slope: a posInc of 0.01 adds 1.05 whatever lastValue is.
            return lastValue + posInc * 105.0;
        }
    }
}
