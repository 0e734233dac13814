/*
 * Draws one receptor of a fixture on a WPF canvas as a small cell and keeps that cell in step with
 * the fixture's live attribute values. The constructor looks up the matching color output and the
 * pan, tilt, iris, dimmer, shutter and color-wheel attributes. init then builds shapes for
 * whichever of these were found, hooks the resize and move events, and places the shapes. On each
 * frame the caller runs fetchValues, which copies model values into cached fields and bumps a
 * change counter, and then refreshValues, which redraws only when that counter or the intensity
 * multiplier has moved. Any repositioning forces the next redraw, and onDelete removes the shapes
 * and unhooks the events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Controls;
using LE2.Model.Grid;
using LE.Model.Fixtures;
using LE2.Model.Fixtures;

namespace LE2.View.Grid.Monitor
{
    public class MonitorReceptorControl
    {
        /// <summary>
        /// Only stores its inputs and resolves attributes. No shapes exist until init runs, so
        /// IsOnlyALed and IsSomethingMonitorable can be called first.
        /// </summary>
        public MonitorReceptorControl(Receptor receptor, Canvas canvas, int simulationWidth, int simulationHeight, int simulationOffsetX, int simulationOffsetY)
        {
            m_receptor = receptor;
            m_canvas = canvas;
            m_simulationWidth = simulationWidth;
            m_simulationHeight = simulationHeight;
            m_simulationOffsetX = simulationOffsetX;
            m_simulationOffsetY = simulationOffsetY;
            initFixtureAttributes();
        }

        /// <summary>
        /// Returns true when the receptor has a color output or a dimmer and has none of shutter,
        /// tilt, pan, iris or color wheel. Only then are the evaluator and dimmer handed out;
        /// otherwise both out parameters are null. A receptor with only a dimmer returns true with
        /// a null evaluator.
        /// </summary>
        public bool IsOnlyALed(out ColorOutputEvaluator colorEvaluator, out LE.Model.Fixtures.Attribute whiteAttribute)
        {
            colorEvaluator = null;
            whiteAttribute = null;
            if (m_colorOutput == null && m_dimmerAttribute == null)
            {
                return false;
            }
            if (m_shutterAttribute != null || m_tiltAttribute != null || m_panAttribute != null || m_irisAttribute != null || m_colorWheelAttribute != null)
            {
                return false;
            }
            colorEvaluator = m_colorOutput;
            whiteAttribute = m_dimmerAttribute;

            return true;
        }
        /// <summary>
        /// True when at least one of the seven looked-up sources was found; false means init would
        /// create no shapes.
        /// </summary>
        public bool IsSomethingMonitorable()
        {
            if (m_colorOutput != null || m_dimmerAttribute != null || m_shutterAttribute != null || m_tiltAttribute != null || m_panAttribute != null || m_irisAttribute != null || m_colorWheelAttribute != null)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Must run once before the per-frame calls and before onDelete, which undoes these two
        /// subscriptions.
        /// </summary>
        public void init()
        {
            m_canvas.SizeChanged += m_canvas_SizeChanged;
            m_receptor.PositionChanged += m_receptor_PositionChanged;

            initUIElements();
            updatePosition();
        }
        /// <summary>
        /// Called when the simulated grid changes size or origin; the cell is laid out again at
        /// once with the new scale.
        /// </summary>
        public void setSimulationDimensions(int width, int height, int simulationOffsetX, int simulationOffsetY)
        {
            m_simulationWidth = width;
            m_simulationHeight = height;
            m_simulationOffsetX = simulationOffsetX;
            m_simulationOffsetY = simulationOffsetY;
            updatePosition();
        }
        /// <summary>
        /// Shapes that were never created stay null and are skipped. The fill brush may belong to
        /// the iris ellipse, so removing the ellipse also removes the colored fill.
        /// </summary>
        public void onDelete()
        {
            if (m_colorElement != null)
            {
                m_canvas.Children.Remove(m_colorElement);
            }
            if (m_panElement != null)
            {
                m_canvas.Children.Remove(m_panElement);
            }
            if (m_tiltElement != null)
            {
                m_canvas.Children.Remove(m_tiltElement);
            }
            if (m_irisElement != null)
            {
                m_canvas.Children.Remove(m_irisElement);
            }

            m_canvas.SizeChanged -= m_canvas_SizeChanged;
            m_receptor.PositionChanged -= m_receptor_PositionChanged;
        }
        /// <summary>
        /// Uses the default threshold of 0.5 for iris, dimmer and shutter; pan and tilt pass 0.1
        /// instead.
        /// </summary>
        private bool computeNeedToUpdate(ref double curValue, double newValue)
        {
            return computeNeedToUpdate(ref curValue, newValue, 0.5);
        }
        /// <summary>
        /// Stores newValue into curValue only when it differs by more than delta, so small jitter
        /// never causes a redraw and the cache keeps the last accepted value. Example: cached 50
        /// and new 50.3 with delta 0.5 gives false and keeps 50; new 50.6 gives true and stores
        /// 50.6. The caches start at double.MinValue, so the first call always accepts.
        /// </summary>
        private bool computeNeedToUpdate(ref double curValue, double newValue, double delta)
        {
            if (Math.Abs(newValue - curValue) > delta)
            {
                curValue = newValue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the current model values into the cached fields without touching any shape. It
        /// increments m_updateCounter once if any value changed enough, which is what makes the
        /// next refreshValues redraw.
        /// </summary>
        public void fetchValues()
        {
            bool updateNeeded = false;
            if (m_irisAttribute != null)
            {
                updateNeeded |= computeNeedToUpdate(ref m_irisValue, m_irisAttribute.Value);
            }
            // Color, dimmer and shutter are read only when a fill brush exists, which is the case
            // when a color output, dimmer or color wheel was found.
            if (m_colorElementBrush != null)
            {
                bool colorFound = false;
                if (m_colorWheelAttribute != null)
                {
                    // Picks the wheel range for the current value; no matching range or a
                    // transparent one counts as no slot color.
                    Color newColor = m_colorWheelAttribute.OutputRangeEvaluator.findBestRangeForValue(m_colorWheelAttribute.Value)?.Color ?? Colors.Transparent;
                    if (newColor != Colors.Transparent)
                    {
                        colorFound = true;
                        LE.Model.Color.RGB newRGB = new LE.Model.Color.RGB( newColor.R, newColor.G, newColor.B);
                        if (!m_colorValue.Equals(newRGB))
                        {
                            updateNeeded = true;
                            m_colorValue.copy(newRGB);
                        }
                    }
                    else
                    {
                        // With no slot color the cell falls back to white, but colorFound stays
                        // false, so a color output, if present, overrides the white below.
                        LE.Model.Color.RGB newRGB = new LE.Model.Color.RGB(255, 255, 255);
                        if (!m_colorValue.Equals(newRGB))
                        {
                            updateNeeded = true;
                            m_colorValue.copy(newRGB);
                        }
                    }
                    
                }
               
                if (!colorFound && m_colorOutput != null && !m_colorValue.Equals(m_colorOutput.Color))
                {
                    updateNeeded = true;
                    m_colorValue.copy(m_colorOutput.Color);
                }
                if (m_dimmerAttribute != null)
                {
                    updateNeeded |= computeNeedToUpdate(ref m_dimmerValue, m_dimmerAttribute.Value);
                }
                if (m_shutterAttribute != null)
                {
                    updateNeeded |= computeNeedToUpdate(ref m_shutterValue, m_shutterAttribute.Value);
                }
            }
            if (m_panElement != null)
            {
                // Converts the monitor offset from degrees into the attribute's percent units. For
                // example, 90 degrees on a LogicalMaximum of 540 adds 16.67, so the arm is drawn
                // turned by that fixed amount.
                double offsetValue = (m_panAttribute.MonitorOffsetDegrees / m_panAttribute.LogicalMaximum) * 100;
                updateNeeded |= computeNeedToUpdate(ref m_panValue, m_panAttribute.Value + offsetValue, 0.1);
            }
            if (m_tiltElement != null)
            {
                updateNeeded |= computeNeedToUpdate(ref m_tiltValue, m_tiltAttribute.Value, .1);
            }
            if (updateNeeded)
            {
                ++m_updateCounter;
            }
        }

        /// <summary>
        /// Pushes the cached values onto the shapes. It returns at once when nothing was fetched
        /// since the last redraw and the intensity multiplier is unchanged, so it is cheap to call
        /// every frame.
        /// </summary>
        public void refreshValues(double intensityMult)
        {
            if (m_curUpdateIndex == m_updateCounter && intensityMult == m_lastIntensityMult)
            {
                return;
            }
            m_curUpdateIndex = m_updateCounter;
            m_lastIntensityMult = intensityMult;

            if (m_irisElement != null)
            {
                // The iris percentage is scaled between 0 and the cell width, then the ellipse is
                // recentered by half the size difference.
                double irisSize = LE.Model.Constants.scaleFromPercentRange(m_irisValue, 0, m_rect.Width);
                m_irisElement.Width = irisSize;
                m_irisElement.Height = irisSize;

                double halfDelta = m_rect.Width / 2 - irisSize / 2;
                Canvas.SetLeft(m_irisElement, m_rect.X + halfDelta);
                Canvas.SetTop(m_irisElement, m_rect.Y + halfDelta);
            }
            if (m_colorElementBrush != null)
            {
                // Without a color source the brush keeps its initial white, and only its alpha is
                // changed below.
                if (m_colorOutput != null || m_colorWheelAttribute != null)
                {
                    m_colorElementBrush.Color = m_colorValue.toColor(intensityMult);
                }

                double brightness = 1;
                if (m_dimmerAttribute != null)
                {
                    // The intensity multiplier dims on top of the dimmer, and a cached shutter
                    // value of exactly 0 forces full transparency. Brightness is carried in alpha:
                    // 0.5 gives (byte)(127.5 + 0.5) = 128.
                    brightness = LE.Model.Constants.scaleFromPercentRange(m_dimmerValue * intensityMult, 0, 1);
                }
                if (m_shutterAttribute != null && m_shutterValue == 0)
                {
                    brightness = 0;
                }
                byte alphaValue = (byte)(brightness * 255 + .5);
                if (Math.Abs((m_colorElementBrush.Color.A - alphaValue)) > 0)
                {
                    m_colorElementBrush.Color = Color.FromArgb(alphaValue, m_colorElementBrush.Color.R, m_colorElementBrush.Color.G, m_colorElementBrush.Color.B);
                }
            }
            if (m_panElement != null)
            {
                // maxValue is the attribute percentage that covers one full turn, and the modulo
                // wraps any longer travel. Example: LogicalMaximum 540 gives 66.67, so a pan of 80
                // wraps to 13.33, scales to 72 degrees and sets the arm to 288, which reverses
                // WPF's clockwise angle direction.
                double maxValue = (360 / m_panAttribute.LogicalMaximum) *100;
                double scaledValue = LE.Model.Constants.scale(m_panValue % maxValue, 0, maxValue, 0, 360);
                (m_panElement.RenderTransform as RotateTransform).Angle = 360 - scaledValue;
            }
            if (m_tiltElement != null)
            {
                double translateValue = 0;
                double scaleValue = 1;
                
                
                // Tilt is split at the attribute's default value, where the bar is at full size
                // and centered. Toward 0 the bar shrinks to 0.4 and shifts by up to 0.475 of the
                // cell height one way; toward 100 it shrinks the same amount and shifts the other
                // way.
                if (m_tiltValue < m_tiltAttribute.DefaultValue)
                {
                    translateValue = LE.Model.Constants.scale(m_tiltValue, 0, m_tiltAttribute.DefaultValue, .5*.95, 0);
                    scaleValue = LE.Model.Constants.scale(m_tiltValue, 0, m_tiltAttribute.DefaultValue, .4, 1);
                }
                else
                {
                    translateValue = LE.Model.Constants.scale(m_tiltValue, m_tiltAttribute.DefaultValue, 100, 0, -.5*.95);
                    scaleValue = LE.Model.Constants.scale(m_tiltValue, m_tiltAttribute.DefaultValue, 100, 1, .4);

                }
                // Indexes 0, 1 and 2 rely on the scale, translate, rotate order in which
                // initUIElements built the group. With a pan arm, the rotation is the arm's angle
                // plus 90 degrees, so the tilt shift lies along the arm's axis.
                ScaleTransform scale = ((m_tiltElement.RenderTransform as TransformGroup).Children[0] as ScaleTransform);
                TranslateTransform translate = ((m_tiltElement.RenderTransform as TransformGroup).Children[1] as TranslateTransform);
                RotateTransform rotate = ((m_tiltElement.RenderTransform as TransformGroup).Children[2] as RotateTransform);
                scale.ScaleX = scaleValue;
                if (m_panElement != null)
                {
                    rotate.Angle = (m_panElement.RenderTransform as RotateTransform).Angle + 90;
                }
                translate.Y = -m_rect.Height * translateValue;

            }
        }

        public Receptor Receptor
        {
            get
            {
                return m_receptor;
            }
        }
        public Rect PositionRect
        {
            get
            {
                return m_rect;
            }
        }
        private void m_receptor_PositionChanged(Receptor receptor, LE.Model.IntPoint newValue, LE.Model.IntPoint oldValue)
        {
            updatePosition();
        }
        private void m_canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            updatePosition();
        }

        /// <summary>
        /// Uses the smaller of the two canvas-to-grid ratios as the pixel size of one cell, so the
        /// whole grid fits and cells stay square. It then flips Y so that grid row 0 sits at the
        /// bottom, and the extra -sizeRatio makes y the cell's top edge. Example: canvas 400x300,
        /// grid 20x10 and receptor (3,2) with zero offsets give size 20, x 60 and y 300 - 40 - 20 =
        /// 240.
        /// </summary>
        public void updatePosition()
        {
            double sizeRatio = m_canvas.RenderSize.Width / m_simulationWidth;
            double heightRatio = m_canvas.RenderSize.Height / m_simulationHeight;
            sizeRatio = Math.Min(sizeRatio, heightRatio);
            double x = (m_receptor.Position.X - m_simulationOffsetX) * sizeRatio;
            double y = m_canvas.RenderSize.Height - ((m_receptor.Position.Y - m_simulationOffsetY) * sizeRatio) - sizeRatio;
            setPosition(x, y, sizeRatio);
        }
        /// <summary>
        /// Lays out each existing shape around the cell center. The square fills the cell, the pan
        /// arm runs right from the center for 95% of the half width, and the tilt bar spans 40% of
        /// the width; the transform centers move with the cell.
        /// </summary>
        private void setPosition(double x, double y, double width)
        {
            m_rect = new Rect(x, y, width, width);
            double halfX = m_rect.X + m_rect.Width / 2;
            double halfY = m_rect.Y + m_rect.Height / 2;
            if (m_colorElement != null)
            {
                m_colorElement.Width = width;
                m_colorElement.Height = width;
                Canvas.SetLeft(m_colorElement, x);
                Canvas.SetTop(m_colorElement, y);
            }

            if (m_irisElement != null)
            {
                Canvas.SetLeft(m_irisElement, halfX - m_irisElement.Width / 2);
                Canvas.SetTop(m_irisElement, halfY - m_irisElement.Height / 2);
            }
            if (m_panElement != null)
            {
                m_panElement.X1 = halfX;
                m_panElement.Y1 = m_panElement.Y2 = halfY;
                m_panElement.X2 = halfX + (m_rect.Width / 2) * 0.95;

                ((m_panElement.RenderTransform as RotateTransform)).CenterX = halfX;
                ((m_panElement.RenderTransform as RotateTransform)).CenterY = halfY;
            }
            if (m_tiltElement != null)
            {
                m_tiltElement.X1 = halfX - width * 0.2;
                m_tiltElement.X2 = halfX + width * 0.2;

                m_tiltElement.Y1 = m_tiltElement.Y2 = halfY;
                var scale = ((m_tiltElement.RenderTransform as TransformGroup).Children[0] as ScaleTransform);
                var translate = ((m_tiltElement.RenderTransform as TransformGroup).Children[1] as TranslateTransform);
                var rotate = ((m_tiltElement.RenderTransform as TransformGroup).Children[2] as RotateTransform);
                scale.CenterX = halfX;
                scale.CenterY = halfY;

                rotate.CenterX = halfX;
                rotate.CenterY = halfY;

            }

            // Moving m_curUpdateIndex away from m_updateCounter forces the next refreshValues to
            // redraw, because iris size and tilt shift depend on the new cell size.
            --m_curUpdateIndex;
        }
        /// <summary>
        /// A color attribute is kept as a wheel only when it has output ranges, since fetchValues
        /// looks up slot colors in them.
        /// </summary>
        private void initFixtureAttributes()
        {
            m_colorOutput = findColorOutputEvaluator();
            m_panAttribute = findAttribute(LE.Model.Fixtures.Attribute.EAttributeType.pan);
            m_tiltAttribute = findAttribute(LE.Model.Fixtures.Attribute.EAttributeType.tilt);
            m_irisAttribute = findAttribute(LE.Model.Fixtures.Attribute.EAttributeType.iris);
            m_dimmerAttribute = findAttribute(LE.Model.Fixtures.Attribute.EAttributeType.dimmer);
            m_shutterAttribute = findAttribute(LE.Model.Fixtures.Attribute.EAttributeType.shutter);
            var colorWheelAttribute = findAttribute(LE.Model.Fixtures.Attribute.EAttributeType.color);
            if (colorWheelAttribute != null)
            {
                if (colorWheelAttribute.OutputRangeEvaluator?.Ranges.Count > 0)
                {
                    m_colorWheelAttribute = colorWheelAttribute;
                }
            }
        }

        /// <summary>
        /// Returns the attribute of this type whose position among attributes of the same type
        /// equals DifferenciatorIndex, or the first of that type when there are fewer. Example:
        /// index 2 with three dimmers picks the third, and index 5 picks the first. If the fixture
        /// has no attribute of the type, it returns null.
        /// </summary>
        private LE.Model.Fixtures.Attribute findAttribute(LE.Model.Fixtures.Attribute.EAttributeType type)
        {
            int count = 0;
            int index = m_receptor.Attribute.DifferenciatorIndex;
            LE.Model.Fixtures.Attribute res = null;
            foreach (var attribute in m_receptor.Attribute.Fixture.Attributes)
            {
                if (attribute.Type == type)
                {
                    if (res == null || count == index)
                    {
                        res = attribute;
                    }
                    ++count;
                }
            }
            return res;
        }

        /// <summary>
        /// Returns the last color output whose HueAttribute has the receptor's DifferenciatorIndex.
        /// If none matches it returns the first color output, and if the fixture has none it
        /// returns null.
        /// </summary>
        private ColorOutputEvaluator findColorOutputEvaluator()
        {
            ColorOutputEvaluator res = null;
            foreach (var output in m_receptor.Attribute.Fixture.Outputs)
            {
                ColorOutputEvaluator o = output.Evaluator as ColorOutputEvaluator;
                if (o != null)
                {
                    if (res == null || m_receptor.Attribute.DifferenciatorIndex == o.HueAttribute.DifferenciatorIndex)
                    {
                        res = o;
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// Creates only the shapes that the found attributes need. A fill square comes first; if
        /// iris, tilt or pan exists, it is replaced by an ellipse that reuses the same brush, or
        /// that is only outlined in light gray when there is nothing to fill. Without an iris
        /// attribute the ellipse stays at 95%. The tilt bar and pan arm are added last, so they
        /// draw over it.
        /// </summary>
        private void initUIElements()
        {

            if (m_colorOutput != null || m_dimmerAttribute != null || m_colorWheelAttribute != null)
            {
                m_colorElement = new Rectangle();
                m_colorElementBrush = new SolidColorBrush();
                m_colorElement.Fill = m_colorElementBrush;
                m_canvas.Children.Add(m_colorElement);
                m_colorElementBrush.Color = Colors.White;
            }
            if (m_irisAttribute != null || m_tiltAttribute != null || m_panAttribute != null)
            {
                m_irisElement = new Ellipse();
                if (m_colorElement != null)
                {
                    m_irisElement.Fill = m_colorElementBrush;
                    m_canvas.Children.Remove(m_colorElement);
                    m_colorElement = null;
                }
                else
                {
                    m_irisElement.Stroke = new SolidColorBrush(Colors.LightGray);
                    m_irisElement.StrokeThickness = 1;
                }
                m_canvas.Children.Add(m_irisElement);
                if (m_irisAttribute == null)
                {
                    m_irisValue = 95;
                }
            }
            if (m_tiltAttribute != null)
            {
                m_tiltElement = new Line();
                LinearGradientBrush resGradient = new LinearGradientBrush(
                    new GradientStopCollection() { 
                new GradientStop(Color.FromRgb(70, 70, 70), 0.0),
                new GradientStop(Color.FromRgb(200, 200, 200), 0.5),
                new GradientStop(Color.FromRgb(70, 70, 70), 1.0)
                }, 0.0);
                resGradient.Freeze();
                m_tiltElement.Stroke = resGradient;
                m_tiltElement.StrokeThickness = 3;
                m_tiltElement.StrokeStartLineCap = PenLineCap.Round;
                m_tiltElement.StrokeEndLineCap = PenLineCap.Round;
                var group = new TransformGroup();
                group.Children.Add(new ScaleTransform());
                group.Children.Add(new TranslateTransform());
                group.Children.Add(new RotateTransform());
                m_tiltElement.RenderTransform = group;

                m_canvas.Children.Add(m_tiltElement);
            }
            if (m_panAttribute != null)
            {

                m_panElement = new Line();
                LinearGradientBrush resGradient = new LinearGradientBrush(Color.FromRgb(210, 210, 210), Color.FromRgb(70, 70, 70), 0.0);
                resGradient.Freeze();
                m_panElement.Stroke = resGradient;
                m_panElement.StrokeThickness = 3;

                m_panElement.StrokeStartLineCap = PenLineCap.Round;
                m_panElement.StrokeEndLineCap = PenLineCap.Round;
                m_panElement.RenderTransform = new RotateTransform();
                m_canvas.Children.Add(m_panElement);

            }

        }
        #region member
        /// <summary>
        /// fetchValues increments m_updateCounter on change and refreshValues copies it into
        /// m_curUpdateIndex. Starting them at 1 and 0 makes the first refresh draw.
        /// </summary>
        private long m_curUpdateIndex;
        private long m_updateCounter = 1;

        private Rect m_rect;
        private Rectangle m_colorElement;
        private SolidColorBrush m_colorElementBrush;
        private ColorOutputEvaluator m_colorOutput;
        private Line m_panElement;
        private Line m_tiltElement;
        private Ellipse m_irisElement;
        private LE.Model.Fixtures.Attribute m_panAttribute;
        private LE.Model.Fixtures.Attribute m_tiltAttribute;
        private LE.Model.Fixtures.Attribute m_irisAttribute;
        private LE.Model.Fixtures.Attribute m_dimmerAttribute;
        private LE.Model.Fixtures.Attribute m_shutterAttribute;
        private LE.Model.Fixtures.Attribute m_colorWheelAttribute;
        /// <summary>
        /// Cached values start at double.MinValue, so the first fetchValues always accepts the real
        /// value.
        /// </summary>
        private double m_irisValue = double.MinValue;
        private double m_dimmerValue = double.MinValue;
        private double m_shutterValue = double.MinValue;
        private double m_panValue = double.MinValue;
        private double m_tiltValue = double.MinValue;
        private LE.Model.Color.RGB m_colorValue = new LE.Model.Color.RGB(0, 0, 0);
        private double m_lastIntensityMult = 1;

        private Canvas m_canvas;
        private Receptor m_receptor;

        private int m_simulationWidth;
        private int m_simulationHeight;
        private int m_simulationOffsetX;
        private int m_simulationOffsetY;

        #endregion
    }
}
