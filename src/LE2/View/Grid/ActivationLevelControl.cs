using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace LE2.View.Grid
{
    /// <summary>A small square lit as much as its Value (0..100): activity of a Wii input, beat of the Link clock.</summary>
    public class ActivationLevelControl : Border
    {
        private readonly SolidColorBrush m_fill = new SolidColorBrush(Colors.Orange);
        private double m_value;

        public ActivationLevelControl()
        {
            Width = 12;
            Height = 12;
            Margin = new System.Windows.Thickness(2);
            BorderBrush = Brushes.Gray;
            BorderThickness = new System.Windows.Thickness(1);
            // Starts fully transparent, which matches a Value of 0.
            m_fill.Opacity = 0;
            Background = m_fill;
        }

        public double Value
        {
            get { return m_value; }
            set
            {
                m_value = value;
                // Opacity is Value / 100 clamped to 0..1: 50 gives 0.5, 150 gives 1 and -5 gives
                // 0. Value itself is stored unclamped.
                m_fill.Opacity = Math.Max(0.0, Math.Min(1.0, value / 100.0));
            }
        }
    }
}
