/*
 * Displays one MIDI note or controller as a tile whose background brightness follows its value,
 * with hover and selection borders that fade in and out. The value range given to the constructor
 * scales both the background opacity, up to 0.8, and the percentage shown in the tooltip. The
 * tooltip is rebuilt only while the pointer is over the tile. The label shows either the 1-based
 * id or text supplied through setText.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LE.Model;
using LE.View;
using LE.Model.Midi;

namespace LE2.View.Grid
{
    /// <summary>
    /// Interaction logic for MidiChannelControl.xaml
    /// </summary>
    public partial class MidiChannelControl : UserControl
    {
        /// <summary>
        /// Set by the mouse enter and leave overrides; updateToolTip does nothing while this is
        /// false.
        /// </summary>
        bool m_isMouseOver;


        /// <summary>
        /// Bounds of the incoming value; they are passed to Constants.scale for the background and
        /// to Constants.scaleNoRestrain for the tooltip.
        /// </summary>
        Double m_min;

        Double m_max;


        int m_id;

        double m_value;
        private bool m_isSelected;
        private string m_toolTipText="";
        public MidiChannelControl(Double min, Double max)
        {
            InitializeComponent();

            m_min = min;
            m_max = max;

            selectedBorder.Opacity= 0;
            hoverBorder.Opacity = 0;
            // The background starts dark; a first Value of 0 equals the initial field, so it is
            // not applied and the background stays dark.
            bgBrush.Opacity = 0;


            LE.View.ViewConstants.configureInstantValueToolTip(this);

            Focusable = true;
        }



        /// <summary>
        /// Sets the label and the extra tooltip line in one call.
        /// </summary>
        public void setText(String id, String toolTip)
        {
            name.Text = id;
            m_toolTipText = toolTip;
            updateToolTip();
        }

        public String getText()
        {
            return name.Text;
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
                // The label is 1-based, e.g. id 0 shows "1"; setText can later replace it.
                name.Text = String.Format("{0}", m_id + 1);
            }
        }

        public bool IsSelected
        {
            get { return m_isSelected; }
            set
            {
                // An unchanged value returns early, so the 200 ms fade is not restarted.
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
                if (value != m_value)
                {
                    // The value is scaled from the m_min..m_max range onto the 0..0.8 opacity
                    // range.
                    bgBrush.Opacity = Constants.scale(value, m_min, m_max, 0.0, 0.8);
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

            // Rebuilt on entry, because values that changed while the pointer was away left the
            // tooltip stale.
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
                // Shows the value as a percentage of the m_min..m_max range, with two decimals in
                // invariant culture; any extra text follows after a carriage return.
                String toolTip = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.00}%", Constants.scaleNoRestrain(Value, m_min, m_max, 0.0, 100.0));

                if (m_toolTipText != "")
                {
                    toolTip += "\r" + m_toolTipText;
                }

                this.ToolTip = toolTip;
            }
        }
    }
}
