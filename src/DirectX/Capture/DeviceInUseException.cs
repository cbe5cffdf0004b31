using System;

namespace DirectX.Capture
{
    /// <summary>
    /// A capture device that another program holds, with the HRESULT that told of it.
    /// </summary>
    public class DeviceInUseException : Exception
    {
        public DeviceInUseException(string message, int hr)
            : base(message)
        {
            HResult = hr;
        }
    }
}
