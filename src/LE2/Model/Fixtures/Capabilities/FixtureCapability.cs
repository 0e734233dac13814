/*
 * Turns each capability of a fixture mode into attribute definitions and output descriptions, and
 * writes or reads capabilities as XML. A caller runs compute, which gives the capability fresh
 * lists, lets the subclass fill them through addAttribute and m_outputs, and then stamps every
 * output with the capability's BytesPerValue and MSB. NbChannels follows BytesPerValue through
 * onBytesPerValueChanged, which colour mixing overrides to multiply by its value count. save
 * writes the shared fields and then internalSave; fromXml finds the subclass from the type
 * attribute, builds it with its own constructor, then overlays the saved fields and internalLoad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LE.Model;
using LE.Model.Fixtures;
using static LE.Model.Fixtures.Attribute;

namespace LE2.Model.Fixtures.Capabilities
{
    /// <summary>
    /// What a capability adds to a fixture mode: an output to generate, either straight from one attribute (formula
    /// holds the attribute id) or through an evaluator reading several attributes, on 1 or 2 channels per value.
    /// </summary>
    public class OutputInfo
    {
        /// <summary>
        /// For a direct output this holds the attribute's formula name; it stays null when an
        /// evaluator computes the output.
        /// </summary>
        public string formula;
        public OutputEvaluator evaluator;
        public IEnumerable<string> evaluatorAttributeNames;
        /// <summary>
        /// nbChannels and msb are overwritten by FixtureCapability.compute from the capability,
        /// whatever a subclass sets here.
        /// </summary>
        public int nbChannels = 1;
        public bool msb = true;

        public OutputInfo(string attributeId)
        {
            formula = attributeId;
        }

        public OutputInfo(OutputEvaluator evaluator, IEnumerable<string> evaluatorAttributeNames)
        {
            this.evaluator = evaluator;
            this.evaluatorAttributeNames = evaluatorAttributeNames;
        }
    }

    /// <summary>
    /// A part of a fixture mode (dimmer, colour mixing, pan...): the attributes it gives the fixture, the outputs that turn
    /// them into DMX channels, and how it is written in a template file:
    /// &lt;capability type="RGB" name="RGB" bytesPerValue="1" msb="True" ... /&gt;, one element per capability.
    /// </summary>
    public abstract class FixtureCapability
    {
        /// <summary>
        /// m_originalName is set once, by the first Name assignment or by fromXml, and is not
        /// changed afterwards.
        /// </summary>
        private string m_name, m_originalName;
        private int m_bytesPerValue = 1;
        private int m_nbChannels = 1;
        private string m_prefix = "";
        protected List<AttributeInfo> m_attributes = new List<AttributeInfo>();
        protected List<OutputInfo> m_outputs = new List<OutputInfo>();

        protected FixtureCapability()
        {
            // These defaults match the ones fromXml uses when the msb or differenciatorIndex
            // attribute is missing.
            MSB = true;
            DifferenciatorIndex = -1;
        }

        /// <summary>The name shown to the user; the first one given is the capability's kind (OriginalName).</summary>
        public string Name
        {
            get { return m_name; }
            set
            {
                // Only the first assignment fills OriginalName. Subclass constructors set Name, so
                // a later rename by the user keeps OriginalName as the kind, for example "RGB".
                if (m_originalName == null) m_originalName = value;
                m_name = value;
            }
        }

        public string OriginalName
        {
            get { return m_originalName; }
        }

        public virtual bool IsNameEditable
        {
            get { return false; }
        }

        public int NbChannels
        {
            get { return m_nbChannels; }
        }

        protected void setNbChannels(int nbChannels)
        {
            m_nbChannels = nbChannels;
        }

        /// <summary>1 (8 bits) or 2 (16 bits) channels per value.</summary>
        public int BytesPerValue
        {
            get { return m_bytesPerValue; }
            set
            {
                // Setting BytesPerValue to 2 on a one-value capability makes NbChannels 2 through
                // the hook.
                m_bytesPerValue = value;
                onBytesPerValueChanged();
            }
        }

        protected virtual void onBytesPerValueChanged()
        {
            // With a single value, the channel count equals the bytes per value.
            setNbChannels(m_bytesPerValue);
        }

        /// <summary>With 16 bits: the coarse byte comes first.</summary>
        public bool MSB { get; set; }

        /// <summary>Index of this capability among those giving attributes of the same name in a mode (-1: unique).</summary>
        public short DifferenciatorIndex { get; set; }

        /// <summary>Put before the formula names of the attributes (e.g. "cap2.") when several capabilities give the same names.</summary>
        public string Prefix
        {
            // Prefix is write-only; null becomes "" so formulaName can always concatenate it.
            set { m_prefix = value ?? ""; }
        }

        protected string formulaName(string name)
        {
            // For example, prefix "cap2." and name "Color Wheel" give "cap2.colorwheel".
            return m_prefix + name.Replace(" ", "").ToLower();
        }

        protected AttributeInfo addAttribute(string name, EAttributeType type, string formulaName, double min, double max, double def, string unit)
        {
            // Each attribute takes the DifferenciatorIndex in force when compute runs, not the one
            // in force when the capability was created.
            AttributeInfo info = new AttributeInfo(name, type, formulaName, min, max, def, unit) { differenciatorIndex = DifferenciatorIndex };
            m_attributes.Add(info);
            return info;
        }

        /// <summary>The attributes and outputs this capability gives a mode.</summary>
        public void compute(out List<AttributeInfo> attributes, out List<OutputInfo> outputs)
        {
            // Fresh lists on each call keep repeated calls from accumulating entries and leave
            // lists returned by an earlier call untouched.
            m_attributes = new List<AttributeInfo>();
            m_outputs = new List<OutputInfo>();
            compute();
            foreach (OutputInfo output in m_outputs)
            {
                // Every output gets the capability's width and byte order, so subclasses never
                // need to set them.
                output.nbChannels = BytesPerValue;
                output.msb = MSB;
            }
            attributes = m_attributes;
            outputs = m_outputs;
        }

        protected abstract void compute();

        public void save(XmlNode parent)
        {
            XmlNode node = parent.createChild("capability");
            // The type is the class name without its "Capability" suffix, for example
            // RGBWCapability gives "RGBW"; fromXml appends the suffix to find the class again.
            node.setAttribute("type", GetType().Name.Substring(0, GetType().Name.Length - "Capability".Length));
            node.setAttribute("name", Name);
            node.setAttribute("originalName", OriginalName);
            node.setAttribute("bytesPerValue", BytesPerValue);
            node.setAttribute("msb", MSB);
            node.setAttribute("differenciatorIndex", (int)DifferenciatorIndex);
            internalSave(node);
        }

        protected virtual void internalSave(XmlNode node)
        {
        }

        protected virtual void internalLoad(XmlNode node)
        {
        }

        public static FixtureCapability fromXml(XmlNode node)
        {
            string type = node.getMandatoryAttributeAsString("type");
            // Only classes in this assembly and namespace can be created, and the type must derive
            // from FixtureCapability.
            Type capabilityType = typeof(FixtureCapability).Assembly.GetType(typeof(FixtureCapability).Namespace + "." + type + "Capability");
            if (capabilityType == null || !typeof(FixtureCapability).IsAssignableFrom(capabilityType))
            {
                throw new Exception("Unknown capability type: " + type);
            }
            // Passing true allows non-public constructors, such as GeneralCapability's private
            // one. The subclass constructor runs first and sets Name, so m_originalName already
            // holds the kind and becomes the default when the file has no originalName.
            FixtureCapability capability = (FixtureCapability)Activator.CreateInstance(capabilityType, true);
            capability.m_originalName = node.getOptionalAttributeAsString("originalName", capability.m_originalName);
            // The fields are set directly, bypassing the Name setter, so a saved name can differ
            // from the saved originalName; the name defaults to originalName.
            capability.m_name = node.getOptionalAttributeAsString("name", capability.m_originalName);
            // Set through the property so NbChannels is recomputed for the loaded width.
            capability.BytesPerValue = node.getOptionalAttributeAsInt("bytesPerValue", 1);
            capability.MSB = node.getOptionalAttributeAsBool("msb", true);
            capability.DifferenciatorIndex = (short)node.getOptionalAttributeAsInt("differenciatorIndex", -1);
            capability.internalLoad(node);
            return capability;
        }
    }

    /// <summary>Colour mixing on nbValues channels (times the bytes per value): hue, saturation and intensity attributes, plus an optional virtual dimmer.</summary>
    public abstract class ColorMixingCapability : FixtureCapability
    {
        private int m_nbValues;

        protected ColorMixingCapability(int nbValues)
        {
            // BytesPerValue is still 1 here, so NbChannels starts equal to nbValues.
            setNbValues(nbValues);
        }

        protected void setNbValues(int nbValues)
        {
            m_nbValues = nbValues;
            // For example, RGBW has 4 values, so at 2 bytes per value NbChannels is 8.
            setNbChannels(m_nbValues * BytesPerValue);
        }

        protected override void onBytesPerValueChanged()
        {
            setNbChannels(m_nbValues * BytesPerValue);
        }

        /// <summary>A dimmer attribute that scales the colour's intensity.</summary>
        public bool HasVirtualDimmer { get; set; }

        protected override void internalLoad(XmlNode node)
        {
            HasVirtualDimmer = node.getOptionalAttributeAsBool("virtualDimmer", false);
        }

        protected override void internalSave(XmlNode node)
        {
            // The attribute is written only when true, and internalLoad defaults to false, so
            // files without it load the same.
            if (HasVirtualDimmer) node.setAttribute("virtualDimmer", true);
        }

        protected override void compute()
        {
            List<string> names = new List<string>();
            // The list collects formula names in the order hue, saturation, intensity, and then
            // the optional dimmer; the evaluator receives them in that order.
            names.Add(addAttribute("Hue", EAttributeType.hue, formulaName("hue"), 0, 360, 0, "°").formulaName);
            names.Add(addAttribute("Saturation", EAttributeType.saturation, formulaName("saturation"), 0, 100, 0, "%").formulaName);
            names.Add(addAttribute("Intensity", EAttributeType.intensity, formulaName("intensity"), 0, 100, 0, "%").formulaName);
            if (HasVirtualDimmer)
            {
                // The dimmer defaults to 100 so the colour is at full intensity until it is
                // dimmed.
                names.Add(addAttribute("Dimmer", EAttributeType.vdimmer, formulaName("vdimmer"), 0, 100, 100, "%").formulaName);
            }
            // Subclasses add their outputs to the same list that compute() hands back to the
            // caller.
            createOutputs(names, ref m_outputs);
        }

        protected abstract void createOutputs(IEnumerable<string> evaluatorAttributeNames, ref List<OutputInfo> outputs);
    }

    /// <summary>A colour mixing capability whose output evaluator depends only on the bytes per value.</summary>
    public abstract class SimpleColorMixingCapability : ColorMixingCapability
    {
        private readonly Func<OutputEvaluator> m_evaluator8, m_evaluator16;

        protected SimpleColorMixingCapability(string name, int nbValues, Func<OutputEvaluator> evaluator8, Func<OutputEvaluator> evaluator16)
            : base(nbValues)
        {
            Name = name;
            m_evaluator8 = evaluator8;
            // When no 16-bit factory is given, the 8-bit one is used for both widths.
            m_evaluator16 = evaluator16 ?? evaluator8;
        }

        protected override void createOutputs(IEnumerable<string> evaluatorAttributeNames, ref List<OutputInfo> outputs)
        {
            // Each call creates a new evaluator, so outputs from separate compute calls never
            // share an instance.
            outputs.Add(new OutputInfo(BytesPerValue == 2 ? m_evaluator16() : m_evaluator8(), evaluatorAttributeNames));
        }
    }

    public class RGBCapability : SimpleColorMixingCapability
    {
        public RGBCapability() : base("RGB", 3, () => new RGBOutputEvaluator(), () => new RGB16OutputEvaluator()) { }
    }

    public class RBGCapability : SimpleColorMixingCapability
    {
        public RBGCapability() : base("RBG", 3, () => new RBGOutputEvaluator(), null) { }
    }

    public class GRBCapability : SimpleColorMixingCapability
    {
        public GRBCapability() : base("GRB", 3, () => new GRBOutputEvaluator(), null) { }
    }

    public class RGBWCapability : SimpleColorMixingCapability
    {
        public RGBWCapability() : base("RGBW", 4, () => new RGBWOutputEvaluator(), () => new RGBW16OutputEvaluator()) { }
    }

    public class GRBWCapability : SimpleColorMixingCapability
    {
        public GRBWCapability() : base("GRBW", 4, () => new GRBWOutputEvaluator(), () => new GRBW16OutputEvaluator()) { }
    }

    public class WRGBCapability : SimpleColorMixingCapability
    {
        public WRGBCapability() : base("WRGB", 4, () => new WRGBOutputEvaluator(), () => new WRGB16OutputEvaluator()) { }
    }

    public class RGBACapability : SimpleColorMixingCapability
    {
        public RGBACapability() : base("RGBA", 4, () => new RGBAOutputEvaluator(), () => new RGBA16OutputEvaluator()) { }
    }

    public class RGBAWCapability : SimpleColorMixingCapability
    {
        public RGBAWCapability() : base("RGBAW", 5, () => new RGBAWOutputEvaluator(), null) { }
    }

    public class RGBWACapability : SimpleColorMixingCapability
    {
        public RGBWACapability() : base("RGBWA", 5, () => new RGBWAOutputEvaluator(), null) { }
    }

    /// <summary>
    /// One attribute on one value (dimmer, gobo, zoom...): sent as it is, or scaled into the safe range, or mapped onto
    /// the value ranges (presets) of an 8-bit channel.
    /// </summary>
    public class GeneralCapability : FixtureCapability
    {
        /// <summary>
        /// This is the constructor fromXml uses through Activator. A SafeMax of 100 makes the full
        /// channel range the default.
        /// </summary>
        private GeneralCapability()
        {
            SafeMax = 100;
        }

        public GeneralCapability(string name, EAttributeType type, double def, double min, double max, string unit) : this()
        {
            Name = name;
            Type = type;
            Default = def;
            Min = min;
            Max = max;
            Unit = unit;
        }

        public override bool IsNameEditable
        {
            get { return true; }
        }

        public EAttributeType Type { get; set; }
        public double Default { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public string Unit { get; set; }

        /// <summary>Part of the channel (in %) that the attribute's 0-100% is sent to.</summary>
        public double SafeMin { get; set; }
        public double SafeMax { get; set; }

        /// <summary>Named value ranges of the channel (presets); null when it has none.</summary>
        public List<OutputRange> Ranges { get; set; }

        protected override void compute()
        {
            string id = addAttribute(Name, Type, formulaName(Name), Min, Max, Default, Unit).formulaName;
            // The output kind is chosen in order. Presets are used only at 8 bits; at 2 bytes per
            // value they are skipped. Otherwise a safe range other than 0–100, such as 10–90,
            // gives ScaleOutputEvaluator(10, 90). Otherwise the attribute is sent as it is.
            if (Ranges != null && Ranges.Count > 0 && BytesPerValue == 1)
            {
                m_outputs.Add(new OutputInfo(new OutputRangeEvaluator(Ranges), new[] { id }));
            }
            else if (SafeMin != 0 || SafeMax != 100)
            {
                m_outputs.Add(new OutputInfo(new ScaleOutputEvaluator(SafeMin, SafeMax), new[] { id }));
            }
            else
            {
                m_outputs.Add(new OutputInfo(id));
            }
        }

        protected override void internalSave(XmlNode node)
        {
            node.setAttribute("attributeType", Type.ToString());
            node.setAttribute("default", Default);
            node.setAttribute("min", Min);
            node.setAttribute("max", Max);
            // A null unit is written as an empty string.
            node.setAttribute("unit", Unit ?? "");
            node.setAttribute("safeMin", SafeMin);
            node.setAttribute("safeMax", SafeMax);
            // The ranges element is written only for a non-null list. An empty list writes an
            // empty element, which loads back as an empty, non-null list.
            if (Ranges != null)
            {
                XmlNode ranges = node.createChild("ranges");
                foreach (OutputRange range in Ranges) range.save(ranges.createChild("range"));
            }
        }

        protected override void internalLoad(XmlNode node)
        {
            // Missing attributes fall back to a user-defined attribute ranging 0–100% with default
            // 0 and the full safe range.
            Type = node.getOptionalAttributeAsEnum("attributeType", EAttributeType.userDefined);
            Default = node.getOptionalAttributeAsDouble("default", 0);
            Min = node.getOptionalAttributeAsDouble("min", 0);
            Max = node.getOptionalAttributeAsDouble("max", 100);
            Unit = node.getOptionalAttributeAsString("unit", "%");
            SafeMin = node.getOptionalAttributeAsDouble("safeMin", 0);
            SafeMax = node.getOptionalAttributeAsDouble("safeMax", 100);
            XmlNode ranges = node.getOptionalChild("ranges");
            if (ranges != null)
            {
                Ranges = new List<OutputRange>();
                // OfType<XmlElement> skips comments and whitespace nodes between the range
                // elements.
                foreach (XmlNode r in ranges.ChildNodes.OfType<XmlElement>())
                {
                    OutputRange range = new OutputRange();
                    range.load(r);
                    Ranges.Add(range);
                }
            }
        }
    }

    /// <summary>A pan or tilt movement: Max is the full course in degrees, Default the rest position in degrees (the attribute's own default is in %).</summary>
    public abstract class MovementCapability : FixtureCapability
    {
        private readonly EAttributeType m_type;

        protected MovementCapability(string name, EAttributeType type, double max)
        {
            Name = name;
            m_type = type;
            Max = max;
            // The rest position defaults to mid-course, for example 270° for a 540° pan.
            Default = max / 2;
        }

        public double Max { get; set; }
        public double Default { get; set; }

        protected override void compute()
        {
            // Default is converted to a percentage: 270 of 540 gives 50%, and a Max of 0 gives 0
            // instead of dividing by zero. The formula name comes from OriginalName, so renaming
            // the capability leaves formulas unchanged.
            string id = addAttribute(Name, m_type, formulaName(OriginalName), 0, Max, Max > 0 ? Default / Max * 100 : 0, "°").formulaName;
            m_outputs.Add(new OutputInfo(new PanTiltOutputEvaluator(), new[] { id }));
        }

        protected override void internalSave(XmlNode node)
        {
            node.setAttribute("max", Max);
            node.setAttribute("default", Default);
        }

        protected override void internalLoad(XmlNode node)
        {
            // Missing attributes keep the constructor's values, for example 540° and 270° for a
            // pan.
            Max = node.getOptionalAttributeAsDouble("max", Max);
            Default = node.getOptionalAttributeAsDouble("default", Default);
        }
    }

    public class PanCapability : MovementCapability
    {
        public PanCapability() : base("Pan", EAttributeType.pan, 540) { }
    }

    public class TiltCapability : MovementCapability
    {
        public TiltCapability() : base("Tilt", EAttributeType.tilt, 270) { }
    }
}
