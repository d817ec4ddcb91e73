// Stand-in for Windows media library sharing (the Interop.WMLSS COM interop assembly): the
// sharing state and library name are kept in this process, and the control panel is not shown.
using System;

namespace WMLSS
{
    public class WindowsMediaLibrarySharingServicesClass
    {
        private static bool sharingState;
        private static bool sharingToAllDevices;

        public bool userHomeMediaSharingState
        {
            get { return sharingState; }
            set { sharingState = value; }
        }

        public bool allowSharingToAllDevices
        {
            get { return sharingToAllDevices; }
            set { sharingToAllDevices = value; }
        }

        public string userHomeMediaSharingLibraryName
        {
            get { return Environment.UserName; }
        }

        /// <summary>
        /// There is no sharing control panel here; asking for it changes nothing.
        /// </summary>
        public void showShareMediaCPL(object hwnd)
        {
        }
    }
}
