/*
 * Named input mode control over a list of formulas, with calls to use the mode and to refresh its
 * values.
 */
using LE.Model;
using System.Collections.Generic;

namespace LE2.View.Grid
{
    interface FormulaInputModeControl
    {
        string Name { get; }
        List<BaseFormula> Formulas { get; set; }

        FormulaInputModeType InputModeType { get; }

        void use();
        void refreshValues();
    }
}
