/*
 * Lets the user bind the selected formulas to one OSC value, picked from either of two lists fed
 * by the same OSCInputManager. The options control offers the modes "All" and "Mapped"; switching
 * shows one list, hides the other and copies the stored id into both selections. Picking a value
 * in either list stores its id through a FormulaInputModeCommand. Loading formulas restores the
 * selection and allows value selection in the options only when the formulas are already bound to
 * OSC.
 */
using LE.Model;
using LE2.Controller.Command;
using LE2.Model.OSC;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace LE2.View.Grid {
    public partial class FormulaOSCInputModeControl : UserControl, FormulaInputModeControl {
        /// <summary>
        /// These are the mode labels given to optionsControl; ModeChanged passes one of them back
        /// and it is compared by value.
        /// </summary>
        private const string OVERVIEW = "All";
        private const string DETAILS = "Mapped";

        private FormulaOSCInputMode m_inputMode = new FormulaOSCInputMode();
        private OSCInputManager m_server;
        private bool m_isInitialized;

        public FormulaOSCInputModeControl(OSCInputManager server) {
            InitializeComponent();
            m_server = server;

            channelsControl.OnSelected += channelsControl_OnSelected;
            detailChannelsControl.OnSelected += DetailChannelsControl_OnSelected;
            optionsControl.setModes(new[] { OVERVIEW, DETAILS});
            optionsControl.Mode = OVERVIEW;
            optionsControl.ShowModes = true;
            optionsControl.ModeChanged += OptionsControl_ModeChanged;
            // optionsControl.Mode was set before ModeChanged was attached, so the handler is
            // called directly to apply the initial visibility.
            OptionsControl_ModeChanged(this, OVERVIEW);
        }

        private void OptionsControl_ModeChanged(object sender, string e) {
            channelsControl.Visibility = e == OVERVIEW ? Visibility.Visible : Visibility.Collapsed;
                        detailChannelsControl.Visibility = e == DETAILS ? Visibility.Visible : Visibility.Collapsed;
                        // Both lists get the same stored id, so a mode switch keeps the current
                        // binding highlighted; an id of -1 clears it.
                        channelsControl.SelectedId = detailChannelsControl.SelectedId = m_inputMode.Id;
        }

        public List<BaseFormula> Formulas {
            get { return m_inputMode.Formulas; }
            set {
                m_inputMode.Formulas = value;
                useCurrentConfigFromFormula();
            }
        }

        public FormulaInputModeType InputModeType => FormulaInputModeType.osc;

        public string Name => m_inputMode.Name;


        public void use() {
            init();
            useCurrentConfigFromFormula();
        }

        private void useCurrentConfigFromFormula() {
            if (m_inputMode.Formula == null) return;

            // An id of -1 means no OSC value is bound, so both selections are cleared and value
            // selection is turned off.
            if (m_inputMode.Id != -1 && m_inputMode.InputModeType == FormulaInputModeType.osc) {
                init();

                channelsControl.SelectedId = detailChannelsControl.SelectedId = m_inputMode.Id;
                optionsControl.CanSelectValues = true;
            } else {
                channelsControl.SelectedId = detailChannelsControl.SelectedId = -1;
                optionsControl.CanSelectValues = false;
            }

            optionsControl.setModel(m_inputMode);
            
        }

        /// <summary>
        /// Only the list currently shown is refreshed.
        /// </summary>
        public void refreshValues() {
            if (channelsControl.Visibility == Visibility.Visible) {
                channelsControl.refreshValues();
            }
            if (detailChannelsControl.Visibility == Visibility.Visible) {
                detailChannelsControl.refreshValues();
            }
        }

        /// <summary>
        /// Both lists handle selection the same way; -1 is a deselection and leaves the binding as
        /// it is.
        /// </summary>
        private void channelsControl_OnSelected(OSCValuesControl control, int id) {
            if (id != -1) {
                m_inputMode.set(id);
                CommandKeeper.execute(new FormulaInputModeCommand(m_inputMode));
            }
        }

        private void DetailChannelsControl_OnSelected(OSCDetailValuesControl control, int id) {
            if (id != -1) {
                m_inputMode.set(id);
                CommandKeeper.execute(new FormulaInputModeCommand(m_inputMode));
            }
        }

        /// <summary>
        /// Both lists get the server once, on first use or on the first load of a bound formula.
        /// </summary>
        private void init() {
            if (m_isInitialized) return;
            channelsControl.Manager = m_server;
            detailChannelsControl.Manager = m_server;
            m_isInitialized = true;
        }
    }
}
