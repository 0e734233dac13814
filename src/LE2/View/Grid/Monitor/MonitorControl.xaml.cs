/*
 * A WPF user control that shows a grid simulation's receptors in a monitor view. Receptors that
 * are only an LED become pixels on a bitmap LED wall, and other monitorable receptors get their
 * own MonitorReceptorControl on a canvas. Setting Simulation subscribes to grid and model events,
 * builds these entries through populate, and starts refreshing while the control is visible.
 * Model_AfterEvaluateAttributes fetches values under m_refreshLock, and a 30 Hz timer (or
 * per-frame rendering when only LEDs exist) pushes them to the screen under the same lock. The
 * bounding box of receptor positions, m_effectiveGridRect, maps grid cells to pixels and is
 * recomputed whenever receptors move, are added or are deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LE2.Model.Grid;
using System.Windows.Threading;
using LE.Model;
using LE2.Model.Fixtures;
using LE.Model.Fixtures;

namespace LE2.View.Grid.Monitor
{
    public partial class MonitorControl : UserControl
    {
        public MonitorControl()
        {
            this.InitializeComponent();
            this.IsVisibleChanged += MonitorControl_IsVisibleChanged;

            m_refreshTimer = new DispatcherTimer(DispatcherPriority.Render);
            // Integer division gives 33 ms, roughly 30 ticks per second.
            m_refreshTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000 / 30);
            m_refreshTimer.Tick += m_refreshTimer_Tick;
            // Prevents antialiasing on the LED wall.
            RenderOptions.SetBitmapScalingMode(ledWallImg, BitmapScalingMode.NearestNeighbor);

            outerContainer.MouseMove += MonitorControl_MouseMove;
            this.MouseLeave += MonitorControl_MouseLeave;
            this.MouseDoubleClick += MonitorControl_MouseDoubleClick;
            outerContainer.PreviewMouseLeftButtonDown += MonitorControl_PreviewMouseLeftButtonDown; ;
            outerContainer.MouseLeftButtonUp += MonitorControl_MouseLeftButtonUp;
            // Right-button dragging on the container pans the scroll viewer, separately from the
            // left-button selection below.
            m_dragger = new ScrollDragger(container, scrollViewer);
        }

        /// <summary>
        /// A left press starts a rubber-band selection. The capture on outerContainer delivers the
        /// release even outside the control, and marking the preview handled stops the bubbling
        /// MouseLeftButtonDown. The zero-size rectangle is anchored at the press point in container
        /// coordinates.
        /// </summary>
        private void MonitorControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            outerContainer.CaptureMouse();
            e.Handled = true;
            m_isSelectingRange = true;
            var p = e.GetPosition(container);
            Canvas.SetLeft(selectionRange, p.X);
            Canvas.SetTop(selectionRange, p.Y);
            selectionRange.Width = selectionRange.Height = 0;
            m_selectioRangeStartPos = new Point(p.X, p.Y);
            selectionRange.show();
            // A plain click on a receptor selects it at once, without waiting for a drag.
            MonitorControl_MouseDoubleClick(sender, e); // Behave like a double click
        }

        private void MonitorControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ignores a release that was not preceded by a press on this control.
            if (!m_isSelectingRange)
                return;
            m_isSelectingRange = false;
            outerContainer.ReleaseMouseCapture();
            selectionRange.hide();
        }

        private void MonitorControl_MouseLeave(object sender, MouseEventArgs e)
        {
            // Clearing the highlight also cancels a running Locate action on the last fixture.
            highlight(null);
        }

        private void MonitorControl_MouseMove(object sender, MouseEventArgs e)
        {
            // Hit-testing uses canvas coordinates, while the selection rectangle below uses
            // container coordinates.
            highlight(getReceptorAtMousePos(e.GetPosition(canvas)));

            if (m_isSelectingRange)
            {
                var p = e.GetPosition(container);
                // Normalises the drag so it works in any direction: from start (10,20) to (4,30)
                // this gives X=4, Y=20, Width=6, Height=10.
                Rect r = new Rect();
                r.X = Math.Min(p.X, m_selectioRangeStartPos.X);
                r.Y = Math.Min(p.Y, m_selectioRangeStartPos.Y);
                r.Width = Math.Abs(p.X - m_selectioRangeStartPos.X);
                r.Height = Math.Abs(m_selectioRangeStartPos.Y - p.Y);

                Canvas.SetLeft(selectionRange, r.Left);
                Canvas.SetTop(selectionRange, r.Top);
                selectionRange.Width = r.Width;
                selectionRange.Height = r.Height;

                List<Receptor> receptors = getAllReceptorsInRect(r).ToList();
                // Raised on every mouse move during a drag. An empty list is only sent once the
                // rectangle exceeds 5 px in width or height, so a tiny drag over nothing leaves
                // the listeners' selection alone.
                if (receptors.Any())
                    ReceptorsSelected?.Invoke(this, receptors);
                else if (r.Width > 5 || r.Height > 5)
                    ReceptorsSelected?.Invoke(this, receptors);
            }
        }

        /// <summary>
        /// Raised with the receptors under a click or a selection rectangle. A list may contain the
        /// same receptor more than once.
        /// </summary>
        public event EventHandler<List<Receptor>> ReceptorsSelected;

        private void MonitorControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var r = getReceptorAtMousePos(e.GetPosition(canvas));
            if (r != null)
                ReceptorsSelected?.Invoke(this, new[] { r }.ToList());
        }

        /// <summary>
        /// Raised with the newly hovered receptor, or null when nothing is hovered.
        /// </summary>
        public event EventHandler<Receptor> ReceptorHighlighted;

        /// <summary>
        /// When switched off, the action running on the currently highlighted fixture is cancelled,
        /// so a Locate does not keep running.
        /// </summary>
        public bool ExecuteLocateOnHighlightedReceptor
        {
            get => m_executeLocateOnHighlightedReceptor;
            set
            {
                if (m_executeLocateOnHighlightedReceptor == value)
                    return;
                m_executeLocateOnHighlightedReceptor = value;
                if (!value)
                    m_highlightedReceptor?.Attribute.Fixture.cancelAction();
            }
        }

        /// <summary>
        /// Does nothing when the receptor is already highlighted. Otherwise it cancels Locate on
        /// the previous fixture, starts Locate on the new one when enabled, and raises
        /// ReceptorHighlighted exactly once.
        /// </summary>
        private void highlight(Receptor receptor)
        {
            if (m_highlightedReceptor == receptor)
                return;

            if (m_highlightedReceptor != null)
            {
                if (ExecuteLocateOnHighlightedReceptor)
                    m_highlightedReceptor.Attribute.Fixture.cancelAction(); // Stops the last executed action (highlight)

                m_highlightedReceptor = null;
            }

            m_highlightedReceptor = receptor;
            if (m_highlightedReceptor != null)
            {
                Fixture fixture = m_highlightedReceptor.Attribute.Fixture;
                if (ExecuteLocateOnHighlightedReceptor)
                    fixture.executeAction("Locate");
                ReceptorHighlighted?.Invoke(this, m_highlightedReceptor);
                return;
            }
            ReceptorHighlighted?.Invoke(this, null);
        }

        private Receptor m_highlightedReceptor;

        private bool m_executeLocateOnHighlightedReceptor;

        /// <summary>
        /// Replacing the grid first stops refreshing, unsubscribes every handler, and deletes all
        /// receptor controls and LED entries. The new grid is then wired up and populated, and
        /// refreshing restarts only if the control is visible.
        /// </summary>
        public GridSimulationViewModel Simulation
        {
            get { return m_grid; }
            set
            {
                if (m_grid == value)
                    return;

                if (m_grid != null)
                {
                    stopRefresh();
                    m_grid.ReceptorsMoved -= m_grid_ReceptorsMoved;
                    m_grid.ReceptorAdded -= m_grid_ReceptorAdded;
                    m_grid.ReceptorsDeleted -= m_grid_ReceptorsDeleted;
                    m_grid.Console.GridManager.Model.AfterEvaluateAttributes -= Model_AfterEvaluateAttributes;

                    foreach (var r in m_receptorControls)
                    {
                        r.Receptor.PositionChanged -= receptor_PositionChanged;
                        r.onDelete();
                    }
                    m_receptorControls.Clear();

                    foreach (var led in m_leds)
                        led.receptor.PositionChanged -= receptor_PositionChanged;
                    m_leds.Clear();
                }

                m_grid = value;

                if (m_grid != null)
                {
                    m_grid.ReceptorsMoved += m_grid_ReceptorsMoved;
                    m_grid.ReceptorAdded += m_grid_ReceptorAdded;
                    m_grid.ReceptorsDeleted += m_grid_ReceptorsDeleted;
                    m_grid.Console.GridManager.Model.AfterEvaluateAttributes += Model_AfterEvaluateAttributes;

                    populate();
                    if (IsVisible)
                        startRefresh();
                }
            }
        }

        /// <summary>
        /// Grid size in cells, taken from the effective rectangle. After populate this is at least
        /// 1.
        /// </summary>
        public int SimulationWidth
        {
            get
            {
                return (int)m_effectiveGridRect.Width;
            }
        }

        public int SimulationHeight
        {
            get
            {
                return (int)m_effectiveGridRect.Height;
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            onResize();
        }

        /// <summary>
        /// Fits the container to the grid's aspect ratio inside the zoomed render size. Example: an
        /// 800x400 control, zoom 1 and a 10x10 grid give ratio 1, width 400 and height 800. The
        /// height exceeds 400, so it becomes 400 and the width stays 400.
        /// </summary>
        private void onResize()
        {
            double w = this.RenderSize.Width * m_zoomLevel;
            double h = this.RenderSize.Height * m_zoomLevel;
            double simRatio = (double)SimulationWidth / SimulationHeight;
            double containerWidth = simRatio * h;
            double containerHeight = w / simRatio;
            if (containerWidth > w)
            {
                containerWidth = w;
                containerHeight = containerWidth / simRatio;
            }
            else if (containerHeight > h)
            {
                containerHeight = h;
                containerWidth = simRatio * h;
            }
            container.Width = containerWidth;
            container.Height = containerHeight;
        }

        /// <summary>
        /// Scales the area available to the container. Any change resizes it immediately.
        /// </summary>
        public double ZoomLevel
        {
            get { return m_zoomLevel; }
            set
            {
                if (m_zoomLevel == value)
                    return;
                m_zoomLevel = value;
                onResize();
            }
        }
        /// <summary>
        /// Multiplier applied to displayed intensities for both receptor controls and the LED wall.
        /// </summary>
        public double IntensityMult { get; set; } = 1.0;
        private TimeSpan m_lastRenderingTime = TimeSpan.Zero;
        private double m_zoomLevel = 1.0;

        #region Refresh

        /// <summary>
        /// The refresh timer only runs while the control is visible.
        /// </summary>
        private void MonitorControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
                startRefresh();
            else
                stopRefresh();
        }

        private void startRefresh()
        {
            m_refreshTimer.Start();
        }

        /// <summary>
        /// Also detaches the per-frame LED wall handler, so nothing draws while hidden or between
        /// grids.
        /// </summary>
        private void stopRefresh()
        {
            m_refreshTimer.Stop();
            if (m_isLEDWallRefreshing)
            {
                CompositionTarget.Rendering -= CompositionTarget_Rendering;
                m_isLEDWallRefreshing = false;
            }
        }

        /// <summary>
        /// Copies the latest model values into the controls and LED wall under m_refreshLock, so a
        /// fetch and a screen refresh never interleave. Skipped while hidden.
        /// </summary>
        private void Model_AfterEvaluateAttributes()
        {
            if (!IsVisible)
                return;
            lock (m_refreshLock)
            {
                foreach (var control in m_receptorControls)
                    control.fetchValues();
                m_ledWall?.fetchValues();
            }
        }

        /// <summary>
        /// With an LED wall and no receptor controls, drawing moves to CompositionTarget.Rendering
        /// for frame-rate updates, and the timer only keeps that handler attached. Otherwise the
        /// handler is removed and both kinds are refreshed at the timer rate.
        /// </summary>
        private void m_refreshTimer_Tick(object sender, EventArgs e)
        {
            if (m_ledWall != null && m_receptorControls.Count == 0)
            {
                if (!m_isLEDWallRefreshing)
                {
                    m_isLEDWallRefreshing = true;
                    CompositionTarget.Rendering += CompositionTarget_Rendering;
                }
                return;
            }
            if (m_isLEDWallRefreshing)
            {
                m_isLEDWallRefreshing = false;
                CompositionTarget.Rendering -= CompositionTarget_Rendering;
            }

            refreshValues();
            m_ledWall?.refreshValues(IntensityMult, m_refreshLock);
        }

        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            RenderingEventArgs re = e as RenderingEventArgs;
            if ((re.RenderingTime - m_lastRenderingTime).Milliseconds < 10)
                return; // Less than 10ms since last refresh, that means FPS > 100, we don't need more quality than that
            // Remembers when the last frame was drawn, for the throttle above.
            m_lastRenderingTime = re.RenderingTime;
            m_ledWall?.refreshValues(IntensityMult, m_refreshLock);
        }

        /// <summary>
        /// Pushes fetched values to each receptor control on the UI thread, holding the same lock
        /// as the fetch.
        /// </summary>
        private void refreshValues()
        {
            if (m_receptorControls.Count == 0)
                return;
            lock (m_refreshLock)
            {
                foreach (var receptorControl in m_receptorControls)
                    receptorControl.refreshValues(IntensityMult);
            }
        }
        #endregion

        #region Populate
        /// <summary>
        /// What the LED wall needs to draw an LED-only receptor as one pixel: its position source,
        /// its colour evaluator and its white attribute.
        /// </summary>
        class LEDInfo
        {
            public Receptor receptor;
            public ColorOutputEvaluator colorEvaluator;
            public LE.Model.Fixtures.Attribute whiteAttribute;
        }

        private List<LEDInfo> m_leds = new List<LEDInfo>();

        /// <summary>
        /// The effective rectangle is computed before adding receptors because each
        /// MonitorReceptorControl is built with its dimensions. The LED wall is built only after
        /// every LED has been collected.
        /// </summary>
        private void populate()
        {
            m_effectiveGridRect = computeEffectiveGridRect();
            onResize();

            foreach (Receptor receptor in m_grid.Model.Receptors)
                addReceptor(receptor);

            updateLEDWall();
            updateInstructions();
            refreshValues();
        }

        /// <summary>
        /// Classifies a receptor as an LED-only pixel or a full receptor control. Only classified
        /// receptors are watched for position changes, which keeps the grid bounds current.
        /// </summary>
        private void addReceptor(Receptor receptor)
        {
            bool bDoListen = false;
            var receptorControl = new MonitorReceptorControl(receptor, canvas, (int)m_effectiveGridRect.Width, (int)m_effectiveGridRect.Height, (int)m_effectiveGridRect.X, (int)m_effectiveGridRect.Y);
            if (receptorControl.IsOnlyALed(out ColorOutputEvaluator colorEvaluator, out LE.Model.Fixtures.Attribute whiteAttribute))
            {
                LEDInfo ledInfo = new LEDInfo();
                ledInfo.receptor = receptor;
                ledInfo.colorEvaluator = colorEvaluator;
                ledInfo.whiteAttribute = whiteAttribute;
                bDoListen = true;
                m_leds.Add(ledInfo);
            }
            else if (receptorControl.IsSomethingMonitorable())
            {
                receptorControl.init();
                bDoListen = true;
                m_receptorControls.Add(receptorControl);
            }
            // Else not monitorable at all (should not happen, Dispatcher already check for monitorability)
            if (bDoListen) // DoListen to changes
                receptor.PositionChanged += receptor_PositionChanged;
        }

        /// <summary>
        /// Converts a pixel rectangle to cell indexes, using the smaller axis ratio as the square
        /// cell size, then hit-tests each cell's centre. Example: with cellWidth 20 and X from 25
        /// to 65, columns 1 to 3 are probed at x 30, 50 and 70. A receptor covering several cells
        /// is yielded once per cell.
        /// </summary>
        private IEnumerable<Receptor> getAllReceptorsInRect(Rect r)
        {
            double wRatio = container.RenderSize.Width / m_effectiveGridRect.Width;
            double hRatio = container.RenderSize.Height / m_effectiveGridRect.Height;
            var cellWidth = Math.Min(wRatio, hRatio);
            var startX = (int)(r.X / cellWidth);
            var startY = (int)(r.Y / cellWidth);
            var endX = (int)(r.Right / cellWidth);
            var endY = (int)(r.Bottom / cellWidth);
            for (var y = startY; y <= endY; y++)
                for (var x = startX; x <= endX; x++)
                {
                    Receptor current = getReceptorAtMousePos(new Point(x * cellWidth + cellWidth / 2, y * cellWidth + cellWidth / 2));
                    if (current != null)
                        yield return current;
                }
        }

        /// <summary>
        /// Receptor controls are checked first through their own PositionRect. LEDs are then tested
        /// as square cells whose row is flipped, so grid row 0 is drawn at the bottom. With height
        /// 5, an LED at y 0 has its top at 4 cells.
        /// </summary>
        private Receptor getReceptorAtMousePos(Point pos)
        {
            foreach (var control in m_receptorControls)
            {
                Rect r = control.PositionRect;
                if (r.Contains(pos))
                    return control.Receptor;
            }

            double wRatio = container.RenderSize.Width / m_effectiveGridRect.Width;
            double hRatio = container.RenderSize.Height / m_effectiveGridRect.Height;
            var cellWidth = Math.Min(wRatio, hRatio);
            foreach (var led in m_leds)
            {
                var pt = computeLEDPosition(led);
                Rect r = new Rect(pt.X * cellWidth, (m_effectiveGridRect.Height - pt.Y - 1) * cellWidth, cellWidth, cellWidth);
                if (r.Contains(pos))
                    return led.receptor;
            }

            return null;
        }

        /// <summary>
        /// A receptor moving can grow or shrink the grid bounds.
        /// </summary>
        private void receptor_PositionChanged(Receptor receptor, IntPoint newValue, IntPoint oldValue)
        {
            updateEffectiveGridRect();
        }

        /// <summary>
        /// Bounds are updated before repositioning, so moved controls use the new simulation
        /// dimensions.
        /// </summary>
        private void m_grid_ReceptorsMoved(List<Receptor> receptors)
        {
            updateEffectiveGridRect();
            foreach (var receptor in receptors)
            {
                var receptorControl = m_receptorControls.FirstOrDefault(x => x.Receptor == receptor);
                receptorControl?.updatePosition();
            }
        }

        /// <summary>
        /// Removes the receptor control and the LED entry for each deleted receptor and stops
        /// watching it. Bounds are recomputed once, only if something monitored was removed.
        /// </summary>
        private void m_grid_ReceptorsDeleted(IEnumerable<Receptor> receptors)
        {
            bool hasBeingRemoved = false;
            foreach (var receptor in receptors)
            {
                var receptorControl = m_receptorControls.FirstOrDefault(x => x.Receptor == receptor);
                if (receptorControl != null)
                {
                    receptorControl.onDelete();
                    m_receptorControls.Remove(receptorControl);
                }

                var led = m_leds.FirstOrDefault(x => x.receptor == receptor);
                if (led != null)
                    m_leds.Remove(led);

                if (receptorControl != null || led != null)
                {
                    receptor.PositionChanged -= receptor_PositionChanged; // Stop listening
                    hasBeingRemoved = true;
                }
            }

            if (hasBeingRemoved)
                updateEffectiveGridRect();
        }

        /// <summary>
        /// Adding can extend the bounds, so they are recomputed after the receptor is classified.
        /// </summary>
        private void m_grid_ReceptorAdded(Receptor receptor)
        {
            addReceptor(receptor);
            updateEffectiveGridRect();
        }

        /// <summary>
        /// Even when the bounds are unchanged, the LED wall is rebuilt because the set of LEDs may
        /// have changed. When the bounds change, every control gets the new dimensions and the
        /// container is resized.
        /// </summary>
        private void updateEffectiveGridRect()
        {
            updateInstructions();
            Rect r = computeEffectiveGridRect();
            if (r == m_effectiveGridRect)
            {
                updateLEDWall();
                return;
            }
            m_effectiveGridRect = r;
            foreach (MonitorReceptorControl control in m_receptorControls)
                control.setSimulationDimensions((int)m_effectiveGridRect.Width, (int)m_effectiveGridRect.Height, (int)m_effectiveGridRect.X, (int)m_effectiveGridRect.Y);
            updateLEDWall();
            onResize();
        }

        /// <summary>
        /// Shows the empty-monitor instructions only when nothing is monitored. The container is
        /// hidden exactly when they are shown.
        /// </summary>
        private void updateInstructions()
        {
            emptyMonitorBox.Visibility = (m_receptorControls.Count > 0 || m_leds.Count > 0) ? Visibility.Collapsed : Visibility.Visible;
            ledWallImg.Visibility = m_leds.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            container.Visibility = emptyMonitorBox.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Bounding box of all model receptor positions, inclusive of both ends, including
        /// receptors that are not monitored. Example: positions (2,3) and (5,7) give X=2, Y=3,
        /// width 3+1=4 and height 4+1=5. With no grid or no receptors it is a 1x1 cell at the
        /// origin.
        /// </summary>
        private Rect computeEffectiveGridRect()
        {
            Rect minMax = Rect.Empty;
            if (m_grid != null)
            {
                foreach (var receptor in m_grid.Model.Receptors)
                {
                    if (minMax == Rect.Empty)
                        minMax = new Rect(receptor.Position.X, receptor.Position.Y, 0, 0);
                    else
                        minMax.Union(new Point(receptor.Position.X, receptor.Position.Y));
                }
            }
            if (minMax == Rect.Empty)
                minMax = new Rect(0, 0, 1, 1);
            else
            {
                minMax.Width++;
                minMax.Height++;
            }
            return minMax;
        }

        /// <summary>
        /// Drops the wall when there are no LEDs. A new bitmap is only allocated when the grid size
        /// changes; otherwise the existing wall is cleared and every LED is re-added at its current
        /// offset.
        /// </summary>
        private void updateLEDWall()
        {
            if (m_leds.Count == 0)
            {
                if (m_ledWall != null)
                {
                    ledWallImg.Source = null;
                    m_ledWall = null;
                }
                return;
            }
            int w = (int)m_effectiveGridRect.Width;
            int h = (int)m_effectiveGridRect.Height;
            if (m_ledWall == null || m_ledWall.Width != w || m_ledWall.Height != h)
            {
                m_ledWall = new LEDWall(w, h);
                ledWallImg.Source = m_ledWall.Bitmap;
            }
            m_ledWall.clearLEDs();
            foreach (var led in m_leds)
            {
                var pt = computeLEDPosition(led);
                m_ledWall.addLED(led.colorEvaluator, led.whiteAttribute, pt.X, pt.Y);
            }
        }

        /// <summary>
        /// Position relative to the bounds' origin, so the top-left receptor maps to pixel (0,0) of
        /// the wall.
        /// </summary>
        private IntPoint computeLEDPosition(LEDInfo led)
        {
            int x = (int)(led.receptor.Position.X - m_effectiveGridRect.X);
            int y = (int)(led.receptor.Position.Y - m_effectiveGridRect.Y);
            return new IntPoint(x, y);
        }

        #endregion

        /// <summary>
        /// Current simulation; null when none is set.
        /// </summary>
        private GridSimulationViewModel m_grid;
        private bool m_isSelectingRange = false;
        private ScrollDragger m_dragger;
        /// <summary>
        /// Grid bounds in cell units; shared by hit-testing, layout and the LED wall.
        /// </summary>
        private Rect m_effectiveGridRect;
        private List<MonitorReceptorControl> m_receptorControls = new List<MonitorReceptorControl>();
        private LEDWall m_ledWall;
        private DispatcherTimer m_refreshTimer;
        /// <summary>
        /// Serialises value fetching and screen refreshes.
        /// </summary>
        private object m_refreshLock = new object();
        /// <summary>
        /// True while CompositionTarget_Rendering is attached.
        /// </summary>
        private bool m_isLEDWallRefreshing = false;
        private Point m_selectioRangeStartPos = new Point(0, 0);

        /// <summary>
        /// Pans a ScrollViewer by right-dragging its content. It records the scroll offsets at the
        /// press, then offsets them by how far the mouse has moved while captured.
        /// </summary>
        public class ScrollDragger
        {
            private readonly ScrollViewer _scrollViewer;
            private readonly UIElement _content;
            private Point _scrollMousePoint;
            private double _hOffY = 1.0;
            private double _hOffX = 1.0;
            public ScrollDragger(UIElement content, ScrollViewer scrollViewer)
            {
                _scrollViewer = scrollViewer;
                _content = content;
                content.MouseRightButtonDown += Content_MouseRightButtonDown;
                content.PreviewMouseMove += Content_PreviewMouseMove;
                content.PreviewMouseRightButtonUp += Content_PreviewMouseRightButtonUp;
            }

            private void Content_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
            {
                _content.ReleaseMouseCapture();
            }

            private void Content_PreviewMouseMove(object sender, MouseEventArgs e)
            {
                if (_content.IsMouseCaptured)
                {
                    // Moving the mouse 30 px left from where the drag started scrolls 30 px
                    // further right from the offset saved at the press.
                    var offsetX = _hOffX + (_scrollMousePoint.X - e.GetPosition(_scrollViewer).X);
                    _scrollViewer.ScrollToHorizontalOffset(offsetX);

                    var offsetY = _hOffY + (_scrollMousePoint.Y - e.GetPosition(_scrollViewer).Y);
                    _scrollViewer.ScrollToVerticalOffset(offsetY);
                }
            }

            /// <summary>
            /// Captures the mouse so PreviewMouseMove keeps scrolling until the right button is
            /// released.
            /// </summary>
            private void Content_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
            {
                _scrollMousePoint = e.GetPosition(_scrollViewer);
                _hOffY = _scrollViewer.VerticalOffset;
                _hOffX = _scrollViewer.HorizontalOffset;
                _content.CaptureMouse();
            }
        }
    }
}
