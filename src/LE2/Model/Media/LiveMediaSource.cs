/*
 * Wraps a live video feed, either an IP camera JPEG/MJPEG stream or a DirectShow capture device,
 * as a media source described by a path string made of a prefix followed by serialized XML. The
 * static PathFor methods build such strings, and the constructor parses them through
 * createFromString, which dispatches to one of the two parsers; both end in init, which subscribes
 * to the stream's events and starts it. Each frame goes through m_stream_NewFrame, which fixes the
 * dimensions from the first frame and stores the frame in the shared BitmapData. Listeners are
 * notified only while playing. Failures during construction or from the stream go into the status
 * object instead of propagating, and Dispose detaches the handlers and signals the stream to stop.
 */
using System;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Drawing.Imaging;
using AForge.Video;
using AForge.Video.DirectShow;
using System.Drawing;
using System.Xml;
using LE.Model;

namespace LE2.Model.Media
{
	public class LiveMediaSource : MediaSource, IDisposable
	{
		/// <summary>
		/// The other two prefixes are built from this value when the type initializes, so changing
		/// it later does not change them.
		/// </summary>
		public static string LIVE_PREFIX = "@live";
		#region IPCamera
		/// <summary>
		/// Stored as its integer value in the "type" attribute and cast back when parsed, so these
		/// numbers must stay stable.
		/// </summary>
		public enum IPCameraStreamType
		{
			jpeg = 0,
			mjpeg = 1
		}
		public static string IPCAMERA_PREFIX = LIVE_PREFIX+"_ipcamera";
		#endregion
		#region Capture
		public static string CAPTURE_PREFIX = LIVE_PREFIX+"_capture";
		#endregion

		/// <summary>
		/// Any failure here (unknown prefix, malformed XML, missing attribute, device error) is
		/// caught and recorded as a MediaError, so the object still exists and IsPlaying reports
		/// false.
		/// </summary>
		public LiveMediaSource(string path, string name)
		{
			try
			{
				m_path = path;
				m_name = name;
				createFromString(path);
			}
			catch (Exception e)
			{
				m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.MediaError, "Error with live media source " + name, e);
			}
		}

		public void setFrameRateLimiter(FrameRateLimiter limiter)
		{
			m_frameRateLimiter = limiter;
		}

		/// <summary>
		/// Only capture devices can show a property page; any exception while querying the device
		/// counts as false.
		/// </summary>
		public bool CanConfigue
		{
			get
			{
				if (m_subType != MediaSourceSubType.capture)
					return false;
				try
				{
					VideoCaptureDevice captureDevice = m_stream as VideoCaptureDevice;
					return (captureDevice?.SupportPropertyPage ?? false);
				}
				catch
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Shows the device's own settings dialog with no owner window; exceptions from the device
		/// are ignored.
		/// </summary>
		public void configure()
		{
			if (!CanConfigue)
				return;
			try
			{
				(m_stream as VideoCaptureDevice)?.DisplayPropertyPage(IntPtr.Zero);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Produces the prefix followed by a node element carrying the url and the numeric stream
		/// type, which createFromIPCameraString reads back.
		/// </summary>
		public static string PathForIPCamera(string url, LiveMediaSource.IPCameraStreamType type)
		{
			var xml = new XmlDocument();
			var node = XmlHelpers.createChild(xml, "node");
			XmlHelpers.setAttribute(node, "url", url);
			XmlHelpers.setAttribute(node, "type", (int)type);
			return IPCAMERA_PREFIX + node.OuterXml;
		}

		/// <summary>
		/// Serializes the device moniker, its chosen resolution and its crossbar input so
		/// createFromCaptureDeviceString can recreate the same configuration; the display name
		/// comes back through the out parameter.
		/// </summary>
		public static string PathForCaptureDevice(VideoCaptureDevice device, out string name)
		{
			var xml = new XmlDocument();
			var node = XmlHelpers.createChild(xml, "node");
			
			XmlHelpers.setChildValue(node, "moniker", device.Source);

			if (device.VideoResolution != null)
			{
				XmlHelpers.setAttribute(node, "width", device.VideoResolution.FrameSize.Width);
				XmlHelpers.setAttribute(node, "height", device.VideoResolution.FrameSize.Height);
				XmlHelpers.setAttribute(node, "fps", device.VideoResolution.AverageFrameRate);
				XmlHelpers.setAttribute(node, "bitCount", device.VideoResolution.BitCount);
				XmlHelpers.setAttribute(node, "subType", device.VideoResolution.SubTypeGuid.ToString());
			}
			else
			{
				// Zero width and height mean "no specific resolution"; on load
				// findVideoCapabilitiesWithResolution returns null for them.
				XmlHelpers.setAttribute(node, "width", 0);
				XmlHelpers.setAttribute(node, "height", 0);
			}
			
			if (device.CrossbarVideoInput != null)
				XmlHelpers.setAttribute(node, "videoInput", device.CrossbarVideoInput.Index);

			name = findDeviceNameFromMoniker(device.Source);
			
			return CAPTURE_PREFIX+node.OuterXml;
		}

		public string Name { get { return m_name; } }
		public string FilePath { get { return m_path; } }
		public MediaSourceType Type { get { return MediaSourceType.live; } }
		public MediaSourceSubType SubType { get { return m_subType; } }

		public SubsystemStatus Status { get { return m_status; } }
		public bool IsErrorRecoverable { get { return m_isErrorRecoverable; } }

		public event MediaSourceThumbnailChangeHandler ThumbnailChange;
		public BitmapSource Thumbnail { get { return null; } }

		public event MediaSourceDimensionsChangeHandler DimensionsChange;
		public Size Dimensions { get { return new Size(m_width, m_height); } }

		public int DurationMs { get { return 0; } }
		public int PositionMs { get { return 0; } }
		public double PlayRate { get { return 1; } set { } }
		/// <summary>
		/// play, restart and stop only toggle m_isPlaying; the stream keeps running and frames are
		/// still stored, but data-change notifications fire only while playing.
		/// </summary>
		public void play() { m_isPlaying = true; }
		public void restart() { m_isPlaying = false;  }
		public void stop() { m_isPlaying = false; }

		/// <summary>
		/// A source with any recorded error reports not playing, even after play().
		/// </summary>
		public bool IsPlaying { get { return m_isPlaying && !m_status.HasErrors; } }

		public BitmapData Output { get { return m_bitmapData; } }

		/// <summary>
		/// Handlers are removed before SignalToStop so late frames or errors don't update this
		/// instance, and nulling m_stream makes the error and warning handlers ignore anything
		/// still arriving.
		/// </summary>
		public void Dispose()
		{
			if (m_stream != null)
			{
				try
				{
					m_stream.NewFrame -= m_stream_NewFrame;
					m_stream.VideoSourceError -= m_stream_VideoSourceError;
					VideoCaptureDevice captureDevice = m_stream as VideoCaptureDevice;
					if (captureDevice != null)
					{
						captureDevice.VideoSourceWarning -= Video_VideoSourceWarning;
					}
					m_stream.SignalToStop();
				}
				catch
				{
				}
				m_stream = null;
			}
			m_status.clear();
		}

		/// <summary>
		/// Enumerates DirectShow video input devices and returns the name of the first one whose
		/// moniker matches, or "Unknown" if none matches or enumeration throws.
		/// </summary>
		private static string findDeviceNameFromMoniker(string moniker)
		{
			string name = "Unknown";
			try
			{
				FilterInfoCollection videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
				foreach (FilterInfo device in videoDevices)
				{
					if (device.MonikerString == moniker)
					{
						name = device.Name;
						break;
					}
				}
			}
			catch { };

			return name;
		}

		private void createFromString(string str)
		{
			if (str.StartsWith(IPCAMERA_PREFIX))
				createFromIPCameraString(str.Substring(IPCAMERA_PREFIX.Length));
			else if (str.StartsWith(CAPTURE_PREFIX))
				createFromCaptureDeviceString(str.Substring(CAPTURE_PREFIX.Length));
			else
				throw new Exception("Unknown initialization string: " + str);
		}

		private void createFromIPCameraString(string str)
		{
			var xml = new XmlDocument();
			xml.InnerXml = str;
			var node = XmlHelpers.getMandatoryChild(xml, "node");
			var url = XmlHelpers.getMandatoryAttributeAsString(node, "url");
			// The type is read as a number and cast; any value other than 0 or 1 throws below.
			var type = (IPCameraStreamType)XmlHelpers.getMandatoryAttributeAsDouble(node, "type");
			IVideoSource videoSource;
			if (type == IPCameraStreamType.jpeg)
			{
				videoSource = new JPEGStream(url);
				m_subType = MediaSourceSubType.streamJPEG;
			}
			else if (type == IPCameraStreamType.mjpeg)
			{
				videoSource = new MJPEGStream(url);
				m_subType = MediaSourceSubType.streamMJPEG;
			}
			else
				throw new Exception("Invalid camera stream type");
			this.init(videoSource);
		}

		private void createFromCaptureDeviceString(string str)
		{
			var xml = new XmlDocument();
			xml.InnerXml = str;
			var node = XmlHelpers.getMandatoryChild(xml, "node");
			var moniker = XmlHelpers.getMandatoryChildAsString(node, "moniker");
			int width = XmlHelpers.getMandatoryAttributeAsInt(node, "width");
			int height = XmlHelpers.getMandatoryAttributeAsInt(node, "height");
			// Missing optional attributes become -1 or an empty string, which
			// findVideoCapabilitiesWithResolution treats as matching anything.
			int fps = XmlHelpers.getOptionalAttributeAsInt(node, "fps", -1);
			int bitCount = XmlHelpers.getOptionalAttributeAsInt(node, "bitCount", -1);
			string subType = XmlHelpers.getOptionalAttributeAsString(node, "subType", "");
			int videoInput = XmlHelpers.getOptionalAttributeAsInt(node, "videoInput", -1);

			VideoCaptureDevice videoSource = new VideoCaptureDevice(moniker);
			// The resolution must be set before init starts the device; a null result leaves the
			// device's default format.
			videoSource.VideoResolution = findVideoCapabilitiesWithResolution(videoSource, width, height, fps, bitCount, subType);
			// The saved crossbar index is applied only when present and smaller than the number of
			// inputs the device now reports.
			if (videoInput != -1 && videoSource.AvailableCrossbarVideoInputs.Length > videoInput)
			{
				videoSource.CrossbarVideoInput = videoSource.AvailableCrossbarVideoInputs[videoInput];
			}
			// The saved size gives Dimensions a value before the first frame and is what the first
			// frame is compared against.
			m_width = width;
			m_height = height;

			m_subType = MediaSourceSubType.capture;
			this.init(videoSource);
		}

		/// <summary>
		/// Returns the first capability whose frame size equals width by height exactly and whose
		/// fps, bit count and subtype GUID string also match where given; for example 1280, 720,
		/// -1, -1, "" picks the first 1280x720 mode at any rate or depth. Returns null when either
		/// size is zero or nothing matches.
		/// </summary>
		private VideoCapabilities findVideoCapabilitiesWithResolution(VideoCaptureDevice device, int width, int height, int fps, int bitCount, string subType)
		{
			if (width == 0 || height == 0)
				return null;
			foreach (var resolution in device.VideoCapabilities)
			{
				if (resolution.FrameSize.Width != width)
					continue;
				if (resolution.FrameSize.Height != height)
					continue;
				if (fps != -1 && resolution.AverageFrameRate != fps)
					continue;
				if (bitCount != -1 && resolution.BitCount != bitCount)
					continue;
				if (subType != "" && !(subType == resolution.SubTypeGuid.ToString()))
					continue;
				return resolution;
			}

			return null;
		}

		private void init(IVideoSource stream)
		{
			// A placeholder bitmap keeps Output non-null before the first frame arrives; each
			// frame then replaces it.
			m_bitmapData = new BitmapData(new Bitmap(10 /*doesnt matter*/, 10, PixelFormat.Format24bppRgb));
			m_stream = stream;
			m_stream.NewFrame += m_stream_NewFrame;
			m_stream.VideoSourceError += m_stream_VideoSourceError;
			VideoCaptureDevice captureDevice = m_stream as VideoCaptureDevice;
			if (captureDevice != null)
			{
				captureDevice.VideoSourceWarning += Video_VideoSourceWarning;
			}
			// Reached only after parsing succeeded and handlers are attached; it stays false if
			// construction failed earlier.
			m_isErrorRecoverable = true;
			m_stream.Start();
		}

		private void m_stream_VideoSourceError(object sender, VideoSourceErrorEventArgs eventArgs)
		{
			if (m_stream != null)
			{
				m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.MediaError, "Error with live media source " + Name, eventArgs.Description);
			}
		}

		private void Video_VideoSourceWarning(object sender, string e)
		{
			if (m_stream != null)
			{
				m_status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.MediaError, "Warning with live media source " + Name, e);
			}
		}
		
		private void m_stream_NewFrame(object sender, NewFrameEventArgs eventArgs)
		{
			// On the first frame the size is adopted whatever it is, and DimensionsChange fires
			// only if it differs from the saved size. IP cameras start at 0x0, so their first
			// frame always raises it.
			bool newDimensions = eventArgs.Frame.Width != m_width || eventArgs.Frame.Height != m_height;
			
			if (m_isFirstFrame)
			{
				m_width = eventArgs.Frame.Width;
				m_height = eventArgs.Frame.Height;
				m_isFirstFrame = false;
				if (newDimensions && DimensionsChange != null)
					DimensionsChange(this);
			}
			else
			{
				// The frame is dropped, so Output keeps the previous frame until the capture is
				// recreated.
				if (newDimensions)
				{
					// We need to restart the video capture
					m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.MediaError, "Frame Dimensions Changed", "We need to restart the video capture.");
					return;
				}

				// With a limiter at MaxFrameRate 30 this is 1000 / 40 = 25 ms in integer division;
				// without one it is 0. It is recomputed on every frame, so a later
				// setFrameRateLimiter call takes effect on the next frame.
				long minTimeMsBetweenFrame = m_frameRateLimiter != null ? 1000 / (m_frameRateLimiter.MaxFrameRate + 10) : 0;
				VideoCaptureDevice captureDevice = m_stream as VideoCaptureDevice;
				if (captureDevice != null)
				{
					// forces mininum MS between frame frames, we do this to prevent slow captures to
					// drop into low frame rates
					captureDevice.MinTimeMsBetweenFrame = minTimeMsBetweenFrame;
				}
			}

			m_bitmapData.Bitmap = eventArgs.Frame;
			// A successful frame clears any earlier error or warning, which lets IsPlaying turn
			// true again.
			m_status.clear();
			if (m_isPlaying)
				m_bitmapData.fireDataChange();
		}

		private FrameRateLimiter m_frameRateLimiter;
		private SubsystemStatus m_status = new SubsystemStatus();
    	private bool m_isErrorRecoverable;
		private string m_path;
		private string m_name;
		private bool m_isFirstFrame = true;
		private IVideoSource m_stream;

		private BitmapData m_bitmapData;
		private int m_width;
		private int m_height;

		private bool m_isPlaying = true;
		private MediaSourceSubType m_subType;
	}
}
