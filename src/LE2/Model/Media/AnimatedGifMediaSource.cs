/*
 * Loads every frame of an animated GIF into memory as 24-bit bitmaps and plays them back by
 * elapsed time. The constructor decodes the frames through fromFile, derives the total duration
 * from the first frame's delay, and publishes the first frame through a shared BitmapData. Each
 * later call to play advances a playback position from a stopwatch and points that shared
 * BitmapData at the matching frame, raising its change event only when the frame differs. Load
 * failures other than a non-animated image are stored in Status rather than thrown, leaving no
 * frames.
 */
using System;
using System.Linq;
using LE.Model;
using System.Drawing;
using System.Windows.Media.Imaging;
using System.IO;
using System.Drawing.Imaging;
using System.Diagnostics;

namespace LE2.Model.Media
{
    public class AnimatedGifMediaSource : MediaSource
    {
        private int m_durationMs;
        private int m_frameDurationMs;
        private double m_positionMs;
        private double m_lastElapsedMs;
        private bool m_isPlaying;
        private int m_lastFrameIndex = -1;
        private BitmapData m_bitmapData;
        private string m_path;
        private Bitmap[] m_bitmaps;
        private Stopwatch m_playTimer = new Stopwatch();
        private double m_playRate = 1;
        private int m_width;
        private int m_height;
        private BitmapSource m_thumbnail;
        private SubsystemStatus m_status = new SubsystemStatus();

        /// <summary>
        /// Thrown when the image has no frame dimension or fewer than two frames; it passes out of
        /// the constructor instead of being recorded in Status.
        /// </summary>
        public class NotAnimatedGifException : Exception
        {
            public NotAnimatedGifException()
                : base("The image isn't an animated gif image")
            {
            }
        }


        public AnimatedGifMediaSource(string path)
        {
            m_path = path;

            try
            {
                if (!File.Exists(path))
                {
                    throw new IOException("File not found.");
                }

                // Every frame uses the single delay read from the first frame, so the duration is
                // a plain product: 12 frames at 100 ms give 1200 ms.
                m_bitmaps = fromFile(m_path,PixelFormat.Format24bppRgb, out m_frameDurationMs);
                m_durationMs = m_bitmaps.Length * m_frameDurationMs;
                m_width = m_bitmaps.First().Width;
                m_height = m_bitmaps.First().Height;

                // The BitmapData holds a reference to a frame from m_bitmaps, not a copy; play
                // later swaps in other frames from the same array.
                m_bitmapData = new BitmapData(m_bitmaps.First());
                m_bitmapData.DefaultBitmap = m_bitmaps.First();
                // The thumbnail is at most 256 pixels wide; its height follows the frame's aspect
                // ratio inside convertToBitmapSource.
                m_thumbnail = BitmapHelpers.convertToBitmapSource(m_bitmaps.First(), Math.Min(256, m_bitmaps.First().Width));
            }
            catch (NotAnimatedGifException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // With no frames, Dimensions reports 0 by 0 and the error stays available through
                // Status.
                m_bitmaps = null;
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.mediaLoadError, "Error loading image " + Path.GetFileName(path), ex);
            }
        }

        /// <summary>
        /// Decodes the file, converts each frame to desiredFormat as an independent bitmap, and
        /// reports the delay of the first frame in milliseconds. The converted copies outlive the
        /// source image and stream, which are both disposed when the method returns.
        /// </summary>
        private Bitmap[] fromFile(string path, PixelFormat desiredFormat, out int frameDurationMs)
        {
            Bitmap[] res = null;
            frameDurationMs = 0;
            using (FileStream stream = File.OpenRead(path))
            {
                using (Bitmap bitmap = (Bitmap)Image.FromStream(stream))
                {
                    try
                    {

                        if (bitmap.FrameDimensionsList == null || bitmap.FrameDimensionsList.Length == 0)
                        {
                            throw new NotAnimatedGifException();
                        }
                        var dimension = new FrameDimension(bitmap.FrameDimensionsList[0]);

                        int frameCount = bitmap.GetFrameCount(dimension);
                        if (frameCount < 2)
                        {
                            throw new NotAnimatedGifException();
                        }
                        res = new Bitmap[frameCount];
                        for (int i = 0; i < frameCount; i++)
                        {
                            // Selecting a frame changes which frame the shared image draws, so
                            // each frame is copied right after it is selected.
                            bitmap.SelectActiveFrame(dimension, i);
                            res[i] = BitmapHelpers.convertToFormat(bitmap, desiredFormat);
                        }
                        try
                        {



                            var framDurationPropertyTag = 0x5100; // PropertyTagFrameDelay;
                            // Reads the delay with frame 0 selected; GIF stores it in hundredths
                            // of a second, little-endian in the first two bytes, so bytes 10 and 0
                            // give (10 + 0 × 256) × 10 = 100 ms.
                            bitmap.SelectActiveFrame(dimension, 0);
                            PropertyItem propItem = bitmap.GetPropertyItem(framDurationPropertyTag);
                            frameDurationMs = (propItem.Value[0] + propItem.Value[1] * 256) * 10;
                        }
                        catch { }
                        if (frameDurationMs == 0)
                        {
                            frameDurationMs = 100;
                        }

                    }
                    catch (NotAnimatedGifException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Other failures are wrapped with the original as inner exception, which
                        // the constructor then records in Status.
                        throw new Exception("Error extracting frames", ex);
                    }
                    return res;
                }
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
            get { return MediaSourceType.video; }
        }

        public MediaSourceSubType SubType
        {
            get { return MediaSourceSubType.gif; }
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
            get { return m_bitmaps == null ? new Size(0, 0) : new Size(m_width, m_height); }
        }

        public int DurationMs
        {
            get { return m_durationMs; }
        }

        public int PositionMs
        {
            get { return (int)m_positionMs;}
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

        public double PlayActivation { get; set; }
        public bool HasAudio
        {
            get { return false; }
        }

        public bool AudioMuted { get; set; }

        public double PlayRate
        {
            get { return m_playRate; }
            set { m_playRate = value; }
        }

        /// <summary>
        /// Each call advances the position by the wall time since the previous call. The first call
        /// after a stop restarts the stopwatch and clears the last frame index, so the current
        /// frame is always published on that call.
        /// </summary>
        public void play()
        {
            if (!m_isPlaying)
            {
                m_playTimer.Restart();
                m_lastElapsedMs = 0;
                m_lastFrameIndex = -1;
            }
            m_isPlaying = true;
            var elapsed = (double)(m_playTimer.ElapsedMilliseconds);
            // PlayRate scales wall time: at rate 2, 40 ms elapsed since the last call moves the
            // position 80 ms.
            m_positionMs += (elapsed - m_lastElapsedMs) * m_playRate;
            m_lastElapsedMs = elapsed;
            // Wraps past the end, so 1250 ms in a 1200 ms animation becomes 50 ms and shows frame
            // 0; a position exactly equal to the duration is not wrapped and is clamped to the
            // last frame below.
            if (m_positionMs > DurationMs)
            {
                m_positionMs = m_positionMs % DurationMs;
            }

            int frameIndex = (int)Math.Min(m_bitmaps.Length - 1, (m_positionMs / m_frameDurationMs));
            // Listeners are notified only when the frame index changes, so calls that fall within
            // the same frame cause no downstream work.
            if (frameIndex != m_lastFrameIndex)
            {
                m_bitmapData.Bitmap = m_bitmaps[frameIndex];
                m_bitmapData.fireDataChange();
                m_lastFrameIndex = frameIndex;
            }
        }

        public void restart()
        {
            // Clearing m_isPlaying makes the next play call restart the stopwatch from this zero
            // position.
            m_isPlaying = false;
            m_positionMs = 0;
        }

        public void stop()
        {
            m_isPlaying = false;
            m_positionMs = 0;
        }

        public bool IsPlaying
        {
            get { return m_isPlaying; }
        }

        public BitmapData Output
        {
            get { return m_bitmapData; }
        }

        /// <summary>
        /// The requested size is ignored; every caller gets the same BitmapData, which carries
        /// full-size frames.
        /// </summary>
        public BitmapData acquireOutput(int width, int height)
        {
            return Output;
        }

        public void releaseOutput(int width, int height)
        {
        }

        /// <summary>
        /// Disposes the decoded frames and drops the array, so Dimensions reports 0 by 0
        /// afterwards; errors raised while disposing are ignored.
        /// </summary>
        public void Dispose()
        {
            m_status.clear();
            try
            {
                if(m_bitmaps != null)
                {
                    foreach(var bitmap in m_bitmaps)
                    {
                        bitmap.Dispose();
                    }
                }
            }
            catch(Exception)
            {

            }
            m_bitmaps = null;
        }

        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
        }
    }
}
