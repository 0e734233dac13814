using System;
using System.Collections.Generic;
using System.Linq;
using LE.Model;

namespace LE2.Controller.Command
{
    /// <summary>
    /// Sets the value of formulas by hand (sliders, manual input). While the user keeps moving the same control, the
    /// new values go into this command (CanBeModified) rather than into new ones, so one undo takes back the whole move.
    /// </summary>
    public class SetFormulasValue : Command
    {
        /// <summary>
        /// Changes less than a second apart go into the same command.
        /// </summary>
        private static readonly TimeSpan MODIFIABLE_DURATION = TimeSpan.FromSeconds(1);

        private readonly List<BaseFormula> m_formulas;
        private readonly List<double> m_oldValues;
        private double? m_value;
        private bool m_isUndone;
        private DateTime m_lastChange = DateTime.Now;

        public SetFormulasValue(List<BaseFormula> formulas)
        {
            m_formulas = formulas.ToList();
            // Read when the command is made, before any setValue. Undo therefore goes back to the
            // values before the whole move, however many values came in.
            m_oldValues = m_formulas.Select(f => f.Value).ToList();
        }

        /// <summary>True while the value may still be changed in this command rather than in a new one.</summary>
        public bool CanBeModified
        {
            // After an undo the command never takes values again, so they go to a new command
            // instead.
            get { return !m_isUndone && DateTime.Now - m_lastChange < MODIFIABLE_DURATION; }
        }

        public void setValue(double value)
        {
            m_value = value;
            m_lastChange = DateTime.Now;
            apply();
        }

        public bool execute()
        {
            apply();
            return true;
        }

        private void apply()
        {
            // No value has been given yet: execute changes nothing but still returns true.
            if (!m_value.HasValue) return;
            foreach (BaseFormula f in m_formulas) f.Value = m_value.Value;
        }

        public void undo()
        {
            m_isUndone = true;
            for (int i = 0; i < m_formulas.Count; i++) m_formulas[i].Value = m_oldValues[i];
        }

        public void redo()
        {
            apply();
        }

        public string Name
        {
            get { return "Change value"; }
        }
    }

    /// <summary>Gives formulas an input mode and the expression it builds; undo gives back the previous ones.</summary>
    public class FormulaInputModeDataCommand : Command
    {
        public const int MAX_HISTORY = 10;

        private readonly List<BaseFormula> m_formulas;
        private FormulaInputModeData m_data;
        private string m_expression;
        private readonly bool m_forceApply;
        private List<FormulaInputModeData> m_oldData;
        private List<string> m_oldExpressions;

        public FormulaInputModeDataCommand(List<BaseFormula> formulas, FormulaInputModeData data, string expression)
            : this(formulas, data, expression, false)
        {
        }

        protected FormulaInputModeDataCommand(List<BaseFormula> formulas, FormulaInputModeData data, string expression, bool forceApply)
        {
            m_formulas = formulas.ToList();
            m_data = data;
            m_expression = expression;
            m_forceApply = forceApply;
        }

        protected void setTarget(FormulaInputModeData data, string expression)
        {
            m_data = data;
            m_expression = expression;
        }

        public virtual bool execute()
        {
            // Only the mode of the data is compared, not its settings. forceApply skips the check
            // and always applies.
            if (!m_forceApply && m_formulas.All(f => f.Formula == m_expression && f.InputModeData.Mode == m_data.Mode)) return false;
            m_oldData = m_formulas.Select(f => f.InputModeData).ToList();
            m_oldExpressions = m_formulas.Select(f => f.Formula).ToList();
            redo();
            return true;
        }

        public void undo()
        {
            for (int i = 0; i < m_formulas.Count; i++)
            {
                m_formulas[i].InputModeData = m_oldData[i];
                m_formulas[i].Formula = m_oldExpressions[i];
            }
        }

        public void redo()
        {
            foreach (BaseFormula f in m_formulas)
            {
                // Each formula and each history item gets its own clone, so later changes to one
                // don't reach the others.
                f.InputModeData = m_data.clone();
                f.Formula = m_expression;
                // The history has the most recent first and each expression once. At most
                // MAX_HISTORY items are kept: an 11th insert drops the item at index 10, the
                // oldest.
                f.InputModeHistory.RemoveAll(h => h.expression == m_expression);
                f.InputModeHistory.Insert(0, new FormulaInputModeHistoryItem { data = m_data.clone(), expression = m_expression });
                if (f.InputModeHistory.Count > MAX_HISTORY) f.InputModeHistory.RemoveAt(MAX_HISTORY);
            }
        }

        public string Name
        {
            get { return "Change input " + m_data.Mode; }
        }
    }

    /// <summary>Applies an input mode, as set in its view, to the formulas it edits.</summary>
    public class FormulaInputModeCommand : FormulaInputModeDataCommand
    {
        public FormulaInputModeCommand(FormulaInputMode inputMode)
            : base(inputMode.Formulas, inputMode.Data.clone(), inputMode.FormulaExpression, inputMode.ForceApply)
        {
        }
    }

    /// <summary>Changes an option of an input mode (speed, range, fades...) and applies the mode to its formulas.</summary>
    public class SetFormulaInputModeOptionsCommand : FormulaInputModeDataCommand
    {
        private readonly FormulaInputModeWithOptions m_inputMode;
        private readonly Action<FormulaInputModeWithOptions> m_change;

        public SetFormulaInputModeOptionsCommand(FormulaInputModeWithOptions inputMode, Action<FormulaInputModeWithOptions> change)
            : base(inputMode.Formulas, inputMode.Data, inputMode.FormulaExpression, false)
        {
            m_inputMode = inputMode;
            m_change = change;
        }

        public override bool execute()
        {
            // The option change is made on the input mode first. Its data and expression are then
            // read back and replace the ones passed to the base constructor.
            m_change(m_inputMode);
            setTarget(m_inputMode.Data.clone(), m_inputMode.FormulaExpression);
            return base.execute();
        }
    }
}
