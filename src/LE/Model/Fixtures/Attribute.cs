/*
 * Abstract base for one controllable channel of a fixture. setup binds it to exactly one Fixture,
 * derives its Position and Name from that fixture, and re-derives them whenever the fixture raises
 * IdChange or PositionChange; the attribute then raises its own PositionChange and NameChange
 * events. Subclasses supply type, range, color and merge behaviour. Values are fed in through
 * mergeValue and addValue and then applied by commitValue, which resets the per-cycle state.
 * addValue's running sum lives in protected fields that subclasses read and reset. A static table,
 * filled once by the static constructor, maps attribute types to display colors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;



namespace LE.Model.Fixtures
{
    using Color = System.Windows.Media.Color;
    /// <summary>
    /// Key, FixtureModel, FixtureOffset's setter and the Name and Position updates all dereference
    /// the fixture, so setup must run before any of them.
    /// </summary>
    public abstract class Attribute
    {
        #region Types

        /// <remarks>
        /// When you need to add a new AttributeType, do NOT forget to do the following:
        /// - Add a constant for this property in Constants.cs of the lightengine_v2.dll dependency
        /// - Recompile the dll
        /// - From this repo, replace the dll by the new compiled version
        /// </remarks>
        /// <summary>
        /// This enum represents all the attribute types Live Edit supports.
        /// </summary>
        public enum EAttributeType
        {
            /// <summary>
            /// unknown, userDefined, effectDimmable, fade and fadeAndFlash get no entry in the
            /// color table, so GenericAttribute.Color falls back to olive for them.
            /// </summary>
            unknown,
            dimmer,
            vdimmer,
            intensity,
            hue,
            saturation,
            red,
            green,
            blue,
            pan,
            tilt,
            color,
            gobo,
            goboRot,
            focus,
            shutter,
            effect,
			prism,
			frost,
			iris,
			zoom,
            userDefined,
            itemActivation,
			itemSpeed,
			effectDimmable,
			slider,
			fade,
			fadeAndFlash,
        }

        /// <summary>
        /// Holds one entry of m_definedAttributeTypes: a type paired with the color used to display
        /// attributes of that type.
        /// </summary>
        protected class AttributeTypeInfo
        {
            public EAttributeType type;
            public Color color;

            public AttributeTypeInfo(EAttributeType type, Color color)
            {
                this.type = type;
                this.color = color;
            }
        }

        /// <summary>
        /// Chooses how GenericAttribute.mergeValue combines values from several sources before
        /// commitValue applies the result.
        /// </summary>
        public enum EMergeMode
        {
            HTP, // Highest takes precedence
            LTP, // Last takes precedence
            HUE,
            ACTIVATION_WEIGHT, // The activation value is added to the weight.
            ACTIVATION_HTP // Input values are multiplied by the activation value then merged using HTP.
        }

        #endregion

        /// <summary>
        /// Shared by every subclass. GenericAttribute looks entries up with TryGetValue, while
        /// HueAttribute indexes the hue key directly.
        /// </summary>
        protected static Dictionary<EAttributeType, AttributeTypeInfo> m_definedAttributeTypes = new Dictionary<EAttributeType, AttributeTypeInfo>();
        /// <summary>
        /// The static constructor runs once before the type is first used, so the table is filled
        /// before any Color getter reads it.
        /// </summary>
        static Attribute()
        {
            defineAttributeTypes();
        }


        public delegate void NameChangeHandler(string name);
        public delegate void PositionChangeHandler(int position);

        /// <summary>
        /// A differenciatorIndex of -1 adds no suffix to Name; any other value adds a one-based
        /// number.
        /// </summary>
        public Attribute(string id, short differenciatorIndex)
        {
            m_id = id;
            m_differenciatorIndex = differenciatorIndex;
        }


        /// <summary>
        /// Binding happens only once. A second call with the same fixture returns without doing
        /// anything, and a call with a different fixture throws. The event subscriptions come
        /// before the first updatePosition and updateFormulaName, so later id or position changes
        /// on the fixture keep this attribute in step.
        /// </summary>
        public virtual void setup(Fixture fixture)
        {
            if (m_fixture != null)
            {
                if (fixture != m_fixture)
                {
                    throw new Exception("Attribute already initialized but with another fixture! Current fixture: " + m_fixture.Id);
                }

                return;
            }

            m_fixture = fixture;
            m_fixture.IdChange += fixture_IdChange;
            m_fixture.PositionChange += m_fixture_PositionChange;
            updatePosition();

            updateFormulaName();
        }


        // Property data

        #region Properties

        public Fixture Fixture
        {
            get
            {
                return m_fixture;
            }
        }

        public string Id
        {
            get
            {
                return m_id;
            }
        }

        /// <summary>
        /// Joins the fixture id and the offset with a fixed separator, e.g. fixture "F1" with
        /// offset 3 gives "F1###3". It throws if setup has not run yet.
        /// </summary>
        public string Key
        {
            get
            {
                return m_fixture.Id + "###" + m_fixtureOffset;
            }
        }

        public abstract void registerDependentOutput(Output output);


        #region Editable

        /// <summary>
        /// Setting the offset recomputes Position, which in turn raises PositionChange.
        /// </summary>
        public short FixtureOffset
        {
            get
            {
                return m_fixtureOffset;
            }

            set
            {
                m_fixtureOffset = value;
                updatePosition();
            }
        }

        public event PositionChangeHandler PositionChange;
        /// <summary>
        /// The event fires on every assignment, even when the value is unchanged.
        /// </summary>
        public int Position
        {
            get
            {
                return m_position;
            }

            set
            {
                m_position = value;
                if(PositionChange != null)
                {
                    PositionChange(value);
                }
            }
        }

        public abstract bool IsInverted
        {
            get;
            set;
        }

        public event NameChangeHandler NameChange;
        /// <summary>
        /// Like Position, this raises NameChange on every assignment, including a repeated value.
        /// </summary>
        public string Name
        {
            get
            {
                return m_name;
            }

            set
            {
                m_name = value;
                if(NameChange != null)
                {
                    NameChange(value);
                }
            }
        }

        public abstract double OffsetDegrees
        {
            get;
            set;
        }

        public abstract double MonitorOffsetDegrees
        {
            get;
            set;
        }

        public abstract LE2.Model.Fixtures.OutputRangeEvaluator OutputRangeEvaluator
        {
            get;
        }

        #endregion


        public string FixtureModel
        {
            get
            {
                return m_fixture.Name;
            }
        }

        public abstract Color Color { get; }

        public abstract EAttributeType Type
        {
            get;
        }


        public abstract string Category { get; }
        public abstract double DefaultValue { get; }
        public abstract double LogicalMinimum { get; }
        public abstract double LogicalMaximum { get; }
        public abstract string LogicalUnit { get; }

        /// <summary>
        /// The stored index is zero-based and the suffix is one-based: index 0 yields "1", so
        /// fixture "F1" gets Name "F11". Index -1 yields no suffix.
        /// </summary>
        private string Differenciator
        {
            get
            {
                if (m_differenciatorIndex == -1)
                {
                    return "";
                }
                return string.Format("{0}", m_differenciatorIndex + 1);
            }
        }

        public short DifferenciatorIndex
        {
            get
            {
                return m_differenciatorIndex;
            }
        }

        #endregion

        // Data treatment methods

        #region Merging

        public abstract double Value { get; }

        /// <summary>
        /// Builds a running sum of activation-weighted offsets, kept apart from the merged value;
        /// commitValue later adds it on top. When a higher priority arrives, the sum so far is
        /// scaled by (1 − activation). Example: a sum of 10 at priority 1, then addValue(20, 0.5,
        /// 2), gives 10 × 0.5 = 5, plus 20 × 0.5 = 10, for a total of 15.
        /// </summary>
        public void addValue(double value, double activation, byte priority)
        {
            if (priority > m_addValuePriority)
            {
                m_addedValue = (1.0 - activation) * m_addedValue; // If addValue is called with a given priority before all values from attributes with a lower priority have been called
                m_addValuePriority = priority;
            }
            value *= activation;
            m_addedValue += value;
            m_valueUpdated = true; // So that the merge mode isn't reset when commitValue is called
        }

        /// <summary>
        /// Combines one source's value into this cycle's result according to priority and
        /// activation. Implementations must set m_valueUpdated so that commitValue applies the
        /// result.
        /// </summary>
        public abstract void mergeValue(double value, double activation, byte priority, int positionPriority, int activationOrder);

        public abstract bool IsModified { get;  }

        /// <summary>
        /// Turns this cycle's merged and added values into Value, notifies the output if the value
        /// changed, and clears the per-cycle fields.
        /// </summary>
        public abstract void commitValue();

        #endregion

        public override string ToString()
        {
            return Id;
        }

        private void updatePosition()
        {
            // Groups each fixture's attributes in blocks of 1000, e.g. fixture position 4 with
            // offset 12 gives 4012. Offsets of 1000 or more would reach into the next fixture's
            // block.
            this.Position = m_fixture.Position * 1000 + this.FixtureOffset;
        }

        private void updateFormulaName()
        {
            Name = this.Fixture.Id + Differenciator;
        }

        /// <summary>
        /// Keeps Name current when the fixture's id changes.
        /// </summary>
        private void fixture_IdChange(Fixture fixture)
        {
            updateFormulaName();
        }

        /// <summary>
        /// Keeps Position current when the fixture moves.
        /// </summary>
        private void m_fixture_PositionChange(Fixture fixture)
        {
            updatePosition();
        }


		#region DefinedTypes
		/// <summary>
		/// The Count check returns early once the table is filled, so a repeated call cannot make
		/// Dictionary.Add throw on a duplicate key.
		/// </summary>
		private static void defineAttributeTypes()
        {
			if(m_definedAttributeTypes.Count != 0)
			{
				return;
			}

            m_definedAttributeTypes.Add(EAttributeType.dimmer, new AttributeTypeInfo(EAttributeType.dimmer, Colors.Yellow));
            m_definedAttributeTypes.Add(EAttributeType.vdimmer, new AttributeTypeInfo(EAttributeType.vdimmer, Colors.Yellow));
            m_definedAttributeTypes.Add(EAttributeType.intensity, new AttributeTypeInfo(EAttributeType.intensity, Colors.White));
            m_definedAttributeTypes.Add(EAttributeType.hue, new AttributeTypeInfo(EAttributeType.hue, Colors.HotPink));
            m_definedAttributeTypes.Add(EAttributeType.saturation, new AttributeTypeInfo(EAttributeType.saturation, Colors.IndianRed));
            m_definedAttributeTypes.Add(EAttributeType.red, new AttributeTypeInfo(EAttributeType.red, Colors.Red));
            m_definedAttributeTypes.Add(EAttributeType.green, new AttributeTypeInfo(EAttributeType.green, Colors.Green));
            m_definedAttributeTypes.Add(EAttributeType.blue, new AttributeTypeInfo(EAttributeType.blue, Colors.Blue));
            m_definedAttributeTypes.Add(EAttributeType.pan, new AttributeTypeInfo(EAttributeType.pan, Color.FromRgb(0, 255, 174)));
            m_definedAttributeTypes.Add(EAttributeType.tilt, new AttributeTypeInfo(EAttributeType.tilt, Color.FromRgb(153, 255, 0)));
            m_definedAttributeTypes.Add(EAttributeType.color, new AttributeTypeInfo(EAttributeType.color, Colors.Pink));
            m_definedAttributeTypes.Add(EAttributeType.effect, new AttributeTypeInfo(EAttributeType.effect, Colors.Maroon));
            m_definedAttributeTypes.Add(EAttributeType.prism, new AttributeTypeInfo(EAttributeType.prism, Colors.Bisque));
            m_definedAttributeTypes.Add(EAttributeType.frost, new AttributeTypeInfo(EAttributeType.frost, Colors.Orange));
            m_definedAttributeTypes.Add(EAttributeType.shutter, new AttributeTypeInfo(EAttributeType.shutter, Colors.Black));
            m_definedAttributeTypes.Add(EAttributeType.focus, new AttributeTypeInfo(EAttributeType.focus, Colors.Gold));
            m_definedAttributeTypes.Add(EAttributeType.iris, new AttributeTypeInfo(EAttributeType.iris, Color.FromRgb(0, 199, 255)));
            m_definedAttributeTypes.Add(EAttributeType.zoom, new AttributeTypeInfo(EAttributeType.zoom, Colors.BlueViolet));
            m_definedAttributeTypes.Add(EAttributeType.gobo, new AttributeTypeInfo(EAttributeType.gobo, Colors.Red));
            m_definedAttributeTypes.Add(EAttributeType.goboRot, new AttributeTypeInfo(EAttributeType.goboRot, Colors.Tomato));
            m_definedAttributeTypes.Add(EAttributeType.itemActivation, new AttributeTypeInfo(EAttributeType.itemActivation, Color.FromRgb(175, 5, 255)));
            m_definedAttributeTypes.Add(EAttributeType.itemSpeed, new AttributeTypeInfo(EAttributeType.itemSpeed, Color.FromRgb(95, 2, 255)));
            // Lookups use the slider key and read only the color, so a slider attribute shows the
            // same purple as itemActivation.
            m_definedAttributeTypes.Add(EAttributeType.slider, new AttributeTypeInfo(EAttributeType.itemActivation, Color.FromRgb(175, 5, 255)));
        }

        #endregion

        #region Fields & Members

        // Data members
        private readonly string m_id;
        private readonly short m_differenciatorIndex = -1;
        private string m_name;
        private short m_fixtureOffset;

        // Fixture & Position
        private Fixture m_fixture;
        private int m_position;

        // Values
        protected bool m_valueUpdated = true;
        /// <summary>
        /// Priority of the sources now summed in m_addedValue; it is compared against the merge
        /// priority in commitValue.
        /// </summary>
        protected byte m_addValuePriority;
        /// <summary>
        /// Activation-weighted sum from addValue, added to the merged value when it is committed.
        /// </summary>
        protected double m_addedValue;

        #endregion
    }
}
