/*
 * Hosts a filterable tree of grid groups and grid simulations, and turns selection, keyboard,
 * mouse, drag-and-drop and menu actions into calls on a GridManagerViewModel and into the
 * control's own events. setGridManager must run first: it builds the root GridListGroupViewModel
 * whose Children feed the tree, and sets the root group as active. Selection flows both ways: tree
 * selection changes update ActiveGroup and raise the selection events, and the SelectedGroup and
 * SelectedSimulation setters expand, reveal and select the matching node. Actions that open a
 * modal dialog restore keyboard focus to the tree through a one-shot 100 ms timer.
 */
using LE2.Controller.Command;
using LE2.Model.Grid;
using LE2.View.Console;
using LE2.View.Media;
using LE2.View.TreeViewHelper;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using DragDropEffects = System.Windows.DragDropEffects;
using MenuItem = System.Windows.Controls.MenuItem;
using MethodInvoker = System.Windows.Forms.MethodInvoker;
using Timer = System.Windows.Forms.Timer;
using UserControl = System.Windows.Controls.UserControl;

namespace LE2.View.Grid.GridList
{
    /// <summary>
    /// Interaction logic for GridTreeView.xaml
    /// </summary>
    public partial class GridTreeView : UserControl, GongSolutions.Wpf.DragDrop.IDropTarget
    {
        /*
         * EVENTS
         */
        public delegate void SelectedGroupChangeHandler(GridGroup group);
        /// <summary>
        /// Raised with the newly selected group, with the root group when the tree loses its
        /// selection, and from the SelectedGroup setter.
        /// </summary>
        public event SelectedGroupChangeHandler SelectedGroupChange;

        public delegate void SelectedSimulationChangeHandler(GridSimulation grid);
        /// <summary>
        /// Raised when a simulation node is selected in the tree and from the SelectedSimulation
        /// setter, which can pass null.
        /// </summary>
        public event SelectedSimulationChangeHandler SelectedSimulationChange;

        public delegate void GridActivatedHandler(GridSimulation grid);
        /// <summary>
        /// Raised by fireGridActivated, on Enter in the tree or the filter box or on a double
        /// click, and only while a simulation is selected.
        /// </summary>
        public event GridActivatedHandler SimulationActivated;

        public delegate void ActiveGroupChangeHandler(GridGroup group);
        /// <summary>
        /// Raised by the ActiveGroup setter, and only when the value actually changes.
        /// </summary>
        public event ActiveGroupChangeHandler ActiveGroupChange;

        /// <summary>
        /// Raised after every filter change; the bool tells whether anything in the whole tree is
        /// still visible, not just inside the active group.
        /// </summary>
        public event EventHandler<bool> VisibleSimulationsForActiveGroupChanged;

        /*
         * ATTRIBUTES
         */
        private GridGroup m_activeGroup;
        /// <summary>
        /// Assigned by setGridManager; the handlers below dereference it without checks, so they
        /// need that call first.
        /// </summary>
        private GridManagerViewModel m_manager;
        /// <summary>
        /// A Windows Forms timer used one-shot: each tick stops it before focusing the tree.
        /// </summary>
        private readonly Timer m_focusTimer = new Timer();
        /// <summary>
        /// Root of the view-model tree. Its Children are the ItemsSource, so the root group itself
        /// never appears as a row.
        /// </summary>
        private GridListGroupViewModel m_rootGroupViewModel;

        /*
         * CONTRUCTORS
         */
        public GridTreeView()
        {
            InitializeComponent();
            // Bindings declared inside gridTree resolve against this control.
            gridTree.DataContext = this;

            gridTree.SelectedItemChanged += gridTree_SelectedItemChanged;
            gridTree.KeyDown += gridTree_KeyDown;
            gridTree.PreviewMouseRightButtonDown += gridTree_PreviewMouseRightButtonDown;
            gridTree.PreviewKeyDown += gridTree_PreviewKeyDown;

            filterBox.FilterChanged += FilterBox_FilterChanged;
            filterBox.KeyDown += FilterBox_KeyDown;

            m_focusTimer.Interval = 100;
            m_focusTimer.Tick += m_focusTimer_Tick;
        }

        /*
         * METHODS
         */
        public void focusFilterBox()
        {
            filterBox.setFocus();
        }

        void FilterBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                fireGridActivated();
        }

        public bool AtLeastOneItemVisibleAfterFilter => emptyTreeBox.Visibility == Visibility.Collapsed;

        // Used to remove filter when clicking on Ids
        public void clearFilters()
        {
            filterBox.Text = "";
        }

        public void collapseAll()
        {
            // Walks the whole view-model tree from the root and collapses every node.
            m_rootGroupViewModel.setIsExpandedRecursive(false);
        }

        void FilterBox_FilterChanged(FilterBox filterBox, string[] filters)
        {
            // filter returns whether any node remains visible. That single result drives both the
            // empty-tree placeholder and the event raised below.
            bool hasVisibleItems = m_rootGroupViewModel.filter(filters);

            // An empty filter box skips auto-selection, so clearing the filter leaves the current
            // selection alone.
            if (!this.filterBox.IsEmpty)
                selectFirstVisibleSimulation(m_rootGroupViewModel.Children);

            // AtLeastOneItemVisibleAfterFilter reads this visibility back rather than storing its
            // own flag.
            emptyTreeBox.Visibility = hasVisibleItems ? Visibility.Collapsed : Visibility.Visible;

            VisibleSimulationsForActiveGroupChanged?.Invoke(this, hasVisibleItems);
        }

        public IEnumerable<GridSimulation> VisibleSimulationsForActiveGroup
        {
            get
            {
                if (ActiveGroup != null)
                {
                    // Finds the active group's node through the root view model's firstOrDefault.
                    // Only that node's direct visible simulation children are yielded; simulations
                    // inside nested groups are not.
                    var activeGroupVM = m_rootGroupViewModel.firstOrDefault(viewModel => viewModel.Data.group == ActiveGroup);
                    // The property is a lazy iterator, so it yields nothing when there is no
                    // active group or its node is not found, and it re-reads visibility each time
                    // it is enumerated.
                    if (activeGroupVM != null)
                        foreach (var childVM in activeGroupVM.Children)
                            if (childVM.IsVisible && childVM.Data.simulation != null)
                                yield return childVM.Data.simulation;
                }
            }
        }

        /**
         * Select the item that is visible in first position after a filter
         * Mainly useful when a user types Enter in the filter box in order to quickly activate the item
         */
        private bool selectFirstVisibleSimulation(ObservableCollection<TreeNodeViewModel<GridListItemData>> children)
        {
            // Depth-first, in display order: a visible group is searched before its later
            // siblings, and hidden groups are skipped with all their contents. Example: root
            // children [hidden sim A, visible group G containing visible sim B, visible sim C]
            // select B.
            if (children == null)
                return false;

            foreach (TreeNodeViewModel<GridListItemData> child in children)
            {
                if (child.IsVisible)
                {
                    if (child.Data.simulation != null)
                    {
                        // Going through the SelectedSimulation setter also sets ActiveGroup and
                        // raises SelectedSimulationChange.
                        SelectedSimulation = child.Data.simulation;
                        return true;
                    }
                    else
                    {
                        if (selectFirstVisibleSimulation(child.Children))
                            return true;
                    }
                }
            }

            return false;
        }

        void gridTree_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handle the Ctrl + <key> if has focus
            if ((Keyboard.Modifiers & ModifierKeys.Control) > 0)
            {
                // Only Ctrl+PageUp and Ctrl+PageDown are intercepted. Other Ctrl combinations
                // reach the tree unchanged.
                if (e.Key == Key.PageUp || e.Key == Key.PageDown)
                {
                    // Mark the key as handled, so we don't get any issues with
                    // the tree-view triggering an event to move to a new item.
                    e.Handled = true;

                    // The shortcut is forwarded to the main view with the current modifiers, so
                    // the tree has to be connected to a manager first.
                    m_manager.MainView.handleShortcutKey(Keyboard.Modifiers, e.Key);
                }
            }
        }

        public void setGridManager(GridManagerViewModel manager)
        {
            m_manager = manager;

            // Every call builds a fresh view-model tree from the manager's root group, so a second
            // call replaces all expansion, visibility and filter state.
            m_rootGroupViewModel = new GridListGroupViewModel(manager.RootGroup, null);
            gridTree.ItemsSource = m_rootGroupViewModel.Children;

            // Goes through the setter, so ActiveGroupChange fires unless the root was already
            // active.
            ActiveGroup = manager.RootGroup;
        }

        /*
         * ACCESSORS
         */
        public GridGroup ActiveGroup
        {
            get => m_activeGroup;
            set
            {
                // An equal value is ignored, so listeners are not notified twice for the same
                // group.
                if (m_activeGroup == value)
                    return;

                m_activeGroup = value;
                if (ActiveGroupChange != null)
                    ActiveGroupChange(value);
            }
        }

        /*
         * DRAG & DROP
         */
        void GongSolutions.Wpf.DragDrop.IDropTarget.DragOver(GongSolutions.Wpf.DragDrop.IDropInfo dropInfo)
        {
            // Despite its name, targetItem holds the dragged node, while moveTarget is the node
            // under the pointer. A drop outside any node counts as a drop on the root.
            TreeNodeViewModel<GridListItemData> targetItem = dropInfo.Data as TreeNodeViewModel<GridListItemData>;
            TreeNodeViewModel<GridListItemData> moveTarget = dropInfo.TargetItem as TreeNodeViewModel<GridListItemData>;
            if (moveTarget == null)
                moveTarget = m_rootGroupViewModel;

            bool targetCanReceiveItem = false;
            // Simulations may go into any group. Groups may go into a group only if the drop would
            // not place them inside themselves, and nothing may be dropped onto a simulation node.
            bool targetAndDropTargetAreGrids = targetItem is GridListSimulationViewModel && moveTarget is GridListGroupViewModel;
            bool targetAndDropTargetAreGroups = targetItem is GridListGroupViewModel && moveTarget is GridListGroupViewModel;
            if (targetAndDropTargetAreGrids)
                targetCanReceiveItem = true;
            else if (targetAndDropTargetAreGroups)
                targetCanReceiveItem = !isGroupDescendantOf(moveTarget as GridListGroupViewModel, targetItem as GridListGroupViewModel);

            // When the move is not allowed, neither the adorner nor the effect is set here.
            if (targetCanReceiveItem)
            {
                dropInfo.DropTargetAdorner = GongSolutions.Wpf.DragDrop.DropTargetAdorners.Highlight;
                dropInfo.Effects = DragDropEffects.Move;
            }
        }

        //Determine if the simulation or group can be moved to the specified target
        private bool isGroupDescendantOf(GridListGroupViewModel group, GridListGroupViewModel otherGroup)
        {
            //Check if its same group
            if (group == otherGroup)
                return true;

            //Go up the tree to check if there are old relatives
            var parent = group.Parent;
            // Reports whether otherGroup is group itself or one of its ancestors. DragOver passes
            // (drop target, dragged group), so a true result means the drop target lies inside the
            // dragged group's subtree. Example: dragging A onto its grandchild C finds A while
            // walking C→B→A and refuses.
            while (parent != null)
            {
                if (parent == otherGroup)
                    return true;

                parent = parent.Parent;
            }

            // If it reached the end, there is no incestuous affair and we can rightfully go one
            return false;
        }

        /**
         * Drop a simulation or a group into another one
         */
        void GongSolutions.Wpf.DragDrop.IDropTarget.Drop(GongSolutions.Wpf.DragDrop.IDropInfo dropInfo)
        {
            // The move legality check happens in DragOver. The target group comes from the node
            // under the pointer, or the root when there is none.
            TreeNodeViewModel<GridListItemData> item = dropInfo.Data as TreeNodeViewModel<GridListItemData>;
            TreeNodeViewModel<GridListItemData> moveTarget = dropInfo.TargetItem as TreeNodeViewModel<GridListItemData>;
            if (moveTarget == null)
                moveTarget = m_rootGroupViewModel;

            if (item is GridListSimulationViewModel)
            {
                m_manager.move(item.Data.simulation, moveTarget.Data.group);
                // Re-selection is queued on the dispatcher, so the lookup runs only after the move
                // and the current drop handling have finished. A moved group's path is expanded
                // without selecting it, because silent is false but the group itself ends the path
                // and is selected only when it is not the root.
                Dispatcher.BeginInvoke((MethodInvoker)(() => selectItem(item.Data.simulation)));
            }
            else
            {
                m_manager.move(item.Data.group, moveTarget.Data.group);
                Dispatcher.BeginInvoke((MethodInvoker)(() => selectItem(item.Data.group, false)));
            }
        }

        /// <summary>
        /// Collects the group and its parents up to, but not including, the root, then reverses
        /// them into top-down order. Example: C under B under A gives [C,B,A], which becomes
        /// [A,B,C].
        /// </summary>
        private TreeNodeViewModel<GridListItemData> selectItem(GridGroup group, bool silent)
        {
            //Get the ancestors all the way to the root
            List<GridGroup> ancestors = new List<GridGroup>();
            while (group != m_manager.RootGroup)
            {
                ancestors.Add(group);
                group = group.Parent;
            }
            ancestors.Reverse();

            //Expand each ancestors, top to bottom order
            TreeNodeViewModel<GridListItemData> tree = m_rootGroupViewModel;
            foreach (GridGroup g in ancestors)
            {
                // If a level is missing, tree becomes null and stays null for the remaining
                // levels, since ?. short-circuits. Each node found, including the target group
                // itself, is made visible and expanded.
                tree = tree?.Children.FirstOrDefault(x => x.Data.group == g);

                if (tree != null)
                {
                    tree.IsVisible = true;
                    tree.IsExpanded = true;
                }
            }

            //Select the final child
            if (tree != null && tree != m_rootGroupViewModel && !silent)
            {
                tree.IsVisible = true;
                tree.IsSelected = true;

                makeSureElementIsVisible(tree);
            }

            return tree;
        }

        private bool selectItem(GridSimulation grid)
        {
            // Expands the simulation's group path silently, then looks for the simulation among
            // that group node's direct children.
            TreeNodeViewModel<GridListItemData> model = selectItem(grid.Group, true);

            model = model?.Children?.FirstOrDefault(x => x.Data.simulation == grid);
            // A node hidden by the filter is not selected, and the method returns false. The
            // SelectedSimulation setter relies on that false to clear the filter and retry.
            if (model != null && model.IsVisible)
            {
                model.IsSelected = true;

                makeSureElementIsVisible(model);
            }

            return model?.IsSelected ?? false;
        }

        private void makeSureElementIsVisible(TreeNodeViewModel<GridListItemData> viewModel)
        {
            // The tree's own ItemContainerGenerator supplies containers for its top-level items.
            // When no container comes back, nothing is scrolled.
            if (gridTree.ItemContainerGenerator.ContainerFromItem(viewModel) is TreeViewItem container)
                container.BringIntoView();
        }

        /**
         * Local event when the selection changes
         */
        void gridTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The context menu is swapped to match the kind of node selected, so right-click menu
            // items act on the current selection.
            if (gridTree.SelectedItem != null)
            {
                if (gridTree.SelectedItem is GridListGroupViewModel)
                {
                    ActiveGroup = (gridTree.SelectedItem as GridListGroupViewModel).Data.group;
                    gridTree.ContextMenu = Resources["groupContextMenu"] as ContextMenu;
                    if (SelectedGroupChange != null)
                        SelectedGroupChange(ActiveGroup);
                }
                else
                {
                    // Any non-null item that is not a group node is treated as a simulation node.
                    GridSimulation grid = (gridTree.SelectedItem as GridListSimulationViewModel).Data.simulation;
                    ActiveGroup = grid.Group;
                    gridTree.ContextMenu = Resources["gridContextMenu"] as ContextMenu;
                    if (SelectedSimulationChange != null)
                        SelectedSimulationChange(grid);
                }
            }
            else
            {
                // Deselect event : select root
                ActiveGroup = m_manager.RootGroup;
                if (SelectedGroupChange != null)
                    SelectedGroupChange(ActiveGroup);
            }
        }

        public GridGroup SelectedGroup
        {
            get
            {
                // Returns null when nothing is selected or when a simulation is selected.
                if (!(gridTree.SelectedItem is GridListGroupViewModel))
                    return null;
                return (gridTree.SelectedItem as GridListGroupViewModel).Data.group;
            }
            set
            {
                // Selecting the group already selected is a no-op and raises no event.
                if (SelectedGroup == value)
                    return;

                // Not silent, so the group node itself is selected and scrolled to.
                selectItem(value, false);

                if (SelectedGroupChange != null)
                    SelectedGroupChange(value);
            }
        }

        public GridSimulation SelectedSimulation
        {
            get
            {
                // Returns null when nothing is selected or when a group is selected.
                if (!(gridTree.SelectedItem is GridListSimulationViewModel))
                    return null;
                return (gridTree.SelectedItem as GridListSimulationViewModel).Data.simulation;
            }
            set
            {
                if (SelectedSimulation == value)
                    return;

                // A first failure, usually because the filter hides the node, clears the filter
                // text and tries once more. The event below is raised whether or not the retry
                // succeeds.
                if (!selectItem(value))
                {
                    // if we were unable to select the grid, that's probably because it's not visible.
                    // we should try to remove the active filter
                    clearFilters();
                    selectItem(value);
                }

                // ActiveGroup follows the simulation's group only when both exist, so a null value
                // leaves it unchanged.
                if (value != null && value.Group != null)
                    ActiveGroup = value.Group;

                if (SelectedSimulationChange != null)
                    SelectedSimulationChange(value);
            }
        }

        public void setFocus()
        {
            gridTree.Focus();
        }

        void gridTree_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter activates only a selected simulation. On a group node it does nothing but is
            // still marked handled.
            if (e.Key == Key.Return)
            {
                fireGridActivated();
                e.Handled = true;
            }
            else if (e.Key == Key.F2)
            {
                // The menu handlers are reused directly; they ignore their sender and arguments,
                // so passing null is fine.
                if (SelectedSimulation != null)
                    renameGridMenuItem_Click(null, null);
                else if (SelectedGroup != null)
                    renameGroupMenuItem_Click(null, null);

                e.Handled = true;
            }
            else if (e.Key == Key.Delete)
            {
                if (SelectedSimulation != null)
                    deleteGridpMenuItem_Click(null, null);
                else if (SelectedGroup != null)
                    deleteGroupMenuItem_Click(null, null);
                e.Handled = true;
            }
            else if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Left || e.Key == Key.Right)
                e.Handled = true;
        }

        /// <summary>
        /// Walks up the visual tree until it hits an element whose exact runtime type is T;
        /// subclasses do not match. Returns null if the root is passed without a match.
        /// </summary>
        static DependencyObject SearchTreeView<T>(DependencyObject source)
        {
            while (source != null && source.GetType() != typeof(T))
                source = VisualTreeHelper.GetParent(source);

            return source;
        }

        void gridTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-clicking a row selects it first, so the context menu chosen in
            // gridTree_SelectedItemChanged and its handlers apply to the clicked item.
            TreeViewItem item = (TreeViewItem)SearchTreeView<TreeViewItem>(e.OriginalSource as DependencyObject);

            if (item != null)
            {
                item.IsSelected = true;
                e.Handled = true;
            }
        }

        void gridItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // ClickCount above one means a double click (or more) on an item.
            if (e.ClickCount > 1)
                fireGridActivated();
        }

        private void fireGridActivated()
        {
            // Groups are never activated, and nothing happens when no listener is attached.
            if (SelectedSimulation != null && SimulationActivated != null)
                SimulationActivated(SelectedSimulation);
        }

        void renameGroupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The selection is captured before the rename dialog and reasserted afterwards. If the
            // group is still selected, the setter returns at once.
            GridGroup group = SelectedGroup;
            m_manager.askToRenameGroup(group, true);
            SelectedGroup = group;
            setFocusDelayed();
        }

        void renameGridMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as for groups. The SelectedSimulation setter may also clear the filter
            // if the renamed simulation is now hidden.
            GridSimulation grid = SelectedSimulation;
            m_manager.askToRenameGrid(grid, true);
            SelectedSimulation = grid;
            setFocusDelayed();
        }

        void newGroupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The new group is created inside ActiveGroup, which is either the selected group or
            // the selected simulation's group.
            GridGroup group = m_manager.newGroup(ActiveGroup);
            if (group != null)
            {
                SelectedGroup = group;
                setFocusDelayed();

                // When askToRenameGroup returns false, CommandKeeper.undo is called straight after
                // the creation.
                if (!m_manager.askToRenameGroup(SelectedGroup, false))
                    CommandKeeper.undo();
            }
        }

        void newGridMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Unlike new groups, the new grid is not selected before its rename prompt, and focus
            // is restored whether or not the prompt succeeded.
            GridSimulation grid = m_manager.newGrid(25, 20, ActiveGroup);
            if (grid != null)
            {
                if (!m_manager.askToRenameGrid(grid, false))
                {
                    CommandKeeper.undo();
                }
                setFocusDelayed();
            }
        }

        void deleteGroupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            m_manager.deleteGroup(SelectedGroup);
            setFocusDelayed();
        }

        void deleteGridpMenuItem_Click(object sender, RoutedEventArgs e)
        {
            m_manager.deleteGrid(SelectedSimulation);
            setFocusDelayed();
        }

        private void newRootGroupBtn_Click(object sender, RoutedEventArgs e)
        {
            // Always creates under the root group, whatever is active or selected.
            GridGroup group = m_manager.newGroup(m_manager.RootGroup);
            if (group != null)
            {
                SelectedGroup = group;
                setFocusDelayed();

                if (!m_manager.askToRenameGroup(SelectedGroup, false))
                    CommandKeeper.undo();
            }
        }

        private void newRootGridBtn_Click(object sender, RoutedEventArgs e)
        {
            // Root-level counterpart of newGridMenuItem_Click with the same rename-or-undo
            // sequence.
            GridSimulation grid = m_manager.newGrid(25, 20, m_manager.RootGroup);
            if (grid != null)
            {
                if (!m_manager.askToRenameGrid(grid, false))
                {
                    CommandKeeper.undo();
                }
                setFocusDelayed();
            }
        }

        private void duplicateGridMenuItem_Click(object sender, RoutedEventArgs e)
        {
            m_manager.duplicateGrid(SelectedSimulation);
            setFocusDelayed();
        }

        private void resizeGridMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is prefilled with the current size. Only an explicit true from ShowDialog
            // applies the change; false and null both cancel.
            ResizeGridWindow window = new ResizeGridWindow();
            window.GridWidth = SelectedSimulation.Width;
            window.GridHeight = SelectedSimulation.Height;
            if (window.ShowDialog() != true)
                return;

            m_manager.resizeGrid(SelectedSimulation, window.GridWidth, window.GridHeight);
        }

        private void changeBackgroundsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Needs a selected group that holds at least one grid through GridsRecursive.
            // Otherwise there is no grid to take the prefilled value from.
            if (SelectedGroup == null || !SelectedGroup.GridsRecursive.Any())
                return;

            MediaSelectorWindow window = new MediaSelectorWindow(m_manager.Model.Console.MediaManager);
            window.ShowComponents = false;
            window.Title = "Select the new background for all grids.";
            GridSimulation firstGrid = SelectedGroup.GridsRecursive.First();
            // The dialog starts on the first grid's background slot when it has a background. The
            // chosen slot is then applied to the whole group.
            if (firstGrid?.Background != null)
                window.SelectedSlotId = firstGrid.Background.Slot.Id;
            if (window.ShowDialog() != true)
                return;

            m_manager.setGridGroupBackgrounds(SelectedGroup, window.SelectedSlotId);
        }

        private void changePrioritiesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedGroup == null || !SelectedGroup.GridsRecursive.Any())
                return;

            // The 0 and 255 bounds passed to the window match the byte range that the result is
            // cast to below. The starting value is the first grid's Priority.
            EnterANumberWindow window = new EnterANumberWindow(0m, 255m, 0)
            {
                Question = "Enter the new precedence number.",
                Value = SelectedGroup.GridsRecursive.First().Priority
            };
            if (window.ShowDialog() != true)
                return;

            m_manager.setGridGroupPriorities(SelectedGroup, (byte)window.Value);
        }

        private void assignIdsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Works on the group's Grids rather than GridsRecursive, and takes the alphabetically
            // first grid as the model.
            if (SelectedGroup == null || !SelectedGroup.Grids.Any())
                return;

            RenameGridWindow window = new RenameGridWindow();
            GridSimulation firstGrid = SelectedGroup.Grids.OrderBy(g => g.Name).First();
            window.AllowEmptyText = true;
            //Suggest the id of the first grid or the name of the first grid
            window.Text = firstGrid.ActivableId != "" ? firstGrid.ActivableId : firstGrid.Name.ToLower();
            window.Title = "Enter the prefix for the Ids, optionally ending with a number to start counting from. Leave blank to clear Ids.";
            if (window.ShowDialog() != true)
                return;

            m_manager.setGridGroupIds(SelectedGroup, window.Text);
        }

        private void renameGridsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedGroup == null || !SelectedGroup.Grids.Any())
                return;

            RenameGridWindow window = new RenameGridWindow();
            // The suggestion is the alphabetically first grid name in the group.
            window.Text = SelectedGroup.Grids.OrderBy(g => g.Name).First().Name;
            window.Title = "Enter the prefix for the names, optionally ending with a number to start counting from.";
            if (window.ShowDialog() != true)
                return;

            m_manager.setGridGroupNames(SelectedGroup, window.Text);
        }

        void setBackgroundMenuItem_Click(object sender, RoutedEventArgs e)
        {
            GridSimulationViewModel viewModel = m_manager.findGridViewModel(SelectedSimulation);
            // Nothing happens when the manager has no view model for the selected simulation.
            if (viewModel != null)
                viewModel.askUserToChangeBackground();
        }

        void duplicateGroupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            m_manager.duplicateGroup(SelectedGroup);
            setFocusDelayed();
        }

        // When we need to take focus after showing a modal dialog
        private void setFocusDelayed()
        {
            // Focus is taken 100 ms later from the timer tick, after the modal dialog has closed,
            // rather than right away.
            m_focusTimer.Start();
        }

        private void m_focusTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes each Start produce a single focus call.
            m_focusTimer.Stop();
            setFocus();
        }
    }
}
