/*
 * A named sub-span of an output's 0 to 100 value, with an optional short name and display color,
 * stored as attributes of an XML node.
 */
using LE.Model;
using System.Windows.Media;
using System.Xml;

namespace LE2.Model.Fixtures
{
	public class OutputRange
	{
		public void save(XmlNode node)
		{
			XmlHelpers.setAttribute(node, "name", Name);
			if(ShortName?.Length > 0)
				XmlHelpers.setAttribute(node, "shortName", ShortName);
			// Transparent means "no color", so r, g and b are written only for a real color.
			if(Color != System.Windows.Media.Colors.Transparent) {
				XmlHelpers.setAttribute(node, "r", (int)Color.R);
				XmlHelpers.setAttribute(node, "g", (int)Color.G);
				XmlHelpers.setAttribute(node, "b", (int)Color.B);
			}
			XmlHelpers.setAttribute(node, "min", Min);
			XmlHelpers.setAttribute(node, "max", Max);
		}

		public void load(XmlNode node)
		{
			// Missing name or short name keep their current values, while min and max must be
			// present.
			Name = XmlHelpers.getOptionalAttributeAsString(node, "name", Name);
			ShortName = XmlHelpers.getOptionalAttributeAsString(node, "shortName", ShortName);
			Min = XmlHelpers.getMandatoryAttributeAsDouble(node, "min");
			Max = XmlHelpers.getMandatoryAttributeAsDouble(node, "max");
			// A missing r (read as -1) leaves the color unchanged. If r is present, g and b become
			// mandatory.
			int r = XmlHelpers.getOptionalAttributeAsInt(node, "r", -1);
			if(r != -1) {
				int g = XmlHelpers.getMandatoryAttributeAsInt(node, "g");
				int b = XmlHelpers.getMandatoryAttributeAsInt(node, "b");
				Color = Color.FromRgb((byte)r, (byte)g, (byte)b);
			}
		}

		public double Min { get; set; }
		public string Name { get; set; } = "";
		public string ShortName { get; set; } = "";
		public System.Windows.Media.Color Color { get; set; } = Colors.Transparent;
		public double Max { get; set; } = 100;
	}
}
