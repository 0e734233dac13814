/*
 * Dialog for a grid's new size in cells. The boxes' values are read as ints, so any fraction is
 * truncated.
 */
using System.Windows;

namespace LE2.View.Grid
{
    /// <summary>Asks for the new width and height of a grid (in cells).</summary>
    public partial class ResizeGridWindow : Window
    {
        public ResizeGridWindow()
        {
            InitializeComponent();
        }

        public int GridWidth
        {
            get { return (int)widthBox.Value; }
            set { widthBox.Value = value; }
        }

        public int GridHeight
        {
            get { return (int)heightBox.Value; }
            set { heightBox.Value = value; }
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            // Commits each box's typed text to its Value before closing, so the size read after
            // ShowDialog matches what is shown.
            widthBox.updateValueFromText();
            heightBox.updateValueFromText();
            DialogResult = true;
        }
    }
}
