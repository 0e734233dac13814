/*
 * Holds one media source at a time and shares it among consumers that want its pixels as hue,
 * saturation and intensity data at a given size. setSourceFromPath picks a source class from a
 * path's prefix or extension and assigns it through Source. Source releases the old source and its
 * color analyser output, fires SourceChange so each subscribed output rebuilds from the new
 * source, then creates a small color analyser output. Outputs are reference-counted per
 * width-by-height key through acquireOutput and releaseOutput. Callers report use each cycle with
 * indicateInUse or by reading colors, and evaluate then plays, restarts or stops the source,
 * retries failed recoverable sources, and resets the per-cycle counters.
 */
using LE.Model;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Animation;

namespace LE2.Model.Media
{
    public class MediaSlot
    {
        public delegate void SourceChangeHandler(MediaSlot slot);
        public event SourceChangeHandler SourceChange;


        public const int NB_REGIONS = 9;

        /// <summary>
        /// Pairs a shared output with the number of acquireOutput calls not yet matched by
        /// releaseOutput; the output is disposed when this count drops to zero.
        /// </summary>
        private class MediaSlotOutputInfo
        {
            public int references;
            public MediaSlotOutput output;
            
        }

        private ColorAnalyserMediaSlotOutput m_colorAnalyserOutput;
        private Dictionary<string, MediaSlotOutputInfo> m_outputs = new Dictionary<string, MediaSlotOutputInfo>();
        private MediaSource m_source;
        private int m_id;
        private int m_inUseCounter = 0;
        /// <summary>
        /// Set to 10 by every color read and lowered by one in each evaluate call, never below 0,
        /// so the analyser keeps running for ten evaluate cycles after the last read.
        /// </summary>
        private int m_colorAnalyserInUserCounter = 0;
        /// <summary>
        /// Highest speed passed to indicateInUse since the last evaluate; evaluate uses it as the
        /// play rate and then resets it to 0.
        /// </summary>
        private double m_maxSpeedForThoseWhoUses = 0;
        /// <summary>
        /// Supplied by the caller and guards m_source and m_colorAnalyserOutput; m_outputs is
        /// guarded by locking on the dictionary itself.
        /// </summary>
        private object m_lockObject;
        private MediaEventHandler m_eventHandler;
        /// <summary>
        /// Reset whenever a new source is assigned, so evaluate waits at least ten seconds before
        /// trying to recreate a failed source.
        /// </summary>
        private DateTime m_lastErrorRecoverTime = DateTime.MinValue;
        private MediaManager m_manager;
        private LE.Model.SubsystemStatus m_status = new SubsystemStatus();
        private FrameRateLimiter m_frameRateLimiter;
        /// <summary>
        /// Returned by the color getters while no analyser exists.
        /// </summary>
        private HSIColor m_defaultColor = new HSIColor();

        public MediaSlot(int id, object lockObject, MediaEventHandler eventHandler,MediaManager manager,FrameRateLimiter frameRateLimiter)
        {
            this.m_lockObject = lockObject;
            this.m_id = id;
            this.m_eventHandler = eventHandler;
            this.m_manager = manager;
            this.m_frameRateLimiter = frameRateLimiter;
        }

        public int Id
        {
            get
            {
                return m_id;
            }
        }

        public LE.Model.SubsystemStatus Status
        {
            get
            {
                return m_status;
            }
        }
  
        public MediaSource Source
        {
            get
            {
                return m_source;
            }
            set
            {
                try
                {
                    lock (m_lockObject)
                    {
                        // The old source and its analyser are released inside the lock before the
                        // field changes.
                        if (m_source != null)
                        {
                            releaseSource(m_source);
                            releaseColorAnalyserOutput();
                        }
                        m_source = value;
                    }

                    if (m_source != null)
                    {
                        // Chains the source's status under this slot's status.
                        m_source.Status.Parent = this.m_status;
                        m_source.setFrameRateLimiter(m_frameRateLimiter);
                        m_lastErrorRecoverTime = DateTime.Now;

                        // when the dimensions change, recreate the color analyzer thing

                        m_source.DimensionsChange += __source_DimensionsChange;
                    }
                    // Subscribers, such as each MediaSlotOutput, rebuild from the new Source here;
                    // the analyser output is only created after they have run.
                    if (this.SourceChange != null)
                    {
                        try
                        {
                            this.SourceChange(this);
                        }
                        catch (Exception e)
                        {
                            throw new Exception("Media SourceChange error", e);
                        }
                    }

                    if (m_source != null)
                    {
                        createNewColorAnalyserOutput();
                    }

                    // A successful assignment clears any earlier error on the slot.
                    m_status.clearError();

                }
                catch(Exception e)
                {
                    // Any failure, including one thrown by a SourceChange subscriber, is recorded
                    // on the slot's status and then rethrown wrapped.
                    m_status.Error=new LE.Model.SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error setting the source",e);
                    throw new Exception("Error setting media slot's source", e);
                }
            }
        }

        /// <summary>
        /// The analyser's size is derived from the source dimensions, so it is rebuilt whenever
        /// they change.
        /// </summary>
        private void __source_DimensionsChange(MediaSource source)
        {
            createNewColorAnalyserOutput();
        }

        //this is basically a way to the OSC and any other control surface can be informed of a change in media without tracking it per media type 
        //a string can be sent as a path, runs it through this factory to present the correct data type to the mediaslot
        public void setSourceFromPath(string path,string name)
        {
            // An empty or null path clears the source, which releases the current one.
            if(path=="" || path == null)
            {
                this.Source = null; 
                return;
            }
            MediaSource source = null;
            // Prefix checks run before the extension checks, so a prefixed path is never treated
            // as a file; any path that matches nothing falls through to a video source.
            if (isPathALiveSource(path))
            {
                source = new LiveMediaSource(path,name);
            }else if(isPathAScreenCaptureSource(path))
            {
                source = new ScreenCaptureMediaSource(path, name);
            }
            else if (isPathASpoutSource(path))
            {
                source = new SpoutMediaSource(path);
            }
            else if (isPathANDISource(path))
            {
                source = new NDIMediaSource(path);
            }
            else if (isPathAGridSource(path))
            {
                source = new GridMediaSource(path, this.m_manager.GridManager);
            }
            else if (isPathAGifImage(path))
            {
                // A .gif is first opened as animated and falls back to a still image when it is
                // not animated.
                try
                {
                    source = new AnimatedGifMediaSource(path);
                }
                catch(AnimatedGifMediaSource.NotAnimatedGifException)
                {
                    source = new ImageMediaSource(path);
                }
            }
            else if (isPathAnImage(path))
            {
                source = new ImageMediaSource(path);
            }
            else
            {
                source = new VideoMediaSource(path,this.m_eventHandler);
            }
            this.Source = source;
        }

        /// <summary>
        /// Outputs are shared by size: two calls with 64 and 32 return the same object stored under
        /// "64x32" with a reference count of 2, and each call must be matched by one releaseOutput.
        /// </summary>
        public MediaSlotOutput acquireOutput(int width, int height)
        {
            lock (m_outputs)
            {
                string key = keyForOutput(width, height);
                MediaSlotOutputInfo mediaSlotOutputInfo;
                if (m_outputs.ContainsKey(key))
                {
                    mediaSlotOutputInfo = m_outputs[key];
                }
                else
                {
                    MediaSlotOutput newOutput = new MediaSlotOutput(this, width, height);
                    mediaSlotOutputInfo = new MediaSlotOutputInfo();
                    mediaSlotOutputInfo.references = 0;
                    mediaSlotOutputInfo.output = newOutput;
                    m_outputs[key] = mediaSlotOutputInfo;
                }
                mediaSlotOutputInfo.references++;
                return mediaSlotOutputInfo.output;
            }

        }

        public HSIColor OverallColor
        {
            get
            {
                // Reading the color marks the analyser as wanted for the next ten evaluate cycles.
                m_colorAnalyserInUserCounter = 10;

                // Without a source, or before the source reports a non-zero width, no analyser
                // exists and the default color is returned.
                if (m_colorAnalyserOutput == null || m_colorAnalyserOutput.ColorAnalyser == null)
                {
                    return this.m_defaultColor;
                }
                return m_colorAnalyserOutput.ColorAnalyser.OverallColor;
            }
        }

        public HSIColor getRegionColor(int index)
        {
            // Same marking and fallback as OverallColor; the index is passed to the analyser
            // unchecked.
            m_colorAnalyserInUserCounter = 10;

            if (m_colorAnalyserOutput == null || m_colorAnalyserOutput.ColorAnalyser == null)
            {
                return this.m_defaultColor;
            }
            return m_colorAnalyserOutput.ColorAnalyser.getRegionColor(index);
        }

        /// <summary>
        /// Disposes the current analyser first, then builds a new one only if the source has a
        /// non-zero width; a later DimensionsChange creates it once dimensions are known.
        /// </summary>
        private void createNewColorAnalyserOutput()
        {
            releaseColorAnalyserOutput();

            lock(m_lockObject)
            {
                if (m_source != null)
                {
                    if (m_source.Dimensions.Width != 0)
                    {
                        // The analyser works on a copy whose longest side is 60 pixels and is
                        // limited to 12 frames per second.
                        Size size = computeResizedDimensionsWithAR(m_source.Dimensions.Width, m_source.Dimensions.Height, 60);

                        ColorAnalyserMediaSlotOutput output = new ColorAnalyserMediaSlotOutput(this, size.Width, size.Height);
                        output.MaxFPS = 12;
                        m_colorAnalyserOutput = output;
                    }
                }
            }
        }

        /// <summary>
        /// Scales the longest side to maxWidthHeight and keeps the aspect ratio, truncating the
        /// other side. For 1920x1080 and 60: ratio 1.777..., width 60, height (int)(60/1.777...) =
        /// 33. For 1080x1920: height 60, width (int)(60*0.5625) = 33. A square goes to the second
        /// branch and gives 60x60. Math.Max keeps extreme ratios from producing a zero side.
        /// </summary>
        private Size computeResizedDimensionsWithAR(int width, int height, int maxWidthHeight)
        {
            Size size = new Size();
            double aspectRatio = (double)width / (double)height;
            if (width > height)
            {
                size.Width = maxWidthHeight;
                size.Height = Math.Max(1, (int)((double)size.Width / aspectRatio));
            }
            else
            {
                size.Height = maxWidthHeight;
                size.Width = Math.Max(1, (int)((double)size.Height * aspectRatio));
            }
            return size;
        }

       
        private void releaseColorAnalyserOutput()
        {
            lock(m_lockObject)
            {
                if (m_colorAnalyserOutput != null)
                {
                    m_colorAnalyserOutput.Dispose();
                    m_colorAnalyserOutput = null;
                }
            }
        }

        /// <summary>
        /// The entry is found by the output's width and height, not by identity; an output with no
        /// entry is ignored. At zero references the output is disposed and its key removed.
        /// </summary>
        public void releaseOutput(MediaSlotOutput output)
        {
            lock (m_outputs)
            {
                string key = keyForOutput(output.Width, output.Height);
                m_outputs.TryGetValue(key, out MediaSlotOutputInfo mediaSlotOutputInfo);
                if (mediaSlotOutputInfo != null)
                {
                    mediaSlotOutputInfo.references--;
                    if (mediaSlotOutputInfo.references <= 0)
                    {
                        mediaSlotOutputInfo.output.Dispose();
                        m_outputs.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Called by consumers during a cycle; counts the calls and keeps the highest requested
        /// speed until the next evaluate.
        /// </summary>
        public void indicateInUse(double speed)
        {
            m_inUseCounter++;
            m_maxSpeedForThoseWhoUses = speed > m_maxSpeedForThoseWhoUses ? speed : m_maxSpeedForThoseWhoUses;
        }

        /// <summary>
        /// Meant to run once per cycle after consumers have called indicateInUse. A healthy source
        /// plays at the highest requested speed when used, and a live source also plays when only
        /// its colors are being read. When unused it is restarted while outputs still exist, and
        /// stopped otherwise. The analyser runs only while its counter is above zero.
        /// </summary>
        public void evaluate()
        {
            if (m_source != null && !m_source.Status.HasErrors)
            {
                if (m_colorAnalyserOutput != null)
                {
                    m_colorAnalyserOutput.IsRunning = m_colorAnalyserInUserCounter > 0;
                }
                
                if (m_inUseCounter > 0 || (m_source.Type == MediaSourceType.live && m_colorAnalyserInUserCounter>0))
                {
                    m_source.PlayRate = m_maxSpeedForThoseWhoUses;
                    m_source.play();
                }
                else if (m_outputs.Count > 0)
                {
                    m_source.restart();
                }
                else
                {
                    m_source.stop();
                }

            }else if(m_source!=null && m_source.IsErrorRecoverable)
            {
                // A failed but recoverable source is rebuilt from its own path and name at most
                // once every ten seconds; setSourceFromPath goes through Source, which releases
                // the failed one.
                if((DateTime.Now-m_lastErrorRecoverTime).TotalSeconds>10)
                {
                    //try to get the source recreated

                    m_lastErrorRecoverTime = DateTime.Now;

                    setSourceFromPath(m_source.FilePath, m_source.Name);                  
                }
            }
            // Resets the per-cycle values so the next evaluate reflects only new use; the color
            // counter decays by one per cycle and stops at 0.
            m_maxSpeedForThoseWhoUses = 0;
            m_inUseCounter = 0;
            m_colorAnalyserInUserCounter--;
            if (m_colorAnalyserInUserCounter < 0) m_colorAnalyserInUserCounter = 0;
        }

        /// <summary>
        /// Unsubscribes from dimension changes, then stops and disposes the source. Video file
        /// sources are stopped and disposed on a background task with exceptions swallowed, so the
        /// caller does not wait for them.
        /// </summary>
        private void releaseSource(MediaSource source)
        {
            if (source != null)
            {
                m_source.DimensionsChange -= __source_DimensionsChange;

                if (source.Type == MediaSourceType.video && source.SubType == MediaSourceSubType.file)//video sources require too much memory to collect up synchronously
                {
                    MediaSource oldSource = m_source;
                    Task task = Task.Run(()=>
                    {
                        try
                        {
                            oldSource.stop();
                            oldSource.Dispose();
                        }
                        catch { };
                    });
                }
                else
                {
                    source.stop();
                    source.Dispose();
                }
            }
        }

        /// <summary>
        /// Produces keys such as "64x32", so outputs with the same size share one entry.
        /// </summary>
        private string keyForOutput(int width, int height)
        {
            return string.Format("{0}x{1}", width, height);
        }


        private bool isPathAGifImage(string path)
        {
            return System.IO.Path.GetExtension(path).ToLower() == ".gif";
        }

        /// <summary>
        /// Builds the extension list from the part of the filter after '|': each entry is trimmed,
        /// "*." is removed and it is lowercased, so " *.jpe" becomes "jpe". A path "a.JPG" gives
        /// "jpg" and matches; a path with no extension gives "" and does not.
        /// </summary>
        private bool isPathAnImage(string path)
        {
            string filter = "Images (*.bmp, *.jpg, *.png, *.gif, *.tiff)|*.bmp;*.jpg;*.jpeg; *.jpe; *.jif; *.jfif; *.jfi;*.png;*.gif;*.tiff;*.tif";
            string[] fszSplit = filter.Split('|');
            string last = fszSplit.Last();
            string[] splitExtensions = last.Split(';');
            List<string> extensions = splitExtensions.Select((f) => f.Trim().Replace("*.","").ToLower()).ToList<string>();

            string extension = System.IO.Path.GetExtension(path).ToLower().Replace(".", "");

            return extensions.Contains(extension);

        }

        private bool isPathALiveSource(string path)
        {
            return path.StartsWith(LiveMediaSource.LIVE_PREFIX);
        }

        private bool isPathASpoutSource(string path)
        {
            // Spout and NDI paths are recognised by these literal prefixes.
            return path.StartsWith("@spout");
        }

        private bool isPathANDISource(string path)
        {
            return path.StartsWith("@ndi");
        }

        private bool isPathAGridSource(string path)
        {
            return path.StartsWith(GridMediaSource.GRID_PREFIX);
        }

        private bool isPathAScreenCaptureSource(string path)
        {
            return path.StartsWith(ScreenCaptureMediaSource.PREFIX);
        }
    }
}
