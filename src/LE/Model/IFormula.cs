using System;
using MTPARSERCOMLib;

namespace LE.Model
{
    /// <summary>
    /// A named value of the program: an expression (BaseFormula) or a plain variable (VariableFormula).
    /// Its value variable, named as the formula, is what the other formulas of its FormulaSystems read.
    /// </summary>
    public abstract class IFormula
    {
        public delegate void FormulaChangeHandler(IFormula formula);
        public delegate void FormulaErrorHandler(IFormula formula);
        /// <summary>
        /// Internal. It carries the previous name so FormulaSystem can undefine it.
        /// </summary>
        internal delegate void RenamedHandler(IFormula formula, string lastName);

        /// <summary>Scope levels of a formula (ScopeLevel): where its name is meant to be used.</summary>
        public static class EScopeLevel
        {
            public const int global = 0;
            public const int annotation = 1;
        }

        public event FormulaChangeHandler FormulaChange;
        public event FormulaErrorHandler FormulaError;
        internal event RenamedHandler Renamed;

        protected string m_error;
        /// <summary>
        /// Fixed at creation and never changed by renaming, so it identifies a formula across
        /// renames.
        /// </summary>
        private readonly Guid m_guid = Guid.NewGuid();
        /// <summary>
        /// The formula has no bounds until setMinMax is called.
        /// </summary>
        private double m_minimum = double.MinValue, m_maximum = double.MaxValue;

        public abstract string Formula { get; set; }
        protected abstract void rawSetFormula(string formula);
        public abstract string Name { get; set; }
        public abstract void evaluate();
        public abstract double Value { get; set; }
        public abstract void onUsedFormulaRenamed(string oldName, IFormula formula);
        public abstract void onUsedFormulaDeleted(IFormula formula);
        public abstract IMTDouble getValueVariable();

        /// <summary>Null when the formula is fine; else the message, which may end with %%column.</summary>
        public string Error { get { return m_error; } }
        public Guid Guid { get { return m_guid; } }
        public double Minimum { get { return m_minimum; } }
        public double Maximum { get { return m_maximum; } }
        public string Description { get; set; }
        public int ScopeLevel { get; set; }

        /// <summary>
        /// The two bounds are not checked against each other.
        /// </summary>
        public virtual void setMinMax(double min, double max)
        {
            m_minimum = min;
            m_maximum = max;
        }

        public const int HISTORY_SIZE = 200;
        /// <summary>
        /// Ring buffer. Unrecorded slots stay 0 until 200 values have been recorded.
        /// </summary>
        private readonly double[] m_history = new double[HISTORY_SIZE];
        private int m_historyFirstIndex;

        /// <summary>The last values, one per evaluation, oldest at HistoryFirstIndex.</summary>
        public double[] History { get { return m_history; } }
        public int HistoryFirstIndex { get { return m_historyFirstIndex; } }

        /// <summary>
        /// After 201 values, slot 0 holds the newest and HistoryFirstIndex is 1, the oldest.
        /// </summary>
        protected void recordHistory(double value)
        {
            m_history[m_historyFirstIndex] = value;
            m_historyFirstIndex = (m_historyFirstIndex + 1) % HISTORY_SIZE;
        }

        protected void onRenamed(string lastName)
        {
            // lastName is the name before the change. It may be null or empty, which FormulaSystem
            // checks.
            Renamed?.Invoke(this, lastName);
        }

        protected void clearError()
        {
            // Clearing the error raises no event.
            m_error = null;
        }

        protected void fireFormulaChange()
        {
            FormulaChange?.Invoke(this);
        }

        protected void fireFormulaError()
        {
            FormulaError?.Invoke(this);
        }
    }
}
