using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using MTPARSERCOMLib;

namespace LE.Model
{
    /// <summary>
    /// A formula evaluated by its own parser. An empty expression leaves the value where it was set: a formula that
    /// acts as a variable can then be changed by hand (sliders, manual input mode).
    /// </summary>
    public class BaseFormula : IFormula
    {
        public delegate void LogicalNameChangedHandler(BaseFormula formula);
        public delegate void IsOverridenChangedHandler(BaseFormula formula, bool isOverriden);

        public event LogicalNameChangedHandler LogicalNameChanged;
        public event IsOverridenChangedHandler IsOverridenChanged;

        private readonly MTParser m_parser;
        private readonly List<FormulaSystem> m_systems = new List<FormulaSystem>();
        private MTDouble m_variable;
        private string m_formula = "";
        private string m_name = "";
        private bool m_isCompiled;
        private double m_value;
        private bool m_isOverridden;
        private string m_logicalName = "";
        private double? m_logicalMinimum, m_logicalMaximum;
        private FormulaInputModeData m_inputModeData = new FormulaInputModeData();

        public BaseFormula() : this(new MTParser())
        {
        }

        public BaseFormula(MTParser parser)
        {
            m_parser = parser;
            createVariable("");
            InputModeHistory = new List<FormulaInputModeHistoryItem>();
        }

        public MTParser getParser()
        {
            return m_parser;
        }

        #region Expression

        public override string Formula
        {
            get { return m_formula; }
            set { rawSetFormula(value); }
        }

        protected override void rawSetFormula(string formula)
        {
            m_formula = formula ?? "";
            recompile();
        }

        /// <summary>Compiles the expression again and tells the listeners whether it is valid.</summary>
        public virtual void recompile()
        {
            m_isCompiled = false;
            clearError();
            if (m_formula.Trim().Length > 0)
            {
                try
                {
                    m_parser.compile(m_formula);
                    m_isCompiled = true;
                }
                catch (Exception e)
                {
                    m_error = e.Message;
                }
            }
            if (m_error == null) fireFormulaChange();
            else fireFormulaError();
        }

        public override void evaluate()
        {
            if (m_isCompiled && m_error == null && !IsManual)
            {
                try
                {
                    Value = m_parser.evaluate();
                }
                catch (Exception e)
                {
                    m_error = e.Message;
                    fireFormulaError();
                }
            }
            recordHistory(m_value);
        }

        public override double Value
        {
            get { return m_value; }
            set
            {
                double v = Constants.restrainValue(value, Minimum, Maximum);
                m_value = v;
                m_variable.setValue(v);
            }
        }

        /// <summary>True when the formula is meant to be set by hand when it has no expression.</summary>
        public bool ActAsVariable { get; set; }

        /// <summary>Hidden formulas are not listed to the user.</summary>
        public bool Hidden { get; set; }

        public bool CanManuallyChangeValue
        {
            get { return ActAsVariable && (m_formula.Trim().Length == 0 || IsManual); }
        }

        /// <summary>In Manual input mode the value is the one given by hand: the mode's expression ("0") is not evaluated.</summary>
        private bool IsManual
        {
            get { return m_inputModeData.Mode == FormulaInputModeType.manual; }
        }

        /// <summary>True while something else (a linked master, an input) drives the formula.</summary>
        public bool IsOverridden
        {
            get { return m_isOverridden; }
            set
            {
                if (m_isOverridden == value) return;
                m_isOverridden = value;
                IsOverridenChanged?.Invoke(this, value);
            }
        }

        #endregion

        #region Names

        public override string Name
        {
            get { return m_name; }
            set
            {
                string lastName = m_name;
                if (string.Compare(m_name, value, true) == 0 && m_name != "") return;
                createVariable(value);
                onRenamed(lastName);
            }
        }

        private void createVariable(string name)
        {
            m_name = name ?? "";
            m_variable = new MTDouble();
            m_variable.create(m_name.ToLower(), m_value);
        }

        public override IMTDouble getValueVariable()
        {
            return m_variable;
        }

        public override void onUsedFormulaRenamed(string oldName, IFormula formula)
        {
            if (string.IsNullOrEmpty(oldName) || m_formula.Length == 0) return;
            string renamed = replaceIdentifier(m_formula, oldName, formula.Name);
            if (renamed != m_formula) rawSetFormula(renamed);
        }

        public override void onUsedFormulaDeleted(IFormula formula)
        {
            if (m_formula.Length > 0) recompile();
        }

        /// <summary>Replaces the whole identifier <paramref name="name"/> (case-insensitive) in an expression.</summary>
        private static string replaceIdentifier(string expression, string name, string newName)
        {
            StringBuilder sb = new StringBuilder();
            int i = 0;
            while (i < expression.Length)
            {
                char c = expression[i];
                if (char.IsLetter(c) || c == '_')
                {
                    int start = i;
                    while (i < expression.Length && (char.IsLetterOrDigit(expression[i]) || expression[i] == '_' || expression[i] == '.')) i++;
                    string id = expression.Substring(start, i - start);
                    sb.Append(string.Equals(id, name, StringComparison.OrdinalIgnoreCase) ? newName : id);
                }
                else if (char.IsDigit(c))
                {
                    while (i < expression.Length && (char.IsLetterOrDigit(expression[i]) || expression[i] == '.')) sb.Append(expression[i++]);
                }
                else
                {
                    sb.Append(c);
                    i++;
                }
            }
            return sb.ToString();
        }

        /// <summary>Every formula this one can read (those of the FormulaSystems it belongs to).</summary>
        public IEnumerable<IFormula> getAllFormulas()
        {
            return m_systems.SelectMany(s => s.getAllFormulas()).Where(f => f != this).Distinct().ToList();
        }

        internal void addSystem(FormulaSystem system)
        {
            if (!m_systems.Contains(system)) m_systems.Add(system);
        }

        internal void removeSystem(FormulaSystem system)
        {
            m_systems.Remove(system);
        }

        #endregion

        #region Logical value (the value in the unit shown to the user)

        public string LogicalName
        {
            get { return m_logicalName; }
            set
            {
                m_logicalName = value;
                LogicalNameChanged?.Invoke(this);
            }
        }

        public string LogicalUnit { get; set; }

        public double LogicalMinimum
        {
            get { return m_logicalMinimum ?? Minimum; }
            set { m_logicalMinimum = value; }
        }

        public double LogicalMaximum
        {
            get { return m_logicalMaximum ?? Maximum; }
            set { m_logicalMaximum = value; }
        }

        public double LogicalValue
        {
            get { return Constants.scale(m_value, Minimum, Maximum, LogicalMinimum, LogicalMaximum); }
        }

        public double scaleLogicalToActualValue(double logicalValue)
        {
            return Constants.scale(logicalValue, LogicalMinimum, LogicalMaximum, Minimum, Maximum);
        }

        #endregion

        #region Input mode

        public FormulaInputModeData InputModeData
        {
            get { return m_inputModeData; }
            set { m_inputModeData = value ?? new FormulaInputModeData(); }
        }

        public List<FormulaInputModeHistoryItem> InputModeHistory { get; set; }

        #endregion

        #region Persistence

        public void save(XmlNode node)
        {
            node.setChildValue("formula", m_formula);
            if (CanManuallyChangeValue) node.setChildValue("value", m_value);
            m_inputModeData.save(node.createChild("inputMode"));
        }

        public void load(XmlNode node)
        {
            XmlNode inputMode = node.getOptionalChild("inputMode");
            m_inputModeData = inputMode == null ? new FormulaInputModeData() : FormulaInputModeData.load(inputMode);
            Formula = node.getOptionalChildAsString("formula", "");
            if (CanManuallyChangeValue) Value = node.getOptionalChildAsDouble("value", m_value);
        }

        #endregion

        public override string ToString()
        {
            return m_name;
        }
    }
}
