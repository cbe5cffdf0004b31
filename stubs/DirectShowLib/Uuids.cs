// Stand-in for DirectShow's interop (DirectShowLib): the DirectShow ids that the library uses,
// with the values of the Windows SDK's uuids.h and ksuuids.h; the class ids are those of the COM
// classes in CoClasses.cs.
using System;

namespace DirectShowLib
{
    public static class PinCategory
    {
        public static readonly Guid Capture = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid Preview = new Guid("fb6c4282-0353-11d1-905f-0000c0cc16ba");
    }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
        public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00aa00389b71");
        public static readonly Guid Interleaved = new Guid("73766169-0000-0010-8000-00aa00389b71");
        public static readonly Guid Stream = new Guid("e436eb83-524f-11ce-9f53-0020af0ba770");
        public static readonly Guid Mpeg2Sections = new Guid("455f176c-4b06-47ce-9aef-8caef73df7b5");
    }

    public static class MediaSubType
    {
        public static readonly Guid Asf = new Guid("3db80f90-9412-11d1-aded-0000f8754b99");
        public static readonly Guid RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
        public static readonly Guid Mpeg2Transport = new Guid("e06d8023-db46-11cf-b4d1-00805f6cbbea");
        public static readonly Guid Mpeg2Data = new Guid("c892e55b-252d-42b5-a316-d997e7a5d995");
    }

    public static class FormatType
    {
        public static readonly Guid WaveEx = new Guid("05589f81-c356-11ce-bf01-00aa0055595a");
        public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
        public static readonly Guid VideoInfo2 = new Guid("f72a76a0-eb0a-11d0-ace4-0000c0cc16ba");
    }

    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860bb310-5d01-11d0-bd3b-00a0c911ce86");
        public static readonly Guid AudioInputDevice = new Guid("33d9a762-90c8-11d0-bd43-00a0c911ce86");
        public static readonly Guid VideoCompressorCategory = new Guid("33d9a760-90c8-11d0-bd43-00a0c911ce86");
        public static readonly Guid AMKSCapture = new Guid("65e8773d-8f56-11d0-a3b9-00a0c9223196");
    }

    public static class FilterCategory2
    {
        /// <summary>
        /// AM_KSCATEGORY_CROSSBAR, the WDM streaming crossbar category where capture cards list
        /// their crossbars.
        /// </summary>
        public static readonly Guid OspreyCrossbarCatagory = new Guid("a799a801-a46d-11d0-a18c-00a02401dcd4");
    }

    /// <summary>
    /// Only three class ids here, where DirectShowLib's Clsid lists many; each is the Guid
    /// attribute of the matching class, read through typeof(...).GUID.
    /// </summary>
    public static class Clsid
    {
        public static readonly Guid SystemDeviceEnum = typeof(CreateDevEnum).GUID;
        public static readonly Guid FilterGraph = typeof(DirectShowLib.FilterGraph).GUID;
        public static readonly Guid CaptureGraphBuilder2 = typeof(DirectShowLib.CaptureGraphBuilder2).GUID;
    }
}
