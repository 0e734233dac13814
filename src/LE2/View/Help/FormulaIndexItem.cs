/*
 * Contract for a formula index entry that reports whether it contains the given text.
 */
using LE2.Model.Grid;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Controls;

namespace LE2.View.Help
{
    public interface FormulaIndexItem
    {
        bool contains(String text);
    }
}
