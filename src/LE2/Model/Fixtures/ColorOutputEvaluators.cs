/*
 * Converts the current color into DMX channel values for fixtures with different channel orders
 * and extra white, amber and 16-bit channels. Each evaluate first calls evaluateColor, then reads
 * m_hsl and m_rgb. White variants take the unsaturated part of the color as a white level and cap
 * luminance at the saturation so the color channels carry only the rest. Amber variants add amber
 * near hue 45 and dim red and green to match. 8-bit variants space values by writer.NbChannels;
 * 16-bit variants use fixed 2-address steps. NbOutputs grows by the number of extra channels.
 */
using LE.Model;
using LE.Model.Color;
using System;


namespace LE2.Model.Fixtures
{
    // RBGW
    // r, b, g, w

    public class RBGWOutputEvaluator : ColorOutputEvaluator
    {
        /// <summary>
        /// Holds the color after white extraction so the shared m_rgb is left as evaluateColor
        /// produced it.
        /// </summary>
        protected RGB m_modifiedRgb = new RGB();

        /// <summary>
        /// One more output than the base, for the white channel.
        /// </summary>
        public override int NbOutputs => base.NbOutputs + 1;

        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();

            // Above half luminance, saturation is capped at 1 - 2(L - 0.5), so brighter colors
            // give more of their light to white. For example, L = 0.75 and S = 1 give a capped
            // saturation of 0.5.
            double saturation = m_hsl.Saturation;
            if (m_hsl.Luminance > 0.5)
            {
                saturation = Math.Min(saturation, 1 - 2 * (m_hsl.Luminance - 0.5));
            }

            // White is the unsaturated share of luminance as a percentage. A gray with L = 0.4 and
            // S = 0 gives white 40; lowering L to 0 then turns the RGB channels off. Pure red, L =
            // 0.5 and S = 1, gives white 0 and keeps the RGB unchanged.
            double whiteIntensity = (1 - saturation) * m_hsl.Luminance * 100;
            if (m_hsl.Luminance > saturation)
            {
                // Changes the shared m_hsl in place before converting it into the modified RGB.
                m_hsl.Luminance = (float)saturation;
                ColorConverter.HSL2RGB(m_hsl, m_modifiedRgb);
            }
            else
            {
                m_modifiedRgb.copy(m_rgb);
            }

            // Components are passed in red, blue, green order to match the fixture. White goes to
            // the fourth slot as a percentage.
            writeBytes(dmxAddress, m_modifiedRgb.Red, m_modifiedRgb.Blue, m_modifiedRgb.Green, writer, buffer);
            writer.write(dmxAddress + 3 * writer.NbChannels, whiteIntensity, buffer);
        }
    }

    // RGWB
    // r, g, w, b

    public class RGWBOutputEvaluator : ColorOutputEvaluator
    {
        protected RGB m_modifiedRgb = new RGB();

        public override int NbOutputs => base.NbOutputs + 1;

        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();

            double saturation = m_hsl.Saturation;
            if (m_hsl.Luminance > 0.5)
            {
                saturation = Math.Min(saturation, 1 - 2 * (m_hsl.Luminance - 0.5));
            }

            double whiteIntensity = (1 - saturation) * m_hsl.Luminance * 100;
            if (m_hsl.Luminance > saturation)
            {
                m_hsl.Luminance = (float)saturation;
                ColorConverter.HSL2RGB(m_hsl, m_modifiedRgb);
            }
            else
            {
                m_modifiedRgb.copy(m_rgb);
            }

            // White is the third channel here, so it is turned into a byte for writeBytes; adding
            // 0.5 before the cast rounds to the nearest value.
            byte b = (byte)(Constants.scaleFromPercentRange(whiteIntensity, 0, 255) + 0.5);
            writeBytes(dmxAddress, m_modifiedRgb.Red, m_modifiedRgb.Green, b, writer, buffer);
            // Blue moves to the fourth slot and is converted from 0-255 to a percentage, e.g. 255
            // gives 100.
            writer.write(dmxAddress + 3 * writer.NbChannels, m_modifiedRgb.Blue / 255.0 * 100.0, buffer);
        }
    }

    // WRGB
    // w, r, g, b

    public class WRGBOutputEvaluator : ColorOutputEvaluator
    {
        protected RGB m_modifiedRgb = new RGB();

        public override int NbOutputs => base.NbOutputs + 1;

        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();

            double saturation = m_hsl.Saturation;
            if (m_hsl.Luminance > 0.5)
            {
                saturation = Math.Min(saturation, 1 - 2 * (m_hsl.Luminance - 0.5));
            }

            double whiteIntensity = (1 - saturation) * m_hsl.Luminance * 100;
            if (m_hsl.Luminance > saturation)
            {
                m_hsl.Luminance = (float)saturation;
                ColorConverter.HSL2RGB(m_hsl, m_modifiedRgb);
            }
            else
            {
                m_modifiedRgb.copy(m_rgb);
            }

            // White comes first, so the three color bytes start one channel width further on.
            writer.write(dmxAddress, whiteIntensity, buffer);
            writeBytes(dmxAddress + writer.NbChannels, m_modifiedRgb.Red, m_modifiedRgb.Green, m_modifiedRgb.Blue, writer, buffer);
        }
    }

    // GRBW
    // g, r, b, w

    public class GRBWOutputEvaluator : ColorOutputEvaluator
    {
        protected RGB m_modifiedRgb = new RGB();

        public override int NbOutputs => base.NbOutputs + 1;

        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();

            double saturation = m_hsl.Saturation;
            if (m_hsl.Luminance > 0.5)
            {
                saturation = Math.Min(saturation, 1 - 2 * (m_hsl.Luminance - 0.5));
            }

            double whiteIntensity = (1 - saturation) * m_hsl.Luminance * 100;
            if (m_hsl.Luminance > saturation)
            {
                m_hsl.Luminance = (float)saturation;
                ColorConverter.HSL2RGB(m_hsl, m_modifiedRgb);
            }
            else
            {
                m_modifiedRgb.copy(m_rgb);
            }

            // Green and red are swapped before blue, with white in the fourth slot.
            writeBytes(dmxAddress, m_modifiedRgb.Green, m_modifiedRgb.Red, m_modifiedRgb.Blue, writer, buffer);
            writer.write(dmxAddress + 3 * writer.NbChannels, whiteIntensity, buffer);
        }
    }

    // HSL16

    public class HSL16OutputEvaluator : ColorOutputEvaluator
    {
        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();
            // Each value takes two addresses, hence offsets 0, 2 and 4. Hue in degrees becomes a
            // percentage, e.g. 180 gives 50.
            writer.write(dmxAddress, m_hsl.Hue / 360.0 * 100.0, buffer);
            writer.write(dmxAddress + 2, m_hsl.Saturation * 100.0, buffer);
            writer.write(dmxAddress + 4, m_hsl.Luminance * 100.0, buffer);
        }
    }

    // HSV

    public class HSVOutputEvaluator : ColorOutputEvaluator
    {
        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();

            double v;
            // Converts HSL to HSV: V = L(1 + S) below half luminance, otherwise L + S - LS. For
            // example, L = 0.5 and S = 1 give V = 1.
            if (m_hsl.Luminance < 0.5)
            {
                v = (1.0 + m_hsl.Saturation) * m_hsl.Luminance;
            }
            else
            {
                v = m_hsl.Luminance + m_hsl.Saturation - m_hsl.Luminance * m_hsl.Saturation;
            }

            // HSV saturation is 2(V - L)/V, which gives 1 for the example above. A black color, V
            // = 0, uses 0 to avoid dividing by zero.
            double s = v > 0 ? 2 * (v - m_hsl.Luminance) / v : 0;
            // Each component is scaled to 0-255 with +0.5 for rounding, e.g. hue 180 gives 128.
            writer.writeBytes(dmxAddress, (byte)(m_hsl.Hue / 360f * 255f + 0.5), (byte)(s * 255 + 0.5), (byte)(v * 255 + 0.5), buffer);
        }
    }

    public class H16SVOutputEvaluator : ColorOutputEvaluator
    {
        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();

            double v;
            if (m_hsl.Luminance < 0.5)
            {
                v = (1.0 + m_hsl.Saturation) * m_hsl.Luminance;
            }
            else
            {
                v = m_hsl.Luminance + m_hsl.Saturation - m_hsl.Luminance * m_hsl.Saturation;
            }

            double s = v > 0 ? 2 * (v - m_hsl.Luminance) / v : 0; 
            
            // Hue is taken from m_h.Value through the writer, not from m_hsl. Saturation and value
            // then go straight into the buffer as single bytes at +2 and +3, bypassing the writer.
            writer.write(dmxAddress, m_h.Value, buffer);
            buffer.setValue(dmxAddress + 2, (byte)(s * 255 + 0.5));
            buffer.setValue(dmxAddress + 3, (byte)(v * 255 + 0.5));
        }
    }

    // RGB16

    public class RGB16OutputEvaluator : ColorOutputEvaluator
    {
        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();
            // The RGB percentages come from m_hsl and are written as three 2-address values.
            ColorConverter.HSL2RGBPercent(m_hsl, out double r, out double g, out double b);
            writer.write(dmxAddress, r, buffer);
            writer.write(dmxAddress + 2, g, buffer);
            writer.write(dmxAddress + 4, b, buffer);
        }
    }

    // RGBW16

    public class RGBW16OutputEvaluator : ColorOutputEvaluator
    {
        public override int NbOutputs => base.NbOutputs + 1;

        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();

            double saturation = m_hsl.Saturation;
            if (m_hsl.Luminance > 0.5)
            {
                saturation = Math.Min(saturation, 1.0 - 2.0 * (m_hsl.Luminance - 0.5));
            }

            // Same white extraction as the 8-bit variants. Only m_hsl is capped, because the
            // percentages below are computed from it directly.
            double whiteIntensity = (1 - saturation) * m_hsl.Luminance * 100;
            if (m_hsl.Luminance > saturation)
            {
                m_hsl.Luminance = (float)saturation;
            }

            ColorConverter.HSL2RGBPercent(m_hsl, out double r, out double g, out double b);
            writer.write(dmxAddress, r, buffer);
            writer.write(dmxAddress + 2, g, buffer);
            writer.write(dmxAddress + 4, b, buffer);
            // White is written as a fourth 2-address value after red, green and blue.
            writer.write(dmxAddress + 6, whiteIntensity, buffer);
        }
    }

    // RBGW16

    public class RBGW16OutputEvaluator : ColorOutputEvaluator
    {
        public override int NbOutputs => base.NbOutputs + 1;

        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();

            double saturation = m_hsl.Saturation;
            if (m_hsl.Luminance > 0.5)
            {
                saturation = Math.Min(saturation, 1.0 - 2.0 * (m_hsl.Luminance - 0.5));
            }

            double whiteIntensity = (1 - saturation) * m_hsl.Luminance * 100;
            if (m_hsl.Luminance > saturation)
            {
                m_hsl.Luminance = (float)saturation;
            }

            ColorConverter.HSL2RGBPercent(m_hsl, out double r, out double g, out double b);
            writer.write(dmxAddress, r, buffer);
            // Blue and green are swapped relative to RGBW16.
            writer.write(dmxAddress + 2, b, buffer);
            writer.write(dmxAddress + 4, g, buffer);
            writer.write(dmxAddress + 6, whiteIntensity, buffer);
        }
    }

    // RGWB16

    public class RGWB16OutputEvaluator : ColorOutputEvaluator
    {
        public override int NbOutputs => base.NbOutputs + 1;

        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();

            double saturation = m_hsl.Saturation;
            if (m_hsl.Luminance > 0.5)
            {
                saturation = Math.Min(saturation, 1.0 - 2.0 * (m_hsl.Luminance - 0.5));
            }

            double whiteIntensity = (1 - saturation) * m_hsl.Luminance * 100;
            if (m_hsl.Luminance > saturation)
            {
                m_hsl.Luminance = (float)saturation;
            }

            ColorConverter.HSL2RGBPercent(m_hsl, out double r, out double g, out double b);
            writer.write(dmxAddress, r, buffer);
            writer.write(dmxAddress + 2, g, buffer);
            // White takes the third pair and blue moves to the fourth.
            writer.write(dmxAddress + 4, whiteIntensity, buffer);
            writer.write(dmxAddress + 6, b, buffer);
        }
    }

    // WRGB16

    public class WRGB16OutputEvaluator : ColorOutputEvaluator
    {
        public override int NbOutputs => base.NbOutputs + 1;

        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();

            double saturation = m_hsl.Saturation;
            if (m_hsl.Luminance > 0.5)
            {
                saturation = Math.Min(saturation, 1.0 - 2.0 * (m_hsl.Luminance - 0.5));
            }

            double whiteIntensity = (1 - saturation) * m_hsl.Luminance * 100;
            if (m_hsl.Luminance > saturation)
            {
                m_hsl.Luminance = (float)saturation;
            }

            ColorConverter.HSL2RGBPercent(m_hsl, out double r, out double g, out double b);
            // White occupies the first pair and the colors follow.
            writer.write(dmxAddress, whiteIntensity, buffer);
            writer.write(dmxAddress + 2, r, buffer);
            writer.write(dmxAddress + 4, g, buffer);
            writer.write(dmxAddress + 6, b, buffer);
        }
    }

    // GRBW16

    public class GRBW16OutputEvaluator : ColorOutputEvaluator
    {
        public override int NbOutputs => base.NbOutputs + 1;

        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();

            double saturation = m_hsl.Saturation;
            if (m_hsl.Luminance > 0.5)
            {
                saturation = Math.Min(saturation, 1 - 2 * (m_hsl.Luminance - 0.5));
            }

            double whiteIntensity = (1 - saturation) * m_hsl.Luminance * 100;
            if (m_hsl.Luminance > saturation)
            {
                m_hsl.Luminance = (float)saturation;
            }

            ColorConverter.HSL2RGBPercent(m_hsl, out double r, out double g, out double b);
            // Green and red are swapped, with white last.
            writer.write(dmxAddress, g, buffer);
            writer.write(dmxAddress + 2, r, buffer);
            writer.write(dmxAddress + 4, b, buffer);
            writer.write(dmxAddress + 6, whiteIntensity, buffer);
        }
    }

    // RGBAW

    public class RGBAWOutputEvaluator : ColorOutputEvaluator
    {
        protected RGB m_modifiedRgb = new RGB();

        /// <summary>
        /// Two extra outputs, amber and white.
        /// </summary>
        public override int NbOutputs => base.NbOutputs + 2;

        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();

            double whiteSaturation = m_hsl.Saturation;
            if (m_hsl.Luminance > 0.5)
            {
                whiteSaturation = Math.Min(whiteSaturation, 1 - 2 * (m_hsl.Luminance - 0.5));
            }

            // Distance from hue 45 in units of 45 degrees. Amber applies only when this is below
            // 1, so only for hues strictly between 0 and 90.
            double hueDeltaFromAmberHue = Math.Abs(45 - m_hsl.Hue) / 45.0;
            double amber = 0;
            double rgbBaseFactor = 1;
            if (hueDeltaFromAmberHue < 1)
            {
                // At hue 45 with S = 1 and L = 0.5 the distance is 0, so amber is 100 and
                // rgbBaseFactor 0, which turns red and green off. At hue 30 the distance is 1/3,
                // giving amber of about 66.7 and a factor of about 0.33.
                amber = whiteSaturation * Math.Min(1.0, m_hsl.Luminance * 2) * (1 - hueDeltaFromAmberHue) * 100;
                rgbBaseFactor = (100 - amber) / 100;
            }

            double whiteIntensity = (1 - whiteSaturation) * m_hsl.Luminance * 100;
            if (m_hsl.Luminance > whiteSaturation)
            {
                m_hsl.Luminance = (float)whiteSaturation;
                ColorConverter.HSL2RGB(m_hsl, m_modifiedRgb);
            }
            else
            {
                m_modifiedRgb.copy(m_rgb);
            }

            // Red and green are scaled down by the amber share, and the byte cast truncates. Blue
            // is unchanged because amber contributes no blue.
            writeBytes(dmxAddress, (byte)(m_modifiedRgb.Red * rgbBaseFactor), (byte)(m_modifiedRgb.Green * rgbBaseFactor), m_modifiedRgb.Blue, writer, buffer);
            // Amber goes in the fourth slot and white in the fifth, both as percentages.
            writer.write(dmxAddress + 3 * writer.NbChannels, amber, buffer);
            writer.write(dmxAddress + 4 * writer.NbChannels, whiteIntensity, buffer);
        }
    }

    // RGBWA

    public class RGBWAOutputEvaluator : ColorOutputEvaluator
    {
        protected RGB m_modifiedRgb = new RGB();

        public override int NbOutputs => base.NbOutputs + 2;

        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();

            double whiteSaturation = m_hsl.Saturation;
            if (m_hsl.Luminance > 0.5)
            {
                whiteSaturation = Math.Min(whiteSaturation, 1 - 2 * (m_hsl.Luminance - 0.5));
            }

            double hueDeltaFromAmberHue = Math.Abs(45 - m_hsl.Hue) / 45.0;
            double amber = 0;
            double rgbBaseFactor = 1;
            if (hueDeltaFromAmberHue < 1)
            {
                amber = whiteSaturation * Math.Min(1.0, m_hsl.Luminance * 2) * (1 - hueDeltaFromAmberHue) * 100;
                rgbBaseFactor = (100 - amber) / 100;
            }

            double whiteIntensity = (1 - whiteSaturation) * m_hsl.Luminance * 100;

            if (m_hsl.Luminance > whiteSaturation)
            {
                m_hsl.Luminance = (float)whiteSaturation;
                ColorConverter.HSL2RGB(m_hsl, m_modifiedRgb);
            }
            else
            {
                m_modifiedRgb.copy(m_rgb);
            }

            writeBytes(dmxAddress, (byte)(m_modifiedRgb.Red * rgbBaseFactor), (byte)(m_modifiedRgb.Green * rgbBaseFactor), m_modifiedRgb.Blue, writer, buffer);
            // Same values as RGBAW, but white comes before amber.
            writer.write(dmxAddress + 3 * writer.NbChannels, whiteIntensity, buffer);
            writer.write(dmxAddress + 4 * writer.NbChannels, amber, buffer);
        }
    }

    // RGBA

    public class RGBAOutputEvaluator : ColorOutputEvaluator
    {
        public override int NbOutputs => base.NbOutputs + 1;

        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();

            double whiteSaturation = m_hsl.Saturation;
            if (m_hsl.Luminance > 0.5)
            {
                whiteSaturation = Math.Min(whiteSaturation, 1 - 2 * (m_hsl.Luminance - 0.5));
            }

            double hueDeltaFromAmberHue = Math.Abs(45 - m_hsl.Hue) / 45.0;
            double amber = 0;
            double rgbBaseFactor = 1;
            if (hueDeltaFromAmberHue < 1)
            {
                amber = whiteSaturation * Math.Min(1.0, m_hsl.Luminance * 2) * (1 - hueDeltaFromAmberHue) * 100;
                rgbBaseFactor = (100 - amber) / 100;
            }

            // No white extraction here, so the unmodified m_rgb is scaled by the amber factor.
            writeBytes(dmxAddress, (byte)(m_rgb.Red * rgbBaseFactor), (byte)(m_rgb.Green * rgbBaseFactor), m_rgb.Blue, writer, buffer);
            writer.write(dmxAddress + 3 * writer.NbChannels, amber, buffer);
        }
    }

    public class RGBA16OutputEvaluator : ColorOutputEvaluator
    {
        public override int NbOutputs => base.NbOutputs + 1;

        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();

            double whiteSaturation = m_hsl.Saturation;
            if (m_hsl.Luminance > 0.5)
            {
                whiteSaturation = Math.Min(whiteSaturation, 1 - 2 * (m_hsl.Luminance - 0.5));
            }

            double hueDeltaFromAmberHue = Math.Abs(45 - m_hsl.Hue) / 45.0;
            double amber = 0;
            double rgbBaseFactor = 1;
            if (hueDeltaFromAmberHue < 1)
            {
                amber = whiteSaturation * Math.Min(1.0, m_hsl.Luminance * 2) * (1 - hueDeltaFromAmberHue) * 100;
                rgbBaseFactor = (100 - amber) / 100;
            }

            // The percentages use m_hsl without any luminance cap. Red and green are scaled by the
            // amber factor, and amber is written as the fourth 2-address value.
            ColorConverter.HSL2RGBPercent(m_hsl, out double r, out double g, out double b);
            writer.write(dmxAddress, r * rgbBaseFactor, buffer);
            writer.write(dmxAddress + 2, g * rgbBaseFactor, buffer);
            writer.write(dmxAddress + 4, b, buffer);
            writer.write(dmxAddress + 6, amber, buffer);
        }
    }

    // CMY

    public class CMYOutputEvaluator : ColorOutputEvaluator
    {
        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();
            // Subtractive mix: each channel is 255 minus its RGB component, so pure red (255, 0,
            // 0) gives cyan 0, magenta 255 and yellow 255.
            writeBytes(dmxAddress, (byte)(255 - m_rgb.Red), (byte)(255 - m_rgb.Green), (byte)(255 - m_rgb.Blue), writer, buffer);
        }
    }

    // CYM

    public class CYMOutputEvaluator : ColorOutputEvaluator
    {
        public override void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
        {
            evaluateColor();
            // Same inversion as CMY, with the last two channels swapped to cyan, yellow, magenta.
            writeBytes(dmxAddress, (byte)(255 - m_rgb.Red), (byte)(255 - m_rgb.Blue), (byte)(255 - m_rgb.Green), writer, buffer);
        }
    }
}
