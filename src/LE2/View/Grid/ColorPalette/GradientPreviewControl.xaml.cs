/*
 * Draws a list of HSL colors as a gradient into an image sized to the control. A WPF writeable
 * bitmap's back buffer is wrapped by a System.Drawing bitmap, so GDI+ line drawing writes straight
 * into the pixels WPF displays, bracketed by Lock, AddDirtyRect and Unlock. Any change to the
 * colors, the spacing and snapping flags or the orientation redraws at once. The bitmaps are
 * created lazily at the current render size and released when the control is hidden or resized.
 * Multi-color gradients are sampled through a SuperColor, one line per pixel column or row.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LE.Model.Color;
using System.Drawing;
using System.Drawing.Imaging;
using LE2.Model.ColorPalette;

namespace LE2.View.Grid.ColorPalette
{
    /// <summary>
    /// Interaction logic for GradientPreviewControl.xaml
    /// </summary>
    public partial class GradientPreviewControl : UserControl
    {
        /// <summary>
        /// Registered in the static constructor; defaults are an empty color array, false, false
        /// and Horizontal.
        /// </summary>
        public static readonly DependencyProperty GradientColorsProperty;
        public static readonly DependencyProperty EquidistantColorsProperty;
        public static readonly DependencyProperty OrientationProperty;
        public static readonly DependencyProperty SnapTransitionsProperty;

        private MyWriteableBitmap m_gradientBitmap;
        /// <summary>
        /// Shares memory with the writeable bitmap's back buffer in premultiplied 32-bit ARGB, so
        /// no pixel copy is needed after drawing.
        /// </summary>
        private System.Drawing.Bitmap m_gradientBitmapBuffer;
        private System.Drawing.Graphics m_gradientBitmapBufferGraphics;

        static GradientPreviewControl() {
            GradientColorsProperty = DependencyProperty.Register("GradientColors", typeof(IList<HSL>), typeof(GradientPreviewControl), new PropertyMetadata(new HSL[0], onGradientColorsChanged));
            EquidistantColorsProperty = DependencyProperty.Register("EquidistantColors", typeof(bool), typeof(GradientPreviewControl), new PropertyMetadata(false, onEquidistantColorsChanged));
            SnapTransitionsProperty = DependencyProperty.Register("SnapTransitions", typeof(bool), typeof(GradientPreviewControl), new PropertyMetadata(false, onSnapTransitionsChanged));
            OrientationProperty = DependencyProperty.Register("Orientation", typeof(System.Windows.Controls.Orientation), typeof(GradientPreviewControl), new PropertyMetadata(System.Windows.Controls.Orientation.Horizontal, onOrientationChanged));
        }

        /// <summary>
        /// The constructor replaces this with one color, so a solid fill is shown before
        /// GradientColors is ever set.
        /// </summary>
        private HSL[] m_colors = new HSL[0];

        public GradientPreviewControl()
        {
            InitializeComponent();
            m_colors = new HSL[1];
            m_colors[0] = new HSL(0, 1, 0.5f);
            IsVisibleChanged += GradientPreviewControl_IsVisibleChanged;
        }

        public IList<HSL> GradientColors {
            get {
                return this.GetValue(GradientColorsProperty) as IList<HSL>;
            }
            set {
                this.SetValue(GradientColorsProperty, value);
            }
        }

        public bool EquidistantColors {
            get {
                return (bool)this.GetValue(EquidistantColorsProperty);
            }
            set {
                this.SetValue(EquidistantColorsProperty, value);
            }
        }

        public bool SnapTransitions {
            get {
                return (bool)this.GetValue(SnapTransitionsProperty);
            }
            set {
                this.SetValue(SnapTransitionsProperty, value);
            }
        }

        public System.Windows.Controls.Orientation Orientation {
            get {
                return (System.Windows.Controls.Orientation)this.GetValue(OrientationProperty);
            }
            set {
                this.SetValue(OrientationProperty, value);
            }
        }

        private static void onGradientColorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var self = d as GradientPreviewControl;
            if (self == null) { return; }
            // Copies the list to a new array, so later changes to the caller's list do not alter
            // what is drawn.
            self.onGradientColorsChanged(e.NewValue == null ? null : (e.NewValue as IList<HSL>).ToArray());
        }

        private static void onEquidistantColorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var self = d as GradientPreviewControl;
            if (self == null) { return; }
            self.updateGradient();
        }

        private static void onSnapTransitionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var self = d as GradientPreviewControl;
            if (self == null) { return; }
            self.updateGradient();
        }

        private static void onOrientationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var self = d as GradientPreviewControl;
            if (self == null) { return; }
            self.updateGradient();
        }

        /// <summary>
        /// A null or empty list is ignored and the previous colors stay, so the empty default never
        /// clears the preview.
        /// </summary>
        private void onGradientColorsChanged(HSL[] colors) {
            if (colors == null || colors.Length == 0) { return; }
            m_colors = colors;
            updateGradient();
        }


        /// <summary>
        /// Showing redraws; hiding frees the bitmaps, which are rebuilt on the next draw.
        /// </summary>
        private void GradientPreviewControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (this.IsVisible) {
                updateGradient();
            }
            else {
                releaseBitmaps();
            }
        }

        /// <summary>
        /// m_gradientBitmap serves as the marker of whether all three objects exist; the Graphics
        /// is disposed before the bitmap it draws on.
        /// </summary>
        private void releaseBitmaps() {
            if (m_gradientBitmap != null) {
                m_gradientBitmapBufferGraphics.Dispose();
                m_gradientBitmapBuffer.Dispose();
                m_gradientBitmap = null;
                gradientImg.Source = null;
            }
        }

        /// <summary>
        /// A resize drops bitmaps sized for the old dimensions; zero width is skipped so no empty
        /// bitmap is created.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
            base.OnRenderSizeChanged(sizeInfo);
            if (sizeInfo.NewSize.Width == 0) {
                return;
            }
            releaseBitmaps();
            updateGradient();
        }


        /// <summary>
        /// Returns on a zero size, and creates the bitmaps on demand with the size truncated to
        /// whole pixels, e.g. 120.6 becomes 120.
        /// </summary>
        private void updateGradient() {
            if (this.RenderSize.Width == 0 || this.RenderSize.Height == 0) {
                return;
            }
            if (m_gradientBitmap == null) {
                m_gradientBitmap = new MyWriteableBitmap((int)this.RenderSize.Width, (int)this.RenderSize.Height);
                m_gradientBitmapBuffer = new Bitmap(m_gradientBitmap.Bitmap.PixelWidth, m_gradientBitmap.Bitmap.PixelHeight, m_gradientBitmap.Bitmap.BackBufferStride, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, m_gradientBitmap.Bitmap.BackBuffer);
                m_gradientBitmapBufferGraphics = System.Drawing.Graphics.FromImage(m_gradientBitmapBuffer);
                gradientImg.Source = m_gradientBitmap.Bitmap;
            }
            // The back buffer must be locked while GDI+ writes into it; the full-area dirty
            // rectangle makes WPF re-present the new pixels on Unlock.
            m_gradientBitmap.Bitmap.Lock();
            drawGradient(m_gradientBitmapBufferGraphics, m_gradientBitmap.Width, m_gradientBitmap.Height, m_colors.ToArray());
            m_gradientBitmap.Bitmap.AddDirtyRect(new Int32Rect(0, 0, m_gradientBitmap.Width, m_gradientBitmap.Height));
            m_gradientBitmap.Bitmap.Unlock();
        }

        private void drawGradient(Graphics g, int width, int height, HSL[] colors) {
            var rgb = new RGB();
            // A single color is a solid fill, and no SuperColor is built.
            if (colors.Length == 1) {
                LE.Model.Color.ColorConverter.HSL2RGB(colors[0], rgb);
                g.FillRectangle(new SolidBrush(System.Drawing.Color.FromArgb(rgb.Red, rgb.Green, rgb.Blue)), new System.Drawing.Rectangle(0, 0, width, height));
                return;
            }
            var sc = new SuperColor();
            sc.EquidistantColors = EquidistantColors;
            sc.SnapTransitions = SnapTransitions;
            sc.Colors = colors;

            // Horizontal runs i from 0 to width - 1, giving positions from 0 up to just below 1.
            // Vertical runs i from height down to 1, giving positions from 1 down to just above 0.
            int posStart = 0, posEnd = 0, direction = 1, span = 1;
            if (Orientation == System.Windows.Controls.Orientation.Horizontal) {
                posStart = 0;
                posEnd = width;
                direction = 1;
                span = width;
            }
            else {

                posStart = height;
                posEnd = 0;
                direction = -1;
                span = height;
            }

            var hsl = new HSL();
            // Each step samples hue, saturation and luminance at pos and draws one line across the
            // full other dimension.
            for (int i = posStart; i != posEnd; i += direction) {
                double pos = (double)i / span;
                hsl.Hue = (float)sc.hueAt(pos);
                hsl.Saturation = (float)sc.saturationAt(pos);
                hsl.Luminance = (float)sc.intensityAt(pos);
                LE.Model.Color.ColorConverter.HSL2RGB(hsl, rgb);
                int x0, y0, x1, y1;
                if (Orientation == System.Windows.Controls.Orientation.Horizontal) {
                    x0 = x1 = i;
                    y0 = 0;
                    y1 = height - 1;
                }
                else {
                    x0 = 0;
                    // Flips the row so the gradient starts at the bottom: with height 100, i = 100
                    // (pos 1.0) lands on row 0 and i = 1 (pos 0.01) lands on row 99.
                    y0 = y1 = span - i;
                    x1 = width - 1;
                }
                g.DrawLine(new System.Drawing.Pen(System.Drawing.Color.FromArgb(rgb.Red, rgb.Green, rgb.Blue)), x0, y0, x1, y1);
            }
        }
    }
}
