/*
 * Describes a text note placed on the grid at an X/Y position with a scale, saved to and read from
 * XML attributes. Each property setter ignores a value equal to the current one and otherwise
 * stores it and raises its own change event with the new value. load assigns through the
 * properties, so loading raises the event for every value that differs.
 */
using LE.Model;
using System;
using System.Xml;

namespace LE2.Model.Grid
{
    /**
     * A simple note to describe the grid
     */
    public class GridNote
    {
        public void save(XmlNode node)
        {
            XmlHelpers.setAttribute(node, "x", X);
            XmlHelpers.setAttribute(node, "y", Y);
            XmlHelpers.setAttribute(node, "text", Text);
            XmlHelpers.setAttribute(node, "scale", m_scale);
        }

        public void load(XmlNode node) {
            X = XmlHelpers.getMandatoryAttributeAsDouble(node, "x");
            Y = XmlHelpers.getMandatoryAttributeAsDouble(node, "y");
            Text = XmlHelpers.getMandatoryAttributeAsString(node, "text");
            // A node without a scale attribute loads with scale 1.0, the same value as the field's
            // initial value.
            Scale = XmlHelpers.getOptionalAttributeAsDouble(node, "scale", 1.0);
        }

        double m_x;
        public event EventHandler<double> XChanged;
        public double X
        {
            get
            {
                return m_x;
            }
            set
            {
                // The comparison is exact; since NaN never equals itself, assigning NaN raises
                // XChanged every time.
                if (m_x == value) return;
                m_x = value;
                XChanged?.Invoke(this, m_x);
            }
        }

        double m_y;
        public event EventHandler<double> YChanged;
        public double Y
        {
            get
            {
                return this.m_y;
            }
            set
            {
                if (this.m_y == value) return;
                this.m_y = value;
                this.YChanged?.Invoke(this, this.m_y);
            }
        }

        double m_scale = 1.0;

        public event EventHandler<double> ScaleChanged;
        public double Scale
        {
            get
            {
                return m_scale;
            }
            set
            {
                if (m_scale == value) return;
                m_scale = value;
                ScaleChanged?.Invoke(this, m_scale);
            }
        }

        string m_text = "";
        public event EventHandler<string> TextChanged;
        public string Text
        {
            get
            {
                return m_text;
            }
            set
            {
                // String == compares by content, so assigning an equal but distinct string raises
                // no event.
                if (m_text == value) return;
                m_text = value;
                TextChanged?.Invoke(this, m_text);
            }
        }
    }
}
