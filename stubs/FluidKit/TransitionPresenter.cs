// Stand-in for FluidKit's TransitionPresenter (FluidKit.Controls, assembly FluidKit; not served): only the members the sound
// views call. The presenter holds its items like a Grid (one shown at a time); ApplyTransition(from, to) shows "to" and hides
// "from", sliding both across the presenter when a SlideTransition is set and the presenter is on screen, then raises
// TransitionCompleted. FinishTransition() ends a running slide at once.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FluidKit.Controls
{
    /// <summary>Which way the content moves: Left / RightToLeft bring the new item in from the right.</summary>
    public enum Direction
    {
        LeftToRight,
        RightToLeft,
        Left,
        Right
    }

    public abstract class Transition
    {
        public Duration Duration { get; set; } = new Duration(TimeSpan.FromMilliseconds(500));
    }

    public class SlideTransition : Transition
    {
        public Direction Direction { get; set; } = Direction.RightToLeft;
    }

    public class TransitionPresenter : Grid
    {
        private UIElement m_from;
        private UIElement m_to;
        private int m_generation;

        public event EventHandler TransitionCompleted;

        public TransitionPresenter()
        {
            ClipToBounds = true;
        }

        /// <summary>The items; only the first is shown at first.</summary>
        public UIElementCollection Items
        {
            get { return Children; }
        }

        public Transition Transition { get; set; }

        public bool IsPlaying { get; private set; }

        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);
            UIElement added = visualAdded as UIElement;
            if (added != null && Children.Count > 1)
            {
                added.Visibility = Visibility.Hidden;
            }
        }

        public void ApplyTransition(UIElement from, UIElement to)
        {
            FinishTransition();
            SlideTransition slide = Transition as SlideTransition;
            if (from == null || from == to || slide == null || !IsVisible || ActualWidth <= 0)
            {
                if (from != null && from != to)
                {
                    from.Visibility = Visibility.Hidden;
                }
                to.Visibility = Visibility.Visible;
                return;
            }

            m_from = from;
            m_to = to;
            IsPlaying = true;
            int generation = ++m_generation;
            to.Visibility = Visibility.Visible;

            double sign = (slide.Direction == Direction.RightToLeft || slide.Direction == Direction.Left) ? -1 : 1;
            double width = ActualWidth;
            TranslateTransform fromTransform = new TranslateTransform();
            TranslateTransform toTransform = new TranslateTransform();
            from.RenderTransform = fromTransform;
            to.RenderTransform = toTransform;
            DoubleAnimation fromAnimation = new DoubleAnimation(0, sign * width, slide.Duration);
            DoubleAnimation toAnimation = new DoubleAnimation(-sign * width, 0, slide.Duration);
            toAnimation.Completed += (s, e) =>
            {
                if (IsPlaying && generation == m_generation)
                {
                    FinishTransition();
                }
            };
            fromTransform.BeginAnimation(TranslateTransform.XProperty, fromAnimation);
            toTransform.BeginAnimation(TranslateTransform.XProperty, toAnimation);
        }

        public void FinishTransition()
        {
            if (!IsPlaying)
            {
                return;
            }
            IsPlaying = false;
            m_from.RenderTransform = Transform.Identity;
            m_to.RenderTransform = Transform.Identity;
            m_from.Visibility = Visibility.Hidden;
            m_from = m_to = null;
            TransitionCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}
