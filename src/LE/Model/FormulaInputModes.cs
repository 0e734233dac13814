using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Globalization;

namespace LE.Model
{
    #region Formula input modes

    /// <summary>
    /// Abstract class for Formula input modes with common options
    /// </summary>
    public abstract class FormulaInputModeWithOptions : FormulaInputMode
    {
        /// <summary>
        /// Minimum mapping parameter, null if not present
        /// </summary>
        public Double? Min
        {
            get { return m_data.getDataDouble("targetMin"); }
            // Every option setter rebuilds the expression at once.
            set { m_data.setDataDouble("targetMin", value); updateFormula(); }
        }

        /// <summary>
        /// Maximum mapping parameter, null if not present
        /// </summary>
        public Double? Max
        {
            get { return m_data.getDataDouble("targetMax"); }
            set { m_data.setDataDouble("targetMax", value); updateFormula(); }
        }

        /// <summary>
        /// Toggle input for 0 or 100 flow selection
        /// </summary>
        public Boolean IsToggle
        {
            get { return m_data.getData("toggle", false); }
            // False is removed rather than stored, so saved data holds only options that are set.
            set { if (value) { m_data.setData("toggle", value); } else { m_data.clearData("toggle"); } updateFormula(); }
        }

        /// <summary>
        /// Inverts the input
        /// </summary>
        public Boolean Inverted
        {
            get { return m_data.getData("inverted", false); }
            set { if (value) { m_data.setData("inverted", value); } else { m_data.clearData("inverted"); } updateFormula(); }
        }

        /// <summary>
        /// Its fade in time parameter (allow to simulate incandescent bulb behavior)
        /// </summary>
        public Double? FadeInTime
        {
            get { return m_data.getDataDouble("fadeInTime"); }
            set { m_data.setDataDouble("fadeInTime", value); updateFormula(); }
        }

        /// <summary>
        /// Its fade out time parameter (allow to simulate incandescent bulb behavior)
        /// </summary>
        public Double? FadeOutTime
        {
            get { return m_data.getDataDouble("fadeOutTime"); }
            set { m_data.setDataDouble("fadeOutTime", value); updateFormula(); }
        }

        /// <summary>
        /// DMX channel
        /// </summary>
        public Int32? Channel
        {
            get { return m_data.getDataInt("channel"); }
            set { m_data.setDataInt("channel", value); updateFormula(); }
        }

        public Int32? DMXChannel
        {
            get { return m_data.getDataInt("dmxchannel"); }
            set { m_data.setDataInt("dmxchannel", value); updateFormula(); }
        }

        public Int32? DMXUniverse
        {
            get { return m_data.getDataInt("dmxuniverse"); }
            set { m_data.setDataInt("dmxuniverse", value); updateFormula(); }
        }

        public Double? Speed
        {
            get { return m_data.getDataDouble("speed"); }
            set { m_data.setDataDouble("speed", value); updateFormula(); }
        }

        public Double? PhaseShift
        {
            get { return m_data.getDataDouble("phase"); }
            set { m_data.setDataDouble("phase", value); updateFormula(); }
        }

        public String Function
        {
            get { return m_data.getData("function", ""); }
            set { m_data.setData("function", value); updateFormula(); }
        }

        /// <summary>
        /// Update the formula with the parameters values
        /// </summary>
        protected virtual void updateFormula()
        {
            if (IsToggle)
            {
                // The result flips between 0 and 100 on each rising edge of the input.
                m_formulaExpression = "toggle(onbeat(" + m_formulaExpression + "))";
            }
            if (Inverted)
            {
                m_formulaExpression = "100-" + m_formulaExpression;
            }
            if (Min.HasValue && Max.HasValue)
            {
                m_formulaExpression = "scale(" + m_formulaExpression + "," + dToS(Min) + "," + dToS(Max) + ")";
            }
            else if (Min.HasValue)
            {
                // With only a minimum, the upper bound is 100.
                m_formulaExpression = "scale(" + m_formulaExpression + "," + dToS(Min) + ",100.0)";
            }
            else if (Max.HasValue)
            {
                m_formulaExpression = "scale(" + m_formulaExpression + ",0.0," + dToS(Max) + ")";
            }
            if (FadeInTime.HasValue)
            {
                m_formulaExpression = "fadein(" + dToS(FadeInTime) + "," + m_formulaExpression + ")";
            }
            if (FadeOutTime.HasValue)
            {
                m_formulaExpression = "fadeout(" + dToS(FadeOutTime) + "," + m_formulaExpression + ")";
            }

        }

        /// <summary>
        /// Null gives "0". Values are rounded to 3 decimals and written with the invariant culture
        /// so the parser always sees ".": 1.23456 gives "1.235".
        /// </summary>
        public static string dToS(Double? d)
        {
            if (d == null)
            {
                return "0";
            }
            return Math.Round(d.Value, 3).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Formula plain expression input mode
    /// </summary>
    public class FormulaFormulaInputMode : FormulaInputMode
    {
        public FormulaFormulaInputMode()
            : base()
        { }

        /// <summary>
        /// Always applied, even when the expression is unchanged.
        /// </summary>
        public override Boolean ForceApply
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Set the active input mode to formula
        /// </summary>
        public void use()
        {
            m_data.Mode = FormulaInputModeType.formula;
        }

        /// <summary>
        /// Set the formula expression; returns false if the mode is not formula or the expression is unchanged.
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        public Boolean set(string expression)
        {
            // Accepted only in formula mode, so call use() first.
            if (m_data.Mode != FormulaInputModeType.formula)
            {
                return false;
            }
            if (m_formulaExpression == expression)
            {
                return false;
            }
            m_formulaExpression = expression;
            return true;
        }

        public override string Name
        {
            get { return "Formula"; }
        }
    }

    /// <summary>
    /// Manual value input mode (this will set the value constant to 0)
    /// </summary>
    public class FormulaManualInputMode : FormulaInputMode
    {
        public FormulaManualInputMode()
            : base()
        { }

        /// <summary>
        /// Set the mode as manual, if no formula set remains unchanged
        /// </summary>
        public void set()
        {
            m_data.Mode = FormulaInputModeType.manual;
            // With no formula edited, the expression is left as it was.
            if (Formula != null)
            {
                // An existing expression is cleared; an already empty one becomes "0".
                if (Formula.Formula != "")
                {
                    m_formulaExpression = "";
                }
                else
                {
                    m_formulaExpression = "0";
                }
            }
        }
        public override string Name
        {
            get { return "Manual"; }
        }
    }

    /// <summary>
    /// Shape input mode
    /// </summary>
    public class FormulaShapeInputMode : FormulaInputModeWithOptions
    {
        /// <summary>
        /// Set the mode as shape
        /// </summary>
        /// <param name="function"></param>
        /// <param name="speed"></param>
        /// <param name="phaseShift"></param>
        public void set(String function, Double speed, Double phaseShift)
        {
            m_data.Mode = FormulaInputModeType.shape;
            // Each setter rebuilds on its own, with the later values still old; the final call
            // rebuilds with all three. This works because the shape override starts from Function
            // each time.
            this.Function = function;
            this.Speed = speed;
            this.PhaseShift = phaseShift;
            updateFormula();
        }

        public override string Name
        {
            get { return "Shape"; }
        }

        /// <summary>
        /// Update the shape type
        /// </summary>
        protected override void updateFormula()
        {
            // Until a function is chosen, the expression is left as it was, options included.
            if (Function == "")
            {
                return;
            }
            
            // Used as a format string, with {0} the speed and {1} the wrapped phase. Literal
            // braces in Function would make string.Format throw.
            string funcTemplate = Function;
            if (PhaseShift.HasValue && PhaseShift.Value != 0)
            {
                if (Function.StartsWith("map.sin"))
                {
                    // At phase 0 the argument is 75, and map.sin(75) = 0, so the wave starts at
                    // its low point.
                    funcTemplate = "map.sin(sawtooth({0})+75+{1})";
                }
                else if (Function.StartsWith("map.cos"))
                {
                    funcTemplate = "map.cos(sawtooth({0})+75+{1})";
                }
                else if (Function.StartsWith("map.triangle"))
                {
                    // map.triangle(50) = 0, so at phase 0 the wave starts at its low point.
                    funcTemplate = "map.triangle(sawtooth({0})+50+{1})";
                }
                else if (Function.StartsWith("isbetween"))
                {
                    // A square wave: 100 while the shifted ramp is between 25 and 75.
                    funcTemplate = "isbetween((sawtooth({0})+{1})%100,25,75)";
                }
                else if (Function.StartsWith("sawtooth"))
                {
                    funcTemplate = "(sawtooth({0})+{1})%100";
                }
                else if (Function.StartsWith("trigger"))
                {
                    // The ramp drops by more than 50 only when it wraps from near 100 to near 0.
                    // onbeat turns that frame into a pulse, and trigger then ramps 0 to 100 in
                    // 0.05 s and rests at 0.
                    funcTemplate = "trigger(onbeat(delta((sawtooth({0})+{1})%100)<-50), 0.05,0,100,0)";
                }
            }
            // A null speed gives "0", and sawtooth(0) is 0.
            m_formulaExpression = string.Format(CultureInfo.InvariantCulture,
                funcTemplate, FormulaInputModeWithOptions.dToS(Speed), FormulaInputModeWithOptions.dToS(phaseShiftWrap(PhaseShift)));
            base.updateFormula();
        }

        private double phaseShiftWrap(Double? shift)
        {
            if (!shift.HasValue)
            {
                return 0;
            }
            // Brings the shift into 0-100: -30 gives 70, 130 gives 30.
            if (shift < 0)
            {
                return (shift.Value % 100) + 100;
            }
            return shift.Value % 100;
        }

    }

    /// <summary>
    /// DMX input mode
    /// </summary>
    public class FormulaDMXInputMode : FormulaInputModeWithOptions
    {
        public FormulaDMXInputMode()
            : base()
        {
        }

        /// <summary>
        /// Set the input mode to DMX with a given universe and channel
        /// </summary>
        /// <param name="universe">DMX universe</param>
        /// <param name="channel">DMX channel</param>
        public void set(int universe, int channel)
        {
            m_data.Mode = FormulaInputModeType.dmx;
            // Each setter rebuilds, but updateFormula waits until both channel and universe are
            // set.
            this.DMXChannel = channel;
            this.DMXUniverse = universe;
        }

        public override string Name
        {
            get { return "DMX"; }
        }

        /// <summary>
        /// Update the formula according to the input information
        /// </summary>
        protected override void updateFormula()
        {
            if (!DMXChannel.HasValue || !DMXUniverse.HasValue)
            {
                return;
            }
            // The channel is stored 0-based and written 1-based: channel 0 gives dmxin(u,1). The
            // universe is written as stored.
            m_formulaExpression = string.Format("dmxin({0},{1})", DMXUniverse.Value, DMXChannel.Value + 1);
            base.updateFormula();
        }

    }

    /// <summary>
    /// Ableton Link input mode
    /// </summary>
    public class FormulaAbletonLinkInputMode : FormulaInputMode
    {
        /// <summary>
        /// Set the active input mode to Ableton Link
        /// </summary>
        public void set(string function)
        {
            m_data.Mode = FormulaInputModeType.abletonlink;
            m_data.setData("function", function);
            updateFormula();
        }

        public string Function
        {
            get { return m_data.getDataString("function"); }
        }

        public override string Name
        {
            get { return "Ableton Link"; }
        }

        private void updateFormula()
        {
            string func = m_data.getDataString("function");
            if (func == null)
                return;
            // The function text becomes the whole expression, with no options applied.
            m_formulaExpression = func;
        }

    }

    /// <summary>
    /// Media input mode for Formula
    /// </summary>
    public class FormulaMediaColorMode : FormulaInputMode
    {
        public FormulaMediaColorMode()
            : base()
        { }

        /// <summary>
        /// Set the video input mode to the given parameters
        /// </summary>
        /// <param name="slotId"></param>
        /// <param name="isOverall"></param>
        /// <param name="regionIndex"></param>
        /// <param name="attributeIndex"></param>
        public void set(int slotId, bool isOverall, int regionIndex, int attributeIndex)
        {
            m_data.Mode = FormulaInputModeType.video;
            m_data.setData("slotId", slotId);
            m_data.setData("isOverall", isOverall);
            m_data.setData("regionIndex", regionIndex);
            m_data.setData("attributeIndex", attributeIndex);
            updateFormula();
        }

        /// <summary>
        /// Media slot id
        /// </summary>
        public int SlotId
        {
            get { return m_data.getData("slotId", -1); }
        }
        /// <summary>
        /// Specifies if the required color is an overall image color
        /// </summary>
        public bool IsOverall
        {
            get { return m_data.getData("isOverall", false); }
        }
        /// <summary>
        /// Region index in the media slot
        /// </summary>
        public int RegionIndex
        {
            get { return m_data.getData("regionIndex", -1); }
        }

        /// <summary>
        /// Attribute id (hue, sat or intensity)
        /// </summary>
        public int AttributeIndex
        {
            get { return m_data.getData("attributeIndex", -1); }
        }

        public override string Name
        {
            get { return "Video"; }
        }

        /// <summary>
        /// Update the formula according to the media color parameters
        /// </summary>
        private void updateFormula()
        {
            // With no attribute chosen, the expression is left as it was.
            if (AttributeIndex == -1)
            {
                return;
            }
            string mediaFuncTemplate = "media.";
            string mediaFunc = "";
            string filterType = "fade.linear(2, ";

            switch (AttributeIndex)
            {
                case 0:
                    // Hue goes round, so it follows the short way round rather than fading
                    // linearly.
                    filterType = "transition.circular(0.7, ";
                    mediaFunc = "hue";
                    break;
                case 1:
                    mediaFunc = "saturation";
                    break;
                case 2:
                    mediaFunc = "intensity";
                    break;
                default:
                    // Only 0, 1 and 2 are valid.
                    throw new Exception("Unknown color attribute index: " + AttributeIndex);
            }
            mediaFuncTemplate += mediaFunc;
            if (IsOverall)
            {
                // Slot and region are written 1-based.
                string region = string.Format("({0})", SlotId + 1);
                mediaFuncTemplate += region;
            }
            else
            {
                string region = string.Format("({0}, {1})", SlotId + 1, RegionIndex + 1);
                mediaFuncTemplate += region;
            }

            // Slot 0, region 2, saturation gives "fade.linear(2, media.saturation(1, 3))"; the
            // closing ")" ends the filter call.
            m_formulaExpression = string.Format("{0}{1})", filterType, mediaFuncTemplate);
        }
    }

    /// <summary>
    /// OSC input mode for Formula
    /// </summary>
    public class FormulaOSCInputMode : FormulaInputModeWithOptions
    {
        /// <summary>
        /// Set the active input mode to OSC with the given address id
        /// </summary>
        /// <param name="id"></param>
        public void set(int id)
        {
            m_data.Mode = FormulaInputModeType.osc;
            m_data.setData("id", id);
            updateFormula();
        }

        /// <summary>
        /// The OSC address id for this input mode
        /// </summary>
        public int Id
        {
            get { return m_data.getData("id", -1); }
        }

        public override string Name
        {
            get { return "OSC"; }
        }

        /// <summary>
        /// Update the formula according to the OSC parameters
        /// </summary>
        protected override void updateFormula()
        {
            // -1 means no id set, so the expression is left as it was.
            if (Id == -1)
                return;
            m_formulaExpression = string.Format("osc({0})", Id);
            base.updateFormula();
        }

    }

    /// <summary>
    /// WiiMote input mode for Formula
    /// </summary>
    public class FormulaWiiInputMode : FormulaInputMode
    {
        /// <summary>
        /// Set the active input mode to Wii with the given parameters
        /// </summary>
        /// <param name="remoteIndex"></param>
        /// <param name="attribute"></param>
        public void set(int remoteIndex, String attribute)
        {
            m_data.Mode = FormulaInputModeType.wii;
            m_data.setData("remoteIndex", remoteIndex);
            m_data.setData("remoteAttribute", attribute);
            updateFormula();
        }

        public FormulaWiiInputMode()
            : base()
        { }

        /// <summary>
        /// The Wiimote id
        /// </summary>
        public int RemoteIndex
        {
            get {
                // Gives -1 outside Wii mode. set() changes the mode before rebuilding, so the
                // stored index is used there.
                if (InputModeType != FormulaInputModeType.wii)
                {
                    return -1;
                }
        		return m_data.getData("remoteIndex", -1); 
            }
        }

        /// <summary>
        /// The particular parameter to monitor (see WiiTools)
        /// </summary>
        public string Attribute
        {
            get { return m_data.getData("remoteAttribute", ""); }
        }

        public override string Name
        {
            get { return "Wii"; }
        }

        /// <summary>
        /// Update the Formula according to the Wii input mode
        /// </summary>
        private void updateFormula()
        {
            // Prefix, remote index, ".", attribute: for remote 0 this is the prefix followed by
            // "0." and the attribute.
            string formula = Wii.WiiManager.WiiDevice.VAR_PREFIX;
            formula += RemoteIndex.ToString();
            formula += ".";
            formula += Attribute;
            m_formulaExpression = formula;
        }
    }

    #endregion

    #region Model objects

    /// <summary>
    /// Manages the list of macros with prototypes that populate the Macro panel
    /// </summary>
    public class MacroManager
    {
        /// <summary>
        /// A macro is a prototyped function and a formula
        /// </summary>
        public class MacroInfo
        {
            public string prototype = "";
            public string formula = "";
            public string description = "";
        }

        /// <summary>
        /// Load macros definitions from xml
        /// </summary>
        public void load(string xml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);

                // Any parse or missing-field error comes out as one exception, with the cause kept
                // as the inner exception.
                load(doc.FirstChild);
            }
            catch (Exception ex)
            {
                throw new Exception("Error loading macro xml", ex);
            }
        }

        public void load(XmlNode root)
        {
            // Loading replaces all macros.
            m_macros.Clear();

            foreach (XmlElement child in root.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element)
                {
                    MacroInfo macro = new MacroInfo();
                    macro.prototype = XmlHelpers.getMandatoryChildAsString(child, "prototype");
                    macro.formula = XmlHelpers.getMandatoryChildAsString(child, "formula");
                    macro.description = XmlHelpers.getMandatoryChildAsString(child, "description");
                    addMacro(macro);
                }
            }
        }

        public void save(XmlNode root)
        {
            foreach (MacroInfo macro in m_macros.Values)
            {
                XmlNode child = XmlHelpers.createChild(root, "macro");
                XmlHelpers.createChild(child, "prototype").InnerText = macro.prototype;
                XmlHelpers.createChild(child, "formula").InnerText = macro.formula;
                XmlHelpers.createChild(child, "description").InnerText = macro.description;
            }
        }

        public string getXml()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("root");
            save(root);
            return root.OuterXml;
        }

        public void addMacro(MacroInfo macro)
        {
            // Prototypes differing only in case or spaces share one key; the last one added wins.
            string key = getKeyFromPrototype(macro.prototype);
            if (m_macros.ContainsKey(key))
            {
                m_macros.Remove(key);
            }
            // The SortedList keeps keys in order, so save and getAllMacros list macros sorted by
            // key.
            m_macros.Add(key, macro);
        }

        public MacroInfo getMacro(string prototype)
        {
            string key = getKeyFromPrototype(prototype);
            // The indexer throws KeyNotFoundException when no macro has this prototype.
            return m_macros[key];
        }

        public IList<MacroInfo> getAllMacros()
        {
            return new List<MacroInfo>(m_macros.Values);
        }

        public void removeMacro(string prototype)
        {
            string key = getKeyFromPrototype(prototype);
            if (m_macros.ContainsKey(key))
            {
                m_macros.Remove(key);
            }
        }

        private string getKeyFromPrototype(string prototype)
        {
            // "Fade In(x, y)" gives "fadein(x,y)". Only space characters are removed; tabs stay.
            prototype = prototype.ToLower();
            prototype = prototype.Trim();
            string res = "";
            for (int i = 0; i < prototype.Length; i++)
            {
                if (prototype[i] != ' ')
                {
                    res = res + prototype[i].ToString();
                }
            }
            return res;
        }

        SortedList<String, MacroInfo> m_macros = new SortedList<string, MacroInfo>();
    }

    /// <summary>
    /// List of items that can located in a expression by their name
    /// </summary>
    public class AutoCompleteItemList
    {
        /// <summary>
        /// Add a item to the item list
        /// </summary>
        public void addItem(AutoCompleteItemInfo item)
        {
            if (item.type == AutoCompleteItemType.separators)
            {
                // Only the first character of a separator item's name is recorded.
                m_separatorChars.Add(item.name[0]);
            }
            // Keys ignore case. The first item with a given full name is kept and later ones are
            // ignored.
            string key = item.fullName.ToLower();
            if (!m_items.ContainsKey(key))
            {
                m_items.Add(key, item);
            }
            
        }

        /// <summary>
        /// Return true if a character is used to separate parts within a item name
        /// </summary>
        public bool isSeparatorChar(char c)
        {
            return m_separatorChars.Contains(c);
        }

        /// <summary>
        /// Return the list of all items which could match the given full name
        /// </summary>
        public List<string> getMatching(string fullName)
        {
            // Suggests only the part at the depth being typed. With "media.hue" and
            // "media.saturation", typing "media.s" gives "saturation", and typing "me" gives
            // "media." once. The dot is added because more parts follow.
            List<string> res = new List<string>();
            string lastPart = fullName;
            string[] fullNameParts = fullName.Split('.');
            lastPart = fullNameParts[fullNameParts.Length - 1];

            foreach (AutoCompleteItemInfo item in m_items.Values)
            {
                if (item.fullName.StartsWith(fullName, StringComparison.OrdinalIgnoreCase) &&
                    item.nbParts >= fullNameParts.Length &&
                    item.parts[fullNameParts.Length-1].StartsWith(lastPart, StringComparison.OrdinalIgnoreCase))
                {
                    string filteredItem = item.parts[fullNameParts.Length - 1];
                    if (item.nbParts > fullNameParts.Length)
                    {
                        filteredItem = filteredItem + ".";
                    }
                    if (!res.Contains(filteredItem))
                    {
                        res.Add(filteredItem);
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Get the exact item for the given name, null if not found
        /// </summary>
        /// <param name="fullName"></param>
        /// <returns></returns>
        public AutoCompleteItemInfo getExact(string fullName, AutoCompleteItemType type)
        {
            // The type must match as well as the name, compared without case.
            foreach (AutoCompleteItemInfo item in m_items.Values)
            {
                if (item.type == type)
                {
                    if (string.Equals(item.fullName, fullName, StringComparison.OrdinalIgnoreCase))
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        SortedList<String, AutoCompleteItemInfo> m_items = new SortedList<string, AutoCompleteItemInfo>();
        List<char> m_separatorChars = new List<char>();
    }
    #endregion
}
