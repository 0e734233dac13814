/*
 * A WPF form for adding fixtures. It collects the count, letter id, group, mode, DMX universe and
 * address, position and address step. The host passes in a universe context menu through
 * setUniverseMenu, which hooks each item and selects a universe. Choosing a universe narrows the
 * address range to that part's size. The Registrar setter fills the group list and keeps it
 * current. The public properties turn the box values into the numbers the caller reads, including
 * an absolute DMX address.
 */
using LE.Model;
using LE.Model.EventHandling;
using LE.Model.Fixtures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LE2.View.Fixtures
{
    /// <summary>
    /// Logique d'interaction pour AddFixturesControl.xaml
    /// </summary>
    public partial class AddFixturesControl : UserControl
    {
        /// <summary>
        /// Universe menu items whose Click this control has hooked, kept so they can be unhooked
        /// when a new menu replaces them.
        /// </summary>
        List<MenuItem> m_universeMenuItems = null;
        /// <summary>
        /// Null until setUniverseMenu receives at least one item. It supplies the address offset
        /// used by UserDmxAddress and the id read by Universe.
        /// </summary>
        FixturePatchOverallControl.DMXUniversePatchInfo m_selectedUniverse = null;
        /// <summary>
        /// Set when the registrar's group list changes while the group box is not focused; the list
        /// is then reloaded on its next GotFocus.
        /// </summary>
        bool m_needToUpdateGroups = false;
        FixtureRegistrarViewModel m_registrar = null;
        ApplicationEventHandler m_eventHandler = null;

        public AddFixturesControl()
        {
            InitializeComponent();

            // The address box starts at 1..512 and is narrowed later to the selected part's size.
            // The count allows 1..99999 and the step 1..512, all whole numbers.
            howMuchBox.MinValue = 1;
            howMuchBox.MaxValue = 99999;
            howMuchBox.DecimalPlaces = 0;
            idBox.CharacterCasing = CharacterCasing.Upper;
            idBox.AcceptsReturn = false;
            idBox.AcceptsTab = false;
            idBox.Text = "A";
            positionBox.MinValue = 0;
            positionBox.MaxValue = decimal.MaxValue;
            positionBox.DecimalPlaces = 0;
            addressBox.MinValue = 1;
            addressBox.MaxValue = 512;
            addressBox.DecimalPlaces = 0;
            stepBox.MinValue = 1;
            stepBox.MaxValue = 512;
            stepBox.DecimalPlaces = 0;


            // With no universe selected yet, UserDmxAddress = 0 puts 1 in the address box.
            // AutoDmxAddress is set last and forces the step to 1.
            UserDmxAddress = 0;
            NbFixtures = 1;
            Position = 0;
            Alignment = 1;
            AutoDmxAddress = true;

            autoDmxBox.Click += autoDmxBox_Click;
            idBox.PreviewTextInput += idBox_PreviewTextInput;
            idBox.PreviewKeyDown += idBox_PreviewKeyDown;
            howMuchBox.ValueChanged += howMuchBox_ValueChanged;
            groupBox.StaysOpenOnEdit = true;
            groupBox.IsEditable = true;
            groupBox.GotFocus += groupBox_GotFocus;
            universeBox.PreviewMouseDown += universeBox_PreviewMouseDown;
            universePanel.PreviewMouseDown += universeBox_PreviewMouseDown;
            
        }

        public void setFocus()
        {
            howMuchBox.setFocus();
        }

        /// <summary>
        /// Shared by the universe box and its panel: pressing either opens the panel's context
        /// menu. Handled keeps the box from processing the press itself. It relies on
        /// setUniverseMenu having given the panel a menu.
        /// </summary>
        private void universeBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            universePanel.ContextMenu.IsOpen = true;
            e.Handled = true;
        }

        private void selectUniverseBtn_Click(object sender, RoutedEventArgs e)
        {
            universePanel.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Old items are unhooked before the new ones are hooked, so no item calls
        /// universeItem_Click twice. With an empty list the current selection is left as it is.
        /// </summary>
        public void setUniverseMenu(ContextMenu menu, List<MenuItem> universeMenuItems)
        {
            if(m_universeMenuItems != null)
                m_universeMenuItems.ForEach(i => i.Click -= universeItem_Click);
            universePanel.ContextMenu = menu;
            m_universeMenuItems = universeMenuItems;
            m_universeMenuItems.ForEach(i => i.Click += universeItem_Click);
            if (universeMenuItems.Count > 0)
            {
                FixturePatchOverallControl.DMXUniversePatchInfo universe = null;
                // Keeps the earlier choice when the same universe id and part name appear in the
                // new menu; otherwise the first item is selected.
                if (m_selectedUniverse != null)
                    universe = universeMenuItems.Select(item => item.Tag as FixturePatchOverallControl.DMXUniversePatchInfo)
                                                .FirstOrDefault(info => info.universe.Id == m_selectedUniverse.universe.Id
                                                    && info.part.name == m_selectedUniverse.part.name);
                if (universe == null)
                    universe = universeMenuItems[0].Tag as FixturePatchOverallControl.DMXUniversePatchInfo;
                setSelectedUniverse(universe);

            }
        }

        private void universeItem_Click(object sender, RoutedEventArgs e)
        {
            FixturePatchOverallControl.DMXUniversePatchInfo patchInfo = (sender as MenuItem).Tag as FixturePatchOverallControl.DMXUniversePatchInfo;
            setSelectedUniverse(patchInfo);
        }

        /// <summary>
        /// A too-large address is pulled down to the part size before the maximum shrinks. For
        /// example, with the box at 300 and a 256-address part, the box becomes 256 and the maximum
        /// becomes 256.
        /// </summary>
        private void setSelectedUniverse(FixturePatchOverallControl.DMXUniversePatchInfo patchInfo)
        {
            m_selectedUniverse = patchInfo;
            universeBox.Text = patchInfo.ToString();
            if (addressBox.Value > patchInfo.part.nbAddresses)
                addressBox.Value = (decimal)patchInfo.part.nbAddresses;
            addressBox.MaxValue = (decimal)patchInfo.part.nbAddresses;
            updateUniverseFields();
        }

        /// <summary>
        /// The setter loads the groups at once and subscribes to later changes, so the value must
        /// not be null.
        /// </summary>
        public FixtureRegistrarViewModel Registrar
        {
            get { return m_registrar; }
            set
            {
                m_registrar = value;
                setGroups(m_registrar.FixtureGroups);
                m_registrar.OnFixtureGroupsChange += m_registrar_OnFixtureGroupsChange;
            }
        }

        public ApplicationEventHandler EventHandler
        {
            get { return m_eventHandler; }
            set
            {
                m_eventHandler = value;
            }
        }

        public string Id
        {
            get { return idBox.Text; }
            set { idBox.Text = value; }
        }
        public string Group
        {
            get { return groupBox.Text; }
            set { groupBox.Text = value; }
        }

        /// <summary>
        /// Applies a group-list change that was deferred while the box was unfocused (see
        /// m_registrar_OnFixtureGroupsChange).
        /// </summary>
        private void groupBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (m_needToUpdateGroups)
                setGroups(Registrar.FixtureGroups);
        }

        private void setGroups(List<string> groups)
        {
            groupBox.Items.Clear();
            foreach (string group in groups)
                groupBox.Items.Add(group);
            m_needToUpdateGroups = false;
        }

        public List<Mode> Modes
        {
            set
            {
                modeBox.Items.Clear();
                foreach (Mode mode in value)
                    modeBox.Items.Add(mode);
            }
        }
        public Mode Mode
        {
            get
            {
                return modeBox.SelectedItem as Mode;
            }
            set { modeBox.SelectedItem = value; }
        }
        /// <summary>
        /// The setter calls the change handler directly so the step box's enabled state follows the
        /// new count at once.
        /// </summary>
        public int NbFixtures
        {
            get { return (int)howMuchBox.Value; }
            set {
                howMuchBox.Value = value; 
                howMuchBox_ValueChanged(howMuchBox);
            }
        }
        /// <summary>
        /// Checking the box sets the step to 1. Unchecking it sets the step to the selected mode's
        /// channel count, as autoDmxBox_Click also does.
        /// </summary>
        public bool AutoDmxAddress
        {
            get { return autoDmxBox.IsChecked.Value; }
            set
            {
                autoDmxBox.IsChecked = value;
                if (value)
                    enableAutoDmx();
                else enableUserDmx();

            }
        }

        /// <summary>
        /// Needs a selected universe; m_selectedUniverse is dereferenced without a check.
        /// </summary>
        public int Universe
        {
            get { return m_selectedUniverse.universe.Id; }
        }

        /// <summary>
        /// Converts the 1-based address within the selected part to a 0-based absolute address. Box
        /// 10 with part offset 512 gives 10 - 1 + 512 = 521. The setter inverts this: 521 gives 521
        /// + 1 - 512 = 10.
        /// </summary>
        public int UserDmxAddress
        {
            get
            {
                return (int)addressBox.Value - 1 + (m_selectedUniverse != null ? m_selectedUniverse.part.addressOffset : 0);
            }
            set
            {
                addressBox.Value = value + 1 - (m_selectedUniverse != null ? m_selectedUniverse.part.addressOffset : 0);
            }
        }
        public int Position
        {
            get { return (int)positionBox.Value; }
            set { positionBox.Value = value; }
        }
        public int Alignment
        {
            get { return (int)stepBox.Value; }
            set { stepBox.Value = value; }
        }

        void m_registrar_OnFixtureGroupsChange()
        {
            if (groupBox.IsFocused)
                setGroups(m_registrar.FixtureGroups);
            else m_needToUpdateGroups = true;
        }

        private void autoDmxBox_Click(object sender, RoutedEventArgs e)
        {
            if (autoDmxBox.IsChecked.Value)
                enableAutoDmx();
            else enableUserDmx();
        }

        private void enableAutoDmx()
        {
            stepBox.Value = 1;
        }

        /// <summary>
        /// The step is left unchanged when no mode is selected.
        /// </summary>
        private void enableUserDmx()
        {
            Mode mode = modeBox.SelectedItem as Mode;
            if (mode != null)
                stepBox.Value = mode.NbChannels;
        }


        /// <summary>
        /// Space and Return are stopped at key level; the letter check in PreviewTextInput covers
        /// other input.
        /// </summary>
        private void idBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space || e.Key == Key.Return)
                e.Handled = true;
        }

        /// <summary>
        /// Rejects any input that is not all letters and reports its first character through
        /// EventHandler, which must already be set. Input is also blocked once the text already
        /// holds 4 characters, even if typing would replace a selection.
        /// </summary>
        private void idBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            bool bIsCharLetter = Constants.isAllLetters(e.Text);
            e.Handled = !bIsCharLetter;

            if (!bIsCharLetter)
            {
                char unacceptedChar = e.Text[0];
                EventHandler.onInfo(string.Format("{0} character cannot be in the id.", unacceptedChar), "");
                return;
            }

            if (idBox.Text.Length >= 4)
            {
                e.Handled = true;
                EventHandler.onInfo("Id may contain a maximum of " + 4.ToString() + " characters.", "");
            }
        }

        private void howMuchBox_ValueChanged(NumericEntryControl control)
        {
            updateUniverseFields();
        }

        /// <summary>
        /// The step box is enabled only when more than one fixture is being added.
        /// </summary>
        private void updateUniverseFields()
        {
            bool bEnable = true;

            stepBox.IsEnabled = (int)howMuchBox.Value > 1 && bEnable;
            addressBox.IsEnabled = bEnable;
        }
    }
}
