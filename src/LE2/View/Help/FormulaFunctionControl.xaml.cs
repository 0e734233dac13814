/*
 * Shows one parser function's prototype and description as an entry in the formula index, and
 * supplies the text match and sort key that the index uses.
 */
using LE.Model;
using MTPARSERCOMLib;
using System;
using System.Windows;
using System.Windows.Controls;

namespace LE2.View.Help
{
    /// <summary>
    /// Logique d'interaction pour FormulaFunctionControl.xaml
    /// </summary>
    public partial class FormulaFunctionControl : UserControl, FormulaIndexItem
    {
        public FormulaFunctionControl(sMTFunction function)
        {
            InitializeComponent();

            prototypeBox.Text = function.helpString;
            descriptionBox.Text = function.description;
            // Ensures every description ends with a period, e.g. "Returns the sine" becomes
            // "Returns the sine.".
            if (!descriptionBox.Text.EndsWith("."))
            {
                descriptionBox.Text += ".";
            }
        }

        #region FormulaIndexItem Members

        public bool contains(string text)
        {
            // Matches if the text occurs in either box as a substring, ignoring case.
            return prototypeBox.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) != -1 || descriptionBox.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) != -1;
        }

        /// <summary>
        /// The index inserts entries in order of this string, so functions are sorted by prototype.
        /// </summary>
        public override string ToString()
        {
            return prototypeBox.Text;
        }
        #endregion
    }
}
