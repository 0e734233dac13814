/*
 * Lists the palette's colours and lets the user add, duplicate, delete, rename and edit them,
 * switching between a list view and a colour-editor view. init must run before the other handlers.
 * It subscribes to the manager's add and remove events and builds one view model per existing
 * colour into the collection bound to the list, sorted by name. Editing starts a change on each
 * selected view model and hands them to the selector. OK then commits them as one composite
 * command through CommandKeeper, while Cancel reverts them. Adding or removing a palette colour,
 * or a change in this panel's visibility, cancels any open edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LE.View;
using System.Windows;
using System.Windows.Controls;
using LE2.Model.ColorPalette;
using System.Collections.ObjectModel;
using LE.Model;
using System.Windows.Input;
using LE2.Controller.Command;
using LE2.View.Grid.GridList;
using LE2.Model.Grid;

namespace LE2.View.Grid.ColorPalette
{
    /// <summary>
    /// Interaction logic for ColorPaletteControl.xaml
    /// </summary>
    public partial class ColorPaletteControl : UserControl
    {
        /// <summary>
        /// Assigned in init; the button handlers and manager callbacks dereference it and the view
        /// without checks.
        /// </summary>
        private ColorPaletteManager m_manager;
        private LE.View.IMainView m_view;
        private LE.Model.IConsole m_console;
        /// <summary>
        /// Holds one view model per known palette colour. Filtering and sorting are applied to the
        /// list's item view, not to this collection.
        /// </summary>
        private ObservableCollection<SuperColorViewModel> m_colors = new ObservableCollection<SuperColorViewModel>();

        public ColorPaletteControl()
        {
            InitializeComponent();

            // -----------------------------
            // hook up events
            // -----------------------------
            okBtn.Click += okBtn_Click;
            cancelBtn.Click += cancelBtn_Click;
            clearColorsBtn.Click += clearColorsBtn_Click;
            loopBox.Click += loopBox_Click;
            equidistantBox.Click += EquidistantBox_Click;
            snapTransitionsBox.Click += SnapTransitionsBox_Click;

            newColorBtn.Click += newColorBtn_Click;
            duplicateColorBtn.Click += DuplicateColorBtn_Click;
            deleteColorBtn.Click += deleteColorBtn_Click;
            editColorBtn.Click += editColorBtn_Click;
            editNameBtn.Click += editNameBtn_Click;
            closeBtn.Click += closeBtn_Click;
            
            colorFilter.FilterChanged += colorFilter_FilterChanged;
            colorList.SelectionChanged += colorList_SelectionChanged;

            // Extended selection lets edit, duplicate and delete act on several colours at once.
            colorList.SelectionMode = SelectionMode.Extended;
            
            IsVisibleChanged += ColorPaletteControl_IsVisibleChanged;

            // Starts in list mode with the list's title text.
            closeColorSelector();
        }

        /// <summary>
        /// Only the selector's settings go into the node.
        /// </summary>
        public void save(System.Xml.XmlNode node)
        {
            selectorControl.save(node);
        }

        public void load(System.Xml.XmlNode node)
        {
            selectorControl.load(node);
        }

        public void init(IMainView view, LE.Model.IConsole console)
        {
            // remember the color palette and mainview
            m_manager = console.ColorPaletteManager;
            m_view = view;
            m_console = console;

            // we want to know of any new added or removed colors
            m_manager.ColorAdded += manager_ColorAdded;
            m_manager.ColorRemoved += manager_ColorRemoved;

            // load all colors in palette
            foreach(var color in m_manager.Colors)
            {
                // Existing colours go through the same handler as later additions, so each gets
                // its view model and NameChanged subscription. The editor is hidden at this point,
                // so the cancel inside the handler does nothing.
                manager_ColorAdded(color);
            }

            // set the viewmodels as datasource for the colors list
            colorList.DataContext = m_colors;
            colorList.ItemsSource = m_colors;

            // After sorting, the selection handler is called with null arguments; it only reads
            // colorList.SelectedItem, so it disables the item buttons while nothing is selected.
            applySort();

            // update the UI
            colorList_SelectionChanged(null, null);
            colorList.MouseDoubleClick += colorList_MouseDoubleClick;
        }

        /// <summary>
        /// Returns true when Escape was consumed by cancelling an open edit, false so the caller
        /// can handle the key some other way.
        /// </summary>
        public bool handleEscapeKey()
        {
            if (IsEditingColor)
            {
                cancelBtn_Click(null, null);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// F2 is marked handled before the rename dialog opens, so child controls do not also
        /// process it. Rename does nothing without a selected item.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                e.Handled = true;

                editNameBtn_Click(null, null);
            }

            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Edit mode has no flag of its own; it is read from the editor container's visibility.
        /// </summary>
        public bool IsEditingColor
        {
            get { return selectorContainer.Visibility == Visibility.Visible; }
        }

        /// <summary>
        /// Clearing first keeps exactly one Name sort; it runs again on every rename so the list
        /// re-sorts.
        /// </summary>
        private void applySort()
        {
            colorList.Items.SortDescriptions.Clear();
            colorList.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));
        }

        #region edit color

        private void colorList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            editSelectedColor();
        }

        private void editSelectedColor()
        {
            // With an empty selection the editor is never opened.
            if (colorList.SelectedItems.Count == 0)
                return;

            // make the selected colors editable
            List<SuperColorViewModel> list = new List<SuperColorViewModel>();
            // startColorChange is called on each view model before the selector gets it, so a
            // later cancel or commit has a starting state for every edited colour.
            foreach (var color in colorList.SelectedItems)
            {
                list.Add((SuperColorViewModel)color);
                ((SuperColorViewModel)color).startColorChange();
            }

            // pass the list of colors to edit to the control
            selectorControl.ColorViewModels = list;

            // set the options from the selection
            loopBox.IsChecked = selectorControl.IsLoop;
            // The checkboxes copy values the selector derives from the list just assigned, so
            // ColorViewModels must be set before these reads.
            equidistantBox.IsChecked = selectorControl.EquidistantColors;
            snapTransitionsBox.IsChecked = selectorControl.SnapTransitions;

            showColorSelector();
        }

        private void cancelColorSelector()
        {
            // check if we are editing a color
            if (IsEditingColor)
            {
                // The editor is hidden before reverting, so an exception from a revert still
                // leaves the list view showing and is reported through the main view's error
                // handler.
                try
                {
                    // hide the editor
                    closeColorSelector();

                    // discard the changes
                    foreach (var viewModel in selectorControl.ColorViewModels)
                    {
                        viewModel.cancelColorChange();
                    }
                }
                catch (Exception ex)
                {
                    m_view.EventHandler.onError("Error reverting color", ex);
                }
            }
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            cancelColorSelector();   
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // hide the editor
                closeColorSelector();

                // View models whose commit returns null add nothing. The others are executed
                // together as a single command.
                CompositeCommand command = new CompositeCommand();

                // commit the changes
                foreach (var viewModel in selectorControl.ColorViewModels)
                {
                    var change = viewModel.commitColorChange();
                    if (change != null)
                    {
                        command.add(change);
                    }
                }

                CommandKeeper.execute(command);
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError("Error comitting color", ex);
            }
        }

        private void clearColorsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Resets the selector's colours; palette entries are not touched here.
            selectorControl.resetColors();   
        }

        private void loopBox_Click(object sender, RoutedEventArgs e)
        {
            // A two-state checkbox click leaves IsChecked true or false, so Value can be read
            // directly.
            selectorControl.IsLoop = loopBox.IsChecked.Value;
        }

        private void EquidistantBox_Click(object sender, RoutedEventArgs e)
        {
            selectorControl.EquidistantColors = equidistantBox.IsChecked.Value;
        }

        private void SnapTransitionsBox_Click(object sender, RoutedEventArgs e)
        {
            selectorControl.SnapTransitions = snapTransitionsBox.IsChecked.Value;
        }

        private void showColorSelector()
        {
            // show selector, hide list
            selectorContainer.Visibility = Visibility.Visible;
            colorListContainer.Visibility = Visibility.Hidden;

            titleBox.Content = "Editing your color will update all attributes linked to it.";
        }

        private void closeColorSelector()
        {
            // hide selector, show list
            selectorContainer.Visibility = Visibility.Hidden;
            colorListContainer.Visibility = Visibility.Visible;

            titleBox.Content = "Here you find all your colors. Link them to the hue, saturation and intensity attributes." +
                " Select multiple colors to modify them all at once.";
        }

        #endregion

        #region manage attr list

        private void manager_ColorRemoved(SuperColor color)
        {
            // Manager events may arrive off the UI thread. The call is re-posted to the dispatcher
            // and returns, so the body below runs only on the UI thread.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(
                    () => { manager_ColorRemoved(color); }), null);
                return;
            }

            // Any open edit is cancelled before the collection changes, discarding its uncommitted
            // changes.
            cancelColorSelector();

            // The view model is found by comparing its SuperColor with == against the removed
            // colour.
            var viewModel = m_colors.FirstOrDefault(x => x.SuperColor == color);

            // model does not exist anymore or is unknown
            if (viewModel == null)
            {
                // Colours without a view model are ignored.
                return;
            }

            m_colors.Remove(viewModel);
            // Unsubscribing lets the removed view model stop triggering re-filter and re-sort.
            viewModel.NameChanged -= viewModel_NameChanged;
        }

        private void manager_ColorAdded(SuperColor color)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(
                    () => { manager_ColorAdded(color); }), null);
                return;
            }

            cancelColorSelector();

            var viewModel = new SuperColorViewModel(color);
            // Renaming this colour later re-applies filters and sort through this subscription.
            viewModel.NameChanged += viewModel_NameChanged;

            m_colors.Add(viewModel);
        }

        private void applyFilters()
        {
            // Reassigning the predicate makes the view re-evaluate every item, which picks up both
            // new filter text and changed names.
            colorList.Items.Filter = isColorVisible;
        }

        private void viewModel_NameChanged(SuperColorViewModel color)
        {
            applyFilters();
            applySort();
        }

        private void colorFilter_FilterChanged(FilterBox filterBox, string[] filters)
        {
            applyFilters();
        }

        /// <summary>
        /// An item is shown only if its name matches every active filter. With filters "red" and
        /// "dark", a name must match both; with no filters, every item is shown.
        /// </summary>
        private bool isColorVisible(object o)
        {
            SuperColorViewModel color = o as SuperColorViewModel;

            foreach (var filter in colorFilter.Filters)
            {
                if (!ViewConstants.isFilterMatching(color.Name, filter))
                    return false;
            }

            return true;
        }

        private void editNameBtn_Click(object sender, RoutedEventArgs e)
        {
            SuperColorViewModel color = colorList.SelectedItem as SuperColorViewModel;

            if (color == null)
                return;

            RenameGridWindow window = new RenameGridWindow();
            window.Text = color.Name;
            window.Title = "Enter your color name";
            // Cancelling the dialog returns false and leaves the name unchanged.
            if (!window.ShowDialog().Value)
                return;

            color.Name = window.Text;
        }

        private void editColorBtn_Click(object sender, RoutedEventArgs e)
        {
            editSelectedColor();
        }

        private void DuplicateColorBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CompositeCommand command = new CompositeCommand();
                foreach (SuperColorViewModel color in colorList.SelectedItems)
                {
                    // create a new unique name
                    int ignore;
                    // The new name is made unique against the names currently in the manager; the
                    // out count is not used.
                    string newName = ViewConstants.findUniqueItemName(color.Name, m_manager.Colors.Select(c => c.Name), out ignore);

                    // clone the xml
                    var xml = new System.Xml.XmlDocument();
                    // The copy is made by saving the colour into a throwaway XML node and loading
                    // that node into a fresh SuperColor. The name and id are then replaced so the
                    // copy does not reuse the original's.
                    var node = XmlHelpers.createChild(xml, "node");
                    color.SuperColor.save(node);

                    // create new color with name and xml
                    var newColor = new SuperColor();
                    newColor.load(node);
                    newColor.Name = newName;
                    newColor.generateNewId();

                    // The copies are only added to the manager when the composite executes, and
                    // the manager's ColorAdded then creates their list entries.
                    command.add(new NewSuperColorCommand(m_manager, newColor));
                }

                CommandKeeper.execute(command);
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError("Error duplicating color", ex);
            }
        }

        private void deleteColorBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CompositeCommand command = new CompositeCommand();
                foreach (SuperColorViewModel color in colorList.SelectedItems)
                {
                    // Each delete command is also given the console's grid manager.
                    command.add(new DeleteSuperColorCommand(m_manager, color.SuperColor, m_console.GridManager));
                }

                CommandKeeper.execute(command);
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError("Error deleting color", ex);
            }
        }

        private void newColorBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RenameGridWindow window = new RenameGridWindow();
                window.Text = "new color";
                window.Title = "Enter your color name";
                if (!window.ShowDialog().Value)
                    return;

                // add a new color
                SuperColor color = new SuperColor();
                color.Name = window.Text;
                // Apart from its name, the new colour keeps the SuperColor constructor's defaults.
                CommandKeeper.execute(new NewSuperColorCommand(m_manager, color));
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError("Error adding color", ex);
            }
        }

        private void colorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is the first selected entry, so all four buttons are enabled whenever
            // at least one colour is selected.
            bool enabled = colorList.SelectedItem is SuperColorViewModel;
            deleteColorBtn.IsEnabled = duplicateColorBtn.IsEnabled = editNameBtn.IsEnabled = editColorBtn.IsEnabled = enabled;
        }

        /// <summary>
        /// Either showing or hiding the panel cancels an open edit and reverts its changes.
        /// </summary>
        private void ColorPaletteControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // if we open / close the pane while editing a color, cancel the color editor
            cancelColorSelector();
        }

        #endregion

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Hiding goes through the main view's flag rather than this control's own visibility.
            m_view.ColorPaletteVisible = false;
        }
    }
}
