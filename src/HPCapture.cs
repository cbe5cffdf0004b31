/*
 * Drives a webcam through a DirectShow filter graph hosted in a WPF page, either to save a still
 * bitmap or to record an ASF video file with a still frame taken at the end. StartRecording picks
 * the devices and calls StartupVideo, which binds the device filters, builds the graph and its
 * interfaces, wires a preview path through a sample grabber, parents the video window and runs the
 * graph. In Recording mode AddVideoStreamingFilters then adds the ASF writer and polls the time
 * limit on the dispatcher. CloseInterfaces is the single teardown path: it grabs a final frame
 * through BufferCB, stops the graph and releases every COM object, so all starts go through it
 * first.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Drawing;
using System.Windows.Controls;
using DirectShowLib;
using DirectX.Capture;
using System.IO;
using System.Windows;

/// <summary>
/// A WPF page that owns the whole DirectShow graph and also acts as the sample grabber's callback
/// target, so BufferCB runs against this instance's fields.
/// </summary>
public class HPCapture : Page, ISampleGrabberCB
{
    #region Constructor
    /// <summary>
    /// The error messages passed to FindResource throughout come from this merged dictionary, so it
    /// must load before any other member can report a failure.
    /// </summary>
    public HPCapture()
    {
        // The page's messages, which FindResource looks up, ship as an embedded ResourceDictionary.
        using (Stream messages = typeof(HPCapture).Assembly.GetManifestResourceStream("HPCaptureResources.xaml"))
        {
            Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Load(messages));
        }
        // Unloading the page tears the graph down, so the camera is released when the page leaves
        // the visual tree.
        Unloaded += new RoutedEventHandler(HPCapture_Unloaded);
    }
    #endregion
    #region Delegates
    public delegate void CaptureComplete();
    /// <summary>
    /// Raised by CheckRecordinglimit only after CloseInterfaces has stopped the graph, so handlers
    /// see a finished file.
    /// </summary>
    public delegate void RecordinglimitReached();
    #endregion
    #region Fields

    #region privatedata
    private int _Height = 0;
    private int _Left = 0;
    private int _Top = 0;
    private int _Width = 0;
    #endregion

    #region protected

    public Guid AsfGUID;
    protected IAMStreamConfig audioStreamConfig = null;
    public bool BmpCaptureRequired = false;
    private int audioAverageBytesPerSec;
    private short audioBlockAlign;
    private IBaseFilter AudioDeviceFilter;
    private IBaseFilter baseGrabFilter;
    public string BmpFileName;
    private int bufferedSize;
    /// <summary>
    /// Created fresh in GetInterfaces and released in CloseInterfaces; each start builds a new
    /// graph.
    /// </summary>
    private ICaptureGraphBuilder2 capGraphbuilder;
    /// <summary>
    /// Capturing profile
    /// </summary>
    public CapturingMod capturingMod;
    //The name of the capture devices for the desired camera
    public DsDevice DefaultCam = null;
    /// <summary>
    /// Index into the video input device list; CloseInterfaces resets it to 0, and StartRecording
    /// replaces it with a name match when DefaultCam is set.
    /// </summary>
    public int DefaultCamindex = 0;
    //Frame rate
    public static double frameRate;
    //Represents the filter graph
    private IGraphBuilder graphBuilderHp;
    /// <summary>
    /// Set by StartCapturingThread; AddVideoStreamingFilters only adds the file writer when this is
    /// true in Recording mode.
    /// </summary>
    public bool IsCaptureRequired = false;
    /// <summary>
    /// True from the start of StartRecording until CloseInterfaces; it gates teardown and keeps the
    /// CheckRecordinglimit loop alive.
    /// </summary>
    public bool IsCapturing = false;
    /// <summary>
    /// Represents the media controller
    /// </summary>
    private IMediaControl mediaCtrlforHp;
    private IMediaEventEx mediaEventEx;
    private IBaseFilter mux = null;
    public System.IntPtr PreviewControlhandle;
    public DateTime RecordingEndTime;
    /// <summary>
    /// Compared with elapsed TotalSeconds, so it is in seconds; Recording mode rejects 0.
    /// </summary>
    public int RecordingLimit;
    public DateTime RecordingStarttime;
    /// <summary>
    /// Starts signalled. StopBeforeStartCapturing clears it and the finally block of StartRecording
    /// sets it, which is what StartCapturing waits on.
    /// </summary>
    public System.Threading.ManualResetEvent reset = new System.Threading.ManualResetEvent(true);
    /// <summary>
    /// Cleared by CaptureToImg and set by BufferCB, so the caller can wait for one frame to be
    /// written.
    /// </summary>
    public System.Threading.ManualResetEvent resetCapturetoimage = new System.Threading.ManualResetEvent(true);
    private ISampleGrabber sampleGrabber;
    /// <summary>
    /// Allocated once, on the first CaptureToImg, and reused afterwards as the copy target for
    /// grabbed frames.
    /// </summary>
    private byte[] savedArray;
    public bool ShowCaptureScreen = false;
    protected IAMStreamConfig videoStreamConfig = null;
    private IBaseFilter VideoDeviceFilter;
    public string VideoFileName;
    /// <summary>
    /// Filled in SetupGraphForHP from the grabber's connected media type; its width, height and
    /// image size drive buffer sizing and bitmap layout.
    /// </summary>
    private VideoInfoHeader videoInfoHeader;
    public IVideoWindow videoWinforhp;
    /// <summary>
    /// Set by StopBeforeStartCapturing and cleared by CloseInterfaces only when a final frame was
    /// captured in Recording mode.
    /// </summary>
    public bool isVideoRecordingOn = false;
    #endregion

    #region event

    public event CaptureComplete OnCaptureComplete;
    public event RecordinglimitReached OnRecordinglimitReached;

    #endregion
    #endregion
    #region Properties

    #region Audio
    /// <summary>
    /// Gets or sets the average bytes per second of the audio streaming
    /// </summary>
    public int AudioAverageBytesPerSec
    {
        // The audio properties all go through the generic reflection helpers, so they throw
        // NotSupportedException whenever audioStreamConfig is null. The boxed value must be the
        // exact field type of WaveFormatEx.
        get { return (int)this.getStreamConfigSetting(this.audioStreamConfig, "nAvgBytesPerSec"); }
        set { this.setStreamConfigSetting(this.audioStreamConfig, "nAvgBytesPerSec", value); }
    }
    /// <summary>
    /// Gets or sets the number of channels for the audio streaming
    /// </summary>
    public short AudioChannels
    {
        get { return (short)this.getStreamConfigSetting(this.audioStreamConfig, "nChannels"); }
        set { this.setStreamConfigSetting(this.audioStreamConfig, "nChannels", value); }
    }
    /// <summary>
    /// Gets or sets the size of one sampling
    /// </summary>
    public short AudioSampleSize
    {
        get { return (short)this.getStreamConfigSetting(this.audioStreamConfig, "wBitsPerSample"); }
        set { this.setStreamConfigSetting(this.audioStreamConfig, "wBitsPerSample", value); }
    }
    /// <summary>
    /// Gets or sets the sampling rate for the audio streaming
    /// </summary>
    public int AudioSamplingRate
    {
        get { return (int)this.getStreamConfigSetting(this.audioStreamConfig, "nSamplesPerSec"); }
        set { this.setStreamConfigSetting(this.audioStreamConfig, "nSamplesPerSec", value); }
    }
    /// <summary>
    /// Gets or sets the audio block alignment size in bytes
    /// </summary>
    public short AudoBlockAlign
    {
        get { return (short)this.getStreamConfigSetting(this.audioStreamConfig, "nBlockAlign"); }
        set { this.setStreamConfigSetting(this.audioStreamConfig, "nBlockAlign", value); }
    }
    #endregion

    #region DesiredVideo
    /// <summary>
    /// Gets or sets the Frame Rate
    /// </summary>
    public double FrameRate
    {
        get
        {
            // AvgTimePerFrame is in 100-nanosecond units, so 10,000,000 of them make one second.
            long n = (long)getStreamConfigSetting(videoStreamConfig, "AvgTimePerFrame");
            return 10000000.0 / n;
        }
        set
        {
            // Example: 30 fps gives 10,000,000 / 30 = 333,333 after truncation to long, and
            // reading it back yields about 30.00003.
            long n = (long)(10000000.0 / value);
            setStreamConfigSetting(videoStreamConfig, "AvgTimePerFrame", n);
        }
    }
    /// <summary>
    /// Gets or sets the frame size
    /// </summary>
    private System.Drawing.Size FrameSize
    {
        get
        {
            //Read the values from the BitmapInfoHeader of the video streaming
            BitmapInfoHeader bmi = (BitmapInfoHeader)this.getStreamConfigSetting(this.videoStreamConfig, "BmiHeader");
            return new System.Drawing.Size(bmi.Width, bmi.Height);
        }
        set
        {
            // The whole BitmapInfoHeader is read, its width and height are changed, and it is
            // written back, so the other header fields keep the device's current values.
            BitmapInfoHeader bmi = (BitmapInfoHeader)this.getStreamConfigSetting(videoStreamConfig, "BmiHeader");
            bmi.Width = value.Width;
            bmi.Height = value.Height;
            setStreamConfigSetting(videoStreamConfig, "BmiHeader", bmi);
        }
    }
    #endregion

    #region Window
    /// <summary>
    /// Gets /sets height of the video window
    /// </summary>
    public int Height
    {
        // The four window properties only store values; ResizeVideoWindow takes its own arguments
        // and does not read them.
        get { return _Height; }
        set { _Height = value; }
    }
    /// <summary>
    /// Gets/ sets left position of the video window
    /// </summary>
    public int Lefft
    {
        get { return _Left; }
        set { _Left = value; }
    }
    /// <summary>
    /// Gets\sets top position of the video window
    /// </summary>
    public int Top
    {
        get { return _Top; }
        set { _Top = value; }
    }
    /// <summary>
    /// Gets\ sets width of the video window
    /// </summary>
    public int Width
    {
        get { return _Width; }
        set { _Width = value; }
    }
    #endregion
    #endregion
    #region Methods

    #region Capturing
    private void AddVideoStreamingFilters()
    {
        // Only called after the preview graph is already running, so the graph must be stopped
        // before new filters can be connected.
        if (capturingMod == CapturingMod.Recording && IsCaptureRequired)
        {
            try
            {
                // StopWhenReady lets the running preview graph settle into a stopped state before
                // the writer is added.
                mediaCtrlforHp.StopWhenReady();
                // The writer is kept in the mux field so CloseInterfaces can release it.
                mux = ConfigAsf(this.capGraphbuilder, this.VideoFileName);

                //Render video streaming
                int hr = capGraphbuilder.RenderStream(PinCategory.Capture, MediaType.Video, this.VideoDeviceFilter, null, mux);
                // This specific HRESULT is reported as the device being in use; any other failure
                // code goes through ThrowExceptionForHR.
                if (hr == unchecked((int)0x80040217))
                    throw new DeviceInUseException(this.FindResource("DC_ERR_Capture_VideoDevice").ToString(), hr);
                if (hr < 0)
                    Marshal.ThrowExceptionForHR(hr);

                //Render audio streaming
                if (capturingMod == CapturingMod.Recording && this.AudioDeviceFilter != null)
                {
                    hr = capGraphbuilder.RenderStream(PinCategory.Capture, MediaType.Audio, this.AudioDeviceFilter, null, mux);
                    if (hr < 0)
                        Marshal.ThrowExceptionForHR(hr);
                }

                // Recording starts counting here, before Run, and the limit check is queued at
                // Background priority, so it runs only after the current dispatcher work is done.
                if (this.capturingMod == CapturingMod.Recording)
                {
                    this.RecordingStarttime = DateTime.Now;
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(CheckRecordinglimit));
                }

                // This HRESULT from restarting the graph is also treated as the device being busy.
                hr = this.mediaCtrlforHp.Run();
                if (hr == unchecked((int)0x80004005))
                    throw new DeviceInUseException(this.FindResource("DC_ERR_Capture_VideoDevice").ToString(), hr);

                // Setting this makes CloseInterfaces take a final still frame and record the end
                // time.
                this.BmpCaptureRequired = true;
            }
            catch (DeviceInUseException des)
            {
                // Both catches log the detail and rethrow with a localized message, so callers
                // only ever see a plain Exception.
                LifeCenterDataLayer.Common.ExceptionLogger.AppendToLog(des.Message);
                throw new Exception(this.FindResource("DC_DeviceInUseError").ToString());
            }
            catch (Exception ex)
            {
                LifeCenterDataLayer.Common.ExceptionLogger.AppendToLog(ex.Message);
                throw new Exception(this.FindResource("DC_NoWebCamMatch").ToString());
            }
            finally
            {
            }
        }
    }
    /// <summary>
    /// Captures the video streaming to a picture
    /// </summary>
    public void CaptureToImg()
    {
        // Works together with BufferCB: it clears the event, installs this object as the grabber
        // callback, then blocks for up to one second until BufferCB has written BmpFileName and
        // set the event again.
        try
        {
            Trace.WriteLine("Reset : Capture To Image");

            this.resetCapturetoimage.Reset();

            // The buffer size comes from the negotiated image size. Sizes outside 1000 to
            // 16,000,000 bytes skip the capture entirely, and then the method returns with the
            // event still cleared.
            if (this.savedArray == null)
            {
                int size = this.videoInfoHeader.BmiHeader.ImageSize;
                if ((size < 1000) || (size > 16000000))
                    return;

                // Example: 640 x 480 RGB24 gives 921,600 bytes, so the array is 985,600 bytes. A
                // later frame larger than the array makes Marshal.Copy in BufferCB throw, and that
                // exception is caught and logged there.
                this.savedArray = new byte[size + 64000];
            }

            sampleGrabber.SetBufferSamples(true);
            // Mode 1 selects BufferCB rather than SampleCB. The callback stays installed, so each
            // further frame until the graph stops writes the bitmap again.
            int hr = sampleGrabber.SetCallback(this, 1);
            Trace.WriteLine("WaitOne : Capture To Image");
            // The wait ends after 1000 ms even if no frame arrived, and the result is not checked.
            resetCapturetoimage.WaitOne(1000, true);

        }
        catch (Exception exp)
        {
            LifeCenterDataLayer.Common.ExceptionLogger.AppendToLog(exp.Message);
            Trace.WriteLine("Exception occurred : Capture To Image" + exp.Message);
        }
    }

    private void ResetEvent()
    {
        System.Threading.Thread.Sleep(1000);
        reset.Set();
    }
    /// <summary>
    /// Chanages the capureing window visibility
    /// </summary>

    public bool ChangePreviewWindowVisiblity(bool Visibility)
    {
        // Returns true only when a video window exists and the visibility call did not throw; a
        // missing window or a COM failure both return false.
        try
        {
            if (this.videoWinforhp != null)
            {
                if (Visibility)
                {
                    videoWinforhp.put_Visible(OABool.True);
                }
                else
                {
                    videoWinforhp.put_Visible(OABool.False);
                }
                return true;
            }
            return false;
        }
        catch (Exception exp)
        {
            LifeCenterDataLayer.Common.ExceptionLogger.AppendToLog(exp.Message);
            return false;
        }

    }
    /// <summary>
    /// Checks the recording limit reached
    /// </summary>

    private void CheckRecordinglimit()
    {
        // Re-posts itself to the dispatcher until the limit is hit or IsCapturing turns false.
        // Since CloseInterfaces clears IsCapturing, the loop ends after any teardown.
        if (this.IsCapturing)
        {
            // Example: with RecordingLimit 60, the first pass at or after 60 elapsed seconds
            // closes the graph; earlier passes re-queue.
            if (System.DateTime.Now.Subtract(this.RecordingStarttime).TotalSeconds >= this.RecordingLimit)
            {
                // Teardown happens before the event is raised, so handlers can start a new capture
                // right away.
                CloseInterfaces();
                if (OnRecordinglimitReached != null)
                {
                    OnRecordinglimitReached();
                }
            }
            else
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(CheckRecordinglimit));
            }
        }
    }

    /// <summary>
    /// Does nothing unless IsCapturing is set. This makes repeated calls from StartRecording,
    /// Dispose, Unloaded and the limit check harmless.
    /// </summary>
    public void CloseInterfaces()
    {
        Boolean CreateVideo = false;
        try
        {
            int hr;
            if (this.IsCapturing)
            {
                // Cleared first, so a re-entrant call, or a pending CheckRecordinglimit, sees the
                // capture as already ended.
                this.IsCapturing = false;
                if (this.videoWinforhp != null)
                {
                    // The window is shrunk and hidden before the graph stops, and its reference is
                    // dropped; the graph object behind it is released below.
                    this.ResizeVideoWindow(0, 0, 0, 0);
                    hr = this.videoWinforhp.put_Visible(OABool.False);
                    this.videoWinforhp = null;
                }

                if (this.capturingMod == CapturingMod.Recording)
                {
                    // The still frame is grabbed while the graph is still running, because the
                    // grabber only delivers frames to BufferCB while data flows.
                    if (this.BmpCaptureRequired)
                    {
                        this.RecordingEndTime = System.DateTime.Now;
                        CreateVideo = true;
                    }

                    if (CreateVideo)
                    {
                        CaptureToImg();
                    }
                }
                this.DefaultCamindex = 0;


                // Stopping must come before the releases below. The control interface is a cast of
                // the graph, so only the graph itself is released.
                if (this.mediaCtrlforHp != null)
                {
                    hr = this.mediaCtrlforHp.Stop();
                    this.mediaCtrlforHp = null;
                }


                if (this.capGraphbuilder != null)
                {
                    Marshal.ReleaseComObject(this.capGraphbuilder);

                    this.capGraphbuilder = null;
                }

                if (this.graphBuilderHp != null)
                {
                    Marshal.ReleaseComObject(this.graphBuilderHp);
                    this.graphBuilderHp = null;
                }

                if (this.VideoDeviceFilter != null)
                {
                    Marshal.ReleaseComObject(this.VideoDeviceFilter);
                    this.VideoDeviceFilter = null;
                }
                if (this.AudioDeviceFilter != null)
                {
                    Marshal.ReleaseComObject(this.AudioDeviceFilter);
                    this.AudioDeviceFilter = null;
                }
                if (this.mux != null)
                {
                    Marshal.ReleaseComObject(this.mux);
                    this.mux = null;
                }
                if (this.sampleGrabber != null)
                {
                    // baseGrabFilter is the same object seen through IBaseFilter.
                    Marshal.ReleaseComObject(this.sampleGrabber);
                    this.sampleGrabber = null;
                    this.baseGrabFilter = null;
                }
                // Only a teardown that produced the final frame clears the recording flag.
                if (CreateVideo == true)
                {
                    isVideoRecordingOn = false;
                }

            }
        }
        catch (Exception ex)
        {
            LifeCenterDataLayer.Common.ExceptionLogger.AppendToLog(ex.Message);
            throw ex;
        }
        finally
        {
        }
    }
    /// <summary>
    /// Creates an ASF File output script, adds it to the filter graph, and renders the input pin of the ASF Wirter. 
    /// </summary>
    /// <param name="capGraph">The CaptureGraphBuilder2 instance to use</param>
    /// <param name="szOutputFileName">The file to write to</param>
    /// <returns>The filter created (you still must release this)</returns>
    private IBaseFilter ConfigAsf(ICaptureGraphBuilder2 capGraph, string szOutputFileName)
    {
        // SetOutputFileName creates the writer, adds it to the graph and hands back a file sink.
        // The sink is only needed for that call and is released here, while the writer is returned
        // to the caller, who owns it.
        IFileSinkFilter fileSink = null;
        IBaseFilter mux = null;

        // Create the WM ASF Writer
        Marshal.ThrowExceptionForHR(capGraph.SetOutputFileName(MediaSubType.Asf, szOutputFileName, out mux, out fileSink));
        try
        {
            // ...and set it's profile GUID
            Guid ASFProfile;
            IConfigAsfWriter w2 = mux as IConfigAsfWriter;

            // The profile is chosen by whether an audio filter was bound: one GUID without audio
            // and another with it.
            if (AudioDeviceFilter == null)
            {
                ASFProfile = new Guid("8C45B4C7-4AEB-4f78-A5EC-88420B9DADEF");
            }
            else
            {
                ASFProfile = new Guid("0B89164A-5490-4686-9E37-5A80884E5146");
            }
            // The writer is queried for IConfigAsfWriter with an as cast; the profile is applied
            // before any stream is rendered into it.
            Marshal.ThrowExceptionForHR(w2.ConfigureFilterUsingProfileGuid(ASFProfile));
        }
        finally
        {
            Marshal.ReleaseComObject(fileSink);
        }
        return mux;
    }
    /// <summary>
    /// Creates the capture device filter
    /// </summary>
    private bool CreateCaptureDevice(UCOMIMoniker Videomon, UCOMIMoniker Audiomon)
    {
        // Binds each moniker to an IBaseFilter and stores it in a field. It returns true or
        // throws; the false result is never returned.
        bool result = true;
        object videoSource = null;
        object audioSource = null;
        try
        {
            Guid filterID = typeof(IBaseFilter).GUID;
            Videomon.BindToObject(null, null, ref filterID, out videoSource);
            this.VideoDeviceFilter = (IBaseFilter)videoSource;
            // The local is cleared once the field owns the object, so the finally block does not
            // release the filter just stored.
            videoSource = null;

            // Audio is bound only in Recording mode, so in Snap mode AudioDeviceFilter stays null.
            if (this.capturingMod == CapturingMod.Recording)
            {
                //Create an capture device to use from the monikers 
                if (Audiomon != null)
                {
                    Audiomon.BindToObject(null, null, ref filterID, out audioSource);
                    this.AudioDeviceFilter = (IBaseFilter)audioSource;
                    audioSource = null;
                }
                else
                {
                    // Get a list of all devices of the audio devices
                    DsDevice[] CaptureAudioDevices = DsDevice.GetDevicesOfCat(FilterCategory.AudioInputDevice);
                    // With no audio moniker given, the first audio input device is used, if there
                    // is one; with none, recording goes on video-only.
                    if (CaptureAudioDevices != null)
                    {
                        //We select the first one
                        if (CaptureAudioDevices.Length > 0)
                        {
                            Audiomon = (UCOMIMoniker)(object)(CaptureAudioDevices[0].Mon);
                            if (Audiomon != null)
                            {
                                Audiomon.BindToObject(null, null, ref filterID, out audioSource);
                                this.AudioDeviceFilter = (IBaseFilter)audioSource;
                                audioSource = null;
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LifeCenterDataLayer.Common.ExceptionLogger.AppendToLog(ex.Message);
            result = false;
            throw new Exception(this.FindResource("DC_CaptureDeviceBindError").ToString());
        }
        finally
        {
            // Releases only objects that were bound but never stored, which happens when the cast
            // to IBaseFilter throws.
            if (videoSource != null)
            {
                Marshal.ReleaseComObject(videoSource);
            }
            videoSource = null;
            if (audioSource != null)
            {
                Marshal.ReleaseComObject(audioSource);
            }
            audioSource = null;
        }
        return result;
    }
    /// <summary>
    /// Callback for capturing the current image from video
    /// </summary>

    int ISampleGrabberCB.BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
    {
        // Runs on a streaming thread. It copies the frame into savedArray, pins it, wraps it in a
        // Bitmap and saves it to BmpFileName. The finally block always sets the event, even on
        // failure, so CaptureToImg never waits longer than needed.
        GCHandle handle = new GCHandle();
        try
        {
            Trace.WriteLine("Inside BufferCB 1");
            this.bufferedSize = BufferLen;
            int w = this.videoInfoHeader.BmiHeader.Width;
            int h = this.videoInfoHeader.BmiHeader.Height;
            // SetupGraphForHP forces RGB24, so each pixel is 3 bytes; rows are assumed to have no
            // padding.
            int stride = w * 3;

            Marshal.Copy(pBuffer, savedArray, 0, BufferLen);
            // Pin the bytes down, and get a pointer to them
            handle = GCHandle.Alloc(savedArray, GCHandleType.Pinned);
            // The pointer is moved to the start of the last row and a negative stride is passed,
            // because the RGB buffer is bottom-up. Example: 640 x 480 gives a stride of 1920, so
            // the start moves by 479 x 1920 = 919,680 bytes.
            IntPtr upsidedown = handle.AddrOfPinnedObject();
            unchecked
            {
                upsidedown += (h - 1) * stride;
            }

            using (System.Drawing.Bitmap b =
                new System.Drawing.Bitmap(w, h, -stride, System.Drawing.Imaging.PixelFormat.Format24bppRgb,
                    upsidedown))
            {
                b.Save(this.BmpFileName);
            }
        }
        catch (Exception exp)
        {
            LifeCenterDataLayer.Common.ExceptionLogger.AppendToLog(exp.Message);
            Trace.WriteLine("Inside BufferCB catch: exception happened ");
        }
        finally
        {
            // The pinned handle is freed even when the save throws, so savedArray can be moved
            // again by the garbage collector.
            if (handle.IsAllocated)
                handle.Free();
            Trace.WriteLine("Set : BufferCB");
            this.resetCapturetoimage.Set();
        }

        return 0;
    }

    /// <summary>
    /// Summary description for ISampleGrabberCB.
    /// </summary>
    int ISampleGrabberCB.SampleCB(double sampletime, IMediaSample pSample)
    {
        // Never selected, because CaptureToImg registers the callback with mode 1.
        return 0;
    }


    /// <summary>
    /// BmpCaptureRequired is cleared first so that this teardown skips the final still frame.
    /// </summary>
    public void Dispose()
    {
        this.BmpCaptureRequired = false;
        this.CloseInterfaces();
    }
    ~HPCapture()
    {
        this.Dispose();
    }


    public DsDevice[] GetAllVideoDevices()
    {
        return DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
    }
    /// <summary>
    /// Only devices whose path contains the lowercase text "usb" qualify; the name match is
    /// case-insensitive. Example: "cam" matches a device named "USB Camera". With no match it
    /// throws rather than falling back to an index.
    /// </summary>
    private int getDefaultCamIndex(string Defaultcam, DsDevice[] CaptureVideoDevices)
    {
        for (int i = 0; i < CaptureVideoDevices.Length; i++)
        {
            if (CaptureVideoDevices[i].DevicePath.Contains("usb"))
            {
                if (CaptureVideoDevices[i].Name.ToLower().Contains(Defaultcam.ToLower()))
                {
                    return i;
                }
            }
        }
        throw new Exception(this.FindResource("DC_DefaultWebCamerror").ToString());
    }
    /// <summary>
    /// Get all the necessary interfaces from the graph for the video device which will record.
    /// </summary>
    private bool GetInterfaces()
    {
        // Must run after CreateCaptureDevice, because LoadVideoDeviceSetting looks up stream
        // configuration on VideoDeviceFilter. It returns true or throws.
        bool result = true;
        try
        {
            this.graphBuilderHp = (IGraphBuilder)new FilterGraph();
            this.capGraphbuilder = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();
            this.sampleGrabber = (ISampleGrabber)new SampleGrabber();
            // The grabber object is kept under both interfaces: one for grabbing, one for adding
            // it to the graph.
            this.baseGrabFilter = (IBaseFilter)this.sampleGrabber;

            //Put the filter graph in the capGraphbuilder
            int hr = this.capGraphbuilder.SetFiltergraph(this.graphBuilderHp);
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);

            // The builder needs its graph before FindInterface can be used, so SetFiltergraph
            // comes first.
            LoadVideoDeviceSetting();


            // Set the desired video streaming properties
            this.FrameSize = new System.Drawing.Size(640, 480);
            // Failures in the video format settings propagate and abort the start, for example
            // when no stream configuration was found.
            FrameRate = 30.000;
            // Audio format failures are only logged, so recording still starts with the device's
            // default audio format. Example: 48,000 samples x 2 bytes x 2 channels = 192,000 bytes
            // per second.
            if (this.capturingMod == CapturingMod.Recording)
            {
                try
                {
                    this.AudioSamplingRate = 48000;
                    this.AudioSampleSize = 16;
                    this.AudioAverageBytesPerSec = 192000;
                    this.AudioChannels = 2;


                }
                catch (Exception ex)
                {
                    LifeCenterDataLayer.Common.ExceptionLogger.AppendToLog(ex.Message);
                }
            }


            // These are casts of the same graph object, so they share its lifetime and are not
            // released on their own.
            this.mediaCtrlforHp = (IMediaControl)this.graphBuilderHp;
            this.videoWinforhp = (IVideoWindow)this.graphBuilderHp;
            // The window stays hidden until the caller shows it with ChangePreviewWindowVisiblity.
            this.videoWinforhp.put_Visible(OABool.False);
            this.mediaEventEx = (IMediaEventEx)this.graphBuilderHp;

        }
        catch (Exception ex)
        {
            LifeCenterDataLayer.Common.ExceptionLogger.AppendToLog(ex.Message);
            result = false;
            throw ex;
        }
        finally
        {

        }

        return result;
    }
    /// <summary>
    /// Reads one named field out of the stream's current format block through reflection and
    /// returns it boxed; callers cast it to the field's exact type.
    /// </summary>
    protected object getStreamConfigSetting(IAMStreamConfig streamConfig, string fieldName)
    {
        if (streamConfig == null)
            throw new NotSupportedException();

        object returnValue = null;
        // Pointer to the media structure
        AMMediaType mediaType = new AMMediaType();

        try
        {
            // GetFormat allocates the media type and its format block; the finally block frees
            // both whatever happens.
            int hr = streamConfig.GetFormat(out mediaType);
            if (hr != 0)
                Marshal.ThrowExceptionForHR(hr);

            // The formatPtr member points to different structures
            // dependingon the formatType;
            object format;
            // The format type picks the structure to unmarshal into; any other format type throws
            // NotSupportedException.
            if (mediaType.formatType == FormatType.WaveEx)
                format = new WaveFormatEx();
            else if (mediaType.formatType == FormatType.VideoInfo)
                format = new VideoInfoHeader();
            else if (mediaType.formatType == FormatType.VideoInfo2)
                format = new VideoInfoHeader2();
            else
                throw new NotSupportedException(FindResource("DC_FormatnotSupported").ToString());
            // Retrieve the nested structure
            Marshal.PtrToStructure(mediaType.formatPtr, format);

            // Find the required field
            System.Reflection.FieldInfo fieldInfo = format.GetType().GetField(fieldName);
            // The field name must match a public field of the chosen structure; a misspelling
            // surfaces as NotSupportedException.
            if (fieldInfo == null)
                throw new NotSupportedException("Unable to find the member '" + fieldName + "' in the format block.");

            // Retrieve the field's value
            returnValue = fieldInfo.GetValue(format);
        }
        finally
        {
            DsUtils.FreeAMMediaType(mediaType);
            mediaType = null;
        }

        return returnValue;
    }
    private void LoadVideoDeviceSetting()
    {
        object o;

        Guid cat = PinCategory.Capture;
        Guid med = MediaType.Interleaved;
        Guid iid = typeof(IAMStreamConfig).GUID;
        // Looks for stream configuration on the interleaved capture pin first, then on the video
        // capture pin. When neither is found, videoStreamConfig ends up null.
        if (capGraphbuilder.FindInterface(cat, med,
            this.VideoDeviceFilter, iid, out o) != 0)
        {
            med = MediaType.Video;
            if (capGraphbuilder.FindInterface(cat, med,
                this.VideoDeviceFilter, iid, out o) != 0)
            {
                o = null;
            }
        }
        this.videoStreamConfig = o as IAMStreamConfig;

        //Load audio device streaming settings
        o = null;

        // A failed lookup leaves audioStreamConfig null, which makes the audio properties throw,
        // and GetInterfaces swallows that.
        if (capGraphbuilder.FindInterface(cat, MediaType.Audio,
            this.AudioDeviceFilter, iid, out o) != 0)
        {
            o = null;
        }
        this.audioStreamConfig = o as IAMStreamConfig;
    }
    /// <summary>
    /// Resizes the capturing window
    /// </summary>
    public void ResizeVideoWindow(int Left, int Top, int Width, int Height)
    {
        // Does nothing when there is no video window; CloseInterfaces uses it with all zeros
        // before hiding the window.
        if (videoWinforhp != null)
        {
            videoWinforhp.SetWindowPosition(Left, Top, Width, Height);
            if (this.ShowCaptureScreen)
            {

            }
        }
    }
    /// <summary>
    /// Writes one named field into the stream's format. It reads the current block, changes the
    /// field, copies it back into the same buffer and calls SetFormat. It always returns null.
    /// </summary>
    protected object setStreamConfigSetting(IAMStreamConfig streamConfig, string fieldName, object newValue)
    {
        // Both helpers require a configuration interface, so callers must have run
        // LoadVideoDeviceSetting first.
        if (streamConfig == null)
            throw new NotSupportedException();

        // Pointer to the media structure
        AMMediaType mediaType = new AMMediaType();

        try
        {
            int hr = streamConfig.GetFormat(out mediaType);
            if (hr != 0)
                Marshal.ThrowExceptionForHR(hr);

            // The formatPtr member points to different structures
            // dependingon the formatType;
            object format;
            // The structure is held as object, so the box that FieldInfo.SetValue changes is the
            // same one StructureToPtr writes back.
            if (mediaType.formatType == FormatType.WaveEx)
                format = new WaveFormatEx();
            else if (mediaType.formatType == FormatType.VideoInfo)
                format = new VideoInfoHeader();
            else if (mediaType.formatType == FormatType.VideoInfo2)
                format = new VideoInfoHeader2();
            else
                throw new NotSupportedException(FindResource("DC_FormatnotSupported").ToString());
            // Retrieve the nested structure
            Marshal.PtrToStructure(mediaType.formatPtr, format);

            // Find the required field
            System.Reflection.FieldInfo fieldInfo = format.GetType().GetField(fieldName);
            if (fieldInfo == null)
                throw new NotSupportedException("Unable to find the member '" + fieldName + "' in the format block.");

            // Update the value of the field
            fieldInfo.SetValue(format, newValue);
            // The false argument writes over the existing block without freeing anything first;
            // the finally block frees the block once.
            Marshal.StructureToPtr(format, mediaType.formatPtr, false);

            // PInvoke the new structure back to the Config
            hr = streamConfig.SetFormat(mediaType);
            // The device may reject a format it cannot produce, and that failure is thrown here.
            if (hr != 0)
                Marshal.ThrowExceptionForHR(hr);
        }
        finally
        {
            DsUtils.FreeAMMediaType(mediaType);
            mediaType = null;
        }

        return null;
    }
    /// <summary>
    /// Set up the graph for the capturing filters
    /// </summary>
    private bool SetupGraphForHP()
    {
        // Builds the preview path: device to sample grabber to the default renderer. It records
        // the negotiated video format and leaves the grabber passing frames through without a
        // callback. It returns true or throws.
        bool result = true;
        try
        {
            int hr = this.graphBuilderHp.AddFilter(this.VideoDeviceFilter, "DirectShow Video Device");
            if (hr < 0)
            {
                result = false;
                Marshal.ThrowExceptionForHR(hr);
            }

            // Audio joins the graph only in Recording mode; AddVideoStreamingFilters later renders
            // it into the writer.
            if (this.capturingMod == CapturingMod.Recording && this.AudioDeviceFilter != null)
            {
                hr = this.graphBuilderHp.AddFilter(this.AudioDeviceFilter, "DirectShow Audio Device");
                if (hr < 0)
                {
                    result = false;
                    Marshal.ThrowExceptionForHR(hr);
                }
            }

            // Restricting the grabber to RGB24 with VideoInfo is what lets BufferCB treat every
            // frame as 3 bytes per pixel.
            AMMediaType mediaType = new AMMediaType();
            mediaType.majorType = MediaType.Video;
            mediaType.subType = MediaSubType.RGB24;
            mediaType.formatType = FormatType.VideoInfo;
            hr = sampleGrabber.SetMediaType(mediaType);
            if (hr < 0)
            {
                result = false;
                Marshal.ThrowExceptionForHR(hr);
            }

            hr = this.graphBuilderHp.AddFilter(this.baseGrabFilter, "DirectShow Grabber");
            if (hr < 0)
            {
                result = false;
                Marshal.ThrowExceptionForHR(hr);
            }

            // Passing null as the sink lets the builder add a renderer after the grabber; that
            // renderer backs the IVideoWindow controlled elsewhere.
            hr = capGraphbuilder.RenderStream(PinCategory.Preview, MediaType.Video, this.VideoDeviceFilter, this.baseGrabFilter, null);
            // This HRESULT from rendering the preview path is reported as the device being in use.
            if (hr == unchecked((int)0x80070057))
            {
                result = false;
                throw new DeviceInUseException(this.FindResource("DC_ERR_Capture_VideoDevice").ToString(), hr);
            }
            if (hr < 0)
            {
                result = false;
                Marshal.ThrowExceptionForHR(hr);
            }
            mediaType = new AMMediaType();
            hr = sampleGrabber.GetConnectedMediaType(mediaType);
            if (hr < 0)
            {
                result = false;
                Marshal.ThrowExceptionForHR(hr);
            }
            // The width, height and image size stored here are used later by CaptureToImg and
            // BufferCB.
            this.videoInfoHeader = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
            // Only the format block is freed here; the pointer is cleared so it cannot be freed
            // twice.
            Marshal.FreeCoTaskMem(mediaType.formatPtr); mediaType.formatPtr = IntPtr.Zero;
            if (this.videoInfoHeader == null)
                result = false;

            // Each step runs only if the previous one returned 0, and the last failing code is
            // thrown below.
            hr = this.sampleGrabber.SetBufferSamples(false);
            if (hr == 0)
            {
                hr = this.sampleGrabber.SetOneShot(false);
            }
            if (hr == 0)
            {

                // Frames pass through without copying until CaptureToImg installs the callback.
                hr = sampleGrabber.SetCallback(null, 0); // Release the callback (if still installed)
            }
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
        }
        catch (DeviceInUseException dev)
        {
            LifeCenterDataLayer.Common.ExceptionLogger.AppendToLog(dev.Message);
            result = false;
            throw new Exception(this.FindResource("DC_DeviceInUseError").ToString());
            
        }
        catch (Exception ex)
        {
            LifeCenterDataLayer.Common.ExceptionLogger.AppendToLog(ex.Message);
            result = false;
            throw new Exception(this.FindResource("DC_NoWebCamMatch").ToString());
        }
        finally
        {
        }
        return result;
    }
    /// <summary>
    /// Setup the video output window
    /// </summary>
    private bool SetupVideoWindow()
    {
        // Returns true or throws with a localized message.
        bool result = true;
        try
        {
            int hr = 0;

            // The window is placed at negative coordinates and hidden before it is given its owner
            // handle.
            this.ResizeVideoWindow(-200, -500, -10, -10);
            hr = this.videoWinforhp.put_Visible(OABool.False);
            // PreviewControlhandle must be set by the caller beforehand; the window becomes a
            // child of that handle.
            hr = this.videoWinforhp.put_Owner(this.PreviewControlhandle);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }


            hr = this.videoWinforhp.put_WindowStyle(DirectShowLib.WindowStyle.Child | DirectShowLib.WindowStyle.ClipChildren);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }

        }
        catch (Exception ex)
        {
            LifeCenterDataLayer.Common.ExceptionLogger.AppendToLog(ex.Message);
            result = false;
            throw new Exception(this.FindResource("DC_VideoWindowSetup").ToString());
        }
        finally
        {
        }
        return result;
    }
    /// <summary>
    /// Starts taking picture from video
    /// </summary>

    public void StartCapturing()
    {
        // Blocks for up to one second on reset; after StopBeforeStartCapturing, StartRecording's
        // finally releases it.
        this.StartCapturingThread();
        reset.WaitOne(1000, true);
    }
    public void StartCapturingThread()
    {

        // The order matters: IsCaptureRequired must be set before StartRecording so the file
        // writer is added, and BmpCaptureRequired after, so teardown grabs a final frame.
        this.IsCaptureRequired = true;
        this.StartRecording();
        this.BmpCaptureRequired = true;

    }
    public void StopBeforeStartCapturing()
    {
        // Clearing the event here makes the next StartCapturing wait until StartRecording has
        // finished.
        reset.Reset();
        isVideoRecordingOn = true;
        this.CloseInterfaces();
    }
    /// <summary>
    /// Checks its inputs, tears down any previous graph, picks the devices and builds a new graph
    /// through StartupVideo. On any failure it tears down again and rethrows, and it always sets
    /// reset on the way out.
    /// </summary>
    public void StartRecording()
    {
        if (this.capturingMod == CapturingMod.Recording)
        {
            if (this.VideoFileName == null)
            {
                throw new Exception("Video File Name is not specified");
            }

            // Example: "clip.wmv" gives a still file named "clip.bmp" next to the video.
            this.BmpFileName = VideoFileName.Replace(".wmv", ".bmp");

            if (RecordingLimit == 0)
            {
                throw new Exception("No recording time limit set");
            }
        }

        // Snap mode needs a target file set by the caller, because no video name is derived.
        if ((this.capturingMod == CapturingMod.Snap) && (this.BmpFileName == null))
        {
            throw new Exception(this.FindResource("DC_ERR_Capture_BmpNotSpecified").ToString());
        }
        // Teardown comes before IsCapturing is set, so it acts only on a previous capture.
        CloseInterfaces();
        IsCapturing = true;
        try
        {
            Trace.WriteLine("-------------------Start recording--------------------------");
            Trace.WriteLine("Reset : start recording");


            // Get a list of all devices of the video devices
            DsDevice[] CaptureVideoDevices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
            DsDevice[] CaptureAudioDevices = DsDevice.GetDevicesOfCat(FilterCategory.AudioInputDevice);

            if (CaptureVideoDevices == null)
            {
                throw new Exception(this.FindResource("DC_NoVideoDevice").ToString());
            }
            // When the shared no-camera flag is set, no graph is built and the method only runs
            // its finally block.
            if (!(LifeCenter.CommonControls.Common.IsNoCamAvailable == true))
            {
                // This bounds check uses the current index, before any name lookup. Example: an
                // empty list with index 0 fails here.
                if (this.DefaultCamindex + 1 > CaptureVideoDevices.Length)
                {
                    throw new Exception(this.FindResource("DC_NoWebCamMatch").ToString());
                }
                else
                {
                    if (DefaultCam != null)
                    {
                        // A named default camera overrides the index, through the USB name match
                        // in getDefaultCamIndex.
                        this.DefaultCamindex = this.getDefaultCamIndex(this.DefaultCam.Name, CaptureVideoDevices);
                    }

                    UCOMIMoniker Videomon = (UCOMIMoniker)(object)(CaptureVideoDevices[DefaultCamindex].Mon);
                    UCOMIMoniker Audiomon = null;
                    // The first audio input is passed on; CreateCaptureDevice only binds it in
                    // Recording mode.
                    if (CaptureAudioDevices != null)
                    {
                        if (CaptureAudioDevices.Length > 0)
                        {
                            Audiomon = (UCOMIMoniker)(object)(CaptureAudioDevices[0].Mon);
                        }
                    }

                    if (!this.StartupVideo(Videomon, Audiomon))
                    {
                        throw new Exception(this.FindResource("DC_RecStartError").ToString());
                    }
                }
            }
        }
        catch (Exception es)
        {
            LifeCenterDataLayer.Common.ExceptionLogger.AppendToLog(es.Message);
            // Teardown runs only if IsCapturing is still set, so a graph that was partly built
            // gets released.
            this.CloseInterfaces();
            this.IsCapturing = false;
            throw es;
        }
        finally
        {
            Trace.WriteLine("Set : Start recording");
            // Always set, even on failure, so a waiting StartCapturing never waits for the full
            // timeout because of an error.
            reset.Set();
        }
    }
    /// <summary>
    /// Starts up the video source (camera, vcr, etc) and allows you to take a picture of it.
    /// </summary>
    /// <param name="Videomon">The video input device to use</param>
    /// <param name="Audiomon">The audio input device to use</param>
    /// <returns>True/False, whether the startup was successfull.</returns>
    private bool StartupVideo(UCOMIMoniker Videomon, UCOMIMoniker Audiomon)
    {
        // Each stage depends on the previous one: filters, then graph interfaces, then the preview
        // wiring, then the window, then Run. Every failure is rethrown with the same device-in-use
        // message.
        try
        {
            bool success = this.CreateCaptureDevice(Videomon, Audiomon);
            if (!success)
            {
                throw new Exception(this.FindResource("DC_CaptureDeviceError").ToString());
            }


            success = this.GetInterfaces();
            if (!success)
            {
                throw new Exception(this.FindResource("DC_GetInterfaceError").ToString());
            }
            success = this.SetupGraphForHP();
            if (!success)
            {
                throw new Exception(this.FindResource("DC_SetupGraphError").ToString());
            }
            success = this.SetupVideoWindow();
            if (!success)
            {
                throw new Exception(this.FindResource("DC_VideoScreenStartError").ToString());
            }
            // This HRESULT from starting the preview graph is treated as the device being in use.
            int hr = this.mediaCtrlforHp.Run();
            if (hr == unchecked((int)0x800705AA))
                throw new DeviceInUseException(this.FindResource("DC_ERR_Capture_VideoDevice").ToString(), hr);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
                return false;
            }
            // Runs only after the preview graph is running, because it stops and restarts that
            // graph to add the writer.
            AddVideoStreamingFilters();


        }
        catch (DeviceInUseException edus)
        {
            LifeCenterDataLayer.Common.ExceptionLogger.AppendToLog(edus.Message);
            throw new Exception(this.FindResource("DC_DeviceInUseError").ToString());
        }
        catch (Exception ex)
        {
            LifeCenterDataLayer.Common.ExceptionLogger.AppendToLog(ex.Message);
            throw new Exception(this.FindResource("DC_DeviceInUseError").ToString());
        }
        return true;
    }
    #endregion

    #region Others

    /// <summary>
    /// Same shutdown as Dispose: no final frame, then a full teardown.
    /// </summary>
    private void HPCapture_Unloaded(object sender, RoutedEventArgs e)
    {
        this.BmpCaptureRequired = false;
        this.CloseInterfaces();
    }


    #endregion
    #endregion

    /// <summary>
    /// Selects what a start builds.
    /// </summary>
    public enum CapturingMod
    {
        /// <summary>
        /// Snap uses only the preview graph and grabber, and needs BmpFileName.
        /// </summary>
        Snap,
        /// <summary>
        /// Recording adds audio, the ASF writer and the time limit.
        /// </summary>
        Recording
    }
}
