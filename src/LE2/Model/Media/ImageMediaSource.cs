/*
 * Loads a still image file once in the constructor as a 24bpp bitmap, wraps it in a BitmapData for
 * Output and makes a thumbnail. play, restart and stop only set the IsPlaying flag, since the
 * frame never changes. A missing or unreadable file leaves Output null, Dimensions at 0x0 and the
 * error in Status, with IsErrorRecoverable false.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;
using LE.Model;

namespace LE2.Model.Media
{
    /// <summary>
    /// A still image file (bmp, jpg, png, tiff, one-frame gif): one 24bpp frame, loaded once.
    /// </summary>
    public class ImageMediaSource : MediaSource
    {
        private string m_path;
        private Bitmap m_bitmap;
        private BitmapData m_bitmapData;
        private BitmapSource m_thumbnail;
        private bool m_isPlaying;
        private SubsystemStatus m_status = new SubsystemStatus();

        public ImageMediaSource(string path)
        {
            m_path = path;

            try
            {
                // Checked first, so a missing file gives a plain "File not found." error instead
                // of whatever the loader would throw.
                if (!File.Exists(path))
                {
                    throw new IOException("File not found.");
                }

                // The bitmap is loaded as 24bpp RGB whatever the file's own pixel format is.
                m_bitmap = BitmapHelpers.fromFile(path, PixelFormat.Format24bppRgb);
                m_bitmapData = new BitmapData(m_bitmap);
                m_bitmapData.DefaultBitmap = m_bitmap;
                // The size passed is 256, or the image width if that is smaller: a width of 1920
                // gives 256, and a width of 100 gives 100.
                m_thumbnail = BitmapHelpers.convertToBitmapSource(m_bitmap, Math.Min(256, m_bitmap.Width));
            }
            catch (Exception ex)
            {
                // Both are cleared so a failure part-way leaves no half-built output; Dimensions
                // then reports 0x0 and Output is null.
                m_bitmap = null;
                m_bitmapData = null;
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.mediaLoadError, "Error loading image " + Path.GetFileName(path), ex);
            }
        }

        public string Name
        {
            get { return Path.GetFileName(m_path); }
        }

        public string FilePath
        {
            get { return m_path; }
        }

        public MediaSourceType Type
        {
            get { return MediaSourceType.image; }
        }

        public MediaSourceSubType SubType
        {
            get { return MediaSourceSubType.file; }
        }

        public bool CanConfigue
        {
            get { return false; }
        }

        public void configure()
        {
        }

        public Size Dimensions
        {
            get { return m_bitmap == null ? new Size(0, 0) : new Size(m_bitmap.Width, m_bitmap.Height); }
        }

        /// <summary>
        /// A still image has no timeline, so duration and position are always 0.
        /// </summary>
        public int DurationMs
        {
            get { return 0; }
        }

        public int PositionMs
        {
            get { return 0; }
        }

        public SubsystemStatus Status
        {
            get { return m_status; }
        }

        public bool IsErrorRecoverable
        {
            get { return false; }
        }

        public event MediaSourceThumbnailChangeHandler ThumbnailChange;
        public event MediaSourceDimensionsChangeHandler DimensionsChange;

        public BitmapSource Thumbnail
        {
            get { return m_thumbnail; }
        }

        public double PlayRate
        {
            get { return 1; }
            // Speed has no meaning for one fixed frame, so the setter ignores the value.
            set { }
        }

        public void play()
        {
            m_isPlaying = true;
        }

        public void restart()
        {
            m_isPlaying = false;
        }

        public void stop()
        {
            m_isPlaying = false;
        }

        public bool IsPlaying
        {
            get { return m_isPlaying; }
        }

        public BitmapData Output
        {
            get { return m_bitmapData; }
        }

        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
        }

        public void Dispose()
        {
            m_status.clear();
            // The null check lets Dispose run after a failed load, or run twice.
            if (m_bitmap != null)
            {
                m_bitmap.Dispose();
                m_bitmap = null;
            }
        }
    }
}
