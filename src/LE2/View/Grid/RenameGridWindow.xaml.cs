/*
 * Prompts for a name. OK is enabled only when the text has a non-space character, unless
 * AllowEmptyText is set, and the check runs again on every text change and when AllowEmptyText
 * changes. The text is focused and selected on load, so typing replaces it.
 */
using System.Windows;
using System.Windows.Controls;

namespace LE2.View.Grid
{
    /// <summary>Asks for a name (grid, group, colour, slider...); ShowDialog() is true when confirmed.</summary>
    public partial class RenameGridWindow : Window
    {
        private bool m_allowEmptyText;

        public RenameGridWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => { textBox.Focus(); textBox.SelectAll(); };
            // Sets the button state before any Text or AllowEmptyText is assigned.
            updateOk();
        }

        public string Text
        {
            get { return textBox.Text; }
            set { textBox.Text = value; }
        }

        public bool AllowEmptyText
        {
            get { return m_allowEmptyText; }
            set { m_allowEmptyText = value; updateOk(); }
        }

        private void updateOk()
        {
            okBtn.IsEnabled = m_allowEmptyText || textBox.Text.Trim().Length > 0;
        }

        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            updateOk();
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
