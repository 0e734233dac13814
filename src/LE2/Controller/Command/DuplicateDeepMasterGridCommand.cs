/*
 * Duplicates a master grid and every grid linked to it, a given number of times, as an undoable
 * command. execute runs the copying on a worker thread behind a modal progress dialog. The worker
 * fills m_duplicates and m_newGroups, and undo and redo later replay those lists through the
 * GridManager. Each copy gets a name that is unique within its group, formed by appending a
 * two-digit index, and an ActivableId derived from the source's id and that index. Optionally,
 * each master copy and its linked copies are placed in a new group of their own.
 */
using LE.Model;
using LE.View;
using LE2.Model.Grid;
using LE2.View;
using LE2.View.Grid;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LE2.Controller.Command
{
    public class DuplicateDeepMasterGridCommand : Command
    {
        private GridManager m_manager;
        private LE.View.IMainView m_view;
        private string m_name;
        private GridSimulation m_sourceItem;
        /// <summary>
        /// Holds the master copies and their linked copies in creation order. The worker thread
        /// fills it, and undo and redo replay it.
        /// </summary>
        private List<GridSimulation> m_duplicates = new List<GridSimulation>();
        /// <summary>
        /// Gets one entry per copy and holds null entries when m_createGroup is false.
        /// </summary>
        private List<GridGroup> m_newGroups = new List<GridGroup>();
        private int m_count;
        private bool m_createGroup;
        
        public DuplicateDeepMasterGridCommand(GridManager manager, LE.View.IMainView view, GridSimulation sourceItem, string name, int count, bool createGroup)
        {
            m_manager = manager;
            m_view = view;
            m_name = name;
            m_sourceItem = sourceItem;
            m_count = count;
            m_createGroup = createGroup;
        }

        public bool execute()
        {
            // Open progress dialog
            WorkProgress progress = new WorkProgress();
            WorkProgressForm form = new WorkProgressForm(progress);
            progress.Title = "Duplicating...";
            // The worker thread fills m_duplicates, which is read only after ShowDialog returns.
            System.Threading.Thread thread = new System.Threading.Thread(() => { duplicateThread(progress); });
            thread.Start();
            form.ShowDialog();

            // No copies at all, from a count of 0, an immediate cancel or an error before the
            // first master copy, returns false.
            if (m_duplicates.Count > 0)
            {
                m_view.GridOverviewFormVisible = true;
                afterExecuteSuccess(m_duplicates);
                return true;
            }
            return false;
        }

        public void undo()
        {
            // Grids are deleted before the groups that may hold them, and redo restores in the
            // opposite order.
            m_view.GridOverviewFormVisible = true;                      
            foreach (var duplicate in m_duplicates)
            {
                m_manager.deleteGrid(duplicate);
            }
            foreach (var newGroup in m_newGroups)
            {
                m_manager.deleteGroup(newGroup);
            }
        }

        public void redo()
        {
            m_view.GridOverviewFormVisible = true;

            // Groups are recreated first, so the grids added next have their group back.
            foreach (var newGroup in m_newGroups)
            {
                m_manager.newGroup(newGroup);
            }

            foreach (var duplicate in m_duplicates)
            {               
                m_manager.newGrid(duplicate);
            }
            
            afterExecuteSuccess(m_duplicates);
        }

        public string Name { get { return "Duplicate deep master grids"; } }

        private void duplicateThread(WorkProgress progress)
        {
            try
            {
                // Starts an empty list for this run.
                m_duplicates = new List<GridSimulation>();

                for (int idx = 0; idx < m_count; idx++)
                {
                    // Cancel is checked only between copies, so a copy that has started runs to
                    // the end.
                    if (progress.IsCancelled)
                        break;

                    WorkProgress duplicateProgress = new WorkProgress();
                    duplicateProgress.Parent = progress;
                    // Each copy gets an equal slice of progress: with m_count 4, copy idx 2 starts
                    // at 50 and spans a factor of 0.25.
                    duplicateProgress.setParentTransform((int)(idx * (100.0/m_count)), 1.0 / m_count);
                    duplicate(m_sourceItem, m_manager, duplicateProgress);
                }
            }
            catch (Exception err)
            {
                // Any failure stops further copies and is reported, and copies already made stay
                // in m_duplicates.
                m_view.EventHandler.onError("Error duplicating item", err);
            }

            // Reached after success, cancellation or an error.
            progress.end();
        }

        private void afterExecuteSuccess(List<GridSimulation> duplicates)
        {
            // Shows the first entry, which is the first master copy.
            m_view.VisibleSimulation = duplicates.First();
        }

        private void duplicate(GridSimulation sourceItem, GridManager manager, WorkProgress progress)
        {
            // The grids linked to the source master; each one is copied and re-pointed at the new
            // master.
            var linkedGrids = manager.enumerateLinkedGrid(sourceItem);

            int groupIndex;
            // With grouping on, a new group named uniquely after the source is created in the
            // source's own group; the index it used is not needed.
            var group = m_createGroup ? manager.newGroup(findUniqueItemNameInGroup(sourceItem.Name, groupFor(sourceItem), out groupIndex), groupFor(sourceItem)) : null;
            // Added even when null, so the list keeps one entry per copy.
            m_newGroups.Add(group);
            
            int nameIndex = 2;
            // The master copy is named after the new group if there is one, otherwise after the
            // source, and the name is made unique in the group it will live in. nameIndex is the
            // suffix that was used, and it is reused for the ActivableId values.
            var name = findUniqueItemNameInGroup(group?.Name ?? sourceItem.Name, group ?? groupFor(sourceItem), out nameIndex);

            // Duplicate the master            
            double progressScale = 1.0 / linkedGrids.Count;
            // The master copy's progress is not attached to the overall progress.
            WorkProgress masterProgress = new WorkProgress();
            var newMaster = manager.duplicateGrid(sourceItem, name, true, masterProgress);
            if (group != null)
                manager.move(newMaster, group);

            // An empty ActivableId means none is set, so only set ids get a unique copy.
            if (sourceItem.ActivableId != "")
                setUniqueActivableId(newMaster, sourceItem.ActivableId, nameIndex, -1);

            m_duplicates.Add(newMaster);

            // Duplicate the slaves
            foreach (var linkedGrid in linkedGrids.OrderBy(g => g.Name))
            {
                int slaveIndex = 2;
                name = findUniqueItemNameInGroup(linkedGrid.Name, group ?? groupFor(linkedGrid), out slaveIndex);
                WorkProgress slaveProgress = new WorkProgress();
                slaveProgress.Parent = progress;
                slaveProgress.setParentTransform((int)(m_duplicates.Count * progressScale), progressScale);
                
                // The copy is linked to newMaster instead of the source master.
                var newLinked = manager.duplicateGridSetNewMaster(linkedGrid, newMaster, name, slaveProgress);
                if (group != null)
                    manager.move(newLinked, group);

                if (linkedGrid.ActivableId != "")               
                    setUniqueActivableId(newLinked, linkedGrid.ActivableId, nameIndex, slaveIndex);

                m_duplicates.Add(newLinked);
            }
        }

        private GridGroup groupFor(GridSimulation item)
        {
            return item.Group;
        }

        private bool isThereAnItemWithThisName(string name, GridGroup group)
        {
            // A name clashes if either a grid or a sub-group in the same group has it.
            return group.isThereAGridWithThisName(name) || group.isThereAGroupWithThisName(name);
        }

        /// <summary>
        /// Returns a name that is free in the group, and through index the numeric suffix it ended
        /// with.
        /// </summary>
        private string findUniqueItemNameInGroup(string baseName, GridGroup group, out int index)
        {
            int nameIndex = 2;
            // countDigitsAtTheEnd strips the trailing digits from baseName; when it reports some,
            // counting starts one index higher.
            if (LE.View.ViewConstants.countDigitsAtTheEnd(baseName, out baseName, ref nameIndex) > 0)
            {
                nameIndex++;
            }

            string name;           
            // The stripped base name is used unchanged when it is free.
            if (!isThereAnItemWithThisName(baseName, group))
            {
                name = baseName;
            }
            else
            {
                // Try to find one name that is not already taken
                do
                {
                    // The suffix has at least two digits: base Grid with index 2 gives Grid02, and
                    // index 100 gives Grid100.
                    name = string.Format("{0}{1:00}", baseName, nameIndex);
                    nameIndex++;
                }
                while (isThereAnItemWithThisName(name, group));
            }

            // nameIndex was incremented after the last try, so index matches the suffix in the
            // returned name. When the bare base name was free, index is one less than the start
            // value, for example 1.
            index = nameIndex - 1;
            return name;
        }

        /// <summary>
        /// Gives the item a unique ActivableId built from the source id, retrying with a longer id
        /// while the setter throws ValidationException. A nameIndex of -1 marks a master: its
        /// trailing digits are stripped and the two-digit index is appended. Any other value gives
        /// the full id, a hyphen and the index.
        /// </summary>
        private void setUniqueActivableId(ActivableItem item, string activableId, int groupNameIndex, int nameIndex)
        {
            int trailingDigits = 0;
            string activableIdWithoutDigits;
            LE.View.ViewConstants.countDigitsAtTheEnd(activableId, out activableIdWithoutDigits, ref trailingDigits);

            // Loops while the item's id is still empty, that is, until one assignment is accepted.
            while (item.ActivableId == "")
            {                     
                try
                {
                    string id = nameIndex != -1 ? string.Format("{0}-{1:00}", activableId, groupNameIndex) : 
                        string.Format("{0}{1:00}", activableIdWithoutDigits, groupNameIndex);
                    item.ActivableId = id;
                }
                catch (ValidationException)
                {
                    // On a rejected id, a 0 is appended to both forms and the same index is tried
                    // again, so Spot-03 becomes Spot0-03.
                    activableId = activableId + "0";
                    activableIdWithoutDigits = activableIdWithoutDigits + "0";                    
                }              
            }
        }
    }
}
