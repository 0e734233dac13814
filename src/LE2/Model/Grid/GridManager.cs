/*
 * Keeps the flat list of grid simulations and the tree of groups that holds them, and keeps group
 * membership, that list and the fixture registration in step as grids and groups are created,
 * moved, duplicated, resized, deleted and loaded. Structural changes lock on the lock object taken
 * from the console. Saving, duplicating and importing all use one XML shape: XMLSaver writes it,
 * XMLLoader reads it into real grids and groups, and XMLGridTreeImportLoader reads it into a
 * preview tree that import later turns into real ones. Each evaluate pass collects grids from the
 * root group and sorts them by priority. It then spreads them over the worker threads created by
 * start, waits for them, and commits attributes on the calling thread.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Threading;
using System;
using LE.Model;
using LE.Model.Fixtures;

namespace LE2.Model.Grid
{
    //--------------------------------------------------------------------------
    public class GridManager
    {
        /// <summary>
        /// Root of the group tree, created without a parent and never reassigned; reset empties it
        /// but keeps the same object.
        /// </summary>
        private GridGroup m_root;
        /// <summary>
        /// Shared with the console, so locking here excludes anything else that locks the console's
        /// object.
        /// </summary>
        private Object m_lockObject;
        /// <summary>
        /// One done handle per evaluator, in the same order as m_gridsEvaluators; stays null when
        /// start created no evaluators, and evaluate then never waits on it.
        /// </summary>
        private WaitHandle[] m_evaluatorDoneWaitHandles;
        private List<GridsEvaluator> m_gridsEvaluators = new List<GridsEvaluator>();
        private IConsole m_console;
        /// <summary>
        /// Scratch list reused by every evaluate call: cleared, refilled by the root's preEvaluate,
        /// then sorted.
        /// </summary>
        private List<GridSimulation> m_gridsToBeEvaluated = new List<GridSimulation>();
        private LJFixture m_ljFixture;
        /// <summary>
        /// Flat list of registered grids, independent of the group tree; newGrid and
        /// internalDeleteGrid decide whether a grid is registered by checking this list.
        /// </summary>
        private List<GridSimulation> m_grids = new List<GridSimulation>();
        /// <summary>
        /// True only inside reset, where it stops deleteGrid from creating a replacement grid when
        /// the last one goes.
        /// </summary>
        private bool m_isResetting = false;
        //----------------------------------------------------------------------
        public GridManager(IConsole console)
        {
            // Taken before anything else so the lock is in place before any group or grid exists.
            m_lockObject = console.LockObject;
            m_console = console;
            m_root = new GridGroup(console);
            m_root.Name = "root";
            
            m_ljFixture = new LJFixture(console);
            // Both fixture events are forwarded to the console as one-item lists by the handlers
            // near the end of this class.
            m_ljFixture.AttributeAdded += new LJFixture.AttributeAddedHandler(m_ljFixture_AttributeAdded);
            m_ljFixture.AttributeDeleted += new LJFixture.AttributeDeletedHandler(m_ljFixture_AttributeDeleted);
        }

        //----------------------------------------------------------------------
        public IConsole Console
        {
            get { return m_console; }
        }
        //----------------------------------------------------------------------
        public void start()
        {
            // One worker per processor minus one: 8 processors give 7 evaluator threads, while 2
            // processors give 1, and in that case no threads start and evaluate runs every grid on
            // the calling thread.
            int NB_CPU = (int)Constants.restrainValue(Environment.ProcessorCount - 1, 1, 64);
            if (NB_CPU > 1)
            {
                // The handle array and the evaluator list are filled in the same loop, so index i
                // in both refers to the same evaluator.
                m_evaluatorDoneWaitHandles = new WaitHandle[NB_CPU];
                for (int i = 0; i < NB_CPU; i++)
                {
                    GridsEvaluator gridsEvaluator = new GridsEvaluator();
                    m_evaluatorDoneWaitHandles[i] = gridsEvaluator.DoneWaitHandle;
                    gridsEvaluator.Status.Parent = m_console.Status;
                    gridsEvaluator.start();
                    m_gridsEvaluators.Add(gridsEvaluator);
                }
            }
        }
        //----------------------------------------------------------------------
        public void stop()
        {
            // Each evaluator's stop sets its end signal and waits a bounded time for its thread;
            // the evaluators stay in the list.
            foreach (GridsEvaluator evaluator in m_gridsEvaluators)
            {
                evaluator.stop();
            }
        }

        //----------------------------------------------------------------------
        public void save(XmlNode parentNode)
        {
            // nbGrids is the count of all registered grids, whatever their group; load reads it
            // back only to size its progress steps.
            XmlHelpers.setChildValue(parentNode, "nbGrids", Grids.Count);
            XMLSaver saver = new XMLSaver();
            // The tree is written with forceSaveMaster false, so grids are stored as they are,
            // with no master links added.
            saver.saveGroup(XmlHelpers.createChild(parentNode, "root"), m_root, false,false);
        }

        //----------------------------------------------------------------------
        public GridTreeImport loadGridTreeImport(XmlNode parentNode, String name)
        {
            // Maintain backward compatility of nbGrids
            int nbGrids = XmlHelpers.getOptionalChildAsInt(parentNode, "nbGrids", 1);
            // Older files have no "root" element and keep their grids directly under parentNode;
            // the loader then handles a null rootNode.
            XmlNode rootNode = XmlHelpers.getOptionalChild(parentNode, "root");

            GridTreeImport treeImport = new GridTreeImport();
            XMLGridTreeImportLoader loader = new XMLGridTreeImportLoader();
            // Builds only a preview tree of XML nodes; no grid or group is created or registered
            // here.
            loader.load(parentNode, rootNode, treeImport);
            // The caller's name replaces whatever name the loader gave the tree's root, including
            // "root" for the older format.
            treeImport.root.name = name;
            return treeImport;
        }
        //----------------------------------------------------------------------
        public Grid.GridGroup import(GridTreeImport.Group importGroup, GridGroup parent, WorkProgress progress)
        {
            String name = importGroup.name;
            // A sibling with the same name makes the final name differ: importing "Stage" under a
            // parent that already has a "Stage" group yields "Import of Stage".
            if (parent.isThereAGroupWithThisName(importGroup.name))
            {
                name = "Import of " + importGroup.name;
            }
            // Progress is scaled by the number of grids in the imported subtree, not by the whole
            // file.
            XMLLoader loader = new XMLLoader(this, m_console, importGroup.countGrids());
            // The group is created and registered empty under parent first, then filled by the
            // loader; the computed name is applied only after loading, so it is the one that
            // remains.
            GridGroup group = newGroup(importGroup.name, parent);
            loader.load(importGroup.parentNode, importGroup.node, group, progress);
            group.Name = name;
            return group;
        }

        //----------------------------------------------------------------------
        public GridSimulation import(GridTreeImport.Grid importGrid, GridGroup parent, String suggestedName, WorkProgress progress)
        {
            // Loaded with receptors and its activable id, then placed under parent with the
            // caller's name.
            GridSimulation grid = GridSimulation.load(m_console, importGrid.node, true, true, progress);
            String id = grid.ActivableId;
            // The id is cleared before registration and set again afterwards, so the grid is
            // registered even if its id is then rejected.
            grid.ActivableId = "";
            grid.Group = parent;
            grid.Name = suggestedName;
            if (parent.isThereAGridWithThisName(grid.Name))
            {
                grid.Name = "Import of " + grid.Name;
            }
            newGrid(grid);
            // Any exception from setting the id is swallowed, leaving the grid registered with an
            // empty id.
            try
            {
                grid.ActivableId = id;
            }
            catch (Exception)
            {
            }
            // Checked after newGrid, so a grid that names a master is already registered when this
            // throws; the master must be imported first.
            if (grid.CandidateMasterId != Guid.Empty)
            {
                throw new Exception("This grid has a master which must be loaded before.");
            }
            return grid;
        }

        //----------------------------------------------------------------------
        public void load(XmlNode parentNode, WorkProgress progress)
        {
            // Maintain backward compatibility of nbGrids
            int nbGrids = XmlHelpers.getOptionalChildAsInt(parentNode, "nbGrids", 1);
            // nbGrids defaults to 1 when absent and only sizes progress steps.
            XmlNode rootNode = XmlHelpers.getOptionalChild(parentNode, "root");

            XMLLoader loader = new XMLLoader(this, m_console, nbGrids);
            // Loads into the existing root group, adding to whatever it already holds.
            loader.load(parentNode, rootNode, RootGroup, progress);
        }
        //----------------------------------------------------------------------
        public GridGroup newGroup(String name, GridGroup parent)
        {
            // Only attaching to the parent is done under the lock; the fixture registration
            // follows outside it.
            GridGroup group = new GridGroup(m_console);
            group.Name = name;
            group.Parent = parent;
            lock (LockObject)
            {
                parent.addGroup(group);
            }
            m_ljFixture.register(group);
            return group;
        }
        //----------------------------------------------------------------------
        public void newGroup(GridGroup group)
        {
            // Restore path: the group brings its own Parent, and it must be empty because its
            // grids and subgroups would not be registered here; duplicateGroup and loadSubGroups
            // fill it through the loader afterwards.
            if (group.Grids.Count > 0 || group.Groups.Count > 0)
            {
                throw new Exception("When restoring a group, it must be empty (no grids or groups)");
            }
            lock (LockObject)
            {
                group.Parent.addGroup(group);
            }
            // onRestore runs after the group is attached to its parent and before fixture
            // registration.
            group.onRestore();
            m_ljFixture.register(group);
        }
        //----------------------------------------------------------------------
        public void deleteGroup(GridGroup group)
        {
            // The whole recursive deletion runs under one lock; C# locks are re-entrant, so the
            // nested deleteGrid and deleteGroup calls take it again without blocking.
            lock (LockObject)
            {
                // onDelete runs on the group before any of its grids or subgroups is removed.
                group.onDelete();
                // Iterates over a copy in reverse order because deleteGrid removes each grid from
                // group.Grids. When this removes the last registered grid outside reset,
                // deleteGrid adds a new "fx01" grid to the root group.
                foreach (GridSimulation grid in new List<GridSimulation>(group.Grids).AsEnumerable<GridSimulation>().Reverse())
                {
                    deleteGrid(grid);
                }
                foreach (GridGroup subGroup in new List<GridGroup>(group.Groups))
                {
                    // Subgroups are deleted depth first, again over a copy, because each call
                    // removes the subgroup from group.Groups.
                    deleteGroup(subGroup);
                }
                // The root group has no parent, so deleting it only empties it and unregisters it
                // from the fixture.
                if (group.Parent != null) group.Parent.removeGroup(group);
                m_ljFixture.unregister(group);
            }
        }

        //----------------------------------------------------------------------
        public GridGroup RootGroup { get => m_root; }
        //----------------------------------------------------------------------
        public List<GridSimulation> Grids
        {
            // Returns a copy, so callers can iterate it while grids are added or deleted.
            get { return new List<GridSimulation>(m_grids); }
        }
        //----------------------------------------------------------------------
        public List<GridSimulation> MasterGrids
        {
            // Grids whose Master is null: both standalone grids and grids that other grids use as
            // master.
            get { return m_grids.Where(g => g.Master == null).ToList(); }
        }
        //----------------------------------------------------------------------
        public GridSimulation findGridById(Guid id)
        {
            // Linear search by Id without locking; returns null when no registered grid has that
            // Id.
            return m_grids.FirstOrDefault(x => x.Id == id);
        }

        //----------------------------------------------------------------------
        public GridSimulation newGrid(String name, int width, int height, GridGroup group)
        {
            GridSimulation grid = null;
            // Builds a blank grid of the given size; its status reports to the console's global
            // status.
            grid = new GridSimulation(m_console, width, height);
            grid.Group = group;
            grid.Status.Parent = m_console.GlobalStatus;

            grid.Name = name;
            // GridAdded handlers run while the lock is held, after the grid is in m_grids but
            // before it is added to its group.
            lock (LockObject)
            {
                m_grids.Add(grid);
                if (GridAdded != null)
                {
                    GridAdded(grid);
                }
                group.addGrid(grid);
                m_ljFixture.register(grid);
            }
            return grid;
        }
        //----------------------------------------------------------------------
        public void newGrid(GridSimulation grid)
        {
            lock (LockObject)
            {
                // Registering the same object twice does nothing, so loaders and duplicators can
                // call this without checking first.
                if (m_grids.Contains(grid)) return;
                if (findGridById(grid.Id) != null) // make sure to get a new one as the given grid's id is also used by another one, this case is "load in scene".
                    grid.generateNewId();
                m_grids.Add(grid);
                // Status parenting and restore run only for grids that are actually new.
                grid.Status.Parent = m_console.GlobalStatus;
                grid.restore(m_console);
                if (GridAdded != null)
                {
                    GridAdded(grid);
                }
                // The caller must set grid.Group beforehand, as import, loadGrids and the
                // duplicate methods do.
                grid.Group.addGrid(grid);
                m_ljFixture.register(grid);
            }
        }

        //------------------------------
        private bool isThisGridAMaster(GridSimulation grid)
        {
            // True when any registered grid names this grid as its Master; reads m_grids without
            // locking.
            foreach (GridSimulation g in m_grids)
            {
                if (g.Master == grid) return true;
            }
            return false;
        }
        //----------------------------------------------------------------------
        public List<GridSimulation> enumerateLinkedGrid(GridSimulation grid)
        {
            // Returns direct dependents only; grids linked through another dependent are not
            // followed.
            List<GridSimulation> list = new List<GridSimulation>();
            foreach (GridSimulation g in m_grids)
            {
                if (g.Master == grid)
                {
                    list.Add(g);
                }
            }
            return list;
        }
        //----------------------------------------------------------------------
        public void move(GridSimulation grid, GridGroup group)
        {
            // Moving to the current group does nothing; otherwise removal, reassignment and adding
            // happen under one lock, so other lock holders never see the grid in both groups or in
            // neither.
            if (grid.Group == group) return;
            lock (LockObject)
            {
                grid.Group.removeGrid(grid);
                grid.Group = group;
                group.addGrid(grid);
            }
        }
        //----------------------------------------------------------------------
        public void move(GridGroup group, GridGroup parent)
        {
            // Same pattern as moving a grid, applied to a group and its parent.
            if (group.Parent == parent) return;
            lock (LockObject)
            {
                group.Parent.removeGroup(group);
                group.Parent = parent;
                parent.addGroup(group);
            }
        }
        //----------------------------------------------------------------------
        public GridGroup duplicateGroup(GridGroup sourceGroup, String name, bool isMaster, bool isMasterPosOnly,WorkProgress progress)
        {
            // Duplicates by saving the source subtree into a detached XmlDocument and loading it
            // back as new objects.
            XmlDocument doc = new XmlDocument();
            XmlNode node = doc.CreateElement("group");
            XMLSaver saver = new XMLSaver();
            // With isMaster, each grid that has no master is written with forceSaveMaster and its
            // own Id, so the copy's node refers back to that source grid.
            saver.saveGroup(node, sourceGroup, isMaster, isMasterPosOnly);
            GridGroup group = new GridGroup(m_console);
            // The copy is placed beside the source under the same parent and registered while
            // still empty, as the restore overload of newGroup requires.
            group.Parent = sourceGroup.Parent;
            newGroup(group);
            // NbGridsSaved counts every grid written in the subtree and sizes the loader's
            // progress steps.
            XMLLoader loader = new XMLLoader(this, m_console, saver.NbGridsSaved);
            // With loadActivableId false, the copies keep no activable ids and each grid loads its
            // receptors at once, so nothing is deferred to a receptor pass.
            loader.loadGroup(group, node, false, progress);
            // Set last, after the loaded data has been applied to the group.
            group.Name = name;
            return group;
        }
        //----------------------------------------------------------------------
        public GridSimulation duplicateGrid(GridSimulation sourceGrid, String name, bool forceNoMaster, WorkProgress progress)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode node = doc.CreateElement("grid");
            // forceNoMaster is passed to save. The copy is loaded with receptors and without its
            // activable id, and if it carries an Id already in use, newGrid gives it a fresh one.
            sourceGrid.save(node, forceNoMaster);
            GridSimulation grid = GridSimulation.load(m_console, node, true, false, progress);
            grid.Name = name;
            grid.Group = sourceGrid.Group;
            newGrid(grid);
            return grid;
        }
        //----------------------------------------------------------------------
        public GridSimulation duplicateGridSetNewMaster(GridSimulation sourceGrid, GridSimulation newMaster, String name, WorkProgress progress)
        {
            // The new master must match the size of the grid whose layout the copy follows: a
            // 25x20 source without a master needs a 25x20 new master, and a source following a
            // 30x10 master needs a 30x10 one.
            if (sourceGrid.Master == null)
            {
                if (sourceGrid.Width != newMaster.Width || sourceGrid.Height != newMaster.Height)
                {
                    throw new Exception("The new master grid must have the same size");
                }
            }
            else
            {
                if (newMaster.Width != sourceGrid.Master.Width || newMaster.Height != sourceGrid.Master.Height)
                {
                    throw new Exception("The new master grid must have the same size");
                }
            }
            XmlDocument doc = new XmlDocument();
            XmlNode node = doc.CreateElement("grid");
            sourceGrid.save(node, false);
            // Progress is split with an offset in percent and a fraction: loading covers 0 to 20
            // percent and setMaster covers the remaining 80.
            WorkProgress progress2 = new WorkProgress();
            progress2.Parent = progress;
            progress2.setParentTransform(0, 0.2);
            // Receptors are not loaded from the XML because the copy takes its layout from
            // setMaster; the source's master-position-only flag is carried over.
            GridSimulation grid = GridSimulation.load(m_console, node, false, false, progress2);
            grid.Name = name;
            grid.Group = sourceGrid.Group;
            WorkProgress progress3 = new WorkProgress();
            progress3.Parent = progress;
            progress3.setParentTransform(20, 0.8);
            grid.setMaster(newMaster, sourceGrid.IsMasterPosOnly, progress3);
            // The copy is registered only after its master is set.
            newGrid(grid);
            return grid;
        }
        //----------------------------------------------------------------------
        public GridSimulation duplicateGridWithMaster(GridSimulation sourceGrid, String name, bool isMasterPosOnly, WorkProgress progress)
        {
            // The source itself becomes the master, so a source that already follows a master is
            // refused.
            if (sourceGrid.Master != null)
            {
                throw new Exception("The source grid already has a master. Cannot make it a master too.");
            }

            XmlDocument doc = new XmlDocument();
            XmlNode node = doc.CreateElement("grid");
            sourceGrid.save(node, false);
            WorkProgress progress2 = new WorkProgress();
            progress2.Parent = progress;
            progress2.setParentTransform(0, 0.2);
            GridSimulation grid = GridSimulation.load(m_console, node, false, false, progress2);
            grid.Name = name;
            grid.Group = sourceGrid.Group;
            WorkProgress progress3 = new WorkProgress();
            progress3.Parent = progress;
            progress3.setParentTransform(20, 0.8);
            // Same 20/80 progress split as duplicateGridSetNewMaster, with the source grid as
            // master.
            grid.setMaster(sourceGrid, isMasterPosOnly, progress3);
            newGrid(grid);
            return grid;
        }
        //----------------------------------------------------------------------
        public GridSimulation resizeGrid(GridSimulation grid, int newWidth, int newHeight, bool ignoreFullException, WorkProgress progress)
        {
            // Builds a new grid of the requested size with the old name and copies the old content
            // into it.
            GridSimulation resizedGrid = new GridSimulation(m_console, newWidth, newHeight);
            resizedGrid.Name = grid.Name;
            try
            {
                resizedGrid.copyGridContentButNotSize(grid, true,progress);
            }
            catch (GridSimulation.GridFullException)
            {
                // With ignoreFullException the resized grid is registered even though the copy
                // raised GridFullException; otherwise the exception propagates and the old grid
                // stays registered.
                if (!ignoreFullException) throw;
            }
            // internalDeleteGrid is used instead of deleteGrid, so no replacement "fx01" grid
            // appears when this was the only grid; the resized one is added right after.
            internalDeleteGrid(grid);
            newGrid(resizedGrid);
            return resizedGrid;
        }
        //----------------------------------------------------------------------
        public void deleteAndAddGrid(GridSimulation gridToDelete, GridSimulation gridToAdd)
        {
            // Uses the same pairing as resizeGrid, so replacing the only grid does not trigger the
            // replacement grid.
            internalDeleteGrid(gridToDelete);
            newGrid(gridToAdd);
        }

        //----------------------------------------------------------------------
        public void deleteGrid(GridSimulation grid)
        {
            internalDeleteGrid(grid);
            // The last grid is never left deleted: removing it outside reset adds a fresh 25x20
            // grid named "fx01" to the root group.
            if (m_grids.Count == 0 && !m_isResetting) // always at least one (except while resetting)
            {
                newGrid("fx01", 25, 20, RootGroup);
            }
        }

        //----------------------------------------------------------------------
        public void evaluate(double parentActivation, double parentTimeInc, double parentTimeMuliplier, bool evaluateAttributes)
        {
            // Cleared at the start of each pass so grids from the previous frame are not evaluated
            // again.
            m_gridsToBeEvaluated.Clear();

            // The root group receives the activation and time values and fills
            // m_gridsToBeEvaluated.
            m_root.preEvaluate(parentActivation, parentTimeInc, parentTimeMuliplier, m_gridsToBeEvaluated);
            // Ascending Priority; List.Sort is not stable, so grids with equal priority may come
            // out in any order.
            m_gridsToBeEvaluated.Sort((x, y) => x.Priority.CompareTo(y.Priority));
            m_console.MediaManager.evaluate();

            // Threaded path, taken only when start created evaluators.
            if (m_gridsEvaluators.Count > 0)
            {
                foreach (GridsEvaluator evaluator in m_gridsEvaluators)
                {
                    // Drops the previous pass's assignment before dealing out this pass's grids.
                    evaluator.Grids.Clear();
                }
                int currentEvaluatorIndex = 0;
                foreach (GridSimulation grid in m_gridsToBeEvaluated)
                {
                    m_gridsEvaluators[currentEvaluatorIndex].Grids.Add(grid);
                    // Round robin over the sorted list: 5 grids on 3 evaluators gives evaluator 0
                    // grids 0 and 3, evaluator 1 grids 1 and 4, and evaluator 2 grid 2.
                    currentEvaluatorIndex = (currentEvaluatorIndex + 1) % m_gridsEvaluators.Count;
                }
                foreach (GridsEvaluator evaluator in m_gridsEvaluators)
                {
                    // Evaluators that got no grids set their done handle at once, so waiting on
                    // all handles does not block on them.
                    evaluator.evaluate();
                }
                // wait for all of them to finish
                WaitHandle.WaitAll(m_evaluatorDoneWaitHandles);
            }
            else
            {
                foreach (GridSimulation grid in m_gridsToBeEvaluated)
                {
                    // Serial path, making the same per-grid call the worker threads make.
                    grid.Group.evaluateGrid(grid);
                }
            }
            if (evaluateAttributes) // do the commit and stuff only when needed
            {
                // Commits run on the calling thread only after every grid has been evaluated, in
                // priority order.
                foreach (GridSimulation grid in m_gridsToBeEvaluated)
                {
                    grid.commitToAttributes();
                }
                // The fixture is evaluated after all grids have committed their attributes.
                m_ljFixture.evaluate();

                // Raised last and only on passes where attributes were committed.
                if (AfterEvaluateAttributes != null)
                {
                    AfterEvaluateAttributes();
                }
            }
        }
        /// <summary>
        /// Lookups delegated to the fixture, with which grids and groups are registered when added
        /// here and unregistered when deleted.
        /// </summary>
        public IReadOnlyCollection<LE.Model.Fixtures.Attribute> getAttributesForActivableItem(ActivableItem item)
        {
            return m_ljFixture.getAttributesForActivableItem(item);
        }
        public LE.Model.BaseFormula getActivationFormulaForActivableItemId(String id)
        {
            return m_ljFixture.getActivationFormulaForActivableItemId(id);
        }
        public LE.Model.BaseFormula getSpeedFormulaForActivableItemId(String id)
        {
            return m_ljFixture.getSpeedFormulaForActivableItemId(id);
        }
        //----------------------------------------------------------------------
        public void reset()
        {
            // The flag is cleared in finally, so after a failed reset deleteGrid again adds the
            // replacement grid.
            try
            {
                m_isResetting = true;
                // Empties the root group while keeping the object; GridSimulationResultBuffer is
                // then reset through its static method.
                deleteGroup(RootGroup);
                GridSimulationResultBuffer.reset();
            }
            finally
            {
                m_isResetting = false;
            }
        }
        //----------------------------------------------------------------------
        private void internalDeleteGrid(GridSimulation grid)
        {
            // Grids not in m_grids are ignored, and GridDeleted is raised only for grids actually
            // removed, after the lock is released.
            lock (LockObject)
            {
                if (!m_grids.Contains(grid)) return;
                m_grids.Remove(grid);
                // onDelete runs before the grid is detached from its group and unregistered from
                // the fixture.
                grid.onDelete();
                grid.Group.removeGrid(grid);
                m_ljFixture.unregister(grid);
            }
            if (GridDeleted != null)
            {
                GridDeleted(grid);
            }
        }

        //----------------------------------------------------------------------
        private Object LockObject { get => m_lockObject; }

        //----------------------------------------------------------------------
        private void m_ljFixture_AttributeDeleted(LE.Model.Fixtures.Attribute attribute)
        {
            // Wraps the single attribute in a list for the console's list-based method.
            List<LE.Model.Fixtures.Attribute> attributes = new List<LE.Model.Fixtures.Attribute>();
            attributes.Add(attribute);
            m_console.removeUnusedAttributes(attributes);
        }
        //----------------------------------------------------------------------
        private void m_ljFixture_AttributeAdded(LE.Model.Fixtures.Attribute attribute)
        {
            // Same wrapping as for deletion, forwarding to the console's add method.
            List<LE.Model.Fixtures.Attribute> attributes = new List<LE.Model.Fixtures.Attribute>();
            attributes.Add(attribute);
            m_console.addUnusedAttributes(attributes);
        }

        //----------------------------------------------------------------------
        // Helper classes
        //----------------------------------------------------------------------
        private class XMLLoader
        {
            /// <summary>
            /// Running count across all groups of one load; it sets each grid's progress offset.
            /// </summary>
            private int m_nbGridsLoaded;
            /// <summary>
            /// Denominator for per-grid progress; in the older format, load replaces it with the
            /// number of child nodes under parentNode.
            /// </summary>
            private int m_nbGridsToLoad;
            /// <summary>
            /// Grids whose receptors or master link are deferred until the whole tree is
            /// registered.
            /// </summary>
            private List<GridInfo> m_gridsNeedingToLoadReceptors = new List<GridInfo>();
            private IConsole m_console;
            private GridManager m_manager;
            //----------------------------------------------------------------------
            public XMLLoader(GridManager manager, IConsole console, int nbGridsToLoad)
            {
                m_manager = manager;
                m_console = console;
                m_nbGridsToLoad = nbGridsToLoad;
            }
            //----------------------------------------------------------------------
            public void load(XmlNode parentNode, XmlNode rootNode, GridGroup rootGroup, WorkProgress progress)
            {
                WorkProgress progress1;
                progress1 = new WorkProgress();
                progress1.Parent = progress;
                // The tree pass covers the first half of progress; the deferred receptor pass
                // covers the second half.
                progress1.setParentTransform(0, 0.5);
                if (rootNode != null)
                {
                    loadGroup(rootGroup, rootNode, true, progress1);
                }
                else
                {
                    // maintain backward compatibility
                    m_nbGridsToLoad = parentNode.ChildNodes.Count;
                    // Older format: grids are read straight from parentNode into the root group,
                    // with no group structure.
                    loadGrids(parentNode, rootGroup, true, progress1);
                }

                // On cancellation the deferred receptor pass is skipped, so queued grids stay
                // without receptors.
                if (progress.IsCancelled) return;

                if (m_gridsNeedingToLoadReceptors.Count > 0)
                {
                    WorkProgress progress2 = new WorkProgress();
                    progress2.Parent = progress;
                    progress2.setParentTransform(50, 0.5);
                    // first load grids without master
                    // then load grids with masters
                    m_gridsNeedingToLoadReceptors = m_gridsNeedingToLoadReceptors.OrderBy(g => g.grid.CandidateMasterId != Guid.Empty).ToList();
                    // Grids are sorted on whether they name a master: false sorts before true and
                    // OrderBy is stable. A queue of A (slaved to M), M and B becomes M, B, A, so
                    // every grid without a master is done before any grid that needs one.
                    loadGridReceptors(m_gridsNeedingToLoadReceptors, progress2);
                }
            }
            //----------------------------------------------------------------------
            public void loadGroup(GridGroup group, XmlNode groupNode, bool loadActivableId, WorkProgress progress)
            {
                // Reads the group's own data, then its grids, then its subgroups; the "grids" and
                // "groups" children are mandatory.
                group.loadDataOnly(groupNode, loadActivableId, progress);
                if (progress.IsCancelled) return;
                loadGrids(XmlHelpers.getMandatoryChild(groupNode, "grids"), group, loadActivableId, progress);
                loadSubGroups(XmlHelpers.getMandatoryChild(groupNode, "groups"), group, loadActivableId, progress);
            }
            //----------------------------------------------------------------------
            private void loadGrids(XmlNode gridsNode, GridGroup group, bool loadActivableId, WorkProgress progress)
            {
                foreach (XmlNode gridNode in gridsNode.ChildNodes)
                {
                    // Cancellation stops only this loop; the grids already registered stay
                    // registered.
                    if (progress.IsCancelled) return;

                    if (gridNode.Name == "grid")
                    {
                        WorkProgress progressSub = new WorkProgress();
                        progressSub.Parent = progress;
                        // Offset in percent and fraction per grid: with 4 grids, the third one (2
                        // already loaded) gets offset 50 and fraction 0.25.
                        progressSub.setParentTransform((int)((double)m_nbGridsLoaded / m_nbGridsToLoad * 100), 1.0 / m_nbGridsToLoad);
                        bool loadReceptors = !loadActivableId;  // load receptors only when Ids are not loaded, otherwise they are loaded afterwards in loadGridReceptors
                        // Receptors and activable ids are opposite choices: one load brings either
                        // receptors now or ids now, never both.
                        GridSimulation grid = GridSimulation.load(m_console, gridNode, loadReceptors, loadActivableId, progressSub);
                        grid.Group = group;
                        String id = grid.ActivableId;
                        // The id is cleared before registration and set afterwards, as in import,
                        // so a rejected id does not stop registration.
                        grid.ActivableId = "";
                        m_manager.newGrid(grid);
                        try
                        {
                            grid.ActivableId = id;
                        }
                        catch (ValidationException e)
                        {
                            // In error-tolerant mode a rejected id is logged and the grid keeps an
                            // empty id; otherwise the exception propagates with the grid already
                            // registered.
                            if (progress.IsErrorTolerant)
                            {
                                progress.logWarning("Grid Id ignored: " + e.Message);
                            }
                            else
                            {
                                throw;
                            }
                        }
                        // Grids loaded without receptors are queued with their XML node for
                        // loadGridReceptors.
                        if (loadReceptors == false)
                        {
                            GridInfo info = new GridInfo();
                            info.grid = grid;
                            info.gridNode = gridNode;
                            m_gridsNeedingToLoadReceptors.Add(info);
                        }
                        m_nbGridsLoaded++;
                    }
                }
            }
            //----------------------------------------------------------------------
            private void loadSubGroups(XmlNode groupsNode, GridGroup parent, bool loadActivableId, WorkProgress progress)
            {
                foreach (XmlNode groupNode in groupsNode.ChildNodes)
                {
                    if (progress.IsCancelled) return;

                    if (groupNode.Name == "group")
                    {
                        // Each subgroup is registered through the restore overload of newGroup
                        // before its content is loaded, because that overload requires the group
                        // to be empty.
                        GridGroup group = new GridGroup(m_console);
                        group.Parent = parent;
                        // When ids are not loaded, the new group's activable id is set empty
                        // before registration.
                        if (!loadActivableId)
                        {
                            group.ActivableId = "";
                        }
                        m_manager.newGroup(group);
                        loadGroup(group, groupNode, loadActivableId, progress);
                    }
                }
            }
            //----------------------------------------------------------------------
            private void loadGridReceptors(List<GridInfo> grids, WorkProgress progress)
            {
                // The grids are processed in list order; load passes them already sorted so grids
                // without masters come first.
                progress.SubTitle = "Loading Attributes";
                int i = 0;
                foreach (GridInfo info in grids)
                {
                    WorkProgress progressSub = new WorkProgress();
                    progressSub.Parent = progress;
                    progressSub.setParentTransform((int)((double)i / grids.Count * 100), 1.0 / grids.Count);
                    if (progress.IsCancelled) return;
                    // The master is found among all registered grids, including ones loaded
                    // earlier in the same pass and grids that existed before.
                    if (info.grid.CandidateMasterId != Guid.Empty)
                    {
                        GridSimulation gridMaster = m_manager.findGridById(info.grid.CandidateMasterId);
                        if (gridMaster == null)
                        {
                            // In error-tolerant mode a missing master is logged and the grid is
                            // left without a master or receptors; otherwise loading stops with an
                            // exception.
                            if (progress.IsErrorTolerant)
                            {
                                progress.logWarning("Missing master grid for " + info.grid.Name + ". The grid's layout will be empty.");
                            }
                            else
                            {
                                throw new Exception("Missing master grid for " + info.grid.Name);
                            }
                        }
                        else
                        {
                            info.grid.setMaster(gridMaster, info.grid.IsMasterPosOnly, progressSub);
                        }
                    }
                    else
                    {
                        // Grids that name no master must have a "receptors" child.
                        XmlNode receptorsNode = XmlHelpers.getMandatoryChild(info.gridNode, "receptors");
                        info.grid.loadReceptors(receptorsNode, progressSub);
                    }
                    i++;
                }
            }
            //----------------------------------------------------------------------
            private class GridInfo
            {
                /// <summary>
                /// Keeps the grid with its XML node so receptors can be read after the whole tree
                /// has been registered.
                /// </summary>
                public GridSimulation grid;
                public XmlNode gridNode;
            }
        }
        //----------------------------------------------------------------------
        private class XMLGridTreeImportLoader
        {
            //----------------------------------------------------------------------
            public XMLGridTreeImportLoader()
            {
            }
            //----------------------------------------------------------------------
            public void load(XmlNode parentNode, XmlNode rootNode, GridTreeImport treeImport)
            {
                // The preview root always exists; in the older format it has a null node and keeps
                // parentNode, from which import reloads the grids.
                treeImport.root = new GridTreeImport.Group();
                treeImport.root.node = rootNode;
                if (rootNode != null)
                {
                    // Same element layout as XMLLoader: the group's own data, then mandatory
                    // "grids" and "groups" children.
                    loadGroup(treeImport.root, rootNode);
                }
                else
                {
                    // maintain backward compatibility
                    treeImport.root.name = "root";
                    // Older format: a single "root" group whose grids are read directly from
                    // parentNode.
                    treeImport.root.node = null;
                    treeImport.root.parentNode = parentNode;
                    loadGrids(parentNode, treeImport.root);
                }
            }
            //----------------------------------------------------------------------
            public void loadGroup(GridTreeImport.Group group, XmlNode groupNode)
            {
                // The preview group reads its own data from the node, then its grids and subgroups
                // are collected.
                group.load(groupNode);
                loadGrids(XmlHelpers.getMandatoryChild(groupNode, "grids"), group);
                loadSubGroups(XmlHelpers.getMandatoryChild(groupNode, "groups"), group);
            }
            //----------------------------------------------------------------------
            private void loadGrids(XmlNode gridsNode, GridTreeImport.Group group)
            {
                foreach (XmlNode gridNode in gridsNode.ChildNodes)
                {
                    // Only "grid" elements become preview grids; other child nodes are skipped.
                    if (gridNode.Name == "grid")
                    {
                        GridTreeImport.Grid grid = new GridTreeImport.Grid();
                        grid.load(gridNode);
                        group.grids.Add(grid);
                    }
                }
            }
            //----------------------------------------------------------------------
            private void loadSubGroups(XmlNode groupsNode, GridTreeImport.Group parent)
            {
                foreach (XmlNode groupNode in groupsNode.ChildNodes)
                {
                    if (groupNode.Name == "group")
                    {
                        // Subgroups are filled recursively before being attached to their parent
                        // in the preview tree.
                        GridTreeImport.Group group = new GridTreeImport.Group();
                        loadGroup(group, groupNode);
                        parent.groups.Add(group);
                    }
                }
            }

        }
        //----------------------------------------------------------------------
        private class XMLSaver
        {
            /// <summary>
            /// Counts grids across the whole recursion; one saver is used per save, so the count
            /// covers one subtree.
            /// </summary>
            private int m_nbGridsSaved;
            //----------------------------------------------------------------------
            public XMLSaver()
            {
            }
            //----------------------------------------------------------------------
            public void saveGroup(XmlNode groupNode, GridGroup group,bool forceSaveMaster, bool isMasterPosOnly)
            {
                // Writes the group's own data first, then "grids" and "groups" children, the
                // layout both loaders expect.
                group.saveDataOnly(groupNode);
                XmlNode gridsNode = XmlHelpers.createChild(groupNode, "grids");
                foreach (GridSimulation grid in group.Grids)
                {
                    XmlNode gridNode = XmlHelpers.createChild(gridsNode, "grid");
                    grid.save(gridNode,false);
                    // Only grids without a master get a forced master entry; grids that already
                    // follow a master are written as they are.
                    if (forceSaveMaster && grid.Master == null)
                    {
                        grid.forceSaveMaster(isMasterPosOnly, gridNode, grid.Id);
                    }
                    m_nbGridsSaved++;
                }
                XmlNode groupsNode = XmlHelpers.createChild(groupNode, "groups");
                foreach (GridGroup subGroup in group.Groups)
                {
                    // Each subgroup is written under a new "group" element, recursively with the
                    // same flags.
                    saveGroup(XmlHelpers.createChild(groupsNode, "group"), subGroup, forceSaveMaster, isMasterPosOnly);
                }
            }
            //----------------------------------------------------------------------
            public int NbGridsSaved { get => m_nbGridsSaved; }
        }
        //----------------------------------------------------------------------
        public event AfterEvaluateAttributesHandler AfterEvaluateAttributes;
        //----------------------------------------------------------------------
        public event Constants.GridAddedHandler GridAdded;
        //----------------------------------------------------------------------
        public event Constants.GridDeletedHandler GridDeleted;
        /// <summary>
        /// Parameterless handler for AfterEvaluateAttributes, which is raised at the end of
        /// evaluate only when evaluateAttributes is true.
        /// </summary>
        public delegate void AfterEvaluateAttributesHandler();
    }
}
