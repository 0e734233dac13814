/*
 * Lets the user tie formulas to one DMX channel of one universe. The options control lists one
 * mode per universe, and the channels control shows the channels of the chosen universe. Choosing
 * a universe or a channel changes m_inputMode through a command run by CommandKeeper. Assigning
 * Formulas, or calling use, copies the model's stored universe and channel back into both
 * controls. While that copy runs, m_updateSuspended makes the controls' change handlers return
 * without issuing commands, so the values being shown are not written back as new edits.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace LE2.View.Grid
{
    /// <summary>
    /// Interaction logic for FormulaDMXInputModeControl.xaml
    /// </summary>
    public partial class FormulaDMXInputModeControl : UserControl, FormulaInputModeControl
    {
        /// <summary>
        /// True only inside useCurrentDMXConfigFromFormula, while it writes into the child
        /// controls.
        /// </summary>
        private bool m_updateSuspended = false;
        private LE2.Model.DMXUniversesBuffer m_dmxBuffer = null;
        private bool m_isInitialized = false;
        /// <summary>
        /// Model object that the commands edit; Formulas, Name and the stored DMX universe and
        /// channel are all read from it.
        /// </summary>
        private LE.Model.FormulaDMXInputMode m_inputMode = new LE.Model.FormulaDMXInputMode();

        public FormulaDMXInputModeControl(LE2.Model.DMXUniversesBuffer dmxBuffer)
        {
            this.InitializeComponent();
            m_dmxBuffer = dmxBuffer;
            List<string> modes = new List<string>();
            // Builds one mode per universe, so a mode's index equals its universe number: with
            // NbUniverses 3 the list is "U0", "U1", "U2".
            for (int i = 0; i < dmxBuffer.NbUniverses; ++i)
            {
                modes.Add("U" + i);
            }
            channelsControl.OnSelected += channelsControl_OnSelected;
            optionsControl.setModes(modes);
            optionsControl.ModeIndex = 0;
            optionsControl.ShowModes = true;
            optionsControl.ModeChanged += OptionsControl_ModeChanged;
        }

        public List<LE.Model.BaseFormula> Formulas
        {
            get
            {
                return m_inputMode.Formulas;
            }
            set
            {
                // After the formulas are replaced, the controls are refreshed from the universe
                // and channel stored in the model.
                m_inputMode.Formulas = value;
                useCurrentDMXConfigFromFormula();
            }
        }

        public LE.Model.FormulaInputModeType InputModeType
        {
            get
            {
                return LE.Model.FormulaInputModeType.dmx;
            }
        }

        public String Name
        {
            get
            {
                return m_inputMode.Name;
            }
        }

        /// <summary>
        /// Called when this input mode becomes active; init runs first so the channels control has
        /// its buffer before a selection is applied.
        /// </summary>
        public void use()
        {
            this.init();
            this.useCurrentDMXConfigFromFormula();
        }

        private void OptionsControl_ModeChanged(object sender, string e)
        {
            if (m_updateSuspended)
            {
                return;
            }
            // The mode index is used directly as the universe number, which holds because modes
            // were added in universe order.
            int universe = optionsControl.ModeIndex;
            LE2.Controller.Command.CommandKeeper.execute(new LE2.Controller.Command.SetFormulaInputModeOptionsCommand(m_inputMode, (o) =>
            {
                o.DMXUniverse = universe;
            }));
            // The channel grid switches universes only after the command has been handed to
            // CommandKeeper.
            channelsControl.Universe = universe;
        }

        private void useCurrentDMXConfigFromFormula()
        {
            if (m_inputMode.Formula == null)
            {
                return;
            }
            m_updateSuspended = true;
            // Both nullable values must be set, because the casts below need them.
            if (m_inputMode.DMXUniverse != null && m_inputMode.DMXChannel != null)
            {
                this.init();
                channelsControl.Universe = (int)m_inputMode.DMXUniverse;
                channelsControl.SelectedId = (int)m_inputMode.DMXChannel;
                optionsControl.ModeIndex = (int)m_inputMode.DMXUniverse;
                optionsControl.CanSelectValues = true;
            }
            else
            {
                // -1 clears the channel selection; with no channel stored, value selection in the
                // options control is disabled.
                channelsControl.SelectedId = -1;
                optionsControl.CanSelectValues = false;
            }
            m_updateSuspended = false;
            // Runs after the suspended window ends.
            optionsControl.setModel(m_inputMode);
        }

        public void refreshValues()
        {
            channelsControl.refreshValues();
        }

        private void channelsControl_OnSelected(DMXChannelsControl control, int universe, int id)
        {
            if (m_updateSuspended)
            {
                return;
            }
            // An id of -1 reports a cleared selection and issues no command.
            if (id != -1)
            {
                m_inputMode.set(universe, id);
                LE2.Controller.Command.CommandKeeper.execute(new LE2.Controller.Command.FormulaInputModeCommand(m_inputMode));
            }
        }

        /// <summary>
        /// Gives the channels control universe 0 and the DMX buffer once; later calls return at
        /// once.
        /// </summary>
        private void init()
        {
            if (m_isInitialized)
            {
                return;
            }
            channelsControl.Universe = 0;
            channelsControl.DMXBuffer = m_dmxBuffer;
            m_isInitialized = true;
        }
    }
}
