/*
 * Displays one channel as a tile with an id, a name and a value, and animates two overlay borders:
 * a hover border that fades with the mouse and a selection border driven by IsSelected. The tile
 * shows the value rounded to two places. The tooltip shows the value to two decimals, followed by
 * an optional extra line of text, and it is rebuilt only while the pointer is over the tile.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LE2.View.Grid
{
    /// <summary>
    /// Interaction logic for DetailChannelControl.xaml
    /// </summary>
    public partial class DetailChannelControl : UserControl
    {
        /// <summary>
        /// Set by the mouse enter and leave overrides; updateToolTip only rebuilds the tooltip
        /// while this is true.
        /// </summary>
        bool m_isMouseOver;

        int m_id;

        double m_value;
        private bool m_isSelected;
        /// <summary>
        /// Extra tooltip line; the empty string means the tooltip holds only the value.
        /// </summary>
        private string m_toolTipText="";
        public DetailChannelControl()
        {
            InitializeComponent();

            // Both overlays start invisible; after this their opacity is changed only through
            // animations.
            selectedBorder.Opacity= 0;
            hoverBorder.Opacity = 0;


            LE.View.ViewConstants.configureInstantValueToolTip(this);

            Focusable = true;
        }


        public string Text
        {
            set { this.nameBox.Text = value; }
            get { return this.nameBox.Text;}
        }

        public void setToolTip(String toolTip)
        {
            m_toolTipText = toolTip;
            updateToolTip();
        }

        public int Id
        {
            get { return m_id; }
            set
            {
                m_id = value;
                idBox.Text = String.Format("{0}", m_id);
            }
        }

        public bool IsSelected
        {
            get { return m_isSelected; }
            set
            {
                // An unchanged value returns early, so the 200 ms fade is not restarted on every
                // assignment.
                if (m_isSelected == value)
                {
                    return;
                }

                m_isSelected = value;

                double opacity = 0;
                if (value)
                {
                    opacity = 1;
                }

                System.Windows.Media.Animation.DoubleAnimation anim = new System.Windows.Media.Animation.DoubleAnimation(opacity, new Duration(new TimeSpan(0, 0, 0, 0, 200)));
                selectedBorder.BeginAnimation(UIElement.OpacityProperty, anim);
            }
        }

        public double Value
        {
            get { return m_value; }
            set
            {
                // The comparison uses the stored unrounded value, so a change hidden by rounding,
                // such as 1.231 to 1.232, still rewrites the text and tooltip.
                if (value != m_value)
                {
                    // The tile text uses current-culture formatting, unlike the invariant tooltip,
                    // so 3.14159 may show as 3.14 or 3,14.
                    double val = Math.Round(value, 2);
                    valueBox.Text = val.ToString();
                    m_value = value;
                    updateToolTip();
                }
            }
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            m_isMouseOver = true;
            base.OnMouseEnter(e);

            System.Windows.Media.Animation.DoubleAnimation anim = new System.Windows.Media.Animation.DoubleAnimation(1, new Duration(new TimeSpan(0, 0, 0, 0, 100)));
            hoverBorder.BeginAnimation(UIElement.OpacityProperty, anim);

            // Rebuilt on entry, because value changes made while the pointer was away did not
            // touch the tooltip.
            updateToolTip();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            m_isMouseOver = false;
            base.OnMouseLeave(e);

            System.Windows.Media.Animation.DoubleAnimation anim = new System.Windows.Media.Animation.DoubleAnimation(0, new Duration(new TimeSpan(0, 0, 0, 0, 200)));
            hoverBorder.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        private void updateToolTip()
        {
            if (m_isMouseOver)
            {
                String toolTip = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.00}", Value);

                if (m_toolTipText != "")
                {
                    // The carriage return puts the extra text on its own line, e.g. value 2.5 and
                    // text "gain" give "2.50" then "gain".
                    toolTip += "\r" + m_toolTipText;
                }

                this.ToolTip = toolTip;
            }
        }
    }
}
