/*
 * Presents library items as a lazily built tree of view models and loads their cover art in the
 * background. Reading Icon returns a placeholder and pushes a weak reference onto a shared stack.
 * One static thread drains that stack, re-initialises a content directory on the UI dispatcher
 * whenever the server device changes, and starts a separate thread per image. Each image thread
 * downloads under its own dispatcher loop, freezes the bitmap and hands it to the UI thread.
 * NumItems counts instances constructed and not yet finalized.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using UPNPAVTOOLKITlib;
using MediaController.Commands;
using MediaController.Models;

namespace MediaController.ViewModels
{
    public class LibraryContainerViewModel : ViewModelBase
    {
        /// <summary>
        /// Changed with Interlocked because the decrement runs on the finalizer thread while
        /// constructors run elsewhere.
        /// </summary>
        public static int NumItems = 0;

        static List<WeakReference> imgUpdates = new List<WeakReference>();
        static AutoResetEvent imgUpdateEvent = new AutoResetEvent(false);
        static object imgUpdateLock = new object();

        /// <summary>
        /// Last in, first out, so the most recently requested icon is fetched first. Weak
        /// references let a queued view model still be collected; such entries are skipped.
        /// </summary>
        static Stack<TypedWeakReference<LibraryContainerViewModel>> pendingImageUpdates = new Stack<TypedWeakReference<LibraryContainerViewModel>>();
        /// <summary>
        /// Auto-reset, so several Set calls before the thread wakes collapse into one wake-up; the
        /// thread therefore drains the whole stack each time it wakes.
        /// </summary>
        static AutoResetEvent evtImageUpdate;
        static AutoResetEvent evtImageLoaded = new AutoResetEvent(false);
        static Thread thImageUpdate;
        private LibraryContainer _LibraryContainer;
        private ObservableCollection<LibraryContainerViewModel> _Children;
        /// <summary>
        /// Null until Icon is first read, then the placeholder, then the downloaded image.
        /// </summary>
        BitmapImage img;

        public LibraryContainer ItemData
        {
            get
            {
                return _LibraryContainer;
            }
        }

        public string Name
        {
            get
            {
                return _LibraryContainer.Name;
            }
        }

        public string Detail
        {
            get
            {
                return _LibraryContainer.Detail;
            }
        }

        public string Artist
        {
            get
            {
                return _LibraryContainer.Artist;
            }
        }

        public bool IsContainer
        {
            get
            {
                return _LibraryContainer.IsContainer;
            }
        }

        public bool IsMusicAlbum
        {
            get
            {
                return _LibraryContainer.IsMusicAlbum;
            }
        }

        public bool IsPhotoAlbum
        {
            get
            {
                return _LibraryContainer.IsPhotoAlbum;
            }
        }

        public bool IsMusicPlayList
        {
            get
            {
                return _LibraryContainer.IsMusicPlayList;
            }
        }

        public bool IsMusicTrack
        {
            get
            {
                return _LibraryContainer.IsMusicTrack;
            }
        }

        public bool IsPictureTrack
        {
            get
            {
                return _LibraryContainer.IsPictureTrack;
            }
        }

        public bool IsVideoTrack
        {
            get
            {
                return _LibraryContainer.IsVideoTrack;
            }
        }

        private ObservableCollection<LibraryContainerViewModel> LoadChildren()
        {
            ObservableCollection<LibraryContainerViewModel> coll = new ObservableCollection<LibraryContainerViewModel>();
            foreach (LibraryContainer container in _LibraryContainer.Children)
            {
                coll.Add(new LibraryContainerViewModel(container));
            }
            return coll;
        }

        /// <summary>
        /// Built from the container's full child list on first read and cached until Refresh.
        /// </summary>
        public ObservableCollection<LibraryContainerViewModel> Children
        {
            get
            {
                if (_Children == null)
                {
                    _Children = LoadChildren();
                }
                return _Children;
            }
        }

        /// <summary>
        /// Shares its cache with Children: once either has filled it, later calls return that
        /// collection whatever the arguments. For example, ChildrenInPage(0, 20) followed by
        /// ChildrenInPage(20, 20) gives the first page both times until Refresh.
        /// </summary>
        public ObservableCollection<LibraryContainerViewModel> ChildrenInPage(uint startIndex, uint requestedCount)
        {
            if (_Children == null)
            {
                _Children = LoadChildrenInPage(startIndex, requestedCount);
            }
            return _Children;
        }

        private ObservableCollection<LibraryContainerViewModel> LoadChildrenInPage(uint startIndex, uint requestedCount)
        {
            ObservableCollection<LibraryContainerViewModel> coll = new ObservableCollection<LibraryContainerViewModel>();

            ObservableCollection<LibraryContainer> children = _LibraryContainer.ChildrenInPage(startIndex, requestedCount);
            foreach (LibraryContainer container in children)
            {
                coll.Add(new LibraryContainerViewModel(container));
            }
            return coll;
        }

        public uint ChildrenCount
        {
            get
            {
                return _LibraryContainer.ChildrenCount;
            }
        }

        public Visibility IsContainerItem
        {
            get
            {
                if (_LibraryContainer.IsContainer)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        public Visibility IsMediaItem
        {
            get
            {
                if (_LibraryContainer.IsTopLevel || _LibraryContainer.IsContainer)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        public LibraryContainerViewModel(LibraryContainer	libraryContainer)
        {
            _LibraryContainer = libraryContainer;
            Interlocked.Increment(ref NumItems);
        }

        /// <summary>
        /// Runs once before the type is first used, so the single loader thread already exists when
        /// any Icon is read.
        /// </summary>
        static LibraryContainerViewModel()
        {
            // Created before the thread starts, so an Icon read can signal it at once.
            evtImageUpdate = new System.Threading.AutoResetEvent(false);
            thImageUpdate = new System.Threading.Thread(ImageUpdateProcessingThread);
            thImageUpdate.Start();
        }

        /// <summary>
        /// Clearing before dropping the reference empties the old collection for any view still
        /// bound to it; the next Children read reloads from the refreshed container.
        /// </summary>
        public void Refresh()
        {
            if (_Children != null)
            {
                _Children.Clear();
            }
            _Children = null;
            _LibraryContainer.Refresh();
        }

        ~LibraryContainerViewModel()
        {
            Interlocked.Decrement(ref NumItems);
        }

        /// <summary>
        /// Only the first read queues a load, since img is no longer null afterwards; an item whose
        /// request is dropped keeps the placeholder.
        /// </summary>
        public BitmapImage Icon
        {
            get
            {
                if (img == null)
                {
                    img = GenericSingleton<Global>.Current.NoArtImg;
                    lock (pendingImageUpdates)
                    {
                        pendingImageUpdates.Push(new TypedWeakReference<LibraryContainerViewModel>(this));
                    }
                    evtImageUpdate.Set();
                }
                return img;
            }
        }

        public static void ProcessArtUpdates()
        {
            imgUpdateEvent.Set();
        }

        /// <summary>
        /// Raised on the image's worker thread. Freezing makes the bitmap usable from the UI
        /// thread, and Invoke blocks until the UI thread has swapped the icon at ContextIdle
        /// priority. The worker's dispatcher is then shut down, so Dispatcher.Run in
        /// LoadSingleBitmap returns and the thread ends.
        /// </summary>
        private void OnImageUpdated(object sender, EventArgs e)
        {
            BitmapImage newImage = sender as BitmapImage;
            newImage.Freeze();
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                img = newImage;
                OnPropertyChanged("Icon");
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
            evtImageLoaded.Set();
        }

        static void ImageUpdateProcessingThread()
        {
            System.Threading.Thread.CurrentThread.IsBackground = true;
            System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;
            // Kept across passes: the content directory is rebuilt only when a request's server
            // device differs from the last one handled.
            ContentDirectoryClass dir = null;
            IUPnPDevice internalDevice = null;
            while (true)
            {
                // Any exception ends the current pass without stopping the loop; the thread then
                // signals itself, so the requests still queued are served.
                try
                {
                    if (!evtImageUpdate.WaitOne())
                        break;
                    lock (pendingImageUpdates)
                    {
                        if (pendingImageUpdates.Count == 0)
                            continue;
                    }
                    while (true)
                    {
                        Action action = null;

                        {
                            TypedWeakReference<LibraryContainerViewModel> weakReference;
                            LibraryContainerViewModel lc = null;
                            lock (pendingImageUpdates)
                            {
                                if (pendingImageUpdates.Count == 0)
                                    break;
                                weakReference = pendingImageUpdates.Pop();
                                if (!weakReference.IsAlive)
                                    continue;
                                lc = weakReference.Target;
                                // Collected since the IsAlive check.
                                if (lc == null)
                                    continue;
                            }

                            if (internalDevice != lc._LibraryContainer.Server.InternalDevice)
                            {
                                // An unreachable server drops every queued request. internalDevice
                                // is left unchanged, so a later request for the same device is
                                // checked again.
                                if (!Helper.IsDeviceAccessible(lc._LibraryContainer.Server.InternalDevice))
                                {
                                    CancelPendingUpdates();
                                    break;
                                }

                                // Invoke blocks, so the directory is initialised on the UI thread
                                // before any image for this device is started.
                                System.Windows.Application.Current.Dispatcher.Invoke(action ?? (action = () =>
                                {
                                    dir = new ContentDirectoryClass();
                                    dir.Init(lc._LibraryContainer.Server.InternalDevice);
                                }));
                                internalDevice = lc._LibraryContainer.Server.InternalDevice;
                            }

                            // Items with no art URI keep the placeholder; each other item gets its
                            // own lowest-priority thread, so downloads run side by side.
                            if (!string.IsNullOrEmpty(lc._LibraryContainer.ArtUri))
                            {
                                Thread worker = new Thread(new ParameterizedThreadStart(LoadSingleBitmap));
                                worker.Priority = ThreadPriority.Lowest;
                                worker.Start(lc);
                            }
                        }

                    }
                }
                catch
                {
                    evtImageUpdate.Set();
                }
            }
        }

        /// <summary>
        /// Runs on its own thread so the image's download events are delivered through that
        /// thread's dispatcher loop.
        /// </summary>
        private static void LoadSingleBitmap(object lcObj)
        {
            System.Threading.Thread.CurrentThread.IsBackground = true;
            LibraryContainerViewModel lc = lcObj as LibraryContainerViewModel;
            BitmapImage finalImage = new BitmapImage();
            finalImage.BeginInit();
            string artUri = lc._LibraryContainer.ArtUri;

            // Appends a tick-count query value so each request has a distinct URL: "/art/7.jpg"
            // becomes "/art/7.jpg?dummy=1234", and "/art?id=7" becomes "/art?id=7&dummy=1234".
            if (artUri.Contains("?"))
            {
                artUri += "&dummy=" + Environment.TickCount.ToString();
            }
            else
            {
                artUri += "?dummy=" + Environment.TickCount.ToString();
            }

            if (!artUri.StartsWith(Uri.UriSchemeHttp))
            {
                artUri = Uri.UriSchemeHttp + "://" + lc._LibraryContainer.Server.IPAddress.ToString() + artUri;
            }

            Uri uri;
            // A malformed art URI keeps the placeholder.
            if (!Uri.TryCreate(artUri, UriKind.Absolute, out uri))
            {
                return;
            }
            // Setting UriSource and ending initialisation start the download, so the handlers are
            // attached before EndInit to catch its outcome.
            finalImage.UriSource = uri;
            finalImage.DownloadCompleted += lc.OnImageUpdated;
            // A failed download or decode shuts the loop down too, so the thread exits.
            finalImage.DownloadFailed += (s, e) => System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
            finalImage.DecodeFailed += (s, e) => System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
            finalImage.EndInit();
            // Pumps this thread's messages until OnImageUpdated or a failure handler shuts the
            // dispatcher down, which lets the thread end.
            System.Windows.Threading.Dispatcher.Run();
        }

        /// <summary>
        /// Reset discards a wake-up not yet consumed, and clearing drops every queued request. The
        /// affected items keep the placeholder and are not queued again, because their img is
        /// already set.
        /// </summary>
        public static void CancelPendingUpdates()
        {
            evtImageUpdate.Reset();
            lock (pendingImageUpdates)
            {
                pendingImageUpdates.Clear();
            }
        }
    }

    /// <summary>
    /// A typed view of a WeakReference: for reference types, Target casts the base value to T and
    /// is null once the object has been collected. It is declared with new, so code holding it as a
    /// plain WeakReference gets the untyped property.
    /// </summary>
    public class TypedWeakReference<T> : WeakReference
    {
        public TypedWeakReference(T obj) : base(obj) { }

        new public T Target
        {
            get
            {
                return (T)base.Target;
            }
            set
            {
                base.Target = value;
            }
        }
    }
}
