// Stand-in for AForge.Video.DirectShow (AForge.NET 2.2.5 and the fork the program was built with, which added
// VideoSourceWarning, MinTimeMsBetweenFrame, VideoCapabilities.SubTypeGuid/SubTypeName), which is not served.
// Only the members the program calls (LiveMediaSource, LiveVideoCaptureDevicesWindow). No capture device exists
// here: the device enumeration finds none, a device has no capabilities nor crossbar inputs, and Start() reports
// through VideoSourceError that the device is not available.
using System;
using System.Collections;
using System.Drawing;
using AForge.Video;

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860bb310-5d01-11d0-bd3b-00a0c911ce86"); // CLSID_VideoInputDeviceCategory
    }

    public class FilterInfo
    {
        private readonly string m_name;
        private readonly string m_monikerString;

        internal FilterInfo(string name, string monikerString)
        {
            m_name = name;
            m_monikerString = monikerString;
        }

        public string Name { get { return m_name; } }
        public string MonikerString { get { return m_monikerString; } }
    }

    /// <summary>The filters of a category: always empty here.</summary>
    public class FilterInfoCollection : ReadOnlyCollectionBase
    {
        public FilterInfoCollection(Guid category)
        {
        }

        public FilterInfo this[int index] { get { return (FilterInfo)InnerList[index]; } }
    }

    public enum PhysicalConnectorType
    {
        Default = 0
    }

    public class VideoInput
    {
        public readonly int Index;
        public readonly PhysicalConnectorType Type;

        internal VideoInput(int index, PhysicalConnectorType type)
        {
            Index = index;
            Type = type;
        }

        public static VideoInput Default { get { return new VideoInput(-1, PhysicalConnectorType.Default); } }
    }

    public class VideoCapabilities
    {
        public readonly Size FrameSize;
        public readonly int AverageFrameRate;
        public readonly int BitCount;
        public readonly Guid SubTypeGuid;
        public readonly string SubTypeName;

        internal VideoCapabilities(Size frameSize, int averageFrameRate, int bitCount, Guid subTypeGuid, string subTypeName)
        {
            FrameSize = frameSize;
            AverageFrameRate = averageFrameRate;
            BitCount = bitCount;
            SubTypeGuid = subTypeGuid;
            SubTypeName = subTypeName;
        }
    }

    /// <summary>A DirectShow video capture device, by moniker.</summary>
    public class VideoCaptureDevice : UnavailableVideoSource
    {
        public VideoCaptureDevice(string deviceMoniker) : base(deviceMoniker) { }

        /// <summary>Warnings of the capture (fork-only); none here.</summary>
        public event EventHandler<string> VideoSourceWarning { add { } remove { } }

        /// <summary>Frames closer than this are dropped (fork-only).</summary>
        public long MinTimeMsBetweenFrame { get; set; }

        public VideoCapabilities VideoResolution { get; set; }
        public VideoCapabilities[] VideoCapabilities { get { return new VideoCapabilities[0]; } }

        public VideoInput CrossbarVideoInput { get; set; }
        public VideoInput[] AvailableCrossbarVideoInputs { get { return new VideoInput[0]; } }

        public bool SupportPropertyPage { get { return false; } }

        public void DisplayPropertyPage(IntPtr parentWindow)
        {
            throw new NotSupportedException("The video capture device is not available here.");
        }

        protected override string Unavailability { get { return "Video capture device " + Source + " is not available here (DirectShow capture is not supported in this build)."; } }
    }
}
