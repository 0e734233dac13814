/*
 * A modal dialog that offers the known fixture groups in an editable combo box. It is centred on
 * the main window, and the caller reads Group after OK.
 */
using System.Collections.Generic;
using System.Windows;

namespace LE2.View.Fixtures
{
    /// <summary>
    /// Logique d'interaction pour ChangeGroupWindow.xaml
    /// </summary>
    public partial class ChangeGroupWindow : Window
    {
        public ChangeGroupWindow(List<string> groups)
        {
            InitializeComponent();
            groupBox.StaysOpenOnEdit = true;
            groupBox.IsEditable = true;
            // Centring on the owner needs Owner; here that is the application's main window.
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;
            okBtn.Click += okBtn_Click;
            cancelBtn.Click += cancelBtn_Click;

            foreach (string group in groups)
                groupBox.Items.Add(group);
            // Focus is queued on the dispatcher so it runs after the window has been shown, not
            // during construction.
            this.Dispatcher.BeginInvoke(new System.Action(() => { 
                groupBox.Focus();
            }));
        }

        public string Group
        {
            get { return groupBox.Text; }
            set { groupBox.Text = value; }
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            Close();
        }

        /// <summary>
        /// DialogResult true tells the caller to read Group; Cancel sets false.
        /// </summary>
        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }
    }
}
