using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LE2.View
{
    /// <summary>
    /// A number entry: a text box with up/down buttons. Value is kept within MinValue..MaxValue and rounded to
    /// DecimalPlaces. Typed text is committed by Enter or when the box loses the focus (Escape reverts it);
    /// Up/Down and the buttons step by Increment, PageUp/PageDown by LargeIncrement. ValueChanged is raised
    /// each time Value changes, whether by the user or by code.
    /// </summary>
    public partial class NumericEntryControl : UserControl
    {
        public delegate void ValueChangedHandler(NumericEntryControl control);

        public event ValueChangedHandler ValueChanged;

        // The range is wide by default (callers that need one set it), and int-sized so that (int)MinValue/(int)MaxValue work.
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(decimal), typeof(NumericEntryControl),
            new FrameworkPropertyMetadata(0m, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, onValuePropertyChanged, coerceValue));

        /// <summary>
        /// The default range is int.MinValue..int.MaxValue.
        /// </summary>
        public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(
            nameof(MinValue), typeof(decimal), typeof(NumericEntryControl),
            new PropertyMetadata((decimal)int.MinValue, onRangePropertyChanged));

        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(
            nameof(MaxValue), typeof(decimal), typeof(NumericEntryControl),
            new PropertyMetadata((decimal)int.MaxValue, onRangePropertyChanged));

        public static readonly DependencyProperty DecimalPlacesProperty = DependencyProperty.Register(
            nameof(DecimalPlaces), typeof(int), typeof(NumericEntryControl),
            new PropertyMetadata(2, onRangePropertyChanged, coerceDecimalPlaces));

        /// <summary>
        /// Set while updateText writes the box, so that TextChanged does not take that change for
        /// typing.
        /// </summary>
        private bool m_isUpdatingText;
        private bool m_isEditing;

        public NumericEntryControl()
        {
            InitializeComponent();
            // Shows the default value, "0.00" with 2 decimal places.
            updateText();
        }

        public decimal Value
        {
            get { return (decimal)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public decimal MinValue
        {
            get { return (decimal)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public decimal MaxValue
        {
            get { return (decimal)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        /// <summary>Number of decimals kept (0 to 28).</summary>
        public int DecimalPlaces
        {
            get { return (int)GetValue(DecimalPlacesProperty); }
            set { SetValue(DecimalPlacesProperty, value); }
        }

        /// <summary>Step of the Up/Down keys and of the buttons.</summary>
        public decimal Increment { get; set; } = 1m;

        /// <summary>Step of the PageUp/PageDown keys.</summary>
        public decimal LargeIncrement { get; set; } = 10m;

        /// <summary>True while the text holds typed characters not committed to Value yet.</summary>
        public bool IsEditing
        {
            get { return m_isEditing; }
        }

        /// <summary>Commits the typed text to Value (text that is not a number is replaced by the current value).</summary>
        public void updateValueFromText()
        {
            // Editing must be cleared first, otherwise updateText would skip the refresh.
            m_isEditing = false;
            decimal value;
            if (tryParse(textBox.Text, out value))
                Value = value;
            // Needed even when Value is unchanged: setting the same value raises no change, and
            // non-numeric text must still be replaced.
            updateText();
        }

        public void setFocus()
        {
            textBox.Focus();
            textBox.SelectAll();
        }

        private static bool tryParse(string text, out decimal value)
        {
            text = (text ?? "").Trim();
            // The current culture is tried first; the invariant culture is used only when that
            // fails.
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value)
                || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        private static object coerceValue(DependencyObject d, object baseValue)
        {
            NumericEntryControl control = (NumericEntryControl)d;
            decimal value = (decimal)baseValue;
            // Rounding comes before clamping: 2.345 with 2 places gives 2.35. The bounds
            // themselves are not rounded, so a bound with more decimals is returned as is.
            value = Math.Round(value, control.DecimalPlaces, MidpointRounding.AwayFromZero);
            if (value > control.MaxValue)
                value = control.MaxValue;
            if (value < control.MinValue)
                value = control.MinValue;
            return value;
        }

        private static object coerceDecimalPlaces(DependencyObject d, object baseValue)
        {
            return Math.Max(0, Math.Min(28, (int)baseValue));
        }

        private static void onValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NumericEntryControl control = (NumericEntryControl)d;
            // A value set from code discards uncommitted typing so that the box shows the new
            // value.
            control.m_isEditing = false;
            control.updateText();
            control.ValueChanged?.Invoke(control);
        }

        private static void onRangePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NumericEntryControl control = (NumericEntryControl)d;
            // A new bound or number of decimals re-coerces the current Value, which can raise
            // ValueChanged.
            control.CoerceValue(ValueProperty);
            control.updateText();
        }

        private void updateText()
        {
            // textBox is null until InitializeComponent connects it. Text being typed is never
            // overwritten.
            if (textBox == null || m_isEditing)
                return;
            m_isUpdatingText = true;
            // "F" + places: 3.5 with 2 places gives "3.50".
            textBox.Text = Value.ToString("F" + DecimalPlaces, CultureInfo.CurrentCulture);
            m_isUpdatingText = false;
        }

        private void step(decimal delta)
        {
            // Typed text is committed first, so the step starts from it: typing 7 then Up gives 8.
            if (m_isEditing)
                updateValueFromText();

            decimal value;
            try
            {
                value = Value + delta;
            }
            catch (OverflowException)
            {
                // decimal addition throws beyond about ±7.9e28. The value then goes to the bound
                // in the direction of the step.
                value = delta > 0 ? MaxValue : MinValue;
            }
            Value = value;
        }

        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!m_isUpdatingText)
                m_isEditing = true;
        }

        private void textBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    // not handled: a default button of the window still gets the Enter, with the value committed
                    updateValueFromText();
                    break;
                case Key.Escape:
                    // Escape is handled only when there is typing to revert; otherwise it reaches
                    // the window, for example a cancel button.
                    if (m_isEditing)
                    {
                        m_isEditing = false;
                        updateText();
                        e.Handled = true;
                    }
                    break;
                case Key.Up:
                    step(Increment);
                    e.Handled = true;
                    break;
                case Key.Down:
                    step(-Increment);
                    e.Handled = true;
                    break;
                case Key.PageUp:
                    step(LargeIncrement);
                    e.Handled = true;
                    break;
                case Key.PageDown:
                    step(-LargeIncrement);
                    e.Handled = true;
                    break;
            }
        }

        private void textBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (m_isEditing)
                updateValueFromText();
        }

        private void upBtn_Click(object sender, RoutedEventArgs e)
        {
            step(Increment);
        }

        private void downBtn_Click(object sender, RoutedEventArgs e)
        {
            step(-Increment);
        }
    }
}
