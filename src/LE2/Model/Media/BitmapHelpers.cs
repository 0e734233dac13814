/*
 * Static helpers for moving images between GDI+ bitmaps and WPF bitmap sources, reading images
 * from files, converting pixel formats, and computing 4-byte aligned row strides.
 */
using System;
using System.Linq;
using System.Windows.Media.Imaging;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;

namespace LE2.Model.Media
{
    public class BitmapHelpers
    {
        [DllImport("gdi32")]
        public static extern bool DeleteObject(IntPtr hObject);
        /// <summary>
        /// OnLoad caching decodes the whole image inside EndInit, so the result no longer needs the
        /// stream that the using block closes; Freeze makes it usable from other threads.
        /// </summary>
        public static BitmapSource bitmapSourceFromFile(string path, int width)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                BitmapImage thumbnail = new BitmapImage();
                thumbnail.BeginInit();
                thumbnail.StreamSource = stream;
                thumbnail.DecodePixelWidth = width;
                thumbnail.CacheOption = BitmapCacheOption.OnLoad;
                thumbnail.EndInit();
                thumbnail.Freeze();
                return thumbnail;
            }
        }

        public static BitmapSource convertToBitmapSource(System.Drawing.Bitmap bitmap, int width)
        {
            // Height follows the aspect ratio: a 640×480 bitmap at width 256 gives 192, and very
            // wide images get at least 1.
            double ratio = (double)bitmap.Width / (double)bitmap.Height;
            int thumbnailWidth = width;
            int thumbnailHeight = Math.Max(1, (int)(thumbnailWidth / ratio));

            IntPtr hBitmap = IntPtr.Zero;

            try
            {
                hBitmap = bitmap.GetHbitmap();
                var res = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                               hBitmap,
                               IntPtr.Zero,
                               new System.Windows.Int32Rect(0, 0, bitmap.Width, bitmap.Height),
                               BitmapSizeOptions.FromWidthAndHeight(thumbnailWidth, thumbnailHeight));
                res.Freeze();
                return res;
            }
            finally
            {
                if (hBitmap != IntPtr.Zero)
                {
                    // Each GetHbitmap call creates a GDI object that must be deleted, which the
                    // finally block does even when creating the source throws.
                    BitmapHelpers.DeleteObject(hBitmap);
                }
            }
        }

        public static Bitmap fromFile(string path, System.Drawing.Imaging.PixelFormat desiredFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                Bitmap bitmap = (Bitmap)Image.FromStream(stream);
                // copied even in the desired format: the image reads its stream, which closes here
                Bitmap framedBitmap = convertToFormat(bitmap, desiredFormat);
                bitmap.Dispose();
                return framedBitmap;
            }
        }

        public static Bitmap convertToFormat(Bitmap bitmap, System.Drawing.Imaging.PixelFormat desiredFormat)
        {
            Bitmap sourceImage = new Bitmap(bitmap.Width, bitmap.Height, desiredFormat);
            using (var gr = Graphics.FromImage(sourceImage))
            {
                // SourceCopy writes source pixels, alpha included, instead of blending them over
                // the new bitmap's initial content.
                gr.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                gr.DrawImage(bitmap, 0, 0, sourceImage.Width, sourceImage.Height);
            }
            return sourceImage;
        }

        public static int Stride(int width, System.Drawing.Imaging.PixelFormat format)
        {
            int bitsPerPixel = System.Drawing.Image.GetPixelFormatSize(format);
            // Rows round up to a multiple of 4 bytes: width 10 at 24 bits is 30 bytes, rounded to
            // 32.
            return 4 * ((width * bitsPerPixel / 8 + 3) / 4);
        }
    }


}
