using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LE.Model.Fixtures;
using LE2.Controller.Command;

namespace LE2.View.Fixtures
{
    /// <summary>
    /// The patch grid hosted by FixturePatchOverallControl: the registrar's fixtures in a data grid, selection kept in
    /// the registrar view model's SelectedItems, deletion of the selected fixtures through DeleteFixturesCommand.
    /// </summary>
    public partial class FixturePatchControl : UserControl
    {
        private FixtureRegistrarViewModel m_registrar;
        private ContextMenu m_universeMenu;
        private List<MenuItem> m_universeMenuItems;

        public FixturePatchControl()
        {
            InitializeComponent();
        }

        public FixtureRegistrarViewModel Registrar
        {
            get { return m_registrar; }
            set
            {
                m_registrar = value;
                fixtureGrid.ItemsSource = value == null ? null : value.Fixtures;
            }
        }

        /// <summary>The menu of the DMX universes (items tagged with FixturePatchOverallControl.DMXUniversePatchInfo).</summary>
        public void setUniverseMenu(ContextMenu menu, List<MenuItem> universeMenuItems)
        {
            m_universeMenu = menu;
            m_universeMenuItems = universeMenuItems;
        }

        public void deselectAll()
        {
            fixtureGrid.UnselectAll();
        }

        public void selectFixtures(IEnumerable<Fixture> fixtures)
        {
            HashSet<Fixture> set = new HashSet<Fixture>(fixtures);
            fixtureGrid.SelectedItems.Clear();
            foreach (FixtureViewModel vm in m_registrar.Fixtures.Where(f => set.Contains(f.Fixture)))
            {
                fixtureGrid.SelectedItems.Add(vm);
            }
            if (fixtureGrid.SelectedItems.Count > 0)
            {
                fixtureGrid.ScrollIntoView(fixtureGrid.SelectedItems[0]);
            }
        }

        public void setFocus()
        {
            fixtureGrid.Focus();
        }

        private void fixtureGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_registrar == null) return;
            m_registrar.SelectedItems = fixtureGrid.SelectedItems.Cast<FixtureViewModel>().ToList();
        }

        private void deleteSelectedFixtures()
        {
            List<Fixture> fixtures = fixtureGrid.SelectedItems.Cast<FixtureViewModel>().Select(vm => vm.Fixture).ToList();
            if (m_registrar == null || fixtures.Count == 0) return;
            CommandKeeper.execute(new DeleteFixturesCommand(m_registrar.Model, fixtures));
        }

        private void deleteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            deleteSelectedFixtures();
        }

        private void fixtureGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            DataGridRow row = e.OriginalSource as DataGridRow;
            if (e.Key == Key.Delete && (row != null || e.OriginalSource is DataGridCell) && !isEditing())
            {
                deleteSelectedFixtures();
                e.Handled = true;
            }
        }

        private bool isEditing()
        {
            return fixtureGrid.CurrentCell.IsValid && Keyboard.FocusedElement is TextBox;
        }
    }
}
