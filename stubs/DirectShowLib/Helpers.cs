// Stand-in for DirectShow's interop (DirectShowLib): the helper classes that the library calls,
// each working through the DirectShow interfaces and COM classes declared beside it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    /// <summary>
    /// A device of a filter category, as the system device enumerator lists it by moniker.
    /// </summary>
    public class DsDevice : IDisposable
    {
        private IMoniker m_Mon;

        public DsDevice(IMoniker Mon)
        {
            m_Mon = Mon;
        }

        public IMoniker Mon
        {
            get { return m_Mon; }
        }

        public string Name
        {
            get { return GetPropBagValue("FriendlyName"); }
        }

        public string DevicePath
        {
            get { return GetPropBagValue("DevicePath"); }
        }

        /// <summary>
        /// Reads a string from the moniker's property bag; null when the bag has no such value.
        /// </summary>
        private string GetPropBagValue(string propertyName)
        {
            object bag;
            Guid bagId = typeof(IPropertyBag).GUID;
            m_Mon.BindToStorage(null, null, ref bagId, out bag);

            object value;
            return ((IPropertyBag)bag).Read(propertyName, out value, null) == 0 ? value as string : null;
        }

        public void Dispose()
        {
            if (m_Mon != null)
                Marshal.ReleaseComObject(m_Mon);
            m_Mon = null;
        }

        public static DsDevice[] GetDevicesOfCat(Guid FilterCategory)
        {
            List<DsDevice> devices = new List<DsDevice>();
            IEnumMoniker enumMon;
            int hr = ((ICreateDevEnum)new CreateDevEnum()).CreateClassEnumerator(FilterCategory, out enumMon, CDef.None);
            DsError.ThrowExceptionForHR(hr, "");

            // S_FALSE (1) means the category is empty and no enumerator was made.
            if (hr == 0)
            {
                IMoniker[] mon = new IMoniker[1];
                while (enumMon.Next(1, mon, IntPtr.Zero) == 0)
                    devices.Add(new DsDevice(mon[0]));
            }
            return devices.ToArray();
        }
    }

    public static class DsUtils
    {
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            Marshal.FreeCoTaskMem(mediaType.formatPtr);
            mediaType.formatPtr = IntPtr.Zero;
        }

        public static IAMAnalogVideoDecoder GetAMAnalogVideoDecoderFromIBaseFilter(IBaseFilter filter)
        {
            return filter as IAMAnalogVideoDecoder;
        }
    }

    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr, string message)
        {
            if (hr < 0)
                throw new COMException(message, hr);
        }
    }

    public static class DsBugWO
    {
        public static object CreateDsInstance(ref Guid clsid, ref Guid riid)
        {
            return Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, true));
        }
    }
}
