/*
 * Shows one formula variable's name, optional value range and description as an entry in the
 * formula index, and supplies the same case-insensitive text match and sort key as the function
 * entries.
 */
using LE.Model;
using System;
using System.Windows;
using System.Windows.Controls;

namespace LE2.View.Help
{
    /// <summary>
    /// Logique d'interaction pour FormulaVariableControl.xaml
    /// </summary>
    public partial class FormulaVariableControl : UserControl, FormulaIndexItem
    {
        public FormulaVariableControl(IFormula formula)
        {
            InitializeComponent();
            
            setFormula(formula);

        }



        private void setFormula(IFormula formula)
        {
            prototypeBox.Text = formula.Name;

            // double.MinValue as the minimum means no range is shown. Otherwise the name gains
            // "(min-max)", e.g. a variable "speed" with limits 0 and 100 shows "speed (0-100)".
            if (formula.Minimum != double.MinValue)
            {
                prototypeBox.Text += " (" +formula.Minimum.ToString() + "-" + formula.Maximum.ToString() + ")";
            }

            descriptionBox.Text = formula.Description;

            // As with functions, the description is made to end with a period.
            if (!descriptionBox.Text.EndsWith("."))
            {
                descriptionBox.Text += ".";
            }
                
        }
        #region FormulaIndexItem Members

        public bool contains(string text)
        {
            return prototypeBox.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) != -1 || descriptionBox.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) != -1;
        }

        /// <summary>
        /// The index sorts variable entries by this text, so the range suffix takes part in the
        /// ordering.
        /// </summary>
        public override string ToString()
        {
            return prototypeBox.Text;
        }
        #endregion
    }
}
