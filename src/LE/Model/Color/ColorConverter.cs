using System;

namespace LE.Model.Color
{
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
        public static void RGB2HSL(byte red, byte green, byte blue, out float hue, out float saturation, out float luminance)
        {
            float num = red / 255f;
            float num2 = green / 255f;
            float num3 = blue / 255f;
            float val = Math.Min(Math.Min(num, num2), num3);
            float val2 = Math.Max(Math.Max(num, num2), num3);
            float num4 = val2 - val;
            luminance = (val2 + val) / 2f;
            hue = 0f;
            saturation = 0f;
            if (num4 != 0f)
            {
                saturation = ((luminance < 0.5) ? (num4 / (val2 + val)) : (num4 / (2f - val2 - val)));
                if (num == val2)
                {
                    hue = (num2 - num3) / num4;
                }
                else
                {
                    if (num2 == val2)
                    {
                        hue = 2f + (num3 - num) / num4;
                    }
                    else
                    {
                        if (num3 == val2)
                        {
                            hue = 4f + (num - num2) / num4;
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

        public static void RGBPercent2HSL(double red, double green, double blue, out float hue, out float saturation, out float luminance)
        {
            float num = (float)(red / 100.0);
            float num2 = (float)(green / 100.0);
            float num3 = (float)(blue / 100.0);
            float val = Math.Min(Math.Min(num, num2), num3);
            float val2 = Math.Max(Math.Max(num, num2), num3);
            float num4 = val2 - val;
            luminance = (val2 + val) / 2f;
            hue = 0f;
            saturation = 0f;
            if (num4 != 0f)
            {
                saturation = ((luminance < 0.5) ? (num4 / (val2 + val)) : (num4 / (2f - val2 - val)));
                if (num == val2)
                {
                    hue = (num2 - num3) / num4;
                }
                else
                {
                    if (num2 == val2)
                    {
                        hue = 2f + (num3 - num) / num4;
                    }
                    else
                    {
                        if (num3 == val2)
                        {
                            hue = 4f + (num - num2) / num4;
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

        public static void HSL2RGB(HSL hsl, RGB rgb)
        {
            if (hsl.Saturation > 0f)
            {
                float num2;
                float num4;
                float num = hsl.Hue / 360f;
                num2 = ((hsl.Luminance < 0.5f) ? (hsl.Luminance * (1f + hsl.Saturation)) : (hsl.Luminance + hsl.Saturation - hsl.Luminance * hsl.Saturation));
                num4 = 2f * hsl.Luminance - num2;
                rgb.Red = (byte)(255f * Hue_2_RGB(num4, num2, num + 0.33333334f) + 0.5);
                rgb.Green = (byte)(255f * Hue_2_RGB(num4, num2, num) + 0.5);
                rgb.Blue = (byte)(255f * Hue_2_RGB(num4, num2, num - 0.33333334f) + 0.5);
                return;
            }
            rgb.Red = (rgb.Green = (rgb.Blue = (byte)(hsl.Luminance * 255f + 0.5)));
        }

        public static void HSL2RGBPercent(HSL hsl, out double r, out double g, out double b)
        {
            if (hsl.Saturation > 0f)
            {
                float num2;
                float num4;
                float num = hsl.Hue / 360f;
                num2 = ((hsl.Luminance < 0.5f) ? (hsl.Luminance * (1f + hsl.Saturation)) : (hsl.Luminance + hsl.Saturation - hsl.Luminance * hsl.Saturation));
                num4 = 2f * hsl.Luminance - num2;
                r = 100.0 * Hue_2_RGB(num4, num2, num + 0.33333334f);
                g = 100.0 * Hue_2_RGB(num4, num2, num);
                b = 100.0 * Hue_2_RGB(num4, num2, num - 0.33333334f);
                return;
            }
            r = (g = (b = 100.0 * hsl.Luminance));
        }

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
