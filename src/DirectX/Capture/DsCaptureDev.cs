using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using DirectShowLib;

namespace DirectX.Capture
{
	[ComVisible(false)]
	public class DsCaptureDev
	{
        #region Static method GetOspreyCrossbarDevices() and Property OspreyCrossbarDevices

        /// <summary>
        /// Enumerate all available Osprey devices, returning an
        /// array of each into a managed class.
        /// </summary>
        public static DsCaptureDevice[] GetOspreyCrossbarDevices()
        {
            // Returns null, not an empty array, when the category has no devices or enumeration
            // fails.
            return GetCrossbarDevices(FilterCategory2.OspreyCrossbarCatagory);
        }

        /// <summary>
        /// Takes the analog video decoder interface from the device's base filter and reports its
        /// horizontal lock. A filter without that interface counts as no sync.
        /// </summary>
        public static bool IsVideoSyncPresent(DsCaptureDevice videoDevice)
        {
            Boolean horizontalLocked = false;
            var theDecoder = DsUtils.GetAMAnalogVideoDecoderFromIBaseFilter(videoDevice.BaseFilter);
            if (theDecoder != null)
            {
                theDecoder.get_HorizontalLocked(out horizontalLocked);
            }

            return (horizontalLocked);
        }

        /// <summary>
        /// A name with no exact match among video input devices counts as no sync rather than an
        /// error.
        /// </summary>
        public static bool IsVideoSyncPresent(string videoDeviceName)
        {
            var videoDevice = FindVideoInputDevice(videoDeviceName, true);
            if (videoDevice == null) { return false; }

            return IsVideoSyncPresent(videoDevice);
        }

        /// <summary>
        /// Get a array list of all Osprey devices.
        /// </summary>
        public static DsCaptureDevice[] OspreyCrossbarDevices
        {
            get { return GetOspreyCrossbarDevices(); }
        }

        #endregion

        /// <summary>
        /// Enumerate all available Crossbar devices, returning an
        /// array of each into a managed class.
        /// </summary>
        public static DsCaptureDevice[] GetCrossbarDevices(Guid crossbarCatagory)
		{
			// Stays null when GetDevicesOfCat reports no devices, so callers must test for null
			// before using the array.
			DsCaptureDevice[] devs = null;

			// Get the devices
			ArrayList alDev;
			if (!GetDevicesOfCat(crossbarCatagory, out alDev))
				return devs;

			// Copy them to the output array
			devs = new DsCaptureDevice[alDev.Count];
			alDev.CopyTo(devs);

			return devs;
		}

        #region Static method GetVideoCompressors() and Property VideoCompressors

        public static DsCaptureDevice[] VideoCompressors
        {
            get { return GetVideoCompressors(); }
        }

        public static DsCaptureDevice[] GetVideoCompressors()
        {
            DsCaptureDevice[] devs = null;

            // Get the devices
            ArrayList alDev;
            if (!GetDevicesOfCat(FilterCategory.VideoCompressorCategory, out alDev))
                return devs;

            // Copy them to the output array
            devs = new DsCaptureDevice[alDev.Count];
            alDev.CopyTo(devs);

            return devs;
        }


        #endregion


        #region Static method GetVideoInputDevices() and Property VideoInputDevices

        public static DsCaptureDevice[] VideoInputDevices
        {
            get { return GetVideoInputDevices(); }
        }

        /// <summary>
        /// Never returns null. An empty or missing category gives a zero-length array, and sorting
        /// is ordinal-culture default List.Sort on names.
        /// </summary>
        public static string[] GetDeviceNames(Guid deviceCatagory, bool sortList)
	    {
            ArrayList  DeviceArrayList;

            string[] deviceNamesArray = new string[0];

            if (GetDevicesOfCat(deviceCatagory, out DeviceArrayList))
            {
                List<string> deviceNames = new List<string>(DeviceArrayList.Count);

                foreach (DsCaptureDevice oDevice in DeviceArrayList)
                {
                    deviceNames.Add(oDevice.Name);
                }

                if (sortList) deviceNames.Sort();

                // Sized from the device count, which equals deviceNames.Count because every device
                // adds one name.
                deviceNamesArray = new string[DeviceArrayList.Count];

                deviceNames.CopyTo(deviceNamesArray, 0);
            }

            return deviceNamesArray;
        }

        public static string[] GetDeviceNames(Guid deviceCatagory)
        {
            return GetDeviceNames(deviceCatagory, false);
        }

        public static string[] VideoInputDeviceNames
        {
            get
            {
                // Video and audio name lists are always sorted, while the device arrays keep
                // enumeration order, so an index in one need not match the other.
                return GetDeviceNames(FilterCategory.VideoInputDevice, true);
            }
        }

        public static string[] AudioInputDeviceNames
        {
            get
            {
                return GetDeviceNames(FilterCategory.AudioInputDevice, true);
            }
        }

        public static string[] AudioAmKsInputDeviceNames
        {
            get
            {
                return GetDeviceNames(FilterCategory.AMKSCapture, true);
            }
        }

        public static string[] VideoCompressorNames
        {
            get
            {
                return GetDeviceNames(FilterCategory.VideoCompressorCategory, true);
            }
        }


		public static DsCaptureDevice[] GetVideoInputDevices()
		{
			DsCaptureDevice[] devs = null;

			// Get the devices
			ArrayList alDev;
			if (!GetDevicesOfCat(FilterCategory.VideoInputDevice, out alDev))
				return devs;

			// Copy them to the output array
			devs = new DsCaptureDevice[alDev.Count];
			alDev.CopyTo(devs);

			return devs;
		}

        #endregion


        #region Static method GetAudioInputDevices() and Property AudioInputDevices

        public static DsCaptureDevice[] AudioInputDevices
        {
            get { return GetAudioInputDevices(); }
        }

        /// <summary>
        /// Every access enumerates the AMKS capture category again and creates new device objects.
        /// </summary>
        public static DsCaptureDevice[] AMKSAudioVideoCaptureDevices
        {
            get { return GetAudioDevicesList(FilterCategory.AMKSCapture); }
        }

        public static DsCaptureDevice[] AMKSAudioCaptureDevices
        {
            // Each access calls GetAMKSAudioCaptureDevices, which enumerates devices again.
            get { return GetAMKSAudioCaptureDevices(new[] {"GoStream"}, true); }
        }

        /// <summary>
        /// Gets all AmKs capture devices except with the exluded names passed in.
        /// </summary>
        /// <param name="excludedNames">List of names to exclude from returned device list</param>
        /// <param name="sortNames">If true returned list will be sorted by device name</param>
        /// <returns>List of devices</returns>
        public static DsCaptureDevice[] GetAMKSAudioCaptureDevices(string excludedNames, bool sortNames)
        {
            // A null string throws here. An empty string yields one empty excluded name.
            return GetAMKSAudioCaptureDevices(excludedNames.Split(','), sortNames);
        }

        /// <summary>
        /// Gets all AmKs capture devices except with the exluded names passed in.
        /// </summary>
        /// <param name="excludedNames">List of names to exclude from returned device list</param>
        /// <param name="sortNames">If true returned list will be sorted by device name</param>
        /// <returns>List of devices</returns>
        public static DsCaptureDevice[] GetAMKSAudioCaptureDevices(string[] excludedNames, bool sortNames)
        {
            // Keeps only devices that are not DVB ASI, do not expose IAMVideoProcAmp, and whose
            // name contains "Osprey" but neither "Video" nor an excluded name. A device that throws
            // during these checks is skipped silently.
            var foundDevices = new List<DsCaptureDevice>();
            DsCaptureDevice[] devs = AMKSAudioVideoCaptureDevices;

            if (devs != null)
            {
                foreach (DsCaptureDevice dcp in devs)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(dcp.Name)) continue;

                        // DVB ASI devices leave this null, so they reach the audio test below
                        // without a video proc-amp check.
                        IAMVideoProcAmp theProcAmp = null;
                        if (!dcp.IsDVBASIDevice())
                        {
                            theProcAmp = dcp.BaseFilter as IAMVideoProcAmp;
                        }

                        bool excluded = false;
                        //handle cases where there are no excluded names passed in (make sure result isn't null)
                        if (excludedNames != null && excludedNames.Length != 0)
                        {
                            foreach (string excludedName in excludedNames)
                            {
                                excluded |= dcp.Name.Contains(excludedName);
                            }
                        }

                        if (theProcAmp == null && !excluded)
                        {
                            //audio device
                            if (dcp.Name.Contains("Osprey") && !dcp.Name.Contains("Video"))
                                foundDevices.Add(dcp);
                        }

                        if (theProcAmp != null)
                        {
                            // Releases the runtime callable wrapper obtained by the cast; the
                            // device still holds its own BaseFilter reference.
                            Marshal.ReleaseComObject(theProcAmp);
                            theProcAmp = null;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    if (!foundDevices.Contains(dcp))
                        dcp.Dispose();
                }

                devs = null;
            }

            devs = new DsCaptureDevice[foundDevices.Count];
            if (sortNames)
            {
                // Ordered by name with the default string comparer; two matching devices with the
                // same name both stay.
                foundDevices.Sort((a, b) => Comparer<string>.Default.Compare(a.Name, b.Name));
            }
            foundDevices.CopyTo(devs);
            foundDevices.Clear();

            return devs;
        }

		public static DsCaptureDevice[] GetAudioInputDevices()
		{
            return GetAudioDevicesList(FilterCategory.AudioInputDevice);
		}

        /// <summary>
        /// Returns null when the category is empty or enumeration fails.
        /// </summary>
        public static DsCaptureDevice[] GetAudioDevicesList(Guid guidType)
        {
            DsCaptureDevice[] devs = null;

            // Get the devices
            ArrayList alDev;
            if (!GetDevicesOfCat(guidType, out alDev))
                return devs;

            // Copy them to the output array
            devs = new DsCaptureDevice[alDev.Count];
            alDev.CopyTo(devs);

            return devs;
        }

        #endregion

        /// <summary>
        /// Exact, case-sensitive name match. The first device with that name wins, and the other
        /// devices built during enumeration are disposed.
        /// </summary>
        public static DsCaptureDevice FindDeviceInDevicesOfCat(
			Guid cat, string filterName)
		{
			DsCaptureDevice[] devs = null;

			// Get the devices
			ArrayList alDev;
			if (!GetDevicesOfCat(cat, out alDev))
				return null;

			// Copy them to the output array
			devs = new DsCaptureDevice[alDev.Count];
			alDev.CopyTo(devs);

			DsCaptureDevice found = null;
			foreach(DsCaptureDevice dev in devs) 
			{
				// A device whose Name is null simply never matches here.
				if (found == null && dev.Name == filterName)
					found = dev;
				else
					dev.Dispose();
			}

			return found;
		}

		public static IBaseFilter FindBaseFilterInDevicesOfCat(
			Guid cat, string filterName)
		{
			DsCaptureDevice dev;
			if ((dev = FindDeviceInDevicesOfCat(cat, filterName)) == null)
				return null;

			return dev.BaseFilter;
		}

		/// <summary>
		/// Returns true only when at least one device was found, so a false result always leaves
		/// devs null. On an exception, devices already built are disposed.
		/// </summary>
		public static bool GetDevicesOfCat(Guid cat, out ArrayList devs)
		{
			devs = null;

			object comObj = null;
			IEnumMoniker enumMon = null;
			// A one-element array because IEnumMoniker.Next fetches one moniker per call into it.
			IMoniker[] mon = new IMoniker[1];

			try 
			{
				Type srvType = Type.GetTypeFromCLSID(Clsid.SystemDeviceEnum);
				if (srvType == null) 
					throw new NotImplementedException("System Device Enumerator");

				comObj = Activator.CreateInstance(srvType);
				ICreateDevEnum enumDev = (ICreateDevEnum)comObj;

				int hr = enumDev.CreateClassEnumerator(cat, out enumMon, CDef.None);
				// A nonzero HRESULT, including S_FALSE when the category is empty, is turned into
				// an exception so the catch path returns false.
				if (hr != 0)
					throw new System.NotSupportedException("No devices of the category");

				IntPtr f = new IntPtr();
				int iDev = 0;
				// Next returns S_OK (0) while monikers remain. Each moniker is handed to a new
				// DsCaptureDevice before the next call overwrites mon[0].
				while (enumMon.Next(1, mon, f) == 0) 
				{
					if (mon[0] == null)
						break;

					DsCaptureDevice thisDev = new DsCaptureDevice(mon[0]);
					// Reads DevicePath for each device; the value itself is not used further here.
					string s = thisDev.DevicePath;

		
					if (devs == null)
						devs = new ArrayList();

					devs.Add(thisDev);
					thisDev = null;

					iDev++;
				}

				return iDev > 0;
			}
			catch(Exception)
			{
				if (devs != null) 
				{
					foreach(object o in devs)
						((DsCaptureDevice)o).Dispose();

					devs = null;
				}

				return false;
			}
			finally
			{
				// Releases only the moniker still held in the array slot; earlier ones were
				// already overwritten by Next.
				if (mon[0] != null)
					Marshal.ReleaseComObject(mon[0]);
				mon[0] = null;

				if (enumMon != null)
					Marshal.ReleaseComObject(enumMon);
				enumMon = null;

				if (comObj != null)
					Marshal.ReleaseComObject(comObj);
				comObj = null;
			}
		}

		/// <summary>
		/// Gets the IBaseFilter interface for the capture device
		/// that the moniker represents.
		/// </summary>
		/// <returns>IBaseFilter representing the requested device</returns>
		public static IBaseFilter GetIBaseFilter(IMoniker mon) 
		{
			object source = null;
			Guid filterId = typeof(IBaseFilter).GUID;

			// Binds without a bind context. The returned object is cast with as, so a non-filter
			// result gives null, not an exception.
			mon.BindToObject(null, null, ref filterId, out source);

			return source as IBaseFilter;
		}

		/// <summary>
		/// Returns the first match in enumeration order. Any exception, including a null name in a
		/// substring match, gives null.
		/// </summary>
		public static DsCaptureDevice FindVideoInputDevice(string videoDeviceName, bool bExactMatch)
		{
			try
			{
				DsCaptureDevice[] devVideoList = GetVideoInputDevices();
				if (devVideoList == null) return (null);

				foreach (DsCaptureDevice dcp in devVideoList)
				{
					if (bExactMatch)
					{
						if (videoDeviceName == dcp.Name) return (dcp);
					}
					else
					{
						if (dcp.Name.Contains(videoDeviceName)) return (dcp);
					}
				}
			}
			catch
			{
			}
			return (null);
		}

		public static DsCaptureDevice FindAudioInputDevice(string audioDeviceName, bool bExactMatch)
		{
			return FindAudioInputDevice(audioDeviceName, bExactMatch, false);
		}

        /// <summary>
        /// The KS category path uses the filtered Osprey audio list, so devices excluded there
        /// cannot be found by this search.
        /// </summary>
        public static DsCaptureDevice FindAudioInputDevice(string audioDeviceName, bool bExactMatch, bool useKsCaptureDeviceCatagory)
		{
			try
			{
                DsCaptureDevice[] devAudioList = useKsCaptureDeviceCatagory ? AMKSAudioCaptureDevices : GetAudioInputDevices();
				if (devAudioList == null) return (null);

				foreach (DsCaptureDevice dcp in devAudioList)
				{
					if (bExactMatch)
					{
						if (audioDeviceName == dcp.Name) return (dcp);
					}
					else
					{
						if (dcp.Name.Contains(audioDeviceName)) return (dcp);
					}
				}
			}
			catch
			{
			}
			return (null);
		}
	}
}
