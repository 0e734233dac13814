// Stand-in for DirectShowLib (DirectShowLib-2005, the .NET wrapper of Windows' DirectShow), which is not served.
// Only the members the program calls (BitmapGrabber, MediaEventHandler, DxPlay), with DirectShowLib's names and
// signatures and DirectShow's numeric values. Nothing here drives a media framework: creating a filter graph, a
// filter or looking for a pin throws a COMException "DirectShow is not available" (REGDB_E_CLASSNOTREG, as a
// Windows without DirectShow would answer), so no video is ever played.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    /// <summary>Filter graph event codes (evcode.h); only those the program names.</summary>
    public enum EventCode
    {
        Complete = 0x01,        // EC_COMPLETE
        ErrorAbort = 0x03,      // EC_ERRORABORT
        StErrStopped = 0x06,    // EC_STREAM_ERROR_STOPPED
        StErrStPlaying = 0x07,  // EC_STREAM_ERROR_STILLPLAYING
        ErrorStPlaying = 0x08,  // EC_ERROR_STILLPLAYING
        PleaseReOpen = 0x40,    // EC_PLEASE_REOPEN
        ErrorAbortEx = 0x45     // EC_ERRORABORTEX
    }

    public enum PinDirection
    {
        Input = 0,
        Output = 1
    }

    public interface IMediaSample
    {
    }

    public interface ISampleGrabberCB
    {
        int SampleCB(double SampleTime, IMediaSample pSample);
        int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen);
    }

    public interface IPin
    {
    }

    public interface IBaseFilter
    {
    }

    public interface IGraphBuilder
    {
        int AddFilter(IBaseFilter pFilter, string pName);
        int Connect(IPin ppinOut, IPin ppinIn);
        int AddSourceFilter(string lpcwstrFileName, string lpcwstrFilterName, out IBaseFilter ppFilter);
    }

    public interface IMediaControl
    {
        int Run();
        int Pause();
        int Stop();
    }

    /// <summary>Positions and durations in seconds.</summary>
    public interface IMediaPosition
    {
        int get_Duration(out double pLength);
        int put_CurrentPosition(double llTime);
        int get_CurrentPosition(out double pllTime);
        int put_Rate(double dRate);
    }

    public interface IMediaEvent
    {
        int GetEventHandle(out IntPtr hEvent);
        int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout);
        int FreeEventParams(EventCode lEvCode, IntPtr lParam1, IntPtr lParam2);
    }

    public interface ISampleGrabber
    {
        int SetOneShot(bool OneShot);
        int SetMediaType(AMMediaType pmt);
        int GetConnectedMediaType(AMMediaType pmt);
        int SetBufferSamples(bool BufferThem);
        int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback);
    }

    /// <summary>AM_MEDIA_TYPE.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        [MarshalAs(UnmanagedType.Bool)] public bool fixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)] public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr unkPtr;
        public int formatSize;
        public IntPtr formatPtr;
    }

    /// <summary>RECT.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public class DsRect
    {
        public int left, top, right, bottom;
    }

    /// <summary>BITMAPINFOHEADER.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int ImageSize;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    /// <summary>VIDEOINFOHEADER, the format block of FormatType.VideoInfo.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public DsRect SrcRect;
        public DsRect TargetRect;
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader;
    }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");     // MEDIATYPE_Video
    }

    public static class MediaSubType
    {
        public static readonly Guid RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");     // MEDIASUBTYPE_RGB24
    }

    public static class FormatType
    {
        public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a"); // FORMAT_VideoInfo
    }

    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
        }
    }

    public static class DsUtils
    {
        /// <summary>Frees the format block and the IUnknown that a media type holds.</summary>
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType == null)
                return;
            if (mediaType.formatSize != 0 && mediaType.formatPtr != IntPtr.Zero)
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
            if (mediaType.unkPtr != IntPtr.Zero)
                Marshal.Release(mediaType.unkPtr);
            mediaType.formatSize = 0;
            mediaType.formatPtr = IntPtr.Zero;
            mediaType.unkPtr = IntPtr.Zero;
        }
    }

    public static class DsFindPin
    {
        /// <summary>The iIndex-th pin of the given direction, or null. Needs DirectShow: not available here.</summary>
        public static IPin ByDirection(IBaseFilter vSource, PinDirection vDir, int iIndex)
        {
            throw Unavailable.Error();
        }
    }

    /// <summary>Filter Graph Manager (CLSID_FilterGraph): IGraphBuilder, IMediaControl, IMediaPosition, IMediaEvent.</summary>
    public class FilterGraph
    {
        public FilterGraph() { throw Unavailable.Error(); }
    }

    /// <summary>Sample Grabber filter (CLSID_SampleGrabber): ISampleGrabber, IBaseFilter.</summary>
    public class SampleGrabber
    {
        public SampleGrabber() { throw Unavailable.Error(); }
    }

    /// <summary>Null Renderer filter (CLSID_NullRenderer): IBaseFilter.</summary>
    public class NullRenderer
    {
        public NullRenderer() { throw Unavailable.Error(); }
    }

    internal static class Unavailable
    {
        private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);

        internal static COMException Error()
        {
            return new COMException("DirectShow is not available", REGDB_E_CLASSNOTREG);
        }
    }
}
