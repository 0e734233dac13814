/*
 * Wraps the import tree view and hands it the import model in init. It exposes the tree and its
 * current selection. When nothing is selected, SelectedItem falls back to an item for the import's
 * root group, so init must run before SelectedItem is read.
 */
using LE2.Model.Grid;
using System.Windows.Controls;

namespace LE2.View.Grid.Import
{
    /// <summary>
    /// Logique d'interaction pour GridTreeImportControl.xaml
    /// </summary>
    public partial class GridTreeImportControl : UserControl
    {
        private GridTreeImport m_import;
        public GridTreeImportControl()
        {
            InitializeComponent();
        }

        public void init(GridTreeImport import)
        {
            m_import = import;
            otherProjectTreeView.setGridTreeImport(import);
        }


        public void setFocus()
        {
            otherProjectTreeView.setFocus();
        }

        public GridTreeImportTreeView TreeView 
        {
            get
            {
                return otherProjectTreeView;
            }
        }

        public GridTreeImportItemData SelectedItem
        {
            get
            {
                if (otherProjectTreeView.SelectedItem != null)
                {
                    return otherProjectTreeView.SelectedItem;
                }
                // With no tree selection, a new item is returned for the root group with no grid
                // set, so callers always get a non-null item.
                return new GridTreeImportItemData() { group = m_import.root};
            }
        }
    }
}
