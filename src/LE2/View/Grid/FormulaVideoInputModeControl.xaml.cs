/*
 * Lets the user pick which media slot a formula follows, overall or one region of it, and which
 * colour attribute, and shows that attribute's current value. The choice lives in four fields.
 * Setting Formulas or calling use() loads them from the formula's input mode when it is already a
 * video mode with an attribute set. Each click changes one field and calls apply, which writes all
 * four into the input mode, runs it as a FormulaInputModeCommand and updates the toggle states.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LE.Model;
using LE2.Model.Media;

namespace LE2.View.Grid
{
    /// <summary>
    /// Video input mode: the formula follows the hue, saturation or intensity of a media slot, overall or in one of
    /// its 3x3 regions (FormulaMediaColorMode builds the media.* expression).
    /// </summary>
    public partial class FormulaVideoInputModeControl : UserControl, FormulaInputModeControl
    {
        /// <summary>
        /// Holds the formulas being edited and their input mode, and is read by Formulas, Name and
        /// apply.
        /// </summary>
        private FormulaMediaColorMode m_inputMode = new FormulaMediaColorMode();
        private MediaManager m_mediaManager;
        private List<ToggleButton> m_attributeButtons = new List<ToggleButton>();
        private List<ToggleButton> m_regionButtons = new List<ToggleButton>();

        /// <summary>
        /// Defaults until a video formula is loaded: slot 0, overall, region 4 (the middle of
        /// indexes 0..8) and attribute 2, which refreshValues shows as intensity.
        /// </summary>
        private int m_slotId = 0;
        private bool m_isOverall = true;
        private int m_regionIndex = 4;
        private int m_attributeIndex = 2;

        public FormulaVideoInputModeControl(MediaManager mediaManager)
        {
            m_mediaManager = mediaManager;
            InitializeComponent();

            // Attribute buttons come from the XAML with their index as a string Tag, while region
            // buttons are created here with an int Tag and a tooltip numbered from 1.
            foreach (var child in attributePanel.Children)
            {
                var button = (ToggleButton)child;
                button.IsTabStop = false;
                button.Click += attributeButton_Click;
                m_attributeButtons.Add(button);
            }
            for (int i = 0; i < MediaSlot.NB_REGIONS; i++)
            {
                var button = new ToggleButton { Tag = i, IsTabStop = false, ToolTip = "Region " + (i + 1) };
                button.Click += regionButton_Click;
                regionPanel.Children.Add(button);
                m_regionButtons.Add(button);
            }
            overallBtn.Click += overallBtn_Click;
            slotBtn.Click += slotBtn_Click;
        }

        public List<BaseFormula> Formulas
        {
            get
            {
                return m_inputMode.Formulas;
            }
            set
            {
                m_inputMode.Formulas = value;
                useCurrentConfigFromFormula();
            }
        }

        public FormulaInputModeType InputModeType
        {
            get
            {
                return FormulaInputModeType.video;
            }
        }

        public string Name
        {
            get
            {
                return m_inputMode.Name;
            }
        }

        public void use()
        {
            useCurrentConfigFromFormula();
        }

        public void refreshValues()
        {
            MediaSlot slot = m_mediaManager.getSlot(m_slotId);
            // Slots are shown 1-based with two digits, so slot id 0 shows as "#01".
            slotNameBox.Text = string.Format("#{0:00} {1}", m_slotId + 1, slot.Source == null ? "(empty)" : slot.Source.Name);

            HSIColor color = m_isOverall ? slot.OverallColor : slot.getRegionColor(m_regionIndex);
            // Shows percentages: hue is divided by 3.6, so 180 gives 50.0%, and saturation or
            // intensity is multiplied by 100, so 0.25 gives 25.0%.
            double value = m_attributeIndex == 0 ? color.h / 3.6 : m_attributeIndex == 1 ? color.s * 100 : color.i * 100;
            valueBox.Text = string.Format("{0:0.0}%", value);
        }

        private void useCurrentConfigFromFormula()
        {
            // Other modes keep the last choice, and updateButtons then leaves every button
            // unchecked.
            if (m_inputMode.InputModeType == FormulaInputModeType.video && m_inputMode.AttributeIndex != -1)
            {
                // A negative slot becomes 0 and a negative region becomes the middle region 4.
                m_slotId = Math.Max(0, m_inputMode.SlotId);
                m_isOverall = m_inputMode.IsOverall;
                m_regionIndex = m_inputMode.RegionIndex < 0 ? 4 : m_inputMode.RegionIndex;
                m_attributeIndex = m_inputMode.AttributeIndex;
            }
            updateButtons();
        }

        private void updateButtons()
        {
            bool isVideo = m_inputMode.InputModeType == FormulaInputModeType.video;
            foreach (var button in m_attributeButtons)
            {
                button.IsChecked = isVideo && int.Parse((string)button.Tag) == m_attributeIndex;
            }
            foreach (var button in m_regionButtons)
            {
                // A region button is checked only in region mode, so overall and a region are
                // never checked together.
                button.IsChecked = isVideo && !m_isOverall && (int)button.Tag == m_regionIndex;
            }
            overallBtn.IsChecked = isVideo && m_isOverall;
        }

        private void apply()
        {
            // All four fields are written, so switching to overall keeps the last region for a
            // later switch back.
            m_inputMode.set(m_slotId, m_isOverall, m_regionIndex, m_attributeIndex);
            LE2.Controller.Command.CommandKeeper.execute(new LE2.Controller.Command.FormulaInputModeCommand(m_inputMode));
            updateButtons();
        }

        private void attributeButton_Click(object sender, RoutedEventArgs e)
        {
            m_attributeIndex = int.Parse((string)((ToggleButton)sender).Tag);
            apply();
        }

        private void regionButton_Click(object sender, RoutedEventArgs e)
        {
            m_isOverall = false;
            m_regionIndex = (int)((ToggleButton)sender).Tag;
            apply();
        }

        private void overallBtn_Click(object sender, RoutedEventArgs e)
        {
            m_isOverall = true;
            apply();
        }

        private void slotBtn_Click(object sender, RoutedEventArgs e)
        {
            var win = new LE2.View.Media.MediaSelectorWindow(m_mediaManager);
            win.Title = "Select the media to follow";
            win.ShowComponents = false;
            win.SelectedSlotId = m_slotId;
            // Cancelling or choosing no slot (a negative id) keeps the current slot and applies
            // nothing.
            if (win.ShowDialog() != true || win.SelectedSlotId < 0)
            {
                return;
            }
            m_slotId = win.SelectedSlotId;
            apply();
        }
    }
}
