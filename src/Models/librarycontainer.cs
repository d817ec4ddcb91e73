/*
 * Represents one node of a media server's content tree, either a container or an item, and loads
 * its data lazily through the server's data provider and UPnP calls. The art, album and artist
 * getters read from the wrapped UPnP object on first use and cache what they get, so FinishLoad,
 * which sets that object, has to run before them. Children and ChildrenInPage share one cached
 * child list that Refresh drops. Dispose or the finalizer releases the COM object.
 */
namespace MediaController.Models
{
    using System;
    using System.Linq;
    using System.Collections.ObjectModel;
    using UPNPAVTOOLKITlib;
    using UPNPLib;
    using System.Windows;
    using System.Windows.Threading;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Container in the Library. Can be a music album, video album etc.
    /// </summary>
    public class LibraryContainer : IDisposable
    {
        private bool disposed = false;
        /// <summary>
        /// Set by FinishLoad from the first object in the browse result; the lazy getters below
        /// call into it, so they throw while it is still null.
        /// </summary>
        internal UPNPAVTOOLKITlib.IUPnPObject InternalObject { get; set; }
        public Server Server { get; set; }
        public bool IsContainer { get; set; }
        public bool IsTopLevel { get; set; }
        public bool IsMusicAlbum { get; set; }
        public bool IsPhotoAlbum { get; set; }
        public bool IsMusicPlayList { get; set; }
        public bool IsMusicTrack { get; set; }
        public bool IsPictureTrack { get; set; }
        public bool IsVideoTrack { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        string artUri = null;
        public string ArtUri
        {
            get
            {
                // Any non-null value, including an empty string, is cached and not read again from
                // the object.
                if (this.artUri == null)
                {
                    artUri = InternalObject.GetPropertyString("upnp:albumArtURI", 0);
                }

                // While the art stays empty for a music album, each get asks the provider again
                // for the first child and borrows that child's art, which can itself fall back
                // further if the child is an album.
                if (string.IsNullOrEmpty(artUri) && IsMusicAlbum) // some albums don't have art for the album itself so use the first child's art instead
                {
                    LibraryContainer child = Server.DataProvider.GetContainerFirstItem(this.Server, this);
                    if (child != null)
                    {
                        artUri = child.ArtUri;
                    }
                }
                return artUri;
            }

            set
            {
                this.artUri = value;
            }
        }
        string detail = null;
        public string Detail
        {
            get
            {
                // Only null triggers a read, so a value assigned through the setter is kept and
                // the object is never consulted.
                if (this.detail == null)
                {
                    detail = InternalObject.GetPropertyString("upnp:album", 0);
                }

                return detail;
            }
            set
            {
                this.detail = value;
            }
        }
        string artist = null;
        public string Artist
        {
            get
            {
                if (artist == null)
                {
                    artist = InternalObject.GetPropertyString("upnp:artist", 0);
                }
                return artist;
            }

            set
            {
                this.artist = value;
            }
        }
        public string Metadata { get; set; }

        public uint ChildrenCount
        {
            get
            {
                // Not cached, so every read makes a new provider query.
                return this.Server.DataProvider.GetContainerItemsCount(this.Server, this);
            }
        }

        /// <summary>
        /// Count of live instances: each constructor raises it and only the finalizer lowers it,
        /// using Interlocked because the finalizer thread also writes it.
        /// </summary>
        static public int NumItems = 0;
        ObservableCollection<LibraryContainer> _Children;
        public ObservableCollection<LibraryContainer> Children
        {
            get
            {
                // Loaded on first access; Refresh sets the field back to null, so the next access
                // reloads.
                if (_Children == null)
                {
                    _Children = LoadChildren();
                }

                return _Children;
            }
        }

        ObservableCollection<LibraryContainer> LoadChildren()
        {
            ObservableCollection<LibraryContainer> retVal = new ObservableCollection<LibraryContainer>();
            // The provider's list is copied item by item into a new observable collection.
            this.Server.DataProvider.GetContainers(this.Server, this).ForEach(c => { retVal.Add(c); });
            return retVal;
        }


        public uint getChilderCount()

        {
            uint childerNUM = Server.DataProvider.GetContainerItemsCount(this.Server, this);
            return childerNUM;
        }
        public ObservableCollection<LibraryContainer> ChildrenInPage(uint startIndex, uint requestedCount)
        {
            // The page arguments only matter while nothing is cached. Once Children or an earlier
            // page has filled the field, it is returned unchanged, so ChildrenInPage(20, 10) after
            // ChildrenInPage(0, 10) still returns the first ten.
            if (_Children == null)
            {
                _Children = LoadChildrenInPage(startIndex, requestedCount);
            }

            return _Children;
        }
        ObservableCollection<LibraryContainer> LoadChildrenInPage(uint startIndex, uint requestedCount)
        {
            ObservableCollection<LibraryContainer> retVal = new ObservableCollection<LibraryContainer>();
            this.Server.DataProvider.GetContainersInPage(this.Server, this, startIndex, requestedCount).ForEach(c => { retVal.Add(c); });

            return retVal;
        }


        private bool loaded = false;
        /// <summary>
        /// Loads this object's own metadata once. If the browse fails or anything after it throws,
        /// loaded stays false and a later call tries again.
        /// </summary>
        public void FinishLoad()
        {
            if (loaded)
            {
                return;
            }

            // Declared outside the try so the finally block can release whatever was created, even
            // after an early return.
            UPNPAVTOOLKITlib.ContentDirectoryClass dir = null;

            try
            {
                dir = this.GetContentDirectory(Server.InternalDevice);

                string outStr = "";
                uint found = 0;
                uint returned = 0;
                uint updateID = 0;

                // Browse for the tracks in this album or photo folder
                try
                {
                    // Locking on the shared Server object serializes browses from every container
                    // of the same server.
                    lock (Server)
                    {
                        // BrowseMetadata with start 0 and count 1 returns only this object's own
                        // entry, not its children.
                        dir.Browse(this.ID, "BrowseMetadata", "*", 0, 1, "", ref outStr, ref found, ref returned, ref updateID);
                    }
                }
                catch (COMException comEx)
                {
                    // Nothing was read, so InternalObject and Metadata keep what they had.
                    return;
                }

                // Each of these three checks adds a trailing slash to a namespace, but only when
                // no occurrence already has one. Replacing in a reply that already contains
                // ".../upnp/" would turn it into ".../upnp//", so a document that is already in
                // the slash form is left untouched.
                if (outStr.Contains("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite") && !outStr.Contains("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/"))
                {
                    outStr = outStr.Replace("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite", "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/");
                }
                if (outStr.Contains("urn:schemas-upnp-org:metadata-1-0/upnp") && !outStr.Contains("urn:schemas-upnp-org:metadata-1-0/upnp/"))
                {
                    outStr = outStr.Replace("urn:schemas-upnp-org:metadata-1-0/upnp", "urn:schemas-upnp-org:metadata-1-0/upnp/");
                }
                if (outStr.Contains("purl.org/dc/elements/1.1") && !outStr.Contains("purl.org/dc/elements/1.1/"))
                {
                    outStr = outStr.Replace("purl.org/dc/elements/1.1", "purl.org/dc/elements/1.1/");
                }

                // Metadata keeps the rewritten text, not the raw reply.
                this.Metadata = outStr;

                // Parse the browse results into a collection
                IUPnPObjectCollection results = new UPnPObjectCollectionClass();
                results.Init(outStr);

                // This loop only executes once
                foreach (IUPnPObject obj in results)
                {
                    this.InternalObject = obj;
                    break;
                }

                // Reached only after parsing succeeds; any exception skips this line and is
                // swallowed by the empty catch below.
                this.loaded = true;

            }
            catch (Exception ex)
            {
            }
            finally
            {
                // The directory serves this one browse, so it is released on every path.
                if (dir != null && Marshal.IsComObject(dir))
                {
                    Marshal.ReleaseComObject(dir);
                }
            }
        }

        private UPNPAVTOOLKITlib.ContentDirectoryClass GetContentDirectory(UPNPAVTOOLKITlib.IUPnPDevice device)
        {
            UPNPAVTOOLKITlib.ContentDirectoryClass dir = null;
            // The COM object is created and initialized on the application dispatcher thread, and
            // Invoke blocks the caller until that has run; Application.Current must exist.
            Application.Current.Dispatcher.Invoke(new Action(() => { dir = new UPNPAVTOOLKITlib.ContentDirectoryClass(); dir.Init(device); }));

            return dir;
        }

        public void Refresh()
        {
            if (_Children != null)
            {
                // Clearing first raises a change notification, so anything bound to the old
                // collection empties before the reference is dropped.
                _Children.Clear();
            }
            _Children = null;
        }

        #region IDispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag stops a second call from releasing the object again.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (InternalObject != null && System.Runtime.InteropServices.Marshal.IsComObject(InternalObject))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(InternalObject);
                }
                InternalObject = null;
                disposed = true;
            }
        }

        public LibraryContainer()
        {
            System.Threading.Interlocked.Increment(ref NumItems);
        }

        ~LibraryContainer()
        {
            Dispose(false);
            System.Threading.Interlocked.Decrement(ref NumItems);
        }
        #endregion

    }

}
