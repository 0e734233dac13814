/*
 * Shows a tree of grid groups next to a list of the simulations in the tree's active group, and
 * keeps the list in step with the visible simulation held by the shared OverallControl. Assigning
 * OverallControl connects the console, the tree and both config panels, and many handlers read
 * m_overallControl, so it is expected to be set first. A change of active group rebuilds
 * m_visibleGrids sorted by name and moves the event subscriptions to the new group. Grid add,
 * remove and rename events then patch that list in place on the UI thread. The tree's filter is
 * applied as a filter on the list view, and a selection in the tree decides which config panel is
 * shown.
 */
using GongSolutions.Wpf.DragDrop;
using LE2.Controller.Command;
using LE2.View.Console;
using LE2.View.Grid.GridList;
using LE.Model;
using LE2.Model.Grid;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static LE.View.ViewConstants;
using System.Collections.ObjectModel;

namespace LE2.View.Grid
{
    public partial class GridListControl : UserControl
    {
        /// <summary>
        /// Group whose grids fill m_visibleGrids; its GridAdded and GridRemoved events are
        /// subscribed only while it is active, and the handlers ignore events from any other group.
        /// </summary>
        private GridGroup m_activeGroup;

        private OverallControl m_overallControl;

        private ConsoleViewModel m_console;

        /// <summary>
        /// ItemsSource of gridList: view models of the active group's grids in name order, each
        /// with NameChanged subscribed while it is in the list.
        /// </summary>
        private ObservableCollection<GridSimulationViewModel> m_visibleGrids = new ObservableCollection<GridSimulationViewModel>();

        public delegate void ActiveGroupChangeHandler(GridGroup group);

        /// <summary>
        /// Snapshot of the tree selection for the command system; restore sends it back through
        /// restoreFromContext.
        /// </summary>
        public class SelectionContext : CommandContext
        {
            public GridGroup m_selectedGroup;
            public GridSimulation m_selectedGrid;
            public LE.Model.BaseFormula m_formula;

            private GridListControl m_control;

            public SelectionContext(GridListControl control)
            {
                m_control = control;
            }

            void CommandContext.restore()
            {
                m_control.restoreFromContext(this);
            }
        }

        public GridListControl()
        {
            InitializeComponent();

            // One selection, because the selected item sets the single VisibleSimulation of the
            // OverallControl.
            gridList.SelectionMode = SelectionMode.Single;
            gridList.SelectionChanged += gridList_SelectionChanged;

            gridList.PreviewMouseLeftButtonDown += gridList_PreviewMouseLeftButtonDown;

            gridTree.SelectedGroupChange += gridTree_SelectedGroupChange;
            gridTree.SelectedSimulationChange += gridTree_SelectedSimulationChange;
            gridTree.SimulationActivated += gridTree_SimulationActivated;
            gridTree.VisibleSimulationsForActiveGroupChanged += GridTree_VisibleSimulationsForActiveGroupChanged;

            closeBtn.Click += closeBtn_Click;

            IsVisibleChanged += GridListControl_IsVisibleChanged;

            // Both config panels stay hidden until the tree selects a group or a simulation.
            gridConfig.Visibility = Visibility.Collapsed;
            groupConfig.Visibility = Visibility.Collapsed;
        }

        public double TreePaneColumnWidth
        {
            get
            {
                return treePaneColumnDefinition.Width.Value;
            }

            set
            {
                treePaneColumnDefinition.Width = new GridLength(value);
            }
        }

        private void updateVisibleSimulationsForActiveGroup(List<GridSimulation> visibleSimulations)
        {
            // Replaces the list view's filter on every call, so only items whose model is in
            // visibleSimulations are shown; the backing collection is not changed.
            gridList.Items.Filter = delegate (object o)
            {
                return visibleSimulations.Contains((o as GridSimulationViewModel)?.Model);
            };
        }

        private void GridTree_VisibleSimulationsForActiveGroupChanged(object sender, bool atLeastOneItemVisible)
        {
            updateVisibleGridsInfo();
        }

        public void focusFilterBox()
        {
            gridTree.focusFilterBox();
        }

        public OverallControl OverallControl
        {
            get
            {
                return m_overallControl;
            }

            set
            {
                this.m_overallControl = value;

                // Order matters: the Console setter links the tree and fills the list before the
                // first item is selected.
                this.Console = value.ConsoleViewModel;

                gridConfig.init(value);
                groupConfig.init(value);

                m_overallControl.VisibleSimulationChange += overallControl_VisibleSimulationChange;

                // Selecting index 0 raises gridList_SelectionChanged, which makes the first listed
                // grid the visible simulation.
                if (Console.GridManager.Grids.Count > 0)
                {
                    gridList.SelectedIndex = 0;
                }
            }
        }

        public void clearFilters()
        {
            gridTree.clearFilters();
        }

        public event ActiveGroupChangeHandler ActiveGroupChange;

        public GridGroup ActiveGroup
        {
            get
            {
                return m_activeGroup;
            }
        }

        public void collapseAll()
        {
            gridTree.collapseAll();
        }

        public CommandContext getSelectionContext()
        {
            // m_formula is left null here, so restoring this snapshot selects no slider.
            return new GridListControl.SelectionContext(this) { m_selectedGroup = gridTree.SelectedGroup, m_selectedGrid = gridTree.SelectedSimulation };
        }

        public void restoreFromContext(GridListControl.SelectionContext context)
        {
            // A selected group wins; the grid is restored only when the snapshot holds no group.
            if (context.m_selectedGroup != null)
            {
                gridTree.SelectedGroup = context.m_selectedGroup;
            }
            else if (context.m_selectedGrid != null)
            {
                gridTree.SelectedSimulation = context.m_selectedGrid;
            }

            if (context.m_formula != null)
            {
                gridConfig.selectSliderByFormula(context.m_formula);
                groupConfig.selectSliderByFormula(context.m_formula);
            }
        }

        public GridSimulationViewModel getGridAtPos(int index)
        {
            // Indexes count every grid of the active group, including those hidden by the list
            // filter; an index out of range gives null.
            if (index < 0 || index >= m_visibleGrids.Count)
            {
                return null;
            }
            return m_visibleGrids[index];
        }

        public void setFocus()
        {
            // Posted to the dispatcher, so the tree gets focus after the current handler has
            // finished.
            Dispatcher.BeginInvoke((System.Windows.Forms.MethodInvoker)delegate { gridTree.setFocus(); });
        }

        private ConsoleViewModel Console
        {
            get
            {
                return this.m_console;
            }

            set
            {
                this.m_console = value;
                gridTree.setGridManager(m_console.GridManager);
                // The handler is also run at once for the tree's current active group, so the list
                // is filled before any change event arrives.
                gridTree.ActiveGroupChange += gridTree_ActiveGroupChange;

                gridList.ItemsSource = m_visibleGrids;
                gridTree_ActiveGroupChange(gridTree.ActiveGroup);
            }
        }

        private void gridTree_ActiveGroupChange(GridGroup group)
        {
            // Unsubscribes first, so events from the previous group or from renamed old grids
            // cannot patch the new list.
            if (m_activeGroup != null)
            {
                m_activeGroup.GridAdded -= group_GridAdded;
                m_activeGroup.GridRemoved -= group_GridRemoved;
            }

            foreach (GridSimulationViewModel g in m_visibleGrids)
            {
                g.Model.NameChanged -= Model_NameChanged;
            }

            m_visibleGrids.Clear();

            // The old filter is dropped, and updateVisibleGridsInfo at the end installs a new one
            // for the new group.
            gridList.Items.Filter = null;

            this.m_activeGroup = group;


            if (group != null)
            {
                group.GridAdded += group_GridAdded;
                group.GridRemoved += group_GridRemoved;

                // Name order here must match the order that group_GridAdded uses to work out its
                // insert index; grids without a view model are skipped.
                foreach (GridSimulation g in group.Grids.OrderBy(x => x.Name))
                {
                    GridSimulationViewModel gm = this.Console.GridManager.findGridViewModel(g);
                    if (gm != null)
                    {
                        gm.Model.NameChanged += Model_NameChanged;
                        m_visibleGrids.Add(gm);
                        // Reselects the visible simulation when it belongs to this group.
                        if (m_overallControl.VisibleSimulation == g)
                        {
                            gridList.SelectedItem = gm;
                        }
                    }
                }
            }

            if (ActiveGroupChange != null)
            {
                ActiveGroupChange(m_activeGroup);
            }

            updateVisibleGridsInfo();
        }

        public void afterLoaded()
        {
            updateVisibleGridsInfo();
        }

        private void group_GridRemoved(GridGroup group, GridSimulation grid)
        {
            // Events may come from another thread; the call is re-posted to the UI thread because
            // the bound collection must be changed there.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((System.Windows.Forms.MethodInvoker)delegate { group_GridRemoved(group, grid); });
                return;
            }

            if (group != m_activeGroup)
            {
                return;
            }

            // The view model is dereferenced without a check, so the grid is expected to have one.
            GridSimulationViewModel gm = this.Console.GridManager.findGridViewModel(grid);
            gm.Model.NameChanged -= Model_NameChanged;

            m_visibleGrids.Remove(gm);

            updateVisibleGridsInfo();
        }

        private void group_GridAdded(GridGroup group, GridSimulation grid)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((System.Windows.Forms.MethodInvoker)delegate { group_GridAdded(group, grid); });
                return;
            }

            if (group != m_activeGroup)
            {
                return;
            }

            // idx is the grid's position in the group's name order; for example, with grids "a"
            // and "c" and "b" added, "b" is found at idx 1 and inserted between them.
            int idx = 0;
            foreach (GridSimulation g in group.Grids.OrderBy(x => x.Name))
            {
                if (g == grid)
                {
                    GridSimulationViewModel gm = this.Console.GridManager.findGridViewModel(grid);
                    gm.Model.NameChanged += Model_NameChanged;
                    m_visibleGrids.Insert(idx, gm);
                    if (m_overallControl.VisibleSimulation == grid)
                    {
                        gridList.SelectedItem = gm;
                    }
                    break;
                }
                idx++;
            }

            updateVisibleGridsInfo();
        }

        private void Model_NameChanged(ActivableItem item, string newName)
        {
            // A rename is handled as remove then add, which puts the grid back at its new sorted
            // position.
            GridSimulation gv = item as GridSimulation;
            group_GridRemoved(gv.Group, gv);
            group_GridAdded(gv.Group, gv);
        }

        private void updateVisibleGridsInfo()
        {
            updateVisibleSimulationsForActiveGroup(gridTree.VisibleSimulationsForActiveGroup.ToList());

            // The empty-list hint shows only when the active group has no grids but the tree still
            // shows something; when the tree filter hides everything, both config panels are
            // hidden as well.
            emptyListBox.Visibility = m_visibleGrids.Count == 0 && gridTree.AtLeastOneItemVisibleAfterFilter ? Visibility.Visible : Visibility.Collapsed;

            if (!gridTree.AtLeastOneItemVisibleAfterFilter)
            {
                groupConfig.Visibility = Visibility.Collapsed;
                gridConfig.Visibility = Visibility.Collapsed;
            }
        }

        private void gridTree_SimulationActivated(GridSimulation grid)
        {
            // Activating a grid in the tree shows it and closes the overview.
            m_overallControl.VisibleSimulation = grid;
            m_overallControl.MainView.GridOverviewFormVisible = false;
        }

        private void gridTree_SelectedSimulationChange(GridSimulation grid)
        {
            gridConfig.Grid = this.Console.GridManager.findGridViewModel(grid);
            groupConfig.Group = null;

            groupConfig.Visibility = Visibility.Collapsed;
            gridConfig.Visibility = Visibility.Visible;
        }

        private void gridTree_SelectedGroupChange(GridGroup group)
        {
            // The root group gets no config panel, so a root selection hides both panels.
            if (group == m_console.GridManager.RootGroup)
            {
                groupConfig.Visibility = Visibility.Collapsed;
                gridConfig.Visibility = Visibility.Collapsed;
                return;
            }

            // Group and grid config are exclusive; the one not shown is cleared.
            groupConfig.Group = group;
            gridConfig.Grid = null;

            groupConfig.Visibility = Visibility.Visible;
            gridConfig.Visibility = Visibility.Collapsed;
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            m_overallControl.GridOverviewFormVisible = false;
        }

        /* LIST */

        private void gridList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops a Ctrl+click from changing the list selection.
            if ((Keyboard.Modifiers & ModifierKeys.Control) > 0)
            {
                e.Handled = true;
            }
        }


        private void overallControl_VisibleSimulationChange()
        {
            // A cleared selection is ignored by gridList_SelectionChanged, so clearing here does
            // not send anything back to the OverallControl.
            if (OverallControl.VisibleSimulation == null)
            {
                gridList.SelectedIndex = -1;
                return;
            }

            updateSelectedSimulation();
        }

        private void updateSelectedSimulation()
        {

            // Brings both the list and the tree selection in line with the visible simulation;
            // nothing changes if the grid has no view model.
            GridSimulationViewModel gm = this.Console.GridManager.findGridViewModel(OverallControl.VisibleSimulation);
            if (gm != null)
            {
                gridList.SelectedItem = gm;
                gridTree.SelectedSimulation = gm.Model;
            }
        }

        private void GridThumbnailControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Same effect as activating a grid in the tree: show it and close the overview.
            var ctrl = sender as GridThumbnailControl;
            if (ctrl == null || ctrl.Grid == null)
            {
                return;
            }

            this.OverallControl.VisibleSimulation = ctrl.Grid.Model;
            this.OverallControl.MainView.GridOverviewFormVisible = false;
        }

        private void GridListControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                setFocus();
                // Ctrl+F is registered under this control's OwnerID while the control is visible,
                // so the else branch can remove it by the same id.
                m_overallControl.MainView.registerUICommand(new GenericUICommand(() => m_overallControl.MainView.GridOverviewFormVisible, new KeyGesture(Key.F, ModifierKeys.Control), () => { focusFilterBox(); }) { OwnerID = nameof(GridListControl) });
            }
            else
            {
                // On hide, the list and tree selection are synced to the visible simulation before
                // the shortcut is removed.
                updateSelectedSimulation();
                m_overallControl.MainView.unregisterUICommand(nameof(GridListControl));
            }
        }

        private void gridList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null or cleared selection does not change the visible simulation.
            var gridSimVM = gridList.SelectedItem as GridSimulationViewModel;
            if (gridSimVM == null)
            {
                return;
            }

            gridList.ScrollIntoView(gridSimVM);
            // This may come back through overallControl_VisibleSimulationChange, which selects the
            // same item again.
            m_overallControl.VisibleSimulation = gridSimVM.Model;
        }
    }
}
