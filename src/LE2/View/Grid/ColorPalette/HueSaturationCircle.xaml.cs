/*
 * Lets the user lay out an ordered path of colour markers on a hue/saturation wheel: the angle
 * from the centre gives the hue, the distance over the radius gives the saturation, and each
 * marker keeps its own luminance. Markers sit in m_markers in path order, and m_lines[i] joins
 * marker i to marker i+1; in a loop, one extra dashed, non-clickable line at the end of m_lines
 * joins the last marker back to the first. Pressing the background appends a marker, pressing a
 * line inserts one after that line's start, and pressing a marker drags it; all three go through
 * startMovingMarker, mouse capture and container_MouseMove. Colour and position are kept in step
 * both ways: hslFromPos turns a drag point into an HSL, posFromHSL places a marker from its HSL,
 * and OnRenderSizeChanged re-places every marker after a resize. MarkerSelected and MarkerChanged
 * report selection and any add, remove or colour change.
 */
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using ColorConverter = LE.Model.Color.ColorConverter;
using File = System.IO.File;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using LE.Model;
using LE.Model.Color;
using LE.View;
using Math = System.Math;


namespace LE2.View.Grid.ColorPalette
{
    public partial class HueSaturationCircle : UserControl
    {
        /// <summary>
        /// Markers in path order; index 0 is the start marker, which cannot be removed and is drawn
        /// above the others.
        /// </summary>
        private List<ColorMarkerControl> m_markers;
        /// <summary>
        /// Entry i joins marker i and marker i+1, so there is one fewer line than markers, plus a
        /// final closing line while m_isLoop is set.
        /// </summary>
        private List<Line> m_lines;

        private ColorMarkerControl m_activeMarker;
        private bool m_isLoop = false;
        /// <summary>
        /// Vector from the press point to the grabbed marker's centre, added to each mouse position
        /// so the marker does not jump to centre on the pointer; it is zero for newly created
        /// markers.
        /// </summary>
        private Point m_activeMarkerClickOffset;
        private Point m_startDragPoint;
        /// <summary>
        /// Set when an existing marker is pressed; while it is set, moves of 5 pixels or less from
        /// m_startDragPoint are ignored, so a plain click does not shift the marker.
        /// </summary>
        private bool m_moveSnapToDragPoint;


        public HueSaturationCircle()
        {
            m_markers = new List<ColorMarkerControl>();
            m_lines = new List<Line>();
            // InitializeComponent must run before Colors is set, because adding markers puts them
            // into the named panels.
            InitializeComponent();
            this.MouseDown += HueSaturationCircle_MouseDown;
            // Default path of three fully saturated mid-luminance markers at hues 0, 120 and 240.
            // Before layout RenderSize is zero, so they sit at the origin until
            // OnRenderSizeChanged re-places them.
            Colors = new[] {new HSL(0, 1, .5f), new HSL(120, 1, .5f), new HSL(240, 1, .5f)};
        }

        public IEnumerable<HSL> Colors
        {
            get  
            {
                // Each marker's HSL is copied, so changing a returned value does not move a
                // marker.
                var colors = m_markers.Select(x => new HSL(x.HSL)).ToList();
                // A loop is reported by repeating the first colour at the end: red, green and blue
                // in a loop give four entries ending in red. The setter reads the same form back.
                return m_isLoop ? new List<HSL>(colors) {new HSL(colors.First())} : colors;
            }
            set 
            {
                // Null or empty input leaves the path as it is, which also ensures there is a
                // marker for selectMarker below.
                if (value == null || value.Count() == 0)
                    return;

                // Deleting from the end each time makes rawDeleteMarker drop the line before that
                // marker, and leaves the closing line for removeLoopLine.
                int markersToRemove = m_markers.Count;
                for (int i = 0; i < markersToRemove; i++)
                    rawDeleteMarker(m_markers[m_markers.Count - 1]);

                if (m_isLoop && m_lines.Count > 0)
                    removeLoopLine();

                var colors = new List<HSL>(value);
                // m_isLoop is cleared while markers are added, so newLine appends plain lines
                // rather than inserting them ahead of a closing line.
                m_isLoop = false;
                // A first colour equal to the last marks a loop, and the duplicate is dropped so
                // it does not become a marker of its own; a single colour never counts as a loop.
                bool hasLoop = colors.Count > 1 && colors.First().Equals(colors.Last());
                if (hasLoop)
                    colors.RemoveAt(colors.Count - 1);

                foreach (var color in colors)
                   addMarker(color);

                m_isLoop = hasLoop;
                // The closing line is created only after every marker exists, so it ends up last
                // in m_lines.
                if (m_isLoop)
                    newLine(true);

                updateAllLines();
                selectMarker(m_markers[0]);
            }
        }

        public bool IsLoop
        {
            get { return m_isLoop; }
        }

        public ColorMarkerControl SelectedMarker 
        {
            get { return m_activeMarker; }
        }

        /// <summary>
        /// Sets a marker's colour and derives its position from it, the reverse of updateMarkerPos,
        /// which derives the colour from a position.
        /// </summary>
        public void setMarkerHSL(ColorMarkerControl marker, HSL hsl)
        {
            marker.HSL = hsl;

            rawUpdateMarkerPos(marker, posFromHSL(hsl, (int) circleContainer.RenderSize.Width, (int) circleContainer.RenderSize.Height));
        }

        public void removeMarker(ColorMarkerControl marker)
        {
            int index = m_markers.IndexOf(marker);
            if (index == -1)
            return;

            // The start marker anchors the path and is never removed.
            if (marker.IsStartMarker)
                return;

            // In a loop of two markers, removing one would leave a single marker closing onto
            // itself, so the closing line is dropped and the path becomes open.
            if (m_isLoop && m_markers.Count == 2)
            {
                removeLoopLine();
                m_isLoop = false;
            }

            rawDeleteMarker(marker);

            if (m_activeMarker == marker)
                selectMarker(m_markers.Count > index ? m_markers[index] : m_markers[index - 1]);

            if (MarkerChanged != null)
                MarkerChanged(marker);
        }

        /// <summary>
        /// Removes a marker, its event hooks and the line ending at it (m_lines[index - 1]) without
        /// touching selection, the start flag or the loop state; callers handle those.
        /// </summary>
        private void rawDeleteMarker(ColorMarkerControl marker)
        {
            int index = m_markers.IndexOf(marker);
            if (index == -1)
                return;
            
            marker.MouseDown -= marker_MouseDown;
            marker.ColorChanged -= marker_ColorChanged;
            marker.Deleted -= marker_Deleted;

            container.Children.Remove(marker);
            m_markers.Remove(marker);

            // The first marker has no line ending at it, so only the marker itself is removed for
            // index 0.
            if (index - 1 >= 0)
            {
                Line line = m_lines[index - 1];
                line.MouseEnter -= line_MouseEnter;
                line.MouseLeave -= line_MouseLeave;
                line.MouseDown -= line_MouseDown;
                lineContainer.Children.Remove(line);
                m_lines.Remove(line);
                updateAllLines();
            }
        }

        private void HueSaturationCircle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Reached only for presses on empty wheel area, since presses on markers and lines are
            // marked handled; the new marker follows the pointer at once, with no offset or click
            // threshold.
            var marker = addMarker(e.GetPosition(container));
            m_activeMarkerClickOffset = new Point(0, 0);
            m_moveSnapToDragPoint = false;
            startMovingMarker(marker);
        }

        private ColorMarkerControl addMarker(HSL hsl)
        {
            var marker = new ColorMarkerControl();
            marker.HSL = hsl;
            addMarker(marker);
            
            rawUpdateMarkerPos(marker, posFromHSL(hsl, (int) circleContainer.RenderSize.Width, (int) circleContainer.RenderSize.Height));
            
            return marker;
        }

        private ColorMarkerControl addMarker(Point pos)
        {
            var marker = new ColorMarkerControl();
            addMarker(marker);

            // Hue and saturation come from the point, while luminance is kept from the marker's
            // current HSL.
            updateMarkerPos(marker, pos);
            updateAllLines();

            return marker;
        }

        /// <summary>
        /// Wires a marker in at the end of the path. The first marker becomes the start marker with
        /// z-index 1000; later ones get 0 and a line from the previous marker.
        /// </summary>
        private void addMarker(ColorMarkerControl marker)
        {
            marker.MouseDown += marker_MouseDown;
            marker.ColorChanged += marker_ColorChanged;
            marker.Deleted += marker_Deleted;
            container.Children.Add(marker);
            m_markers.Add(marker);

            if (m_markers.Count > 1)
                newLine(false);

            marker.IsStartMarker = m_markers.Count == 1 ? true : false;
            Panel.SetZIndex(marker, marker.IsStartMarker ? 1000 : 0);

            if (MarkerChanged != null)
                MarkerChanged(marker);
        }

        private void marker_Deleted(ColorMarkerControl marker)
        {
            removeMarker(marker);
        }

        private void marker_ColorChanged(ColorMarkerControl marker)
        {
            if (MarkerChanged != null)
                MarkerChanged(marker); 
        }

        /// <summary>
        /// Plain lines get a hand cursor, a hover highlight and a press handler that inserts a
        /// marker. The closing loop line gets none of these, so it cannot be split.
        /// </summary>
        private Line newLine(bool isLoopLine)
        {
            var line = new Line();
            line.Stroke = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0));
            line.StrokeEndLineCap = PenLineCap.Round;
            line.StrokeThickness = 3;
            if (!isLoopLine)
            {
                line.Cursor = Cursors.Hand;
                line.MouseEnter += line_MouseEnter;
                line.MouseLeave += line_MouseLeave;
                line.MouseDown += line_MouseDown;
            }
                

            // While in a loop, a new plain line is inserted two entries from the end, so the
            // closing line stays last, where updateLine and removeLoopLine look for it.
            if (m_isLoop && !isLoopLine)
            {
                lineContainer.Children.Insert(lineContainer.Children.Count - 2, line);
                m_lines.Insert(m_lines.Count - 2, line);
            }
            else
            {
                lineContainer.Children.Add(line);
                m_lines.Add(line);
            }
            return line;
        }

        /// <summary>
        /// Appends a marker, then moves it to index in both the panel and m_markers. Lines are
        /// placed only by index, so updateAllLines re-routes every line to the new neighbour pairs.
        /// </summary>
        private ColorMarkerControl insertMarker(int index, Point pos)
        {
            var marker = addMarker(pos);

            container.Children.Remove(marker);
            m_markers.Remove(marker);
            
            container.Children.Insert(index, marker);
            m_markers.Insert(index, marker);

            updateAllLines();
            
            return marker;
        }

        private void updateAllLines()
        {
            for (int i = 0; i < m_lines.Count; i++)
                updateLine(i);
        }

        private void line_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var line = sender as Line;
            int index = m_lines.IndexOf(line);
            // Line i runs from marker i to marker i+1, so the new marker goes in at i+1, between
            // them.
            var marker = insertMarker(index + 1, e.GetPosition(container));
            m_activeMarkerClickOffset = new Point(0, 0);
            m_moveSnapToDragPoint = false;
            startMovingMarker(marker);

            // Marking the event handled keeps it from reaching HueSaturationCircle_MouseDown,
            // which would add a second marker.
            e.Handled = true;
        }

        private void line_MouseLeave(object sender, MouseEventArgs e)
        {
            (sender as Line).Stroke = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0));
        }

        private void line_MouseEnter(object sender, MouseEventArgs e)
        {
            (sender as Line).Stroke = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));
        }

        private void marker_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var marker = sender as ColorMarkerControl;

            m_startDragPoint = e.GetPosition(container);
            m_moveSnapToDragPoint = true;

            // Offset from the press point to the marker centre. A centre at (110, 60) pressed at
            // (105, 58) gives (5, 2), so a mouse position of (120, 70) puts the centre at (125,
            // 72).
            m_activeMarkerClickOffset.X = Canvas.GetLeft(marker) + marker.Width / 2 - m_startDragPoint.X;
            m_activeMarkerClickOffset.Y = Canvas.GetTop(marker) + marker.Height / 2 - m_startDragPoint.Y;
            
            startMovingMarker(marker);

            e.Handled = true;
        }

        /// <summary>
        /// Capturing the mouse on container means moves and the release are seen even outside the
        /// control; container_MouseUp removes both handlers and releases the capture.
        /// </summary>
        private void startMovingMarker(ColorMarkerControl marker)
        {
            selectMarker(marker);

            container.MouseMove += container_MouseMove;
            container.MouseUp += container_MouseUp;
            container.CaptureMouse();
        }

        public delegate void MarkerSelectedHandler(ColorMarkerControl marker);
        public delegate void MarkerChangedHandler(ColorMarkerControl marker);

        public event MarkerChangedHandler MarkerChanged;
        public event MarkerSelectedHandler MarkerSelected;

        /// <summary>
        /// The previous marker drops back to z-index 0 and the new one rises to 100; the start
        /// marker keeps its 1000 in both cases.
        /// </summary>
        private void selectMarker(ColorMarkerControl marker)
        {
            if (m_activeMarker != null)
            {
                m_activeMarker.IsSelected = false;
                if (!m_activeMarker.IsStartMarker)
                    Panel.SetZIndex(m_activeMarker, 0);
            }
                
            m_activeMarker = marker;
            m_activeMarker.IsSelected = true;
            if (!m_activeMarker.IsStartMarker)
                Panel.SetZIndex(m_activeMarker, 100);

            if (MarkerSelected != null)
                MarkerSelected(marker);
        }

        private void updateMarkerPos(ColorMarkerControl marker, Point pos)
        {
            HSL hsl = hslFromPos(ref pos);
            hsl.Luminance = marker.HSL.Luminance;

            marker.HSL = hsl;

            rawUpdateMarkerPos(marker, pos);
        }

        /// <summary>
        /// Maps a point to hue and saturation at luminance 0.5. pos is passed by ref because a
        /// point outside the wheel is moved onto the rim, and the caller then draws the marker
        /// there.
        /// </summary>
        private HSL hslFromPos(ref Point pos)
        {
            double originX = circleContainer.RenderSize.Width / 2;
            double originY = circleContainer.RenderSize.Height / 2;
            double radius = computeRadius(circleContainer.RenderSize.Width, circleContainer.RenderSize.Height);

            // The replacement point lies exactly one radius from the origin, so a marker dragged
            // past the edge stays on the rim.
            if (Constants.distanceBetweenPoints(pos.X, pos.Y, originX, originY) > radius)
            {
                double h = Constants.degreesBetweenPoints(pos.X, pos.Y, originX, originY);
                double x = originX - radius * Math.Cos(h / 360.0 * Math.PI * 2);
                double y = radius * Math.Sin(h / 360.0 * Math.PI * 2) + originY;
                pos.X = x;
                pos.Y = y;
            }
            
            HSL hsl = new HSL();
            hsl.Luminance = 0.5f;
            double distance = Constants.distanceBetweenPoints(originX, originY, pos.X, pos.Y);
            var hue = Constants.degreesBetweenPoints(originX, originY, pos.X, pos.Y);
            // Saturation is distance over radius: 0 at the centre and 1 on the rim.
            var sat = distance / radius;

            hsl.Hue = (float)hue;
            hsl.Saturation = (float)sat;

            return hsl;
        }

        /// <summary>
        /// Reverse of hslFromPos. With width 200 and height 100, the origin is (100, 50) and the
        /// radius 50; hue 90 at saturation 1 gives (100, 0), and hue 0 at saturation 0.5 gives
        /// (125, 50).
        /// </summary>
        private Point posFromHSL(HSL hsl, int width, int height)
        {
            int originX = width / 2;
            int originY = height / 2;
            double radius = computeRadius(width, height);

            double angle = hsl.Hue / 360f * Math.PI * 2; 
            double x = radius * hsl.Saturation * Math.Cos(angle) + originX;
            // Y is subtracted because screen y grows downward, so increasing hue runs
            // counter-clockwise on screen.
            double y = originY - radius * hsl.Saturation * Math.Sin(angle);

            return new Point(x, y);
        }

        /// <summary>
        /// The wheel fits the smaller side: 200 by 100 gives a radius of 50.
        /// </summary>
        private double computeRadius(double width, double height)
        {
            return Math.Min(width / 2, height / 2);
        }

        /// <summary>
        /// Canvas places a marker by its top-left corner, so half its size is subtracted to centre
        /// it on pos.
        /// </summary>
        private void rawUpdateMarkerPos(ColorMarkerControl marker, Point pos)
        {
            Canvas.SetTop(marker, pos.Y - marker.Height / 2);
            Canvas.SetLeft(marker, pos.X - marker.Width / 2);
            
            int index = m_markers.IndexOf(marker);
            // These calls refresh the line leaving the marker and the line arriving at it;
            // updateLine ignores the index -1 produced for the first marker.
            updateLine(index);
            updateLine(index - 1);

            // In a loop, the first marker is also the end of the closing line.
            if (m_isLoop && index == 0)
                updateLine(m_lines.Count - 1);
        }

        private void updateLine(int index)
        {
            // Skips indexes that have no line: the slot after the last marker on an open path,
            // negatives, an empty path, or an index past the end of m_lines.
            if (!m_isLoop && index >= m_markers.Count - 1 || index < 0 || m_markers.Count == 0 || m_lines.Count <= index)
                return;

            var marker1 = m_markers[index];
            var marker2 = index == m_markers.Count - 1 ? m_markers.First() : m_markers[index + 1];
            var line = m_lines[index];
            
            // Only the closing line is dashed, 2 on and 2 off; any other line has its dash pattern
            // cleared.
            if (m_isLoop && index == m_markers.Count - 1)
            {
                DoubleCollection doubleCollection = new DoubleCollection();
                doubleCollection.Add(2);
                doubleCollection.Add(2);
                line.StrokeDashArray = doubleCollection;
            }
            else
                line.StrokeDashArray = null;

            line.X1 = Canvas.GetLeft(marker1) + marker1.Width / 2;
            line.Y1 = Canvas.GetTop(marker1) + marker1.Height / 2;

            line.X2 = Canvas.GetLeft(marker2) + marker2.Width / 2;
            line.Y2 = Canvas.GetTop(marker2) + marker2.Height / 2;
        }

        /// <summary>
        /// Removes the last entry of m_lines, which is the closing line only while m_isLoop holds,
        /// so callers check that first.
        /// </summary>
        private void removeLoopLine()
        {
            var line = m_lines.Last();
            lineContainer.Children.Remove(line);
            m_lines.Remove(line);
        }

        private void container_MouseUp(object sender, MouseButtonEventArgs e)
        {
            container.MouseMove -= container_MouseMove;
            container.MouseUp -= container_MouseUp;
            container.ReleaseMouseCapture();
        }

        private void container_MouseMove(object sender, MouseEventArgs e)
        {
            Point mousePos = e.GetPosition(container);

            // A new marker moves on the first event. An existing marker moves only once the
            // pointer leaves a 5-pixel band on either axis; the flag is then cleared, so every
            // later move applies.
            if (!m_moveSnapToDragPoint || Math.Abs(mousePos.X - m_startDragPoint.X) > 5 || Math.Abs(mousePos.Y - m_startDragPoint.Y) > 5)
            {
                mousePos.X += m_activeMarkerClickOffset.X;
                mousePos.Y += m_activeMarkerClickOffset.Y;

                updateMarkerPos(m_activeMarker, mousePos);
                m_moveSnapToDragPoint = false;
            }
            e.Handled = true;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            // At zero width, re-placing would pile every marker onto the origin.
            if (sizeInfo.NewSize.Width == 0)
                return;

            // Markers are re-placed from their stored colours, so a resize changes only their
            // positions, never their colours.
            foreach (var marker in m_markers)
                rawUpdateMarkerPos(marker, posFromHSL(marker.HSL, (int) circleContainer.RenderSize.Width, (int) circleContainer.RenderSize.Height));
        }

        /// <summary>
        /// Renders the wheel once at a fixed 800 by 800 pixels and lets the brush scale it
        /// uniformly; freezing makes the bitmap and brush read-only, which allows the brush to be
        /// cached.
        /// </summary>
        private void updateBackground()
        {
            int width = 800;
            int height = 800;
            
            var img = ViewConstants.createBitmap(width, height, drawingContext => drawBackground(drawingContext, width, height));
            img.Freeze();

            var brush = new ImageBrush(img);
            brush.Stretch = Stretch.Uniform;
            
            RenderOptions.SetCachingHint(brush, CachingHint.Cache);
            brush.Freeze();
            circleContainer.Background = brush;
        }

        /// <summary>
        /// Paints a 1-by-1 rectangle for each pixel inside the radius, with the same angle and
        /// distance mapping as hslFromPos, so the colour under a marker matches its hue and
        /// saturation.
        /// </summary>
        private void drawBackground(DrawingContext drawingContext, int width, int height)
        {
            int originX = width / 2;
            int originY = height / 2;
            double radius = computeRadius(width, height);

            var hsl = new HSL();
            var rgb = new RGB();
            hsl.Luminance = 0.5f;
            
            // A transparent fill over the whole area comes first, so the drawing spans the full
            // size while the corners outside the circle stay see-through.
            drawingContext.DrawRectangle(new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)), null, new System.Windows.Rect(0, 0, width, height));
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    double distance = Constants.distanceBetweenPoints(originX, originY, x, y);
                    if (distance <= radius)
                    {
                        var hue = Constants.degreesBetweenPoints(originX, originY, x, y);
                        var sat = distance / radius;

                        hsl.Hue = (float) hue;
                        hsl.Saturation = (float) sat;

                        ColorConverter.HSL2RGB(hsl, rgb);
                        drawingContext.DrawRectangle(new SolidColorBrush(Color.FromRgb(rgb.Red, rgb.Green, rgb.Blue)), null, new System.Windows.Rect(x, y, 1, 1));
                    }
                }
            }
        }
    }
}
