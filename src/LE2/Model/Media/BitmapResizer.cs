/*
 * Scales each frame from a source BitmapData into one fixed-size 24-bit bitmap and republishes it
 * through its own BitmapData. The bitmap and its Graphics live as long as the object, so every
 * output frame overwrites the same image in place, and the quality setting fixes the interpolation
 * once in the constructor. Incoming frames are dropped when IsRunning is off or when they arrive
 * sooner than the MaxFPS interval allows.
 */
using System;
using System.Drawing.Drawing2D;
using System.Windows.Media.Animation;

namespace LE2.Model.Media
{
    public class BitmapResizer : IDisposable
    {
        public enum Quality
        {
            low,
            med,
            hi
        }

        private BitmapData m_source;
        private BitmapData m_output;
        
        System.Drawing.Bitmap m_image;
        private int m_width;

        private int m_height;
        System.Drawing.Graphics m_graphics;

        private System.Diagnostics.Stopwatch m_stopWatch;

        private int m_minMsBetweenFrame;
        private bool m_isRunning = true;

        public BitmapResizer(int width, int height, Quality quality)
        {
            m_width = width;
            m_height = height;
            m_image = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            m_graphics = System.Drawing.Graphics.FromImage(m_image);
            m_graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;

            switch(quality)
            {
                case Quality.hi:
                    m_graphics.SmoothingMode = SmoothingMode.HighQuality;
                    m_graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    break;

                case Quality.med:
                    m_graphics.SmoothingMode = SmoothingMode.HighQuality;
                    m_graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    break;

                case Quality.low:
                    m_graphics.PixelOffsetMode = PixelOffsetMode.Half;
                    m_graphics.SmoothingMode = SmoothingMode.HighSpeed;
                    m_graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                    break;
            }
            // Output always wraps m_image, so listeners see each redraw through the same Bitmap
            // reference.
            m_output = new BitmapData(m_image);
        }

        public BitmapData Source
        {
            get { return m_source; }
            set {
                // Detaching from the old source first keeps two sources from both driving the
                // output.
                if(m_source != null)
                {
                    m_source.DataChange -= m_source_DataChange;
                }
                m_source = value;
                if (m_source != null)
                {
                    // Drawing the default bitmap at once gives listeners an image before the first
                    // frame arrives; drawing errors are ignored so attaching still completes.
                    if(m_source.DefaultBitmap != null)
                    {
                        try
                        {
                            m_graphics.DrawImage(m_source.DefaultBitmap, 0, 0, m_width, m_height);
                            m_output.fireDataChange();
                        }
                        catch
                        {
                        }
                    }
                    m_source.DataChange += m_source_DataChange;
                }
            }
        }

        /// <summary>
        /// -1 means no limit. Setting 30 stores an interval of 33 ms, and reading it back yields
        /// 1000 / 33 = 30.
        /// </summary>
        public int MaxFPS
        {
            get { return m_minMsBetweenFrame == 0 ? -1 : 1000 / m_minMsBetweenFrame; }
            set
            {
                if(value != -1)
                {
                    m_minMsBetweenFrame = 1000 / value;
                    if (m_stopWatch == null)
                    {
                        m_stopWatch = new System.Diagnostics.Stopwatch();
                    }
                }
                else
                {
                    m_minMsBetweenFrame = 0;
                    // A null stopwatch is what turns the limit off in m_source_DataChange.
                    m_stopWatch = null;
                }
            }
        }

        public bool IsRunning
        {
            get { return m_isRunning; }
            set { m_isRunning = value; }
        }

        public BitmapData Output
        {
            get { return m_output; }
        }

        /// <summary>
        /// Source must be set; its current frame is stretched to the output size and listeners are
        /// notified.
        /// </summary>
        public void resize()
        {
            m_graphics.DrawImage(m_source.Bitmap, 0, 0, m_width, m_height);
            m_output.fireDataChange();
        }

        public void Dispose()
        {
            if (m_source != null)
            {
                m_source.DataChange -= m_source_DataChange;
            }
        }

        private void m_source_DataChange(BitmapData data)
        {
            if(!m_isRunning)
            {
                return;
            }
            // Read once into a local so the null check and the later calls use the same instance
            // even if MaxFPS replaces the field meanwhile.
            var stopWatch = m_stopWatch;
            if (stopWatch != null)
            {
                // A newly created stopwatch is not running, so the first frame after enabling the
                // limit always passes; after that the stopwatch restarts on each accepted frame.
                if (stopWatch.IsRunning && stopWatch.ElapsedMilliseconds < m_minMsBetweenFrame)
                {
                    return;
                }
                stopWatch.Reset();
                stopWatch.Start();
            }
            resize();
        }
    }
}
