/*
 * Converts hue, saturation and luminance attributes (on a 0 to 100 scale) into three DMX bytes,
 * with each subclass choosing the byte order, an HSL output, or an added white channel.
 * setAttributes must run before evaluate: it binds the attributes, links hue to saturation and
 * picks the color strategy. Each evaluate call refills the shared m_hsl from the attributes and
 * converts it into m_rgb through that strategy. The subclass then writes the bytes through the
 * channel writer.
 */
using LE.Model.Color;
using LE.Model.Fixtures;
using System;
using System.Linq;
using LE.Model;

namespace LE2.Model.Fixtures
{
	public abstract class ColorOutputEvaluator : OutputEvaluator
	{
		protected LE.Model.Fixtures.Attribute m_h, m_s, m_l;
		ColorEvaluator m_colorEvaluator;

		public abstract void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer);

		/// <summary>
		/// Three attributes give the plain HSL to RGB conversion. A fourth is treated as a virtual
		/// dimmer that scales the color. Fewer than three throws.
		/// </summary>
		public void setAttributes(LE.Model.Fixtures.Attribute[] attributes)
		{
			if(attributes.Length < 3)
				throw new System.Exception("ColorOutputEvaluator needs 3 attributes: hue, saturation and intensity");
			if(attributes.Length == 3) {
				m_h = attributes[0];
				m_s = attributes[1];
				m_l = attributes[2];
				m_colorEvaluator = new DefaultColorEvaluator();
			} else if(attributes.Length == 4) {
				m_h = attributes[0];
				m_s = attributes[1];
				m_l = attributes[2];
				m_colorEvaluator = new ColorEvaluatorWithVirtualDimmer(attributes[3]);
			}
			(m_h as HueAttribute).setSaturation(m_s as SaturationAttribute);
		}

		protected void evaluateColor()
		{
			// Attribute values are percentages. For example, hue 50 becomes 180 degrees, and
			// saturation or luminance 50 becomes 0.5.
			m_hsl.Hue = (float)(m_h.Value * 3.6);
			m_hsl.Saturation = (float)(m_s.Value / 100);
			m_hsl.Luminance = (float)(m_l.Value / 100);
			m_colorEvaluator.evaluateColor(m_hsl, m_rgb);
		}

		protected void writeBytes(int dmxAddress, byte b1, byte b2, byte b3, IDMXChannelWriter writer, IDMXBuffer buffer)
		{
			writer.writeBytes(dmxAddress, b1, b2, b3, buffer);
		}

		#region Color Evaluator
		/// <summary>
		/// A strategy that writes the converted color into the rgb object it is given.
		/// </summary>
		private interface ColorEvaluator
		{
			void evaluateColor(HSL hsl, RGB rgb);
		}

		class DefaultColorEvaluator : ColorEvaluator
		{
			public void evaluateColor(HSL hsl, RGB rgb)
			{
				ColorConverter.HSL2RGB(hsl, rgb);
			}
		}

		/// <summary>
		/// Scales the color by a dimmer attribute. Below 100, red, green and blue (as fractions)
		/// are multiplied by dimmer/100 and converted back into hsl. Dimmer 50 halves each
		/// component. This rewrites the caller's HSL, so HSL output and RGBW white also see the
		/// dimmed color. At 100 or above the color is left unchanged.
		/// </summary>
		class ColorEvaluatorWithVirtualDimmer : ColorEvaluator
		{
			readonly LE.Model.Fixtures.Attribute m_dimmer;

			public ColorEvaluatorWithVirtualDimmer(LE.Model.Fixtures.Attribute dimmer)
			{
				m_dimmer = dimmer;
			}

			public void evaluateColor(HSL hsl, RGB rgb)
			{
				if(m_dimmer.Value < 100) {
					double red, green, blue;
					ColorConverter.HSL2RGBPercent(hsl, out red, out green, out blue);
					var k = m_dimmer.Value / 100;
					red *= k;
					green *= k;
					blue *= k;
					float h, s, l;
					ColorConverter.RGBPercent2HSL(red, green, blue, out h, out s, out l);
					hsl.Hue = h;
					hsl.Saturation = s;
					hsl.Luminance = l;
				}
				ColorConverter.HSL2RGB(hsl, rgb);
			}
		}
		#endregion

		/// <summary>
		/// Number of consecutive outputs this evaluator occupies. RGBW adds one for white.
		/// </summary>
		public virtual int NbOutputs { get { return 3; } }
		public RGB Color { get { return m_rgb; } }
		public LE.Model.Fixtures.Attribute HueAttribute { get { return m_h; } }
		/// <summary>
		/// Working buffers shared by all evaluate calls and overwritten on each call. Color exposes
		/// m_rgb.
		/// </summary>
		protected readonly RGB m_rgb = new RGB();
		protected readonly HSL m_hsl = new HSL();
	}

	public class HSLOutputEvaluator : ColorOutputEvaluator
	{
		public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
		{
			evaluateColor();
			// Hue 0 to 360 and the 0 to 1 fractions are scaled to 0 to 255. Adding 0.5 before the
			// truncating cast rounds to nearest, so hue 180 gives 127.5 + 0.5, which becomes 128.
			writeBytes(dmxAddress, (byte)(m_hsl.Hue / 360 * 255 + 0.5), (byte)(m_hsl.Saturation * 255 + 0.5), (byte)(m_hsl.Luminance * 255 + 0.5), writer, buffer);
		}
	}

	public class RGBOutputEvaluator : ColorOutputEvaluator
	{
		public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
		{
			evaluateColor();
			writeBytes(dmxAddress, m_rgb.Red, m_rgb.Green, m_rgb.Blue, writer, buffer);
		}
	}

	/// <summary>
	/// This and the following RGB subclasses differ only in the order the three components are
	/// passed to writeBytes.
	/// </summary>
	public class RBGOutputEvaluator : ColorOutputEvaluator
	{
		public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
		{
			evaluateColor();
			writeBytes(dmxAddress, m_rgb.Red, m_rgb.Blue, m_rgb.Green, writer, buffer);
		}
	}

	public class BGROutputEvaluator : ColorOutputEvaluator
	{
		public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
		{
			evaluateColor();
			writeBytes(dmxAddress, m_rgb.Blue, m_rgb.Green, m_rgb.Red, writer, buffer);
		}
	}

	public class BRGOutputEvaluator : ColorOutputEvaluator
	{
		public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
		{
			evaluateColor();
			writeBytes(dmxAddress, m_rgb.Blue, m_rgb.Red, m_rgb.Green, writer, buffer);
		}
	}

	public class GRBOutputEvaluator : ColorOutputEvaluator
	{
		public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
		{
			evaluateColor();
			writeBytes(dmxAddress, m_rgb.Green, m_rgb.Red, m_rgb.Blue, writer, buffer);
		}
	}

	public class GBROutputEvaluator : ColorOutputEvaluator
	{
		public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
		{
			evaluateColor();
			writeBytes(dmxAddress, m_rgb.Green, m_rgb.Blue, m_rgb.Red, writer, buffer);
		}
	}

	// single white only
	public class RGBWOutputEvaluator : ColorOutputEvaluator
	{
		public override int NbOutputs { get { return base.NbOutputs + 1; } }

		public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
		{
			evaluateColor();
			// The white share w starts at the saturation and is capped above half luminance. For
			// example, L 0.75 caps w at 0.5. White gets (1 - w) * L on a percent scale, so S 0.2
			// with L 0.5 gives 40. Luminance above w is then lowered to w and RGB is recomputed,
			// so S 0.2, L 0.5 is drawn as L 0.2 plus white.
			double w = m_hsl.Saturation;
			if(m_hsl.Luminance > 0.5)
				w = Math.Min(w, 1 - (m_hsl.Luminance - 0.5) * 2);
			// https://arxiv.org/ftp/arxiv/papers/1005/1005.4678.pdf
			var whiteIntensity = (1 - w) * m_hsl.Luminance * 100;
			if(m_hsl.Luminance > w) {
				m_hsl.Luminance = (float)w;
				ColorConverter.HSL2RGB(m_hsl, m_modifiedRgb);
			} else
				m_modifiedRgb.copy(m_rgb);
			writeBytes(dmxAddress, m_modifiedRgb.Red, m_modifiedRgb.Green, m_modifiedRgb.Blue, writer, buffer);
			// White follows the three color outputs, each of which spans writer.NbChannels
			// channels.
			writer.write(dmxAddress + 3 * writer.NbChannels, whiteIntensity, buffer);
		}

		/// <summary>
		/// A separate buffer keeps m_rgb, which Color returns, at the undimmed color.
		/// </summary>
		protected RGB m_modifiedRgb = new RGB();
	}
}
