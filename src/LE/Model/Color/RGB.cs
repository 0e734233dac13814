/*
 * Mutable 8-bit RGB colour with conversions to the System.Drawing and WPF colour types, value
 * equality over the three channels, and clamping helpers that saturate numbers to the byte range.
 */
using System.Drawing;
using System.Windows.Media;

namespace LE.Model.Color
{
    public class RGB
    {
        public byte Red;
        public byte Green;
        public byte Blue;

        /// <summary>
        /// The getter always produces an opaque colour, and the setter ignores the incoming alpha.
        /// </summary>
        public System.Drawing.Color Color
        {
            get
            {
                return System.Drawing.Color.FromArgb(Red, Green, Blue);
            }
            set
            {
                Red = value.R;
                Green = value.G;
                Blue = value.B;
            }
        }

        public RGB()
        {
        }

        public RGB(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }


        public override bool Equals(object obj)
        {
            RGB rgb = obj as RGB;
            if (rgb == null)
            {
                return false;
            }
            return rgb.Red == Red && rgb.Green == Green && rgb.Blue == Blue;
        }

        public void copy(RGB other)
        {
            Red = other.Red;
            Green = other.Green;
            Blue = other.Blue;
        }

        /// <summary>
        /// Scales each channel by mult, rounds with +0.5 and clamps: Red 255 at mult 0.5 gives 128,
        /// and Red 200 at mult 2 gives 255.
        /// </summary>
        public System.Windows.Media.Color toColor(double mult)
        {
            return System.Windows.Media.Color.FromRgb(clamp(Red * mult + 0.5), clamp(Green * mult + 0.5), clamp(Blue * mult + 0.5));
        }

        /// <summary>
        /// Values below 0 become 0 and values above 255 become 255; anything in between is
        /// truncated by the cast, so 12.9 gives 12.
        /// </summary>
        public static byte clamp(float v)
        {
            if (v < 0f)
            {
                return 0;
            }
            if (v > 255f)
            {
                return byte.MaxValue;
            }
            return (byte)v;
        }

        public static byte clamp(double v)
        {
            if (v < 0.0)
            {
                return 0;
            }
            if (v > 255.0)
            {
                return byte.MaxValue;
            }
            return (byte)v;
        }

        public static byte clamp(int v)
        {
            if (v < 0)
            {
                return 0;
            }
            if (v > 255)
            {
                return byte.MaxValue;
            }
            return (byte)v;
        }

        /// <summary>
        /// Combines the same three channels that Equals compares, so equal colours get equal hash
        /// codes.
        /// </summary>
        public override int GetHashCode()
        {
            return ((unchecked(-1058441243 * -1521134295) + Red.GetHashCode()) * -1521134295 + Green.GetHashCode()) * -1521134295 + Blue.GetHashCode();
        }

        public const short R = 2;

        public const short G = 1;

        public const short B = 0;
    }
}
