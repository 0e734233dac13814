/*
 * Two sliders hold the minimum and maximum in logical units. A guide behind them is filled
 * according to the guide style, and a text box shows both values, maximum above minimum, with the
 * unit. m_isUpdating is set while code changes slider bounds or values, so slider_ValueChanged
 * does not pass those changes on. Call setup before setting the values, since a WPF slider coerces
 * its value into its current bounds.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LE2.View.Grid
{
    /// <summary>
    /// Edits the range (minimum and maximum) of the selected receptors in their attribute's logical units. ValueChanged
    /// tells the user's moves only, not the values set by code.
    /// </summary>
    public partial class ReceptorRangeControl : UserControl
    {
        public enum EGuideStyle { unknown, intensity, hue }

        public delegate void ValueChangedHandler(double min, double max);
        public event ValueChangedHandler ValueChanged;

        private bool m_isUpdating;
        private string m_unit = "";

        public ReceptorRangeControl()
        {
            InitializeComponent();
        }

        /// <summary>Sets the guide and the logical bounds of both sliders.</summary>
        public void setup(EGuideStyle style, double logicalMinimum, double logicalMaximum, string unit)
        {
            // Changing Minimum or Maximum can coerce a slider's value and fire its ValueChanged.
            // The flag keeps that from reaching listeners.
            m_isUpdating = true;
            m_unit = unit ?? "";
            minSlider.Minimum = maxSlider.Minimum = logicalMinimum;
            minSlider.Maximum = maxSlider.Maximum = logicalMaximum;
            m_isUpdating = false;

            switch (style)
            {
                case EGuideStyle.intensity:
                    guide.Fill = new LinearGradientBrush(Colors.Black, Colors.White, 0);
                    break;
                case EGuideStyle.hue:
                    GradientStopCollection stops = new GradientStopCollection();
                    Color[] hues = { Colors.Red, Colors.Yellow, Colors.Lime, Colors.Cyan, Colors.Blue, Colors.Magenta, Colors.Red };
                    // Seven stops spread evenly, with stop i at i/6: red at 0 and again at 1,
                    // yellow at 1/6, and so on.
                    for (int i = 0; i < hues.Length; i++) stops.Add(new GradientStop(hues[i], i / (double)(hues.Length - 1)));
                    guide.Fill = new LinearGradientBrush(stops, 0);
                    break;
                default:
                    guide.Fill = Brushes.LightGray;
                    break;
            }
            updateValuesBox();
        }

        public double MinimumValue
        {
            get { return minSlider.Value; }
            set { setValue(minSlider, value); }
        }

        public double MaximumValue
        {
            get { return maxSlider.Value; }
            set { setValue(maxSlider, value); }
        }

        private void setValue(Slider slider, double value)
        {
            m_isUpdating = true;
            slider.Value = value;
            m_isUpdating = false;
            updateValuesBox();
        }

        private void updateValuesBox()
        {
            // The invariant culture always writes a dot as the decimal separator, and "0.#" keeps
            // at most one decimal. For example, 12.34 with unit "%" shows as "12.3%".
            valuesBox.Text = string.Format(CultureInfo.InvariantCulture, "{0:0.#}{2}\n{1:0.#}{2}", maxSlider.Value, minSlider.Value, m_unit);
        }

        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The null test covers slider events raised while InitializeComponent is still
            // building the control.
            if (m_isUpdating || valuesBox == null) return;
            updateValuesBox();
            // Both values are sent even when only one slider moved, so listeners always get the
            // full range.
            if (ValueChanged != null) ValueChanged(minSlider.Value, maxSlider.Value);
        }
    }
}
