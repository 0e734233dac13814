/*
 * Receives frames from a DirectShow sample grabber through BufferCB and exposes them through a
 * BitmapData. Each native buffer is wrapped in a Bitmap over the same memory, cached per buffer
 * address, and published after an optional frame-rate check against a stopwatch that restarts on
 * every accepted frame. setDefaultBitmap supplies a scaled still image for consumers to draw
 * before frames arrive.
 */
using DirectShowLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace LE2.Model.Media
{
    public class BitmapGrabber : ISampleGrabberCB, IDisposable
    {
        private int m_stride;
        private Stopwatch m_stopWatch = new Stopwatch();

        FrameRateLimiter m_frameRateLimiter;
        private Dictionary<IntPtr, System.Drawing.Bitmap> m_bitmaps = new Dictionary<IntPtr, System.Drawing.Bitmap>();

        public BitmapGrabber(int width, int height, System.Drawing.Imaging.PixelFormat format)
        {
            m_width = width;
            m_height = height;
            m_format = format;
            m_stride = BitmapHelpers.Stride(width, format);
            // A 1×1 placeholder so Output.Bitmap is not null before the first frame.
            m_output = new BitmapData(new System.Drawing.Bitmap(1, 1, format));
        }

        /// <summary>
        /// Disposes the cached wrappers; the native buffers they point to are not freed here.
        /// </summary>
        public void Dispose()
        {
            foreach (var bitmap in m_bitmaps.Values)
            {
                bitmap.Dispose();
            }
            m_bitmaps.Clear();
        }

        public BitmapData Output
        {
            get { return m_output; }
        }

        public int Width
        {
            get { return m_width; }
            set { m_width = value; }
        }

        public int Height
        {
            get { return m_height; }
            set { m_height = value; }
        }

        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
            m_frameRateLimiter = limiter;
        }

        /// <summary>
        /// Scales the given image to the grabber size with bicubic filtering; when flipY is set it
        /// is turned upside down, since Rotate180FlipX amounts to a vertical flip.
        /// </summary>
        public void setDefaultBitmap(System.Drawing.Bitmap bitmap, bool flipY)
        {
            System.Drawing.Bitmap sourceImage = new System.Drawing.Bitmap(m_width, m_height, m_format);
            using (var gr = System.Drawing.Graphics.FromImage(sourceImage))
            {
                gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                gr.DrawImage(bitmap, 0, 0, m_width, m_height);
            }
            if (flipY)
            {
                sourceImage.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);
            }
            m_output.DefaultBitmap = sourceImage;
        }

        bool m_hasFirstFrameArrived = false;

        public int SampleCB(double sampleTime, IMediaSample s)
        {
            return 0;
        }


        private int m_height;
        private int m_width;
        private System.Drawing.Imaging.PixelFormat m_format;
        private BitmapData m_output;

        public virtual int BufferCB(double sampleTime, IntPtr buffer, int bufferLen)
        {

            if (!m_hasFirstFrameArrived)
            {
                m_hasFirstFrameArrived = true;
            }
            else
            {
                // Frames are dropped while elapsed × 1.3 stays below the minimum interval. At a
                // limit of 25 fps the interval is 40 ms: 30 ms elapsed gives 39 and is dropped, 31
                // ms gives 40.3 and passes.
                int minMsBetweenFrame = m_frameRateLimiter == null ? 0 : (1000 / m_frameRateLimiter.MaxFrameRate);
                if (m_stopWatch.ElapsedMilliseconds * 1.3 < minMsBetweenFrame)
                {
                    return 0;
                }
            }
            m_stopWatch.Restart();

            System.Drawing.Bitmap b;
            // The bitmap shares the native buffer instead of copying it, so its pixels are
            // whatever that buffer holds; reusing the wrapper per address avoids a new Bitmap for
            // every frame.
            if (!m_bitmaps.TryGetValue(buffer, out b))
            {
                b = new System.Drawing.Bitmap(m_width, m_height, m_stride, m_format, buffer);
                m_bitmaps[buffer] = b;
            }
            m_output.Bitmap = b;

            m_output.fireDataChange();
            return 0;
        }
    }
}
