using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace LE2.View.Grid
{
    /// <summary>
    /// The scrolling area of a grid view: a ScrollViewer with hidden scroll bars (the grid view shows its own scroll
    /// buttons), smooth scrolling to a point, stepping by keys, and a notification when what it can scroll changes.
    /// </summary>
    public class ScrollableGridControl : ScrollViewer
    {
        public delegate void UpdateCanScrollsHandler();
        public event UpdateCanScrollsHandler UpdateCanScrolls;

        private const double STEP = 40;
        /// <summary>
        /// The animation ticks about every 15 ms, which is roughly 66 steps a second.
        /// </summary>
        private readonly DispatcherTimer m_animation = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15) };
        /// <summary>
        /// Target offsets. They follow the real offsets whenever no glide is running.
        /// </summary>
        private double m_horizontal, m_vertical;

        public ScrollableGridControl()
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            m_animation.Tick += animation_Tick;
            ScrollChanged += (s, e) =>
            {
                // During a glide, every step raises ScrollChanged. Copying the offset then would
                // replace the target with the halfway point and end the glide early.
                if (!m_animation.IsEnabled)
                {
                    m_horizontal = HorizontalOffset;
                    m_vertical = VerticalOffset;
                }
                UpdateCanScrolls?.Invoke();
            };
        }

        /// <summary>The horizontal offset being scrolled to.</summary>
        public double Horizontal { get { return m_horizontal; } }
        /// <summary>The vertical offset being scrolled to.</summary>
        public double Vertical { get { return m_vertical; } }

        public bool CanScroll { get { return ScrollableWidth > 0 || ScrollableHeight > 0; } }
        public bool CanScrollLeft { get { return HorizontalOffset > 0; } }
        public bool CanScrollRight { get { return HorizontalOffset < ScrollableWidth; } }
        public bool CanScrollUp { get { return VerticalOffset > 0; } }
        public bool CanScrollDown { get { return VerticalOffset < ScrollableHeight; } }

        public void scrollTo(double x, double y)
        {
            scrollTo(x, y, true, false);
        }

        /// <summary>Scrolls so that (x, y) is the top left corner: gliding there when animated, at once when immediate.</summary>
        public void scrollTo(double x, double y, bool animated, bool immediate)
        {
            // The target is clamped to the scrollable range, so an overshooting request stops at
            // the edge.
            m_horizontal = Math.Max(0, Math.Min(ScrollableWidth, x));
            m_vertical = Math.Max(0, Math.Min(ScrollableHeight, y));
            if (animated && !immediate)
            {
                m_animation.Start();
                return;
            }
            m_animation.Stop();
            ScrollToHorizontalOffset(m_horizontal);
            ScrollToVerticalOffset(m_vertical);
        }

        private void animation_Tick(object sender, EventArgs e)
        {
            // Each tick moves a third of the remaining distance, then lands exactly once both axes
            // are within 1 pixel. A 300-pixel move takes about 15 ticks.
            double dx = m_horizontal - HorizontalOffset, dy = m_vertical - VerticalOffset;
            if (Math.Abs(dx) < 1 && Math.Abs(dy) < 1)
            {
                m_animation.Stop();
                ScrollToHorizontalOffset(m_horizontal);
                ScrollToVerticalOffset(m_vertical);
                return;
            }
            ScrollToHorizontalOffset(HorizontalOffset + dx / 3);
            ScrollToVerticalOffset(VerticalOffset + dy / 3);
        }

        /// <summary>Scrolls one step, or to the end.</summary>
        public void scrollLeft(bool toEnd) { scrollTo(toEnd ? 0 : m_horizontal - STEP, m_vertical); }
        public void scrollRight(bool toEnd) { scrollTo(toEnd ? ScrollableWidth : m_horizontal + STEP, m_vertical); }
        public void scrollUp(bool toEnd) { scrollTo(m_horizontal, toEnd ? 0 : m_vertical - STEP); }
        public void scrollDown(bool toEnd) { scrollTo(m_horizontal, toEnd ? ScrollableHeight : m_vertical + STEP); }

        /// <summary>Page and Home/End keys scroll; true when the key was used.</summary>
        public bool processKeyDown(Key key)
        {
            switch (key)
            {
                // Page keys move by one viewport height.
                case Key.PageUp: scrollTo(m_horizontal, m_vertical - ViewportHeight); return true;
                case Key.PageDown: scrollTo(m_horizontal, m_vertical + ViewportHeight); return true;
                case Key.Home: scrollTo(0, 0); return true;
                case Key.End: scrollTo(ScrollableWidth, ScrollableHeight); return true;
            }
            return false;
        }
    }
}
