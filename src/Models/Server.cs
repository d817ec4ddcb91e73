/*
 * Describes one UPnP media server: its device name, description, address, the wrapped COM device
 * and the data provider that LibraryContainer goes through to list and count content. The provider
 * is passed to the constructor and can be replaced through its property. Dispose and the finalizer
 * both release the COM device reference, and Dispose also suppresses finalization.
 */
namespace MediaController.Models
{
    using System;
    using System.Net;
    using System.Runtime.InteropServices;
    using UPNPAVTOOLKITlib;
    using UPNPLib;

    public class Server : IDisposable
    {
        private bool disposed = false;

        private MediaController.Datasources.IDataProvider _dataProvider;
        public UPNPAVTOOLKITlib.ContentDirectoryClass ContentDirectory { get; set; }
        public MediaController.Datasources.IDataProvider DataProvider
        {
            get
            {
                return _dataProvider;
            }

            set
            {
                _dataProvider = value;
            }
        }
        internal UPNPAVTOOLKITlib.IUPnPDevice InternalDevice { get; set; }
        public string UniqueDeviceName { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public IPAddress IPAddress { get; set; }
        public Server(MediaController.Datasources.IDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        #region IDispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing, and the release runs for either value
        /// of disposing, so the finalizer path frees the device too.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (InternalDevice != null && System.Runtime.InteropServices.Marshal.IsComObject(InternalDevice))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(InternalDevice);
                }
                InternalDevice = null;
                disposed = true;
            }
        }

        ~Server()
        {
            Dispose(false);
        }
        #endregion
    }
}
