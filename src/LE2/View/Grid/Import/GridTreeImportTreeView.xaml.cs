/*
 * Shows an import's group hierarchy in a TreeView through a GroupViewModel tree built in
 * setGridTreeImport, whose root's children become the top-level items. Filtering, selecting by
 * grid id and expand-all all act on that view-model rather than on the control. Each selection
 * change is reported through SelectedGridChanged as the selected node's grid. setGridTreeImport
 * must run first, because RootViewModel stays null until then.
 */
using LE2.Model.Grid;
using LE2.View.TreeViewHelper;
using System;
using System.Windows;
using System.Windows.Controls;

namespace LE2.View.Grid.Import
{
    /// <summary>
    /// Logique d'interaction pour GridTreeImportTreeView.xaml
    /// </summary>
    public partial class GridTreeImportTreeView : UserControl
    {
        public event EventHandler<GridTreeImport.Grid> SelectedGridChanged;

        private GroupViewModel RootViewModel { get; set; }

        public GridTreeImportTreeView()
        {
            InitializeComponent();
        }


        public void setGridTreeImport(GridTreeImport import)
        {
            // The root view-model is kept for later filtering and searching, but only its children
            // are shown, so the root group itself never appears as a node.
            var root = new GroupViewModel(import.root, null);

            tree.ItemsSource = root.Children;

            // The handler is attached on every call, not once in the constructor.
            tree.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(Tree_SelectedItemChanged);
            RootViewModel = root;
        }

        public void setFocus()
        {
            tree.Focus();
        }

        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The value is null when nothing is selected or the selected node carries no grid, so
            // subscribers can receive null.
            var selectedGrid = this.SelectedItem?.grid;
            SelectedGridChanged?.Invoke(this, selectedGrid);
        }

        public void setFilters(String[] filters)
        {
            RootViewModel.filter(filters);
        }
        
        public void selectGrid(Guid id)
        {
            // Nodes without a grid are skipped, so only grid nodes can match the id. If no node
            // matches, nothing changes.
            var node = RootViewModel.firstOrDefault((n) => 
            { 
                if (n.Data.grid == null)
                {
                    return false;
                }
                return n.Data.grid.id == id;
            });
            
            if (node != null)
            {
                node.IsSelected = true;
                // The tree's own generator only returns containers for top-level items, so a
                // deeper match gets null here and is selected but not scrolled into view.
                var container = tree.ItemContainerGenerator.ContainerFromItem(node) as TreeViewItem;
                if (container != null)
                {
                    container.BringIntoView();
                }
            }
        }

        public void expandAll()
        {
            RootViewModel.setIsExpandedRecursive(true);
        }

        public GridTreeImportItemData SelectedItem 
        {
            get
            {
                if (tree.SelectedItem == null)
                {
                    return null;
                }

                // The cast relies on every item being a TreeNodeViewModel<GridTreeImportItemData>.
                // Any other item type makes the as-cast null and the .Data access throw.
                return (tree.SelectedItem as TreeViewHelper.TreeNodeViewModel<GridTreeImportItemData>).Data;
            }
        }
    }
}
