/*
 * Shows a border overlay that appears at once and fades out. show makes it fully opaque and
 * visible. hide starts a 200 ms opacity animation to zero, and when that animation completes the
 * control is collapsed and shrunk to zero size. The pending fade is kept in m_fadeAnim, so a later
 * show can detach its completion handler before it collapses the control. The control starts
 * collapsed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LE2.View.Grid
{
    /// <summary>
    /// Interaction logic for GridSimulationSelectionRangeControl.xaml
    /// </summary>
    public partial class GridSimulationSelectionRangeControl : UserControl
    {
        public GridSimulationSelectionRangeControl()
        {
            InitializeComponent();
            this.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Reads true whenever the border has any background; setting true applies the control's
        /// "backgroundBrush" resource, and setting false removes the background.
        /// </summary>
        public bool TransparentBackground
        {
            get
            {
                return border.Background != null;
            }
            set
            {
                if (value)
                    border.Background = this.Resources["backgroundBrush"] as Brush;
                else
                    border.Background = null;
            }
        }

        /// <summary>
        /// The getter reports only the left edge, while the setter applies the value to all four
        /// edges.
        /// </summary>
        public double BorderThickness
        {
            get
            {
                return border.BorderThickness.Left;
            }
            set
            {
                border.BorderThickness = new Thickness(value);
            }
        }



        public void show()
        {
            if (m_fadeAnim != null)
                m_fadeAnim.Completed -= new EventHandler(anim_Completed);
            // An animation overrides the local Opacity value, so it must be removed here;
            // otherwise the assignment below would have no visible effect while a fade is running
            // or has finished.
            this.BeginAnimation(UserControl.OpacityProperty, null);
            this.Opacity = 1f;
            this.Visibility = System.Windows.Visibility.Visible;
        }

        public void hide()
        {
            if(this.Visibility == System.Windows.Visibility.Collapsed)
                return;

            DoubleAnimation anim = new DoubleAnimation(0f, new Duration(TimeSpan.FromMilliseconds(200)));
            anim.Completed += new EventHandler(anim_Completed);
            m_fadeAnim = anim;
            this.BeginAnimation(UserControl.OpacityProperty, anim);
        }

        private DoubleAnimation m_fadeAnim;

        /// <summary>
        /// Runs after the fade ends. It collapses the control and removes the animation so Opacity
        /// falls back to its local value. Width and Height are set to zero, so the control has no
        /// size until a caller sets one again.
        /// </summary>
        void anim_Completed(object sender, EventArgs e)
        {
            this.Visibility = System.Windows.Visibility.Collapsed;
            m_fadeAnim.Completed -= new EventHandler(anim_Completed);
            this.BeginAnimation(UserControl.OpacityProperty, null);
            this.Width = 0;
            this.Height = 0;
        }
    }
}
