/*
 * A modal dialog that sets the number box's range and decimals in the constructor and focuses the
 * box once loaded. On OK it commits the typed text before closing, so Value holds what was typed.
 */
using System.Windows;

namespace LE2.View.Grid
{
    /// <summary>Asks for one number between min and max with the given number of decimals.</summary>
    public partial class EnterANumberWindow : Window
    {
        public EnterANumberWindow(decimal min, decimal max, int decimals)
        {
            InitializeComponent();
            valueBox.MinValue = min;
            valueBox.MaxValue = max;
            valueBox.DecimalPlaces = decimals;
            Loaded += (s, e) => valueBox.setFocus();
        }

        public string Question
        {
            get { return questionBox.Text; }
            set { questionBox.Text = value; }
        }

        public decimal Value
        {
            get { return valueBox.Value; }
            set { valueBox.Value = value; }
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            // Commits the text still being typed into Value before the dialog closes and the
            // caller reads it.
            valueBox.updateValueFromText();
            DialogResult = true;
        }
    }
}
