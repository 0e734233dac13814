/*
 * Binds a percent slider to one or more formulas, driving them all from the first formula's range
 * and reading that formula's value, error and tooltip back. Setting Formulas subscribes to the
 * first formula's FormulaChange event, refreshes the slider and picks the guide style. Slider
 * value changes arrive in FormulaSliderControl_OnValueChanged. A formula already marked
 * ActAsVariable is changed through one SetFormulasValue command that is run by CommandKeeper and
 * reused while it can be modified. A formula that is neither a variable nor overridden is switched
 * to ActAsVariable only while the slider is held, then restored on mouse up, on a visibility
 * change or when the formulas are replaced.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LE.View;
using LE.Model;
using LE2.Controller.Command;
using System.Globalization;


namespace LE2.View.Board
{
    public class FormulaSliderControl : SliderControl
    {
        #region Public declaration

        public LE.Model.Fixtures.Attribute Attribute
        {
            get;
            set;
        }

        /// <summary>
        /// Reads as the first formula, or null when the list is empty; setting it wraps the value
        /// in a one-item list and goes through Formulas, so all of that setter's work runs.
        /// </summary>
        public BaseFormula Formula
        {
            get
            {
                if (m_formulas != null && m_formulas.Count > 0)
                {
                    return m_firstFormula;
                }

                return null;
            }
            set
            {
                List<BaseFormula> formulas = new List<BaseFormula>();
                formulas.Add(value);
                Formulas = formulas;
            }
        }

        public List<BaseFormula> Formulas
        {
            get
            {
                return m_formulas;
            }
            // Order matters here: temporary mode is ended and the old first formula unsubscribed
            // while m_formulas still holds the old list, because exitTemporaryActAsVariable pairs
            // saved values with m_formulas by index.
            set
            {
                m_setFormulaValueCommand = null;

                if (m_firstFormula != null)
                {
                    exitTemporaryActAsVariable();

                    m_firstFormula.FormulaChange -= new IFormula.FormulaChangeHandler(m_firstFormula_FormulaChange);
                }

                m_formulas = value;

                // A null list is stored as empty, so m_formulas stays non-null after this setter.
                if (m_formulas == null)
                {
                    m_formulas = new List<BaseFormula>();
                }

                if (m_formulas != null && m_formulas.Count > 0)
                {
                    m_firstFormula = value[0];
                    m_firstFormula.FormulaChange += new IFormula.FormulaChangeHandler(m_firstFormula_FormulaChange);
                    updateTooltip();
                    updateSliderFromFormula();
                    slider.Visibility = Visibility.Visible;

                    //if we have a limit that is negative, we will display a GuideStyle both ways
                    if (this.Formula.Minimum < 0)
                    {
                        // double.MinValue, used in this class as the no-range marker, is negative
                        // too, so such a formula also gets bothWays.
                        GuideStyle = EGuideStyle.bothWays;
                    }
                    else
                    {
                        GuideStyle = EGuideStyle.oneWay;
                    }
                }
                else
                {
                    // With no formulas the first formula is cleared, so the handlers that check
                    // m_firstFormula for null do nothing.
                    m_firstFormula = null;
                    slider.Visibility = Visibility.Hidden;
                }
            }
        }

        #endregion
        #region Private declaration

        /// <summary>
        /// updateTooltip only opens the tooltip while this is true.
        /// </summary>
        private bool m_isMouseOver;
        /// <summary>
        /// Set during updateSliderFromFormula so the Percent change it makes is ignored by
        /// FormulaSliderControl_OnValueChanged instead of being written back to the formulas.
        /// </summary>
        private bool m_isUpdating;
        private bool m_isTemporaryActAsVariable;

        /// <summary>
        /// One command serves a run of value changes; it is cleared when selection is lost or
        /// formulas are replaced, and replaced once it reports CanBeModified false.
        /// </summary>
        private SetFormulasValue m_setFormulaValueCommand;

        private List<BaseFormula> m_formulas = new List<BaseFormula>();
        private BaseFormula m_firstFormula;

        /// <summary>
        /// Saved ActAsVariable flag and Value of each formula, in m_formulas order, put back when
        /// temporary mode ends.
        /// </summary>
        private List<ActAsVariableInitialValue> m_formulaActAsVariableInitialValues = new List<ActAsVariableInitialValue>();

        private class ActAsVariableInitialValue
        {
            public bool ActAsVariable;
            public double Value;
        }

        /// <summary>
        /// Tag holds the LogicalValue last shown, so the text is rebuilt only when that value
        /// differs.
        /// </summary>
        ToolTip m_toolTip = new ToolTip();

        #endregion

        public FormulaSliderControl()
        {
            Height = 110;

            OnValueChanged += new OnValueChangedHandler(FormulaSliderControl_OnValueChanged);
            ViewConstants.configureInstantValueToolTip(this);

            this.ToolTip = m_toolTip;

            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(FormulaSliderControl_IsVisibleChanged);
        }

        private void m_firstFormula_FormulaChange(IFormula formula)
        {
            updateErrorFromFormula();
        }

        /// <summary>
        /// Any error on the formula shows as this fixed message, not the formula's own error text.
        /// </summary>
        private void updateErrorFromFormula()
        {
            if (m_firstFormula.Error != null)
            {
                Error = "The math formula contains some error.";
            }
            else
            {
                Error = null;
            }
        }

        public void refreshValues()
        {
            updateSliderFromFormula();
        }

        protected override void onSelectedChanged()
        {
            base.onSelectedChanged();

            // Losing selection ends the current command, so the next change after reselecting
            // starts a fresh SetFormulasValue.
            if (!IsSelected)
            {
                m_setFormulaValueCommand = null;
            }
        }

        protected override void OnSliderOnEnter(GlassSliderControl slider)
        {
            enterTemporaryActAsVariable();
            base.OnSliderOnEnter(slider);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            m_isMouseOver = true;
            updateTooltip();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            m_isMouseOver = false;

            m_toolTip.IsOpen = false;

            base.OnMouseLeave(e);
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            // Releasing the mouse ends a temporary drag and puts back every formula's saved Value
            // and ActAsVariable.
            exitTemporaryActAsVariable();
            base.OnMouseUp(e);
        }

        private void enterTemporaryActAsVariable()
        {
            // Only a first formula that is neither a variable nor overridden starts temporary
            // mode; a second entry while active is ignored, so the first snapshot is kept.
            if (!m_isTemporaryActAsVariable && !m_firstFormula.ActAsVariable && !m_firstFormula.IsOverridden)
            {
                m_isTemporaryActAsVariable = true;

                m_formulaActAsVariableInitialValues = new List<ActAsVariableInitialValue>();

                foreach (BaseFormula formula in m_formulas)
                {
                    ActAsVariableInitialValue value = new ActAsVariableInitialValue();
                    value.ActAsVariable = formula.ActAsVariable;
                    value.Value = formula.Value;

                    m_formulaActAsVariableInitialValues.Add(value);
                }

                // Flags change only after every formula is snapshotted, so the saved values
                // predate the drag.
                foreach (BaseFormula formula in m_formulas)
                {
                    formula.ActAsVariable = true;
                }
            }
        }

        private void exitTemporaryActAsVariable()
        {
            if (m_isTemporaryActAsVariable)
            {
                m_isTemporaryActAsVariable = false;

                int index = 0;
                foreach (BaseFormula formula in m_formulas)
                {
                    ActAsVariableInitialValue value = m_formulaActAsVariableInitialValues[index];

                    formula.Value = value.Value;
                    formula.ActAsVariable = value.ActAsVariable;

                    index++;
                }
            }
        }

        void FormulaSliderControl_OnValueChanged(SliderControl control, double value)
        {
            if (m_isUpdating)
            {
                return;
            }

            if (m_firstFormula == null)
            {
                return;
            }

            // A formula that is neither a variable nor in temporary mode ignores slider input.
            if (!m_firstFormula.ActAsVariable && !m_isTemporaryActAsVariable)
            {
                return;
            }

            double minimum = m_firstFormula.Minimum;
            double max = m_firstFormula.Maximum;
            // A Minimum of double.MinValue marks a formula with no usable range; the slider then
            // maps over -100 to 100, the same bounds updateSliderFromFormula uses.
            if (minimum == double.MinValue)
            {
                minimum = -100;
                max = 100;
            }

            value = Constants.scaleFromPercentRange(value, minimum, max);

            // In temporary mode values go straight into every formula with no command, since exit
            // restores them.
            if (m_isTemporaryActAsVariable)
            {
                foreach (BaseFormula f in m_formulas)
                {
                    f.Value = value;
                }
            }
            else
            {
                // A new command is built and executed only for the first change of an edit or once
                // the old one can no longer be modified; later changes just pass through setValue.
                if (m_setFormulaValueCommand == null || !m_setFormulaValueCommand.CanBeModified)
                {
                    fireOnEnter();

                    m_setFormulaValueCommand = new SetFormulasValue(m_formulas);
                    Controller.Command.CommandKeeper.execute(m_setFormulaValueCommand);
                }

                m_setFormulaValueCommand.setValue(value);
            }
        }

        private void updateSliderFromFormula()
        {
            if (m_firstFormula == null)
            {
                return;
            }

            double minimum = -100;
            double max = 100;

            if (m_firstFormula.Minimum != double.MinValue)
            {
                minimum = m_firstFormula.Minimum;
                max = m_firstFormula.Maximum;
            }

            // A formula that cannot be changed by hand shows as linked, and an overridden one
            // disables the control.
            IsLinked = !m_firstFormula.CanManuallyChangeValue;
            this.IsEnabled = !m_firstFormula.IsOverridden;

            updateErrorFromFormula();

            m_isUpdating = true;

            double percentValue = Constants.scaleToPercentRange(m_firstFormula.Value, minimum, max);
            // A NaN result is skipped so Percent keeps its last value, and an equal one is skipped
            // to avoid a needless set.
            if (percentValue != Percent && !double.IsNaN(percentValue))
            {
                Percent = percentValue;
            }

            // Tag is null until the tooltip is first built.
            if (m_toolTip.Tag == null ||
                (double)m_toolTip.Tag != m_firstFormula.LogicalValue)
            {
                updateTooltip();
            }

            m_isUpdating = false;
        }

        private void updateTooltip()
        {
            if (m_isMouseOver && m_firstFormula != null)
            {
                // double.MinValue marks an inactive value. With the invariant culture and the 0.##
                // format, 3.14159 shows as 3.14 followed by LogicalUnit, and 2 shows as 2.
                if (m_firstFormula.LogicalValue != double.MinValue)
                {
                    m_toolTip.Content = string.Format(CultureInfo.InvariantCulture, "{0:0.##}{1}", m_firstFormula.LogicalValue, m_firstFormula.LogicalUnit);
                }
                else
                {
                    m_toolTip.Content = "Inactive value";
                }

                m_toolTip.Tag = m_firstFormula.LogicalValue;

                m_toolTip.IsOpen = true;
            }
        }

        void FormulaSliderControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any visibility change ends a temporary drag, so formulas are not left acting as
            // variables if the mouse up never reaches this control.
            exitTemporaryActAsVariable();
        }
    }
}
