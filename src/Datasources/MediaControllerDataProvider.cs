/*
 * Discovers UPnP media servers and renderers on the network and keeps them in dictionaries keyed
 * by unique device name. It also offers playback, volume and library-browsing operations on those
 * devices. Two UPnPFinder instances report devices through the ServerAdded/ServerRemoved and
 * RendererAdded/RendererRemoved callbacks, which fill ServerList and RendererList and notify every
 * registered observer. Playback calls look up a per-renderer RendererControl, creating one on
 * first use, and hand it the discovered device objects, so most of them return failure until
 * discovery has reported the renderer and, where needed, the item's server. Library reads use a
 * ContentDirectoryClass cached on each Server and issue Browse or Search requests page by page;
 * they then patch namespace URIs in the returned DIDL-Lite text, parse it, and turn the objects
 * into LibraryContainer entries. Windows media sharing state is read and changed through
 * late-bound reflection on an interop assembly loaded by name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MediaController.Models;

using MediaController.Datasources;
using UPNPLib;
using UPNPAVTOOLKITlib;

using VelteVex.UPnP;

using IUPnPDevice = UPNPAVTOOLKITlib.IUPnPDevice;
using UPnPDevice = UPNPLib.UPnPDevice;
using IUPnPService = UPNPLib.IUPnPService;

namespace MediaController.Datasources
{
    /// <summary>
    /// Implements IDataProvider over the device dictionaries below, which the discovery callbacks,
    /// playback calls and library reads all share; none of this state is static, so each instance
    /// keeps its own devices and observers.
    /// </summary>
    public class MediaControllerDataProvider : IDataProvider
    {
        /// <summary>
        /// Receives the discovery events and the COM or system exceptions caught while browsing and
        /// searching.
        /// </summary>
        private ILog LogProvider;
        /// <summary>
        /// Servers reported by serverFinder, keyed by UniqueDeviceName; ServerAdded fills it,
        /// ServerRemoved and ReInit empty it, and Play, Pause and Stop need the item's server to be
        /// present here.
        /// </summary>
        private Dictionary<string, IUPnPDevice> ServerList = new Dictionary<string, IUPnPDevice>();
        /// <summary>
        /// Renderers that passed the service check in RendererAdded, keyed by UniqueDeviceName; a
        /// repeat announcement swaps in the newer device object under the same key.
        /// </summary>
        private Dictionary<string, IUPnPDevice> RendererList = new Dictionary<string, IUPnPDevice>();
        /// <summary>
        /// One RendererControl per renderer name, created lazily by Play, Pause, Stop, GetVolume,
        /// Seek, GetPlayState and GetCurrentTrackPosition. RendererRemoved detaches its events but
        /// leaves the entry; ReInit is the one place that empties it.
        /// </summary>
        private Dictionary<string, RendererControl> Controllers = new Dictionary<string, RendererControl>();

        /// <summary>
        /// Cap on RendererList: once 20 renderers are held, RendererAdded returns at once, even for
        /// a renderer already known, until one is removed.
        /// </summary>
        private int maxCount_DMR = 20;
        /// <summary>
        /// Same cap for ServerList: a 21st server announcement returns before any logging or
        /// observer notification.
        /// </summary>
        private int maxCount_DMS = 20;

        /// <summary>
        /// Observers told of device arrivals and departures; exposed as the live list through
        /// Observers.
        /// </summary>
        private List<IDataProviderCallback> _CallbackObservers = new List<IDataProviderCallback>();

        /// <summary>
        /// Separate finders for servers and renderers, so each kind of device is searched for and
        /// cancelled independently.
        /// </summary>
        private UPnPFinder serverFinder = new UPnPFinder();
        private UPnPFinder rendererFinder = new UPnPFinder();

        /// <summary>
        /// Stores the logger only; discovery starts when GetServers, GetRenderers or
        /// GetServersAndRenderers is called.
        /// </summary>
        public MediaControllerDataProvider(ILog logger)
        {
            LogProvider = logger;
        }

        /// <summary>
        /// Opens the Windows media sharing control panel by late binding: it loads the
        /// Interop.WMLSS assembly by name, creates WindowsMediaLibrarySharingServicesClass and
        /// invokes showShareMediaCPL. A missing type makes the FullName access throw
        /// NullReferenceException, which is a SystemException; every caught failure ends the call
        /// silently, so the panel may simply not appear.
        /// </summary>
        public void ShowMediaControlPanel()
        {
            try
            {
                Type UserMediaSharingType;
                object UserMediaSharing;

                System.Reflection.Assembly WMLSSAssembly = System.Reflection.Assembly.Load("Interop.WMLSS");
                // Assembly.Load throws rather than returning null when the assembly cannot be
                // found or loaded, so those cases reach the catches below.
                if (WMLSSAssembly != null)
                {
                    UserMediaSharingType = WMLSSAssembly.GetType("WMLSS.WindowsMediaLibrarySharingServicesClass");
                    UserMediaSharing     = WMLSSAssembly.CreateInstance(UserMediaSharingType.FullName);
                    // InvokeMethod with Public and Instance calls a public instance method; the
                    // argument array holds a single null parameter.
                    UserMediaSharingType.InvokeMember("showShareMediaCPL",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod, null,
                        UserMediaSharing, new object[] { null });
                }
            }
            catch (System.IO.FileNotFoundException e) {
            }
            catch (System.IO.FileLoadException e) {
            }
            catch (System.Security.SecurityException e) {
            }
            catch (System.SystemException e) {
            }
        }

        /// <summary>
        /// Turns home media sharing on or off. On a network that NetworkTypeHelper does not report
        /// as private it changes nothing and opens the control panel instead. Otherwise it writes
        /// the value to userHomeMediaSharingState and allowSharingToAllDevices, reads the state
        /// back, and opens the panel when it still differs, so a write that failed silently still
        /// leaves the user a way to change the setting.
        /// </summary>
        public void SetSharing(bool value)
        {
            if (!NetworkTypeHelper.IsNetworkPrivate()) {
                ShowMediaControlPanel();
                return;
            }

            try
            {
                Type UserMediaSharingType;
                object UserMediaSharing;

                System.Reflection.Assembly WMLSSAssembly = System.Reflection.Assembly.Load("Interop.WMLSS");
                if (WMLSSAssembly != null)
                {
                    UserMediaSharingType = WMLSSAssembly.GetType("WMLSS.WindowsMediaLibrarySharingServicesClass");
                    UserMediaSharing = WMLSSAssembly.CreateInstance(UserMediaSharingType.FullName);
                    // The two properties are written in order with SetProperty; if the first write
                    // throws, the second is not attempted and control passes to the catches below.
                    UserMediaSharingType.InvokeMember("userHomeMediaSharingState",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.SetProperty, null,
                        UserMediaSharing, new object[] { value });
                    UserMediaSharingType.InvokeMember("allowSharingToAllDevices",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.SetProperty, null,
                        UserMediaSharing, new object[] { value });
                }

            }
            catch (System.IO.FileNotFoundException e) {
            }
            catch (System.IO.FileLoadException e) {
            }
            catch (System.Security.SecurityException e) {
            }
            catch (System.SystemException e) {
            }
            catch (System.Reflection.TargetInvocationException e) { }

            // Example: SetSharing(true) whose writes were rejected leaves GetSharing returning
            // false, so the panel opens. GetSharing also returns false when the assembly fails to
            // load, so a failed load with value true takes the same path.
            if (GetSharing() != value)
            {
                ShowMediaControlPanel();
            }
        }

        /// <summary>
        /// Reads userHomeMediaSharingState through the same late-bound object. Returns false on a
        /// non-private network and when the load or invoke throws one of the caught exceptions, so
        /// false does not distinguish sharing being off from sharing being unavailable.
        /// </summary>
        public bool GetSharing() 
        {
            if (!NetworkTypeHelper.IsNetworkPrivate()) {
                return false;
            }

            try
            {
                Type UserMediaSharingType;
                object UserMediaSharing;

                System.Reflection.Assembly WMLSSAssembly = System.Reflection.Assembly.Load("Interop.WMLSS");
                if (WMLSSAssembly != null)
                {
                    UserMediaSharingType = WMLSSAssembly.GetType("WMLSS.WindowsMediaLibrarySharingServicesClass");
                    UserMediaSharing = WMLSSAssembly.CreateInstance(UserMediaSharingType.FullName);
                    // The property value comes back as object and is unboxed to bool.
                    return (bool)UserMediaSharingType.InvokeMember("userHomeMediaSharingState",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null,
                        UserMediaSharing, null);
                }

            }
            catch (System.IO.FileNotFoundException e) {
            }
            catch (System.IO.FileLoadException e) {
            }
            catch (System.Security.SecurityException e) {
            }
            catch (System.SystemException e)
            {
            }
            return false;
        }

        /// <summary>
        /// Reads userHomeMediaSharingLibraryName the same way and returns "Unknown" on any caught
        /// failure; unlike GetSharing, it makes no private-network check first.
        /// </summary>
        public string GetLibraryName() {
            try {
                Type UserMediaSharingType;
                object UserMediaSharing;

                System.Reflection.Assembly WMLSSAssembly = System.Reflection.Assembly.Load("Interop.WMLSS");
                if (WMLSSAssembly != null) {
                    UserMediaSharingType = WMLSSAssembly.GetType("WMLSS.WindowsMediaLibrarySharingServicesClass");
                    UserMediaSharing = WMLSSAssembly.CreateInstance(UserMediaSharingType.FullName);

                    // The cast passes a null property value through as null, so "Unknown" appears
                    // only when an exception was caught.
                    return (string)UserMediaSharingType.InvokeMember("userHomeMediaSharingLibraryName",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null,
                        UserMediaSharing, null);
                }

            }
            catch (System.IO.FileNotFoundException e) {
            }
            catch (System.IO.FileLoadException e) {
            }
            catch (System.Security.SecurityException e) {
            }
            catch (System.SystemException e) {
            }

            return "Unknown";
        }

        /// <summary>
        /// Creates the renderer's controller if needed. Play runs only when both the renderer and
        /// the item's server are currently discovered. Otherwise it returns an InvokeResult with
        /// code FAILED.
        /// </summary>
        public InvokeResult Play(Renderer renderer, PlayListItem item)
        {
            // Creating the controller before the lookups means later GetVolume or SetVolume calls
            // find it even when this Play fails the discovery checks.
            if (!Controllers.ContainsKey(renderer.UniqueDeviceName))
                Controllers.Add(renderer.UniqueDeviceName, new RendererControl(LogProvider, renderer));

           RendererControl rendererController = null;
           IUPnPDevice device = null;
           IUPnPDevice server = null;
            // All three lookups must succeed and they short-circuit, so device, server and
            // rendererController are filled only up to the first failed lookup. The server is
            // found through item.DataItem.Server, so an item from a server that ServerRemoved has
            // dropped cannot be played.
            if (RendererList.TryGetValue(renderer.UniqueDeviceName, out device)     &&
                ServerList.TryGetValue(item.DataItem.Server.UniqueDeviceName, out server) &&
                Controllers.TryGetValue(renderer.UniqueDeviceName, out rendererController))
            {
                // The renderer's IP address from the Renderer model is passed along with the
                // discovered device object.
                return rendererController.Play(device, renderer.IPAddress,
                                                server,
                                                item);
            }

            // No detail object is attached, so callers see only the FAILED code.
            return InvokeResult.GetNewInstance(InvokeResult.FAILED, null);
        }

        /// <summary>
        /// Pauses the item on the renderer. The renderer and the item's server must both be in the
        /// discovery lists; otherwise it returns false. The Controllers check in the condition
        /// always passes because of the lazy creation just above it.
        /// </summary>
        public bool Pause(Renderer renderer, PlayListItem item)
        {
            if (!Controllers.ContainsKey(renderer.UniqueDeviceName))
                Controllers.Add(renderer.UniqueDeviceName, new RendererControl(LogProvider, renderer));

            if (Controllers.ContainsKey(renderer.UniqueDeviceName) &&
                RendererList.ContainsKey(renderer.UniqueDeviceName) &&
                ServerList.ContainsKey(item.DataItem.Server.UniqueDeviceName))
            {
                RendererControl rendererController = Controllers[renderer.UniqueDeviceName];
                // The track position is queried before pausing; its return value is not used here.
                rendererController.GetCurrentTrackPosition(RendererList[renderer.UniqueDeviceName]);
                return rendererController.Pause(RendererList[renderer.UniqueDeviceName],
                                                ServerList[item.DataItem.Server.UniqueDeviceName],
                                                item);
            }
            return false;
        }

        /// <summary>
        /// Stops playback with the same steps as Pause: lazy controller creation first, then the
        /// renderer and the item's server must both be discovered, or the result is false.
        /// </summary>
        public bool Stop(Renderer renderer, PlayListItem item)
        {
            if (!Controllers.ContainsKey(renderer.UniqueDeviceName))
                Controllers.Add(renderer.UniqueDeviceName, new RendererControl(LogProvider, renderer));

            if (Controllers.ContainsKey(renderer.UniqueDeviceName) &&
                RendererList.ContainsKey(renderer.UniqueDeviceName) &&
                ServerList.ContainsKey(item.DataItem.Server.UniqueDeviceName))
            {
                RendererControl rendererController = Controllers[renderer.UniqueDeviceName];
                return rendererController.Stop(RendererList[renderer.UniqueDeviceName], 
                                               ServerList[item.DataItem.Server.UniqueDeviceName],
                                               item);
            }
            return false;
        }

        /// <summary>
        /// Unlike Pause or Seek, this creates no controller and does not consult RendererList.
        /// Volume can be set only after an earlier call created the controller, and the controller
        /// receives no device object.
        /// </summary>
        public bool SetVolume(Renderer renderer, double volume)
        {
            if (Controllers.ContainsKey(renderer.UniqueDeviceName)) {
                RendererControl rendererController = Controllers[renderer.UniqueDeviceName];
                return rendererController.SetVolume(volume);
            }
            return false;
        }

        /// <summary>
        /// Creates the controller if needed and asks it for the volume without checking
        /// RendererList, so a renderer that discovery never reported, or has since removed, still
        /// gets a controller and a query.
        /// </summary>
        public double GetVolume(Renderer renderer)
        {
            if (!Controllers.ContainsKey(renderer.UniqueDeviceName))
                Controllers.Add(renderer.UniqueDeviceName, new RendererControl(LogProvider, renderer));

            RendererControl rendererController = Controllers[renderer.UniqueDeviceName];
            return rendererController.GetVolume();
        }

        /// <summary>
        /// Like SetVolume, needs an existing controller and returns false without one.
        /// </summary>
        public bool SetMute(Renderer renderer, bool fMute)
        {
            if (Controllers.ContainsKey(renderer.UniqueDeviceName))
            {
                RendererControl rendererController = Controllers[renderer.UniqueDeviceName];
                return rendererController.SetMute(fMute);
            }
            return false;
        }

        /// <summary>
        /// Returns false, not null, when no controller exists yet, so callers cannot tell "not
        /// muted" from "no controller"; a null can only come from the controller's own GetMute.
        /// </summary>
        public bool? GetMute(Renderer renderer)
        {
            if (Controllers.ContainsKey(renderer.UniqueDeviceName))
            {
                RendererControl rendererController = Controllers[renderer.UniqueDeviceName];
                return rendererController.GetMute();
            }
            return false;
        }

        /// <summary>
        /// Seeks the renderer to the given position. The renderer must be discovered; no server or
        /// item is involved.
        /// </summary>
        public bool Seek(Renderer renderer, TimeSpan position)
        {
            if (!Controllers.ContainsKey(renderer.UniqueDeviceName))
                Controllers.Add(renderer.UniqueDeviceName, new RendererControl(LogProvider, renderer));

            if (Controllers.ContainsKey(renderer.UniqueDeviceName) &&
                RendererList.ContainsKey(renderer.UniqueDeviceName))
            {
                RendererControl rendererController = Controllers[renderer.UniqueDeviceName];
                return rendererController.Seek(RendererList[renderer.UniqueDeviceName], position);
            }
            return false;
        }

        /// <summary>
        /// Uses the same lazy creation as GetVolume; the controller answers without being given a
        /// device object.
        /// </summary>
        public PlayState GetPlayState(Renderer renderer)
        {
            if (!Controllers.ContainsKey(renderer.UniqueDeviceName))
                Controllers.Add(renderer.UniqueDeviceName, new RendererControl(LogProvider, renderer));

            RendererControl rendererController = Controllers[renderer.UniqueDeviceName];
            return rendererController.GetPlayState();
        }

        /// <summary>
        /// Returns the controller's position for the renderer, or a pair of TimeSpan.MinValue
        /// values when the renderer is not in RendererList, which callers can test for as a "no
        /// position" marker.
        /// </summary>
        public PlayListItemPosition GetCurrentTrackPosition(Renderer renderer)
        {
            // The indexer assignment, unlike the Add calls elsewhere, does not throw if the key
            // appears between the check and the store.
            lock (Controllers) {
                if (!Controllers.ContainsKey(renderer.UniqueDeviceName))
                    Controllers[renderer.UniqueDeviceName] = new RendererControl(LogProvider, renderer);
            }
            // RendererList is read under its own lock, and the controller used is the entry found
            // or created above.
            lock (RendererList)
            {
                if (RendererList.ContainsKey(renderer.UniqueDeviceName))
                {
                    RendererControl rendererController = Controllers[renderer.UniqueDeviceName];
                    return rendererController.GetCurrentTrackPosition(RendererList[renderer.UniqueDeviceName]);
                }
            }
            return new PlayListItemPosition(TimeSpan.MinValue, TimeSpan.MinValue);
        }
        
        /// <summary>
        /// Starts a UPnP search for MediaServer:1 devices; results arrive through ServerAdded and
        /// departures through ServerRemoved.
        /// </summary>
        public void GetServers()
        {
            const string serviceTypes = "urn:schemas-upnp-org:device:MediaServer:1";
            serverFinder.Find(serviceTypes, ServerAdded, ServerRemoved);
        }

        /// <summary>
        /// Starts the matching search for MediaRenderer:1 devices, reported through RendererAdded
        /// and RendererRemoved, which also filter them by service.
        /// </summary>
        public void GetRenderers()
        {
            const string serviceTypes = "urn:schemas-upnp-org:device:MediaRenderer:1";
            rendererFinder.Find(serviceTypes, RendererAdded, RendererRemoved);
       }

        /// <summary>
        /// Starts the server search first, then the renderer search.
        /// </summary>
        public void GetServersAndRenderers()
        {
            GetServers();
            GetRenderers();
        }

        /// <summary>
        /// Cancels every find that this finder started, whatever the type string.
        /// </summary>
        public void CancelFindServers()
        {
            // Passes the same type URN that GetServers searched for.
            const string serviceTypes = "urn:schemas-upnp-org:device:MediaServer:1";
            serverFinder.CancelFind(serviceTypes);
        }

        /// <summary>
        /// Cancels every find that this finder started, whatever the type string.
        /// </summary>
        public void CancelFindRenderers()
        {
            // Passes the same type URN that GetRenderers searched for.
            const string serviceTypes = "urn:schemas-upnp-org:device:MediaRenderer:1";
            rendererFinder.CancelFind(serviceTypes);
        }

        /// <summary>
        /// Cancels both searches; devices already in ServerList and RendererList stay there until
        /// ReInit or a removal callback takes them out.
        /// </summary>
        public void CancelFindServersAndRenderers() {

            CancelFindServers();
            CancelFindRenderers();
        }

        /// <summary>
        /// Returns the live list, not a copy: observers are added or removed by editing it
        /// directly, and the discovery callbacks iterate it with ForEach.
        /// </summary>
        public List<IDataProviderCallback> Observers
        {
            get
            {
                return _CallbackObservers;
            }
        }

        /// <summary>
        /// Returns the ContentDirectoryClass for a server and caches it on server.ContentDirectory
        /// after the first call. If Helper.IsDeviceAccessible reports the device unreachable, it
        /// reports the server as removed, which notifies observers, and returns null. The library
        /// methods below then fail inside their outer catch and return an empty list, zero or null.
        /// </summary>
        public ContentDirectoryClass GetContentDirectory(Server server)
        {
            if (!Helper.IsDeviceAccessible(server.InternalDevice)) {
                ReportServerRemoval(server);
                return null;
            }

            // The accessibility check comes before the cache, so a cached directory is not handed
            // out for a server that no longer answers.
            if (server.ContentDirectory != null)
                return server.ContentDirectory;

            ContentDirectoryClass dir = null;
            // The COM object is always created and initialised on the application's dispatcher
            // thread: directly when already on it, otherwise through a synchronous
            // Dispatcher.Invoke that blocks this thread until the UI thread has run the lambda.
            if (Application.Current.Dispatcher.CheckAccess())
            {
                dir = new ContentDirectoryClass();
                dir.Init(server.InternalDevice);
            }
            else
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    dir = new ContentDirectoryClass();
                    dir.Init(server.InternalDevice);
                }));
            }

            // The assignment stores the directory on the server and yields it as the return value.
            return server.ContentDirectory = dir;
        }

        /// <summary>
        /// Fetches only the first direct child of lc (start 0, count 1) and returns it as a
        /// LibraryContainer. It returns null when lc is not a container, when the reply is empty or
        /// the validator rejects that child, and when a system exception occurs.
        /// </summary>
        [System.STAThread()]
        public LibraryContainer GetContainerFirstItem(Server server, LibraryContainer lc)
        {
            if (!lc.IsContainer)
                return null;

            ContentDirectoryClass dir = null;
            try
            {
                dir = GetContentDirectory(server);
                string result = "";
                uint updateId = 0;
                uint nCount = 0, nTotal = 0;
                try
                {
                    // The filter asks for album, title, class, artist and album art URI, plus
                    // object and parent IDs.
                    string filter = "upnp:album,dc:title,upnp:class,upnp:artist,upnp:albumArtURI,id,parentID";
                    // Browse calls that lock the same Server object run one at a time for that
                    // server.
                    lock (server)
                    {
                        dir.Browse(lc.ID, "BrowseDirectChildren", filter, 0, 1, "", ref result,
                            ref updateId, ref nCount, ref nTotal);
                    }
                }
                catch (COMException e1)
                {
                    // A COM failure is logged and processing continues with result still empty.
                    LogProvider.WriteEvent("GetContainerFirstItem", e1);
                    int errorCode = e1.ErrorCode;
                }

                // The guard on the trailing-slash form is needed because Replace would otherwise
                // turn an already correct "…/DIDL-Lite/" into "…/DIDL-Lite//". The check covers
                // the whole reply, so a reply containing both forms is left as it is.
                if (result.Contains("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite") &&
                   !result.Contains("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/"))
                {
                    result = result.Replace("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite",
                        "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/");
                }

                // Same rewrite for the upnp metadata namespace: a declaration ending in
                // metadata-1-0/upnp" becomes metadata-1-0/upnp/".
                if (result.Contains("urn:schemas-upnp-org:metadata-1-0/upnp") &&
                   !result.Contains("urn:schemas-upnp-org:metadata-1-0/upnp/"))
                {
                    result = result.Replace("urn:schemas-upnp-org:metadata-1-0/upnp",
                        "urn:schemas-upnp-org:metadata-1-0/upnp/");
                }

                // Same rewrite for the Dublin Core namespace: purl.org/dc/elements/1.1 gains its
                // trailing slash.
                if (result.Contains("purl.org/dc/elements/1.1") &&
                   !result.Contains("purl.org/dc/elements/1.1/"))
                {
                    result = result.Replace("purl.org/dc/elements/1.1",
                        "purl.org/dc/elements/1.1/");
                }

                // The patched DIDL-Lite text is parsed into a collection of objects, which the
                // loop below walks in reply order.
                UPnPObjectCollectionClass objs = new UPnPObjectCollectionClass();
                objs.Init(result);
                foreach (IUPnPObject o in objs)
                {
                    string title = o.Title;
                    if (!o.Container)
                    {
                        Resolution resolution = null;
                        int j = 0;
                        while ((resolution = ResolutionHelper.LoadFromObject(o, j)) != null
                            && resolution.Duration != TimeSpan.Zero)
                        {
                            // Progressive lookup
                            j++;
                        }
                    }

                    // Only a child accepted by the server's ContainerValidator is returned. The
                    // request asked for one object, so a rejected first child normally yields null
                    // rather than the next child. Class flags here use exact class names; for
                    // example, "object.item.audioItem" alone does not set IsMusicTrack, while the
                    // lc overload of GetContainers tests by prefix.
                    if (ContainerValidator.FromServer(server.InternalDevice).IsValid(o.Id))
                        return new LibraryContainer()
                        {
                            Server = server,
                            InternalObject = o,
                            IsContainer = o.Container,
                            Name = title,
                            ID = o.Id,
                            ArtUri = o.GetPropertyString("upnp:albumArtURI", 0),
                            Detail = o.GetPropertyString("upnp:album", 0),
                            Artist = o.GetPropertyString("upnp:artist", 0),
                            IsMusicAlbum = (o.Class.Equals("object.container.album.musicAlbum")),
                            IsPhotoAlbum = (o.Class.Equals("object.container.album.photoAlbum")),
                            IsMusicTrack = (o.Class.Equals("object.item.audioItem.musicTrack")),
                            IsPictureTrack = (o.Class.Equals("object.item.imageItem.photo")),
                            IsVideoTrack = (o.Class.Equals("object.item.videoItem.video") || o.Class.Equals("object.item.videoItem") || o.Class.Equals("object.item.videoItem.videoBroadcast")),
                        };
                } // foreach
            }
            catch (SystemException e2)
            {
                // Any SystemException, including one raised when the directory is null, is logged
                // and the method returns null.
                LogProvider.WriteEvent("GetContainerFirstItem", e2);
            }

            return null;
        }

        /// <summary>
        /// Lists the top-level containers under the root object "0", ten per Browse request, marks
        /// each one IsTopLevel and returns them sorted by Name. Only the server, object, container
        /// flag, name and ID are filled in. On a COM error the pages already gathered are kept and
        /// still sorted; any other SystemException returns the partial list unsorted.
        /// </summary>
        [System.STAThread()]
        public List<LibraryContainer> GetContainers(Server server)
        {
            List<LibraryContainer> l = new List<LibraryContainer>();

            ContentDirectoryClass dir = null;
            try
            {
                dir = GetContentDirectory(server);
                string result = "";
                uint updateId = 0;
                uint nCount = 0, nTotal = 0;
                uint index = 0;
                while (true)
                {
                    try
                    {
                        // Each request starts at index and asks for at most 10 children of the
                        // root object.
                        dir.Browse("0", "BrowseDirectChildren", "upnp:class EQU \"object.container\"", index, 10,
                            "", ref result, ref nCount, ref nTotal, ref updateId);
                    }
                    catch (COMException e1)
                    {
                        LogProvider.WriteEvent("GetContainers", e1);
                        int errorCode = e1.ErrorCode;
                        break;
                    }

                    // The loop ends only on an empty page or a COM error. Example with 23 root
                    // containers: pages of 10, 10 and 3 move index to 23, and a fourth request
                    // that returns nothing ends the loop.
                    if (nCount == 0)
                        break;

                    index += nCount;

                    // When the reply uses the dlna: prefix but declares no dlna namespace, the
                    // declaration is inserted right after the upnp declaration. This happens only
                    // where that declaration appears exactly as xmlns:upnp="…/upnp/" with double
                    // quotes. This check runs before the upnp slash rewrite below, so a
                    // declaration still missing its slash receives no dlna declaration.
                    if (result.Contains("dlna:dlnaManaged") &&
                        !result.Contains("xmlns:dlna="))
                    {
                        result = result.Replace("xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\"",
                            "xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\" xmlns:dlna=\"urn:schemas-upnp-org:metadata-1-5/dlna/\"");
                    }

                    if (result.Contains("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite") &&
                       !result.Contains("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/"))
                    {
                        result = result.Replace("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite",
                            "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/");
                    }

                    if (result.Contains("urn:schemas-upnp-org:metadata-1-0/upnp") &&
                       !result.Contains("urn:schemas-upnp-org:metadata-1-0/upnp/"))
                    {
                        result = result.Replace("urn:schemas-upnp-org:metadata-1-0/upnp",
                            "urn:schemas-upnp-org:metadata-1-0/upnp/");
                    }

                    if (result.Contains("purl.org/dc/elements/1.1") &&
                       !result.Contains("purl.org/dc/elements/1.1/"))
                    {
                        result = result.Replace("purl.org/dc/elements/1.1",
                            "purl.org/dc/elements/1.1/");
                    }
                    
                    UPnPObjectCollectionClass objs = new UPnPObjectCollectionClass();
                    objs.Init(result);
                    foreach (IUPnPObject o in objs)
                    {
                        if (ContainerValidator.FromServer(server.InternalDevice).IsValid(o.Id))
                            l.Add(new LibraryContainer()
                            {
                                Server = server,
                                InternalObject = o,
                                IsTopLevel = true,
                                IsContainer = o.Container,
                                Name = o.Title,
                                ID = o.Id,
                            });
                    }
                    // Each page's parsed collection is released as a COM object as soon as its
                    // entries are copied, instead of waiting for garbage collection.
                    if (Marshal.IsComObject(objs))
                        Marshal.ReleaseComObject(objs);
                } // while (true)

                // Sorted by Name with string.CompareTo, which compares by the current culture.
                l.Sort(delegate(LibraryContainer a, LibraryContainer b)
                {
                    return a.Name.CompareTo(b.Name);
                });
            }
            catch (SystemException e2)
            {
                LogProvider.WriteEvent("GetContainers", e2);
            }

            return l;
        }

        /// <summary>
        /// Lists all direct children of lc, 200 per Browse request, with album, artist, art and
        /// class flags, and returns them sorted by Name. It returns an empty list without any
        /// request when lc is not a container.
        /// </summary>
        [System.STAThread()]
        public List<LibraryContainer> GetContainers(Server server, LibraryContainer lc)
        {
            List<LibraryContainer> l = new List<LibraryContainer>();
            if (!lc.IsContainer)
                return l;

            int count = 0;

            ContentDirectoryClass dir = null;
            try
            {
                dir = GetContentDirectory(server);
                string result = "";
                uint updateId = 0;
                uint nCount = 0, nTotal = 0;
                uint index = 0;
                while (true)
                {
                    try
                    {
                        string filter = "upnp:album,dc:title,upnp:class,upnp:artist,upnp:albumArtURI,id,parentID";
                        lock (server)
                        {
                            // Each page starts at index, and the list grows until a page comes
                            // back empty. For example, 450 children take requests at 0, 200 and
                            // 400, then one more at 450 that returns none.
                            dir.Browse(lc.ID, "BrowseDirectChildren", filter, index, 200, "", ref result, ref nCount, ref nTotal,
                                ref updateId);
                        }
                    }
                    catch (COMException e1)
                    {
                        LogProvider.WriteEvent("GetContainers", e1);
                        int errorCode = e1.ErrorCode;

                        break;
                    }

                    if (nCount == 0)
                        break;

                    // index advances by the number of objects actually returned, which may be
                    // fewer than 200.
                    index += nCount;

                    if (result.Contains("dlna:dlnaManaged") && !result.Contains("xmlns:dlna="))
                    {
                        result = result.Replace("xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\"",
                            "xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\" xmlns:dlna=\"urn:schemas-upnp-org:metadata-1-5/dlna/\"");
                    }

                    if (result.Contains("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite") &&
                       !result.Contains("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/"))
                    {
                        result = result.Replace("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite",
                            "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/");
                    }

                    if (result.Contains("urn:schemas-upnp-org:metadata-1-0/upnp") &&
                       !result.Contains("urn:schemas-upnp-org:metadata-1-0/upnp/"))
                    {
                        result = result.Replace("urn:schemas-upnp-org:metadata-1-0/upnp",
                            "urn:schemas-upnp-org:metadata-1-0/upnp/");
                    }

                    if (result.Contains("purl.org/dc/elements/1.1") &&
                       !result.Contains("purl.org/dc/elements/1.1/"))
                    {
                        result = result.Replace("purl.org/dc/elements/1.1",
                            "purl.org/dc/elements/1.1/");
                    }

                    count += result.Length;

                    UPnPObjectCollectionClass objs = new UPnPObjectCollectionClass();
                    objs.Init(result);
                    foreach (IUPnPObject o in objs)
                    {
                        string title = o.Title;
                        if (!o.Container)
                        {
                            Resolution resolution = null;
                            int j = 0;
                            while ((resolution = ResolutionHelper.LoadFromObject(o, j)) != null &&
                                    ((!resolution.Protocol.StartsWith("http") || resolution.Duration != TimeSpan.Zero)))
                            {
                                // Progressive lookup
                                j++;
                            }
                        }

                        // The validator's ContainerInfo for this object feeds IsPhotoAlbum: a
                        // storageFolder counts as a photo album unless info.IsTop is set, and
                        // info.IsAlbum sets the flag for any class.
                        ContainerInfo info = ContainerValidator.FromServer(server.InternalDevice).GetContainer(o.Id);
                        // Item flags here test class prefixes. Both "object.item.audioItem" and
                        // "object.item.audioItem.musicTrack" set IsMusicTrack, any imageItem or
                        // videoItem subclass sets the picture or video flag, and playlistContainer
                        // objects get IsMusicPlayList.
                        if (ContainerValidator.FromServer(server.InternalDevice).IsValid(o.Id))
                            l.Add(new LibraryContainer()
                            {
                                Server = server,
                                InternalObject = o,
                                IsContainer = o.Container,
                                Name = title,
                                ID = o.Id,
                                ArtUri = o.GetPropertyString("upnp:albumArtURI", 0),
                                Detail = o.GetPropertyString("upnp:album", 0),
                                Artist = o.GetPropertyString("upnp:artist", 0),
                                IsMusicAlbum = (o.Class.Equals("object.container.album.musicAlbum")),
                                IsPhotoAlbum = (o.Class.Equals("object.container.album.photoAlbum")) | (o.Class.Equals("object.container.storageFolder") && !info.IsTop) | info.IsAlbum,
                                IsMusicTrack = (o.Class.StartsWith("object.item.audioItem")),
                                IsMusicPlayList = (o.Class.Equals("object.container.playlistContainer")),
                                IsPictureTrack = (o.Class.StartsWith("object.item.imageItem")),
                                IsVideoTrack = (o.Class.StartsWith("object.item.videoItem")),
                            });
                    }
                }

                // The whole list is sorted after the last page, so the result is ordered by name
                // across all pages rather than in server order.
                l.Sort(delegate(LibraryContainer a, LibraryContainer b)
                {
                    return a.Name.CompareTo(b.Name);
                });
            }
            catch (SystemException e2)
            {
                LogProvider.WriteEvent("GetContainers", e2);
            }

            return l;
        }

        /// <summary>
        /// Searches under lc, 200 results per request. The field searched depends on the
        /// container's SearchKey: album, artist, or by default title. The search text goes into
        /// the quotes with its backslashes and quotes escaped.
        /// </summary>
        [System.STAThread()]
        public List<LibraryContainer> GetContainers(Server server, LibraryContainer lc, string searchText)
        {
            // Returns an empty list without any request when lc is not a container.
            List<LibraryContainer> l = new List<LibraryContainer>();
            if (!lc.IsContainer)
                return l;

            ContentDirectoryClass dir = null;
            try
            {
                dir = GetContentDirectory(server);
                string result = "";
                searchText = DLNAHelper.EscapeSearchText(searchText);
                string searchExpression = String.Format("dc:title contains \"{0}\"", searchText);
                // The SearchKey comes from the validator's record for lc, and any value other than
                // Album or Artist keeps the title search. Example: searchText abc with key Artist
                // gives upnp:artist contains "abc".
                ContainerInfo info = ContainerValidator.FromServer(server.InternalDevice).GetContainer(lc.ID);
                switch (info.SearchKey)
                {
                    case "Album":
                        searchExpression = String.Format("upnp:album contains \"{0}\"", searchText);
                        break;
                    case "Artist":
                        searchExpression = String.Format("upnp:artist contains \"{0}\"", searchText);
                        break;
                }

                uint updateId = 0;
                uint nCount = 0, nTotal = 0, index = 0;
                while (true)
                {
                    // On the first pass nTotal is 0, so the check is skipped; after that the loop
                    // stops once index reaches the server's total. Example: 450 matches arrive as
                    // 200, 200 and 50, index reaches 450, and the loop ends without a fourth
                    // request.
                    if (nTotal > 0 && index >= nTotal) break;
                    try
                    {
                        // Two container IDs are searched under a different ID: "12" is searched
                        // under "13", and "C" under "B". Every other container is searched under
                        // its own ID.
                        if (lc.ID.Equals("12"))
                        {
                            // "*" requests all properties; 200 is the page size.
                            dir.Search(lc == null ? "0" : "13", searchExpression, "*", index, 200, "", ref result,
                                ref nCount, ref nTotal, ref updateId);
                        }
                        else if (lc.ID.Equals("C"))
                        {
                            dir.Search(lc == null ? "0" : "B", searchExpression, "*", index, 200, "", ref result,
                                ref nCount, ref nTotal, ref updateId);
                        }
                        else
                        {
                            dir.Search(lc == null ? "0" : lc.ID, searchExpression, "*", index, 200, "", ref result,
                                ref nCount, ref nTotal, ref updateId);
                        }

                    }
                    catch (COMException e1)
                    {
                        LogProvider.WriteEvent("GetContainers", e1);
                        int errorCode = e1.ErrorCode;
                        break;
                    }

                    // A server that reports no total still ends the loop with an empty page.
                    if (nCount == 0)
                        break;

                    index += nCount;

                    if (result.Contains("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite") &&
                       !result.Contains("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/"))
                    {
                        result = result.Replace("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite",
                            "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/");
                    }

                    if (result.Contains("urn:schemas-upnp-org:metadata-1-0/upnp") &&
                       !result.Contains("urn:schemas-upnp-org:metadata-1-0/upnp/"))
                    {
                        result = result.Replace("urn:schemas-upnp-org:metadata-1-0/upnp",
                            "urn:schemas-upnp-org:metadata-1-0/upnp/");
                    }

                    if (result.Contains("purl.org/dc/elements/1.1") &&
                       !result.Contains("purl.org/dc/elements/1.1/"))
                    {
                        result = result.Replace("purl.org/dc/elements/1.1",
                            "purl.org/dc/elements/1.1/");
                    }

                    UPnPObjectCollectionClass objs = new UPnPObjectCollectionClass();
                    objs.Init(result);
                    foreach (IUPnPObject o in objs)
                    {
                        string title = o.Title;
                        if (!o.Container)
                        {
                            Resolution resolution = null;
                            int j = 0;
                            while ((resolution = ResolutionHelper.LoadFromObject(o, j)) != null
                                && resolution.Duration != TimeSpan.Zero)
                            {
                                // Progressive lookup
                                j++;
                            }
                        }

                        // Flags use exact class names, as in GetContainerFirstItem, and
                        // IsPhotoAlbum and IsMusicPlayList are not assigned here.
                        if (ContainerValidator.FromServer(server.InternalDevice).IsValid(o.Id))
                            l.Add(new LibraryContainer()
                            {
                                Server = server,
                                InternalObject = o,
                                IsContainer = o.Container,
                                Name = title,
                                ID = o.Id,
                                ArtUri = o.GetPropertyString("upnp:albumArtURI", 0),
                                Detail = o.GetPropertyString("upnp:album", 0),
                                Artist = o.GetPropertyString("upnp:artist", 0),
                                IsMusicAlbum = (o.Class.Equals("object.container.album.musicAlbum")),
                                IsMusicTrack = (o.Class.Equals("object.item.audioItem.musicTrack")),
                                IsPictureTrack = (o.Class.Equals("object.item.imageItem.photo")),
                                IsVideoTrack = (o.Class.Equals("object.item.videoItem.video") || o.Class.Equals("object.item.videoItem") || o.Class.Equals("object.item.videoItem.videoBroadcast")),
                            });
                    }
                }

                // Sorted by name once all pages are in.
                l.Sort(delegate(LibraryContainer a, LibraryContainer b)
                {
                    return a.Name.CompareTo(b.Name);
                });
            }
            catch (SystemException e2)
            {
                LogProvider.WriteEvent("GetContainers", e2);
            }

            return l;
        }

        /// <summary>
        /// Returns lc's child count as the TotalMatches value of a one-item Browse, or 0 when lc is
        /// not a container or anything throws. The number comes from the server's reply rather than
        /// from parsed objects, so it includes children the validator would reject.
        /// </summary>
        [System.STAThread()]
        public uint GetContainerItemsCount(Server server, LibraryContainer lc)
        {
            if (!lc.IsContainer)
                return 0;

            ContentDirectoryClass dir = null;
            try
            {
                dir = GetContentDirectory(server);
                string result = "";
                uint updateId = 0;
                uint nCount = 0, nTotal = 0;
                try
                {
                    string filter = "";
                    lock (server)
                    {
                        dir.Browse(lc.ID, "BrowseDirectChildren", filter, 0, 1, "", ref result,
                            ref nCount, ref nTotal, ref updateId);
                        // Returning inside the lock releases it. A COM error skips this return, is
                        // logged, and leads to 0.
                        return nTotal;
                    }
                }
                catch (COMException e1)
                {
                    LogProvider.WriteEvent("GetContainerFirstItem", e1);
                    int errorCode = e1.ErrorCode;
                }
            }
            catch
            {
               
            }
            return 0;
        }

        /// <summary>
        /// Counts search matches under lc by requesting one result and returning the server's
        /// TotalMatches. The expression and container ID come from DLNAHelper rather than from the
        /// inline SearchKey switch used by the search listing methods. The result is 0 when lc is
        /// not a container or the search fails.
        /// </summary>
        [System.STAThread()]
        public uint GetContainerItemsCount(Server server, LibraryContainer lc, string searchText)
        {
            if (!lc.IsContainer)
                return 0;

            ContentDirectoryClass dir = null;
            try
            {
                dir = GetContentDirectory(server);
                string result = "";
                ContainerInfo info = ContainerValidator.FromServer(server.InternalDevice).GetContainer(lc.ID);
                string searchExpression = DLNAHelper.CustomizeExpressionForSearch(searchText, info);
                string containerId = DLNAHelper.CustomizeLibraryContainerIdForSearch(lc.ID);

                uint updateId = 0;
                uint nCount = 0, totalMatches = 0;
                try
                {
                    // Only totalMatches is used; the single returned object in result is
                    // discarded.
                    dir.Search(lc == null ? "0" : containerId, searchExpression, "*", 0, 1, "", ref result,
                        ref nCount, ref totalMatches, ref updateId);
                    return totalMatches;
                }
                catch (COMException e1)
                {
                    LogProvider.WriteEvent("GetContainers", e1);
                    int errorCode = e1.ErrorCode;
                }
            }
            catch (SystemException e2)
            {
                LogProvider.WriteEvent("GetContainers", e2);
            }

            return 0;
        }

        /// <summary>
        /// Fetches requestCount direct children of lc starting at startIndex, issuing further
        /// Browse requests when the server returns fewer than asked, and returns them sorted by
        /// Name. A COM error returns what was gathered so far, unsorted.
        /// </summary>
        [System.STAThread()]
        public List<LibraryContainer> GetContainersInPage(Server server, LibraryContainer lc, uint startIndex, uint requestCount)
        {
            List<LibraryContainer> l = new List<LibraryContainer>();
            if (!lc.IsContainer)
                return l;

            int count = 0;

            ContentDirectoryClass dir = null;
            try
            {
                dir = GetContentDirectory(server);

                bool fFinished = false;
                while(!fFinished)
                {
                    // Counters and result are reset on each pass, so every reply is parsed on its
                    // own.
                    uint nCount = 0, nTotal = 0;
                    uint updateId = 0;
                    string strResult = "";
                    try
                    {
                        string filter = "upnp:album,dc:title,upnp:class,upnp:artist,upnp:albumArtURI,id,parentID";
                        lock (server)
                        {
                            dir.Browse(lc.ID, "BrowseDirectChildren", filter,
                                       startIndex, requestCount, "", ref strResult, ref nCount, ref nTotal,
                                       ref updateId);
                        }
                    }
                    catch (COMException e1)
                    {
                        LogProvider.WriteEvent("GetContainers", e1);
                        int errorCode = e1.ErrorCode;
                        return l;
                    }

                    // An empty reply ends the loop, and what was gathered is still sorted.
                    if (nCount == 0)
                        break;

                    // The request is complete once a reply covers the remaining count; otherwise
                    // the window moves forward. Example: startIndex 40 and requestCount 50 with a
                    // reply of 30 leave startIndex 70 and requestCount 20, and a following reply
                    // of 20 finishes.
                    if (nCount >= requestCount)
                    {
                        fFinished = true;
                    }
                    else
                    {
                        startIndex += nCount;
                        requestCount -= nCount;
                    }

                    if (strResult.Contains("dlna:dlnaManaged") && !strResult.Contains("xmlns:dlna="))
                    {
                        strResult = strResult.Replace("xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\"",
                            "xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\" xmlns:dlna=\"urn:schemas-upnp-org:metadata-1-5/dlna/\"");
                    }

                    if (strResult.Contains("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite") &&
                       !strResult.Contains("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/"))
                    {
                        strResult = strResult.Replace("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite",
                            "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/");
                    }

                    if (strResult.Contains("urn:schemas-upnp-org:metadata-1-0/upnp") &&
                       !strResult.Contains("urn:schemas-upnp-org:metadata-1-0/upnp/"))
                    {
                        strResult = strResult.Replace("urn:schemas-upnp-org:metadata-1-0/upnp",
                            "urn:schemas-upnp-org:metadata-1-0/upnp/");
                    }

                    if (strResult.Contains("purl.org/dc/elements/1.1") &&
                       !strResult.Contains("purl.org/dc/elements/1.1/"))
                    {
                        strResult = strResult.Replace("purl.org/dc/elements/1.1",
                            "purl.org/dc/elements/1.1/");
                    }

                    count += strResult.Length;

                    UPnPObjectCollectionClass objs = new UPnPObjectCollectionClass();
                    objs.Init(strResult);
                    foreach (IUPnPObject o in objs)
                    {
                        string title = o.Title;
                        if (!o.Container)
                        {
                            Resolution resolution = null;
                            int j = 0;
                            while ((resolution = ResolutionHelper.LoadFromObject(o, j)) != null &&
                                    ((!resolution.Protocol.StartsWith("http") || resolution.Duration != TimeSpan.Zero)))
                            {
                                // Progressive lookup
                                j++;
                            }
                        }

                        // Same class-flag rules as the non-paged lc overload: prefixes for items
                        // and validator info for photo albums.
                        ContainerInfo info = ContainerValidator.FromServer(server.InternalDevice).GetContainer(o.Id);
                        if (ContainerValidator.FromServer(server.InternalDevice).IsValid(o.Id))
                            l.Add(new LibraryContainer()
                            {
                                Server = server,
                                InternalObject = o,
                                IsContainer = o.Container,
                                Name = title,
                                ID = o.Id,
                                ArtUri = o.GetPropertyString("upnp:albumArtURI", 0),
                                Detail = o.GetPropertyString("upnp:album", 0),
                                Artist = o.GetPropertyString("upnp:artist", 0),
                                IsMusicAlbum = (o.Class.Equals("object.container.album.musicAlbum")),
                                IsPhotoAlbum = (o.Class.Equals("object.container.album.photoAlbum")) | (o.Class.Equals("object.container.storageFolder") && !info.IsTop) | info.IsAlbum,
                                IsMusicTrack = (o.Class.StartsWith("object.item.audioItem")),
                                IsMusicPlayList = (o.Class.Equals("object.container.playlistContainer")),
                                IsPictureTrack = (o.Class.StartsWith("object.item.imageItem")),
                                IsVideoTrack = (o.Class.StartsWith("object.item.videoItem")),
                            });
                    }
                } //While Loop

                // Sorting happens per call, so names are ordered within the returned page only;
                // consecutive pages are not merged in name order.
                l.Sort(delegate(LibraryContainer a, LibraryContainer b)
                {
                    return a.Name.CompareTo(b.Name);
                });
            }
            catch (SystemException e2)
            {
                LogProvider.WriteEvent("GetContainers", e2);
            }

            return l;
        }

        /// <summary>
        /// Pages through search results under lc: starting at startIndex it gathers up to
        /// requestCount matches, repeating the Search when a reply is short, and sorts them by
        /// Name. The expression and the substitutions for "12" and "C" follow the non-paged search
        /// overload.
        /// </summary>
        [System.STAThread()]
        public List<LibraryContainer> GetContainersInPage(Server server, LibraryContainer lc, string searchText, uint startIndex, uint requestCount)
        {
            List<LibraryContainer> l = new List<LibraryContainer>();
            if (!lc.IsContainer)
                return l;

            ContentDirectoryClass dir = null;
            try
            {
                dir = GetContentDirectory(server);

                string strResult = "";
                searchText = DLNAHelper.EscapeSearchText(searchText);
                string searchExpression = String.Format("dc:title contains \"{0}\"", searchText);
                ContainerInfo info = ContainerValidator.FromServer(server.InternalDevice).GetContainer(lc.ID);
                switch(info.SearchKey)
                {
                    case "Album":
                        searchExpression = String.Format("upnp:album contains \"{0}\"", searchText);
                        break;
                    case "Artist":
                        searchExpression = String.Format("upnp:artist contains \"{0}\"", searchText);
                        break;
                }

                bool fFinished = false;

                while (!fFinished)
                {
                    // totalMatches is reset on each pass and taken from the latest reply.
                    uint nCount = 0, totalMatches = 0;
                    uint updateId = 0;
                    try
                    {
                        if (lc.ID.Equals("12"))
                        {
                            dir.Search(lc == null ? "0" : "13", searchExpression, "*", startIndex, requestCount, "",
                                ref strResult, ref nCount, ref totalMatches, ref updateId);
                        }
                        else if (lc.ID.Equals("C"))
                        {
                            dir.Search(lc == null ? "0" : "B", searchExpression, "*", startIndex, requestCount, "",
                                ref strResult, ref nCount, ref totalMatches, ref updateId);
                        }
                        else
                        {
                            dir.Search(lc == null ? "0" : lc.ID, searchExpression, "*", startIndex, requestCount, "",
                                ref strResult, ref nCount, ref totalMatches, ref updateId);
                        }

                    }
                    catch (COMException e1)
                    {
                        // After a logged COM error nCount is still 0, so the check below returns
                        // the partial list without sorting.
                        LogProvider.WriteEvent("GetContainers", e1);
                        int errorCode = e1.ErrorCode;
                    }
                
                    // An empty reply returns at once and skips the sort, so entries from earlier
                    // passes come back in server order.
                    if (nCount == 0)
                        return l;

                    startIndex += nCount;
                    requestCount -= nCount;
                    // Stops when the start reaches the server's total or the window is filled.
                    // Example: startIndex 0, requestCount 50 and 30 total matches; one reply of 30
                    // moves startIndex to 30, which equals totalMatches, so the loop ends.
                    if (startIndex >= totalMatches || requestCount == 0)
                        fFinished = true;

                    if (strResult.Contains("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite") &&
                       !strResult.Contains("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/"))
                    {
                        strResult = strResult.Replace("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite",
                            "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/");
                    }

                    if (strResult.Contains("urn:schemas-upnp-org:metadata-1-0/upnp") &&
                       !strResult.Contains("urn:schemas-upnp-org:metadata-1-0/upnp/"))
                    {
                        strResult = strResult.Replace("urn:schemas-upnp-org:metadata-1-0/upnp",
                            "urn:schemas-upnp-org:metadata-1-0/upnp/");
                    }

                    if (strResult.Contains("purl.org/dc/elements/1.1") &&
                       !strResult.Contains("purl.org/dc/elements/1.1/"))
                    {
                        strResult = strResult.Replace("purl.org/dc/elements/1.1",
                            "purl.org/dc/elements/1.1/");
                    }

                    UPnPObjectCollectionClass objs = new UPnPObjectCollectionClass();
                    objs.Init(strResult);
                    foreach (IUPnPObject o in objs)
                    {
                        string title = o.Title;
                        if (!o.Container)
                        {
                            Resolution resolution = null;
                            int j = 0;
                            while ((resolution = ResolutionHelper.LoadFromObject(o, j)) != null
                                && resolution.Duration != TimeSpan.Zero)
                            {
                                // Progressive lookup
                                j++;
                            }
                        }

                        // Exact class names decide the flags here, as in the non-paged search
                        // overload.
                        if (ContainerValidator.FromServer(server.InternalDevice).IsValid(o.Id))
                            l.Add(new LibraryContainer()
                            {
                                Server = server,
                                InternalObject = o,
                                IsContainer = o.Container,
                                Name = title,
                                ID = o.Id,
                                ArtUri = o.GetPropertyString("upnp:albumArtURI", 0),
                                Detail = o.GetPropertyString("upnp:album", 0),
                                Artist = o.GetPropertyString("upnp:artist", 0),
                                IsMusicAlbum = (o.Class.Equals("object.container.album.musicAlbum")),
                                IsMusicTrack = (o.Class.Equals("object.item.audioItem.musicTrack")),
                                IsPictureTrack = (o.Class.Equals("object.item.imageItem.photo")),
                                IsVideoTrack = (o.Class.Equals("object.item.videoItem.video") || o.Class.Equals("object.item.videoItem") || o.Class.Equals("object.item.videoItem.videoBroadcast")),
                            });
                    }
                } // while

                // Sorted by name once the page is complete.
                l.Sort(delegate(LibraryContainer a, LibraryContainer b)
                {
                    return a.Name.CompareTo(b.Name);
                });
            }
            catch (SystemException e2)
            {
                LogProvider.WriteEvent("GetContainers", e2);
            }

            return l;
        }
        private int SortContainerByName(LibraryContainer a, LibraryContainer b)
        {
            return a.Name.CompareTo(b.Name);
        }

        /// <summary>
        /// Treats the renderer as gone through the same path as a find callback, passing 0 as the
        /// find data. Its events are detached, it leaves RendererList, and observers are told.
        /// </summary>
        public void ReportRendererRemoval(Renderer renderer)
        {
            RendererRemoved(0, renderer.UniqueDeviceName);
        }

        /// <summary>
        /// Same for a server: it leaves ServerList and observers receive ServerRemoved;
        /// GetContentDirectory calls this when a device stops answering.
        /// </summary>
        public void ReportServerRemoval(Server server)
        {
            ServerRemoved(0, server.UniqueDeviceName);
        }

        /// <summary>
        /// Reattaches the controller's events only when a controller exists and the renderer is
        /// still in RendererList.
        /// </summary>
        public void ReattachEvents(Renderer renderer, Server server)
        {
            if (Controllers.ContainsKey(renderer.UniqueDeviceName) &&
                RendererList.ContainsKey(renderer.UniqueDeviceName))
            {
                RendererControl rendererController = Controllers[renderer.UniqueDeviceName];
                rendererController.ReattachEvents();
            }
        }

        /// <summary>
        /// Detaches a controller's events without requiring the renderer to be discovered; the
        /// controller stays in Controllers so it can be reattached later.
        /// </summary>
        public void DeAttachEvents(Renderer renderer, Server server)
        {
            if (Controllers.ContainsKey(renderer.UniqueDeviceName))
            {
                RendererControl rendererController = Controllers[renderer.UniqueDeviceName];
                rendererController.DetachEvent();
            }
        }

        /// <summary>
        /// Forgets all discovered devices and controllers, detaching every controller's events
        /// before the dictionary is cleared. Observers are not notified and the finders are not
        /// cancelled here, so later find callbacks can fill the lists again.
        /// </summary>
        public void ReInit() {

            ServerList.Clear();
            RendererList.Clear();

            foreach (KeyValuePair<string, RendererControl> rendererControl in Controllers)
            {
                rendererControl.Value.DetachEvent();
            } 

            Controllers.Clear();
        }

        /// <summary>
        /// Find callback for servers. It ignores the call when ServerList already holds
        /// maxCount_DMS entries or the device is null, and ignores a repeat announcement of a known
        /// name, keeping the first device object. A new server is stored and wrapped in a Server
        /// built from the device's name, description and the IP address of the interface identified
        /// by pIntf. That Server is then passed to every observer.
        /// </summary>
        public void ServerAdded(int lFindData, UPnPDevice pDevice, ref Guid pIntf)
        {
            if (ServerList.Count >= maxCount_DMS)
             return;

            if (pDevice != null)
            {
                LogProvider.WriteEvent("ServerAdded {0}, {1}", pDevice.UniqueDeviceName, pDevice.FriendlyName);
                if (!ServerList.ContainsKey(pDevice.UniqueDeviceName))
                {
                    // The server is stored before observers run, so an observer can use it at once
                    // through Play or GetContentDirectory.
                    ServerList.Add(pDevice.UniqueDeviceName, pDevice as IUPnPDevice);

                    // The Server receives this provider as its constructor argument, and its
                    // display name goes through Helper.FormatFriendlyName.
                    Server theServer = new Server(this)
                    {
                        InternalDevice = (IUPnPDevice) pDevice,
                        UniqueDeviceName = pDevice.UniqueDeviceName,
                        Name = Helper.FormatFriendlyName(pDevice.FriendlyName),
                        Description = pDevice.Description,
                        IPAddress = Helper.GetIPAddressForInterface(pIntf)
                    };

                    //  Notify the observers !
                    Observers.ForEach
                        (o => o.ServerAdded(theServer));
                }
            }
        }

        /// <summary>
        /// Removes the server by name and notifies observers with a Server that carries only the
        /// name. An unknown name leaves ServerList unchanged but still triggers the notification.
        /// </summary>
        public void ServerRemoved(int lFindData, string bstrUDN)
        {
            LogProvider.WriteEvent("ServerRemoved {0}", bstrUDN);
            ServerList.Remove(bstrUDN);

            Server theServer = new Server(this);
            theServer.UniqueDeviceName = bstrUDN;

            // Observers are called synchronously on the calling thread, in list order.
            Observers.ForEach
                (o => o.ServerRemoved(theServer));
        }

        /// <summary>
        /// Find callback for renderers. A known name just has its stored device object replaced,
        /// with no logging or notification. A new device is accepted only if it offers
        /// AVTransport:1, RenderingControl:1 and ConnectionManager:1; it is then stored, and a
        /// Renderer with its name, model and interface IP goes to each observer. SystemExceptions
        /// raised while reading the device are swallowed, so such a renderer is skipped silently.
        /// </summary>
        public void RendererAdded(int lFindData, UPnPDevice pDevice, ref Guid pIntf)
        {
            if (RendererList.Count >= maxCount_DMR)
                return;

            if (pDevice == null) 
                return;

            // remove first in case it exists
            if (RendererList.ContainsKey(pDevice.UniqueDeviceName))
            {
                // Remove followed by Add replaces the value under an existing key; because this
                // runs before the service check, a repeat announcement is never checked again.
                RendererList.Remove(pDevice.UniqueDeviceName);
                RendererList.Add(pDevice.UniqueDeviceName, pDevice as IUPnPDevice);
                return;
            }

            try
            {
                if (pDevice != null)
                {
                    LogProvider.WriteEvent("RendererAdded {0}, {1}", pDevice.UniqueDeviceName, pDevice.FriendlyName);

                    bool fValid = false;
                    // A device listing no services stays invalid. Each flag is set on its own, so
                    // the services may appear in any order, but versions other than :1 do not
                    // count.
                    if (pDevice.Services.Count > 0)
                    {
                        bool fAVTransport = false, fRenderingControl = false, fConnectionMgr = false;
                        foreach (IUPnPService pService in pDevice.Services)
                        {
                            if (pService.ServiceTypeIdentifier.Equals("urn:schemas-upnp-org:service:AVTransport:1"))
                                fAVTransport = true;
                            if (pService.ServiceTypeIdentifier.Equals("urn:schemas-upnp-org:service:RenderingControl:1"))
                                fRenderingControl = true;
                            if (pService.ServiceTypeIdentifier.Equals("urn:schemas-upnp-org:service:ConnectionManager:1"))
                                fConnectionMgr = true;
                        }
                        fValid = (fAVTransport & fRenderingControl & fConnectionMgr);
                    }

                    if (RendererList.Count >= maxCount_DMR)
                        return;

                    if (fValid == true && !RendererList.ContainsKey(pDevice.UniqueDeviceName))
                    {
                        RendererList.Add(pDevice.UniqueDeviceName, pDevice as IUPnPDevice);

                        // Description and ModelName both take the device's model name, and the
                        // friendly name is used as given, without the FormatFriendlyName step
                        // applied to servers.
                        Renderer theRenderer = new Renderer()
                        {
                            UniqueDeviceName = pDevice.UniqueDeviceName,
                            Name = pDevice.FriendlyName,
                            Description = pDevice.ModelName,
                            ModelName = pDevice.ModelName,
                            ModelNumber = pDevice.ModelNumber,
                            IPAddress = Helper.GetIPAddressForInterface(pIntf)
                        };

                        //  Notify the observers !
                        Observers.ForEach
                            (o => o.RendererAdded(theRenderer));
                    }
                }
            }
            catch (SystemException) { }
        }

        /// <summary>
        /// Detaches the controller's events but keeps the controller, so a renderer that reappears
        /// reuses it; it then drops the device and tells observers with a Renderer holding only the
        /// name. Observers are notified even for a name that was never in RendererList.
        /// </summary>
        public void RendererRemoved(int lFindData, string bstrUDN)
        {
            LogProvider.WriteEvent("RendererRemoved {0}", bstrUDN);
            if (Controllers.ContainsKey(bstrUDN)) {
                RendererControl rendererController = Controllers[bstrUDN];
                rendererController.DetachEvent();
            }
            RendererList.Remove(bstrUDN);

            Renderer theRenderer = new Renderer()
            {
                UniqueDeviceName = bstrUDN,
            };

            Observers.ForEach
                (o => o.RendererRemoved(theRenderer));
        }
    }
}
