/*
 * Builds one DirectShow graph in the constructor and then plays it on demand. Frames reach the
 * callback given to SetGrabberCallback, and evaluatePlaying, called each frame, applies PlayRate
 * and starts or pauses the graph. The MediaEventHandler delivers graph events to handleDXEvent and
 * handleDXErrorEvent: a Complete event with AutoLoop rewinds and plays, and an error marks the
 * player recoverable. Any failing call records its error in Status through check(). Once Status
 * has errors, evaluatePlaying stops acting. Dispose unregisters the player, stops the graph and
 * releases it, after which every method finds null interfaces and returns.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using DirectShowLib;
using LE.Model;

namespace LE2.Model.Media
{
    /// <summary>
    /// Plays a video file through a DirectShow graph: file source → (splitter, decoder) → Sample Grabber (RGB24)
    /// → Null Renderer. Frames go to the grabber callback; graph events come through the MediaEventHandler.
    /// If the graph cannot be built, Status holds the error and the player never plays.
    /// </summary>
    public class DxPlay : DXEventHandler, IDisposable
    {
        /// <summary>
        /// Starting value of hr in connect(): a failure code, so the pin loop runs at least once.
        /// It is also the error thrown when 'from' has no output pin at all.
        /// </summary>
        private const int VFW_E_CANNOT_CONNECT = unchecked((int)0x80040217);

        /// <summary>
        /// Guards the graph interfaces and m_isPlaying between the callers' thread and the event
        /// callbacks, which call Rewind and handleDXErrorEvent.
        /// </summary>
        private object m_lock = new object();
        private string m_path;
        private MediaEventHandler m_eventHandler;
        private SubsystemStatus m_status = new SubsystemStatus();

        private IGraphBuilder m_graph;
        private ISampleGrabber m_sampleGrabber;
        private IBaseFilter m_source;
        private IBaseFilter m_renderer;
        private IMediaControl m_control;
        private IMediaPosition m_position;
        private IMediaEvent m_mediaEvent;
        /// <summary>
        /// Set only after addPlayer succeeds, so Dispose calls removePlayer only for a player that
        /// was added.
        /// </summary>
        private bool m_isRegistered;

        private int m_videoWidth;
        private int m_videoHeight;
        private double m_durationMs;
        private double m_playRate = 1.0;
        /// <summary>
        /// The last rate the graph accepted. put_Rate is called only when PlayRate differs from it:
        /// setting PlayRate to 2 makes one put_Rate(2) call on the next evaluatePlaying, and no
        /// more calls until PlayRate changes again.
        /// </summary>
        private double m_appliedRate = 1.0;
        private bool m_autoLoop = true;
        private bool m_rewindOnRestart = true;
        private bool m_isPlaying;
        /// <summary>
        /// Set only by handleDXErrorEvent, so a graph that fails to build reports false.
        /// </summary>
        private bool m_isErrorRecoverable;

        public DxPlay(string path, MediaEventHandler eventHandler)
        {
            m_path = path;
            m_eventHandler = eventHandler;
            try
            {
                buildGraph(path);
            }
            catch (Exception e)
            {
                // Releases whatever COM objects were made before the failure and nulls the
                // interfaces, so later calls return early instead of using a half-built graph.
                release();
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.video, "Cannot play video " + Path.GetFileName(path), e);
            }
        }

        private void buildGraph(string path)
        {
            m_graph = (IGraphBuilder)new FilterGraph();

            m_sampleGrabber = (ISampleGrabber)new SampleGrabber();
            AMMediaType mediaType = new AMMediaType();
            mediaType.majorType = MediaType.Video;
            mediaType.subType = MediaSubType.RGB24;
            mediaType.formatType = FormatType.VideoInfo;
            // The media type is freed right after SetMediaType and before hr is checked, so it is
            // freed on failure too.
            int hr = m_sampleGrabber.SetMediaType(mediaType);
            DsUtils.FreeAMMediaType(mediaType);
            DsError.ThrowExceptionForHR(hr);
            // No samples are kept in the grabber and it does not stop after one sample, so frames
            // arrive only through the callback, continuously.
            DsError.ThrowExceptionForHR(m_sampleGrabber.SetBufferSamples(false));
            DsError.ThrowExceptionForHR(m_sampleGrabber.SetOneShot(false));
            IBaseFilter grabberFilter = (IBaseFilter)m_sampleGrabber;

            m_renderer = (IBaseFilter)new NullRenderer();

            DsError.ThrowExceptionForHR(m_graph.AddSourceFilter(path, "Source", out m_source));
            DsError.ThrowExceptionForHR(m_graph.AddFilter(grabberFilter, "Grabber"));
            DsError.ThrowExceptionForHR(m_graph.AddFilter(m_renderer, "Null renderer"));
            // The grabber's RGB24 media type is set before connecting, so the connection has to
            // produce that format.
            connect(m_source, grabberFilter);
            connect(grabberFilter, m_renderer);

            mediaType = new AMMediaType();
            // Reads the type that was actually negotiated, which is where the frame width and
            // height come from.
            DsError.ThrowExceptionForHR(m_sampleGrabber.GetConnectedMediaType(mediaType));
            try
            {
                if (mediaType.formatType != FormatType.VideoInfo || mediaType.formatPtr == IntPtr.Zero)
                    throw new NotSupportedException("Unknown video format.");
                VideoInfoHeader header = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
                m_videoWidth = header.BmiHeader.Width;
                m_videoHeight = header.BmiHeader.Height;
            }
            finally
            {
                DsUtils.FreeAMMediaType(mediaType);
            }

            // These casts give the same runtime callable wrapper as m_graph, so release() only
            // drops these references and releases the graph once.
            m_control = (IMediaControl)m_graph;
            m_position = (IMediaPosition)m_graph;
            m_mediaEvent = (IMediaEvent)m_graph;

            double duration;
            DsError.ThrowExceptionForHR(m_position.get_Duration(out duration));
            // IMediaPosition reports seconds as a double: 12.5 gives 12500 ms.
            m_durationMs = duration * 1000.0;

            IntPtr hEvent;
            DsError.ThrowExceptionForHR(m_mediaEvent.GetEventHandle(out hEvent));
            // Registration is the last step, so a player whose build failed is never added to the
            // handler.
            m_eventHandler.addPlayer(this, m_mediaEvent, hEvent);
            m_isRegistered = true;
        }

        /// <summary>Connects the first output pin of 'from' that the graph can take to the input pin of 'to'
        /// (the graph inserts the splitter and decoder it needs).</summary>
        private void connect(IBaseFilter from, IBaseFilter to)
        {
            IPin input = DsFindPin.ByDirection(to, PinDirection.Input, 0);
            try
            {
                int hr = VFW_E_CANNOT_CONNECT;
                IPin output;
                // Tries the output pins in order and stops at the first one that connects. For
                // example, if pin 0 fails and pin 1 succeeds, the loop ends after pin 1. Each pin
                // is released after its attempt, whether or not it connected.
                for (int i = 0; hr < 0 && (output = DsFindPin.ByDirection(from, PinDirection.Output, i)) != null; i++)
                {
                    hr = m_graph.Connect(output, input);
                    Marshal.ReleaseComObject(output);
                }
                DsError.ThrowExceptionForHR(hr);
            }
            finally
            {
                if (input != null)
                    Marshal.ReleaseComObject(input);
            }
        }

        public SubsystemStatus Status
        {
            get { return m_status; }
        }

        public int VideoWidth
        {
            get { return m_videoWidth; }
        }

        public int VideoHeight
        {
            get { return m_videoHeight; }
        }

        public double DurationMs
        {
            get { return m_durationMs; }
        }

        public double PositionMs
        {
            get
            {
                lock (m_lock)
                {
                    double position;
                    // Reports 0 when there is no graph or the query fails. Otherwise seconds are
                    // turned into milliseconds.
                    if (m_position == null || m_position.get_CurrentPosition(out position) < 0)
                        return 0;
                    return position * 1000.0;
                }
            }
            set
            {
                lock (m_lock)
                {
                    if (m_position != null)
                        check(m_position.put_CurrentPosition(value / 1000.0), "seek");
                }
            }
        }

        /// <summary>True when the graph failed while playing: opening the file again may cure it.</summary>
        public bool IsErrorRecoverable
        {
            get { return m_isErrorRecoverable; }
        }

        /// <summary>Speed (1 = normal); applied by evaluatePlaying(). 0 or less pauses.</summary>
        public double PlayRate
        {
            get { return m_playRate; }
            set { m_playRate = value; }
        }

        /// <summary>At the end, start again from the beginning; otherwise stay on the last frame.</summary>
        public bool AutoLoop
        {
            get { return m_autoLoop; }
            set { m_autoLoop = value; }
        }

        public bool RewindOnRestart
        {
            get { return m_rewindOnRestart; }
            set { m_rewindOnRestart = value; }
        }

        public bool IsPlaying
        {
            get { return m_isPlaying; }
        }

        public void SetGrabberCallback(ISampleGrabberCB callback)
        {
            lock (m_lock)
            {
                if (m_sampleGrabber != null)
                    check(m_sampleGrabber.SetCallback(callback, 1), "set the frame callback");   // 1: BufferCB
            }
        }

        /// <summary>Called each frame the video is used: runs the graph at PlayRate (pauses it at rate 0).</summary>
        public void evaluatePlaying()
        {
            lock (m_lock)
            {
                // After any recorded error the player stays idle, because every failing check()
                // sets Status.
                if (m_control == null || m_status.HasErrors)
                    return;

                // A rate of 0 or less pauses the graph only if it was playing, and leaves
                // m_appliedRate unchanged.
                if (m_playRate <= 0)
                {
                    if (m_isPlaying)
                        Pause();
                    return;
                }
                if (m_playRate != m_appliedRate)
                {
                    // If put_Rate fails, m_appliedRate keeps its old value and the graph is not
                    // run.
                    if (!check(m_position.put_Rate(m_playRate), "change the play rate"))
                        return;
                    m_appliedRate = m_playRate;
                }
                if (!m_isPlaying)
                    m_isPlaying = check(m_control.Run(), "play");
            }
        }

        public void Pause()
        {
            lock (m_lock)
            {
                if (m_control == null)
                    return;
                check(m_control.Pause(), "pause");
                // Cleared even if Pause failed; the failure itself is in Status.
                m_isPlaying = false;
            }
        }

        /// <summary>Goes back to the beginning; and plays if play is true.</summary>
        public void Rewind(bool play)
        {
            lock (m_lock)
            {
                // m_control is set and cleared together with m_position, so it is non-null here
                // once the seek succeeds.
                if (m_position == null || !check(m_position.put_CurrentPosition(0), "rewind"))
                    return;
                if (play && !m_isPlaying)
                    m_isPlaying = check(m_control.Run(), "play");
            }
        }

        public void Stop()
        {
            lock (m_lock)
            {
                if (m_control == null)
                    return;
                check(m_control.Stop(), "stop");
                m_isPlaying = false;
            }
        }

        public void handleDXEvent(EventCode ec)
        {
            // Other event codes are ignored. Without AutoLoop the graph stays at its end and
            // m_isPlaying is not changed here.
            if (ec == EventCode.Complete && m_autoLoop)
                Rewind(true);
        }

        public void handleDXErrorEvent(EventCode ec)
        {
            lock (m_lock)
            {
                // Flags are set under the lock; the status is set after it. The message gives the
                // event code both by name and in hex.
                m_isPlaying = false;
                m_isErrorRecoverable = true;
            }
            m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.video, "Error playing video " + Path.GetFileName(m_path), "DirectShow event " + ec + " (0x" + ((int)ec).ToString("x") + ")");
        }

        /// <summary>False, and the error in Status, if hr is a failure.</summary>
        private bool check(int hr, string action)
        {
            // Any non-negative HRESULT counts as success. A failure is turned into an exception
            // object that is stored with the error, not thrown.
            if (hr >= 0)
                return true;
            m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.video, "Cannot " + action + " video " + Path.GetFileName(m_path), Marshal.GetExceptionForHR(hr));
            return false;
        }

        private void release()
        {
            // The interfaces are nulled first so that no locked method can use them. The COM
            // objects are then released and their fields nulled, so a second release() does
            // nothing.
            m_control = null;
            m_position = null;
            m_mediaEvent = null;
            foreach (object comObject in new object[] { m_source, m_renderer, m_sampleGrabber, m_graph })
            {
                if (comObject != null && Marshal.IsComObject(comObject))
                    Marshal.ReleaseComObject(comObject);
            }
            m_source = null;
            m_renderer = null;
            m_sampleGrabber = null;
            m_graph = null;
        }

        public void Dispose()
        {
            // not under m_lock: the event thread may be waiting for it while holding the handler
            if (m_isRegistered)
            {
                m_eventHandler.removePlayer(this);
                m_isRegistered = false;
            }
            // Stop runs before release so the graph is stopped while it still exists. A second
            // Dispose finds nothing registered and null interfaces.
            Stop();
            lock (m_lock)
            {
                release();
            }
        }
    }
}
