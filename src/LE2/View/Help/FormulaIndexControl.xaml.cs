/*
 * Builds a searchable index of a formula's functions and variables, each shown as an entry
 * control. setFormula must be called before use: it stores the view for the online link, rebuilds
 * both panels in sorted order, then reapplies the current filter. On every filter change, each
 * entry stays visible only if it contains all filter terms. Each section title is hidden when none
 * of its entries match, and a "no result" title appears when neither section has a match.
 */
using LE.Model;
using LE.View;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace LE2.View.Help
{
    /// <summary>
    /// Logique d'interaction pour FormulaIndexControl.xaml
    /// </summary>
    public partial class FormulaIndexControl : UserControl
    {
        private BaseFormula m_formula;
        /// <summary>
        /// Every entry control added since the last setFormula, across both panels.
        /// </summary>
        private List<UIElement> m_allElements = new List<UIElement>();
        /// <summary>
        /// Set by setFormula; the online link handler uses it, so clicking the link before
        /// setFormula has run has no view to call.
        /// </summary>
        private IMainView m_view;

        public FormulaIndexControl()
        {
            InitializeComponent();
            closeBtn.Click += closeBtn_Click;
            onlineLink.Click += onlineLink_Click;
            filterBox.FilterChanged += filterBox_FilterChanged;
        }

        public void setFocus()
        {
            // Focus is queued on the dispatcher rather than set now, so it runs after work already
            // queued, such as showing this control.
            this.Dispatcher.BeginInvoke((Action)delegate { filterBox.setFocus(); });
        }

        void onlineLink_Click(object sender, RoutedEventArgs e)
        {
            m_view.openWebLink("https://docs.example/commandline.html");
        }

        void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Closing only collapses the control; its entries and filter stay in place for the
            // next time it is shown.
            this.Visibility = System.Windows.Visibility.Collapsed;
        }

        public void setFormula(BaseFormula formula, IMainView view)
        {
            m_view = view;
            m_formula = formula;
            m_allElements.Clear();
            populateFunctions();
            populateVariables();
            // Reapplies the filter text already typed, so the rebuilt entries come out filtered
            // the same way as before.
            filterBox_FilterChanged(filterBox, filterBox.Filters);
        }

        private void populateFunctions()
        {
            functionPanel.Children.Clear();

            // Lists the parser's defined functions one by one, by index.
            MTPARSERCOMLib.MTParser parser = m_formula.getParser();
            int nb = parser.getNbDefinedFuncs();
            SortedDictionary<string, MTPARSERCOMLib.sMTFunction> funcs = new SortedDictionary<string, MTPARSERCOMLib.sMTFunction>();
            for (int a = 0; a < nb; a++)
            {
                MTPARSERCOMLib.sMTFunction func = parser.getFunc(a);
                // Skips symbols starting with "__" and any symbol already added under the same
                // lowercase form, so "Sin" and "sin" yield only one entry.
                if (!func.symbol.StartsWith("__") && !funcs.ContainsKey(func.symbol.ToLower()))
                {
                    addControl(new FormulaFunctionControl(func), functionPanel.Children);
                    // The dictionary serves as a set of lowercased symbols already taken.
                    funcs.Add(func.symbol.ToLower(), func);
                }
            }
        }

        private void populateVariables()
        {
            variablePanel.Children.Clear();
            foreach (IFormula formula in m_formula.getAllFormulas())
            {
                addControl(new FormulaVariableControl(formula), variablePanel.Children);
            }
        }

        /// <summary>
        /// Inserts the control before the first existing entry whose text is not less than its own,
        /// which keeps the panel sorted. For example, with "abs" and "cos" present, "ceil" passes
        /// "abs", stops at "cos" and lands at position 1. The comparison is culture-sensitive.
        /// </summary>
        private void addControl(UIElement control, UIElementCollection container)
        {
            string text = control.ToString();
            int a = 0;
            for (; a < container.Count; a++)
            {
                if (string.Compare(text, container[a].ToString()) > 0)
                {
                    continue;
                }
                break;
            }
            container.Insert(a, control);
            m_allElements.Add(control);
        }

        private void filterBox_FilterChanged(FilterBox filterBox, string[] filters)
        {
            bool resultTrue = false;
            // Both panels are filtered even if the first one matches, because each call also sets
            // the visibility of that panel's entries.
            if (filterElements(filters, functionPanel.Children))
            {
                resultTrue = true;
                functionTitle.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                functionTitle.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (filterElements(filters, variablePanel.Children))
            {
                resultTrue = true;
                variableTitle.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                variableTitle.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (resultTrue)
            {
                noResultTitle.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                noResultTitle.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Shows an item only when it contains every filter term; with no terms, every item is
        /// shown. Returns whether any item stayed visible. Each element must implement
        /// FormulaIndexItem, which holds for both entry controls added here.
        /// </summary>
        private bool filterElements(string[] filters, UIElementCollection elements)
        {
            bool resultTrue = false;

        
            foreach (UIElement item in elements)
            {
                bool trueFilter = true;
                foreach (string filter in filters)
                {
                    if (!(item as FormulaIndexItem).contains(filter))
                    {
                        trueFilter = false;
                        // One missing term is enough to hide the item, so the remaining terms are
                        // not checked.
                        break;
                    }
                }
                if (trueFilter)
                {
                    item.Visibility = System.Windows.Visibility.Visible;
                    resultTrue = true;
                }
                else
                {
                    item.Visibility = System.Windows.Visibility.Collapsed;
                }
            }

            return resultTrue;
        }
    }
}
