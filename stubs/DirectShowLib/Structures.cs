// Stand-in for DirectShow's interop (DirectShowLib): the DirectShow data types and enums that the
// library uses. The format blocks (BitmapInfoHeader, VideoInfoHeader, VideoInfoHeader2,
// WaveFormatEx) follow the native layouts, since the library reads and writes them with
// Marshal.PtrToStructure and Marshal.StructureToPtr.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    /// <summary>
    /// Holds four of the nine AM_MEDIA_TYPE fields, so its layout is not the native one;
    /// DirectShow's also has fixedSizeSamples, temporalCompression, sampleSize, unkPtr and
    /// formatSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public Guid formatType;
        public IntPtr formatPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DsRect
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class BitmapInfoHeader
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

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader2
    {
        public DsRect SrcRect;
        public DsRect TargetRect;
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public int InterlaceFlags;
        public int CopyProtectFlags;
        public int PictAspectRatioX;
        public int PictAspectRatioY;
        public int ControlFlags;
        public int Reserved2;
        public BitmapInfoHeader BmiHeader;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public class WaveFormatEx
    {
        public short wFormatTag;
        public short nChannels;
        public int nSamplesPerSec;
        public int nAvgBytesPerSec;
        public short nBlockAlign;
        public short wBitsPerSample;
        public short cbSize;
    }

    /// <summary>
    /// The MPEG2_FILTER that narrows a section request; a null filter asks for every section.
    /// </summary>
    public class MPEG2Filter
    {
    }

    /// <summary>
    /// DirectShow's PIN_INFO also holds the owning filter and the pin name; only the direction is
    /// kept here.
    /// </summary>
    public struct PinInfo
    {
        public PinDirection dir;
    }

    public enum PinDirection
    {
        Input,
        Output
    }

    public enum OABool
    {
        False = 0,
        True = -1
    }

    [Flags]
    public enum WindowStyle
    {
        ClipChildren = 0x02000000,
        Child = 0x40000000
    }

    public enum CDef
    {
        None = 0
    }

    [Flags]
    public enum AnalogVideoStandard
    {
        None = 0
    }
}
