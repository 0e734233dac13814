/*
 * Concrete attribute built from an AttributeInfo record: it keeps the category, type, default,
 * logical range, unit and merge mode. mergeValue combines sources within a cycle by priority and
 * mode, and commitValue adds the addValue sum, clamps the result to 0..100 and notifies the single
 * registered Output when the result changes. Inversion, offset and monitor offset are forwarded to
 * the output's evaluator only when it is a PanTiltOutputEvaluator; offset is converted between
 * degrees and a percentage of the logical range. Per-cycle fields are reset at the end of
 * commitValue.
 */
using System;
using System.Windows;
using System.Windows.Media;



namespace LE.Model.Fixtures
{
    using Color = System.Windows.Media.Color;
	public class GenericAttribute : Attribute
    {
        /// <summary>
        /// formulaName and differenciatorIndex go to the base class, which uses them for Id and
        /// Name; everything else is copied into read-only fields.
        /// </summary>
        public GenericAttribute(LE2.Model.Fixtures.Capabilities.AttributeInfo info) : base(info.formulaName, info.differenciatorIndex)
        {
            m_category = info.name;
            m_type = info.type;
            m_defaultValue = info.def;
            m_logicalMinimum = info.min;
            m_logicalMaximum = info.max;
            m_logicalUnit = info.unit;
            m_mergeMode = info.mergeMode;
            m_isMasterIntensityModulated = info.isIntensityModulated;
        }


        /// <summary>
        /// Starts the merged value at the default so that a commit before any merge still produces
        /// the default.
        /// </summary>
        public override void setup(Fixture fixture)
        {
            base.setup(fixture);
            m_mergedValue = DefaultValue;
        }

        /// <summary>
        /// Only one output can be registered; a second registration throws and leaves the first in
        /// place.
        /// </summary>
        public override void registerDependentOutput(Output output)
        {
            if (m_dependentOutput != null)
            {
                throw new Exception("An output is already registered for this attribute");
            }
            m_dependentOutput = output;
        }

        /// <summary>
        /// Without a pan/tilt evaluator this reads as false and ignores writes. A write that does
        /// reach the evaluator notifies the output.
        /// </summary>
        public override bool IsInverted
        {
            get
            {
                var outputEvaluator = findPanTiltOutputEvaluator();

                if (outputEvaluator != null)
                {
                    return outputEvaluator.IsInverted;
                }

                return false;
            }

            set
            {
                var outputEvaluator = findPanTiltOutputEvaluator();

                if (outputEvaluator != null)
                {
                    outputEvaluator.IsInverted = value;
                    invalidateDependentOutput();
                }
            }
        }

        /// <summary>
        /// The evaluator stores the offset as a percentage of the logical range. With min 0, max
        /// 540 and an offset of 10%, this returns 54 degrees.
        /// </summary>
        public override double OffsetDegrees
        {
            get
            {
                var outputEvaluator = findPanTiltOutputEvaluator();
                double offsetPercentage = (outputEvaluator == null) ? 0.0 : outputEvaluator.Offset;
                double range = LogicalMaximum - LogicalMinimum;

                // Convert the percentage back to degrees
                return (offsetPercentage / 100.0) * range;
            }

            set
            {
                var outputEvaluator = findPanTiltOutputEvaluator();

                if (outputEvaluator != null)
                {
                    // This reverses the getter: 54 degrees over a range of 540 stores 10%.
                    double range = LogicalMaximum - LogicalMinimum;

                    // Convert the given degrees to a percentage.
                    double offsetPercentage = (value / range) * 100.0;

                    outputEvaluator.Offset = offsetPercentage;
                    invalidateDependentOutput();
                }
            }
        }

        /// <summary>
        /// Unlike OffsetDegrees, the monitor offset is passed to and from the evaluator unchanged,
        /// with no conversion.
        /// </summary>
        public override double MonitorOffsetDegrees
        {
            get
            {
                var outputEvaluator = findPanTiltOutputEvaluator();

                if (outputEvaluator != null)
                {
                    return outputEvaluator.MonitorOffset;
                }

                return 0.0;
            }

            set
            {
                var outputEvaluator = findPanTiltOutputEvaluator();

                if (outputEvaluator != null)
                {
                    outputEvaluator.MonitorOffset = value;
                    invalidateDependentOutput();
                }
            }
        }

        /// <summary>
        /// Returns null when no output is registered or its evaluator is of another type; every
        /// pan/tilt property checks for that.
        /// </summary>
        private LE2.Model.Fixtures.PanTiltOutputEvaluator findPanTiltOutputEvaluator()
        {
            return m_dependentOutput?.Evaluator as LE2.Model.Fixtures.PanTiltOutputEvaluator;
        }

        public override LE2.Model.Fixtures.OutputRangeEvaluator OutputRangeEvaluator
        {
            get
            {
				return m_dependentOutput?.Evaluator as LE2.Model.Fixtures.OutputRangeEvaluator;
            }
        }

		/// <summary>
		/// Types missing from the shared table fall back to olive.
		/// </summary>
		public override Color Color
        {
            get
            {
                AttributeTypeInfo typeInfo = null;
                m_definedAttributeTypes.TryGetValue(m_type, out typeInfo);

                if (typeInfo != null)
                {
                    return typeInfo.color;
                }

                return Colors.Olive;
            }
        }

        public override EAttributeType Type
        {
            get
            {
                return m_type;
            }
        }

        public override string Category
        {
            get
            {
                return m_category;
            }
        }

        public override double DefaultValue
        {
            get
            {
                return m_defaultValue;
            }
        }

        public override double LogicalMinimum
        {
            get
            {
                return m_logicalMinimum;
            }
        }

        public override double LogicalMaximum
        {
            get
            {
                return m_logicalMaximum;
            }
        }

        public override string LogicalUnit
        {
            get
            {
                return m_logicalUnit;
            }
        }

        /// <summary>
        /// The last committed value, not the value being merged this cycle.
        /// </summary>
        public override double Value
        {
            get
            {
                return m_lastValue;
            }
        }

        /// <summary>
        /// Values arrive in any priority order within a cycle. A value with a higher priority than
        /// any seen so far either blends over what was merged before (HTP and ACTIVATION_HTP switch
        /// to ACTIVATION_WEIGHT for this one call) or starts over (other modes). A value at the
        /// same or a lower priority is merged by the configured mode.
        /// </summary>
        public override void mergeValue(double value, double activation, byte priority, int positionPriority, int activationOrder)
        {
            EMergeMode mergeMode = MergeMode;

            if (priority > m_curPriority)
            {
                if (m_valueUpdated)
                {
                    if (mergeMode == EMergeMode.HTP || mergeMode == EMergeMode.ACTIVATION_HTP)
                    {
                        mergeMode = EMergeMode.ACTIVATION_WEIGHT;

                        // Dividing by activation cancels the activation factor applied in the
                        // master-intensity step below, so the weighting alone carries the
                        // activation. For example, 80 at activation 0.5 becomes 160, and then 160
                        // × 0.5 × master, which is 80 × master.
                        if (m_isMasterIntensityModulated && activation > 0.0)
                        {
                            // Counter-act the master intensity multiplication
                            value /= activation;
                        }
                    }

                    if (mergeMode == EMergeMode.ACTIVATION_WEIGHT)
                    {
                        // The earlier result keeps the weight 1 − activation. Example: a previous
                        // 40, then 100 at activation 0.25, gives weight 0.75, total 1.0 and a
                        // share of 0.25, so 0.25 × 100 + 0.75 × 40 = 55. At activation 1 the
                        // weight is 0, and the new value replaces the old one outright.
                        m_totalValueWeight = 1.0 - activation;

                        if (priority > m_addValuePriority)
                        {
                            m_addedValue = m_totalValueWeight * m_addedValue;
                            m_addValuePriority = priority;
                        }
                    }
                    else
                    {
                        // LTP and HUE discard everything merged at lower priority, including the
                        // added value, and start from zero.
                        m_mergedValue = 0.0;
                        m_totalValueWeight = 0.0;
                        m_curActivationOrder = 0;
                        m_addedValue = 0.0;
                    }
                }

                m_curPriority = priority;
            }

            if (m_isMasterIntensityModulated)
            {
                value = value * activation * Fixture.Console.MasterIntensity;
            }

            switch (mergeMode)
            {
                case EMergeMode.HTP:
                    if(value > m_mergedValue)
                    {
                        m_mergedValue = value;
                    }

                    break;

                case EMergeMode.LTP:
                    // The priority far outweighs the position: priority 2 with position 5 gives
                    // 2000003, which beats any priority-1 total.
                    int totalPriority = priority * 999999 + positionPriority;
                    // A later activation order always wins. On equal order, the higher total wins,
                    // and an equal total lets the later call win.
                    if(activationOrder > m_curActivationOrder)
                    {
                        m_mergedValue = value;
                        m_curActivationOrder = activationOrder;
                        m_curTotalPriority = totalPriority;
                    } else if (activationOrder == m_curActivationOrder && totalPriority >= m_curTotalPriority)
                    {
                        m_mergedValue = value;
                        m_curTotalPriority = totalPriority;
                    }

                    break;

                case EMergeMode.ACTIVATION_WEIGHT: // Note that this only works with activation values with a max value of 1.
                    if (m_totalValueWeight == 0.0)
                    {
                        m_mergedValue = value;
                        m_totalValueWeight = activation;
                    }
                    else
                    {
                        // A running weighted average: 20 at weight 0.5, then 60 at 0.5, gives a
                        // total of 1.0, a share of 0.5 and a result of 40.
                        m_totalValueWeight += activation;
                        double weightPercentage = activation / m_totalValueWeight;
                        double previousPercentage = 1.0 - weightPercentage;

                        m_mergedValue = (value * weightPercentage) + (m_mergedValue * previousPercentage);
                    }

                    break;

                case EMergeMode.ACTIVATION_HTP: // Note that this only works with activation values with a max value of 1.
                    // Activation is applied before comparing, so 80 at 0.5 (giving 40) loses to 50
                    // at 1.0.
                    value *= activation;

                    if(value > m_mergedValue)
                    {
                        m_mergedValue = value;
                    }

                    break;
            }

            m_valueUpdated = true;
        }

        /// <summary>
        /// It also reports a change when no source touched a modulated or ACTIVATION_HTP attribute
        /// whose last value is not the default, because commitValue will then return it to the
        /// default.
        /// </summary>
        public override bool IsModified
        {
            get
            { 
                return m_valueUpdated ||
                    ((m_isMasterIntensityModulated || m_mergeMode == EMergeMode.ACTIVATION_HTP) && m_lastValue != DefaultValue);
            }
        }

        /// <summary>
        /// If nothing was merged, most attributes keep their last value and return early. Modulated
        /// and ACTIVATION_HTP attributes instead fall back to the default, so they do not stay lit
        /// once their sources stop.
        /// </summary>
        public override void commitValue()
        {
            if (!m_valueUpdated)
            {
                if (m_isMasterIntensityModulated || m_mergeMode == EMergeMode.ACTIVATION_HTP)
                {
                    if (m_lastValue != DefaultValue)
                    {
                        m_mergedValue = DefaultValue;
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }

            // The added value counts only if its priority is not below the merge priority. With a
            // modulated attribute and a zero master it is dropped, so offsets cannot produce
            // output.
            if (m_addedValue != 0.0 && m_addValuePriority >= m_curPriority)
            {
                if (m_isMasterIntensityModulated && Fixture.Console.MasterIntensity == 0.0)
                {
                    m_addedValue = 0.0;
                }
                m_mergedValue += m_addedValue;
            }

            // The clamp is always 0..100 whatever LogicalMinimum and LogicalMaximum say: a result
            // of 130 commits as 100.
            double value = Constants.restrainValue(m_mergedValue, 0.0, 100.0);

            if (m_lastValue != value)
            {
                m_lastValue = value;
                invalidateDependentOutput(); // This must come before setting the reset flags below.
            }

            // Clears the per-cycle state so that the next cycle's merges start fresh.
            m_totalValueWeight = 0.0;
            m_curActivationOrder = 0;
            m_mergedValue = 0.0;
            m_addedValue = 0.0;
            m_valueUpdated = false;
            m_curPriority = m_addValuePriority = 0;
            m_curTotalPriority = m_curPriority;
        }

        private EMergeMode MergeMode
        {
            get
            {
                return m_mergeMode;
            }
        }

        #region Fields

        // Data
        readonly string m_category;
        readonly double m_defaultValue;
        readonly double m_logicalMinimum;
        readonly double m_logicalMaximum = 100.0;
        readonly string m_logicalUnit = "%";
        readonly EAttributeType m_type;

        // Merging
		readonly EMergeMode m_mergeMode;
		readonly bool m_isMasterIntensityModulated;
		Output m_dependentOutput;
		double m_totalValueWeight; // Only used in Weight mode
        double m_mergedValue;
        byte m_curPriority;
        int m_curActivationOrder; // Used for LTP mode
        int m_curTotalPriority; // Used for LTP mode
        /// <summary>
        /// Starting at Double.Epsilon makes the first commit of 0 or of the default count as a
        /// change, so the output is notified.
        /// </summary>
        double m_lastValue = Double.Epsilon;

        #endregion

        #region Private Methods

        /// <summary>
        /// Does nothing when no output is registered.
        /// </summary>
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
