/*
 * Adapts a GridSimulation model for the WPF views. Its name, activation state and group path are
 * mirrored into dependency properties, and its receptor and activation events are raised again on
 * the UI thread. User edits to the name and priority go back to the model as commands through
 * CommandKeeper. Each instance also owns two GridSimulationControl views bound to it: a 110 by 100
 * live thumbnail and a 900 by 140 mini view. Handlers are attached to the model and to every
 * ancestor group, so onDelete must be called when the grid goes away; it raises BeforeDelete first
 * and then detaches everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;

using LE2.Model.Grid;
using LE2.View.Console;
using Attribute = LE.Model.Fixtures.Attribute;

namespace LE2.View.Grid
{
    public class GridSimulationViewModel : DependencyObject
    {
        public static readonly DependencyProperty NameProperty;
        public static readonly DependencyProperty TotalNameProperty;
        public static readonly DependencyProperty IsActivatedProperty;

        static GridSimulationViewModel()
        {
            // Name's change callback turns every actual change of the property into a rename
            // command on the model; "name" is the value each new instance starts with.
            NameProperty = DependencyProperty.Register("Name", typeof(string), typeof(GridSimulationViewModel),
                new PropertyMetadata("name", onNameChanged));
            TotalNameProperty = DependencyProperty.Register("TotalName", typeof(string), typeof(GridSimulationViewModel));
            IsActivatedProperty = DependencyProperty.Register("IsActivated", typeof(bool), typeof(GridSimulationViewModel));
        }

        public GridSimulationViewModel(GridSimulation grid, Console.ConsoleViewModel console)
        {
            m_grid = grid;
            m_console = console;

            grid.NameChanged += new ActivableItemDef.NameChangedHandler(grid_NameChanged);
            grid.GroupChange += new GridSimulation.GroupChangeHandler(grid_GroupChange);
            grid.ReceptorAdded += new GridSimulation.ReceptorAddedHandler(grid_ReceptorAdded);
            grid.ReceptorsDeleted += new GridSimulation.ReceptorsDeletedHandler(grid_ReceptorsDeleted);
            grid.ReceptorsMoved += new GridSimulation.ReceptorsMovedHandler(grid_ReceptorsMoved);
            grid.ActivationChange += new ActivableItemDef.ActivationChangeHandler(grid_ActivationChange);
            // Name starts at the default "name", so this assignment fires onNameChanged and
            // executes a SetGridNameCommand with the model's existing name, unless that name is
            // exactly "name".
            Name = grid.Name;
            IsActivated = grid.IsActivated;
            // Builds GroupName and TotalName and subscribes to renames of the ancestor groups;
            // Name must already be set here for TotalName to include it.
            updateGroupName();
            // The live thumbnail is the control that GridThumbnailControl moves into its own
            // canvas and resizes.
            m_liveThumbnail = new GridSimulationControl(true);
            m_liveThumbnail.ContentWidth = 110;
            m_liveThumbnail.ContentHeight = 100;
            m_liveThumbnail.Width = 110;
            m_liveThumbnail.Height = 100;
            m_liveThumbnail.Simulation = this;

            m_miniView = new GridSimulationControl(true);
            m_miniView.ContentWidth = 900;
            m_miniView.ContentHeight = 140;
            m_miniView.Width = 900;
            m_miniView.Height = 140;
            m_miniView.useTransparentBackground();
            m_miniView.Simulation = this;
        }

        public void onDelete()
        {
            // BeforeDelete is raised before anything is detached. Listeners such as
            // GridThumbnailControl remove LiveThumbnail from their layout in response, and that
            // needs the field still set; it is cleared a few lines below.
            if(BeforeDelete != null)
                BeforeDelete(this);

            m_grid.NameChanged -= new ActivableItemDef.NameChangedHandler(grid_NameChanged);
            m_grid.GroupChange -= new GridSimulation.GroupChangeHandler(grid_GroupChange);
            // Unsubscribes from every ancestor group collected by updateGroupName.
            clearTrackingGroups();
            m_grid.ReceptorAdded -= new GridSimulation.ReceptorAddedHandler(grid_ReceptorAdded);
            m_grid.ReceptorsDeleted -= new GridSimulation.ReceptorsDeletedHandler(grid_ReceptorsDeleted);
            m_grid.ReceptorsMoved -= new GridSimulation.ReceptorsMovedHandler(grid_ReceptorsMoved);
            m_grid.ActivationChange -= new ActivableItemDef.ActivationChangeHandler(grid_ActivationChange);
            m_liveThumbnail.onDelete();
            m_liveThumbnail = null;
            m_miniView.onDelete();
            m_miniView = null;
        }

        public delegate void BeforeDeleteHandler(GridSimulationViewModel viewModel);
        public event BeforeDeleteHandler BeforeDelete;

        public delegate void ActivationChangeHandler(bool isActivated);
        public event ActivationChangeHandler ActivationChange;

        public bool IsActivated
        {
            get
            {
                return (bool)GetValue(IsActivatedProperty);
            }
            private set
            {
                SetValue(IsActivatedProperty, value);
            }
        }

        #region ReceptorsChanged

        public delegate void ReceptorAddedHandler(Receptor receptor);
        public event ReceptorAddedHandler ReceptorAdded;

        public delegate void ReceptorsDeletedHandler(IEnumerable<Receptor> receptors);
        public event ReceptorsDeletedHandler ReceptorsDeleted;

        public delegate void ReceptorsMovedHandler(List<Receptor> receptors);
        public event ReceptorsMovedHandler ReceptorsMoved;

        #endregion

        #region IsCurrentSimulation

        public delegate void IsCurrentSimulationChangeHandler(bool isCurrent);
        public event IsCurrentSimulationChangeHandler IsCurrentSimulationChange;

        /// <summary>
        /// The setter raises IsCurrentSimulationChange on every assignment, even when the value
        /// stays the same.
        /// </summary>
        public bool IsCurrentSimulation
        {
            get
            {
                return m_isCurrentSimualtion;
            }
            set
            {
                m_isCurrentSimualtion = value;

                if (IsCurrentSimulationChange != null)
                    IsCurrentSimulationChange(value);
            }
        }
        
        #endregion

        #region ScrollToSquare

        public delegate void ScrollToSquareRequestHanlder(int x, int y);
        public event ScrollToSquareRequestHanlder ScrollToSquareRequest;

        /// <summary>
        /// Only passes the request on to any subscribed view; if nothing is subscribed, nothing
        /// happens.
        /// </summary>
        public void scrollToSquare(int x, int y)
        {
            if (ScrollToSquareRequest != null)
                ScrollToSquareRequest(x, y);
        }

        public delegate void VisibleWorkZoneChangeHandler(double px1, double py1, double pwidth, double pheight);
        public event VisibleWorkZoneChangeHandler VisibleWorkZoneChange;

        /// <summary>
        /// Stores the visible part of the grid as fractions of its full size. Each input goes
        /// through restrainValue with bounds 0 and 1. X and Y are then pulled back so the zone ends
        /// inside the unit square: px1 = 0.8 with pwidth = 0.5 gives X = 0.5 and Width = 0.5.
        /// Subscribers receive the restrained inputs, not the shifted X and Y.
        /// </summary>
        public void setVisibleWorkZone(double px1, double py1, double pwidth, double pheight)
        {
            px1 = LE.Model.Constants.restrainValue(px1, 0, 1);
            py1 = LE.Model.Constants.restrainValue(py1, 0, 1);
            pwidth = LE.Model.Constants.restrainValue(pwidth, 0, 1);
            pheight = LE.Model.Constants.restrainValue(pheight, 0, 1);

            m_workZone.X = Math.Min(1 - pwidth, px1);
            m_workZone.Y = Math.Min(1 - pheight, py1);
            m_workZone.Width = Math.Min(1, pwidth);
            m_workZone.Height = Math.Min(1, pheight);

            if (VisibleWorkZoneChange != null)
                VisibleWorkZoneChange(px1, py1, pwidth, pheight);
        }

        /// <summary>
        /// Returns the Rect last stored by setVisibleWorkZone, which is all zeros before the first
        /// call.
        /// </summary>
        public Rect getVisibleWorkZone()
        {
            return m_workZone;
        }

        #endregion

        public string Name
        {
            get
            {
                return GetValue(NameProperty) as string;
            }
            set
            {
                SetValue(NameProperty, value);
            }
        }
        
        public string TotalName
        {
            get
            {
                return GetValue(TotalNameProperty) as string;
            }
            set
            {
                SetValue(TotalNameProperty, value);
                    
            }
        }

        #region GroupName

        public delegate void GroupNameChangeHandler(GridSimulationViewModel viewModel, string groupName);
        public event GroupNameChangeHandler GroupNameChange;
        
        /// <summary>
        /// Holds each ancestor group's name followed by "&gt; ", outermost first, and is empty for
        /// a grid placed directly in the root group; updateGroupName builds it.
        /// </summary>
        public string GroupName
        {
            get
            {
                return m_groupName;
            }
        }

        #endregion

        #region Priority

        /// <summary>
        /// Reads straight from the model, but writes go through a SetGridPriorityCommand. A failing
        /// command is reported to the console's error handler, and the property keeps whatever
        /// value the model holds.
        /// </summary>
        public byte Priority
        {
            get
            {
                return m_grid.Priority;
            }
            set
            {
                try
                {
                    LE2.Controller.Command.CommandKeeper.execute(new LE2.Controller.Command.SetGridPriorityCommand(m_grid, value));
                }
                catch (Exception ex)
                {
                    Console.Model.EventHandler.onError("Error changing grid priority", ex);
                }
            }
        }

        #endregion

        #region Attribute / Receptor

        /// <summary>
        /// Returns true as soon as any receptor's Attribute equals one of the given attributes by
        /// ==. An empty list, or a grid without receptors, gives false.
        /// </summary>
        public bool IsUsingAnyAttributes(IEnumerable<Attribute> attributes)
        {
            foreach (var attribute in attributes)
                foreach (var receptor in this.Model.Receptors)
                    if(receptor.Attribute == attribute)
                        return true;

            return false;
        }

        /// <summary>
        /// Replaces the whole selection with this grid's receptors whose attribute key is in the
        /// list, matching by Key rather than by instance, then scrolls to the first match. With no
        /// match, the selection ends empty and no scroll happens.
        /// </summary>
        public void selectAnyOfTheseAttributes(OverallControl overallControl, IEnumerable<Attribute> attributes)
        {
            string[] attributeKeys = attributes.Select(a => a.Key).ToArray();

            // Unselect not in attribute list
            overallControl.SelectedReceptors = this.Model.Receptors.Where(r => attributeKeys.Contains(r.Attribute.Key)).ToList();

            if (overallControl.SelectedReceptors.Any())
                overallControl.scrollToReceptor(overallControl.SelectedReceptors.First());
        }

        #endregion

        public LE2.Model.Grid.GridSimulation Model
        {
            get
            {
                return m_grid;
            }
        }

        public LE2.View.Console.ConsoleViewModel Console
        {
            get
            {
                return m_console;
            }
        }

        public GridSimulationControl LiveThumbnail
        {
            get
            {
                return m_liveThumbnail;
            }
        }

        public GridSimulationControl MiniView
        {
            get
            {
                return m_miniView;
            }
        }

        public string BackgroundText
        {
            get
            {
                // Shows the background's slot Id plus one, padded to two digits: slot Id 4 gives
                // "05" and Id 99 gives "100". The text is empty when the grid has no background.
                return m_grid.Background != null ? String.Format("{0:00}", m_grid.Background.Slot.Id + 1) : "";
            }
        }

        public override string ToString()
        {
            return TotalName;
        }

        /// <summary>
        /// Opens the media selector preset to the current background. On confirmation, the choice
        /// goes to GridManager.setGridBackground, which also receives the clearing case.
        /// </summary>
        public void askUserToChangeBackground()
        {
            // Prepare dialog
            Media.MediaSelectorWindow dialog = new Media.MediaSelectorWindow(m_console.Model.MediaManager);
            if(m_grid.Background != null)
            {
                dialog.SelectedSlotId = m_grid.Background.Slot.Id;
                dialog.SelectedOutputType = m_grid.Background.OutputType;
            }

            // Show dialog
            bool? result = dialog.ShowDialog();
            // A false result leaves the background untouched.
            if(!result.Value)
                return;

            // Retrieve user values
            GridBackground background = null;
            // When the dialog's SelectedSlotId is -1, no GridBackground is built and null is
            // passed to setGridBackground.
            if (dialog.SelectedSlotId != -1)
                background = new GridBackground(m_console.Model.MediaManager.getSlot(dialog.SelectedSlotId), dialog.SelectedOutputType);

            m_console.GridManager.setGridBackground(m_grid, background);
        }


        /// <summary>
        /// Model events can arrive on any thread. When the call is not on this object's dispatcher
        /// thread, the handler queues itself there with BeginInvoke and returns, so the re-run
        /// passes CheckAccess; every model handler below follows this pattern. The state is re-read
        /// from the model instead of taken from the argument, so a queued call reflects the latest
        /// value.
        /// </summary>
        void grid_ActivationChange(bool activated)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new MethodInvoker(delegate
                {
                    grid_ActivationChange(activated);
                }));
                return;
            }

            IsActivated = m_grid.IsActivated;
            if (ActivationChange != null)
                ActivationChange(IsActivated);
        }

        void grid_ReceptorAdded(Receptor receptor)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new MethodInvoker(delegate
                {
                    grid_ReceptorAdded(receptor);
                }));
                return;
            }

            if (ReceptorAdded != null)
                ReceptorAdded(receptor);
        }

        void grid_ReceptorsDeleted(IEnumerable<Receptor> receptors)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new MethodInvoker(delegate
                {
                    grid_ReceptorsDeleted(receptors);
                }));
                return;
            }

            if (ReceptorsDeleted != null)
                ReceptorsDeleted(receptors);
        }

        void grid_ReceptorsMoved(List<Receptor> receptors)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new MethodInvoker(delegate
                {
                    grid_ReceptorsMoved(receptors);
                }));
                return;
            }

            if (ReceptorsMoved != null)
                ReceptorsMoved(receptors);
        }

        /// <summary>
        /// Dependency property callbacks are static, so this forwards the change to the instance
        /// overload and ignores any other owner type.
        /// </summary>
        static void onNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if((d as GridSimulationViewModel) == null)
                return;

            (d as GridSimulationViewModel).onNameChanged(e.NewValue as string);
        }

        /// <summary>
        /// Runs for every actual change of Name. That includes the change made by grid_NameChanged
        /// after a rename that did not start here, in which case the command carries the name the
        /// model already has. Failures are reported, not thrown, and Name keeps the value the
        /// command rejected.
        /// </summary>
        void onNameChanged(string name)
        {
            try
            {
                LE2.Controller.Command.CommandKeeper.execute(new LE2.Controller.Command.SetGridNameCommand(m_grid, name));
            }
            catch (Exception ex)
            {
                Console.Model.EventHandler.onError("Error renaming grid", ex);
            }
        }

        #region Model Events

        void grid_NameChanged(ActivableItem grid, string newName)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new MethodInvoker(delegate
                {
                    grid_NameChanged(grid, newName);
                }));
                return;
            }
            // Takes the name from the model rather than from newName, so a queued call uses the
            // latest name.
            Name = m_grid.Name;

            updateTotalName();
        }

        void grid_GroupChange(GridSimulation grid, GridGroup oldGroup)
        {
            // updateGroupName walks up from grid.Group, so a null group is skipped and the
            // previous path is kept; the check runs before dispatching.
            if (grid.Group == null)
                return;

            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new MethodInvoker(delegate
                {
                    grid_GroupChange(grid, oldGroup);
                }));
                return;
            }
            updateGroupName();
        }
        /// <summary>
        /// A rename of any ancestor group rebuilds the whole path.
        /// </summary>
        void group_NameChanged(ActivableItem group, string name)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new MethodInvoker(delegate
                {
                    group_NameChanged(group, name);
                }));
                return;
            }

            updateGroupName();
        }

        /// <summary>
        /// Walks from the grid's group up to the root group, which is itself neither named nor
        /// tracked. With groups Root &gt; A &gt; B and the grid in B, the loop visits B then A and
        /// produces "A&gt; B&gt; ". Each visited group gets a NameChanged subscription, and the old
        /// ones are removed first so repeated calls don't stack handlers.
        /// </summary>
        void updateGroupName()
        {
            clearTrackingGroups();

            // Update name
            string groupName = "";
            GridGroup runner = m_grid.Group;
            while (runner != m_grid.Console.GridManager.RootGroup)
            {
                m_trackingGroups.Add(runner);
                runner.NameChanged += new ActivableItemDef.NameChangedHandler(group_NameChanged);
                groupName = runner.Name + "> " + groupName;
                runner = runner.Parent;
            }
            m_groupName = groupName;

            // Signal user
            updateTotalName();
            if (GroupNameChange != null)
                GroupNameChange(this, m_groupName);
        }

        void updateTotalName()
        {
            // For the example above with Name "G1", TotalName becomes "A> B> G1"; ToString also
            // returns this value.
            TotalName = GroupName + Name;
        }

        void clearTrackingGroups()
        {
            foreach (var obj in m_trackingGroups)
                obj.NameChanged -= new ActivableItemDef.NameChangedHandler(group_NameChanged);
            m_trackingGroups.Clear();
        }

        #endregion

        #region Fields

        /// <summary>
        /// Groups currently subscribed by updateGroupName, kept so they can be unsubscribed on each
        /// rebuild and on delete.
        /// </summary>
        List<GridGroup> m_trackingGroups = new List<GridGroup>();
        bool m_isCurrentSimualtion;
        GridSimulationControl m_liveThumbnail;
        GridSimulationControl m_miniView;
        LE2.View.Console.ConsoleViewModel m_console;
        GridSimulation m_grid;
        string m_groupName;
        Rect m_workZone;
        #endregion
    }
}
