/*
 * Shows and edits the settings of one GridSimulation: its name, group name, activation state,
 * fade-in and fade-out delays and modes, and a context menu for switching between the grids of the
 * active group. init must run before Grid is assigned, because the Grid setter looks up the view
 * model through the OverallControl stored by init. User edits from the numeric entries and combo
 * boxes become commands executed through CommandKeeper. Model events come back through handlers
 * that move to the UI thread and refresh the controls with m_isUpdatingFromModel set, so those
 * refreshes do not send new commands. Whenever the grid, its view model, the active group or the
 * listed grids are replaced, their event subscriptions are removed before the new ones are
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using LE2.Model.Grid;
using LE2.Controller.Command;

namespace LE2.View.Grid
{
    /// <summary>
    /// Interaction logic for GridConfigControl.xaml
    /// </summary>
    public partial class GridConfigControl : UserControl
    {
        /// <summary>
        /// True only while updateFadeIn or updateFadeOut copy model values into the controls. The
        /// ValueChanged and SelectionChanged handlers those writes trigger check it and skip
        /// sending the value back as a command.
        /// </summary>
        bool m_isUpdatingFromModel = false;

        private GridGroup m_activeGroup;
        private OverallControl m_overallControl;
        private GridSimulation m_grid;
        private GridSimulationViewModel m_gridViewModel;
        /// <summary>
        /// The setter needs a non-null grid, because update and the subscriptions read it directly.
        /// It detaches every handler from the outgoing grid and view model, then attaches the same
        /// handlers to the incoming ones.
        /// </summary>
        public GridSimulation Grid
        {
            get
            {
                return m_grid;
            }
            set
            {
                if (m_grid != null)
                {
                    // Save progressing value change
                    fadeOutUpDownBtn.updateValueFromText();
                    fadeInUpDownBtn.updateValueFromText();

                    m_grid.FadeInDelayChange -= m_grid_FadeInDelayChange;
                    m_grid.FadeInModeChange -= m_grid_FadeInModeChange;
                    m_grid.FadeOutDelayChange -= m_grid_FadeOutDelayChange;
                    m_grid.FadeOutModeChange -= m_grid_FadeOutModeChange;
                    m_grid.NameChanged -= m_grid_NameChanged;
                    m_grid.ActivationChange -= m_grid_ActivationChange;
                    m_gridViewModel.GroupNameChange -= GridConfigControl_GroupNameChange;
                    m_grid.IsNotesVisibleChanged -= M_grid_IsNotesVisibleChanged;
                }

                m_grid = value;
                
                // The view model must be resolved before update(), because updateName reads
                // m_gridViewModel.GroupName.
                m_gridViewModel = m_overallControl.ConsoleViewModel.GridManager.findGridViewModel(m_grid);
                update();

                m_grid.FadeInDelayChange += m_grid_FadeInDelayChange;
                m_grid.FadeInModeChange += m_grid_FadeInModeChange;
                m_grid.FadeOutDelayChange += m_grid_FadeOutDelayChange;
                m_grid.FadeOutModeChange += m_grid_FadeOutModeChange;
                m_grid.NameChanged += m_grid_NameChanged;
                m_grid.ActivationChange += m_grid_ActivationChange;
                m_gridViewModel.GroupNameChange += GridConfigControl_GroupNameChange;
                m_grid.IsNotesVisibleChanged += M_grid_IsNotesVisibleChanged;
            }
        }

        private void M_grid_IsNotesVisibleChanged(object sender, EventArgs e)
        {
            updateGridNoteIcon();
        }

        private void updateGridNoteIcon()
        {
            // The empty-note image is collapsed while notes are visible and shown while they are
            // hidden.
            this.emptyGridNoteImg.Visibility = Grid.IsNotesVisible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void m_grid_ActivationChange(bool activated)
        {
            // ActivationChange may arrive on another thread. In that case the handler re-posts
            // itself to the dispatcher without waiting and returns, so update only touches
            // controls on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    m_grid_ActivationChange(activated);
                }));
                return;
            }

            update();
        }

        private void m_grid_NameChanged(ActivableItem grid, string newName)
        {
            updateName();
        }

        public GridConfigControl()
        {
            InitializeComponent();

            // Both delay entries accept 0 to 99999. The handlers convert the decimal value to
            // double before building a command.
            fadeInUpDownBtn.MinValue = fadeOutUpDownBtn.MinValue = 0M;
            fadeInUpDownBtn.MaxValue = fadeOutUpDownBtn.MaxValue = 99999M;

            fadeInUpDownBtn.ValueChanged += fadeInUpDownBtn_ValueChanged;
            fadeOutUpDownBtn.ValueChanged += fadeOutUpDownBtn_ValueChanged;

            // No fade mode is selected at start. The selection handlers are attached afterwards,
            // and no grid exists yet, so this write cannot issue a command.
            fadeInBox.SelectedIndex = fadeOutBox.SelectedIndex = -1;

            fadeInBox.SelectionChanged += fadeInBox_SelectionChanged;
            fadeOutBox.SelectionChanged += fadeOutBox_SelectionChanged;

            // A click on the name area opens the same grid menu as selectGridBtn, because
            // populateGrids assigns one menu to both.
            namePanel.MouseDown += nameBox_MouseDown;
            selectGridBtn.Click += selectGridBtn_Click;
            nameBox.SizeChanged += nameBox_SizeChanged;
        }

        private void nameBox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            updateGroupNameSize();
        }

        private void GridConfigControl_GroupNameChange(GridSimulationViewModel viewModel, string groupName)
        {
            updateName();
        }
        
        private void updateName()
        {
            nameBox.Text = Grid.Name;
            // This relies on m_gridViewModel, so it is only valid after the Grid setter has
            // assigned it.
            groupBox.Text = m_gridViewModel.GroupName;
        }

        public void init(OverallControl overallControl)
        {
            m_overallControl = overallControl;
            // The handler is called once immediately with the current group, so the grid menu is
            // filled before any group change happens.
            m_overallControl.ActiveGroupChange += m_overallControl_ActiveGroupChange;
            m_overallControl_ActiveGroupChange(m_overallControl.ActiveGroup);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            updateGroupNameSize();
        }

        void update()
        {
            updateName();            
            if (Grid.IsActivated)
            {
                nameBox.Foreground = (Brush)FindResource("ActivatedGridBrush");
                // Hidden rather than Collapsed keeps the layout space of the deactivated
                // indicator, so the neighbouring controls do not shift when activation toggles.
                deactivatedBox.Visibility = Visibility.Hidden;
            }
            else
            {
                nameBox.Foreground = (Brush)FindResource("DeactivatedGridBrush");
                deactivatedBox.Visibility = Visibility.Visible;
            }
            updateFadeIn();
            updateFadeOut();
            updateGridNoteIcon();
        }

        void updateFadeIn()
        {
            m_isUpdatingFromModel = true;
            fadeInUpDownBtn.Value = (decimal)Grid.FadeInDelay;
            // The combo index is the numeric value of EFadeMode, so the combo items must be listed
            // in enum order. The selection handlers cast the index back the same way.
            fadeInBox.SelectedIndex = (int)(Grid.FadeInMode);
            m_isUpdatingFromModel = false;
        }

        void updateFadeOut()
        {
            m_isUpdatingFromModel = true;
            fadeOutUpDownBtn.Value = (decimal)Grid.FadeOutDelay;
            fadeOutBox.SelectedIndex = (int)(Grid.FadeOutMode);
            m_isUpdatingFromModel = false;
        }

        /// <summary>
        /// The decimal entry value is sent as a double in a delay command. An exception from the
        /// command goes to the grid's console error handler instead of propagating into WPF.
        /// </summary>
        void fadeOutUpDownBtn_ValueChanged(NumericEntryControl control)
        {
            if (!m_isUpdatingFromModel)
            {
                try
                {
                    CommandKeeper.execute(new SetGridFadeoutDelayCommand(Grid, (double)fadeOutUpDownBtn.Value));
                }
                catch (Exception ex)
                {
                    Grid.Console.EventHandler.onError("Error configuring grid", ex);
                }
            }
        }

        void fadeInUpDownBtn_ValueChanged(NumericEntryControl control)
        {
            if (!m_isUpdatingFromModel)
            {
                try
                {
                    CommandKeeper.execute(new SetGridFadeinDelayCommand(Grid, (double)fadeInUpDownBtn.Value));
                }
                catch (Exception ex)
                {
                    Grid.Console.EventHandler.onError("Error configuring grid", ex);
                }
            }
        }

        private void fadeOutBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!m_isUpdatingFromModel)
            {
                try
                {
                    CommandKeeper.execute(new SetGridFadeoutModeCommand(Grid, (GridSimulation.EFadeMode)fadeOutBox.SelectedIndex));
                }
                catch (Exception ex)
                {
                    Grid.Console.EventHandler.onError("Error configuring grid", ex);
                }
            }
            // This runs even during model refreshes and reads the mode from the model, not from
            // the combo. The delay entry is therefore disabled whenever the current mode is none,
            // whichever side made the change.
            fadeOutUpDownBtn.IsEnabled = Grid.FadeOutMode != GridSimulation.EFadeMode.none;
        }

        private void fadeInBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!m_isUpdatingFromModel)
            {
                try
                {
                    CommandKeeper.execute(new SetGridFadeinModeCommand(Grid, (GridSimulation.EFadeMode)fadeInBox.SelectedIndex));
                }
                catch (Exception ex)
                {
                    Grid.Console.EventHandler.onError("Error configuring grid", ex);
                }
            }
            fadeInUpDownBtn.IsEnabled = Grid.FadeInMode != GridSimulation.EFadeMode.none;
        }

        void m_grid_FadeOutModeChange(GridSimulation grid)
        {
            // All four fade handlers use the same pattern: if called off the UI thread they post
            // themselves to the dispatcher and return, and on the UI thread they refresh only the
            // fade-in or fade-out controls.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    m_grid_FadeOutModeChange(grid);
                }));
                return;
            }
            updateFadeOut();
        }

        void m_grid_FadeOutDelayChange(GridSimulation grid)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    m_grid_FadeOutDelayChange(grid);
                }));
                return;
            }
            updateFadeOut();
        }

        void m_grid_FadeInModeChange(GridSimulation grid)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    m_grid_FadeInModeChange(grid);
                }));
                return;
            }
            updateFadeIn();
        }

        void m_grid_FadeInDelayChange(GridSimulation grid)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    m_grid_FadeInDelayChange(grid);
                }));
                return;
            }
            updateFadeIn();
        }
        
        private void resetTimeBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Grid.resetTime();
            }
            catch (Exception ex)
            {
                // Reset errors are reported through the main view's event handler, because the
                // action is not a grid configuration command.
                m_overallControl.MainView.EventHandler.onError("Error resetting time", ex);
            }
        }
        
        private void updateGroupNameSize()
        {
            // The group name gets the width left after the name, the right panel and a 30 px
            // margin, with a floor of 20. For example, 400 - 150 - 120 - 30 gives 100, and any
            // result below 20 becomes 20.
            groupBox.MaxWidth = Math.Max(20, RenderSize.Width - nameBox.RenderSize.Width - rightPanel.RenderSize.Width - 30);
        }
        
        private void m_overallControl_ActiveGroupChange(GridGroup group)
        {
            // Handlers move from the old group to the new one. When the new group is null, no
            // group is subscribed and the existing menu stays as it is.
            if (m_activeGroup != null)
            {
                m_activeGroup.GridAdded -= m_activeGroup_GridAdded;
                m_activeGroup.GridRemoved -= m_activeGroup_GridRemoved;
            }

            m_activeGroup = group;

            if (m_activeGroup != null)
            {
                m_activeGroup.GridAdded += m_activeGroup_GridAdded;
                m_activeGroup.GridRemoved += m_activeGroup_GridRemoved;

                populateGrids();
            }
        }

        void m_activeGroup_GridRemoved(GridGroup group, GridSimulation grid)
        {
            populateGrids();
        }

        void m_activeGroup_GridAdded(GridGroup group, GridSimulation grid)
        {
            populateGrids();
        }

        /// <summary>
        /// The grid menu is rebuilt from scratch on the UI thread whenever the group's grid list or
        /// any listed grid's name changes.
        /// </summary>
        void populateGrids()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(
                    new System.Windows.Forms.MethodInvoker(() => populateGrids()));
                return;
            }

            ContextMenu menu = new ContextMenu();

            if (selectGridBtn.ContextMenu != null)
            {
                // Each item's Tag holds its grid. Rename handlers on the grids in the old menu are
                // detached before the menu is replaced, and addGridToMenu attaches them again, so
                // each listed grid keeps exactly one subscription.
                foreach (object item in selectGridBtn.ContextMenu.Items)
                {
                    GridSimulation gridTemp = ((MenuItem)item).Tag as GridSimulation;
                    gridTemp.NameChanged -= grid_NameChanged;
                }
            }
            // The new menu must be installed before items are added, because addGridToMenu appends
            // to selectGridBtn.ContextMenu. nameBox shares the same instance.
            selectGridBtn.ContextMenu = menu;
            nameBox.ContextMenu = menu;

            GridGroup group = m_overallControl.ActiveGroup;
            if (group != null)
            {
                try
                {
                    // Items are sorted by name from a copy of the group's grid list. Any exception
                    // stops the loop silently and leaves the menu with the items added so far.
                    foreach (GridSimulation grid in new List<GridSimulation>(group.Grids).OrderBy(g => g.Name))
                    {
                        addGridToMenu(grid);
                    }
                }
                catch { }                
            }
        }

        private void addGridToMenu(GridSimulation grid)
        {
            MenuItem item = new MenuItem();

            item.Header = grid.Name;
            // Only the first ten items get a shortcut label. Count 0 shows Ctrl-1 and count 9
            // shows Ctrl-0, since (9+1) % 10 = 0. InputGestureText is display text only.
            if (selectGridBtn.ContextMenu.Items.Count < 10)
                item.InputGestureText = string.Format("Ctrl-{0}", (selectGridBtn.ContextMenu.Items.Count+1) % 10);

            grid.NameChanged += grid_NameChanged;

            item.Tag = grid;
            item.Click += gridItem_Click;
            selectGridBtn.ContextMenu.Items.Add(item);
        }

        void grid_NameChanged(ActivableItem grid, string newName)
        {
            // A rename rebuilds the whole menu, so headers and alphabetical order follow the new
            // name.
            populateGrids();
        }

        private void selectGridBtn_Click(object sender, RoutedEventArgs e)
        {
            selectGridBtn.ContextMenu.IsOpen = true;
        }

        private void nameBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            nameBox.ContextMenu.IsOpen = true;
        }

        private void gridItem_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's Tag holds its grid, which is handed to OverallControl as the visible
            // simulation.
            GridSimulation grid = (sender as MenuItem).Tag as GridSimulation;

            m_overallControl.VisibleSimulation = grid;
        }

        private void openMonitorBtn_Click(object sender, RoutedEventArgs e)
        {
            m_overallControl.showGridMonitor();
        }

        private void noteBtn_Click(object sender, RoutedEventArgs e)
        {
            // The notes button toggles the OverallControl flag rather than a property on the grid
            // itself.
            m_overallControl.GridNoteVisible = !m_overallControl.GridNoteVisible;
        }
    }
}
