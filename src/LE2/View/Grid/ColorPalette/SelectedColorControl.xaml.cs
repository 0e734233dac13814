/*
 * Shows the marker selected in a HueSaturationCircle as a swatch with hue, saturation, luminance
 * and red, green, blue number boxes, and writes edits back to that marker. setCircle must be
 * called first; after that, each MarkerSelected switches which marker's ColorChanged event is
 * followed. An edit in one group of boxes is converted to the other model, copied into the other
 * group, and pushed to the circle through setMarkerHSL. m_isUpdateSuspended breaks the cycle
 * between box changes and marker changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LE.Model.Color;
using ColorConverter = LE.Model.Color.ColorConverter;

namespace LE2.View.Grid.ColorPalette
{
    public partial class SelectedColorControl : UserControl
    {
        private ColorMarkerControl m_selectedMarker;
        /// <summary>
        /// Set while this control writes to the boxes or the marker, so that the ValueChanged and
        /// ColorChanged events raised by those writes are ignored rather than fed back.
        /// </summary>
        private bool m_isUpdateSuspended = false;
        private HueSaturationCircle m_circle;

        public event EventHandler<HSL> AddToFavorite;

        public SelectedColorControl()
        {
            InitializeComponent();

            hueBox.ValueChanged += colorBox_ValueChanged;
            saturationBox.ValueChanged += colorBox_ValueChanged;
            intensityBox.ValueChanged += colorBox_ValueChanged;
            redBox.ValueChanged += colorBox_ValueChanged;
            greenBox.ValueChanged += colorBox_ValueChanged;
            blueBox.ValueChanged += colorBox_ValueChanged;
            addTofavoriteBtn.Click += AddTofavoriteBtn_Click;
        }

        private void AddTofavoriteBtn_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is raised while no marker is selected.
            if (m_selectedMarker != null)
                AddToFavorite?.Invoke(this, m_selectedMarker.HSL);
        }

        public void setCircle(HueSaturationCircle circle)
        {
            m_circle = circle;
            m_circle.MarkerSelected += m_circle_MarkerSelected;
        }

        private void m_circle_MarkerSelected(ColorMarkerControl marker)
        {
            // The previous marker is unhooked so that only the selected one updates the boxes.
            if (m_selectedMarker != null)
                m_selectedMarker.ColorChanged -= m_selectedMarker_ColorChanged;

            m_selectedMarker = marker;
            m_selectedMarker.ColorChanged += m_selectedMarker_ColorChanged;
            refreshSelected();
        }

        private void refreshSelected()
        {
            refreshColorBox();
            refreshHSL(m_selectedMarker.HSL);
            refreshRGB(m_selectedMarker.RGB);
        }

        private void refreshColorBox()
        {
            colorBox.Background = new SolidColorBrush(m_selectedMarker.RGB);
        }

        private void refreshHSL(HSL hsl)
        {
            m_isUpdateSuspended = true;
            hueBox.Value = (decimal)hsl.Hue;
            // Saturation and luminance run from 0 to 1 but are shown as percentages, so 0.75 shows
            // as 75; colorBox_ValueChanged divides by 100 to go back.
            saturationBox.Value = (decimal)hsl.Saturation * 100;
            intensityBox.Value = (decimal)hsl.Luminance * 100;
            m_isUpdateSuspended = false;
        }

        private void refreshRGB(Color rgb)
        {
            m_isUpdateSuspended = true;
            redBox.Value = rgb.R;
            greenBox.Value = rgb.G;
            blueBox.Value = rgb.B;
            m_isUpdateSuspended = false;
        }   

        private void m_selectedMarker_ColorChanged(ColorMarkerControl marker)
        {
            if (m_isUpdateSuspended)
                return;

            refreshSelected();
        }

        private void colorBox_ValueChanged(NumericEntryControl control)
        {
            if (m_isUpdateSuspended)
                return;

            HSL hsl;
            if (control == hueBox || control == saturationBox  || control == intensityBox)
            {
                // Hue is used as entered; only saturation and luminance are scaled back from
                // percentages.
                hsl = new HSL((float)hueBox.Value, (float)saturationBox.Value / 100, (float)intensityBox.Value / 100);
                var rgb = new LE.Model.Color.RGB();
                ColorConverter.HSL2RGB(hsl, rgb);
                refreshRGB(Color.FromRgb(rgb.Red, rgb.Green, rgb.Blue));
            }
            else 
            {
                float _h;
                float _s;
                float _l;

                ColorConverter.RGB2HSL((byte)redBox.Value, (byte)greenBox.Value, (byte)blueBox.Value, out _h, out _s, out _l);
                hsl = new HSL(_h, _s, _l);
                refreshHSL(hsl);
            }
            
            // With no marker selected, the boxes still convert between the two models, but nothing
            // is written back.
            if (m_selectedMarker == null)
                return;

            // Suspending here ignores the marker's ColorChanged echo, which would otherwise
            // rewrite the boxes from the marker's stored values while the user is editing.
            m_isUpdateSuspended = true;
            m_circle.setMarkerHSL(m_selectedMarker, hsl);
            m_isUpdateSuspended = false;

            refreshColorBox();
        }
    }
}
