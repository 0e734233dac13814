/*
 * Implements the value settings shared by master receptors bound to one fixture attribute:
 * inversion, absolute or relative mode, hue shift, output scale and an optional palette color. Raw
 * values from the grid pass through computeResultingValue or computeResultingValueRelative, which
 * clamp, invert, map through the color and rescale. Settings are saved to XML only when they
 * differ from their defaults, and load restores any missing ones to those same defaults. Each
 * setter fires its change event only when the stored value actually changes, and fade settings are
 * fixed at none and zero.
 */
using LE.Model;
using LE.Model.Fixtures;
using LE2.Model.ColorPalette;
using System;
using System.Xml;
using Attribute = LE.Model.Fixtures.Attribute;

namespace LE2.Model.Grid
{
    public abstract class MasterReceptorNoPos : Receptor
    {
        private bool m_isSelected;
        protected Attribute m_attribute;
        private SuperColor m_superColor;
        /// <summary>
        /// Scale range in percent; it defaults to 0..100 unless the attribute's output range
        /// evaluator supplies a first range.
        /// </summary>
        private double m_scaleMinimum;
        private byte m_hueShift=0;
        private bool m_isInverted;
        private double m_scaleMaximum=100.0;

        public MasterReceptorNoPos(Attribute attribute)
        {
            m_attribute = attribute;
            m_isSelected = false;

            // The constructor writes the fields directly, so no change events fire and no clamping
            // is applied to the evaluator's range.
            var outputRangeEvaluator = attribute.OutputRangeEvaluator;
            if (outputRangeEvaluator != null)
            {
                m_scaleMinimum = outputRangeEvaluator.Ranges[0].Min;
                m_scaleMaximum = outputRangeEvaluator.Ranges[0].Max;
            }
        }

        /// <summary>
        /// IsAbsolute is copied before the scales because the scale setters clamp to 0..100 in
        /// absolute mode and to -100..100 in relative mode, so the reverse order could cut a
        /// negative minimum to 0. The fade values are copied too, but this class discards them.
        /// </summary>
        public void copySettings(Receptor r)
        {
            IsInverted = r.IsInverted;
            IsAbsolute = r.IsAbsolute;
            HueShift = r.HueShift;
            ScaleMinimum = r.ScaleMinimum;
            ScaleMaximum = r.ScaleMaximum;
            SuperColor = r.SuperColor;
            FadeInMode = r.FadeInMode;
            FadeInDelay = r.FadeInDelay;
            FadeOutMode = r.FadeOutMode;
            FadeOutDelay = r.FadeOutDelay;
        }

        public override void save(XmlNode node)
        {
            try
            {
                XmlHelpers.setChildValue(node, "fixtureId", m_attribute.Fixture.Id);
                XmlHelpers.setChildValue(node, "attributeId", m_attribute.Id);
                // Only non-default values are written, and load supplies the same defaults for
                // absent children, so omitted settings read back as their defaults.
                if (IsInverted)
                    XmlHelpers.setChildValue(node, "isInverted", IsInverted);
                if (!IsAbsolute)
                    XmlHelpers.setChildValue(node, "isAbsolute", false);
                if (HueShift != 0)
                    XmlHelpers.setChildValue(node, "hueShift", (double)HueShift);
                if (ScaleMinimum != 0)
                    XmlHelpers.setChildValue(node, "scaleMinimum", ScaleMinimum);
                if (ScaleMaximum != 100.0)
                    XmlHelpers.setChildValue(node, "scaleMaximum", ScaleMaximum);
                if (SuperColor != null)
                    XmlHelpers.setChildValue(node, "colorId", SuperColor.Id);
            }
            catch (Exception e)
            {
                throw new Exception("Error saving receptor", e);
            }
        }

        /// <summary>
        /// Looks up the fixture and attribute again by the current ids; when the fixture or
        /// attribute is missing, it returns false and keeps the old attribute.
        /// </summary>
        public override bool relinkToAttribute(FixtureRegistrar registrar)
        {
            try
            {
                string fixtureID = m_attribute.Fixture.Id;
                string attributeID = m_attribute.Id;

                Fixture fixture = registrar.getFixtureById(fixtureID);
                if (fixture == null)
                    return false;

                try
                {
                    m_attribute = fixture.getAttributeById(attributeID);
                }
                catch (NotFoundException)
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                throw new Exception("Error loading receptor", e);
            }
        }

        public override void load(XmlNode node, GridSimulation simulation)
        {
            IsInverted = XmlHelpers.getOptionalChildAsBool(node, "isInverted", false);
            // IsAbsolute is set before the scales so that their clamping range matches the loaded
            // mode.
            IsAbsolute = XmlHelpers.getOptionalChildAsBool(node, "isAbsolute", true);
            HueShift = (byte)XmlHelpers.getOptionalChildAsInt(node, "hueShift", 0);
            ScaleMinimum = XmlHelpers.getOptionalChildAsDouble(node, "scaleMinimum", 0);
            ScaleMaximum = XmlHelpers.getOptionalChildAsDouble(node, "scaleMaximum", 100);
            // Without a colorId the color is cleared, not left as it was.
            string colorId = XmlHelpers.getOptionalChildAsString(node, "colorId", null);
            if (colorId != null)
                SuperColor = simulation.Console.ColorPaletteManager.getColorById(colorId);
            else
                SuperColor = null;
        }

        /// <summary>
        /// Resets only inversion and scale; absolute mode, hue shift and color keep their values.
        /// </summary>
        public override void useDefaultConfig()
        {
            IsInverted = false;
            ScaleMinimum = 0;
            ScaleMaximum = 100;
        }

        public override bool IsSelected
        {
            get
            {
                return m_isSelected;
            }
            set
            {
                if (value != m_isSelected)
                {
                    m_isSelected = value;
                    fireSelected();
                }
            }
        }

        public override Attribute Attribute
        {
            get
            {
                return m_attribute;
            }
        }

        public override double ScaleMinimum
        {
            get
            {
                return m_scaleMinimum;
            }
            set
            {
                // Clamps to 0..100 in absolute mode and to -100..100 in relative mode, then fires
                // only on an actual change; the minimum is not checked against the maximum.
                if(IsAbsolute)
                    value = Constants.restrainValue(value, 0, 100);
                else
                    value = Constants.restrainValue(value, -100, 100);
                if (value != m_scaleMinimum)
                {
                    m_scaleMinimum = value;
                    fireOnScaleMinimumChanged(value);
                }
            }
        }

        public override double ScaleMaximum
        {
            get
            {
                return m_scaleMaximum;
            }
            set
            {
                if (IsAbsolute)
                    value = Constants.restrainValue(value, 0, 100);
                else
                    value = Constants.restrainValue(value, -100, 100);
                if (value != m_scaleMaximum)
                {
                    m_scaleMaximum = value;
                    fireOnScaleMaximumChanged(value);
                }
            }
        }

        public override bool IsInverted
        {
            get
            {
                return m_isInverted;
            }
            set
            {
                if (m_isInverted != value)
                {
                    m_isInverted = value;
                    fireOnInvertedChanged(value);
                }
            }
        }

        public override byte HueShift
        {
            get
            {
                return m_hueShift;
            }
            set
            {
                if (m_hueShift != value)
                {
                    m_hueShift = value;
                    fireOnHueShiftChanged(value);
                }
            }
        }

        /// <summary>
        /// Steps, in order: clamp to 0..100, invert, map through the color if one is set, add the
        /// hue shift modulo 100, and rescale into the scale range only when no color is set.
        /// Example without a color: 30 inverted gives 70, a hue shift of 40 gives 110 % 100 = 10,
        /// and scale 20..60 gives 10 / 100 * 40 + 20 = 24.
        /// </summary>
        public override double computeResultingValue(double value)
        {
            // restrain
            if (value > 100)
                value = 100;
            else if (value < 0)
                value = 0;

            // take inverted into account
            if (m_isInverted)
            {
                value = 100 - value;
            }

            // take colors into account
            SuperColor color = m_superColor;
            if (color != null)
            {
                // A hue attribute receives the color's hue at that fraction divided by 3.6, so 360
                // maps to 100; saturation and every other type receive the color's fraction times
                // 100.
                if (m_attribute.Type == Attribute.EAttributeType.hue)
                {
                    value = color.hueAt(value / 100) / 3.6;
                }
                else if (m_attribute.Type == Attribute.EAttributeType.saturation)
                {
                    value = color.saturationAt(value / 100) * 100;
                }
                else
                {
                    value = color.intensityAt(value / 100) * 100;
                }
            }

            // take HueShift into account
            if (m_hueShift != 0)
            {
                // The hue shift applies to every attribute type, not just hue, and wraps at 100.
                value = (value + m_hueShift) % 100.0;
            }

            // take scales into account
            if (color == null)
            {
                // With a color set the scale range is skipped, so the color's output passes
                // through unscaled.
                value = value / 100 * (m_scaleMaximum - m_scaleMinimum) + (m_scaleMinimum);
            }

            return value;
        }

        /// <summary>
        /// Same clamp and inversion, but with no color or hue shift; the scale range may be
        /// negative here, e.g. scale -50..50 turns 25 into 0.25 * 100 - 50 = -25.
        /// </summary>
        public override double computeResultingValueRelative(double value)
        {
            // restrain
            if (value > 100)
                value = 100;
            else if (value < 0)
                value = 0;

            // take inverted into account
            if (m_isInverted)
            {
                value = 100 - value;
            }

            // take scales into account
            value = value / 100 * (m_scaleMaximum - m_scaleMinimum) + (m_scaleMinimum);

            return value;
        }

        public override SuperColor SuperColor
        {
            get
            {
                return m_superColor;
            }
            set
            {
                // Compares references, so assigning an equal but distinct color object still
                // counts as a change.
                if ((object)m_superColor != (object)value)
                {
                    m_superColor = value;
                    fireOnSuperColorChanged(m_superColor);
                }
            }
        }

        /// <summary>
        /// Fade settings are fixed: the getters return none or 0, and the setters discard the
        /// value.
        /// </summary>
        public override GridSimulation.EFadeMode FadeInMode
        {
            get
            {
                return GridSimulation.EFadeMode.none;
            }
            set
            {
            }
        }

        public override double FadeInDelay
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        public override GridSimulation.EFadeMode FadeOutMode
        {
            get
            {
                return GridSimulation.EFadeMode.none ;
            }
            set
            {
            }
        }

        public override double FadeOutDelay
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }
    }
}
