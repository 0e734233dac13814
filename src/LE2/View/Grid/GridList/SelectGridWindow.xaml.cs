using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LE2.View.Grid.GridList
{
    /// <summary>
    /// Interaction logic for SelectGridWindow.xaml
    /// </summary>
    public partial class SelectGridWindow : Window {
        public SelectGridWindow(Console.ConsoleViewModel console, Guid? selectedGrid) {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterOwner; 
            okBtn.Click += okBtn_Click;
            cancelBtn.Click += cancelBtn_Click;
            clearSelectionBtn.Click += clearSelectionBtn_Click;
            Owner = Application.Current.MainWindow;

            // load the grid tree
            importControl.init(console.loadGridTreeImportForCurrentProject());
            importControl.TreeView.expandAll();

            // if the currently selected param has a grid attached
            if (selectedGrid != null)
            {
                // select it
                importControl.TreeView.selectGrid(selectedGrid.Value);
            }

            // trigger the initial grid changed event
            TreeView_SelectedGridChanged(null, importControl.SelectedItem?.grid);

            // Subscribed only after the preselection, so selecting the initial grid does not go
            // through the handler.
            importControl.TreeView.SelectedGridChanged += TreeView_SelectedGridChanged;

            // hook the filter up
            filterBox.FilterChanged += FilterBox_FilterChanged;

            // hook the doubleclick up
            importControl.MouseDoubleClick += ImportControl_MouseDoubleClick;

            IsVisibleChanged += MediaSelectorWindow_IsVisibleChanged;
        }

        private void TreeView_SelectedGridChanged(object sender, LE2.Model.Grid.GridTreeImport.Grid e) {
            // OK is enabled only while a grid is selected.
            okBtn.IsEnabled = e != null;
        }

        private void FilterBox_FilterChanged(FilterBox filterBox, string[] filters) {
            importControl.TreeView.setFilters(filters);
        }

        /// <summary>
        /// Get or set if the clear button should be visible
        /// </summary>
        public bool ShowClearButton {
            // Hidden rather than Collapsed, so the button keeps its layout slot and the other
            // buttons do not shift.
            get { return clearSelectionBtn.Visibility != Visibility.Hidden; }
            set {
                clearSelectionBtn.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Get the currently selected grid
        /// </summary>
        public Guid? SelectedGridId => importControl.SelectedItem?.grid?.id;

        private void ImportControl_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            // A double-click only confirms when a grid is selected; otherwise the window stays
            // open.
            if (SelectedGridId != null) {
                okBtn_Click(null, null);
            }
        }

        private void clearSelectionBtn_Click(object sender, RoutedEventArgs e) {
            DialogResult = null; // clearing the selection returns null as result.
            Close();
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e) {
            DialogResult = false;
            Close();
        }

        private void okBtn_Click(object sender, RoutedEventArgs e) {
            DialogResult = true;
            Close();
        }

        private void MediaSelectorWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // Focus the filter every time the window is shown, so typing filters the tree at once.
            if (IsVisible) {
                filterBox.setFocus();
            }
        }
    }
}
