/*
 * Shows a percent value as the height of a filled bar up to 106 pixels and lets the user set it by
 * pressing and dragging. A press raises OnEnter and, when the control is enabled, captures the
 * mouse; moves while captured turn the pointer's height in container into Percent, which clamps,
 * resizes bar and raises ValueChanged. IsSelected, IsLinked and IsEnabled together pick the
 * brushes and the border storyboard in updateState. Hover effects only play while the control is
 * unselected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LE2.View.Board
{
    /// <summary>
    /// Interaction logic for GlassSliderControl.xaml
    /// </summary>
    public partial class GlassSliderControl : UserControl
    {
        /// <summary>
        /// Bar height in pixels at 100 percent, and also the drag range used in OnMouseMove.
        /// </summary>
        private const double m_maxHeight = 106;

        /// <summary>
        /// True while a press is being tracked with the mouse captured.
        /// </summary>
        private bool m_trakingMove;

        private bool m_isSelected;
        public bool IsSelected
        {
            set
            {
                // Equal values return early so updateState does not restart the storyboard.
                if (m_isSelected == value)
                {
                    return;
                }

                m_isSelected = value;
                updateState();
            }
            get
            {
                return m_isSelected;
            }
        }

        private bool m_isLinked;
        public bool IsLinked
        {
            set
            {
                // Same early return as IsSelected, avoiding a restyle when nothing changed.
                if (m_isLinked == value)
                {
                    return;
                }

                m_isLinked = value;
                updateState();
            }
            get
            {
                return m_isLinked;
            }
        }

        private double m_percent;
        public double Percent
        {
            get
            {
                return m_percent;
            }
            set
            {
                // limit homeless percent
                if (value < 0)
                {
                    value = 0;
                }
                else if (value > 100)
                {
                    value = 100;
                }

                // Truncated to whole pixels: 50 gives 53, and 50.5 gives 53.53, truncated to 53.
                int newHeight = (int)(m_maxHeight * (value / 100));
                m_percent = value;

                // limit useless painting
                if ((int)(bar.Height) == newHeight)
                {
                    // m_percent is already stored, but ValueChanged is raised only when the pixel
                    // height changes, so going from 50 to 50.5 updates Percent without an event.
                    return;
                }
                bar.Height = newHeight;
                
                if (ValueChanged != null)
                {
                    ValueChanged(m_percent);
                }
            }
        }

        public delegate void OnEnterHandler(GlassSliderControl slider);
        public event OnEnterHandler OnEnter;

        public delegate void ValueChangedHandler(double percent);


        public event ValueChangedHandler ValueChanged;

        public GlassSliderControl()
        {
            InitializeComponent();

            
            IsEnabledChanged += new DependencyPropertyChangedEventHandler(GlassSliderControl_IsEnabledChanged);
            IsVisibleChanged += new DependencyPropertyChangedEventHandler(GlassSliderControl_IsVisibleChanged);

            Percent = 0;

            updateState();
        }

        void GlassSliderControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            updateState();
        }

        private void updateState()
        {
            string barBrush = "SliderBarEnabledBrush";
            string borderBrush = "";
            string selectedBrush = "";

            // Disabled takes priority over linked, and linked over normal; linked reuses the
            // disabled bar fill but has its own borders.
            if (!IsEnabled)
            {
                barBrush = "SliderBarDisabledBrush";
                borderBrush = "SliderDisabledBorder";
                selectedBrush = "SliderSelectedDisabledBorder";
            }
            else if (IsLinked)
            {
                barBrush = "SliderBarDisabledBrush";
                borderBrush = "SliderLinkedBorder";
                selectedBrush = "SliderSelectedLinkedBorder";
            }
            else
            {
                borderBrush = "SliderEnabledBorder";
                selectedBrush = "SliderSelectedBorder";
            }

            bar.Fill = FindResource(barBrush) as Brush;
            borderRectangle.Stroke = FindResource(borderBrush) as Brush;

            Cursor = Cursors.Hand;

            // A selected slider plays SliderSelectedOn with the state's selected border, otherwise
            // SliderHoverOff resets the border; FindResource throws if a key is not found.
            if (IsSelected)
            {
                selectedBorder.Stroke = FindResource(selectedBrush) as Brush;
                selectedBorder.BeginStoryboard(FindResource("SliderSelectedOn") as System.Windows.Media.Animation.Storyboard);
            }
            else
            {
                selectedBorder.BeginStoryboard(FindResource("SliderHoverOff") as System.Windows.Media.Animation.Storyboard);
            }
        }

        public void onHover(bool on)
        {
            // While selected, hover is ignored so the selected animation is not replaced.
            if (!IsSelected)
            {
                if (on)
                {
                    selectedBorder.BeginStoryboard(FindResource("SliderHoverOn") as System.Windows.Media.Animation.Storyboard);
                }
                else
                {
                    selectedBorder.BeginStoryboard(FindResource("SliderHoverOff") as System.Windows.Media.Animation.Storyboard);
                }
            }
        }

        protected override void OnPreviewMouseDoubleClick(MouseButtonEventArgs e)
        {
            this.OnMouseDoubleClick(e);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            // OnEnter is raised on every press, even on a disabled slider, before tracking starts.
            if (OnEnter != null)
            {
                OnEnter(this);
            }

            if (IsEnabled)
            {
                m_trakingMove = true;

                // If capture fails, tracking is dropped, since moves outside the control would not
                // arrive.
                if (!this.CaptureMouse())
                {
                    m_trakingMove = false;
                }
            }

            e.Handled = true;
            base.OnPreviewMouseDown(e);
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            if (m_trakingMove)
            {
                m_trakingMove = false;
                this.ReleaseMouseCapture();
            }

            base.OnMouseUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (m_trakingMove)
            {
                // Y grows downward from the top of container, so the top means 100 percent and the
                // bottom 0; Y of 53 gives (106 - 53) / 106 * 100 = 50.
                double position = (e.GetPosition(container)).Y;

                // the user has to aim low to be active
                if (position < 5)
                {
                    // Anything above 5, including negative Y above the control while captured,
                    // snaps to 100 percent.
                    position = 0;
                }

                if (position > 101)
                {
                    // Anything below 101 snaps to the bottom, giving exactly 0 percent.
                    position = m_maxHeight;
                }

                double percent = ((m_maxHeight - position) / m_maxHeight) * 100;

                Percent = percent;
            }
        }

        void GlassSliderControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Hiding the control mid-drag releases capture so tracking does not carry on unseen.
            if (m_trakingMove)
            {
                this.ReleaseMouseCapture();
                m_trakingMove = false;
            }
        }
    }
}
