/*
 * Draws one band of a sound spectrum as a vertical bar: a gradient bitmap clipped from the bottom
 * up to the instant level, a line at the average level, and overlays for star, hover and
 * selection. The constructor either takes a ready bitmap or builds one with createBackgroundImage,
 * and BackgroundImage exposes it so it can be passed into the constructor of another band.
 * setValue stores the levels and asks for a redraw, and OnRender reads them. Mouse enter and leave
 * set the hover flag, which gates both the hover overlay and tooltip updates.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using LE.Model;
using System.Windows.Media.Imaging;
using LE.View;
using System.Globalization;

namespace LE2.View.Inputs
{
    public class SoundSpectrumBandControl : FrameworkElement
    {
        /// <summary>
        /// Gradient bitmap drawn under the clip in OnRender; it is either the one passed to the
        /// constructor or the one built by createBackgroundImage, and it is frozen when built here.
        /// </summary>
        private BitmapSource m_cachedImage = null;
        private bool m_selected = false;
        private Brush m_hoverBrush;
        private Brush m_selectedBrush;
        private Brush m_backBrush;
        private Pen m_avgPen;
        /// <summary>
        /// Area used for every full-band drawing. It is sized from the constructor arguments, not
        /// from RenderSize, so it does not follow later layout changes.
        /// </summary>
        private Rect m_rect = new Rect(0, 0, 0, 0);
        /// <summary>
        /// Levels on a 0 to 100 input range, passed through Constants.scale to get pixel heights in
        /// OnRender.
        /// </summary>
        private double m_instant = 0;
        private double m_avg = 0;
        private bool m_isStar = false;
        private string m_name = "";
        private bool m_isMouseHover = false;
        private int m_bandIndex = 0;

        static SoundSpectrumBandControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SoundSpectrumBandControl), new FrameworkPropertyMetadata(typeof(SoundSpectrumBandControl)));
        }

        /// <summary>
        /// FindResource throws if a key is missing. The "as" casts give null if a resource has
        /// another type.
        /// </summary>
        public SoundSpectrumBandControl(int bandIndex, double width, double height, BitmapSource backgroundImage)
        {
            SnapsToDevicePixels = true;

            m_backBrush = FindResource("TransparentBrush") as Brush;
            m_avgPen = FindResource("SoundSpectrumAvgPen") as Pen;
            m_hoverBrush = FindResource("TransparentWhiteBrush") as Brush;
            m_selectedBrush = FindResource("SoundSpectrumSelectedBrush") as Brush;
            m_bandIndex = bandIndex;
            // The default name is one-based, so index 0 becomes "Band 1".
            setName(string.Format("Band {0}", m_bandIndex + 1));

            ViewConstants.configureInstantValueToolTip(this);
            ToolTipService.SetHasDropShadow(this, false);

            Width = width;
            Height = height;

            // A supplied bitmap still needs m_rect set, because OnRender draws into m_rect and a
            // zero-size rect would show nothing.
            m_cachedImage = backgroundImage;
            if (m_cachedImage == null)
                createBackgroundImage(width, height);
            else
                m_rect = new Rect(0, 0, width, height);
        }

        public void setName(string name)
        {
            m_name = name;
        }

        public BitmapSource BackgroundImage
        {
            get { return m_cachedImage; }
        }

        private void createBackgroundImage(double width,double height)
        {
            m_rect = new Rect(0, 0, width, height);

            GradientStopCollection horizontalStops = new GradientStopCollection();
            horizontalStops.Add(new GradientStop(Colors.Black, 0.0));
            horizontalStops.Add(new GradientStop(Colors.Black, 0.3));
            horizontalStops.Add(new GradientStop(Colors.White, 0.6));
            horizontalStops.Add(new GradientStop(Colors.Black, 0.7));
            horizontalStops.Add(new GradientStop(Colors.Black, 1.0));
            // An angle of 0 runs the gradient left to right: dark edges with a white highlight at
            // 0.6. An opacity of 0.2 makes it a faint sheen over the colour.
            LinearGradientBrush fillHorizontalBrush = new LinearGradientBrush(horizontalStops, 0);
            fillHorizontalBrush.Opacity = 0.2;
            fillHorizontalBrush.Freeze();

            GradientStopCollection verticalStops = new GradientStopCollection();
            verticalStops.Add(new GradientStop(Colors.Red, 0));
            verticalStops.Add(new GradientStop(Colors.Firebrick, 0.2));
            verticalStops.Add(new GradientStop(Colors.Yellow, 0.5));
            verticalStops.Add(new GradientStop(Colors.Chartreuse, 0.7));
            verticalStops.Add(new GradientStop(Colors.Green, 1));
            // An angle of 90 runs top to bottom, so red sits at the top of the bar and green at
            // the bottom.
            LinearGradientBrush fillVerticalBrush = new LinearGradientBrush(verticalStops, 90);
            fillVerticalBrush.Freeze();

            m_cachedImage = null;
            // Both layers are flattened into one bitmap, so each render draws a single image
            // instead of two gradients.
            BitmapSource bitmap = ViewConstants.createBitmap(m_rect.Width, m_rect.Height, (DrawingContext drawingContext) =>
            {
                drawingContext.DrawRectangle(fillVerticalBrush, null, m_rect);
                drawingContext.DrawRectangle(fillHorizontalBrush, null, m_rect);
            });
            bitmap.Freeze();
            m_cachedImage = bitmap;
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            m_isMouseHover = true;
            updateToolTip();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            m_isMouseHover = false;
        }

        /// <summary>
        /// Setting this does not redraw, so the selection overlay only appears on the next render,
        /// such as the one queued by the next setValue.
        /// </summary>
        public bool Selected
        {
            get { return m_selected; }
            set { m_selected = value; } // no invalidation
        }

        public int Index
        {
            get { return m_bandIndex; }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // instantPos is the filled height measured from the bottom. The average is turned into
            // a y coordinate from the top by subtracting it from the height, because WPF y grows
            // downward.
            double instantPos = Constants.scale(m_instant, 0, 100.0, 0, RenderSize.Height);
            double avgPos = RenderSize.Height-Constants.scale(m_avg, 0, 100.0, 0, RenderSize.Height);

            drawingContext.DrawRectangle(m_backBrush, null, m_rect);

            // The clip covers only the bottom instantPos pixels. For example, height 200 and
            // instantPos 60 give a clip from y 140 to 200.
            Rect cliprect = new Rect(0, RenderSize.Height - instantPos, RenderSize.Width, instantPos);
            drawingContext.PushClip(new RectangleGeometry(cliprect));
            drawingContext.DrawImage(m_cachedImage, m_rect);
            drawingContext.Pop();

            drawingContext.DrawLine(m_avgPen, new Point(0,avgPos), new Point(RenderSize.Width, avgPos));

            // A star reuses the hover brush but lights only the filled part under the clip.
            if (m_isStar)
                drawingContext.DrawRectangle(m_hoverBrush, null, cliprect);

            if (m_isMouseHover)
                drawingContext.DrawRectangle(m_hoverBrush, null, m_rect);

            // Drawn last, so selection sits on top of hover and star.
            if (Selected)
                drawingContext.DrawRectangle(m_selectedBrush, null, m_rect);
        }

        /// <summary>
        /// The tooltip is refreshed here as well, so a hovered band shows the new average while the
        /// mouse stays still.
        /// </summary>
        public void setValue(double instant, double avg, bool isStar)
        {
            m_instant = instant;
            m_avg = avg;
            m_isStar = isStar;
            InvalidateVisual();
            updateToolTip();
        }

        /// <summary>
        /// The tooltip is rebuilt only while hovered, so bands under no pointer skip the formatting
        /// on each setValue. The invariant culture keeps a period as the decimal separator on every
        /// locale.
        /// </summary>
        void updateToolTip()
        {
            if (m_isMouseHover)
            {
                string s = string.Format(CultureInfo.InvariantCulture, "{0}\ravg {1:0.00}%", m_name, Constants.scale(m_avg,0,100,0,100));
                ToolTip = s;
            }
        }
    }
}
