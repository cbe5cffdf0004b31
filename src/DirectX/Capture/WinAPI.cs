using System;
using System.Runtime.InteropServices;

namespace DirectX.Capture
{
    //This API is for disabling or enabling Windows Desktop ScreenSavers.
    public class WinAPI
    {
        /// <summary>
        /// These are SystemParametersInfo action codes and flags; only SPI_SETSCREENSAVEACTIVE is
        /// used below.
        /// </summary>
        public const int SPI_SETDESKWALLPAPER = 20;
        public const int SPIF_SENDCHANGE = 2;
        public const int SPI_SETSCREENSAVEACTIVE = 17;
        public const int SPI_GETSCREENSAVEACTIVE = 16;
        public const int SPIF_UPDATEINIFILE = 0X1;

        /// <summary>
        /// CharSet.Auto selects the Unicode entry point on current Windows; the return value is
        /// nonzero on success.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int SystemParametersInfo(int uAction, int uParam, string lpvParam, int fuWinIni);

        //Enables Windows ScreenSavers
        public static int EnableScreenSaver()
        {
            // uParam 1 turns the screen saver on. fuWinIni 0 means the change is neither saved to
            // the profile nor broadcast, so it lasts only for the current session.
            return SystemParametersInfo(SPI_SETSCREENSAVEACTIVE, 1, string.Empty, 0);
        }

        //Disables Windows ScreenSavers
        public static int DisableScreenSaver()
        {
            // uParam 0 turns the screen saver off, with the same session-only effect as enabling.
            return SystemParametersInfo(SPI_SETSCREENSAVEACTIVE, 0, string.Empty, 0);
        }

        /* Device notification messages: http://msdn.microsoft.com/en-us/library/aa363480(VS.85).aspx */
        public const int WM_DEVICECHANGE = 0x219;

        /* Device change events: http://msdn.microsoft.com/en-us/library/aa363211(VS.85).aspx */
        public const int DBT_DEVNODES_CHANGED = 0x0007;

        /* Device event broadcast format: http://msdn.microsoft.com/en-us/library/aa363244(VS.85).aspx */
        public struct BroadcastHeader
        {
            /// <summary>
            /// The field order and sizes follow the native broadcast header layout, so they must
            /// not be reordered.
            /// </summary>
            public int Size;
            public DeviceType Type;
            public int Reserved;
        }

        /* Device broadcast header types */
        public enum DeviceType
        {
            OEM = 0,
            DeviceNode = 1,
            Volume = 2,
            Port = 3,
            Net = 4,
            DeviceInterface = 5,
        }

        /* Volume broadcast message structure */
        public enum VolumeFlags
        {
            Media = 1,
            Net = 2,
        }
    }
}
