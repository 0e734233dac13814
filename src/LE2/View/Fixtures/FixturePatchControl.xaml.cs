/*
 * Shows the registrar's fixture view models in a data grid and acts on the grid's selection. Each
 * selection change is copied into the registrar view model. The context menu items and the Delete
 * key turn the selected fixtures into commands run through CommandKeeper. Delete calls
 * CommandKeeper directly, while the universe, mode, re-gap and duplicate actions go through
 * execute, which reports a ValidationException as information and any other exception as an error.
 * The universe submenu and its items are handed in from outside by setUniverseMenu, and each item
 * carries its target in its Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LE.Model;
using LE.Model.Fixtures;
using LE2.Controller.Command;

namespace LE2.View.Fixtures
{
    /// <summary>
    /// The patch grid hosted by FixturePatchOverallControl: the registrar's fixtures in a data grid, selection kept in
    /// the registrar view model's SelectedItems, deletion of the selected fixtures through DeleteFixturesCommand; the context
    /// menu also changes their universe (the universe menu) or mode, re-gaps their addresses and duplicates them.
    /// </summary>
    public partial class FixturePatchControl : UserControl
    {
        /// <summary>
        /// Null until Registrar is set, and the menu actions return early while it is null;
        /// selectFixtures uses it without a check.
        /// </summary>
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
            // Each universe item gets its click handler here, while the menu itself is opened only
            // by universeMenuItem_Click.
            m_universeMenuItems.ForEach(i => i.Click += universeItem_Click);
        }

        public void deselectAll()
        {
            fixtureGrid.UnselectAll();
        }

        public void selectFixtures(IEnumerable<Fixture> fixtures)
        {
            // The selection is replaced, not extended, and fixtures without a view model in the
            // registrar are ignored; the grid scrolls to the first one added, in registrar order.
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
            // A new list is copied on each change, so the registrar never holds the grid's live
            // SelectedItems collection.
            m_registrar.SelectedItems = fixtureGrid.SelectedItems.Cast<FixtureViewModel>().ToList();
        }

        private List<Fixture> selectedFixtures()
        {
            return fixtureGrid.SelectedItems.Cast<FixtureViewModel>().Select(vm => vm.Fixture).ToList();
        }

        /// <summary>Runs a command on the selected fixtures; a refusal (address conflict, full universe) is told to the user.</summary>
        private void execute(Command command, string errorTitle)
        {
            try
            {
                CommandKeeper.execute(command);
            }
            catch (ValidationException ex)
            {
                // A ValidationException is an expected refusal and is shown as information with
                // its message only, without errorTitle.
                m_registrar.Model.Console.EventHandler.onInfo(ex.Message, "");
            }
            catch (Exception ex)
            {
                // Any other failure is reported as an error under errorTitle.
                m_registrar.Model.Console.EventHandler.onError(errorTitle, ex);
            }
        }

        private void deleteSelectedFixtures()
        {
            List<Fixture> fixtures = selectedFixtures();
            if (m_registrar == null || fixtures.Count == 0) return;
            // Deletion does not go through execute, so an exception from this command is not
            // caught here.
            CommandKeeper.execute(new DeleteFixturesCommand(m_registrar.Model, fixtures));
        }

        private void deleteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            deleteSelectedFixtures();
        }

        private void universeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Nothing opens without a selection or before setUniverseMenu has been called.
            if (m_universeMenu == null || fixtureGrid.SelectedItems.Count == 0) return;
            m_universeMenu.IsOpen = true;
        }

        private void universeItem_Click(object sender, RoutedEventArgs e)
        {
            // The Tag supplies both the universe and the part's address offset that are passed to
            // the command.
            FixturePatchOverallControl.DMXUniversePatchInfo patchInfo = (sender as MenuItem).Tag as FixturePatchOverallControl.DMXUniversePatchInfo;
            List<Fixture> fixtures = selectedFixtures();
            if (m_registrar == null || fixtures.Count == 0) return;
            execute(new SetFixtureDMXUniverseCommand(fixtures, patchInfo.universe, patchInfo.part.addressOffset), "Error changing DMX universe");
        }

        /// <summary>The modes of the first selected fixture's template, applied to the selected fixtures of that template.</summary>
        private void changeModeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            List<Fixture> fixtures = selectedFixtures();
            if (m_registrar == null || fixtures.Count == 0) return;
            // Only fixtures sharing the first selected fixture's template Id are kept, because the
            // modes shown come from that fixture: a selection A, A, B changes only the two A
            // fixtures.
            fixtures = fixtures.Where(f => f.FixtureTemplateDescriptor.Id == fixtures[0].FixtureTemplateDescriptor.Id).ToList();
            ChangeModeWindow window = new ChangeModeWindow(fixtures[0].Modes, fixtures[0].Mode);
            // A cancelled dialog or no chosen mode changes nothing.
            if (window.ShowDialog() != true || window.Mode == null) return;
            execute(new ChangeFixturesModeCommand(m_registrar.Model, fixtures, window.Mode.Id), "Error changing fixture mode");
        }

        private void reGapMenuItem_Click(object sender, RoutedEventArgs e)
        {
            List<Fixture> fixtures = selectedFixtures();
            if (m_registrar == null || fixtures.Count == 0) return;
            ReGapWindow window = new ReGapWindow();
            if (window.ShowDialog() != true) return;
            execute(new ReGapDMXAddressCommand(fixtures, window.Gap), "Error re-gapping DMX addresses");
        }

        /// <summary>Proposes the copies right after the selection in its universe, or in the next universe of its group when they don't fit.</summary>
        private void duplicateMenuItem_Click(object sender, RoutedEventArgs e)
        {
            List<Fixture> fixtures = selectedFixtures();
            if (m_registrar == null || fixtures.Count == 0) return;
            List<DMXUniverse> universes = m_registrar.Model.Console.DMXUniverses;
            // The highest-Id universe in the selection decides where copies can spill over.
            DMXUniverse last = fixtures.Select(f => f.DMXUniverse).OrderBy(u => u.Id).Last();
            // Counts the universes after it that are in its group, with Skip taking last.Id as a
            // list index: for universes 0..3 in one group and last Id 1, the count is 2.
            int maxUniverseOffset = universes.Skip(last.Id + 1).TakeWhile(u => u.Group == last.Group).Count();
            // span runs from the lowest start to the highest end: fixtures at 1 with 4 channels
            // and at 20 with 6 give end 26 and span 25. Since 26 + 25 = 51 is within 512, they
            // fit; with no further universe in the group, fits is true regardless.
            int end = fixtures.Max(f => f.DMXAddress + f.NbChannels);
            int span = end - fixtures.Min(f => f.DMXAddress);
            bool fits = end + span <= 512 || maxUniverseOffset == 0;
            DuplicateFixturesWindow window = new DuplicateFixturesWindow();
            window.setUniverseAndAddressOffsets(fits ? 0 : 1, 0, maxUniverseOffset, fits ? span : 0, 511);
            if (window.ShowDialog() != true) return;
            // The offsets come from the window after the user confirms, so they may differ from
            // the proposal.
            execute(new DuplicateFixturesCommand(m_registrar.Model, fixtures, window.UniverseOffset, window.AddressOffset), "Error duplicating fixtures");
        }

        private void fixtureGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            DataGridRow row = e.OriginalSource as DataGridRow;
            // Delete acts only when the key comes from a row or a cell and no cell is being
            // edited, so Delete inside an editing box still deletes text.
            if (e.Key == Key.Delete && (row != null || e.OriginalSource is DataGridCell) && !isEditing())
            {
                deleteSelectedFixtures();
                e.Handled = true;
            }
        }

        private bool isEditing()
        {
            // The grid counts as editing when it has a current cell and keyboard focus is in a
            // TextBox.
            return fixtureGrid.CurrentCell.IsValid && Keyboard.FocusedElement is TextBox;
        }
    }
}
