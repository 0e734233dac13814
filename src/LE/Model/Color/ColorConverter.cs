/*
 * Converts colours between RGB and HSL, with hue in degrees from 0 to 360 and saturation and
 * luminance from 0 to 1. Each direction comes in two forms, byte channels from 0 to 255 or
 * percentage channels from 0 to 100. The two HSL-to-RGB methods share Hue_2_RGB, which turns a hue
 * fraction, shifted by a third for red and blue, into one channel.
 */
using System;

namespace LE.Model.Color
{
    /// <summary>
    /// Plain holder of HSL components in the ranges ColorConverter uses. Equals compares all three
    /// floats exactly and is an overload taking HSL, not an override of object.Equals.
    /// </summary>
    public class HSL
    {
        public float Hue;
        public float Saturation;
        public float Luminance;

        public HSL()
        {
        }

        public HSL(HSL hsl)
        {
            Hue = hsl.Hue;
            Saturation = hsl.Saturation;
            Luminance = hsl.Luminance;
        }

        public HSL(float hue, float saturation, float luminance)
        {
            Hue = hue;
            Saturation = saturation;
            Luminance = luminance;
        }

        public bool Equals(HSL v)
        {
            return Hue == v.Hue && Saturation == v.Saturation && Luminance == v.Luminance;
        }
    }

    public class ColorConverter
    {
        /// <summary>
        /// Normalises the bytes to 0..1, takes luminance as the mean of the largest and smallest
        /// channel and saturation from their spread. Hue comes from whichever channel is largest,
        /// as a sector value times 60 degrees, wrapped into 0..360. Example: (255, 0, 128) gives
        /// max 1, min 0, luminance 0.5, saturation 1 and hue (0 − 0.502) × 60 ≈ −30.1, which wraps
        /// to about 329.9. A grey (delta 0) keeps hue and saturation at 0.
        /// </summary>
        public static void RGB2HSL(byte red, byte green, byte blue, out float hue, out float saturation, out float luminance)
        {
            float r = red / 255f;
            float g = green / 255f;
            float b = blue / 255f;
            float min = Math.Min(Math.Min(r, g), b);
            float max = Math.Max(Math.Max(r, g), b);
            float delta = max - min;
            luminance = (max + min) / 2f;
            hue = 0f;
            saturation = 0f;
            if (delta != 0f)
            {
                saturation = ((luminance < 0.5) ? (delta / (max + min)) : (delta / (2f - max - min)));
                if (r == max)
                {
                    hue = (g - b) / delta;
                }
                else
                {
                    if (g == max)
                    {
                        hue = 2f + (b - r) / delta;
                    }
                    else
                    {
                        if (b == max)
                        {
                            hue = 4f + (r - g) / delta;
                        }
                    }
                }
                hue *= 60f;
                if (hue < 0f)
                {
                    hue += 360f;
                }
            }
        }

        /// <summary>
        /// Same steps as RGB2HSL, but the inputs are percentages divided by 100, so 100, 0, 0 gives
        /// hue 0, saturation 1 and luminance 0.5.
        /// </summary>
        public static void RGBPercent2HSL(double red, double green, double blue, out float hue, out float saturation, out float luminance)
        {
            float r = (float)(red / 100.0);
            float g = (float)(green / 100.0);
            float b = (float)(blue / 100.0);
            float min = Math.Min(Math.Min(r, g), b);
            float max = Math.Max(Math.Max(r, g), b);
            float delta = max - min;
            luminance = (max + min) / 2f;
            hue = 0f;
            saturation = 0f;
            if (delta != 0f)
            {
                saturation = ((luminance < 0.5) ? (delta / (max + min)) : (delta / (2f - max - min)));
                if (r == max)
                {
                    hue = (g - b) / delta;
                }
                else
                {
                    if (g == max)
                    {
                        hue = 2f + (b - r) / delta;
                    }
                    else
                    {
                        if (b == max)
                        {
                            hue = 4f + (r - g) / delta;
                        }
                    }
                }
                hue *= 60f;
                if (hue < 0f)
                {
                    hue += 360f;
                }
            }
        }

        /// <summary>
        /// With saturation above 0 it builds the ramp bounds q and p from luminance and reads each
        /// channel at the hue fraction, red a third ahead and blue a third behind; adding 0.5
        /// before the byte cast rounds to nearest. Example: hue 0, saturation 1, luminance 0.5
        /// gives q 1, p 0 and RGB (255, 0, 0). Saturation of 0 or less yields a grey from luminance
        /// alone.
        /// </summary>
        public static void HSL2RGB(HSL hsl, RGB rgb)
        {
            if (hsl.Saturation > 0f)
            {
                float q;
                float p;
                float h = hsl.Hue / 360f;
                q = ((hsl.Luminance < 0.5f) ? (hsl.Luminance * (1f + hsl.Saturation)) : (hsl.Luminance + hsl.Saturation - hsl.Luminance * hsl.Saturation));
                p = 2f * hsl.Luminance - q;
                rgb.Red = (byte)(255f * Hue_2_RGB(p, q, h + 0.33333334f) + 0.5);
                rgb.Green = (byte)(255f * Hue_2_RGB(p, q, h) + 0.5);
                rgb.Blue = (byte)(255f * Hue_2_RGB(p, q, h - 0.33333334f) + 0.5);
                return;
            }
            rgb.Red = (rgb.Green = (rgb.Blue = (byte)(hsl.Luminance * 255f + 0.5)));
        }

        /// <summary>
        /// Same as HSL2RGB but writes unrounded doubles from 0 to 100.
        /// </summary>
        public static void HSL2RGBPercent(HSL hsl, out double r, out double g, out double b)
        {
            if (hsl.Saturation > 0f)
            {
                float q;
                float p;
                float h = hsl.Hue / 360f;
                q = ((hsl.Luminance < 0.5f) ? (hsl.Luminance * (1f + hsl.Saturation)) : (hsl.Luminance + hsl.Saturation - hsl.Luminance * hsl.Saturation));
                p = 2f * hsl.Luminance - q;
                r = 100.0 * Hue_2_RGB(p, q, h + 0.33333334f);
                g = 100.0 * Hue_2_RGB(p, q, h);
                b = 100.0 * Hue_2_RGB(p, q, h - 0.33333334f);
                return;
            }
            r = (g = (b = 100.0 * hsl.Luminance));
        }

        /// <summary>
        /// Wraps the hue fraction into 0..1 once, then returns a piecewise value: it rises from v1
        /// to v2 over the first sixth, stays at v2 up to one half, falls back to v1 by two thirds,
        /// and is v1 beyond that.
        /// </summary>
        private static float Hue_2_RGB(float v1, float v2, float vH)
        {
            if (vH < 0f)
            {
                vH += 1f;
            }
            if (vH > 1f)
            {
                vH -= 1f;
            }
            if (6f * vH < 1f)
            {
                return v1 + (v2 - v1) * 6f * vH;
            }
            if (2f * vH < 1f)
            {
                return v2;
            }
            if (3f * vH < 2f)
            {
                return v1 + (v2 - v1) * (0.6666667f - vH) * 6f;
            }
            return v1;
        }
    }
}
