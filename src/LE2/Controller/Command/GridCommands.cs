using System;
using System.Collections.Generic;
using System.Linq;
using LE.View;
using LE2.Model.Grid;
using Attribute = LE.Model.Fixtures.Attribute;

namespace LE2.Controller.Command
{
    /// <summary>
    /// Sets one property on one or several objects. The old values are read at execute; the new ones are read back
    /// from the objects after setting them (the model may restrain or normalise them). If a setter throws, the objects
    /// already changed are put back and the exception goes to the caller.
    /// </summary>
    public class SetPropertyCommand<TItem, TValue> : Command
    {
        private readonly string m_name;
        private readonly List<TItem> m_items;
        private readonly Func<TItem, TValue> m_get;
        private readonly Action<TItem, TValue> m_set;
        private readonly Func<TItem, TValue> m_newValue;
        private List<TValue> m_oldValues, m_newValues;

        public SetPropertyCommand(string name, IEnumerable<TItem> items, Func<TItem, TValue> get, Action<TItem, TValue> set, Func<TItem, TValue> newValue)
        {
            m_name = name;
            m_items = items.ToList();
            m_get = get;
            m_set = set;
            m_newValue = newValue;
        }

        /// <summary>
        /// The same value for every item.
        /// </summary>
        public SetPropertyCommand(string name, IEnumerable<TItem> items, Func<TItem, TValue> get, Action<TItem, TValue> set, TValue value)
            : this(name, items, get, set, item => value)
        {
        }

        public bool execute()
        {
            m_oldValues = m_items.Select(m_get).ToList();
            // The new values are read back after setting, so undo and redo replay what the model
            // kept. A setter failure inside apply restores the old values.
            apply(m_items.Select(m_newValue).ToList(), m_oldValues);
            m_newValues = m_items.Select(m_get).ToList();
            // False when the model kept every old value, for example when it refused or normalised
            // the change back.
            return !m_oldValues.SequenceEqual(m_newValues);
        }

        public void undo()
        {
            // On failure, undo puts back the new values on the items it already changed, and redo
            // puts back the old values.
            apply(m_oldValues, m_newValues);
        }

        public void redo()
        {
            apply(m_newValues, m_oldValues);
        }

        public string Name
        {
            get { return m_name; }
        }

        private void apply(List<TValue> values, List<TValue> previousValues)
        {
            int i = 0;
            try
            {
                // i lives outside the loop so the catch knows how many items were set. The item
                // whose setter threw is not set back.
                for (; i < m_items.Count; i++) m_set(m_items[i], values[i]);
            }
            catch (Exception)
            {
                for (int k = i - 1; k >= 0; k--) m_set(m_items[k], previousValues[k]);
                throw;
            }
        }
    }

    public class SetGridBackgroundCommand : SetPropertyCommand<GridSimulation, GridBackground>
    {
        public SetGridBackgroundCommand(GridSimulation grid, GridBackground background)
            : base("Change grid background", new[] { grid }, g => g.Background, (g, v) => g.Background = v, background) { }
    }

    public class SetGridPriorityCommand : SetPropertyCommand<GridSimulation, byte>
    {
        public SetGridPriorityCommand(GridSimulation grid, byte priority)
            : base("Change grid precedence", new[] { grid }, g => g.Priority, (g, v) => g.Priority = v, priority) { }
    }

    public class SetGridNameCommand : SetPropertyCommand<GridSimulation, string>
    {
        public SetGridNameCommand(GridSimulation grid, string name)
            : base("Rename grid", new[] { grid }, g => g.Name, (g, v) => g.Name = v, name) { }
    }

    public class SetGroupNameCommand : SetPropertyCommand<GridGroup, string>
    {
        public SetGroupNameCommand(GridGroup group, string name)
            : base("Rename group", new[] { group }, g => g.Name, (g, v) => g.Name = v, name) { }
    }

    public class SetGridFadeinDelayCommand : SetPropertyCommand<GridSimulation, double>
    {
        public SetGridFadeinDelayCommand(GridSimulation grid, double delay)
            : base("Change grid fade in", new[] { grid }, g => g.FadeInDelay, (g, v) => g.FadeInDelay = v, delay) { }
    }

    public class SetGridFadeoutDelayCommand : SetPropertyCommand<GridSimulation, double>
    {
        public SetGridFadeoutDelayCommand(GridSimulation grid, double delay)
            : base("Change grid fade out", new[] { grid }, g => g.FadeOutDelay, (g, v) => g.FadeOutDelay = v, delay) { }
    }

    public class SetGridFadeinModeCommand : SetPropertyCommand<GridSimulation, GridSimulation.EFadeMode>
    {
        public SetGridFadeinModeCommand(GridSimulation grid, GridSimulation.EFadeMode mode)
            : base("Change grid fade in", new[] { grid }, g => g.FadeInMode, (g, v) => g.FadeInMode = v, mode) { }
    }

    public class SetGridFadeoutModeCommand : SetPropertyCommand<GridSimulation, GridSimulation.EFadeMode>
    {
        public SetGridFadeoutModeCommand(GridSimulation grid, GridSimulation.EFadeMode mode)
            : base("Change grid fade out", new[] { grid }, g => g.FadeOutMode, (g, v) => g.FadeOutMode = v, mode) { }
    }

    /// <summary>Changes the id of a grid or group (the model may refuse it with a ValidationException, or normalise it).</summary>
    public class SetActivableItemIdCommand : SetPropertyCommand<ActivableItem, string>
    {
        public SetActivableItemIdCommand(ActivableItem item, string id)
            : base("Change id", new[] { item }, i => i.ActivableId, (i, v) => i.ActivableId = v, id) { }
    }

    /// <summary>Gives an id to a grid or group that had none, which gives it its attributes.</summary>
    public class EnableActivableItemCommand : SetPropertyCommand<ActivableItem, string>
    {
        public EnableActivableItemCommand(ActivableItem item, string id)
            : base("Assign id", new[] { item }, i => i.ActivableId, (i, v) => i.ActivableId = v, id) { }
    }

    public class MoveGridCommand : SetPropertyCommand<GridSimulation, GridGroup>
    {
        public MoveGridCommand(GridSimulation grid, GridGroup group)
            : base("Move grid", new[] { grid }, g => g.Group, (g, v) => g.Console.GridManager.move(g, v), group) { }
    }

    public class MoveGroupCommand : SetPropertyCommand<GridGroup, GridGroup>
    {
        public MoveGroupCommand(GridGroup group, GridGroup parent)
            : base("Move group", new[] { group }, g => g.Parent, (g, v) => g.Console.GridManager.move(g, v), parent) { }
    }

    /// <summary>
    /// Removes the id of a grid or group, which deletes its attributes. Undo gives the id back, which makes new
    /// attributes, and relinks the receptors that used the old ones.
    /// </summary>
    public class DisableActivableItemCommand : Command
    {
        private readonly ActivableItem m_item;
        private readonly GridManager m_manager;
        private string m_oldId;
        private List<Receptor> m_receptors;

        public DisableActivableItemCommand(ActivableItem item, GridManager manager)
        {
            m_item = item;
            m_manager = manager;
        }

        public bool execute()
        {
            // Already without an id: nothing is done and nothing enters the history.
            if (m_item.ActivableId == ActivableItemDef.DISABLED_ID) return false;
            m_oldId = m_item.ActivableId;
            // The receptors are found while the attributes still exist, before the id is removed.
            m_receptors = ActivableItemReceptors.find(m_manager, new[] { m_item });
            redo();
            return true;
        }

        public void undo()
        {
            m_item.ActivableId = m_oldId;
            // The id must be back first, since that remakes the attributes the receptors relink
            // to.
            ActivableItemReceptors.relink(m_receptors, m_manager);
        }

        public void redo()
        {
            m_item.ActivableId = ActivableItemDef.DISABLED_ID;
        }

        public string Name
        {
            get { return "Remove id"; }
        }
    }

    /// <summary>
    /// Deletes a grid and the grids linked to it. Undo puts them back and relinks the receptors that used their attributes;
    /// it also deletes the empty grid the manager adds when the last grid is deleted.
    /// </summary>
    public class DeleteGridCommand : Command
    {
        private readonly GridSimulation m_grid;
        private readonly GridManager m_manager;
        private List<GridSimulation> m_grids;
        private List<GridSimulation> m_addedGrids;
        private List<Receptor> m_receptors;

        public DeleteGridCommand(GridSimulation grid, GridManager manager)
        {
            m_grid = grid;
            m_manager = manager;
        }

        public bool execute()
        {
            m_grids = m_manager.enumerateLinkedGrid(m_grid);
            // m_grid comes first. Redo deletes in reverse, so m_grid goes last; undo adds back in
            // list order, m_grid first.
            m_grids.Insert(0, m_grid);
            // Found before deletion, while the grids still have their attributes.
            m_receptors = ActivableItemReceptors.find(m_manager, m_grids);
            redo();
            return true;
        }

        public void undo()
        {
            foreach (GridSimulation grid in m_grids) m_manager.newGrid(grid);
            // The grids the manager added are removed only after the deleted ones are back.
            foreach (GridSimulation grid in m_addedGrids) m_manager.deleteGrid(grid);
            ActivableItemReceptors.relink(m_receptors, m_manager);
        }

        public void redo()
        {
            List<GridSimulation> before = m_manager.Grids;
            for (int i = m_grids.Count - 1; i >= 0; i--) m_manager.deleteGrid(m_grids[i]);
            // The grids present now but not before are those the manager added while deleting.
            m_addedGrids = m_manager.Grids.Except(before).ToList();
        }

        public string Name
        {
            get { return "Delete grid"; }
        }
    }

    /// <summary>Deletes a group with its grids and sub-groups; undo puts the whole tree back (see DeleteGridCommand).</summary>
    public class DeleteGroupCommand : Command
    {
        private readonly GridGroup m_group;
        private readonly GridManager m_manager;
        private GroupTree m_tree;
        private List<GridSimulation> m_addedGrids;
        private List<Receptor> m_receptors;

        public DeleteGroupCommand(GridGroup group, GridManager manager)
        {
            m_group = group;
            m_manager = manager;
        }

        public bool execute()
        {
            // The tree is taken before deleteGroup empties the group.
            m_tree = new GroupTree(m_group);
            m_receptors = ActivableItemReceptors.find(m_manager, m_tree.Items);
            redo();
            return true;
        }

        public void undo()
        {
            // Each group is added before its grids and before its sub-groups.
            m_tree.restore(m_manager);
            foreach (GridSimulation grid in m_addedGrids) m_manager.deleteGrid(grid);
            ActivableItemReceptors.relink(m_receptors, m_manager);
        }

        public void redo()
        {
            List<GridSimulation> before = m_manager.Grids;
            m_manager.deleteGroup(m_group);
            m_addedGrids = m_manager.Grids.Except(before).ToList();
        }

        public string Name
        {
            get { return "Delete group"; }
        }
    }

    /// <summary>A group with its grids and sub-groups, kept to put them back after GridManager.deleteGroup emptied it.</summary>
    internal class GroupTree
    {
        private readonly GridGroup m_group;
        private readonly List<GridSimulation> m_grids;
        private readonly List<GroupTree> m_children;

        public GroupTree(GridGroup group)
        {
            m_group = group;
            m_grids = group.Grids.ToList();
            m_children = group.Groups.Select(g => new GroupTree(g)).ToList();
        }

        /// <summary>The group, its grids and those of its sub-groups.</summary>
        public IEnumerable<ActivableItem> Items
        {
            // The group comes first, then its own grids, then each sub-tree depth first.
            get { return new ActivableItem[] { m_group }.Concat(m_grids).Concat(m_children.SelectMany(c => c.Items)); }
        }

        public void restore(GridManager manager)
        {
            manager.newGroup(m_group);
            foreach (GridSimulation grid in m_grids) manager.newGrid(grid);
            foreach (GroupTree child in m_children) child.restore(manager);
        }
    }

    /// <summary>The receptors that use the attributes of grids or groups (those attributes are remade when an item comes back).</summary>
    internal static class ActivableItemReceptors
    {
        public static List<Receptor> find(GridManager manager, IEnumerable<ActivableItem> items)
        {
            // Called before the items are deleted or disabled, while the manager can still give
            // their attributes.
            HashSet<Attribute> attributes = new HashSet<Attribute>(items.SelectMany(i => manager.getAttributesForActivableItem(i)));
            // Only receptors of master grids are searched.
            return manager.MasterGrids.SelectMany(g => g.Receptors).Where(r => attributes.Contains(r.Attribute)).ToList();
        }

        public static void relink(IEnumerable<Receptor> receptors, GridManager manager)
        {
            foreach (Receptor receptor in receptors) receptor.relinkToAttribute(manager.Console.Registrar);
        }
    }

    /// <summary>Names and ids for duplicated grids and groups.</summary>
    internal static class DuplicateNames
    {
        /// <summary>name with the next free two-digit number among the grids and groups of group; index is that number.</summary>
        public static string findUniqueName(string name, GridGroup group, out int index)
        {
            // Grid and group names are both checked, so the new name matches neither.
            IEnumerable<string> names = group.Grids.Select(g => g.Name).Concat(group.Groups.Select(g => g.Name)).ToList();
            return ViewConstants.findUniqueItemName(name, names, out index);
        }

        /// <summary>Gives item the id sourceId with index as trailing number; a "0" is added while the id is taken.</summary>
        public static void setUniqueActivableId(ActivableItem item, string sourceId, int index)
        {
            string baseId;
            int number = 0;
            // baseId is sourceId without its trailing number; that number is replaced by index.
            ViewConstants.countDigitsAtTheEnd(sourceId, out baseId, ref number);
            while (true)
            {
                try
                {
                    // "00" gives at least two digits. Base "PAR" with index 3 gives "PAR03"; if
                    // that id is refused, "PAR003", then "PAR0003". Only a ValidationException
                    // retries; any other exception goes to the caller.
                    item.ActivableId = string.Format("{0}{1:00}", baseId, index);
                    return;
                }
                catch (LE.Model.ValidationException)
                {
                    baseId += "0";
                }
            }
        }
    }
}
