using System;
using System.Windows.Controls;

namespace LE2.View
{
    /// <summary>
    /// A text box for filtering lists: each change of the text raises FilterChanged with the words typed
    /// (split on white space, lower-case, empty ones removed).
    /// </summary>
    public partial class FilterBox : UserControl
    {
        public delegate void FilterChangedHandler(FilterBox box, string[] filters);

        public event FilterChangedHandler FilterChanged;

        public FilterBox()
        {
            InitializeComponent();
        }

        /// <summary>The words of the text, lower-case, without empty ones.</summary>
        public string[] Filters
        {
            get
            {
                // A null separator array splits on any white space. Null text counts as empty,
                // giving no filters.
                return (textBox.Text ?? "").ToLowerInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>True when no filter word is typed.</summary>
        public bool IsEmpty
        {
            get { return Filters.Length == 0; }
        }

        public string Text
        {
            get { return textBox.Text; }
            // Null becomes empty, which raises FilterChanged with no filters.
            set { textBox.Text = value ?? ""; }
        }

        /// <summary>
        /// Selecting all means the next keystroke replaces the old filter.
        /// </summary>
        public void setFocus()
        {
            textBox.Focus();
            textBox.SelectAll();
        }

        /// <summary>Raises FilterChanged with the current filters (to filter a list that was just repopulated).</summary>
        public void applyFilters()
        {
            FilterChanged?.Invoke(this, Filters);
        }

        /// <summary>
        /// Fires on every edit, including when Text is set in code.
        /// </summary>
        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            applyFilters();
        }
    }
}
