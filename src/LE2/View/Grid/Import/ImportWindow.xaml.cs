/*
 * Dialog for choosing what to import from another project's grid tree: one grid, one group, or the
 * whole tree. Small node classes mirror the imported groups and grids, and a group node builds its
 * subtree recursively when constructed. The window wires its three buttons and hands the import
 * tree to importControl. Callers read SelectedGrid and SelectedGroup after the dialog closes;
 * "import all" yields the root group and a null grid.
 */
using LE2.Model.Grid;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace LE2.View.Grid.Import
{
    /// <summary>
    /// Grid nodes set only grid and group nodes set only group.
    /// </summary>
    public class GridTreeImportItemData
    {
        public LE2.Model.Grid.GridTreeImport.Grid grid;
        public LE2.Model.Grid.GridTreeImport.Group group;
    }

    class GridViewModel : LE2.View.TreeViewHelper.TreeNodeViewModel<GridTreeImportItemData>
    {
        public GridViewModel(LE2.Model.Grid.GridTreeImport.Grid grid, GroupViewModel group)
            : base(grid.name, group)
        {
            Data.grid = grid;
        }

        protected override string computeSortingName()
        {
            return "a" + Data.grid.name;
        }
    }

    class GroupViewModel : LE2.View.TreeViewHelper.TreeNodeViewModel<GridTreeImportItemData>
    {
        public GroupViewModel(LE2.Model.Grid.GridTreeImport.Group group, GroupViewModel parent)
            : base(group.name, parent)
        {
            Data.group = group;
            // Builds the entire subtree eagerly, since each child GroupViewModel populates itself
            // in turn.
            populate();
        }

        private void populate()
        {
            // Subgroups come before grids and are added in one batch.
            List<LE2.View.TreeViewHelper.TreeNodeViewModel<GridTreeImportItemData>> children = new List<LE2.View.TreeViewHelper.TreeNodeViewModel<GridTreeImportItemData>>();
            foreach (var item in Data.group.groups)
            {
                children.Add(new GroupViewModel(item, this));
            }
            foreach (var item in Data.group.grids)
            {
                children.Add(new GridViewModel(item, this));
            }
            addChildren(children, true);
        }

        protected override string computeSortingName()
        {
            return "___" + Data.group.name;
        }
    }

    /// <summary>
    /// Logique d'interaction pour ImportWindow.xaml
    /// </summary>
    public partial class ImportWindow : Window
    {
        private LE2.Model.Grid.GridTreeImport m_otherProjectImport;
        /// <summary>
        /// Set only by the import-all button, and it overrides any selection in the tree.
        /// </summary>
        private bool m_importAll;

        public ImportWindow(LE2.Model.Grid.GridTreeImport otherProjectImport)
        {
            InitializeComponent();
            okBtn.Click += okBtn_Click;
            cancelBtn.Click += cancelBtn_Click;
            importAllBtn.Click += importAllBtn_Click;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            m_otherProjectImport = otherProjectImport;

            importControl.init(otherProjectImport);
        }

        public LE2.Model.Grid.GridTreeImport.Grid SelectedGrid
        {
            get {
                // With import-all no single grid is returned, so the caller only sees the root
                // group.
                if(m_importAll)
                {
                    return null;
                }
                if(importControl.SelectedItem == null)
                {
                    return null;
                }
                return importControl.SelectedItem.grid; 
            }
        }

        public LE2.Model.Grid.GridTreeImport.Group SelectedGroup
        {
            get
            {
                if(m_importAll)
                {
                    // Import-all always yields the root of the other project's tree.
                    return m_otherProjectImport.root;
                }
                if(importControl.SelectedItem == null)
                {
                    return null;
                }
                return importControl.SelectedItem.group;
            }
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            // OK reports success only if a grid or a group is selected; otherwise the dialog
            // closes with false.
            DialogResult = (SelectedGrid != null) || (SelectedGroup != null);
            Close();
        }

        private void importAllBtn_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before closing so SelectedGrid and SelectedGroup return the
            // import-all answers when read afterward.
            m_importAll = true;
            DialogResult = true;
            Close();
        }
    }
}
