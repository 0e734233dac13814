/*
 * Lets the user set a formula's value by hand through a numeric box and a row of preset buttons.
 * Setting Formulas configures the box's range, step and unit from the input mode's formula and
 * labels the presets at even steps across that range; refreshValues follows outside changes to the
 * logical value. Box edits are scaled to the actual value and applied to all formulas through a
 * SetFormulasValue command, while m_isUdpateSuspended keeps updates made by code from issuing that
 * command. use() only sets manual mode through a FormulaInputModeCommand.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LE.Model;

namespace LE2.View.Grid
{
    public partial class FormulaManualInputModeControl : UserControl, FormulaInputModeControl
    {
        /// <summary>
        /// True while code writes valueBox.Value, so valueBox_ValueChanged ignores those changes.
        /// </summary>
        private bool m_isUdpateSuspended = false;

        /// <summary>
        /// Last logical value written to the box; refreshValues only rewrites the box when the
        /// formula's value differs from it.
        /// </summary>
        double m_lastLogicalValue = 0;

		private FormulaManualInputMode m_inputMode = new FormulaManualInputMode();

        public FormulaManualInputModeControl()
        {
            InitializeComponent();
            valueBox.ValueChanged += valueBox_ValueChanged;
        }

        public List<BaseFormula> Formulas
        {
            get
            {
                return m_inputMode.Formulas;
            }
            set
            {
                // Text still being edited is turned into a value before the formulas are replaced.
                if (valueBox.IsEditing)
                {
                    valueBox.updateValueFromText();
                }

                m_inputMode.Formulas = value;

                if (m_inputMode.Formula != null)
                {
                    m_isUdpateSuspended = true;

                    // The presets span 0 to 100 when the formula has no bound: double.MinValue or
                    // double.MaxValue mean unbounded, and the box then uses the decimal limits.
                    double min = 0;
                    double max = 100;

                    if (m_inputMode.Formula.LogicalMinimum == double.MinValue)
                    {
                        valueBox.MinValue = Decimal.MinValue;
                    }
                    else
                    { 
                        valueBox.MinValue = (decimal)m_inputMode.Formula.LogicalMinimum;
                        min = m_inputMode.Formula.LogicalMinimum;
                    }


                    if (m_inputMode.Formula.LogicalMaximum == double.MaxValue)
                    {
                        valueBox.MaxValue = Decimal.MaxValue;
                        valueBox.LargeIncrement = 5;
                        valueBox.Increment = 1;
                    }
                    else
                    {
                        valueBox.MaxValue = (decimal)m_inputMode.Formula.LogicalMaximum;
                        max = m_inputMode.Formula.LogicalMaximum;
                        // A span of 10 or more steps by 1 and 5, a smaller one by 0.01 and 0.1;
                        // e.g. a 0 to 1 range gets 0.01 and 0.1.
                        if (valueBox.MaxValue - valueBox.MinValue >= 10)
                        {
                            valueBox.LargeIncrement = 5;
                            valueBox.Increment = 1;
                        }
                        else
                        {
                            valueBox.LargeIncrement = 0.1m;
                            valueBox.Increment = 0.01m;
                        }
                    }

                    unitBox.Content = m_inputMode.Formula.LogicalUnit;

                    valueBox.Value = getFormulaLogicalValue(); 

                    int i = 0;
                    int n = presetButtons.Children.Count;

                    foreach (Button child in presetButtons.Children)
                    {
                        // Even steps from min to max: with 5 buttons over 0 to 100, the presets
                        // are 0, 25, 50, 75 and 100. With whole-number steps a value like 12.5
                        // becomes 13, otherwise it is rounded to 2 decimals.
                        double preset = min + ((max - min) / (n - 1)) * i;
                        //rounding to 2 decimal if its an integer value = increment is at least 1
                        preset = valueBox.Increment>=1 ? (int)(preset + 0.5) : Math.Round(preset, 2);

                        child.Tag = preset;

                        child.Content = string.Format("{0}{1}", preset, m_inputMode.Formula.LogicalUnit);
                        i++;
                    }

                    m_isUdpateSuspended = false;
                }
            }
        }

        void PresetButton_Click(object sender, RoutedEventArgs e)
        {
            // Tag was set to a boxed double in the Formulas setter, so it is unboxed as a double
            // before converting to decimal.
            double value =(double)(sender as Button).Tag;
            (valueBox).Value = (decimal)value;
        }

        private decimal getFormulaLogicalValue()
        {
            // Clamped to ±99,999,999 before converting to decimal, e.g. 1.5E8 shows as 99999999.
            var value = m_inputMode.Formula.LogicalValue;

            if (value > 9.9999999E7) //avoid a 'overflow' error ... happened when an attribute was bound to X or Y segment 
            {
                return 99999999;
            }
            else if (value < -9.9999999E7)
            {
                return -99999999;
            }
            else
            {
                return (decimal)value;
            }
        }

        public FormulaInputModeType InputModeType
        {
            get
            {
                return FormulaInputModeType.manual;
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
            m_inputMode.set();
            LE2.Controller.Command.CommandKeeper.execute(new LE2.Controller.Command.FormulaInputModeCommand(m_inputMode));

        }

        public void refreshValues()
        {
            if (m_inputMode.Formula != null)
            {
                // Compares with the last value written so the box is not rewritten on calls where
                // nothing changed.
                if (m_lastLogicalValue != m_inputMode.Formula.LogicalValue)
                {
                    m_isUdpateSuspended = true;
                    m_lastLogicalValue = m_inputMode.Formula.LogicalValue;
                    // Rounded to the box's decimal places, with the flag keeping this write from
                    // issuing a command.
                    valueBox.Value = Math.Round(getFormulaLogicalValue(), valueBox.DecimalPlaces);
                    m_isUdpateSuspended = false;
                }
            }
        }


        void valueBox_ValueChanged(NumericEntryControl control)
        {
            if (m_isUdpateSuspended)
            {
                return;
            }

            if (m_inputMode.Formula != null)
            {
                var cmd = new LE2.Controller.Command.SetFormulasValue(Formulas);
                
                // The box value is logical; it is converted with scaleLogicalToActualValue,
                // rounded to 6 decimals and applied to all Formulas in one command.
                cmd.setValue(Math.Round(m_inputMode.Formula.scaleLogicalToActualValue((double)control.Value), 6)); 

                LE2.Controller.Command.CommandKeeper.execute(cmd);
            }
        }

    }
}
