/*
 * Commands that add groups, grids, sources and receptors, duplicate grids and groups, replace a
 * linked grid by an unlinked copy, and move dragged grid items. Each command makes or finds its
 * objects in execute and keeps those same instances, so undo removes them and redo puts the same
 * objects back rather than making new ones. The duplications run their copies on a worker thread
 * while execute waits behind a modal progress dialog, and they read the results only after the
 * dialog closes. Most undo and redo methods also bring the changed grid or the overview form into
 * view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using LE.Model;
using LE.View;
using LE2.Model.Grid;
using LE2.View;
using LE2.View.Grid;
using Attribute = LE.Model.Fixtures.Attribute;

// The commands that take a view (IMainView, OverallControl, GridSimulationControl).
namespace LE2.Controller.Command
{
    public class NewGroupCommand : Command
    {
        private readonly GridManager m_manager;
        private readonly IMainView m_view;
        private readonly string m_name;
        private readonly GridGroup m_parent;

        public NewGroupCommand(GridManager manager, IMainView view, string name, GridGroup parent)
        {
            m_manager = manager;
            m_view = view;
            m_name = name;
            m_parent = parent;
        }

        /// <summary>
        /// Null until execute; redo re-adds this same instance, so callers holding it keep a valid
        /// group.
        /// </summary>
        public GridGroup NewGroup { get; private set; }

        public bool execute()
        {
            NewGroup = m_manager.newGroup(m_name, m_parent);
            return true;
        }

        public void undo()
        {
            // The overview form is shown before the group goes away so the change is visible;
            // execute does not do this.
            m_view.GridOverviewFormVisible = true;
            m_manager.deleteGroup(NewGroup);
        }

        public void redo()
        {
            m_view.GridOverviewFormVisible = true;
            // Re-adds the instance made by execute through the newGroup overload that takes an
            // existing group.
            m_manager.newGroup(NewGroup);
        }

        public string Name
        {
            get { return "New group"; }
        }
    }

    public class NewGridCommand : Command
    {
        private readonly GridManager m_manager;
        private readonly IMainView m_view;
        private readonly string m_name;
        private readonly int m_width, m_height;
        private readonly GridGroup m_group;

        public NewGridCommand(GridManager manager, IMainView view, string name, int width, int height, GridGroup group)
        {
            m_manager = manager;
            m_view = view;
            m_name = name;
            m_width = width;
            m_height = height;
            m_group = group;
        }

        /// <summary>
        /// Null until execute; the same object is deleted by undo and re-added by redo.
        /// </summary>
        public GridSimulation NewGrid { get; private set; }

        public bool execute()
        {
            NewGrid = m_manager.newGrid(m_name, m_width, m_height, m_group);
            m_view.VisibleSimulation = NewGrid;
            return true;
        }

        public void undo()
        {
            // Only removes the grid; the visible simulation is left as it is.
            m_manager.deleteGrid(NewGrid);
        }

        public void redo()
        {
            // Re-adds the grid instance made by execute, then shows it as execute did.
            m_manager.newGrid(NewGrid);
            m_view.VisibleSimulation = NewGrid;
        }

        public string Name
        {
            get { return "New grid"; }
        }
    }

    /// <summary>Base of the duplications: runs duplicate(index, progress) count times on a worker thread behind a progress dialog.</summary>
    public abstract class DuplicateCommand : Command
    {
        protected readonly GridManager m_manager;
        protected readonly IMainView m_view;
        /// <summary>
        /// Number of copies to try; zero makes execute return false without copying anything.
        /// </summary>
        private readonly int m_count;

        protected DuplicateCommand(GridManager manager, IMainView view, int count)
        {
            m_manager = manager;
            m_view = view;
            m_count = count;
        }

        /// <summary>Makes one copy (on the worker thread).</summary>
        protected abstract void duplicate(WorkProgress progress);

        protected abstract bool HasDuplicates { get; }

        /// <summary>Shows the copies (after execute and redo).</summary>
        protected abstract void show();

        /// <summary>
        /// Entry point of every duplication: the work runs on a separate thread while this thread
        /// waits on the progress dialog.
        /// </summary>
        public bool execute()
        {
            WorkProgress progress = new WorkProgress();
            WorkProgressForm form = new WorkProgressForm(progress);
            progress.Title = "Duplicating...";
            Thread thread = new Thread(() => duplicateThread(progress));
            thread.Start();
            // ShowDialog returns only when the dialog closes; the worker ends the progress whether
            // the copies finished, were cancelled or threw.
            form.ShowDialog();

            // Copies made before a cancel or an error are kept, so the command is recorded when at
            // least one copy exists.
            if (!HasDuplicates) return false;
            show();
            return true;
        }

        public abstract void undo();

        public abstract void redo();

        public abstract string Name { get; }

        /// <summary>
        /// Runs on the worker thread; the duplicates lists of the subclasses are filled here and
        /// read by the UI thread only after the dialog has closed.
        /// </summary>
        private void duplicateThread(WorkProgress progress)
        {
            try
            {
                // Cancellation is checked only between copies; a copy under way is finished.
                for (int i = 0; i < m_count && !progress.IsCancelled; i++)
                {
                    WorkProgress subProgress = new WorkProgress();
                    subProgress.Parent = progress;
                    // Each copy reports into its own slice of the whole bar: with 4 copies, copy i
                    // = 2 starts at 50 and its progress is scaled by 0.25, so it fills 50 to 75.
                    subProgress.setParentTransform((int)(i * (100.0 / m_count)), 1.0 / m_count);
                    duplicate(subProgress);
                }
            }
            catch (Exception e)
            {
                // The first error stops the loop; the remaining copies are not made and the error
                // is reported through the view rather than thrown to execute.
                m_view.EventHandler.onError("Error duplicating item", e);
            }
            progress.end();
        }
    }

    /// <summary>Duplicates a group count times beside it, linked to the source grids or not.</summary>
    public class DuplicateGroupCommand : DuplicateCommand
    {
        private readonly GridGroup m_source;
        private readonly string m_name;
        private readonly bool m_linked, m_posOnly;
        /// <summary>
        /// Filled on the worker thread in creation order; undo and redo walk it in opposite orders.
        /// </summary>
        private readonly List<GridGroup> m_duplicates = new List<GridGroup>();
        /// <summary>
        /// Set only by undo, because the content of each copy must be captured before deleteGroup
        /// empties it.
        /// </summary>
        private List<GroupTree> m_trees;

        public DuplicateGroupCommand(GridManager manager, IMainView view, GridGroup source, string name, bool linked, bool posOnly, int count)
            : base(manager, view, count)
        {
            m_source = source;
            m_name = name;
            m_linked = linked;
            m_posOnly = posOnly;
        }

        protected override bool HasDuplicates
        {
            get { return m_duplicates.Count > 0; }
        }

        protected override void duplicate(WorkProgress progress)
        {
            int index;
            // The name is made unique among the children of the source's parent, and its number is
            // reused for the id so both end the same way, for instance 03 in both.
            string name = DuplicateNames.findUniqueName(m_name, m_source.Parent, out index);
            GridGroup group = m_manager.duplicateGroup(m_source, name, m_linked, m_posOnly, progress);
            m_duplicates.Add(group);
            // Items without an id stay without one; only a source with an id gives its copy a
            // numbered id.
            if (m_source.ActivableId != ActivableItemDef.DISABLED_ID)
                DuplicateNames.setUniqueActivableId(group, m_source.ActivableId, index);
        }

        protected override void show()
        {
            m_view.GridOverviewFormVisible = true;
        }

        public override void undo()
        {
            m_view.GridOverviewFormVisible = true;
            // Snapshots are taken at each undo, so redo restores the groups with the content they
            // had when undone.
            m_trees = m_duplicates.Select(g => new GroupTree(g)).ToList();
            // Deletes from the last copy back to the first, the reverse of creation.
            for (int i = m_duplicates.Count - 1; i >= 0; i--) m_manager.deleteGroup(m_duplicates[i]);
        }

        public override void redo()
        {
            // Restores each group, its grids and its sub-groups, in creation order.
            foreach (GroupTree tree in m_trees) tree.restore(m_manager);
            show();
        }

        public override string Name
        {
            get { return "Duplicate group"; }
        }
    }

    /// <summary>
    /// Duplicates a grid count times in its group: a linked copy of a master grid is linked to it, a linked copy of a
    /// linked grid is linked to the same master, else the copy stands alone.
    /// </summary>
    public class DuplicateGridCommand : DuplicateCommand
    {
        private readonly GridSimulation m_source;
        private readonly bool m_linked, m_posOnly;
        private readonly string m_name;
        private readonly List<GridSimulation> m_duplicates = new List<GridSimulation>();

        public DuplicateGridCommand(GridManager manager, IMainView view, GridSimulation source, bool linked, bool posOnly, string name, int count)
            : base(manager, view, count)
        {
            m_source = source;
            m_linked = linked;
            m_posOnly = posOnly;
            m_name = name;
        }

        protected override bool HasDuplicates
        {
            get { return m_duplicates.Count > 0; }
        }

        protected override void duplicate(WorkProgress progress)
        {
            int index;
            // Names are checked only against the items of the source's own group.
            string name = DuplicateNames.findUniqueName(m_name, m_source.Group, out index);
            GridSimulation grid;
            // An unlinked copy, a copy of an already linked grid (which keeps its master) and a
            // linked copy of a master take different manager calls; only the last uses posOnly.
            if (!m_linked)
                grid = m_manager.duplicateGrid(m_source, name, true, progress);
            else if (m_source.Master != null)
                grid = m_manager.duplicateGrid(m_source, name, false, progress);
            else
                grid = m_manager.duplicateGridWithMaster(m_source, name, m_posOnly, progress);
            m_duplicates.Add(grid);
            if (m_source.ActivableId != ActivableItemDef.DISABLED_ID)
                DuplicateNames.setUniqueActivableId(grid, m_source.ActivableId, index);
        }

        protected override void show()
        {
            m_view.GridOverviewFormVisible = true;
            // Brings the first copy into view; show runs only when at least one copy exists.
            m_view.VisibleSimulation = m_duplicates[0];
        }

        public override void undo()
        {
            m_view.GridOverviewFormVisible = true;
            // Deletes from the last copy back to the first; redo re-adds the same grid instances
            // in creation order.
            for (int i = m_duplicates.Count - 1; i >= 0; i--) m_manager.deleteGrid(m_duplicates[i]);
        }

        public override void redo()
        {
            foreach (GridSimulation grid in m_duplicates) m_manager.newGrid(grid);
            show();
        }

        public override string Name
        {
            get { return "Duplicate grid"; }
        }
    }

    /// <summary>
    /// Replaces a linked grid by a copy saved differently (the model has no unlink): the copy keeps the grid's id,
    /// name, group and content. Receptors using the grid's attributes are relinked to the replacing grid's ones.
    /// </summary>
    public abstract class ReplaceLinkedGridCommand : Command
    {
        private readonly GridSimulation m_grid;
        private readonly IMainView m_view;
        private readonly GridManager m_manager;
        /// <summary>
        /// Made once by execute; undo and redo swap these same two instances back and forth.
        /// </summary>
        private GridSimulation m_newGrid;
        /// <summary>
        /// Found from the original grid's attributes while that grid is still registered, and
        /// relinked after every swap since each swap changes which attributes exist.
        /// </summary>
        private List<Receptor> m_receptors;

        protected ReplaceLinkedGridCommand(GridSimulation grid, IMainView view)
        {
            m_grid = grid;
            m_view = view;
            m_manager = grid.Console.GridManager;
        }

        /// <summary>False when the grid has nothing to unlink.</summary>
        protected abstract bool canReplace(GridSimulation grid);

        /// <summary>Saves the grid as its replacement must load.</summary>
        protected abstract void save(GridSimulation grid, XmlNode node);

        /// <summary>
        /// Returns false and records nothing when the subclass finds nothing to unlink.
        /// </summary>
        public bool execute()
        {
            if (!canReplace(m_grid)) return false;
            // The grid is written to an element of a fresh document and reloaded, which gives a
            // separate object built from the saved form.
            XmlNode node = new XmlDocument().CreateElement("grid");
            save(m_grid, node);
            m_newGrid = GridSimulation.load(m_manager.Console, node, true, true, new WorkProgress());
            // The group is copied over from the original grid after loading.
            m_newGrid.Group = m_grid.Group;
            // Must run before redo: once the original grid is swapped out, its attributes can no
            // longer be looked up through the manager.
            m_receptors = ActivableItemReceptors.find(m_manager, new[] { m_grid });
            redo();
            return true;
        }

        public void undo()
        {
            replace(m_newGrid, m_grid);
        }

        public void redo()
        {
            replace(m_grid, m_newGrid);
        }

        public abstract string Name { get; }

        /// <summary>
        /// Shared by undo and redo with the arguments in opposite orders.
        /// </summary>
        private void replace(GridSimulation oldGrid, GridSimulation newGrid)
        {
            // Swaps the grids in one manager call, then the receptors are relinked to whatever
            // attributes the grid now in place provides.
            m_manager.deleteAndAddGrid(oldGrid, newGrid);
            ActivableItemReceptors.relink(m_receptors, m_manager);
            m_view.VisibleSimulation = newGrid;
        }
    }

    /// <summary>Makes a linked grid a grid of its own, with its receptors as they are.</summary>
    public class UnLinkGridFromMasterCommand : ReplaceLinkedGridCommand
    {
        public UnLinkGridFromMasterCommand(GridSimulation grid, IMainView view) : base(grid, view) { }

        protected override bool canReplace(GridSimulation grid)
        {
            // Only a grid with a master is replaced; any other grid makes execute return false.
            return grid.Master != null;
        }

        protected override void save(GridSimulation grid, XmlNode node)
        {
            grid.save(node, true);
        }

        public override string Name
        {
            get { return "Unlink grid"; }
        }
    }

    /// <summary>Makes a grid linked to its master's layout and values a grid linked to the layout only (values copied).</summary>
    public class UnLinkGridValuesFromMasterCommand : ReplaceLinkedGridCommand
    {
        public UnLinkGridValuesFromMasterCommand(GridSimulation grid, IMainView view) : base(grid, view) { }

        protected override bool canReplace(GridSimulation grid)
        {
            // Grids already linked for positions only have no values to unlink.
            return grid.Master != null && !grid.IsMasterPosOnly;
        }

        protected override void save(GridSimulation grid, XmlNode node)
        {
            // Saved in linked form, then the masterID element written by save is marked so that
            // the reloaded copy links to the master's positions only.
            grid.save(node, false);
            XmlHelpers.setAttribute(XmlHelpers.getMandatoryChild(node, "masterID"), "isMasterPosOnly", true);
        }

        public override string Name
        {
            get { return "Unlink grid values"; }
        }
    }

    public class AddEmitterCommand : Command
    {
        private readonly GridSimulation m_grid;
        private readonly int m_x, m_y;
        private readonly OverallControl m_overallControl;
        /// <summary>
        /// Made by execute and re-added as the same object by redo; undo does not scroll.
        /// </summary>
        private Emitter m_emitter;

        public AddEmitterCommand(GridSimulation grid, int x, int y, OverallControl overallControl)
        {
            m_grid = grid;
            m_x = x;
            m_y = y;
            m_overallControl = overallControl;
        }

        public bool execute()
        {
            // The grid picks the new source for the cell, and the overall control scrolls to it.
            m_emitter = m_grid.addEmitter(m_x, m_y);
            m_overallControl.scrollToEmitter(m_emitter);
            return true;
        }

        public void undo()
        {
            m_grid.deleteEmitter(m_emitter);
        }

        public void redo()
        {
            m_grid.addEmitter(m_emitter);
            m_overallControl.scrollToEmitter(m_emitter);
        }

        public string Name
        {
            get { return "Add source"; }
        }
    }

    public class AddReceptorCommand : Command
    {
        private readonly GridSimulation m_grid;
        private readonly int m_x, m_y;
        private readonly Attribute m_attribute;
        private readonly OverallControl m_overallControl;

        public AddReceptorCommand(GridSimulation grid, int x, int y, Attribute attribute, OverallControl overallControl)
        {
            m_grid = grid;
            m_x = x;
            m_y = y;
            m_attribute = attribute;
            m_overallControl = overallControl;
        }

        /// <summary>The receptor added (null before execute).</summary>
        public Receptor Receptor { get; private set; }

        public bool execute()
        {
            // Also exposed to callers through the property after execute.
            Receptor = m_grid.addReceptor(m_x, m_y, m_attribute);
            m_overallControl.scrollToReceptor(Receptor);
            return true;
        }

        public void undo()
        {
            m_grid.deleteReceptor(Receptor);
        }

        public void redo()
        {
            m_grid.addReceptor(Receptor);
            m_overallControl.scrollToReceptor(Receptor);
        }

        public string Name
        {
            get { return "Add attribute"; }
        }
    }

    /// <summary>Adds a receptor for each attribute at the point of the same index; all or none (a full grid undoes the ones added).</summary>
    public class AddReceptorsCommand : Command
    {
        private readonly GridSimulation m_grid;
        private readonly List<Attribute> m_attributes;
        /// <summary>
        /// Paired by index with m_attributes, so there must be at least as many points as
        /// attributes.
        /// </summary>
        private readonly List<System.Drawing.Point> m_points;
        private readonly OverallControl m_overallControl;
        /// <summary>
        /// Receptors in the order they were added; redo re-adds exactly these.
        /// </summary>
        private readonly List<Receptor> m_receptors = new List<Receptor>();

        public AddReceptorsCommand(GridSimulation grid, List<Attribute> attributes, List<System.Drawing.Point> points, OverallControl overallControl)
        {
            m_grid = grid;
            // Both lists are copied, so the caller changing its own lists later does not affect
            // the command.
            m_attributes = attributes.ToList();
            m_points = points.ToList();
            m_overallControl = overallControl;
        }

        public bool execute()
        {
            try
            {
                for (int i = 0; i < m_attributes.Count; i++)
                    m_receptors.Add(m_grid.addReceptor(m_points[i].X, m_points[i].Y, m_attributes[i]));
            }
            catch (Exception)
            {
                // Removes the receptors added before the failure and rethrows, so a failed execute
                // leaves the grid as it was.
                m_grid.deleteReceptors(m_receptors);
                m_receptors.Clear();
                throw;
            }
            // An empty attribute list adds nothing and the command is not recorded.
            if (m_receptors.Count == 0) return false;
            m_overallControl.scrollToReceptor(m_receptors[0]);
            return true;
        }

        public void undo()
        {
            m_grid.deleteReceptors(m_receptors);
        }

        public void redo()
        {
            m_grid.addReceptors(m_receptors);
            // Safe to index since redo follows only an execute that added at least one receptor.
            m_overallControl.scrollToReceptor(m_receptors[0]);
        }

        public string Name
        {
            get { return "Add attributes"; }
        }
    }

    /// <summary>
    /// Moves grid items dragged in the grid view (they are already at their new place at execute). Items are placed one
    /// by one, in passes, so that those whose target is still taken by another moved item wait for it to leave.
    /// </summary>
    public class MoveGridItemsCommand<T> : Command where T : GridItem
    {
        private readonly List<T> m_items;
        private readonly List<IntPoint> m_startPositions;
        private readonly GridSimulationControl m_gridControl;
        /// <summary>
        /// Read at execute from the items, which the drag has already moved.
        /// </summary>
        private List<IntPoint> m_endPositions;

        public MoveGridItemsCommand(GridSimulation grid, List<T> items, List<IntPoint> startPositions, GridSimulationControl gridControl)
        {
            m_items = items.ToList();
            m_startPositions = startPositions.ToList();
            m_gridControl = gridControl;
        }

        /// <summary>
        /// Nothing is moved here; the items only give their current positions.
        /// </summary>
        public bool execute()
        {
            m_endPositions = m_items.Select(i => i.Position).ToList();
            // Returns false when every item ended where it started, as after a drag released on
            // the spot.
            return !m_endPositions.SequenceEqual(m_startPositions);
        }

        public void undo()
        {
            moveTo(m_startPositions);
        }

        public void redo()
        {
            moveTo(m_endPositions);
        }

        public string Name
        {
            get { return "Move"; }
        }

        /// <summary>
        /// Each pass tries every pending item; an item whose position did not take the target stays
        /// pending for the next pass.
        /// </summary>
        private void moveTo(List<IntPoint> positions)
        {
            // Indices into m_items and positions, which have the same length.
            List<int> pending = Enumerable.Range(0, m_items.Count).ToList();
            // Starts as -1 so the first pass always runs; a pass that places nothing ends the
            // loop, and items still pending keep whatever position the setter left them.
            int placed = -1;
            while (pending.Count > 0 && placed != 0)
            {
                // Example: A at (1,0) going to (2,0) and B at (2,0) going to (3,0), with A tried
                // first. In pass one, A's target is still taken by B, so A stays pending while B
                // moves; in pass two, A moves.
                placed = pending.RemoveAll(i =>
                {
                    m_items[i].Position = positions[i];
                    return m_items[i].Position == positions[i];
                });
            }
            // Scrolls to the first item, choosing the scroll method by its runtime type.
            if (m_items.Count == 0) return;
            if (m_items[0] is Emitter) m_gridControl.scrollToEmitter(m_items[0] as Emitter);
            else if (m_items[0] is Receptor) m_gridControl.scrollToReceptor(m_items[0] as Receptor);
        }
    }
}
