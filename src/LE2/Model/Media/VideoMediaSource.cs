/*
 * Plays a video file through DxPlay, hands decoded frames to a BitmapGrabber, and exposes playback
 * control, size, position and a thumbnail as a MediaSource. The constructor builds the player and
 * rejects widths whose 24-bit rows are not a multiple of 4 bytes. It then wires the grabber in as
 * the frame callback and loads or queues a thumbnail through VideoTranscoder. A construction
 * failure is stored in Status instead of thrown and may leave the player or grabber null, so
 * members check for null and return a neutral value. UnmanagedBitmap wraps a System.Drawing Bitmap
 * around a buffer from Marshal.AllocHGlobal.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;
using System.Drawing;

using LE.Model;

namespace LE2.Model.Media
{
    /// <summary>
    /// Owns the unmanaged pixel buffer, while the Bitmap only points into it. The buffer therefore
    /// has to outlive the Bitmap and is freed only in Dispose.
    /// </summary>
    public class UnmanagedBitmap : IDisposable
    {
        private Bitmap m_bitmap;
        private IntPtr m_buffer = IntPtr.Zero;

        public UnmanagedBitmap(int width, int height, System.Drawing.Imaging.PixelFormat format)
        {
            // The buffer size is the row size in bytes from BitmapHelpers.Stride times the height.
            int stride = BitmapHelpers.Stride(width, format);
            m_buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(stride * height);
            m_bitmap = new Bitmap(width, height, stride, format, m_buffer);
        }

        public Bitmap Bitmap
        {
            get
            {
                return m_bitmap;
            }
        }

        public IntPtr Buffer
        {
            get
            {
                return m_buffer;
            }
        }

      #region IDisposable Members

        public void Dispose()
        {
            // The Bitmap is disposed before the buffer it points into is freed.
            if (m_bitmap != null)
                m_bitmap.Dispose();

            if (m_buffer != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(m_buffer);
                // Zeroing the pointer makes a second Dispose skip FreeHGlobal.
                m_buffer = IntPtr.Zero;
            }
        }

      #endregion
    }

    public class VideoMediaSource : MediaSource, IDisposable
    {
        private string m_path;
        /// <summary>
        /// Null when construction failed before the player was built, which most members check for.
        /// </summary>
        private DxPlay m_dxPlay = null;
        private BitmapGrabber m_grabber = null;
        private SubsystemStatus m_status = new SubsystemStatus();
        private BitmapSource m_thumbnail = null;
        /// <summary>
        /// One progress object serves the whole lifetime of the source. Dispose cancels it, which
        /// ends a pending thumbnail run and makes the Ended handler return without loading.
        /// </summary>
        private WorkProgress m_thumbnailProgress = new WorkProgress();

        public VideoMediaSource(string path, MediaEventHandler eventHandler)
        {
            m_path = path;

            try
            {
                if (!File.Exists(path))
                    throw new IOException("File not found.");

                m_dxPlay = new DxPlay(path, eventHandler);
                m_dxPlay.Status.Parent = m_status;

                // 24-bit frames use 3 bytes per pixel, and this code requires rows to be a
                // multiple of 4 bytes. Width 642 gives 1926 bytes with remainder 2, so the message
                // suggests 640 (1920 bytes) and 644 (1932 bytes).
                if ((m_dxPlay.VideoWidth * 3) % 4 != 0)
                    throw new Exception(String.Format("Unsupported video width ({0}). Please transcode to a width of {1} or {2}.", m_dxPlay.VideoWidth, findCloserWidthForStrideMultipleOf4(m_dxPlay.VideoWidth, -1), findCloserWidthForStrideMultipleOf4(m_dxPlay.VideoWidth, 1)));

                m_grabber = new BitmapGrabber(m_dxPlay.VideoWidth, m_dxPlay.VideoHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                m_dxPlay.SetGrabberCallback(m_grabber);

                makeSureThereIsAThumbnail();
            }
            catch (Exception e)
            {
                // Errors are recorded, not thrown, so an unreadable file still yields an object
                // that can report its error.
                this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error loading video " + System.IO.Path.GetFileName(path), e);
            }
        }

        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
            if (m_dxPlay == null || m_grabber == null)
                return;

            m_grabber.setFrameRateLimiter(limiter);
        }

        /// <summary>
        /// Steps away from startWidth in the given direction, -1 or +1, and never returns
        /// startWidth itself. It stops once width * 3 is divisible by 4. Such widths are multiples
        /// of 4, so it takes at most 4 steps.
        /// </summary>
        private int findCloserWidthForStrideMultipleOf4(int startWidth, int direction)
        {
            int width = startWidth + direction;
            while ((width * 3) % 4 != 0)
                width += direction;

            return width;
        }

        public string Name
        {
            get
            {
                return System.IO.Path.GetFileName(m_path);
            }
        }

        public string FilePath
        {
            get
            {
                return m_path;
            }
        }

        public MediaSourceType Type
        {
            get
            {
                return MediaSourceType.video;
            }
        }

        public MediaSourceSubType SubType
        {
            get
            {
                return MediaSourceSubType.file;
            }
        }

        public bool CanConfigue
        {
            get
            {
                return false;
            }
        }

        public void configure()
        {
        }

        public System.Drawing.Size Dimensions
        {
            get
            {
                if (m_dxPlay == null)
                    return new System.Drawing.Size(0, 0);

                return new System.Drawing.Size(m_dxPlay.VideoWidth, m_dxPlay.VideoHeight);
            }
        }

        public int DurationMs
        {
            get
            {
                if (m_dxPlay == null)
                    return 0;

                return (int)(m_dxPlay.DurationMs);
            }
        }


        public SubsystemStatus Status
        {
            get
            {
                return m_status;
            }
        }

        public bool IsErrorRecoverable
        {
            get
            {
                if (m_dxPlay == null)
                    return false;

                return m_dxPlay.IsErrorRecoverable;
            }
        }


      #region vmside
        public event MediaSourceThumbnailChangeHandler ThumbnailChange;
      #endregion

        public event MediaSourceDimensionsChangeHandler DimensionsChange;

        public BitmapSource Thumbnail
        {
            get
            {
                return m_thumbnail;
            }
        }

        public double PlayRate
        {
            set
            {
                if (m_dxPlay != null)
                    m_dxPlay.PlayRate = value;
            }

            get
            {
                if (m_dxPlay != null)
                    return m_dxPlay.PlayRate;

                return 1.0;
            }
        }

        public bool AutoLoop
        {
            set
            {
                if (m_dxPlay == null)
                    return;

                m_dxPlay.AutoLoop = value;
            }

            get
            {
                // With no player, AutoLoop and RewindOnRestart both report true and ignore writes.
                if (m_dxPlay == null)
                    return true;

                return m_dxPlay.AutoLoop;
            }
        }

        public bool RewindOnRestart
        {
            set
            {
                if (m_dxPlay == null)
                    return;

                m_dxPlay.RewindOnRestart = value;
            }

            get
            {
                if (m_dxPlay == null)
                    return true;

                return m_dxPlay.RewindOnRestart;
            }
        }

        public int PositionMs
        {
            set
            {
                if (m_dxPlay == null)
                    return;

                m_dxPlay.PositionMs = value;
            }

            get
            {
                if (m_dxPlay == null)
                    return 0;

                return (int)(m_dxPlay.PositionMs);
            }
        }

        public void play()
        {
            if (m_dxPlay == null)
                return;
            
            m_dxPlay.evaluatePlaying();
        }

        public void restart()
        {
            if (m_dxPlay == null)
                return;

            // Only a playing video is affected: it is paused and, if RewindOnRestart is set,
            // rewound. A video that is not playing is left as it is.
            if (m_dxPlay.IsPlaying)
            {
                m_dxPlay.Pause();
                if (m_dxPlay.RewindOnRestart)
                    m_dxPlay.Rewind(false);
            }
        }

        public void stop()
        {
            if (m_dxPlay == null)
                return;

            m_dxPlay.Stop();
        }

        public bool IsPlaying
        {
            get
            {
                if (m_dxPlay == null)
                    return false;

                return m_dxPlay.IsPlaying;
            }
        }

        public BitmapData Output
        {
            get
            {
                // Null when the grabber was never created, including when the player loaded but
                // its width was rejected.
                if (m_grabber == null)
                    return null;

                return m_grabber.Output;
            }
        }

      #region IDisposable Members

        /// <summary>
        /// Stops and releases the player, cancels thumbnail work for this source, releases the
        /// grabber and clears status. The Ended handler checks the cancel flag first, so it returns
        /// instead of reaching the nulled grabber.
        /// </summary>
        public void Dispose()
        {
            if (m_dxPlay != null)
            {
                m_dxPlay.Stop();
                m_dxPlay.Dispose();
            }

            m_thumbnailProgress.IsCancelled = true;


            if (m_grabber != null)
            {
                m_grabber.Dispose();
                m_grabber = null;
            }

            m_status.clear();

        }

      #endregion

        /// <summary>
        /// Loads an up-to-date thumbnail at once, or subscribes to Ended and queues generation. If
        /// the folder is not writable and no thumbnail exists, loadThumbnail finds no file and
        /// nothing changes.
        /// </summary>
        private void makeSureThereIsAThumbnail()
        {
            string thumbPath;
            VideoTranscoder transcoder = new VideoTranscoder();
            if (transcoder.needToCreateVideoThumbnail(m_path, out thumbPath))
            {
                m_thumbnailProgress.Ended += new WorkProgress.EndedHandler(m_thumbnailProgress_Ended);
                transcoder.createThumbnailAsync(m_path, m_thumbnailProgress);
            }
            else
            {
                loadThumbnail(thumbPath);
            }

        }

        /// <summary>
        /// Re-checks the file instead of trusting the run. After a successful run the thumbnail
        /// exists and is not older than the video, so false comes back and it is loaded. A failed
        /// run leaves no file, so nothing loads.
        /// </summary>
        void m_thumbnailProgress_Ended()
        {
            if (m_thumbnailProgress.IsCancelled)
                return;

            VideoTranscoder transcoder = new VideoTranscoder();
            string path;
            if (!transcoder.needToCreateVideoThumbnail(m_path, out path))
            {
                loadThumbnail(path);
            }
        }

        /// <summary>
        /// Loads the image as 24-bit, publishes it as a BitmapSource through Thumbnail and
        /// ThumbnailChange, then gives the same Bitmap to the grabber as its default frame. A
        /// failure while loading or converting keeps the previous thumbnail, and every exception is
        /// swallowed.
        /// </summary>
        private void loadThumbnail(string path)
        {
            if (!File.Exists(path))
                return;

            try
            {
                Bitmap bmp = BitmapHelpers.fromFile(path, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                m_thumbnail = BitmapHelpers.convertToBitmapSource(bmp, bmp.Width);
                ThumbnailChange?.Invoke(this);
                m_grabber.setDefaultBitmap(bmp, true);
            }
            catch
            {
            }
        }
    }
}
