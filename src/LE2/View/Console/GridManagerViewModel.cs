/*
 * Mirrors a GridManager's grids as GridSimulationViewModel items in the Grids collection, and
 * turns user requests on grids and groups into commands. Model GridAdded and GridDeleted events
 * are moved onto this object's Dispatcher, where the collection is updated and the same events are
 * re-raised to listeners here. Each operation builds one command, or one CompositeCommand for a
 * whole group, and runs it through CommandKeeper.execute. Exceptions are reported through
 * MainView.EventHandler rather than thrown to the caller. MainView is read through the owning
 * ConsoleViewModel's OverallControl, so that control must be set before any operation runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Forms;

using LE.Model;
using static LE.Model.Constants;
using LE.View;
using LE2.Controller.Command;
using LE2.Model.Grid;
using LE2.View.Grid;

namespace LE2.View.Console
{
    public class GridManagerViewModel : DependencyObject
    {
        /// <summary>
        /// Registered as ObservableCollection; the Grids accessor reads it with an as-cast, so a
        /// value of another type reads back as null.
        /// </summary>
        public static readonly DependencyProperty GridsProperty = DependencyProperty.Register("Grids",
                                                                                              typeof(ObservableCollection<GridSimulationViewModel>), typeof(GridManagerViewModel));

        private readonly GridManager m_manager;

        /// <summary>
        /// Owning console view model. It supplies OverallControl for MainView and the media manager
        /// for backgrounds, and it is passed to each grid view model.
        /// </summary>
        private readonly ConsoleViewModel m_console;

        public GridManagerViewModel(GridManager manager, ConsoleViewModel console)
        {
            m_manager = manager;
            m_console = console;

            // Model events may fire on other threads; both handlers re-dispatch themselves onto
            // this object's Dispatcher before touching Grids.
            m_manager.GridAdded += m_manager_GridAdded;
            m_manager.GridDeleted += m_manager_GridDeleted;

            Grids = new ObservableCollection<GridSimulationViewModel>();
            // Clears the collection, then adds one view model for each grid currently in
            // m_manager.Grids.
            populateGrids();
        }

        public GridManager Model
        {
            get { return m_manager; }
        }

        /// <summary>
        /// Read on each access rather than cached, so it follows whatever MainView the overall
        /// control holds at that moment.
        /// </summary>
        public IMainView MainView
        {
            get
            {
                return m_console.OverallControl.MainView;
            }
        }

        #region External API

        public event GridAddedHandler GridAdded;
        public event GridDeletedHandler GridDeleted;


        public ObservableCollection<GridSimulationViewModel> Grids
        {
            get { return GetValue(GridsProperty) as ObservableCollection<GridSimulationViewModel>; }
            set { SetValue(GridsProperty, value); }
        }

        /// <summary>
        /// Linear scan by reference. Returns null when no view model wraps this grid, and
        /// internalDeleteGrid allows for that.
        /// </summary>
        public GridSimulationViewModel findGridViewModel(GridSimulation grid)
        {
            foreach (var g in Grids)
            {
                if (g.Model == grid)
                    return g;
            }
            return null;
        }

        public GridGroup RootGroup
        {
            get { return m_manager.RootGroup; }
        }

        /// <summary>
        /// Picks the first free name group01, group02 and so on under parent, runs the command and
        /// returns the group it created. On any exception it reports the error and returns null.
        /// </summary>
        public GridGroup newGroup(GridGroup parent)
        {
            try
            {
                string name = findUniqueGroupName(parent);

                var command = new NewGroupCommand(m_manager, MainView, name, parent);
                CommandKeeper.execute(command);
                return command.NewGroup;
            }
            catch (Exception e)
            {
                MainView.EventHandler.onError("Error Creating Group", e);
            }
            return null;
        }

        public void deleteGroup(GridGroup group)
        {
            try
            {
                CommandKeeper.execute(new DeleteGroupCommand(group, m_manager));
            }
            catch (Exception e)
            {
                MainView.EventHandler.onError("Error Deleting Group", e);
            }
        }

        /// <summary>
        /// Same pattern as newGroup, with a free fx-numbered name inside the target group. Returns
        /// the created grid, or null after reporting an error.
        /// </summary>
        public GridSimulation newGrid(int width, int height, GridGroup group)
        {
            try
            {
                string name = findUniqueGridName(group);

                var command = new NewGridCommand(m_manager, MainView, name, width, height, group);
                CommandKeeper.execute(command);
                return command.NewGrid;
            }
            catch (Exception e)
            {
                MainView.EventHandler.onError("Error Creating Grid", e);
            }
            return null;
        }

        public void move(GridSimulation grid, GridGroup group)
        {
            try
            {
                CommandKeeper.execute(new MoveGridCommand(grid, group));
            }
            catch (Exception e)
            {
                MainView.EventHandler.onError("Error Moving Grid", e);
            }
        }

        public void move(GridGroup group, GridGroup parent)
        {
            try
            {
                CommandKeeper.execute(new MoveGroupCommand(group, parent));
            }
            catch (Exception e)
            {
                MainView.EventHandler.onError("Error Moving Group", e);
            }
        }

        public void duplicateGroup(GridGroup sourceGroup)
        {
            try
            {
                DuplicateGridWindow window = new DuplicateGridWindow();
                // The dialog's not-linked choice is relabelled before the dialog is shown; only
                // this group path does that.
                window.renameNotLinkedToNoChanges();
                // Anything but a true result, such as cancel or close, returns without running a
                // command.
                if (!window.ShowDialog().Value)
                    return;

                string groupName = sourceGroup.Name;
                var mode = window.LinkedMode;
                // linked is true for every mode except none. The positions flag below is true only
                // for position-only linking, and the copy starts from the source group's name with
                // window.NbGrids passed on.
                bool linked = mode != DuplicateGridWindow.ELinkedMode.none;

                var command = new DuplicateGroupCommand(
                    m_manager,
                    MainView,
                    sourceGroup,
                    groupName,
                    linked,
                    mode == DuplicateGridWindow.ELinkedMode.positions,
                    window.NbGrids);

                CommandKeeper.execute(command);
            }
            catch (Exception e)
            {
                MainView.EventHandler.onError("Error Duplicating Group", e);
            }
        }

        public void duplicateGrid(GridSimulation sourceGrid)
        {
            try
            {
                DuplicateGridWindow window = new DuplicateGridWindow();
                // A grid that already has a master can only be duplicated with its own link kind:
                // positions when IsMasterPosOnly is set, inputs otherwise. The other modes are
                // hidden.
                if (sourceGrid.Master != null)
                {
                    window.LinkedMode = sourceGrid.IsMasterPosOnly ?
                        DuplicateGridWindow.ELinkedMode.positions : DuplicateGridWindow.ELinkedMode.inputs;
                    window.hideOtherLinkedModes();
                }

                // The deep-duplicate option is offered only when at least one grid is linked to
                // this one.
                if (m_manager.enumerateLinkedGrid(sourceGrid).Any())
                    window.showMasterDeepDuplicate();

                if (!window.ShowDialog().Value)
                    return;

                string gridName = sourceGrid.Name;
                var mode = window.LinkedMode;
                bool linked = mode != DuplicateGridWindow.ELinkedMode.none;

                // The deep path ignores the chosen link mode and passes true as its last argument.
                // The other path passes linked and the positions flag to DuplicateGridCommand.
                if (window.IsMasterDeepDuplicate)
                {
                    CommandKeeper.execute(new DuplicateDeepMasterGridCommand(m_manager, MainView, sourceGrid,
                        gridName, window.NbGrids, true));
                }
                else
                {
                    CommandKeeper.execute(new DuplicateGridCommand(m_manager, MainView, sourceGrid, linked,
                        mode == DuplicateGridWindow.ELinkedMode.positions, gridName, window.NbGrids));
                }
            }
            catch (Exception e)
            {
                MainView.EventHandler.onError("Error Duplicating Grid", e);
            }
        }

        public void setGridBackground(GridSimulation grid, GridBackground background)
        {
            try
            {
                CommandKeeper.execute(new SetGridBackgroundCommand(grid, background));
            }
            catch (Exception e)
            {
                MainView.EventHandler.onError("Error Setting Grid Background", e);
            }
        }

        /// <summary>
        /// Walks every grid in the group and its subgroups, but changes only grids that already
        /// have a background, keeping each grid's OutputType with the new media slot.
        /// </summary>
        public void setGridGroupBackgrounds(GridGroup group, int mediaSlotId)
        {
            try
            {
                CompositeCommand commands = new CompositeCommand();
                foreach (GridSimulation grid in group.GridsRecursive)
                {
                    if (grid.Background != null)
                    {
                        // A mediaSlotId of -1 clears those backgrounds by setting null instead of
                        // looking up a slot.
                        var newBackground = (mediaSlotId != -1) ?
                            new GridBackground(m_console.Model.MediaManager.getSlot(mediaSlotId), grid.Background.OutputType) :
                            null;

                        commands.add(new SetGridBackgroundCommand(grid, newBackground));
                    }
                }

                // All changes run as one composite. If no grid in the subtree had a background,
                // nothing runs and only an info message is shown.
                if (commands.Count > 0)
                    CommandKeeper.execute(commands);
                else
                    MainView.EventHandler.onInfo("No Grids Have Background", "This command is to quickly switch the background of many grids at once.");
            }
            catch (Exception e)
            {
                MainView.EventHandler.onError("Error Setting Group Background", e);
            }
        }

        /// <summary>
        /// Sets the same priority on every grid in the group's subtree as one composite. An empty
        /// subtree gives zero commands and only an info message.
        /// </summary>
        public void setGridGroupPriorities(GridGroup group, byte priority)
        {
            try
            {
                CompositeCommand commands = new CompositeCommand();
                foreach (GridSimulation grid in group.GridsRecursive)
                {
                    commands.add(new SetGridPriorityCommand(grid, priority));
                }

                if (commands.Count > 0)
                    CommandKeeper.execute(commands);
                else
                    MainView.EventHandler.onInfo("No Grids In This Group", "This command is to quickly set the precedence of many grids at once.");
            }
            catch (Exception e)
            {
                MainView.EventHandler.onError("Error Setting Group Precedence", e);
            }
        }

        public void setGridGroupIds(GridGroup group, string prefix)
        {
            try
            {
                // A blank or all-whitespace prefix switches the method to clearing ids instead of
                // assigning them.
                bool removeIds = (prefix.Trim() == "");

                int firstNumber = 1;

                CompositeCommand commands = new CompositeCommand();

                // countDigitsAtTheEnd sets prefix and firstNumber from the given text and returns
                // a digit count. When it returns 0, numbering restarts at 1 with a width of 2.
                int digitCount = ViewConstants.countDigitsAtTheEnd(prefix, out prefix, ref firstNumber);
                if (digitCount == 0)
                {
                    firstNumber = 1;
                    digitCount = 2;
                }
                // The width is raised to floor(log10(n)), where n is the number of direct grids,
                // when that is larger. With 1500 grids that gives 3, so a width of 2 becomes 3;
                // with 150 grids it stays 2.
                digitCount = Math.Max((int) Math.Floor(Math.Log10(group.Grids.Count)), digitCount);


                // The format puts the prefix before the number, with the number padded by the
                // pattern that ViewConstants.zeroPad returns for digitCount.
                string nameBuilder = "{0}{1:" + ViewConstants.zeroPad(digitCount) + "}";

                // Every grid that already has an id first gets a temporary one, prefix___tmp00,
                // prefix___tmp01 and so on in collection order. Queued ahead of the final ids in
                // the same composite, this keeps a final id from meeting a grid of this group that
                // still holds it.
                if (!removeIds)
                {
                    int i = 0;
                    foreach (GridSimulation grid in group.Grids)
                    {
                        var newPartialId = string.Format("{0}{1:00}", prefix + "___tmp", i);
                        if (grid.ActivableId != "")
                            commands.add(new SetActivableItemIdCommand(grid, newPartialId));
                        i++;
                    }
                }

                // Final numbers follow Name order, not collection order. For example, grids b, a,
                // c with firstNumber 1 give a the number 1, b 2 and c 3. Only the group's direct
                // grids are touched, not those in subgroups.
                foreach (GridSimulation grid in group.Grids.OrderBy(x => x.Name))
                {
                    var newId = string.Format(nameBuilder, prefix, firstNumber);

                    // In clear mode only grids that have an id get a disable command; the numbered
                    // id built above goes unused.
                    if (removeIds)
                    {
                        if (grid.ActivableId != "")
                            commands.add(new DisableActivableItemCommand(grid, Model));
                    }
                    else
                    {
                        // A grid without an id is enabled with the new id. A grid with an id has
                        // it replaced, which also overwrites the temporary id queued in the first
                        // loop.
                        if (grid.ActivableId == "")
                            commands.add(new EnableActivableItemCommand(grid, newId));
                        else
                            commands.add(new SetActivableItemIdCommand(grid, newId));
                    }

                    firstNumber++;
                }

                if (commands.Count > 0)
                {
                    CommandKeeper.execute(commands);

                    // The count reported is the number of direct grids, and it is reported only
                    // when assigning ids.
                    if (!removeIds)
                    {
                        MainView.EventHandler.onInfo(group.Grids.Count.ToString() + ViewConstants.pluralize(" Id", group.Grids.Count) +
                            " assigned.", "");
                    }
                }
                else if (removeIds)
                    MainView.EventHandler.onInfo("No Ids To Clear", "No grids have an assigned attribute Id.");
                else
                    MainView.EventHandler.onInfo("No Grids In This Group", "This command is to quickly assign Ids to many grids at once.");
            }
            catch (ValidationException e)
            {
                // A ValidationException is shown as an info message carrying its text, not as an
                // error.
                MainView.EventHandler.onInfo("Try Another Id", e.Message);
            }
            catch (Exception e)
            {
                MainView.EventHandler.onError("Error Assigning Ids", e);
            }
        }

        /// <summary>
        /// Numbers names the same way as setGridGroupIds. Trailing digits of prefix set the start,
        /// the width defaults to 2 and grows with the grid count, and only direct grids are
        /// renamed, in Name order.
        /// </summary>
        public void setGridGroupNames(GridGroup group, string prefix)
        {
            try
            {
                int firstNumber = 1;

                CompositeCommand commands = new CompositeCommand();

                int digitCount = ViewConstants.countDigitsAtTheEnd(prefix, out prefix, ref firstNumber);
                if (digitCount == 0)
                {
                    firstNumber = 1;
                    digitCount = 2;
                }
                digitCount = Math.Max((int) Math.Floor(Math.Log10(group.Grids.Count)), digitCount);


                string nameBuilder = "{0}{1:" + ViewConstants.zeroPad(digitCount) + "}";

                foreach (GridSimulation grid in group.Grids.OrderBy(x => x.Name))
                {
                    var newName = string.Format(nameBuilder, prefix, firstNumber);
                    commands.add(new SetGridNameCommand(grid, newName));

                    firstNumber++;
                }

                if (commands.Count > 0)
                {
                    // One rename per direct grid goes into a single composite, so commands.Count
                    // here equals the group's grid count.
                    CommandKeeper.execute(commands);

                    MainView.EventHandler.onInfo(commands.Count.ToString() + ViewConstants.pluralize(" grid", commands.Count) +
                        " renamed.", "");
                }
                else
                    MainView.EventHandler.onInfo("No Grids In This Group", "This command is to quickly rename many grids at once.");
            }
            catch (ValidationException e)
            {
                MainView.EventHandler.onInfo("Try Another Name", e.Message);
            }
            catch (Exception e)
            {
                MainView.EventHandler.onError("Error Renaming Grids", e);
            }
        }

        public void resizeGrid(GridSimulation grid, int newWidth, int newHeight)
        {
            try
            {
                // Width and height go to ResizeGridCommand unchecked; any exception it throws is
                // reported as an error.
                CommandKeeper.execute(new ResizeGridCommand(m_manager, MainView, grid, newWidth, newHeight));
            }
            catch (Exception e)
            {
                MainView.EventHandler.onError("Error Resizing Grid", e);
            }
        }

        public void deleteGrid(GridSimulation grid)
        {
            try
            {
                // Counts grids linked to this one. If there are any, the user is warned that they
                // will be deleted too, and any answer other than Yes cancels.
                int nbLinkedGrids = m_manager.enumerateLinkedGrid(grid).Count;
                if (nbLinkedGrids > 0)
                {
                    if (new DoYouWantToWindow(
                        $"This grid has {nbLinkedGrids} linked {ViewConstants.pluralize("grid", nbLinkedGrids)} which will also be deleted. Delete anyway?",
                        "Delete", "Cancel") { Owner = App.Current.MainWindow }.show() != DialogResult.Yes)
                    {
                        return;
                    }
                }

                CommandKeeper.execute(new DeleteGridCommand(grid, m_manager));
                // Shown only after execute returns without throwing.
                MainView.EventHandler.onInfo("Grid " + grid.Name + " Deleted", "");
            }
            catch (Exception e)
            {
                MainView.EventHandler.onError("Error Deleting Grid", e);
            }
        }

        /// <summary>
        /// Returns false for a null group, a cancelled dialog or a failed rename, and true once the
        /// rename ran. With executeCommand false, the command's execute is called directly,
        /// bypassing CommandKeeper.
        /// </summary>
        public bool askToRenameGroup(GridGroup group, bool executeCommand = true)
        {
            if (group == null)
                return false;

            try
            {
                RenameGridWindow dlg = new RenameGridWindow();
                dlg.Text = group.Name;
                dlg.Title = "Enter the new group name";
                if (dlg.ShowDialog().Value)
                {
                    var command = new SetGroupNameCommand(group, dlg.Text);
                    if (executeCommand)
                        CommandKeeper.execute(command);
                    else
                        command.execute();

                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                MainView.EventHandler.onError("Error Renaming Group", e);
                return false;
            }
        }

        /// <summary>
        /// Same flow as askToRenameGroup, applied to a grid's name.
        /// </summary>
        public bool askToRenameGrid(GridSimulation grid, bool executeCommand = true)
        {
            if (grid == null)
                return false;

            try
            {
                RenameGridWindow dlg = new RenameGridWindow();
                dlg.Text = grid.Name;
                dlg.Title = "Enter the new grid name";
                if (dlg.ShowDialog().Value)
                {
                    var command = new SetGridNameCommand(grid, dlg.Text);
                    if (executeCommand)
                        CommandKeeper.execute(command);
                    else
                        command.execute();

                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                MainView.EventHandler.onError("Error Renaming Grid", e);
                return false;
            }
        }

        /// <summary>
        /// Tries fx01, fx02 and so on, and returns the first name not used in this group. With fx01
        /// and fx02 present it returns fx03; past 99 the 00 format simply widens, giving fx100.
        /// </summary>
        private string findUniqueGridName(GridGroup group)
        {
            bool unique = false;
            string baseName = "fx";
            string result = "";
            int i = 1;
            while (!unique)
            {
                result = string.Format("{0}{1:00}", baseName, i);
                if (!group.isThereAGridWithThisName(result))
                    unique = true;
                i++;
            }
            return result;
        }

        /// <summary>
        /// Same search for subgroup names under parent, starting at group01.
        /// </summary>
        private string findUniqueGroupName(GridGroup parent)
        {
            bool unique = false;
            string baseName = "group";
            string result = "";
            int i = 1;
            while (!unique)
            {
                result = string.Format("{0}{1:00}", baseName, i);
                if (!parent.isThereAGroupWithThisName(result))
                    unique = true;
                i++;
            }
            return result;
        }

        private void populateGrids()
        {
            Grids.Clear();
            foreach (GridSimulation grid in m_manager.Grids)
            {
                Grids.Add(new GridSimulationViewModel(grid, m_console));
            }
        }

        #endregion External API

        #region Event Handler

        private void m_manager_GridDeleted(GridSimulation grid)
        {
            // Off the dispatcher thread, the handler queues a call to itself with the same grid
            // and returns, so the removal happens later on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new MethodInvoker(() => { m_manager_GridDeleted(grid); }));
                return;
            }

            internalDeleteGrid(grid);
        }

        private void internalDeleteGrid(GridSimulation grid)
        {
            // Checked before the view model is removed and listeners run, so the choice below
            // reflects what was visible when the delete arrived.
            bool isVisibleGrid = MainView.VisibleSimulation == grid;

            var vm = findGridViewModel(grid);
            if (vm != null)
            {
                // The view model gets onDelete before it leaves the collection.
                vm.onDelete();
                Grids.Remove(vm);
            }

            // GridDeleted listeners run after Grids no longer holds the view model.
            if (GridDeleted != null)
            {
                GridDeleted(grid);
            }

            // A new visible grid is picked only if the deleted grid was visible and some view
            // models remain. The first by Name in the deleted grid's group wins if that group
            // still has grids; otherwise the first item of Grids is used.
            if (isVisibleGrid && Grids.Count > 0)
            {
                // use a name comparator in case the active grid was removed.
                GridSimulation newVisibleGrid = Grids[0].Model;
                if (grid.Group.Grids.Count > 0)
                    newVisibleGrid = grid.Group.Grids.OrderBy(g => g.Name).First();

                MainView.VisibleSimulation = newVisibleGrid;
            }
        }

        private void m_manager_GridAdded(GridSimulation grid)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Same re-dispatch as the delete handler, so addGrid always runs on the dispatcher
                // thread.
                Dispatcher.BeginInvoke(new MethodInvoker(() => { m_manager_GridAdded(grid); }));
                return;
            }

            addGrid(grid);
        }

        private void addGrid(GridSimulation grid)
        {
            // The new view model is appended at the end of Grids, and GridAdded is raised
            // afterwards.
            Grids.Add(new GridSimulationViewModel(grid, m_console));

            if (GridAdded != null)
            {
                GridAdded(grid);
            }
        }

        #endregion Event Handler
    }
}
