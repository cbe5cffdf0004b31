using System;

namespace DirectX.Capture
{
	/// <summary>
	/// The AudioCapture class has the easiest interface for capturing audio.  To begin
	/// capturing, you pass the AudioCapture object a filename to write to, and 
	/// call BeginCapture.  Then to stop capturing call EndCapture.  
	/// <br/><br/>AudioCapture is not
	/// useful for any more than that.  If you need to modify any settings, use the
	/// full set of Capture methods, or switch to the full-featured Capture class.
	/// </summary>
	public class AudioCapture : IDisposable
	{
		/// <summary>
		/// Static, so every instance shares one device scan, and a refresh from any instance or
		/// from AudioInputDevices replaces it for all.
		/// </summary>
		private static Filters _filters;
		private Capture _capture;

		/// <summary>
		/// Re-reads the list of available audio devices (check AudioInputDevices property
		/// after calling this).  The contructor will call this when no device is 
		/// passed in, so calling this first is not necessary, 
		/// but should be called if you want to rescan for new devices.
		/// </summary>
		static public void RefreshAudioDevices()
		{
			_filters = new Filters();
		}
		/// <summary>
		/// The available (installed) audio input (capture) devices.
		/// </summary>
		static public FilterCollection AudioInputDevices
		{
			get { if (_filters == null) RefreshAudioDevices(); return _filters.AudioInputDevices; }
		}


		/// <summary>
		/// Initializes audio capture.
		/// </summary>
		/// <param name="audioInputDevice">The capture device to use.  Pass null to use the
		/// default capture device.</param>
		public AudioCapture(Filter audioInputDevice)
		{
			if (audioInputDevice == null)
			{
				RefreshAudioDevices();
				// With no devices _capture stays null, and every member then falls back to
				// returning null, zero, an empty list or doing nothing, so callers need no device
				// check.
				if (_filters.AudioInputDevices.Count==0) return;
				audioInputDevice = _filters.AudioInputDevices[0];
			}

			// Make an audio-only capture
			_capture = new Capture(null, audioInputDevice, false);

			// Picks a default WMA profile. The setter ignores names that are not listed, so on a
			// device without this profile the current selection is left as it was.
			WMAProfile = "Windows Media Audio 8 for Dial-up Modem (Mono, 28.8 Kbps)";
		}


		/// <summary>
		/// Starts audio capture to the specified filename.
		/// </summary>
		/// <param name="filename">The name of the .wav or .wma file to capture to.</param>
		public void BeginCapture(string filename)
		{
			if (_capture == null) return;

			// Capture to a wav or wma file
			if (filename.EndsWith(".wma", StringComparison.OrdinalIgnoreCase)) 
				_capture.RecFileMode = Capture.RecFileModeType.Wma;
			else 
				_capture.RecFileMode = Capture.RecFileModeType.Wav;
			// Mode is set before the filename, and both before Start, so recording begins with the
			// chosen format.
			_capture.Filename = filename;
			
			// Start
			_capture.Start();
		}


		public void EndCapture()
		{
			if (_capture == null) return;
			_capture.Stop();
		}


		/// <summary>
		/// Selects one of the available WMA profiles by name.
		/// </summary>
		public string WMAProfile
		{
			get 
			{
				if (_capture == null) return null;
				if (_capture.AsfFormat == null) return null;
				int i = _capture.AsfFormat.CurrentAsfItem;
				// An index outside the profile list is reported as no selection instead of
				// throwing.
				if (i < 0 || i >= _capture.AsfFormat.Count) return null;
				return _capture.AsfFormat[i].Name; 
			}
			set
			{
				if (_capture == null) return;
				if (_capture.AsfFormat == null) return;
				if (value == null) return;
				for (int i=0; i<_capture.AsfFormat.Count; i++)
				{
					// Names must match exactly, case included; an unknown name leaves the current
					// selection unchanged.
					if (value.Equals(_capture.AsfFormat[i].Name))
					{
						_capture.AsfFormat.CurrentAsfItem = i;
						return;
					}
				}
			}
		}


		/// <summary>
		/// A read-only list of the available WMA profiles.
		/// </summary>
		public System.Collections.ObjectModel.ReadOnlyCollection<string> WMAProfiles
		{
			get
			{
				if (_capture == null) return new System.Collections.Generic.List<string>().AsReadOnly();
				if (_capture.AsfFormat == null) return new System.Collections.Generic.List<string>().AsReadOnly();
				System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>(_capture.AsfFormat.Count);
				for (int i=0; i<_capture.AsfFormat.Count; i++)
					names.Add(_capture.AsfFormat[i].Name);
				return names.AsReadOnly();
			}
		}


		/// <summary>
		/// Selects one of the available audio sources (external inputs to the audio
		/// capture device, like microphone/line-out/midi) by name.
		/// </summary>
		public string AudioSource
		{
			get
			{
				if (_capture == null) return null;
				if (_capture.AudioSource == null) return null;
				else return _capture.AudioSource.Name;
			}
			set
			{
				if (_capture == null) return;
				if (value == null) return;
				for (int i=0; i<_capture.AudioSources.Count; i++)
				{
					// Exact, case-sensitive match; an unknown source name leaves the current
					// source in place.
					if (value.Equals(_capture.AudioSources[i].Name))
					{
						_capture.AudioSource = _capture.AudioSources[i];
						return;
					}
				}
			}
		}


		/// <summary>
		/// A read-only list of the available audio sources (external inputs to the audio
		/// capture device, like microphone/line-out/midi).
		/// </summary>
		public System.Collections.ObjectModel.ReadOnlyCollection<string> AudioSources
		{
			get
			{
				if (_capture == null) return new System.Collections.Generic.List<string>().AsReadOnly();
				System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>(_capture.AudioSources.Count);
				for (int i=0; i<_capture.AudioSources.Count; i++)
					names.Add(_capture.AudioSources[i].Name);
				return names.AsReadOnly();
			}
		}


		/// <summary>
		/// Selects one of the available audio compressors by name.  Used for WAV files only.
		/// </summary>
		public string AudioCompressor
		{
			get
			{
				if (_capture == null) return null;
				if (_capture.AudioCompressor == null) return null;
				else return _capture.AudioCompressor.Name;
			}
			set
			{
				if (_capture == null) return;
				// Compressors are looked up in the shared static scan, not in the capture object,
				// so this does nothing until a scan has run, for example when a device was passed
				// to the constructor and AudioInputDevices was never read.
				if (_filters == null) return;
				if (value == null) return;
				for (int i=0; i<_filters.AudioCompressors.Count; i++)
				{
					if (value.Equals(_filters.AudioCompressors[i].Name))
					{
						_capture.AudioCompressor = _filters.AudioCompressors[i];
						return;
					}
				}
			}
		}


		/// <summary>
		/// A list of the available audio compressors by name.  Used for WAV files only.
		/// </summary>
		public System.Collections.ObjectModel.ReadOnlyCollection<string> AudioCompressors
		{
			get
			{
				// Empty until a device scan has run, for the same reason as the AudioCompressor
				// setter.
				if (_filters == null) return new System.Collections.Generic.List<string>().AsReadOnly();
				System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>(_filters.AudioCompressors.Count);
				for (int i=0; i<_filters.AudioCompressors.Count; i++)
					names.Add(_filters.AudioCompressors[i].Name);
				return names.AsReadOnly();
			}
		}


		/// <summary>
		/// Number of audio channels in the actual recording (1 for mono, 2 for stereo)
		/// </summary>
		public short NumberChannels
		{
			get { if (_capture == null) return 0; else return _capture.AudioChannels; }
			set 
			{ 
				if (_capture == null) return;
				// Rounds the request down to the largest allowed option not above it, relying on
				// ChannelOptions being in ascending order. A request below every option keeps the
				// device minimum, so the value set is always one the device lists.
				short result = (short) _capture.AudioCaps.MinimumChannels;
				short[] options = ChannelOptions;
				foreach (short op in options)
				{
					if (op > value) break;
					result = op;
				}
				_capture.AudioChannels = result; 
			}
		}


		/// <summary>
		/// The possible numbers of audio channels allowed for this capture device.
		/// </summary>
		public short[] ChannelOptions
		{
			get
			{
				if (_capture == null) return new short[0];
				int min = _capture.AudioCaps.MinimumChannels;
				int max = _capture.AudioCaps.MaximumChannels;
				int granularity = _capture.AudioCaps.ChannelsGranularity;

				// Create the array
				short[] values = new short[(max-min)/granularity+1];
				int i=0;
				for (int op = min; op <= max; op += granularity, i++)
					values[i] = (short) op;

				// Return it
				return values;
			}
		}


		/// <summary>
		/// The number of audio samples per second in the actual recording 
		/// (44000 for CD, 22000 for FM, 11000 for AM, 8000 for telephone)
		/// </summary>
		public int SamplingRate
		{
			get { if (_capture == null) return 0; else return _capture.AudioSamplingRate; }
			set 
			{ 
				if (_capture == null) return;

				// Rounds down to the largest listed rate not above the request; e.g. options
				// {8000, 16000, 24000} and a request of 22050 give 16000. A request below the
				// minimum falls back to the minimum.
				int result = _capture.AudioCaps.MinimumSamplingRate;
				int[] options = SampleRateOptions;
				foreach (int op in options)
				{
					if (op > value) break;
					result = op;
				}
				_capture.AudioSamplingRate = result; ; 
			}
		}


		/// <summary>
		/// The possible sampling rates allowed for this capture device.
		/// </summary>
		public int[] SampleRateOptions
		{
			get
			{
				if (_capture == null) return new int[0];
				int min = _capture.AudioCaps.MinimumSamplingRate;
				int max = _capture.AudioCaps.MaximumSamplingRate;
				int granularity = _capture.AudioCaps.SamplingRateGranularity;

				// Create the array
				int[] values = new int[(max-min)/granularity+1];
				int i=0;
				for (int op = min; op <= max; op += granularity, i++)
					values[i] = op;

				// Return it
				return values;
			}
		}


		/// <summary>
		/// The sample size in bits (16 for CD, 8 for phone)
		/// </summary>
		public short SampleSize
		{
			get { if (_capture == null) return 0; else return _capture.AudioSampleSize; }
			set 
			{ 
				if (_capture == null) return;
				// Rounds down to an allowed sample size the same way; a request of 12 with options
				// {8, 16} gives 8.
				short result = (short) _capture.AudioCaps.MinimumSampleSize;
				short[] options = SampleSizeOptions;
				foreach (short op in options)
				{
					if (op > value) break;
					result = op;
				}
				_capture.AudioSampleSize = result;
			}
		}


		/// <summary>
		/// The possible sample sizes allowed for this capture device.
		/// </summary>
		public short[] SampleSizeOptions
		{
			get
			{
				if (_capture == null) return new short[0];
				int min = _capture.AudioCaps.MinimumSampleSize;
				int max = _capture.AudioCaps.MaximumSampleSize;
				int granularity = _capture.AudioCaps.SampleSizeGranularity;

				// Create the array
				short[] values = new short[(max-min)/granularity+1];
				int i=0;
				for (int op = min; op <= max; op += granularity, i++)
					values[i] = (short) op;

				// Return it
				return values;
			}
		}


		/// <summary>
		/// Do not use.  Event for automatically detecting the end of captures.
		/// </summary>
		private void capture_CaptureComplete(object sender, EventArgs e)
		{
		}


		/// <summary>
		/// Get a string describing the capabilities of the audio capture device.
		/// </summary>
		/// <returns>A string describing the capabilities of the audio capture device.</returns>
		public string GetAudioDeviceCapabilities()
		{
			if (_capture == null) return "No audio capture device found.";
			return string.Format("Audio Device Capabilities\n" +
				"--------------------------------\n" +
				"\n" +
				"Min Channels:\t\t{0}\n" +
				"Max Channels:\t\t{1}\n" +
				"Channels Granularity:\t{2}\n" +
				"\n" +
				"Min Sample Size:\t\t{3}\n" +
				"Max Sample Size:\t\t{4}\n" +
				"Sample Size Granularity:\t{5}\n" +
				"\n" +
				"Min Sampling Rate:\t\t{6}\n" +
				"Max Sampling Rate:\t\t{7}\n" +
				"Sampling Rate Granularity:\t{8}\n",
				_capture.AudioCaps.MinimumChannels,
				_capture.AudioCaps.MaximumChannels,
				_capture.AudioCaps.ChannelsGranularity,
				_capture.AudioCaps.MinimumSampleSize,
				_capture.AudioCaps.MaximumSampleSize,
				_capture.AudioCaps.SampleSizeGranularity,
				_capture.AudioCaps.MinimumSamplingRate,
				_capture.AudioCaps.MaximumSamplingRate,
				_capture.AudioCaps.SamplingRateGranularity
				);
		}


		/// <summary>
		/// Frees up resources associated with the capture (call this when you are done with
		/// a capture object for an orderly shutdown).
		/// </summary>
		public void Dispose()
		{
			// Clearing the field makes later calls on this object do nothing instead of touching a
			// disposed capture; calling Dispose twice is harmless.
			if (_capture != null)
			{
				_capture.Dispose();
				_capture = null;
			}
		}
	}
}
