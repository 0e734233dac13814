/*
 * Defines fixture capabilities that choose the evaluator which turns a fixture's attributes into
 * DMX channel values, plus a plain attribute descriptor. Each color-mixing capability passes its
 * component count to the base constructor and sets its Name. Its createOutputs then adds one
 * OutputInfo to m_outputs. Where both exist, it picks an 8-bit or 16-bit evaluator from
 * BytesPerValue. HSV also changes its value count on load and its channel count after compute when
 * values are 16-bit. FixedCapability holds one number, round-trips it through a "value" XML
 * attribute and emits it through an evaluator that reads no attributes.
 */
using LE.Model.Fixtures;
using static LE.Model.Fixtures.Attribute;
using System;
using System.Collections.Generic;
using System.Xml;
using LE.Model;


namespace LE2.Model.Fixtures.Capabilities
{
    /// <summary>
    /// Mutable descriptor of one attribute: names, unit, min/max/default range, type and merge
    /// mode. Neither constructor sets isIntensityModulated, which stays false, or
    /// differenciatorIndex, which stays at its -1 initializer.
    /// </summary>
    public class AttributeInfo
    {
        public string name;
        public string formulaName;
        public string unit;
        public double min;
        public double max;
        public double def;
        public EAttributeType type;
        public EMergeMode mergeMode = EMergeMode.LTP;
        public bool isIntensityModulated;
        public short differenciatorIndex = -1;

        /// <summary>
        /// Leaves mergeMode at its LTP initializer; use the other overload to pick a different
        /// merge mode.
        /// </summary>
        public AttributeInfo(string name, EAttributeType type, string formulaName, double min, double max, double def, string unit)
        {
            this.name = name;
            this.type = type;
            this.formulaName = formulaName;
            this.min = min;
            this.max = max;
            this.def = def;
            this.unit = unit;
        }
        
        public AttributeInfo(string name, EAttributeType type, string formulaName, double min, double max, double def, string unit, EMergeMode mergeMode)
        {
            this.name = name;
            this.type = type;
            this.formulaName = formulaName;
            this.min = min;
            this.max = max;
            this.def = def;
            this.unit = unit;
            this.mergeMode = mergeMode;
        }
    }

    /// <summary>
    /// Output layout depends on BytesPerValue: three single-byte channels, or a 16-bit hue pair
    /// followed by single saturation and value bytes.
    /// </summary>
    public class HSVCapability : ColorMixingCapability
    {
        public HSVCapability() : base(3)
        {
            Name = "HSV";
        }

        /// <summary>
        /// Base loading runs first so BytesPerValue is known. One byte per value keeps three
        /// values; any other width declares two values instead of three.
        /// </summary>
        protected override void internalLoad(XmlNode node)
        {
            base.internalLoad(node);
            if (BytesPerValue == 1)
            {
                setNbValues(3);
            }
            else
            {
                setNbValues(2);
            }
        }

        /// <summary>
        /// Only m_outputs is filled; the ref outputs list is not touched.
        /// </summary>
        protected override void createOutputs(IEnumerable<string> evaluatorAttributeNames, ref List<OutputInfo> outputs)
        {
            if (BytesPerValue == 1)
            {
                m_outputs.Add(new OutputInfo(new HSVOutputEvaluator(), evaluatorAttributeNames));
            }
            else
            {
                // Four channels match H16SVOutputEvaluator, which writes hue from the start
                // address and then saturation at +2 and value at +3.
                setNbChannels(4);
                m_outputs.Add(new OutputInfo(new H16SVOutputEvaluator(), evaluatorAttributeNames));
            }
        }

        /// <summary>
        /// The 16-bit channel count is set again after base.compute, so four channels hold even if
        /// the base computation assigns a different count.
        /// </summary>
        protected override void compute()
        {
            base.compute();
            if (BytesPerValue == 2)
            {
                setNbChannels(4);
            }
        }
    }

    public class HSLCapability : ColorMixingCapability
    {
        public HSLCapability() : base(3)
        {
            Name = "HSL";
        }

        /// <summary>
        /// BytesPerValue 2 selects the evaluator that writes hue, saturation and luminance at
        /// offsets 0, 2 and 4; any other width uses the 8-bit evaluator.
        /// </summary>
        protected override void createOutputs(IEnumerable<string> evaluatorAttributeNames, ref List<OutputInfo> outputs)
        {
            if (BytesPerValue == 2)
            {
                m_outputs.Add(new OutputInfo(new HSL16OutputEvaluator(), evaluatorAttributeNames));
            }
            else
            {
                m_outputs.Add(new OutputInfo(new HSLOutputEvaluator(), evaluatorAttributeNames));
            }
        }
    }

    /// <summary>
    /// Fixed 8-bit evaluator with no 16-bit branch; the same holds for BRG, CMY, CYM and GBR below.
    /// </summary>
    public class BGRCapability : ColorMixingCapability
    {
        public BGRCapability() : base(3)
        {
            Name = "BGR";
        }

        protected override void createOutputs(IEnumerable<string> evaluatorAttributeNames, ref List<OutputInfo> outputs)
        {
            m_outputs.Add(new OutputInfo(new BGROutputEvaluator(), evaluatorAttributeNames));
        }
    }

    public class BRGCapability : ColorMixingCapability
    {
        public BRGCapability() : base(3)
        {
            Name = "BRG";
        }

        protected override void createOutputs(IEnumerable<string> evaluatorAttributeNames, ref List<OutputInfo> outputs)
        {
            m_outputs.Add(new OutputInfo(new BRGOutputEvaluator(), evaluatorAttributeNames));
        }
    }

    public class CMYCapability : ColorMixingCapability
    {
        public CMYCapability() : base(3)
        {
            Name = "CMY";
        }

        protected override void createOutputs(IEnumerable<string> evaluatorAttributeNames, ref List<OutputInfo> outputs)
        {
            m_outputs.Add(new OutputInfo(new CMYOutputEvaluator(), evaluatorAttributeNames));
        }
    }

    public class CYMCapability : ColorMixingCapability
    {
        public CYMCapability() : base(3)
        {
            Name = "CYM";
        }

        protected override void createOutputs(IEnumerable<string> evaluatorAttributeNames, ref List<OutputInfo> outputs)
        {
            m_outputs.Add(new OutputInfo(new CYMOutputEvaluator(), evaluatorAttributeNames));
        }
    }

    public class GBRCapability : ColorMixingCapability
    {
        public GBRCapability() : base(3)
        {
            Name = "GBR";
        }

        protected override void createOutputs(IEnumerable<string> evaluatorAttributeNames, ref List<OutputInfo> outputs)
        {
            m_outputs.Add(new OutputInfo(new GBROutputEvaluator(), evaluatorAttributeNames));
        }
    }

    public class RBGWCapability : ColorMixingCapability
    {
        public RBGWCapability() : base(4)
        {
            Name = "RBGW";
        }

        /// <summary>
        /// The 16-bit evaluator writes four values at offsets 0, 2, 4 and 6 in red, blue, green,
        /// white order, with white split off from the color.
        /// </summary>
        protected override void createOutputs(IEnumerable<string> evaluatorAttributeNames, ref List<OutputInfo> outputs)
        {
            if (BytesPerValue == 2)
            {
                m_outputs.Add(new OutputInfo(new RBGW16OutputEvaluator(), evaluatorAttributeNames));
            }
            else
            {
                m_outputs.Add(new OutputInfo(new RBGWOutputEvaluator(), evaluatorAttributeNames));
            }
        }
    }

    public class RGWBCapability : ColorMixingCapability
    {
        public RGWBCapability() : base(4)
        {
            Name = "RGWB";
        }
        
        /// <summary>
        /// The 16-bit evaluator places white third, at +4, and blue last, at +6.
        /// </summary>
        protected override void createOutputs(IEnumerable<string> evaluatorAttributeNames, ref List<OutputInfo> outputs)
        {
            if (BytesPerValue == 2)
            {
                m_outputs.Add(new OutputInfo(new RGWB16OutputEvaluator(), evaluatorAttributeNames));
            }
            else
            {
                m_outputs.Add(new OutputInfo(new RGWBOutputEvaluator(), evaluatorAttributeNames));
            }
        }
    }



    /// <summary>
    /// Capability with no inputs that always outputs the stored constant.
    /// </summary>
    public class FixedCapability : FixtureCapability
    {
        private double m_value;

        public FixedCapability() : base()
        {
            Name = "Fixed";
        }

        protected override void internalLoad(XmlNode node)
        {
            // If the attribute is absent, the current m_value is kept, which is 0 for a fresh
            // instance.
            m_value = XmlHelpers.getOptionalAttributeAsDouble(node, "value", m_value);
        }

        protected override void internalSave(XmlNode node)
        {
            XmlHelpers.setAttribute(node, "value", m_value);
        }

        public double Value
        {
            get => m_value;
            set
            {
                m_value = value;
            }
        }

        protected override void compute()
        {
            // The evaluator is built with the value as it is at compute time. Later changes to
            // Value only reach the output the next time compute runs.
            m_outputs.Add(new OutputInfo(new FixedOutputEvaluator(m_value), Array.Empty<string>()));
        }
    }
}
