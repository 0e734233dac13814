/*
 * Captures the primary screen as a live media source. The constructor makes a 24bpp bitmap and
 * Graphics the size of the screen once. Each play() copies the screen into that bitmap and signals
 * the BitmapData so that consumers see a new frame. A frame rate limiter, if set, makes play()
 * skip the copy while too little time has passed since the last one. A failed copy marks the error
 * recoverable and makes IsPlaying false while Status has errors.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using LE.Model;

namespace LE2.Model.Media
{
    /// <summary>
    /// The primary screen as a live source ("@screen"): each play() copies the screen (GDI), no faster than the
    /// frame rate limiter allows.
    /// </summary>
    public class ScreenCaptureMediaSource : MediaSource
    {
        public static string PREFIX = "@screen";

        private string m_path;
        private string m_name;
        /// <summary>
        /// The bounds are read once, so a later change in screen resolution does not resize the
        /// bitmap.
        /// </summary>
        private Rectangle m_bounds;
        private Bitmap m_bitmap;
        private Graphics m_graphics;
        private BitmapData m_bitmapData;
        private bool m_isPlaying;
        private bool m_isErrorRecoverable;
        private FrameRateLimiter m_frameRateLimiter;
        /// <summary>
        /// Times the gap between copies. It only runs after the first copy, so the first play()
        /// always copies.
        /// </summary>
        private Stopwatch m_stopWatch = new Stopwatch();
        private SubsystemStatus m_status = new SubsystemStatus();

        public ScreenCaptureMediaSource(string path, string name)
        {
            m_path = path;
            m_name = name;
            try
            {
                m_bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                m_bitmap = new Bitmap(m_bounds.Width, m_bounds.Height, PixelFormat.Format24bppRgb);
                m_graphics = Graphics.FromImage(m_bitmap);
                m_bitmapData = new BitmapData(m_bitmap);
            }
            catch (Exception e)
            {
                // If the bitmap or Graphics cannot be made, m_graphics stays null and play() only
                // sets the flag.
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.MediaError, "Error with screen capture " + name, e);
            }
        }

        public string Name { get { return m_name; } }
        public string FilePath { get { return m_path; } }
        public MediaSourceType Type { get { return MediaSourceType.live; } }
        public MediaSourceSubType SubType { get { return MediaSourceSubType.screenCapture; } }
        public SubsystemStatus Status { get { return m_status; } }
        public bool IsErrorRecoverable { get { return m_isErrorRecoverable; } }
        public BitmapSource Thumbnail { get { return null; } }
        /// <summary>
        /// Reports 0x0 when the bitmap could not be made.
        /// </summary>
        public Size Dimensions { get { return m_bitmap == null ? new Size(0, 0) : m_bounds.Size; } }
        public int DurationMs { get { return 0; } }
        public int PositionMs { get { return 0; } }
        public bool CanConfigue { get { return false; } }
        public void configure() { }
        public double PlayRate { get { return 1; } set { } }
        public BitmapData Output { get { return m_bitmapData; } }

        public event MediaSourceThumbnailChangeHandler ThumbnailChange;
        public event MediaSourceDimensionsChangeHandler DimensionsChange;

        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
            m_frameRateLimiter = limiter;
        }

        public void play()
        {
            m_isPlaying = true;
            if (m_graphics == null)
                return;

            // With no limiter, or a rate of 0, every call copies. Otherwise the minimum gap is
            // 1000 / rate in whole milliseconds: at 25 fps it is 40 ms, so a call 30 ms after the
            // last copy returns without copying. Above 1000 fps the gap is 0 and nothing is
            // skipped.
            int maxFrameRate = m_frameRateLimiter == null ? 0 : m_frameRateLimiter.MaxFrameRate;
            if (maxFrameRate > 0 && m_stopWatch.IsRunning && m_stopWatch.ElapsedMilliseconds < 1000 / maxFrameRate)
                return;
            // Restarted before the copy, so a failed copy also counts as a frame for the limiter.
            m_stopWatch.Restart();

            try
            {
                m_graphics.CopyFromScreen(m_bounds.Location, Point.Empty, m_bounds.Size);
            }
            catch (Exception e)
            {
                // e.g. the desktop is locked: the slot will create the source again later
                m_isErrorRecoverable = true;
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.MediaError, "Error with screen capture " + m_name, e);
                return;
            }
            // Only a successful copy tells listeners there is new data.
            m_bitmapData.fireDataChange();
        }

        public void restart() { m_isPlaying = false; }
        public void stop() { m_isPlaying = false; }
        /// <summary>
        /// A capture error makes this false even though play() set the flag.
        /// </summary>
        public bool IsPlaying { get { return m_isPlaying && !m_status.HasErrors; } }

        public void Dispose()
        {
            // Graphics is disposed before the bitmap it draws on, and the status is cleared last.
            if (m_graphics != null)
            {
                m_graphics.Dispose();
                m_graphics = null;
            }
            if (m_bitmap != null)
            {
                m_bitmap.Dispose();
            }
            m_status.clear();
        }
    }
}
