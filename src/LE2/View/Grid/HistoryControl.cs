/*
 * Draws a scrolling line graph of a formula's history buffer, with one point per horizontal pixel,
 * a center line and a dark gradient fading out the right side. OnRender first sizes the path's
 * segment list to the lesser of the width and the buffer length. It then draws the unfrozen path,
 * draws the grid, and calls refreshValues, which rewrites the segment points from the buffer.
 * Segments are only added in OnRender, so refreshValues does nothing before the first render or
 * without a formula. The vertical scale comes from the minimum and maximum, which are set directly
 * or taken from the formula.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using LE.Model;

using System.Windows.Threading;
using LE.View;

namespace LE2.View.Grid
{
    public class HistoryControl : Control
    {
        /// <summary>
        /// Number of consecutive samples merged into one pixel by keeping their peak; it must be at
        /// least 1, because refreshValues divides by it.
        /// </summary>
        private int m_zoomOutLevel = 1;

        private PathGeometry m_valuesPathGeometry;
        private PathFigure m_valuesPathFigure;

        private IFormula m_formula;

        private double m_minValue = -100;
        private double m_maxValue = 100;
        /// <summary>
        /// Cached max minus min, kept positive so the scaling division in refreshValues never
        /// divides by zero.
        /// </summary>
        private double m_valueSpan = 200;



        private Brush m_valueBrush;
        private Pen m_valuePen;

        static HistoryControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(HistoryControl),
                new FrameworkPropertyMetadata(typeof(HistoryControl)));
        }

  

        public HistoryControl()
        {
            this.SnapsToDevicePixels = true;

            // Brush and pen never change after construction, so they are frozen.
            m_valueBrush = new SolidColorBrush(Color.FromArgb(0xB4, 0xff, 0xff, 0xff));
            m_valueBrush.Freeze();

            m_valuePen = new Pen(m_valueBrush, 1);
            m_valuePen.Freeze();

            m_valuesPathGeometry = new PathGeometry();
            m_valuesPathGeometry.FillRule = System.Windows.Media.FillRule.Nonzero;
            m_valuesPathGeometry.Figures = new PathFigureCollection();

            // The path is open and holds one LineSegment per displayed pixel;
            // resizeValuesPathGeometry adds or removes segments, and refreshValues moves their
            // points.
            m_valuesPathFigure = new PathFigure();
            m_valuesPathFigure.IsClosed = false;
            m_valuesPathGeometry.Figures.Add(m_valuesPathFigure);
        }

        /// <summary>
        /// Binds this instance to a formula. The displayed range adapts to the formula's minimum and maximum.
        /// </summary>
        public void setFormula(IFormula formula)
        {
            if (formula == null)
            {
                return;
            }

            m_formula = formula;

            // A minimum of Double.MinValue is treated as no declared range, and the code falls
            // back to -100..100.
            if (formula.Minimum != Double.MinValue)
            {
                setMinMax(formula.Minimum, formula.Maximum);
            }
            else
            {
                setMinMax(-100, 100);
            }

            InvalidateVisual();
        }

        public int ZoomOutLevel
        {
            get { return m_zoomOutLevel; }
            set { m_zoomOutLevel = value; }
        }

        public void setMinMax(double min, double max)
        {
            m_minValue = min;
            m_maxValue = max;

            m_valueSpan = max - min;
            // A zero or inverted range, e.g. min 5 and max 5, uses a span of 1 so the pixel
            // mapping stays finite; samples are still clamped to min and max.
            if (m_valueSpan <= 0)
            {
                m_valueSpan = 1;
            }
        }
        public double MinimumValue
        {
            get { return m_minValue; }
            // Each bound setter passes the other bound unchanged, so the span is recomputed.
            set { setMinMax(value, MaximumValue); }
        }
        public double MaximumValue
        {
            get { return m_maxValue; }
            set { setMinMax(MinimumValue, value); }
        }

    
        /// <summary>
        /// This method is called at each rendering pass.
        /// It is using the latest formula values to update the history
        /// visual line using the rendering width to adapt the number of visible samples.
        /// </summary>
        public void refreshValues()
        {
            // No segments means no render has sized the path yet, or the buffer is empty, which
            // would also break the modulo below.
            if (m_formula == null || m_valuesPathFigure.Segments.Count == 0)
            {
                return;
            }

            int width = (int)RenderSize.Width;
            int height = (int)RenderSize.Height;

            double[] buffer = m_formula.History;

            // We display one value per horizontal pixel, except if the number of samples is too big.
            // In that case we have to zoom out.
            int horizontalCount = Math.Min(width, buffer.Length/ ZoomOutLevel);

            // horizontalCount is at most the segment count, so every index written below exists.
            // startIndex steps back width times zoom samples from HistoryFirstIndex + length - 1,
            // is clamped at 0, then is rounded down to a multiple of the zoom; e.g. zoom 2, width
            // 100, length 500, first index 0 gives 299, then 298.
            int zoomOut = ZoomOutLevel;
            int startIndex = Math.Max(0, m_formula.HistoryFirstIndex + buffer.Length - 1 - width * zoomOut);
            startIndex = (startIndex / ZoomOutLevel) * ZoomOutLevel;

            int horizontalIndex = 0;

            // Points span from y 0 at the maximum to y height - 2 at the minimum.
            int valueSpan = height - 2;
            int value = 0;

            double peak = double.MinValue;
            int avgIndex = 0;
            for (int i = startIndex; horizontalIndex < horizontalCount; i++)
            {
                // Wraps the index, so reading can begin past the end and continues from index 0
                // after the last element.
                i %= buffer.Length;
                double v = buffer[i];
                
                if (v < m_minValue)
                {
                    v = m_minValue;
                }
                else if (v > m_maxValue)
                {
                    v = m_maxValue;
                }

                // Tracks the largest clamped sample of each group of zoomOut samples; a group is
                // plotted only once it is complete.
                avgIndex++;
                if (v > peak) peak = v;
                if (avgIndex == zoomOut)
                {
                    // Maps the peak so the maximum lands at y 0 and the minimum at valueSpan; e.g.
                    // height 52, range -100..100 and peak 0 give 50 - (100 / 200) * 50 = 25.
                    value = valueSpan - (int)(((peak - m_minValue)/m_valueSpan) * valueSpan);

                    (m_valuesPathFigure.Segments[horizontalCount - horizontalIndex - 1] as LineSegment).Point
                        = new Point(horizontalCount - horizontalIndex - 1, value);
                    // Resets for the next group, which is written one pixel left of this one; the
                    // first group read fills the rightmost point.
                    peak = double.MinValue;
                    avgIndex = 0;
                    horizontalIndex++;
                }
            }

            // The start point takes the height of the last group written, which sits at x 0; if no
            // group was written it is (0, 0).
            m_valuesPathFigure.StartPoint = new Point(0, value);


        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // The segment count depends on the width, so a size change needs a new OnRender.
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {

            int width = (int)RenderSize.Width;
            int height = (int)RenderSize.Height;

            // Must run before refreshValues, which writes into the segments created here.
            resizeValuesPathGeometry(width, height);

            // The geometry is drawn before its points are updated; it is not frozen, so WPF shows
            // the later edits.
            drawingContext.DrawGeometry(null, m_valuePen, m_valuesPathGeometry);

            renderGrid(drawingContext);

            refreshValues();
        }

        /// <summary>
        /// Renders the grid (horizontal center line + fade out to black).
        /// </summary>
        private void renderGrid(DrawingContext drawingContext)
        {

            double posY = RenderSize.Height / 2;

            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(0x50, 0x00, 0x00, 0x00));
            brush.Freeze();

            // The half-height line is drawn only when the range reaches below zero.
            if (m_minValue < 0)
            {

                Pen pen = new Pen(brush, 1);
                pen.Freeze();
                drawingContext.DrawLine(pen, new Point(0, posY), new Point(RenderSize.Width, posY));
            }


            // Fades from transparent at 65% of the width to near-black at the right edge; the
            // rectangle overhangs the control by 5 pixels above and 2 below.
            LinearGradientBrush gradientBrush = new LinearGradientBrush(
                Color.FromArgb(0x00, 0x16, 0x16, 0x16), Color.FromArgb(0xFF, 0x07, 0x07, 0x07),
                            new System.Windows.Point(0.65, 0), new System.Windows.Point(1, 0));

            gradientBrush.Freeze();
            drawingContext.DrawRectangle(gradientBrush, null, new Rect(0, -5, RenderSize.Width, RenderSize.Height + 7));
        }

        private void resizeValuesPathGeometry(int width, int height)
        {

            int range = 0;
            if (m_formula != null)
            {
                double[] buffer = m_formula.History;
                // One segment per pixel, but never more segments than samples.
                range = Math.Min(width, buffer.Length);
            }

            if (m_valuesPathFigure.Segments.Count < range)
            {
                for (int i = m_valuesPathFigure.Segments.Count; i < range; i++)
                {
                    m_valuesPathFigure.Segments.Add(new LineSegment(new Point(i, 0), true));
                }



            }
            else
            {
                // Surplus segments are removed from the end, so the remaining points are kept
                // until refreshValues rewrites them.
                int count = m_valuesPathFigure.Segments.Count - range;
                for (int i = 0; i < count; i++)
                {
                    m_valuesPathFigure.Segments.RemoveAt(m_valuesPathFigure.Segments.Count - 1);
                }
            }
        }

    }
}
