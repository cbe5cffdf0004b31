/*
 * Defines a set of audio and video capture options, one typed property per option, and a
 * reflection-based copy that moves every property of the interface from one object to another.
 * CaptureSettings is the writable holder, and its constructor copies from any other
 * implementation. DefaultCaptureSettings is a read-only source: its constructor fills fixed
 * starting values and all its setters throw. Values flow from a default or loaded object into a
 * CaptureSettings through CopyTo, while copying into a DefaultCaptureSettings fails at the first
 * property it sets. The enum member names match the property names, so callers can choose a
 * property by enum value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Collections;

namespace DirectX.Capture
{
    #region Enum CaptureSettingsEnum
    /// <summary>
    /// Each member is spelled exactly like a property of CaptureSettings, because the settings
    /// manager finds the property from the member's ToString(). Renaming either side breaks that
    /// lookup. FileSize has no member here, so it cannot be updated that way.
    /// </summary>
    [Obfuscation(Feature = "renaming")]
    public enum CaptureSettingsEnum : byte
    {
        /// <summary>
        /// Audio mute object property (stored as Boolean)
        /// </summary>
        Mute,

        /// <summary>
        /// File type object property (stored as String)
        /// </summary>
        FileType,

        /// <summary>
        /// Video capture device object property (stored as String)
        /// </summary>
        VideoDevice,

        /// <summary>
        /// Audio capture device object property (stored as String)
        /// </summary>
        AudioDevice,

        /// <summary>
        /// Video capture compressor object property (stored as String)
        /// </summary>
        VideoCompressor,

        /// <summary>
        /// Audio capture compressor object property (stored as String)
        /// </summary>
        AudioCompressor,

        /// <summary>
        /// Video capture frame rate object property (stored as Double)
        /// </summary>
        FrameRate,

        /// <summary>
        /// Video capture frame size object property (stored as Size)
        /// </summary>
        FrameSize,

        /// <summary>
        /// Audio capture channels object property (stored as Short)
        /// </summary>
        AudioChannels,

        /// <summary>
        /// Audio capture sample size object property (stored as Short)
        /// </summary>
        AudioSampleSize,

        /// <summary>
        /// Audio capture sampling rate object property (stored as Integer)
        /// </summary>
        AudioSamplingRate,

        /// <summary>
        /// List of settings pages to be displayed by the capture form
        /// </summary>
        Pages
    }
    #endregion

    #region Interface ICaptureSettings
    [Obfuscation(Feature = "renaming")]
    public interface ICaptureSettings
    {
        /// <summary>
        /// Copies every interface property from this object into settings and returns that same
        /// settings object, so the call can be chained or used as an expression.
        /// </summary>
        ICaptureSettings CopyTo(ICaptureSettings settings);

        string FileType { get; set; }
        long FileSize { get; set; }

        bool Mute { get; set; }

        string VideoDevice { get; set; }
        string AudioDevice { get; set; }

        string VideoCompressor { get; set; }
        string AudioCompressor { get; set; }

        double FrameRate { get; set; }
        System.Drawing.Size FrameSize { get; set; }

        short AudioChannels { get; set; }
        short AudioSampleSize { get; set; }
        int AudioSamplingRate { get; set; }

        ArrayList Pages { get; set; }
    }
    #endregion

    #region Class AbstractCaptureSettings
    /// <summary>
    /// Each property is backed by a protected field, so a subclass can set starting values directly
    /// without going through setters that may be overridden to throw.
    /// </summary>
    [Serializable]
    [Obfuscation(Feature = "renaming")]
    public abstract class AbstractCaptureSettings : ICaptureSettings
    {
        #region Settings variables
        protected bool _Mute;
        protected long _FileSize;

        protected string _FileType;

        protected string _VideoDevice;
        protected string _AudioDevice;

        protected string _VideoCompressor;
        protected string _AudioCompressor;

        protected double _FrameRate;
        protected System.Drawing.Size _FrameSize;

        protected short _AudioChannels;
        protected short _AudioSampleSize;
        protected int _AudioSamplingRate;

        /// <summary>
        /// Stays null unless a caller assigns a list; nothing in this class creates one.
        /// </summary>
        protected ArrayList _Pages;
        #endregion


        #region Copy settings between copies
        /// <summary>
        /// Reads each public instance property declared on ICaptureSettings from s1 and writes it
        /// to s2. Both calls dispatch to the overrides of the actual objects, so a
        /// DefaultCaptureSettings target throws on its first set; reflection wraps that in a
        /// TargetInvocationException, and properties copied before it stay copied. GetProperties
        /// returns no guaranteed order. A null s1 or s2 fails. Pages is passed as a reference, so
        /// afterwards both objects share one ArrayList.
        /// </summary>
        public static void CopyTo(ICaptureSettings s1, ICaptureSettings s2)
        {
            Type interfaceType = typeof(ICaptureSettings);
            PropertyInfo[] infos = interfaceType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo i in infos)
            {
                i.SetValue(s2, i.GetValue(s1, null), null);
            }
        }

        /// <summary>
        /// Uses this object as the source for the static copy and returns the target it was given,
        /// now overwritten.
        /// </summary>
        public virtual ICaptureSettings CopyTo(ICaptureSettings settings)
        {
            CopyTo(this, settings);

            return settings;
        }
        #endregion

        #region Settings properties
        public virtual bool Mute
        {
            get { return _Mute; }
            set { _Mute = value; }
        }

        public virtual long FileSize
        {
            get { return _FileSize; }
            set { _FileSize = value; }
        }

        public virtual string FileType
        {
            get { return _FileType; }
            set { _FileType = value; }
        }

        public virtual string VideoDevice
        {
            get { return _VideoDevice; }
            set { _VideoDevice = value; }
        }

        public virtual string AudioDevice
        {
            get { return _AudioDevice; }
            set { _AudioDevice = value; }
        }

        public virtual string VideoCompressor
        {
            get { return _VideoCompressor; }
            set { _VideoCompressor = value; }
        }

        public virtual string AudioCompressor
        {
            get { return _AudioCompressor; }
            set { _AudioCompressor = value; }
        }

        public virtual double FrameRate
        {
            get { return _FrameRate; }
            set { _FrameRate = value; }
        }

        public virtual System.Drawing.Size FrameSize
        {
            get { return _FrameSize; }
            set { _FrameSize = value; }
        }

        public virtual short AudioChannels
        {
            get { return _AudioChannels; }
            set { _AudioChannels = value; }
        }

        public virtual short AudioSampleSize
        {
            get { return _AudioSampleSize; }
            set { _AudioSampleSize = value; }
        }

        public virtual int AudioSamplingRate
        {
            get { return _AudioSamplingRate; }
            set { _AudioSamplingRate = value; }
        }

        public virtual ArrayList Pages
        {
            get { return _Pages; }
            set { _Pages = value; }
        }
        #endregion
    }
    #endregion

    #region Class CaptureSettings
    [Obfuscation(Feature = "renaming")]
    public class CaptureSettings : AbstractCaptureSettings
    {
        public CaptureSettings()
        {
        }

        /// <summary>
        /// Fills the new object through set.CopyTo(this), so passing a DefaultCaptureSettings
        /// yields a writable copy of its defaults. A null set throws NullReferenceException.
        /// </summary>
        public CaptureSettings(ICaptureSettings set)
        {
            set.CopyTo(this);
        }
    }
    #endregion

    #region Class DefaultCaptureSettings
    [Obfuscation(Feature = "renaming")]
    public class DefaultCaptureSettings : AbstractCaptureSettings
    {
        /// <summary>
        /// Fetched once in the constructor and reused as the message of every exception thrown by
        /// the setters below.
        /// </summary>
        private string _ErrorMessage;

        /// <summary>
        /// Fields must be written directly here because the setters throw. Values not set here keep
        /// their field defaults: VideoDevice, AudioDevice, both compressors and Pages are null, and
        /// AudioChannels and FileSize are zero.
        /// </summary>
        public DefaultCaptureSettings()
            : base()
        {
            _Mute = false;
            _FileType = ".wmv";
            _FrameRate = 15.0d;
            _FrameSize = new System.Drawing.Size(320, 240);
            _AudioSamplingRate = 44100;
            _AudioSampleSize = 16;

            _ErrorMessage = Torrimex.Toolkit.LanguageTranslation.LT.Get("USBCameraDefaultSettingsError");
        }

        public override bool Mute
        {
            get { return _Mute; }
            // Every setter in this class throws in the same way, so the object can only be read:
            // copying out of it works, copying into it fails.
            set { throw new NotImplementedException(_ErrorMessage); }
        }

        public override long FileSize
        {
            get { return _FileSize; }
            set { throw new NotImplementedException(_ErrorMessage); }
        }

        public override string FileType
        {
            get { return _FileType; }
            set { throw new NotImplementedException(_ErrorMessage); }
        }

        public override string VideoDevice
        {
            get { return _VideoDevice; }
            set { throw new NotImplementedException(_ErrorMessage); }
        }

        public override string AudioDevice
        {
            get { return _AudioDevice; }
            set { throw new NotImplementedException(_ErrorMessage); }
        }

        public override string VideoCompressor
        {
            get { return _VideoCompressor; }
            set { throw new NotImplementedException(_ErrorMessage); }
        }

        public override string AudioCompressor
        {
            get { return _AudioCompressor; }
            set { throw new NotImplementedException(_ErrorMessage); }
        }

        public override double FrameRate
        {
            get { return _FrameRate; }
            set { throw new NotImplementedException(_ErrorMessage); }
        }

        public override System.Drawing.Size FrameSize
        {
            get { return _FrameSize; }
            set { throw new NotImplementedException(_ErrorMessage); }
        }

        public override short AudioChannels
        {
            get { return _AudioChannels; }
            set { throw new NotImplementedException(_ErrorMessage); }
        }

        public override short AudioSampleSize
        {
            get { return _AudioSampleSize; }
            set { throw new NotImplementedException(_ErrorMessage); }
        }

        public override int AudioSamplingRate
        {
            get { return _AudioSamplingRate; }
            set { throw new NotImplementedException(_ErrorMessage); }
        }

        public override ArrayList Pages
        {
            get { return _Pages; }
            set { throw new NotImplementedException(_ErrorMessage); }
        }
    }
    #endregion
}
