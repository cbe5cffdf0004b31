// Stand-in for DirectShow's interop (DirectShowLib): the DirectShow interfaces that the library
// calls, with only the members it calls, as plain C# interfaces. Int-returning members return an
// HRESULT.
using System;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public interface IBaseFilter
    {
        int EnumPins(out IEnumPins ppEnum);
    }

    public interface IEnumPins
    {
        int Next(int cPins, IPin[] ppPins, out int pcFetched);
    }

    public interface IPin
    {
        int QueryPinInfo(out PinInfo pInfo);
    }

    public interface IFilterGraph
    {
        int AddFilter(IBaseFilter pFilter, string pName);
        int RemoveFilter(IBaseFilter pFilter);
        int ConnectDirect(IPin ppinOut, IPin ppinIn, AMMediaType pmt);
    }

    public interface IGraphBuilder : IFilterGraph
    {
        int Connect(IPin ppinOut, IPin ppinIn);
    }

    /// <summary>
    /// Adds no members here, while DirectShow's IFilterGraph2 adds AddSourceFilterForMoniker,
    /// ReconnectEx and RenderEx to IGraphBuilder.
    /// </summary>
    public interface IFilterGraph2 : IGraphBuilder
    {
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder pfg);
        int RenderStream(Guid PinCategory, Guid MediaType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer);
        int SetOutputFileName(Guid Type, string lpstrFile, out IBaseFilter ppf, out IFileSinkFilter ppSink);
        int FindInterface(Guid pCategory, Guid pType, IBaseFilter pf, Guid riid, out object ppint);
    }

    public interface IMediaControl
    {
        int Run();
        int Stop();
        int StopWhenReady();
    }

    public interface IVideoWindow
    {
        int put_Visible(OABool Visible);
        int put_Owner(IntPtr Owner);
        int put_WindowStyle(WindowStyle WindowStyle);
        int SetWindowPosition(int Left, int Top, int Width, int Height);
    }

    public interface ISampleGrabber
    {
        int SetBufferSamples(bool BufferThem);
        int SetOneShot(bool OneShot);
        int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback);
        int SetMediaType(AMMediaType pType);
        int GetConnectedMediaType(AMMediaType pType);
    }

    public interface ISampleGrabberCB
    {
        int SampleCB(double SampleTime, IMediaSample pSample);
        int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen);
    }

    public interface IAMStreamConfig
    {
        int GetFormat(out AMMediaType pmt);
        int SetFormat(AMMediaType pmt);
    }

    public interface IConfigAsfWriter
    {
        int ConfigureFilterUsingProfileGuid(Guid guidProfile);
    }

    public interface ICreateDevEnum
    {
        int CreateClassEnumerator(Guid clsidDeviceClass, out IEnumMoniker ppEnumMoniker, CDef dwFlags);
    }

    public interface IPropertyBag
    {
        int Read(string pszPropName, out object pVar, object pErrorLog);
    }

    public interface IAMAnalogVideoDecoder
    {
        int get_HorizontalLocked(out bool plLocked);
    }

    public interface IMpeg2Demultiplexer
    {
        int CreateOutputPin(AMMediaType pMediaType, string pszPinName, out IPin ppIPin);
    }

    public interface IMpeg2Data
    {
        int GetTable(short pid, byte tid, MPEG2Filter pFilter, int dwTimeout, out ISectionList ppSectionList);
    }

    public interface ISectionList
    {
        int GetNumberOfSections(out short pCount);
        int GetSectionData(short sectionNumber, out int pdwRawPacketLength, out IntPtr ppSection);
    }

    /// <summary>
    /// Empty here, though DirectShow's IMediaSample declares methods such as GetPointer and
    /// GetSize; the three empty interfaces below also have members in DirectShow.
    /// </summary>
    public interface IMediaSample
    {
    }

    public interface IMediaEventEx
    {
    }

    public interface IFileSinkFilter
    {
    }

    public interface IAMVideoProcAmp
    {
    }
}
