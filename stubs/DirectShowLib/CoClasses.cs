// Stand-in for DirectShow's interop (DirectShowLib): the DirectShow COM classes that the library
// creates, with their real class ids. Creating one needs COM, which Mono on Linux does not have.
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    [ComImport, Guid("e436ebb3-524f-11ce-9f53-0020af0ba770")]
    public class FilterGraph
    {
    }

    [ComImport, Guid("bf87b6e1-8c27-11d0-b3f0-00aa003761c5")]
    public class CaptureGraphBuilder2
    {
    }

    [ComImport, Guid("c1f400a0-3f08-11d3-9f0b-006008039e37")]
    public class SampleGrabber
    {
    }

    [ComImport, Guid("62be5d10-60eb-11d0-bd3b-00a0c911ce86")]
    public class CreateDevEnum
    {
    }

    [ComImport, Guid("afb6c280-2c41-11d3-8a60-0000f81e0e4a")]
    public class MPEG2Demultiplexer
    {
    }

    [ComImport, Guid("c666e115-bb62-4027-a113-82d643fe2d99")]
    public class Mpeg2Data
    {
    }
}
