/*
 * Holds an input mode's settings and copies them between the mode being edited and its formulas.
 * FormulaInputModeData keeps the mode and a dictionary of boxed values; its typed getters convert
 * with the invariant culture and return a default or null when a key is missing. save writes each
 * entry as a data child with its key, CLR type name and text value, and load rebuilds the values
 * with Type.GetType and Convert.ChangeType. FormulaInputMode takes a cloned working copy from the
 * first formula when Formulas is set, and apply writes a fresh clone and the expression into each
 * formula.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace LE.Model
{
    /// <summary>How the user enters a formula: each mode builds the expression from its own settings.</summary>
    public enum FormulaInputModeType
    {
        /// <summary>
        /// save writes the member name through ToString, not its number.
        /// </summary>
        manual, formula, shape, sound, midi, wii, abletonlink, dmx, osc, video, tuio
    }

    /// <summary>The settings of a formula's input mode: its type and named values (saved with the formula).</summary>
    public class FormulaInputModeData
    {
        /// <summary>
        /// Values are stored boxed, with whatever type the setter was given.
        /// </summary>
        private readonly Dictionary<string, object> m_data = new Dictionary<string, object>();

        public FormulaInputModeType Mode { get; set; } = FormulaInputModeType.formula;

        public double? getDataDouble(string key)
        {
            object v;
            // A stored string such as "1.5" converts; text that is not a number throws
            // FormatException.
            return m_data.TryGetValue(key, out v) ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : (double?)null;
        }

        public void setDataDouble(string key, double? value)
        {
            // Passing null removes the key, so later getters fall back to their default.
            if (value.HasValue) m_data[key] = value.Value; else m_data.Remove(key);
        }

        public int? getDataInt(string key)
        {
            object v;
            // Convert.ToInt32 rounds a stored double to the nearest integer, with ties going to
            // the even one: 2.5 gives 2.
            return m_data.TryGetValue(key, out v) ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : (int?)null;
        }

        public void setDataInt(string key, int? value)
        {
            if (value.HasValue) m_data[key] = value.Value; else m_data.Remove(key);
        }

        public T getData<T>(string key, T defaultValue)
        {
            object v;
            if (!m_data.TryGetValue(key, out v)) return defaultValue;
            if (v is T) return (T)v;
            // Example: a stored int 3 read as double gives 3.0; a value that is not IConvertible
            // throws InvalidCastException.
            return (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
        }

        public void setData(string key, object value)
        {
            // A null value is stored as given; save calls GetType on every value, so entries must
            // be non-null by then.
            m_data[key] = value;
        }

        public void clearData(string key)
        {
            m_data.Remove(key);
        }

        public string getDataString(string key)
        {
            object v;
            return m_data.TryGetValue(key, out v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }

        public FormulaInputModeData clone()
        {
            FormulaInputModeData copy = new FormulaInputModeData { Mode = Mode };
            // Keys and value references are copied, so adding or removing entries in one
            // dictionary does not affect the other.
            foreach (var pair in m_data) copy.m_data[pair.Key] = pair.Value;
            return copy;
        }

        public void save(XmlNode node)
        {
            node.setAttribute("mode", Mode.ToString());
            foreach (var pair in m_data)
            {
                XmlNode item = node.createChild("data");
                item.setAttribute("key", pair.Key);
                // FullName, for example System.Int32, is what load passes to Type.GetType.
                item.setAttribute("type", pair.Value.GetType().FullName);
                // The invariant culture writes 0.5 as "0.5" on any system locale.
                item.setAttribute("value", Convert.ToString(pair.Value, CultureInfo.InvariantCulture));
            }
        }

        public static FormulaInputModeData load(XmlNode node)
        {
            FormulaInputModeData data = new FormulaInputModeData();
            // A missing mode attribute gives formula, the same default as a new object.
            data.Mode = node.getOptionalAttributeAsEnum("mode", FormulaInputModeType.formula);
            foreach (XmlNode item in node.ChildNodes)
            {
                if (item.Name != "data") continue;
                // Type.GetType returns null for names it cannot resolve, and the value is then
                // kept as a string for the getters to convert later.
                Type type = Type.GetType(item.getMandatoryAttributeAsString("type")) ?? typeof(string);
                // A repeated key overwrites the earlier one, so the last data element wins.
                data.m_data[item.getMandatoryAttributeAsString("key")] =
                    Convert.ChangeType(item.getMandatoryAttributeAsString("value"), type, CultureInfo.InvariantCulture);
            }
            return data;
        }
    }

    /// <summary>An input mode and the expression it gave, offered again from the formula's input history.</summary>
    public class FormulaInputModeHistoryItem
    {
        public FormulaInputModeData data;
        public string expression;

        public override string ToString()
        {
            // Example: sound: music.1.beat.
            return data.Mode + ": " + expression;
        }
    }

    /// <summary>
    /// Base of the input modes: settings (m_data) and the expression they build (m_formulaExpression) for the formulas
    /// being edited; FormulaInputModeCommand applies them.
    /// </summary>
    public abstract class FormulaInputMode
    {
        /// <summary>
        /// A working copy; the formulas see it only after apply.
        /// </summary>
        protected FormulaInputModeData m_data = new FormulaInputModeData();
        protected string m_formulaExpression = "";
        private List<BaseFormula> m_formulas = new List<BaseFormula>();

        public abstract string Name { get; }

        /// <summary>True when the mode must be applied even if its expression did not change.</summary>
        public virtual bool ForceApply
        {
            get { return false; }
        }

        public FormulaInputModeType InputModeType
        {
            get { return m_data.Mode; }
        }

        /// <summary>The formulas edited; setting them takes the settings and expression of the first one.</summary>
        public List<BaseFormula> Formulas
        {
            get { return m_formulas; }
            set
            {
                // Null becomes an empty list; an empty list keeps the previous settings and
                // expression.
                m_formulas = value ?? new List<BaseFormula>();
                BaseFormula first = m_formulas.FirstOrDefault();
                if (first != null)
                {
                    // Only the first formula's settings are taken; apply later gives them to all
                    // the others as well.
                    m_data = first.InputModeData.clone();
                    m_formulaExpression = first.Formula;
                }
            }
        }

        public BaseFormula Formula
        {
            get { return m_formulas.FirstOrDefault(); }
        }

        public FormulaInputModeData Data
        {
            get { return m_data; }
        }

        public string FormulaExpression
        {
            get { return m_formulaExpression; }
        }

        /// <summary>Gives the formulas this mode and its expression (without undo).</summary>
        public void apply()
        {
            foreach (BaseFormula f in m_formulas)
            {
                // Each formula gets its own clone, so a later change to one formula's data leaves
                // the others unchanged.
                f.InputModeData = m_data.clone();
                f.Formula = m_formulaExpression;
            }
        }
    }
}
