/*
 * Merges hue on a color wheel instead of numerically. Each hue, scaled so that 100 is one full
 * turn, becomes a point on the unit circle, and the points are interpolated by activation. The
 * angle of the interpolated point is the new hue, and its distance from the center, which shrinks
 * when hues disagree, becomes a saturation multiplier. commitValue passes that multiplier to the
 * SaturationAttribute set through setSaturation, wraps the added value back into 0..100 and
 * notifies the output, which must use a ColorOutputEvaluator. Inversion and the offsets are fixed
 * at zero or false.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;



namespace LE.Model.Fixtures
{
    using Color = System.Windows.Media.Color;
	public class HueAttribute : Attribute
    {
        #region Interfaces

        #region Public Interface

        public HueAttribute(LE2.Model.Fixtures.Capabilities.AttributeInfo info) : base(info.formulaName, info.differenciatorIndex)
        {
        }

        /// <summary>
        /// Throws on a second registration, and also when the output's evaluator is not a
        /// ColorOutputEvaluator.
        /// </summary>
        public override void registerDependentOutput(Output output)
        {
            if (m_dependentOutput != null)
            {
                throw new Exception("An output is already registered for this attribute");
            }
            m_dependentOutput = output;

            if (!(m_dependentOutput.Evaluator is LE2.Model.Fixtures.ColorOutputEvaluator))
            {
                throw new Exception("Hue attribute needs an output with a color evaluator");
            }
        }

        /// <summary>
        /// Hue has no inversion; the setter ignores writes.
        /// </summary>
        public override bool IsInverted
        {
            get
            {
                return false;
            }

            set
            { }
        }

        public override double OffsetDegrees
        {
            get
            {
                return 0;
            }

            set {}
        }

        public override double MonitorOffsetDegrees
        {
            get
            {
                return 0;
            }

            set { }
        }

        public override LE2.Model.Fixtures.OutputRangeEvaluator OutputRangeEvaluator
        {
            get
            {
                return null;
            }
        }

        public override Color Color
        {
            get
            {
                // The hue entry is always in the shared table, so indexing it directly cannot
                // miss.
                return m_definedAttributeTypes[EAttributeType.hue].color;
            }
        }

        public override EAttributeType Type
        {
            get
            {
                return EAttributeType.hue;
            }
        }

        public override string Category
        {
            get
            {
                return "hue";
            }
        }

        public override double DefaultValue
        {
            get
            {
                return 0.0;
            }
        }

        public override double LogicalMinimum
        {
            get
            {
                return 0.0;
            }
        }

        public override double LogicalMaximum
        {
            get
            {
                return 360.0;
            }
        }

        public override string LogicalUnit
        {
            get
            {
                return "deg.";
            }
        }

        public override double Value
        {
            get
            {
                return m_lastValue;
            }
        }
        /// <summary>
        /// Example: hue 25 is a quarter turn, π/2, which gives the point (0, 1).
        /// </summary>
        private Point computePointFromHue(double hue)
        {
            double angle = (hue / 100) * Math.PI * 2;
            return new Point(Math.Cos(angle), Math.Sin(angle));
        }

        /// <summary>
        /// The inverse of computePointFromHue: (0, 1) gives 90°, and 90 / 360 × 100 = 25.
        /// </summary>
        private void computeHueFromPoint(Point p, out double hue)
        {
            hue = angleBetweenTwoPoints(0, 0, p.X, p.Y) / 360 * 100;
        }

        /// <summary>
        /// Returns degrees from 0 up to 360, counter-clockwise from the positive x axis; identical
        /// points give 0.
        /// </summary>
        private double angleBetweenTwoPoints(double x1, double y1, double x2, double y2)
        {
            double deltaX = x2 - x1;
            double deltaY = y2 - y1;

            // No rotation
            if (deltaX == 0.0 && deltaY == 0.0)
            {
                return 0.0;
            }

            // Quarter playground
            if (deltaX == 0.0)
            {
                if (deltaY > 0.0)
                {
                    return 90.0;
                }
                else
                {
                    return 270.0;
                }
            }
            if (deltaY == 0.0)
            {
                if (deltaX > 0.0)
                {
                    return 0.0;
                }
                else
                {
                    return 180.0;
                }
            }

            // The big magic
            double absX = Math.Abs(deltaX);
            // phi is the first-quadrant angle in degrees, then mirrored by the signs of the
            // deltas: dx −1 and dy 1 give phi 45, returned as 135.
            double phi = (Math.Atan(Math.Abs(deltaY) / absX) / (Math.PI * 2)) * 360.0;
            if (deltaX > 0.0)
            {
                if (deltaY > 0.0)
                {
                    return phi;
                }
                else
                {
                    return 360 - phi;
                }
            }
            else
            {
                if (deltaY > 0.0)
                {
                    return 180 - phi;
                }
                else
                {
                    return 180 + phi;
                }
            }
        }

        /// <summary>
        /// Linear interpolation: position 0 returns p1, 1 returns p2, and 0.5 returns the midpoint.
        /// </summary>
        private Point interpolate(Point p1, Point p2, double position)
        {
            double deltaX = p2.X - p1.X;
            double deltaY = p2.Y - p1.Y;

            double newX = position * deltaX + p1.X;
            double newY = position * deltaY + p1.Y;

            return new Point(newX, newY);
        }

        private double interpolate(double p1, double p2, double position)
        {
            double delta = p2 - p1;

            return position * delta + p1;
        }

        /// <summary>
        /// A higher priority blends over what was merged before, scaled by activation; with full
        /// activation, or with nothing merged yet, it replaces it. Calls at the same or a lower
        /// priority form a weighted average on the circle. Every path also narrows the saturation
        /// multiplier when the blended hues disagree.
        /// </summary>
        public override void mergeValue(double value, double activation, byte priority, int positionPriority, int activationOrder)
        {
            if(priority > m_curPriority)
            {
                if (m_valueUpdated)
                {
                    if (activation < 1.0)
                    {
                        // The activation is boosted when the earlier weight is small: with weight
                        // 0.25 and activation 0.3 it becomes 0.3 / 0.5 = 0.6, capped at 1. At a
                        // weight of 1 or more it is used unchanged.
                        double activationTemp = m_totalValueWeight >= 1.0 ? activation : Math.Min(1.0, activation / Constants.restrainValue(m_totalValueWeight * 2, 0.01, 1.0));

                        if (priority > m_addValuePriority)
                        {
                            m_addedValue = (1.0 - activation) * m_addedValue;
                            m_addValuePriority = priority;
                        }

                        // Merge hue
                        Point previousHue = computePointFromHue(m_mergedValue);
                        Point currentHue = computePointFromHue(value);
                        // Opposite hues cancel: 0 and 50 at 0.5 meet at the origin, giving
                        // saturation 0 and hue 0.
                        var newHue = interpolate(previousHue, currentHue, activationTemp);

                        // Merge saturation
                        double newSaturation = Math.Sqrt(newHue.X * newHue.X + newHue.Y * newHue.Y);
                        // The multiplier rises only part of the way, by activationTemp, but drops
                        // at once to a lower value.
                        if (m_saturationMult < newSaturation)
                        {
                            m_saturationMult = interpolate(m_saturationMult, newSaturation, activationTemp);
                        }
                        else
                        {
                            m_saturationMult = newSaturation;
                        }

                        // Restore hue
                        computeHueFromPoint(newHue, out m_mergedValue);
                    }
                    else
                    {
                        // Full activation replaces the hue outright, restores full saturation and
                        // discards the lower-priority added value.
                        m_saturationMult = 1.0;
                        m_mergedValue = value;
                        m_addedValue = 0.0;
                    }
                }
                else
                {
                    m_saturationMult = 1.0;
                    m_mergedValue = value;
                }

                // The next same-priority merges average against this source's activation.
                m_totalValueWeight = activation;
                m_curPriority = priority;
            }
            else
            {
                // The first value at this priority is taken as it is; later ones are weighted by
                // their share of the total activation.
                if (m_totalValueWeight == 0.0)
                {
                    m_mergedValue = value;
                    m_totalValueWeight = activation;
                }
                else
                {
                    m_totalValueWeight += activation;
                    double weightPercentage = activation / m_totalValueWeight;

                    // Get the interpolation between previous and new hue values
                    Point previousHue = computePointFromHue(m_mergedValue);
                    Point currentHue = computePointFromHue(value);
                    var newHue = interpolate(previousHue, currentHue, weightPercentage);

                    // The multiplier only ever shrinks here: hues 0 and 25 at equal weight meet at
                    // (0.5, 0.5), about 0.71 from the center.
                    m_saturationMult = Math.Min(m_saturationMult, Math.Sqrt(newHue.X * newHue.X + newHue.Y * newHue.Y));
                    
                    // Restore hue
                    computeHueFromPoint(newHue, out m_mergedValue);
                }
            }

            m_valueUpdated = true;
        }

        public override bool IsModified
        {
            get
            {
                return m_valueUpdated;
            }
        }
        #endregion

        /// <summary>
        /// Must be called before commitValue, which reads the saturation attribute on every call.
        /// </summary>
        public void setSaturation(SaturationAttribute attribute)
        {
            m_satAttribute = attribute;
        }

        #region CommonAttributes

        // Call this method after every fixture have been evaluated
        public override void commitValue()
        {
            // When no hue source was merged this cycle, saturation is multiplied by 0 and the hue
            // keeps its last value.
            if (!m_valueUpdated)
            {
                m_satAttribute.ValueMultiplier = 0.0;
                return;
            }

            // The multiplier is handed over only if the hue's priority is at least the
            // saturation's.
            if (m_curPriority >= m_satAttribute.CurPriority)
            {
                m_satAttribute.ValueMultiplier = m_saturationMult;
            }

            // Merge added value
            if (m_addedValue != 0.0 && m_addValuePriority >= m_curPriority)
            {
                m_mergedValue += m_addedValue;

                // The hue wraps around the circle: 130 becomes 30, and −20 becomes −20 + 100 = 80.
                if (m_mergedValue > 100.0)
                {
                    m_mergedValue %= 100.0;
                }
                else if (m_mergedValue < 0.0)
                {
                    m_mergedValue = m_mergedValue % 100.0 + 100.0;
                }
            }

            // Invalidate dependent output's visual color if needed
            if (m_lastValue != m_mergedValue)
            {
                // Unlike GenericAttribute there is no clamp; the committed hue is the wrapped,
                // merged value.
                m_lastValue = m_mergedValue;
                invalidateDependentOutput(); // This must come before setting the reset flags below.
            }

            // Set flags to initial values
            m_totalValueWeight = 0.0;
            m_mergedValue = 0.0;
            m_addedValue = 0.0;
            m_saturationMult = 1.0;
            m_curPriority = m_addValuePriority = 0;
            m_valueUpdated = false;
        }
        #endregion

        #endregion

        #region Fields

        // Merging
        Output m_dependentOutput;
        byte m_curPriority;
        double m_totalValueWeight; // Only used in Weight mode
        double m_mergedValue;
        /// <summary>
        /// Starting at Double.Epsilon makes the first commit count as a change, so the output is
        /// notified.
        /// </summary>
        double m_lastValue = Double.Epsilon;
		SaturationAttribute m_satAttribute;
        /// <summary>
        /// 1.0 leaves saturation unchanged; commitValue restores it after each cycle.
        /// </summary>
        double m_saturationMult = 1.0;

        #endregion

        #region Private Methods

        private void invalidateDependentOutput()
        {
            if (m_dependentOutput != null)
            {
                m_dependentOutput.onAttributeValueChanged();
            }
        }

        #endregion
    }
}
