/*
 * Edits the options of one FormulaInputModeWithOptions: setModel copies its min, max, fade-in,
 * fade-out, toggle and invert settings into the child controls. After that, each click or value
 * change becomes a SetFormulaInputModeOptionsCommand run through CommandKeeper, with a lambda that
 * writes one option. Min and max are shown in the formula's logical units, with bounds and step
 * sizes taken from the formula's logical range, and are converted when written back. The option
 * handlers are attached only in setModel, so edits reach the model only after it has been called.
 * A separate mode list raises ModeChanged when its selection changes.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;

using LE.Model;
using LE2.Controller.Command;


namespace LE2.View.Grid
{
    public partial class FormulaInputModeOptionsControl : UserControl
    {
        /// <summary>
        /// Target of every command built by the handlers; each setModel call replaces it.
        /// </summary>
        FormulaInputModeWithOptions m_inputMode = null;

        /// <summary>
        /// Supplies the logical range and unit for the min and max boxes and the conversion used
        /// when they change; when it is null, setModel leaves all option handlers detached.
        /// </summary>
        BaseFormula m_formula = null;

        public FormulaInputModeOptionsControl()
            : base()
        {
            InitializeComponent();

            modesBox.SelectionChanged += new SelectionChangedEventHandler(ModesBox_SelectionChanged);

        }

        /// <summary>
        /// Fires for changes made in code through Mode or ModeIndex as well as for user picks. It
        /// passes the selected item as a string, or null when nothing or a non-string item is
        /// selected.
        /// </summary>
        void ModesBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ModeChanged != null)
                ModeChanged(this, this.Mode);
        }


        #region public properties

        /// <summary>
        /// A Hidden container also reads as not shown; the setter uses Collapsed, so the container
        /// takes no layout space.
        /// </summary>
        public bool ShowModes
        {
            get { return this.modesBoxContainer.Visibility == Visibility.Visible; }
            set { this.modesBoxContainer.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Items are read back as strings by Mode, so non-string items give a null Mode.
        /// </summary>
        public void setModes(IEnumerable<string> modes)
        {
            this.modesBox.ItemsSource = modes;
        }

        public event EventHandler<string> ModeChanged;
        public string Mode
        {
            get { return this.modesBox.SelectedItem as string; }
            set
            {
                this.modesBox.SelectedItem = value;
            }
        }

        public int ModeIndex
        {
            get { return this.modesBox.SelectedIndex; }
            set { this.modesBox.SelectedIndex = value; }
        }


        /// <summary>
        /// Disables the values container and everything in it, rather than hiding it.
        /// </summary>
        public bool CanSelectValues
        {
            get { return this.valuesContainer.IsEnabled; }
            set { this.valuesContainer.IsEnabled = value; }
        }

        public bool ShowToggle
        {
            get { return this.toggleCheckBox.Visibility == Visibility.Visible; }
            set { this.toggleCheckBox.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool ShowFades
        {
            get { return this.fadesContainer.Visibility == Visibility.Visible; }
            set { this.fadesContainer.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        #endregion

        public void setModel(FormulaInputModeWithOptions inputMode)
        {
            // Detach first so repeated setModel calls do not stack duplicate handlers, and so any
            // ValueChanged raised by the writes below, while the new model is loaded, is not
            // turned into a command.
            this.minCheckBox.Click -= new RoutedEventHandler(MinCheckBox_Click);
            this.maxCheckBox.Click -= new RoutedEventHandler(MaxCheckBox_Click);
            this.minBox.ValueChanged -= new NumericEntryControl.ValueChangedHandler(MinBox_ValueChanged);
            this.maxBox.ValueChanged -= new NumericEntryControl.ValueChangedHandler(MaxBox_ValueChanged);
            this.fadeInCheckBox.Click -= new RoutedEventHandler(FadeInCheckBox_Click);
            this.fadeInBox.ValueChanged -= new NumericEntryControl.ValueChangedHandler(FadeInBox_ValueChanged);
            this.fadeOutCheckBox.Click -= new RoutedEventHandler(FadeOutCheckBox_Click);
            this.fadeOutBox.ValueChanged -= new NumericEntryControl.ValueChangedHandler(FadeOutBox_ValueChanged);
            this.toggleCheckBox.Click -= new RoutedEventHandler(ToggleCheckBox_Click);
            this.invertCheckBox.Click -= new RoutedEventHandler(InvertCheckBox_Click);
            // A null inputMode throws at the next line, after m_inputMode has already been
            // replaced.
            m_inputMode = inputMode;

            m_formula = inputMode.Formula;
            // With no formula, none of the controls are refreshed and the handlers stay detached,
            // so the control keeps showing the previous values and sends no commands until a model
            // with a formula is set.
            if (m_formula != null)
            {
                // A null Min or Max means that limit is off: its checkbox is cleared and its
                // container disabled.
                minCheckBox.IsChecked = minContainer.IsEnabled = inputMode.Min != null;
                maxCheckBox.IsChecked = maxContainer.IsEnabled = inputMode.Max != null;

                // The bounded branch runs only when both logical ends are real limits rather than
                // the double extremes.
                if (m_formula.LogicalMinimum != double.MinValue && m_formula.LogicalMaximum != double.MaxValue)
                {
                    // Min and max can be tricky, since the actual range of the output may be larger or smaller than the
                    // knob can control. (max and min are in % -- min is "0%" of the total range and max is 100%)
                    // So we first figure out the range of the total, and then rescale from min-max to 0-100.

                    double totalDistance = Math.Abs( m_formula.LogicalMaximum - m_formula.LogicalMinimum );

                    // This could be done in the control itself, but not every NumericEntryControl has a range that's the same as
                    // what's required for a Formula, so we only do this here
                    minBox.MinValue = maxBox.MinValue = (decimal)m_formula.LogicalMinimum;
                    minBox.MaxValue = maxBox.MaxValue = (decimal)m_formula.LogicalMaximum;
                    // Steps are a hundredth and a tenth of the range, with floors of 0.01 and 0.5.
                    // A 0 to 255 range gives steps of 2.55 and 25.5, and a 0 to 1 range gives 0.01
                    // and 0.5.
                    minBox.Increment = maxBox.Increment = (decimal)Math.Max(0.01, totalDistance / 100);
                    minBox.LargeIncrement = maxBox.LargeIncrement = (decimal)Math.Max(0.5, totalDistance / 10);

                    // Stored Min and Max go through scaleFromPercentRange over the logical range
                    // and are rounded to three decimal places before they are shown.
                    if (this.minContainer.IsEnabled)
                        minBox.Value = (decimal)Math.Round( LE.Model.Constants.scaleFromPercentRange(inputMode.Min.Value, m_formula.LogicalMinimum, m_formula.LogicalMaximum), 3);
                    else
                        minBox.Value = minBox.Value;
                    if (this.maxContainer.IsEnabled)
                        maxBox.Value = (decimal)Math.Round( LE.Model.Constants.scaleFromPercentRange( inputMode.Max.Value, m_formula.LogicalMinimum, m_formula.LogicalMaximum), 3);
                    else
                        maxBox.Value = maxBox.Value;
                }
                else
                {
                    // Without a usable logical range, the boxes are unbounded with fixed steps of
                    // 0.5 and 5, and stored Min and Max are shown as they are, with no percent
                    // scaling.
                    minBox.MinValue = maxBox.MinValue = decimal.MinValue;
                    minBox.MaxValue = maxBox.MaxValue = decimal.MaxValue;
                    minBox.Increment = maxBox.Increment = 0.5m;
                    minBox.LargeIncrement = maxBox.LargeIncrement = 5m;

                    if (this.minContainer.IsEnabled)
                        minBox.Value = (decimal)inputMode.Min.Value;
                    if (this.maxContainer.IsEnabled)
                        maxBox.Value = (decimal)inputMode.Max.Value;
                }
                // Both limit boxes show the formula's logical unit.
                this.minUnit.Content = this.maxUnit.Content = m_formula.LogicalUnit;
                
                // Fade times follow the same rule as the limits: null means off, and the box is
                // enabled and filled only when a time is present.
                fadeInCheckBox.IsChecked = fadeInBox.IsEnabled = inputMode.FadeInTime != null;
                if (fadeInCheckBox.IsChecked.Value)
                    fadeInBox.Value = (decimal)inputMode.FadeInTime.Value;
                fadeOutCheckBox.IsChecked = fadeOutBox.IsEnabled = inputMode.FadeOutTime != null;
                if (fadeOutCheckBox.IsChecked.Value)
                    fadeOutBox.Value = (decimal)inputMode.FadeOutTime.Value;
                
                toggleCheckBox.IsChecked = inputMode.IsToggle;
                invertCheckBox.IsChecked = inputMode.Inverted;

                // Handlers are reattached only after every control holds the new model's state.
                this.minCheckBox.Click += new RoutedEventHandler(MinCheckBox_Click);
                this.maxCheckBox.Click += new RoutedEventHandler(MaxCheckBox_Click);
                this.minBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(MinBox_ValueChanged);
                this.maxBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(MaxBox_ValueChanged);
                this.fadeInCheckBox.Click += new RoutedEventHandler(FadeInCheckBox_Click);
                this.fadeInBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(FadeInBox_ValueChanged);
                this.fadeOutCheckBox.Click += new RoutedEventHandler(FadeOutCheckBox_Click);
                this.fadeOutBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(FadeOutBox_ValueChanged);
                this.toggleCheckBox.Click += new RoutedEventHandler(ToggleCheckBox_Click);
                this.invertCheckBox.Click += new RoutedEventHandler(InvertCheckBox_Click);
            }
        }


        /// <summary>
        /// Turns a box value back into the stored form for Min and Max through the formula's
        /// scaleLogicalToActualValue. It needs m_formula to be non-null, which holds whenever the
        /// handlers that call it are attached.
        /// </summary>
        private double convertLogicalToPercent( decimal value )
        {
            return m_formula.scaleLogicalToActualValue((double)value);
        }

        /// <summary>
        /// Each handler copies the control's state into a local first, so the command's lambda
        /// applies the value seen at click time whenever the command runs.
        /// </summary>
        private void ToggleCheckBox_Click(object sender, RoutedEventArgs e)
        {
            bool isToggle = toggleCheckBox.IsChecked.Value;
            CommandKeeper.execute(new SetFormulaInputModeOptionsCommand(m_inputMode, o => o.IsToggle = isToggle));
        }

        private void InvertCheckBox_Click(object sender, RoutedEventArgs e)
        {
            bool inverted = invertCheckBox.IsChecked.Value;
            CommandKeeper.execute(new SetFormulaInputModeOptionsCommand(m_inputMode, o => o.Inverted = inverted));
        }

        /// <summary>
        /// The fade-out time is written in the box's own units, with no range conversion, unlike
        /// min and max.
        /// </summary>
        private void FadeOutBox_ValueChanged( NumericEntryControl control)
        {
            double value = (double)fadeOutBox.Value;
            CommandKeeper.execute(new SetFormulaInputModeOptionsCommand(this.m_inputMode, o => o.FadeOutTime = value));
        }

        /// <summary>
        /// Checking pushes the box's current value through the value handler; unchecking sets the
        /// time to null, which setModel later shows as unchecked.
        /// </summary>
        private void FadeOutCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (fadeOutCheckBox.IsChecked.Value)
                FadeOutBox_ValueChanged(fadeOutBox);
            else
                CommandKeeper.execute(new SetFormulaInputModeOptionsCommand(this.m_inputMode, o => o.FadeOutTime = null));
        }

        private void FadeInBox_ValueChanged(NumericEntryControl control)
        {
            double value = (double)fadeInBox.Value;
            CommandKeeper.execute(new SetFormulaInputModeOptionsCommand(this.m_inputMode, o => o.FadeInTime = value));
        }

        private void FadeInCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (fadeInCheckBox.IsChecked.Value)
                FadeInBox_ValueChanged(fadeInBox);
            else
                CommandKeeper.execute(new SetFormulaInputModeOptionsCommand(this.m_inputMode, o => o.FadeInTime = null));
        }

        private void MaxBox_ValueChanged(NumericEntryControl control)
        {
            double value = convertLogicalToPercent(maxBox.Value);
            CommandKeeper.execute(new SetFormulaInputModeOptionsCommand(this.m_inputMode, o => o.Max = value));
        }

        private void MinBox_ValueChanged(NumericEntryControl control)
        {
            double value = convertLogicalToPercent(minBox.Value);
            CommandKeeper.execute(new SetFormulaInputModeOptionsCommand(this.m_inputMode, o => o.Min = value));
        }

        /// <summary>
        /// Also enables or disables the min container to match, then either sends the box's
        /// converted value or sets Min to null.
        /// </summary>
        private void MinCheckBox_Click(object sender, RoutedEventArgs e)
        {
            minContainer.IsEnabled = minCheckBox.IsChecked.Value;
            if ( minCheckBox.IsChecked.Value)
                MinBox_ValueChanged(minBox);
            else
                CommandKeeper.execute(new SetFormulaInputModeOptionsCommand(this.m_inputMode, o => o.Min = null));
        }

        /// <summary>
        /// Same steps as MinCheckBox_Click, applied to the upper limit.
        /// </summary>
        private void MaxCheckBox_Click(object sender, RoutedEventArgs e)
        {
            maxContainer.IsEnabled = maxCheckBox.IsChecked.Value;
            if (maxCheckBox.IsChecked.Value)
                MaxBox_ValueChanged(maxBox);
            else
            {
                CommandKeeper.execute(new SetFormulaInputModeOptionsCommand(this.m_inputMode, o => o.Max = null));
            }
        }
    }
}
