using System.Collections.Generic;
using System.Windows;

namespace LE2.View.Grid
{
    /// <summary>Asks to pick one item of a list of names (MIDI device clock); SelectedIndex is the index of the picked one.</summary>
    public partial class SelectItemInListWindow : Window
    {
        public SelectItemInListWindow(IEnumerable<string> items)
        {
            InitializeComponent();
            // A list index equals the position of the name in the order items yields them.
            foreach (string item in items)
            {
                itemList.Items.Add(item);
            }
        }

        public int SelectedIndex
        {
            get { return itemList.SelectedIndex; }
            set { itemList.SelectedIndex = value; }
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            // OK does nothing without a selection, so SelectedIndex is at least 0 whenever
            // ShowDialog returns true.
            if (itemList.SelectedIndex < 0)
            {
                return;
            }
            DialogResult = true;
        }
    }
}
