/*
 * Shows an Ableton Link input mode for formulas as a row of toggle buttons, each naming a function
 * through its Tag string, plus read-outs of the link session taken from the AbletonLinkManager
 * passed to the constructor. Clicking a button stores its tag in the input mode object and runs a
 * FormulaInputModeCommand through CommandKeeper. Setting Formulas or calling use() only re-syncs
 * the button checks from the input mode's current function. Each refreshValues call updates the
 * read-outs and drives a beat LED that jumps to full when the whole beat count changes and halves
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LE.Model;

namespace LE2.View.Grid
{
    public partial class FormulaAbletonLinkInputModeControl : UserControl, FormulaInputModeControl
    {
        /// <summary>
        /// Holds only the ToggleButton children of functionPanel, collected once in the
        /// constructor; deselecting and selecting walk this list.
        /// </summary>
        private List<ToggleButton> m_functionButtons = new List<ToggleButton>();
        /// <summary>
        /// Whole-beat count seen on the previous refreshValues call, compared against to detect
        /// that a new beat has started.
        /// </summary>
        private int m_lastNbBeats = 0;
        private bool m_isUpdating = false;

        private FormulaAbletonLinkInputMode m_inputMode = new FormulaAbletonLinkInputMode();

        private LE2.Model.AbletonLink.AbletonLinkManager m_abletonLinkManager;

        public FormulaAbletonLinkInputModeControl(LE2.Model.AbletonLink.AbletonLinkManager abletonLinkManager)
        {
            m_abletonLinkManager = abletonLinkManager;
            InitializeComponent();

            // Children that are not ToggleButtons are skipped, so they get no click handler and
            // are never checked or unchecked here.
            foreach (var control in functionPanel.Children)
            {
                var button = control as ToggleButton;
                if (button != null)
                {
                    //We don't want the arrows to react when the ALT key is used since it allows to switch input mode
                    button.IsTabStop = false; 
                    button.Click += button_Click;
                    m_functionButtons.Add(button);
                }
            }
        }

        void button_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as ToggleButton;

            if (button == null)
            {
                return;
            }

            // Forces the clicked button to end up checked, so clicking an already checked toggle
            // does not leave it unchecked.
            button.IsChecked = true;
            var function = button.Tag as string;

            m_inputMode.set(function);
            LE2.Controller.Command.CommandKeeper.execute(new LE2.Controller.Command.FormulaInputModeCommand(m_inputMode));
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

        public void use()
        {
            useCurrentConfigFromFormula();
        }

        public void refreshValues()
        {
            // Beats is truncated before comparing: 7.9 then 8.1 gives 7 then 8, so the LED is set
            // to 100; later calls with no new beat halve it to 50, 25 and so on.
            if ((int)m_abletonLinkManager.Beats != m_lastNbBeats)
            {
                beatLed.Value = 100;
            }
            else
            {
                beatLed.Value = beatLed.Value * 0.5;
            }

            peersBox.Text = m_abletonLinkManager.NbPeers.ToString();
            tempoBox.Text = m_abletonLinkManager.Tempo.ToString("0.##");
            // Phase as a percentage of the quantum; Math.Max keeps the divisor at least 1, so a
            // quantum of 0 divides by 1. Example: phase 2 with quantum 4 shows "50.0%".
            phaseBox.Text = (m_abletonLinkManager.Phase / Math.Max(1,m_abletonLinkManager.Quantum)*100).ToString("0.0")+"%";
            quantumBox.Text = m_abletonLinkManager.Quantum.ToString("0.##");
	
            m_lastNbBeats = (int)m_abletonLinkManager.Beats;
        }


        /// <summary>
        /// Clears every check, then checks the button matching the stored function; with no
        /// function set, all buttons stay unchecked.
        /// </summary>
        private void useCurrentConfigFromFormula()
        {
            deselectAllButtons();

            if (m_inputMode.Function != null)
            {
                m_isUpdating = true;
                selectButton(m_inputMode.Function);
                m_isUpdating = false;
            }
        }

        private void deselectAllButtons()
        {
            foreach (var button in m_functionButtons)
            {
                button.IsChecked = false;
            }
        }

        private void selectButton(string function)
        {
            foreach (var button in m_functionButtons)
            {
                // Compares tag strings by value; the first match is checked and scrolled into
                // view, and the loop stops there.
                if ( (button.Tag as string) == function) 
                {
                    button.IsChecked = true;
                    button.BringIntoView();
                    return;
                }
            }
        }

        public FormulaInputModeType InputModeType
        {
            get
            {
                return FormulaInputModeType.abletonlink;
            }
        }

        public string Name
        {
            get
            {
                return m_inputMode.Name;
            }
        }
    }
}
