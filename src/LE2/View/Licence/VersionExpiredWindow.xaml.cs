/*
 * Shows a given message in a centred window that stays on top and closes on OK.
 */
using System.Windows;

namespace LE2.View.Licence
{
    public partial class VersionExpiredWindow : Window
    {
        public VersionExpiredWindow(string message)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // No Owner is set here, unlike the other licence windows. Topmost keeps it above other
            // windows.
            Topmost = true;
            messageBox.Text = message;
            okBtn.Click += okBtn_Click;
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
