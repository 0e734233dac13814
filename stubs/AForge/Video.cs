// Stand-in for AForge.Video (AForge.NET 2.2.5, video sources), which is not served. Only the members the program
// calls (LiveMediaSource). The IP-camera streams are not rebuilt: Start() reports through VideoSourceError that the
// source is not available here, and no frame ever comes.
using System;
using System.Drawing;

namespace AForge.Video
{
    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);
    public delegate void VideoSourceErrorEventHandler(object sender, VideoSourceErrorEventArgs eventArgs);

    public class NewFrameEventArgs : EventArgs
    {
        private readonly Bitmap m_frame;

        public NewFrameEventArgs(Bitmap frame) { m_frame = frame; }

        public Bitmap Frame { get { return m_frame; } }
    }

    public class VideoSourceErrorEventArgs : EventArgs
    {
        private readonly string m_description;

        public VideoSourceErrorEventArgs(string description) { m_description = description; }

        public string Description { get { return m_description; } }
    }

    public interface IVideoSource
    {
        event NewFrameEventHandler NewFrame;
        event VideoSourceErrorEventHandler VideoSourceError;
        void Start();
        void SignalToStop();
    }

    /// <summary>A source that never delivers a frame: Start() raises VideoSourceError with why.</summary>
    public abstract class UnavailableVideoSource : IVideoSource
    {
        private readonly string m_source;

        protected UnavailableVideoSource(string source) { m_source = source; }

        public string Source { get { return m_source; } }

        public event NewFrameEventHandler NewFrame { add { } remove { } }   // no frame ever comes
        public event VideoSourceErrorEventHandler VideoSourceError;

        protected abstract string Unavailability { get; }

        public void Start()
        {
            VideoSourceError?.Invoke(this, new VideoSourceErrorEventArgs(Unavailability));
        }

        public void SignalToStop()
        {
        }
    }

    /// <summary>JPEG snapshots polled from an IP camera URL.</summary>
    public class JPEGStream : UnavailableVideoSource
    {
        public JPEGStream(string source) : base(source) { }

        protected override string Unavailability { get { return "JPEG stream " + Source + " is not available here (IP camera streams are not supported in this build)."; } }
    }

    /// <summary>MJPEG stream from an IP camera URL.</summary>
    public class MJPEGStream : UnavailableVideoSource
    {
        public MJPEGStream(string source) : base(source) { }

        protected override string Unavailability { get { return "MJPEG stream " + Source + " is not available here (IP camera streams are not supported in this build)."; } }
    }
}
