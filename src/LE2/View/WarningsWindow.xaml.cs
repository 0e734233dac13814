/*
 * Shows a title and a list of warning strings in a dialog that OK closes.
 */
using System.Collections.Generic;
using System.Windows;

namespace LE2.View
{
    /// <summary>Lists the warnings a job logged (load, import, media...).</summary>
    public partial class WarningsWindow : Window
    {
        public WarningsWindow(string title, List<string> warnings)
        {
            InitializeComponent();
            titleBox.Text = title;
            // Because a List raises no change events, the list shown doesn't update after the
            // window opens.
            warningList.ItemsSource = warnings;
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
