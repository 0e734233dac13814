using System.Windows;

namespace LE2.View.Grid
{
    /// <summary>Asks how many copies of a grid or group to make and how they are linked to the original.</summary>
    public partial class DuplicateGridWindow : Window
    {
        /// <summary>
        /// How the copies are tied to the source: not at all, by positions, or by inputs.
        /// </summary>
        public enum ELinkedMode { none, positions, inputs }

        public DuplicateGridWindow()
        {
            InitializeComponent();
        }

        public int NbGrids
        {
            get { return (int)nbBox.Value; }
        }

        public ELinkedMode LinkedMode
        {
            // Anything other than positions or inputs counts as none, even if no button is
            // checked.
            get { return positionsBtn.IsChecked == true ? ELinkedMode.positions : inputsBtn.IsChecked == true ? ELinkedMode.inputs : ELinkedMode.none; }
            set
            {
                // Exactly one of the three buttons ends up checked.
                notLinkedBtn.IsChecked = value == ELinkedMode.none;
                positionsBtn.IsChecked = value == ELinkedMode.positions;
                inputsBtn.IsChecked = value == ELinkedMode.inputs;
            }
        }

        /// <summary>Duplicate a master grid together with every grid linked to it.</summary>
        public bool IsMasterDeepDuplicate
        {
            // The box counts only while shown through showMasterDeepDuplicate. While hidden, it
            // reads false even if checked.
            get { return masterDeepBox.Visibility == Visibility.Visible && masterDeepBox.IsChecked == true; }
        }

        /// <summary>Only the current linked mode stays choosable (the source is itself linked).</summary>
        public void hideOtherLinkedModes()
        {
            // Keeps whichever mode is checked now, so set LinkedMode before calling this.
            ELinkedMode mode = LinkedMode;
            notLinkedBtn.Visibility = mode == ELinkedMode.none ? Visibility.Visible : Visibility.Collapsed;
            positionsBtn.Visibility = mode == ELinkedMode.positions ? Visibility.Visible : Visibility.Collapsed;
            inputsBtn.Visibility = mode == ELinkedMode.inputs ? Visibility.Visible : Visibility.Collapsed;
        }

        public void showMasterDeepDuplicate()
        {
            masterDeepBox.Visibility = Visibility.Visible;
        }

        /// <summary>For a group, "not linked" keeps the links its grids already have.</summary>
        public void renameNotLinkedToNoChanges()
        {
            notLinkedBtn.Content = "No changes";
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window, and ShowDialog returns true.
            DialogResult = true;
        }
    }
}
