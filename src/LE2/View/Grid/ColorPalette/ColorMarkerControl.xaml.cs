/*
 * Shows one colour as the background of a marker placed on a canvas. It keeps that colour in both
 * RGB and HSL form: setting either property derives the other and then raises ColorChanged. A
 * start marker gets a white border and hides its delete button. Any other marker gets a black
 * border, and clicking its delete button raises Deleted with the marker as argument. Selection is
 * shown only by the visibility of a separate border.
 */
using LE.View;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LE.Model.Color;


namespace LE2.View.Grid.ColorPalette
{
    /// <summary>
    /// Interaction logic for ColorMarkerControl.xaml
    /// </summary>
    public partial class ColorMarkerControl : UserControl
    {
        public delegate void DeletedHandler(ColorMarkerControl marker);
        public delegate void ColorChangedHandler(ColorMarkerControl marker);

        public event DeletedHandler Deleted;
        public event ColorChangedHandler ColorChanged;

        /// <summary>
        /// The setter takes the colour as given, recomputes the stored HSL from its R, G and B
        /// bytes, and only then notifies listeners, so handlers see both forms in agreement.
        /// </summary>
        public Color RGB
        {
            get { return m_rgb; }
            set
            {
                rawSetRGB(value);

                float h, s, l;
                LE.Model.Color.ColorConverter.RGB2HSL(m_rgb.R, m_rgb.G, m_rgb.B, out h, out s, out l);
                this.m_hsl = new HSL(h, s, l);
                if (ColorChanged != null)
                {
                    ColorChanged(this);
                }
            }
        }

        /// <summary>
        /// The setter stores the HSL value unchanged and derives the RGB colour from it, so reading
        /// HSL afterwards returns exactly what was set rather than a value converted back from
        /// bytes.
        /// </summary>
        public HSL HSL
        {
            get { return m_hsl; }
            set
            {
                m_hsl = value;

                RGB rgb = new RGB();
                LE.Model.Color.ColorConverter.HSL2RGB(m_hsl, rgb);
                rawSetRGB(Color.FromRgb(rgb.Red, rgb.Green, rgb.Blue));
                if (ColorChanged != null)
                {
                    ColorChanged(this);
                }
            }
        }

        public bool IsStartMarker
        {
            get { return m_isStartMarker; }
            set
            {
                m_isStartMarker = value;

                Color color = m_isStartMarker ?
                    Color.FromArgb(0xff, 0xff, 0xff, 0xff) :
                    Color.FromArgb(0xff, 0x00, 0x00, 0x00);
                border.BorderBrush = new SolidColorBrush(color);

                // Start markers cannot be deleted from their own button because it is hidden for
                // them.
                deleteBtn.Visibility = value ? Visibility.Hidden : Visibility.Visible;
            }
        }

        public bool IsSelected
        {
            get { return selectedBorder.Visibility == Visibility.Visible; }
            set { selectedBorder.Visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }

        private bool m_isStartMarker;
        private HSL m_hsl = new HSL();
        private Color m_rgb;

        /// <summary>
        /// Updates the colour and the background brush without touching HSL or raising
        /// ColorChanged, so both setters can share it without converting twice or firing twice.
        /// </summary>
        private void rawSetRGB(Color rgb)
        {
            m_rgb = rgb;
            border.Background = new SolidColorBrush(m_rgb);
        }

        public ColorMarkerControl()
        {
            InitializeComponent();

            Canvas.SetLeft(this, 0);
            Canvas.SetTop(this, 0);

            // Writes the field directly, so no conversion runs and no event fires. The RGB field
            // and background are not derived from this starting value.
            m_hsl = new HSL(0, 1f, 0.5f);

            deleteBtn.Click += deleteBtn_Click;
        }

        private void deleteBtn_Click(object sender, RoutedEventArgs e)
        {
            if(Deleted!=null)
                Deleted(this);
        }
    }
}
