/*
 * Saturation attribute in percent, from 0 to 100 with 100 as default. During a frame, mergeValue
 * blends contributions by priority and activation. commitValue then applies ValueMultiplier and
 * any added value, clamps the result, stores it as Value, notifies the single registered output
 * when it changed, and resets the per-frame state. Inversion and offsets do not apply here: they
 * read as false and 0, and setting them has no effect.
 */
using LE2.Model.Fixtures.Capabilities;
using System;
using System.Windows.Media;

namespace LE.Model.Fixtures
{
    using Color = System.Windows.Media.Color;
    public class SaturationAttribute : Attribute
    {
        private Output m_dependentOutput;
        private double m_totalValueWeight;
        private byte m_curPriority;
        private double m_mergedValue = 100;
        /// <summary>
        /// Starts away from 0 and 100, so a first commit of either value still counts as a change
        /// and notifies the output.
        /// </summary>
        private double m_lastValue = double.Epsilon;

        /// <summary>
        /// Per-frame scale, applied at commit and reset to 1 afterwards.
        /// </summary>
        public double ValueMultiplier { get; set; } = 1;

        public SaturationAttribute(LE2.Model.Fixtures.Capabilities.AttributeInfo info) : base(info.formulaName, info.differenciatorIndex)
        {
        }

        public override bool IsInverted
        {
            get { return false; }
            set {}
        }

        public override double OffsetDegrees
        {
            get { return 0; }
            set {}
        }

        public override double MonitorOffsetDegrees
        {
            get { return 0; }
            set {}
        }

        /// <summary>
        /// Only one output may depend on this attribute; a second registration throws.
        /// </summary>
        public override void registerDependentOutput(Output output)
        {
            if( m_dependentOutput != null )
            {
                throw new Exception("An output is already registered for this attribute");
            }
            m_dependentOutput = output;
        }

        public override LE2.Model.Fixtures.OutputRangeEvaluator OutputRangeEvaluator { get { return null; } }

        public override Color Color { get { return m_definedAttributeTypes[EAttributeType.saturation].color; } }

        public override EAttributeType Type { get { return EAttributeType.saturation; } }

        public override string Category { get { return "saturation"; } }

        public override double DefaultValue { get { return 100; } }

        public override double LogicalMinimum { get { return 0; } }

        public override double LogicalMaximum { get { return 100; } }

        public override string LogicalUnit { get { return "%"; } }

        public override double Value { get { return m_lastValue; } }

        public override void mergeValue(double value, double activation, byte priority, int positionPriority, int activationOrder)
        {
            // A higher priority takes over. A partial activation on top of earlier values
            // crossfades: previous 40 and value 80 at activation 0.25 give 80*0.25+40*0.75=50, and
            // the added value is scaled down by the same fraction. Full activation, or no earlier
            // value this frame, replaces outright.
            if( priority > m_curPriority )
            {
                if( m_valueUpdated && activation < 1 )
                {
                    if( priority > m_addValuePriority)
                    {
                        m_addedValue = (1 - activation) * m_addedValue;
                        m_addValuePriority = priority;
                    }
                    m_mergedValue = value * activation + m_mergedValue * (1-activation);
                }
                else
                {
                    m_addedValue = 0;  
                    m_mergedValue = value;
                }
                m_totalValueWeight = activation;
                m_curPriority = priority;
            }
            else if( !m_valueUpdated )
            {
                // First value of the frame at a priority not above the current one, such as
                // priority 0 at the start, is taken as is.
                m_mergedValue = value;
                m_totalValueWeight = activation;
            }
            else
            {
                // At the same or a lower priority after a value was merged, a running weighted
                // average is kept: 40 at weight 1, then 80 at weight 1, gives total 2, normalised
                // 0.5 and merged 60.
                m_totalValueWeight += activation;
                var normalizedActivation = activation / m_totalValueWeight;
                m_mergedValue = value * normalizedActivation + m_mergedValue * (1-normalizedActivation);
            }
            m_valueUpdated = true;
        }

        public override bool IsModified
        {
            get
            {
                // A pending multiplier counts as a modification even when nothing was merged this
                // frame.
                return m_valueUpdated || ValueMultiplier != 1;
            }
        }

        public override void commitValue()
        {
            if (!m_valueUpdated)
            {
                // With no merge this frame the value falls back to 100. If 100 times the
                // multiplier already equals the last value, nothing changes. Example: last value
                // 100 with multiplier 0.5 commits 50; the next frame, at multiplier 1, goes back
                // to 100.
                if (m_lastValue == 100 * ValueMultiplier)
                {
                    ValueMultiplier = 1;
                    return;
                }
                m_mergedValue = 100;
            }
            m_mergedValue *= ValueMultiplier;
            // The added value counts only when it was set at a priority at least as high as the
            // winning one.
            if (m_addedValue != 0 && m_addValuePriority >= m_curPriority)
            {
                m_mergedValue += m_addedValue;
            }
            var suggestedValue = Constants.restrainValue(m_mergedValue, 0, 100);
            if (m_lastValue != suggestedValue)
            {
                m_lastValue = suggestedValue;
                invalidateDependentOutput();
            }
            // Resetting here makes each frame start from neutral state.
            ValueMultiplier = 1;
            m_addedValue = 0;
            m_valueUpdated = false;
            m_addValuePriority = m_curPriority = 0;
        }

        private void invalidateDependentOutput()
        {
            if( m_dependentOutput != null )
            {
                m_dependentOutput.onAttributeValueChanged();
            }
        }

        public byte CurPriority { get { return m_curPriority; } }
    }
}
