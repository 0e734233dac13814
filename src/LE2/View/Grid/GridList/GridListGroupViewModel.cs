/*
 * Tree node for a grid group in the grid list, which builds child nodes for its subgroups and
 * grids and recurses through the whole subtree. It mirrors model events into the tree: grids or
 * groups added or removed, renames, activation and activable id changes. Events raised off the UI
 * thread are re-posted to the Dispatcher before any node is touched. updateStatus recomputes the
 * color and label; when the grid count may have changed, it recounts the subtree and tells the
 * parent group, so counts refresh up to the root. delete removes every handler the constructor
 * adds.
 */
using LE2.Model.Grid;
using LE2.View.TreeViewHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;

namespace LE2.View.Grid.GridList
{
    public class GridListGroupViewModel : TreeNodeViewModel<GridListItemData>
    {
        /// <summary>
        /// Total grids in this group and all nested groups, shown in the label only while collapsed
        /// and above zero.
        /// </summary>
        private int m_nbGrids;

        /// <summary>
        /// Shared by all group nodes and looked up once from application resources; the as-cast
        /// leaves a brush null if the resource is not a Brush.
        /// </summary>
        private static System.Windows.Media.Brush m_activeBrush;
        private static System.Windows.Media.Brush m_unactiveBrush;

        static GridListGroupViewModel()
        {
            m_activeBrush = System.Windows.Application.Current.FindResource("ActivatedGridBrush") as System.Windows.Media.Brush;
            m_unactiveBrush = System.Windows.Application.Current.FindResource("DeactivatedGridBrush") as System.Windows.Media.Brush;
        }


        public GridListGroupViewModel(GridGroup group, GridListGroupViewModel parent)
            : base(group.Name, parent)
        {
            // Data.group must be set first because populate and updateStatus both read it.
            Data.group = group;
            populate();
            group.NameChanged += group_NameChanged;
            group.ParentChange += group_ParentChange;
            group.GridAdded += group_GridAdded;
            group.GridRemoved += group_GridRemoved;
            group.GroupAdded += group_GroupAdded;
            group.GroupRemoved += group_GroupRemoved;
            group.ActivationChange += group_ActivationChange;
            group.ActivableIdChanged += group_ActivableIdChanged;

            // Passing true counts the grids and notifies the parent, so ancestors include this
            // subtree in their counts.
            updateStatus(true);
        }

        protected override void delete()
        {
            GridGroup group = Data.group;
            group.NameChanged -= group_NameChanged;
            group.ParentChange -= group_ParentChange;
            group.GridAdded -= group_GridAdded;
            group.GridRemoved -= group_GridRemoved;
            group.GroupAdded -= group_GroupAdded;
            group.GroupRemoved -= group_GroupRemoved;
            group.ActivationChange -= group_ActivationChange;
            group.ActivableIdChanged -= group_ActivableIdChanged;
            base.delete();
        }

        /// <summary>
        /// Called by a child group after its count changes; this group recounts its whole subtree
        /// and passes the notice on to its own parent.
        /// </summary>
        public void onChildNbGridsChange(GridListGroupViewModel viewModel)
        {
            updateStatus(true);
        }

        private void group_ActivationChange(bool activated)
        {
            // Model events may come from other threads; the call is re-posted asynchronously to
            // the UI thread and this invocation returns.
            if(!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((MethodInvoker) delegate { group_ActivationChange(activated); });
                return;
            }

            updateStatus(false);
        }

        private void updateStatus(bool nbGridsChanged)
        {
            if(nbGridsChanged)
            {
                try
                {
                    // If counting throws InvalidOperationException, the whole update is abandoned,
                    // leaving color, label and parent untouched.
                    m_nbGrids = countNbGrids(Data.group);
                }
                catch (InvalidOperationException)
                {
                    return;
                }
            }
            ColorBrush = Data.group.IsActivated ? m_activeBrush : m_unactiveBrush;
            string nbGridsString = "";
            // Example: group "Main" with activable id "X", 3 grids and a subgroup holding 2 gives
            // "Main @X (5)" when collapsed and "Main @X" when expanded.
            if (m_nbGrids > 0)
            {
                nbGridsString = " (" +  m_nbGrids.ToString() + ")";
            }
            string activableIdStr = Data.group.Name;
            if (Data.group.ActivableId != "")
            {
                activableIdStr += " @" + Data.group.ActivableId;
            }
            setNameWithoutFilter(IsExpanded ? activableIdStr : activableIdStr + nbGridsString);
            // Only count changes travel upward; color or name refreshes stay local.
            if (Parent != null && nbGridsChanged)
            {
                (Parent as GridListGroupViewModel).onChildNbGridsChange(this);
            }
        }

        /// <summary>
        /// Recursive sum, e.g. 2 direct grids plus a subgroup with 3 grids and no further groups
        /// gives 5.
        /// </summary>
        private int countNbGrids(GridGroup group)
        {
            int nbGrids = group.Grids.Count;
            foreach (var child in group.Groups)
            {
                nbGrids += countNbGrids(child);
            }
            return nbGrids;
        }

        /// <summary>
        /// The count suffix depends on IsExpanded, so the label must be rebuilt on every expand or
        /// collapse.
        /// </summary>
        protected override void onExpandedChanged()
        {
            base.onExpandedChanged();
            updateStatus(false);
        }

        private void populate()
        {
            // Subgroups are listed before grids and added in one batch; each child group
            // constructor populates its own subtree.
            List<TreeNodeViewModel<GridListItemData>> children = new List<TreeNodeViewModel<GridListItemData>>();
            foreach (var item in Data.group.Groups)
            {
                children.Add(new GridListGroupViewModel(item, this));
            }
            foreach (var item in Data.group.Grids)
            {
                children.Add(new GridListSimulationViewModel(item, this));
            }
            addChildren(children, true);
        }

        private void group_ParentChange(GridGroup group, GridGroup newParent)
        {
        }

        private void group_GroupRemoved(GridGroup parentGroup, GridGroup group)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((MethodInvoker) delegate { group_GroupRemoved(parentGroup, group); });
                return;
            }
            // First throws InvalidOperationException if no child node holds the removed group.
            removeChild(AllChildren.First(x => x.Data.group == group));
            updateStatus(true);
        }

        private void group_GroupAdded(GridGroup parentGroup, GridGroup group)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((MethodInvoker)delegate { group_GroupAdded(parentGroup, group); });
                return;
            }
            addChild(new GridListGroupViewModel(group, this), false);
            updateStatus(true);
        }

        private void group_GridRemoved(GridGroup group, GridSimulation grid)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((MethodInvoker) delegate { group_GridRemoved(group, grid); });
                return;
            }
            // Matches on the simulation field, which only grid nodes set.
            removeChild(AllChildren.First(x => x.Data.simulation == grid));
            updateStatus(true);
        }

        private void group_GridAdded(GridGroup group, GridSimulation grid)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((MethodInvoker) delegate { group_GridAdded(group, grid); });
                return;
            }
            addChild(new GridListSimulationViewModel(grid, this), false);
            updateStatus(true);
        }

        private void group_NameChanged(ActivableItem group, string name)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((MethodInvoker) delegate { group_NameChanged(group, name); });
                return;
            }
            // updateStatus is queued rather than called, so it runs on a later dispatcher pass and
            // rewrites the label with its id and count suffix.
            Name = name;
            Dispatcher.BeginInvoke((MethodInvoker)(() => { updateStatus(false); }));
        }

        private void group_ActivableIdChanged(ActivableItem item)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((MethodInvoker) delegate { group_ActivableIdChanged(item); });
                return;
            }
            updateStatus(false);
        }

        /// <summary>
        /// Group keys start with "___" and grid keys with "a", so groups and grids form separate
        /// runs when nodes are ordered by this key.
        /// </summary>
        protected override string computeSortingName()
        {
            return "___" + Data.group.Name;
        }
    }
}
