/*
 * Defines the base of grid receptors: the events raised when their settings or position change,
 * the evaluated value, and scale-editing helpers that act through the abstract setting properties.
 * m_value holds the last evaluated output in the 0..100 or -100..100 range of the current mode,
 * with double.MinValue meaning not evaluated. LogicalValue rescales it into the attribute's
 * logical range. Subclasses supply the attribute link, the settings, the position handling and the
 * evaluation.
 */
using LE.Model;
using LE.Model.Fixtures;
using LE2.Model.ColorPalette;
using System;
using Attribute = LE.Model.Fixtures.Attribute;

namespace LE2.Model.Grid
{
    public abstract class Receptor : GridItem
    {
        public event SelectedChangedHandler Selected;
        public event OnScaleMinimumChangedHandler OnScaleMinimumChanged;
        public event OnScaleMaximumChangedHandler OnScaleMaximumChanged;
        public event OnInvertedChangedHandler OnInvertedChanged;
        public event OnHueShiftChangedHandler OnHueShiftChanged;
        public event OnSuperColorChangedHandler OnSuperColorChanged;
        public delegate void SelectedChangedHandler(Receptor receptor);
        public delegate void OnScaleMinimumChangedHandler(double value);
        public delegate void OnScaleMaximumChangedHandler(double value);
        public delegate void OnInvertedChangedHandler(bool value);
        public delegate void OnHueShiftChangedHandler(byte value);
        public delegate void OnSuperColorChangedHandler(SuperColor color);
        public delegate void OnPositionChangedHandler(Receptor receptor, IntPoint newValue, IntPoint oldValue);
        public delegate bool OnPreviewPositionChangedHandler(Receptor receptor, IntPoint newValue);

        public event OnPreviewPositionChangedHandler PreviewPositionChanged;
        public event OnPositionChangedHandler PositionChanged;

        /// <summary>
        /// double.MinValue marks that there is no current value, and LogicalValue passes it through
        /// unchanged.
        /// </summary>
        protected double m_value = double.MinValue;

        /// <summary>
        /// Scales the range's half-width around its midpoint, e.g. 40..60 with mult 2 gives mid 50
        /// and half-width 20, so 30..70. A collapsed range that is being enlarged gets half-width 1
        /// so it can grow from zero. Both ends are clamped to the mode's range.
        /// </summary>
        public void multiplyScales(double mult)
        {
            double min = ScaleMinimum;
            double max = ScaleMaximum;
            double mid = (min + max) / 2;
            double height = (max - min) / 2 * mult;
            if (height < 0.01 && mult > 1)
                height = 1;
            ScaleMinimum = Constants.restrainValue(mid - height, IsAbsolute ? 0 : -100, 100);
            ScaleMaximum = Constants.restrainValue(mid + height, IsAbsolute ? 0 : -100, 100);
        }

        /// <summary>
        /// Shifts both ends, and if clamping shrank the width, moves the other end back to restore
        /// it when that fits. Example in absolute mode, 80..95 with offset 10: clamping gives
        /// 90..100, width 10 is less than 15, and 90 + 15 exceeds 100, so min becomes 100 - 15 =
        /// 85, giving 85..100.
        /// </summary>
        public void offsetScales(double offset)
        {
            double min = ScaleMinimum;
            double max = ScaleMaximum;
            double height = max - min;
            double lower = IsAbsolute ? 0 : -100;
            min = Constants.restrainValue(min + offset, lower, 100);
            max = Constants.restrainValue(max + offset, lower, 100);
            if (max - min < height)
            {
                if (min + height <= 100)
                {
                    max = min + height;
                }
                else if (max - height >= lower)
                {
                    min = max - height;
                }
            }
            ScaleMinimum = min;
            ScaleMaximum = max;
        }
        
        public event EventHandler FadeChanged;

        public Receptor()
        {
        }

        public virtual void load(System.Xml.XmlNode node, GridSimulation simulation)
        {
        }

        public virtual void evaluateAsNotActivated(bool isGridDeactivated)
        {
            // Clears the value whatever isGridDeactivated is.
            m_value = double.MinValue;
        }

        public override bool CanManuallyChangePositionX
        {
            get
            {
                return true;
            }
        }
        
        public override bool CanManuallyChangePositionY
        {
            get
            {
                return true;
            }
        }

        /// the actual value of the master (directly influence the master attribute value)
        public double Value
        {
            get
            {
                return m_value;
            }
        }

        public double LogicalValue
        {
            get
            {
                if (m_value == double.MinValue)
                    return m_value;
                // Maps from 0..100 (absolute) or -100..100 (relative) onto
                // LogicalMinimum..LogicalMaximum through Constants.scale.
                return Constants.scale(m_value, IsAbsolute ? 0 : -100, 100, LogicalMinimum, LogicalMaximum);
            }
        }

        public double LogicalMinimum
        {
            get
            {
                // In relative mode the range is symmetric around zero with the width of the
                // attribute's logical range, e.g. an attribute of 0..255 gives -255..255.
                if (!IsAbsolute)
                {
                    return -Attribute.LogicalMaximum + Attribute.LogicalMinimum;
                }
                else
                {
                    return Attribute.LogicalMinimum;
                }
            }
        }

        public double LogicalMaximum
        {
            get
            {
                if (!IsAbsolute)
                {
                    return Attribute.LogicalMaximum - Attribute.LogicalMinimum;
                }
                else
                {
                    return Attribute.LogicalMaximum;
                }
            }
        }

        bool m_isAbsolute = true;
        public event EventHandler<bool> IsAbsoluteChanged;

        /// <summary>
        /// This setter does not reclamp the existing scale values; only later scale assignments use
        /// the new mode's bounds.
        /// </summary>
        public virtual bool IsAbsolute
        {
            get
            {
                return m_isAbsolute;
            }
            set
            {
                if (m_isAbsolute != value)
                {
                    m_isAbsolute = value;
                    IsAbsoluteChanged?.Invoke(this, m_isAbsolute);
                }
            }
        }

        public abstract void save(System.Xml.XmlNode node);
        public abstract bool relinkToAttribute(FixtureRegistrar registrar);
        public abstract void useDefaultConfig();
        public virtual bool isLinkedTo(Receptor receptor)
        {
            return false;
        }
        public abstract Attribute Attribute
        {
            get;
        }
        public abstract double ScaleMinimum
        {
            get;
            set;
        }
        public abstract double ScaleMaximum
        {
            get;
            set;
        }
        public abstract bool IsInverted
        {
            get;
            set;
        }
        public abstract SuperColor SuperColor
        {
            get;
            set;
        }
        public abstract GridSimulation.EFadeMode FadeInMode
        {
            get;
            set;
        }
        public abstract double FadeInDelay
        {
            get;
            set;
        }

        public abstract GridSimulation.EFadeMode FadeOutMode
        {
            get;
            set;
        }

        public abstract double FadeOutDelay
        {
            get;
            set;
        }

        public abstract byte HueShift
        {
            get;
            set;
        }

        public abstract void evaluate(double value, double activation, int activationOrder, byte priority);
        public abstract double computeResultingValue(double value);
        public abstract double computeResultingValueRelative(double value);

        /// <summary>
        /// Raised after the position has been stored, with the previous position passed for
        /// comparison.
        /// </summary>
        public void firePositionChanged(IntPoint newValue, IntPoint oldValue)
        {
            if (PositionChanged != null)
                PositionChanged(this, newValue, oldValue);
        }

        protected void fireFadeChanged()
        {
            FadeChanged?.Invoke(this, EventArgs.Empty);
        }

        protected void fireSelected()
        {
            if (Selected != null)
                Selected(this);
        }

        protected void fireOnScaleMinimumChanged(double value)
        {
            if (OnScaleMinimumChanged != null)
                OnScaleMinimumChanged(value);
        }

        protected void fireOnScaleMaximumChanged(double value)
        {
            if (OnScaleMaximumChanged != null)
                OnScaleMaximumChanged(value);
        }

        protected void fireOnInvertedChanged(bool value)
        {
            if (OnInvertedChanged != null)
                OnInvertedChanged(value);
        }

        protected void fireOnHueShiftChanged(byte value)
        {
            if (OnHueShiftChanged != null)
                OnHueShiftChanged(value);
        }

        protected void fireOnSuperColorChanged(SuperColor value)
        {
            if (OnSuperColorChanged != null)
                OnSuperColorChanged(value);
        }

        /// <summary>
        /// True only when a handler is attached and the delegate returns true; with several
        /// handlers, the last one's result decides. MasterReceptor treats true as cancelling the
        /// move.
        /// </summary>
        protected bool firePreviewPositionChanged(IntPoint newValue)
        {
            return (PreviewPositionChanged != null && PreviewPositionChanged(this, newValue));
        }

        /// <summary>
        /// Stores a position without raising preview or change events; MasterReceptor also
        /// recomputes PositionPriority here.
        /// </summary>
        public abstract void rawSetPosition(IntPoint newPosition);
        public abstract ushort PositionPriority
        {
            get;
        }
    }
}
