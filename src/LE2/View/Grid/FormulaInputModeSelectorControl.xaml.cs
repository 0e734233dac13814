/*
 * Shows one toggle button per FormulaInputModeType and checks only the button whose mode equals
 * SelectedInputMode. A click only reports its mode through OnInputModeSelected; the checked state
 * is then rebuilt from SelectedInputMode. So the highlighted button moves only when a subscriber
 * or another caller sets that property.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LE.Model;
using LE2.Controller.Command;

namespace LE2.View.Grid
{
    public partial class FormulaInputModeSelectorControl : UserControl
    {
        /// <summary>
        /// Starts as manual, so the manual button is checked after construction.
        /// </summary>
        FormulaInputModeType m_selectedInputMode = FormulaInputModeType.manual;

        /// <summary>
        /// Filled once by populateInputModes and walked by updateButtonCheckState.
        /// </summary>
        List<ToggleButton> m_buttons = new List<ToggleButton>();

        public FormulaInputModeSelectorControl()
            : base()
        {
            InitializeComponent();
            // Buttons must be registered before the check state is set, or the first update finds
            // an empty list.
            populateInputModes();
            updateButtonCheckState();
        }

        #region external properties and events
        public delegate void OnInputModeSelectedHandler( FormulaInputModeType mode );
        public event OnInputModeSelectedHandler OnInputModeSelected;

        public FormulaInputModeType SelectedInputMode
        {
            get { return m_selectedInputMode; }
            set
            {
                this.m_selectedInputMode = value;
                updateButtonCheckState();
            }
        }

        #endregion

        private void updateButtonCheckState()
        {
            foreach (ToggleButton button in m_buttons)
            {
                // Tag holds the mode stored by addInputMode, and only buttons registered there are
                // in this list.
                FormulaInputModeType mode = (FormulaInputModeType)button.Tag;
                button.IsChecked = (mode == this.SelectedInputMode);
            }
        }

        private void populateInputModes()
        {
            addInputMode(FormulaInputModeType.manual, this.manualModeBtn);
            addInputMode(FormulaInputModeType.shape, this.shapeModeBtn);
            addInputMode(FormulaInputModeType.sound, this.soundModeBtn);
            addInputMode(FormulaInputModeType.midi, this.midiModeBtn);
            addInputMode(FormulaInputModeType.wii, this.wiiModeBtn);
            addInputMode(FormulaInputModeType.abletonlink, this.abletonLinkModeBtn);
            addInputMode(FormulaInputModeType.osc, this.oscModeBtn);
            addInputMode(FormulaInputModeType.video, this.videoModeBtn);
            addInputMode(FormulaInputModeType.dmx, this.dmxModeBtn);
            addInputMode(FormulaInputModeType.formula, this.formulaModeBtn);
        }

        /// <summary>
        /// Stores the mode in the button's Tag so one shared click handler can tell the buttons
        /// apart.
        /// </summary>
        private void addInputMode(FormulaInputModeType mode, ToggleButton button)
        {
            button.Tag = mode;
            button.Click += new RoutedEventHandler(button_Click);
            m_buttons.Add(button);
        }

        /// <summary>
        /// The rebuild below overrides the toggle the click itself made; without a subscriber that
        /// changes SelectedInputMode, the previously selected button stays checked and the clicked
        /// one is unchecked.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e)
        {
            FormulaInputModeType mode = (FormulaInputModeType)(sender as ToggleButton).Tag;
            if (OnInputModeSelected != null)
                OnInputModeSelected(mode);
            updateButtonCheckState();
        }
    }
}
