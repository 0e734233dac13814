/*
 * A WPF control for a circular pan/tilt pad. The user presses and drags a cursor inside the
 * circle, or other code places it with updateCursor. The cursor's place is kept in m_position as
 * unit coordinates around the circle's centre, and firePositionChanged reports it as an angle and
 * radius. The arrow and scale buttons only raise OffsetPressed or ScalePressed, and the arrow
 * steps follow the flip boxes. A pool of up to 100 ellipses draws the cursor's recent path, and it
 * is cleared on flip, resize and when the control is shown again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using LE.Model;

namespace LE2.View.Grid
{
    /// <summary>
    /// Interaction logic for ReceptorPanTiltControl.xaml
    /// </summary>
    public partial class ReceptorPanTiltControl : UserControl
    {
        /// <summary>
        /// Each click multiplies by one of these factors, and the two are not inverses: one step up
        /// and one step down give 1.05 * 0.95 = 0.9975.
        /// </summary>
        const double SCALE_DOWN = 0.95;
        const double SCALE_UP = 1.05;

        public ReceptorPanTiltControl()
        {
            InitializeComponent();
            canvas.MouseLeftButtonDown += CursorBox_MouseLeftButtonDown;

            this.SizeChanged += ReceptorPanTiltControl_SizeChanged;
            this.IsVisibleChanged += ReceptorPanTiltControl_IsVisibleChanged;

            flipXBox.Click += flipBox_Click;
            flipYBox.Click += flipBox_Click;

            scaleUpBtn.Click += ScaleUpBtn_Click;
            scaleDownBtn.Click += ScaleDownBtn_Click;
            scalePanUpBtn.Click += ScalePanUpBtn_Click;
            scalePanDownBtn.Click += ScalePanDownBtn_Click;
            scaleTiltUpBtn.Click += ScaleTiltUpBtn_Click;
            scaleTiltDownBtn.Click += ScaleTiltDownBtn_Click;

            upBtn.Click += UpBtn_Click;
            downBtn.Click += DownBtn_Click;
            leftBtn.Click += LeftBtn_Click;
            rightBtn.Click += RightBtn_Click;
            homeBtn.Click += HomeBtn_Click;
        }

        /// <summary>
        /// Carries a one-unit step on a single axis, X for left/right and Y for up/down, negated
        /// when that axis's flip box is checked; with FlipX checked, Right sends (-1, 0).
        /// </summary>
        public event EventHandler<Point> OffsetPressed;
        private void RightBtn_Click(object sender, RoutedEventArgs e)
        {
            OffsetPressed?.Invoke(this, new Point(FlipXMult, 0));
        }

        private void LeftBtn_Click(object sender, RoutedEventArgs e)
        {
            OffsetPressed?.Invoke(this, new Point(-1 * FlipXMult, 0));
        }

        private void DownBtn_Click(object sender, RoutedEventArgs e)
        {
            OffsetPressed?.Invoke(this, new Point(0, -1 * FlipYMult));
        }

        private void UpBtn_Click(object sender, RoutedEventArgs e)
        {
            OffsetPressed?.Invoke(this, new Point(0, FlipYMult));
        }

        /// <summary>
        /// The Point is a pair of multipliers, X for pan and Y for tilt; 1 leaves that axis
        /// unchanged. The flip boxes do not affect it.
        /// </summary>
        public event EventHandler<Point> ScalePressed;
        private void ScaleDownBtn_Click(object sender, RoutedEventArgs e)
        {
            ScalePressed?.Invoke(this, new Point(SCALE_DOWN, SCALE_DOWN));
        }

        private void ScaleUpBtn_Click(object sender, RoutedEventArgs e)
        {
            ScalePressed?.Invoke(this, new Point(SCALE_UP, SCALE_UP));
        }

        private void ScaleTiltDownBtn_Click(object sender, RoutedEventArgs e)
        {
            ScalePressed?.Invoke(this, new Point(1, SCALE_DOWN));
        }

        private void ScaleTiltUpBtn_Click(object sender, RoutedEventArgs e)
        {
            ScalePressed?.Invoke(this, new Point(1, SCALE_UP));
        }

        private void ScalePanDownBtn_Click(object sender, RoutedEventArgs e)
        {
            ScalePressed?.Invoke(this, new Point(SCALE_DOWN, 1));
        }

        private void ScalePanUpBtn_Click(object sender, RoutedEventArgs e)
        {
            ScalePressed?.Invoke(this, new Point(SCALE_UP, 1));
        }

        /// <summary>
        /// The value reported by PositionChanged: the angle and distance of the flipped unit
        /// position from the origin, as computed by Constants.
        /// </summary>
        public struct PositionAngle
        {
            public double degrees;
            public double radius;
        }
        public event EventHandler<PositionAngle> PositionChanged;

        /// <summary>
        /// Unit coordinates around the circle's centre, scaled separately by half the width and
        /// half the height, with Y growing downward. It is stored before the flips are applied.
        /// </summary>
        private Point m_position = new Point(0,0);
        /// <summary>
        /// True from left-button press to release; while set, updateCursor ignores outside updates
        /// so they do not fight the drag.
        /// </summary>
        private bool m_isTrackingMouse;

        /// <summary>
        /// Ring buffer of trace dots; m_curTraceIndex is the next slot to reuse once the pool is
        /// full.
        /// </summary>
        private List<Ellipse> m_traces = new List<Ellipse>();
        /// <summary>
        /// Reset to double.MaxValue by clearTraces, so any real position compares as different.
        /// </summary>
        private double m_lastTraceX;
        private double m_lastTraceY;
        private int m_curTraceIndex;

        public bool FlipX
        {
            // Nullable bool .Value throws if the box is in the indeterminate state.
            get { return flipXBox.IsChecked.Value; }
            set { flipXBox.IsChecked = value; }
        }

        public bool FlipY
        {
            get { return flipYBox.IsChecked.Value; }
            set { flipYBox.IsChecked = value; }
        }

        /// <summary>
        /// Sign applied to arrow steps: -1 when the axis is flipped, else 1.
        /// </summary>
        int FlipXMult { get { return FlipX ? -1 : 1; } }
        int FlipYMult { get { return FlipY ? -1 : 1; } }

        /// <summary>
        /// The cursor stays where it is on screen, but old traces are dropped and the cursor is
        /// redrawn from m_position.
        /// </summary>
        private void flipBox_Click(object sender, RoutedEventArgs e)
        {
            clearTraces();
            updateCursor(m_position);
        }

        private void ReceptorPanTiltControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Redraws when the control is shown, because the layout may have changed while it was
            // hidden.
            if (this.IsVisible)
            {
                clearTraces();
                updateCursor(m_position);
            }
        }

        public void clearTraces()
        {
            m_curTraceIndex = 0;
            m_traces.Clear();
            traceCanvas.Children.Clear();
            m_lastTraceX = double.MaxValue;
            m_lastTraceY = double.MaxValue;
        }

        private void ReceptorPanTiltControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            clearTraces();

            // The pad is a square of side min(width, height - 150), never below 0. A 400x500
            // control gives 350; a 300x100 control gives 0. The crosshair lines go at the square's
            // middle.
            double Z = Math.Max(0, Math.Min(e.NewSize.Width, e.NewSize.Height - 150));
            canvas.Height = canvas.Width = Z;
            double mx = Z / 2;
            Canvas.SetLeft(vLine,mx);
            Canvas.SetTop(hLine, mx);
            updateCursor(m_position);
        }

        //---------------------------------------
        private void CursorBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Capturing the mouse keeps move and release events coming even off the canvas. The
            // move and up handlers are attached only for the length of a drag and removed on
            // release.
            Mouse.Capture(canvas);
            canvas.MouseMove += CursorBox_MouseMove;
            canvas.MouseLeftButtonUp += CursorBox_MouseLeftButtonUp;
            m_isTrackingMouse = true;
            // The press itself moves the cursor, not only the later drags.
            updateFromMousePos(e.GetPosition(canvas));
        }

        private void CursorBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            m_isTrackingMouse = false;
            Mouse.Capture(null);
            canvas.MouseMove -= CursorBox_MouseMove;
            canvas.MouseLeftButtonUp -= CursorBox_MouseLeftButtonUp;
        }

        private void CursorBox_MouseMove(object sender, MouseEventArgs e)
        {
            updateFromMousePos(e.GetPosition(canvas));
        }

        //---------------------------------------
        private void updateFromMousePos(Point pos)
        {
            // Clamps the mouse to the largest circle that fits, then normalises each axis by its
            // own half size. On a 200x200 circle, the mouse at (150,100) gives (0.5, 0).
            double mx = circle.RenderSize.Width / 2;
            double my = circle.RenderSize.Height / 2;
            double R = Math.Min(mx, my);
            restrainPointToCircle(ref pos, mx, my, R);
            m_position = new Point((pos.X - mx) / mx, (pos.Y - my) / my);
            // Calls rawUpdateCursor because updateCursor would drop the update while tracking.
            rawUpdateCursor(m_position);
            firePositionChanged();
        }

        private void HomeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Sets m_position to the centre, so the event reports radius 0.
            rawUpdateCursor(new Point(0, 0));
            firePositionChanged();
        }

        private void firePositionChanged()
        {
            // Point is a struct, so the flips change only this copy and never m_position.
            Point pt = m_position;

            if (FlipX)
            {
                pt.X = -pt.X;
            }

            if (FlipY)
            {
                pt.Y = -pt.Y;
            }

            double deg = Constants.degreesBetweenPoints
                        (0, 0,
                         pt.X, pt.Y);

            double d = Constants.distanceBetweenPoints(pt.X, pt.Y, 0, 0);
            PositionChanged?.Invoke(this, new PositionAngle() { degrees = deg, radius = d });
        }

        public void updateCursor(double panDegrees, double radius)
        {
            // While a drag is in progress, outside updates are ignored.
            if (m_isTrackingMouse)
            {
                return;
            }
            // Turns degrees into a fraction of a turn, then into radians. % keeps the sign, so -90
            // becomes -0.25. Sin(rad + PI) equals -sin(rad), which flips Y for screen coordinates:
            // 90 degrees with radius 1 gives about (0, -1), the top of the circle.
            double deg = (panDegrees % 360) / 360;
            double rad = deg * Math.PI * 2;
            Point pos = new Point(radius * Math.Cos(rad), radius * Math.Sin(rad + Math.PI));

            // Undoes the same flips that firePositionChanged applies, so the unflipped screen
            // position is stored.
            if (FlipX)
            {
                pos.X = -pos.X;
            }

            if (FlipY)
            {
                pos.Y = -pos.Y;
            }

            updateCursor(pos);
        }

        private void updateCursor(Point unitPos)
        {
            // The user is dragging the cursor, the mouse handlers place it
            if (m_isTrackingMouse)
            {
                return;
            }

            rawUpdateCursor(unitPos);
        }

        private void rawUpdateCursor(Point unitPos)
        {
            m_position = unitPos;
            // Maps unit coordinates to canvas pixels as u * half + half. With a width of 200, u =
            // -1 gives 0 and u = 0.5 gives 150. The cursor box is then centred on that point.
            Point pos = new Point(unitPos.X * circle.ActualWidth / 2 + (circle.ActualWidth / 2),
                unitPos.Y * circle.ActualHeight / 2 + (circle.ActualHeight / 2));

            Canvas.SetLeft(cursorBox, pos.X - cursorBox.ActualWidth / 2);
            Canvas.SetTop(cursorBox, pos.Y - cursorBox.ActualHeight / 2);
            addTrace(pos);
        }

        //---------------------------------------
        const int maxTraces = 100;
        private void addTrace(Point pos)
        {
            Ellipse trace;
            // The pool grows to maxTraces dots. After that the dot at m_curTraceIndex, the oldest,
            // is moved instead of creating a new one.
            if (m_traces.Count < maxTraces)
            {
                trace = new Ellipse();
                m_traces.Add(trace);
                traceCanvas.Children.Add(trace);
            }
            else
            {
                trace = m_traces[m_curTraceIndex];
            }

            // Shifts the dot's top-left corner by 2.5 in each direction from the cursor point.
            var left = pos.X-2.5;
            var top = pos.Y-2.5;

            // The slot advances only when this position differs from the stored last one.
            if (left != m_lastTraceX
             || top != m_lastTraceY)
            {
                Canvas.SetLeft(trace, left);
                Canvas.SetTop(trace, top);
                m_curTraceIndex = (m_curTraceIndex + 1) % maxTraces;
            }
        }
        //---------------------------------------

        private void restrainPointToCircle(ref Point pos, double mx, double my, double R)
        {
            // Points within R of the centre are left as they are. Points outside are moved onto
            // the rim, along the angle that Constants.degreesBetweenPoints gives from the point to
            // the centre.
            Double distance = Constants.distanceBetweenPoints(pos.X, pos.Y, mx, my);
            if (distance > R)
            {
                double angle = Constants.degreesBetweenPoints(pos.X, pos.Y, mx, my);
                double x_new = mx - (int)(R * Math.Cos(angle / 360 * 2 * Math.PI));
                double y_new = R * Math.Sin(angle / 360 * 2 * Math.PI) + my;
                pos.X = x_new;
                pos.Y = y_new;
            }
        }
    }
}
