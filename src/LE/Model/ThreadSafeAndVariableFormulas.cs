/*
 * Provides two formula kinds on top of the MTParser COM library. ThreadSafeBaseFormula runs
 * BaseFormula's recompile and its Formula, raw-formula and Name setters inside a lock on a
 * caller-supplied object, so formulas given the same object never run these at the same time.
 * VariableFormula has no expression: its value is stored directly, clamped to Minimum and Maximum,
 * and exposed to the parser as an MTDouble registered under its lowercased name. Renaming a
 * VariableFormula rebuilds that variable and restores the previous state if creation fails.
 */
using MTPARSERCOMLib;
using System;

namespace LE.Model
{
    public class ThreadSafeBaseFormula : BaseFormula
    {

        /// <summary>
        /// The lock must be non-null, since lock on null throws. Getters and evaluate are not
        /// overridden here, so they take no lock from this class.
        /// </summary>
        object m_lockObject;

        public ThreadSafeBaseFormula(object lockObject)
        {
            m_lockObject = lockObject;
        }

        public ThreadSafeBaseFormula(MTParser parser, object lockObject) : base(parser)
        {
            m_lockObject = lockObject;
        }

        public override void recompile()
        {
            lock (m_lockObject)
            {
                base.recompile();
            }
        }

        public override string Formula
        {
            set
            {
                lock (m_lockObject)
                {
                    base.Formula = value;
                }
            }
        }

        protected override void rawSetFormula(string formula)
        {
            lock (m_lockObject)
            {
                base.rawSetFormula(formula);
            }
        }

        public override string Name
        {
            set
            {
                lock (m_lockObject)
                {
                    base.Name = value;
                }
            }
        }
    }

    public class VariableFormula : IFormula
    {
        MTDouble m_variable;
        double m_value;
        string m_name = "";

        public VariableFormula(string name)
        {
            createVar(name);
        }

        /// <summary>
        /// A variable's formula text is its name, and assignments to Formula are ignored.
        /// </summary>
        public override String Formula
        {
            get
            {
                return m_name;
            }
            set
            {
            }
        }

        protected override void rawSetFormula(string formula)
        {
        }

        public override string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                string lastName = m_name;
                MTDouble lastVariable = m_variable;
                // The comparison ignores case, so a rename that only changes case is skipped and
                // the old spelling stays.
                if (string.Compare(m_name, value, true) == 0) return;
                try
                {
                    createVar(value);
                    // Runs only after the new variable was created, so renaming observers never
                    // see a failed rename.
                    onRenamed(lastName);
                    clearError();
                }
                catch (Exception e)
                {
                    // Restores the old name and variable, records the message as the error, and
                    // rethrows with the original as inner exception.
                    m_error = e.Message;
                    m_name = lastName;
                    m_variable = lastVariable;
                    throw new Exception(m_error, e);
                }
            }
        }

        void createVar(string name)
        {
            m_name = name;
            m_variable = new MTDouble();
            // The parser variable uses the lowercased name and starts from the current value, so a
            // rename keeps the value.
            m_variable.create(name.ToLower(), m_value);
        }

        public override void evaluate()
        {
        }

        public override double Value
        {
            get
            {
                return m_value;
            }
            set
            {
                double nv = value; 
                // Out-of-range values are clamped, and only a changed result is pushed to the
                // parser variable.
                nv = Constants.restrainValue(nv, Minimum, Maximum);
                if (nv != m_value)
                {
                    m_value = nv;
                    m_variable.setValue(m_value);
                }
            }
        }

        public override void onUsedFormulaRenamed(string oldName, IFormula formula)
        {
        }

        public override void onUsedFormulaDeleted(IFormula formula)
        {
        }

        public override IMTDouble getValueVariable()
        {
            return m_variable;
        }

        public override String ToString()
        {
            return m_name;
        }
    }
}
