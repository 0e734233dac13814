/*
 * Lets the user drive the selected formulas by a shape function, chosen with toggle buttons whose
 * Tag string names the function, plus speed and phase shift entries. Each edit becomes a
 * CommandKeeper command on m_inputMode. m_isUpdating blocks those commands while
 * useCurrentConfigFromFormula copies the stored values back into the entries. Loading formulas
 * unchecks all buttons, checks the stored function and enables the options only when a function is
 * set.
 */
using LE.Model;
using LE2.Controller.Command;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LE2.View.Grid {
    public partial class FormulaShapeInputModeControl : UserControl, FormulaInputModeControl {
        private FormulaShapeInputMode m_inputMode = new FormulaShapeInputMode();
        /// <summary>
        /// Filled once in the constructor from the ToggleButtons in functionPanel; other children
        /// are skipped.
        /// </summary>
        private List<ToggleButton> m_functionButtons = new List<ToggleButton>();
        private bool m_isUpdating;

        public FormulaShapeInputModeControl() {
            InitializeComponent();

            // Speed is kept between 0.05 and 99999 and starts at 1; the value is set before
            // ValueChanged is attached, so construction issues no command.
            speedBtn.MinValue = 0.05M;
            speedBtn.MaxValue = 99999M;
            speedBtn.Value = 1M;
            speedBtn.ValueChanged += paramBtn_ValueChanged;

            // As with speed, the start value is set before the handler is attached.
            phaseShiftBtn.Value = 0M;
            phaseShiftBtn.ValueChanged += new NumericEntryControl.ValueChangedHandler(PhaseShiftBtn_ValueChanged);

            optionsControl.ShowToggle = false;
            optionsControl.ShowFades = false;

            foreach (var e in functionPanel.Children) {
                var b = e as ToggleButton;
                if (b != null) {
                    b.IsTabStop = false;
                    b.Click += new RoutedEventHandler(button_Click);
                    m_functionButtons.Add(b);
                }
            }
        }

        private void paramBtn_ValueChanged(NumericEntryControl control) {
            if (m_isUpdating) return;
            double speed = (double)speedBtn.Value;
            CommandKeeper.execute(new SetFormulaInputModeOptionsCommand(m_inputMode, o => o.Speed = speed));
        }

        private void PhaseShiftBtn_ValueChanged(NumericEntryControl control) {
            if (m_isUpdating) return;
            double phaseShift = (double)phaseShiftBtn.Value;
            CommandKeeper.execute(new SetFormulaInputModeOptionsCommand(m_inputMode, o => o.PhaseShift = phaseShift));
        }

        /// <summary>
        /// A click flips a ToggleButton, so IsChecked is forced back to true, and clicking the
        /// active function keeps it selected.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e) {
            var b = sender as ToggleButton;
            if (null == b) return;

            b.IsChecked = true;
            var function = b.Tag as string;
            // If every formula already uses shape mode, only the function changes and each formula
            // keeps its own speed and phase. Otherwise the whole mode is set, taking speed and
            // phase from the entries.
            if (m_inputMode.Formulas.TrueForAll(f => f.InputModeData.Mode == FormulaInputModeType.shape)) {
                CommandKeeper.execute(new SetFormulaInputModeOptionsCommand(m_inputMode, o => o.Function = function));
            } else {
                m_inputMode.set(function, (double)speedBtn.Value, (double)phaseShiftBtn.Value);
                CommandKeeper.execute(new FormulaInputModeCommand(m_inputMode));
            }
        }


        public List<BaseFormula> Formulas {
            get { return m_inputMode.Formulas; }
            set {
                m_inputMode.Formulas = value;
                useCurrentConfigFromFormula();
            }
        }

        public FormulaInputModeType InputModeType => FormulaInputModeType.shape;

        public string Name => m_inputMode.Name;

        public void use() {
            useCurrentConfigFromFormula();            
        }

        public void refreshValues() {
            
        }

        private void useCurrentConfigFromFormula() {
            deselectAllButtons();

            // An empty Function means no shape is set, so the speed and phase entries keep their
            // values and are disabled.
            if (m_inputMode.Function == "") {
                optionsContainer.IsEnabled = false;
            } else {
                optionsContainer.IsEnabled = true;

                m_isUpdating = true;
                selectButton(m_inputMode.Function);
                // A missing speed is shown as 3 and a missing phase as 0; the doubles are
                // converted to the decimal values the entries use.
                speedBtn.Value = (decimal)(m_inputMode.Speed??3.0);
                phaseShiftBtn.Value = (decimal)(m_inputMode.PhaseShift??0);
                m_isUpdating = false;
            }

            optionsControl.setModel(m_inputMode);
        }

        private void deselectAllButtons() {
            foreach (var b in m_functionButtons)
                b.IsChecked = false;
        }

        /// <summary>
        /// Checks the first button whose Tag equals function and scrolls it into view; with no
        /// match every button stays unchecked, because deselectAllButtons ran first.
        /// </summary>
        private void selectButton(string function) {
            foreach (var b in m_functionButtons) {
                if (b.Tag as string == function) {
                    b.IsChecked = true;
                    b.BringIntoView();
                    return;
                }
            }
        }
    }
}
