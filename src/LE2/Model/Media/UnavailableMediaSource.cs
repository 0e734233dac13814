/*
 * Two receiver types share one base class. The constructor puts a permanent error into the status,
 * and every other member answers as a source that is empty, zero-sized and stopped. Play, stop,
 * configure and the frame-rate limiter do nothing. After construction, only Dispose changes any
 * state, by clearing the status.
 */
using System.Drawing;
using System.Windows.Media.Imaging;
using LE.Model;

namespace LE2.Model.Media
{
    /// <summary>
    /// A source whose library is not part of this build (Spout, NDI): its status holds the error saying so,
    /// it has no output and never plays.
    /// </summary>
    public abstract class UnavailableMediaSource : MediaSource
    {
        private string m_path;
        private MediaSourceType m_type;
        private SubsystemStatus m_status = new SubsystemStatus();

        protected UnavailableMediaSource(string path, MediaSourceType type, string what)
        {
            m_path = path;
            m_type = type;
            // The short text names the missing library, and the long one adds the receiver path.
            // For example, "@ndi cam" gives "NDI is not available in this build: @ndi cam cannot
            // be received."
            m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.MediaError, what + " is not available", what + " is not available in this build: " + path + " cannot be received.");
        }

        public string Name { get { return m_path; } }
        public string FilePath { get { return m_path; } }
        public MediaSourceType Type { get { return m_type; } }
        /// <summary>
        /// The source always reports itself as a capture input, whatever the path.
        /// </summary>
        public MediaSourceSubType SubType { get { return MediaSourceSubType.capture; } }
        public SubsystemStatus Status { get { return m_status; } }
        /// <summary>
        /// The error comes from the build itself, so retrying cannot clear it.
        /// </summary>
        public bool IsErrorRecoverable { get { return false; } }
        public BitmapSource Thumbnail { get { return null; } }
        public Size Dimensions { get { return new Size(0, 0); } }
        public int DurationMs { get { return 0; } }
        public int PositionMs { get { return 0; } }
        public bool CanConfigue { get { return false; } }
        public void configure() { }
        public double PlayRate { get { return 1; } set { } }
        public void play() { }
        public void restart() { }
        public void stop() { }
        public bool IsPlaying { get { return false; } }
        public void setFrameRateLimiter(FrameRateLimiter limiter) { }
        public BitmapData Output { get { return null; } }

        /// <summary>
        /// Nothing in this class raises these two events, because the thumbnail and dimensions
        /// never change.
        /// </summary>
        public event MediaSourceThumbnailChangeHandler ThumbnailChange;
        public event MediaSourceDimensionsChangeHandler DimensionsChange;

        /// <summary>
        /// The status is the only state this class owns, so clearing it is all Dispose has to do.
        /// </summary>
        public void Dispose()
        {
            m_status.clear();
        }
    }

    /// <summary>A Spout receiver ("@spout..."): Spout is not in this build.</summary>
    public class SpoutMediaSource : UnavailableMediaSource
    {
        public SpoutMediaSource(string path) : base(path, MediaSourceType.spout, "Spout")
        {
        }
    }

    /// <summary>An NDI receiver ("@ndi..."): NDI is not in this build.</summary>
    public class NDIMediaSource : UnavailableMediaSource
    {
        public NDIMediaSource(string path) : base(path, MediaSourceType.ndi, "NDI")
        {
        }
    }
}
