/*
 * Form that collects the parameters for creating a fixture matrix: size, name, zigzag wiring,
 * start corner, orientation, mode, DMX universe part and start address. The four corner toggle
 * buttons act as one exclusive choice routed through directionBtn_Click, which the constructor and
 * StartCorner also call directly. The universe is picked from a context menu the caller supplies
 * through setUniverseMenu. The chosen part then bounds the address box and supplies the offset
 * that converts between the address shown, which is relative to the part, and the absolute address
 * returned by UserDmxAddress.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Collections.Generic;
using System.Linq;
using LE.Model.Fixtures;

namespace LE2.View.Fixtures
{
    /// <summary>
    /// Interaction logic for CreateMatrixControl.xaml
    /// </summary>
    public partial class CreateMatrixControl : UserControl
    {
        /// <summary>
        /// Order matters: StartCorner's setter indexes this list as top-left, top-right,
        /// bottom-left, bottom-right.
        /// </summary>
        private List<ToggleButton> m_directionButtons = new List<ToggleButton>();
        private List<MenuItem> m_universeMenuItems;
        /// <summary>
        /// Null until setUniverseMenu receives a non-empty item list; Universe dereferences it, so
        /// read Universe only after that.
        /// </summary>
        private FixturePatchOverallControl.DMXUniversePatchInfo m_selectedUniverse;
        private int m_selectedDirection;

        public CreateMatrixControl()
        {
            InitializeComponent();

            // set max dimensions
            widthBox.MaxValue = 3000;
            heightBox.MaxValue = 1500;

            // orientation
            orientationBox.SelectedIndex = 0;

            // direction
            m_directionButtons.Add(topLeftDirectionBtn);
            m_directionButtons.Add(topRightDirectionBtn);
            m_directionButtons.Add(botLeftDirectionBtn);
            m_directionButtons.Add(botRightDirectionBtn);
            foreach (ToggleButton b in m_directionButtons)
            {
                b.Click += directionBtn_Click;
            }
            // Bottom-left is the default corner; calling the handler directly works because it
            // ignores the event args.
            directionBtn_Click(botLeftDirectionBtn, null);

            // Both the text box and its panel open the universe menu on any mouse press and mark
            // the event handled, so the box acts only as a button; the menu itself must already be
            // set through setUniverseMenu.
            universeBox.PreviewMouseDown += universeBox_PreviewMouseDown;
            universePanel.PreviewMouseDown += universeBox_PreviewMouseDown;
        }

        public void setFocus()
        {
            widthBox.setFocus();
        }

        // dimensions
        public Size Dimensions
        {
            get
            {
                // Values are truncated to whole numbers; the box maxima cap width at 3000 and
                // height at 1500.
                return new Size((int)widthBox.Value, (int)heightBox.Value);
            }
            set
            {
                widthBox.Value = (decimal)value.Width;
                heightBox.Value = (decimal)value.Height;
            }
        }

        // name
        public string MatrixName
        {
            get { return nameBox.Text; }
            set { nameBox.Text = value; }
        }

        public bool Snake
        {
            get { return zigzagBox.IsChecked.Value; }
        }

        // start corner
        public int StartCorner
        {
            get { return m_selectedDirection; }
            set
            {
                // value is a list index, while the getter returns the chosen button's Tag
                // converted to an int.
                directionBtn_Click(m_directionButtons[value], null);
            }
        }

        public bool IsHorizontal
        {
            get { return orientationBox.SelectedIndex == 0; }
            set
            {
                if (value)
                {
                    orientationBox.SelectedIndex = 0;
                }
                else
                {
                    orientationBox.SelectedIndex = 1;
                }
            }
        }

        public List<Mode> Modes
        {
            set
            {
                // Refilling drops the previous selection, so set Mode after Modes.
                modeBox.Items.Clear();
                foreach (Mode mode in value) modeBox.Items.Add(mode);
            }
        }

        public Mode Mode
        {
            get
            {
                return modeBox.SelectedItem as Mode;
            }
            set
            {
                modeBox.SelectedItem = value;
            }
        }

        public int Universe
        {
            get
            {
                return m_selectedUniverse.universe.Id;
            }
        }

        // dmx address, 1-indexed
        public int UserDmxAddress
        {
            get
            {
                // The shown value is one-based within the selected part; the result is zero-based
                // and absolute. Example: box 10 in a part with addressOffset 512 gives 10 - 1 +
                // 512 = 521, and the setter maps 521 back to 10.
                return (int)(addressBox.Value) - 1 + (m_selectedUniverse != null ? m_selectedUniverse.part.addressOffset : 0);
            }
            set
            {
                addressBox.Value = value + 1 - (m_selectedUniverse != null ? m_selectedUniverse.part.addressOffset : 0);
            }
        }

        public int UniverseBreakNbFixtures
        {
            get
            {
                return (int)(universeBreakNbFixtures.Value);
            }
        }

        // handlers

        private void universeBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            universePanel.ContextMenu.IsOpen = true;
            e.Handled = true;
        }

        private void selectUniverseBtn_Click(object sender, RoutedEventArgs e)
        {
            universePanel.ContextMenu.IsOpen = true;
        }

        public void setUniverseMenu(ContextMenu menu, List<MenuItem> universeMenuItems)
        {
            if (m_universeMenuItems != null)
            {
                // Detach from the previous items so a reused MenuItem does not fire
                // universeItem_Click twice.
                m_universeMenuItems.ForEach(i => i.Click -= universeItem_Click);
            }

            universePanel.ContextMenu = menu;
            m_universeMenuItems = universeMenuItems;

            m_universeMenuItems.ForEach(i => i.Click += universeItem_Click);

            // Keep the same universe Id and part name when the new menu still offers it, otherwise
            // fall back to the first item; every item's Tag must be a DMXUniversePatchInfo because
            // the lookup dereferences it. An empty list leaves the current selection untouched.
            if (universeMenuItems.Count > 0)
            {
                FixturePatchOverallControl.DMXUniversePatchInfo universe = null;
                if (m_selectedUniverse != null)
                {
                    // try to find same universe/part pair
                    universe = universeMenuItems.Select(item => item.Tag as FixturePatchOverallControl.DMXUniversePatchInfo).FirstOrDefault(info => info.universe.Id == m_selectedUniverse.universe.Id && info.part.name == m_selectedUniverse.part.name);
                }
                if (universe == null)
                {
                    universe = universeMenuItems[0].Tag as FixturePatchOverallControl.DMXUniversePatchInfo;
                }
                setSelectedUniverse(universe);
            }
        }

        private void universeItem_Click(object sender, RoutedEventArgs e)
        {
            FixturePatchOverallControl.DMXUniversePatchInfo universe = (sender as MenuItem).Tag as FixturePatchOverallControl.DMXUniversePatchInfo;
            setSelectedUniverse(universe);
        }

        private void setSelectedUniverse(FixturePatchOverallControl.DMXUniversePatchInfo universe)
        {
            m_selectedUniverse = universe;
            universeBox.Text = universe.ToString();
            // Pull the address down before lowering the limit: an address of 400 with a
            // 256-address part becomes 256.
            if (addressBox.Value > universe.part.nbAddresses)
            {
                addressBox.Value = universe.part.nbAddresses;
            }
            addressBox.MaxValue = universe.part.nbAddresses;
        }

        private void directionBtn_Click(object sender, RoutedEventArgs e)
        {
            ToggleButton btn = sender as ToggleButton;
            foreach (ToggleButton b in m_directionButtons)
            {
                b.IsChecked = (b == btn);
            }
            m_selectedDirection = Convert.ToInt32(btn.Tag);
        }

    }
}
