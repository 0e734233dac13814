/*
 * Lets formulas read each other's values by name by keeping variable definitions in their parsers
 * in step with the set. Adding a formula defines variables both ways between it and each member,
 * renaming swaps the old name for the new one in the other parsers, and removing undefines both
 * ways and notifies the remaining users. beginUpdate and endUpdate nest a counter; while it is
 * above zero, the recompile after an add or a rename is deferred, and the last endUpdate
 * recompiles every formula in error. Only BaseFormula instances have parsers; other IFormula
 * members get just the notifications.
 */
using System.Collections.Generic;
using System.Linq;

namespace LE.Model
{
    /// <summary>
    /// A set of formulas that read each other by name: each formula's value variable is defined in the parsers of the
    /// others. Renaming a formula updates the expressions that use it; removing one leaves its users in error.
    /// </summary>
    public class FormulaSystem
    {
        private readonly List<IFormula> m_formulas = new List<IFormula>();
        /// <summary>
        /// Nesting depth of beginUpdate calls.
        /// </summary>
        private int m_updateLevel;

        public void beginUpdate()
        {
            m_updateLevel++;
        }

        public void endUpdate()
        {
            // Example: begin, begin, end leaves 1 and returns; the next end reaches 0 and
            // recompiles. An extra end is reset to 0.
            if (--m_updateLevel > 0) return;
            m_updateLevel = 0;
            recompileFormulasInError(null);
        }

        public void addFormula(IFormula formula)
        {
            addFormula(formula, true);
        }

        public void addFormula(IFormula formula, bool notify)
        {
            // Adding a formula twice does nothing.
            if (m_formulas.Contains(formula)) return;
            foreach (IFormula other in m_formulas)
            {
                define(other, formula);
                define(formula, other);
            }
            m_formulas.Add(formula);
            (formula as BaseFormula)?.addSystem(this);
            formula.Renamed += formula_Renamed;
            // With notify false, nothing is recompiled now.
            if (notify && m_updateLevel == 0) recompileFormulasInError(formula);
        }

        public void removeFormula(IFormula formula)
        {
            // Removing a formula that is not a member does nothing.
            if (!m_formulas.Remove(formula)) return;
            formula.Renamed -= formula_Renamed;
            (formula as BaseFormula)?.removeSystem(this);
            foreach (IFormula other in m_formulas)
            {
                (other as BaseFormula)?.getParser().undefineVar(formula.Name);
                (formula as BaseFormula)?.getParser().undefineVar(other.Name);
                // The variables are undefined before the notification.
                other.onUsedFormulaDeleted(formula);
            }
        }

        public IEnumerable<IFormula> getAllFormulas()
        {
            // A copy, so callers can add or remove formulas while iterating it.
            return m_formulas.ToList();
        }

        /// <summary>Makes the value of <paramref name="used"/> readable by name in the expression of <paramref name="user"/>.</summary>
        private static void define(IFormula user, IFormula used)
        {
            BaseFormula baseFormula = user as BaseFormula;
            // A formula with no name is never defined.
            if (baseFormula == null || string.IsNullOrEmpty(used.Name)) return;
            baseFormula.getParser().defineVar(used.getValueVariable());
        }

        private void formula_Renamed(IFormula formula, string lastName)
        {
            foreach (IFormula other in m_formulas)
            {
                if (other == formula) continue;
                BaseFormula baseFormula = other as BaseFormula;
                // The old name is undefined first so the renamed variable does not stay under both
                // names.
                if (baseFormula != null && !string.IsNullOrEmpty(lastName)) baseFormula.getParser().undefineVar(lastName);
                define(other, formula);
                other.onUsedFormulaRenamed(lastName, formula);
            }
            if (m_updateLevel == 0) recompileFormulasInError(formula);
        }

        private void recompileFormulasInError(IFormula changed)
        {
            foreach (BaseFormula f in m_formulas.OfType<BaseFormula>())
            {
                // The changed formula is recompiled even without an error; passing null recompiles
                // only formulas in error.
                if (f.Error != null || f == changed) f.recompile();
            }
        }
    }
}
