/*
 * Modal picker that fills a combo box with the given modes, preselects the entry whose Id equals
 * the current mode's, and exposes the choice through Mode; OK and Cancel close the window with
 * DialogResult true or false.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LE.Model.Fixtures;

namespace LE2.View.Fixtures
{
    /// <summary>
    /// Interaction logic for ChangeModeWindow.xaml
    /// </summary>
    public partial class ChangeModeWindow : Window
    {
        /// <summary>
        /// curMode is read once per listed mode, so it must be non-null whenever modes is
        /// non-empty; with no Id match nothing is selected and Mode returns null.
        /// </summary>
        public ChangeModeWindow(IList<Mode> modes, Mode curMode)
        {
            InitializeComponent();

            // window properties
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;

            // populate combo box
            foreach (Mode mode in modes)
            {
                modeBox.Items.Add(mode);
                // set selected item based on id (could be a new instance)
                if (mode.Id == curMode.Id)
                    modeBox.SelectedItem = mode;
            }

            okBtn.Click += okBtn_Click;
            cancelBtn.Click += cancelBtn_Click;
        }

        public Mode Mode
        {
            get { return modeBox.SelectedItem as Mode; }
            set { modeBox.SelectedItem = value; }
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
