/*
 * Backs the main window. It builds the data provider, registers itself as its observer and starts
 * discovery, then keeps the server and renderer lists in step through the added and removed
 * callbacks, matching devices by unique device name. Library browsing is a stack of levels held in
 * three parallel stacks of crumbs, containers and item pages, which PushLevel and PopLevel always
 * change together. Selecting a server, opening a container, searching and clicking a crumb all
 * work by pushing or popping levels and then raising Library, so the view rebinds to the top page.
 * The no-network, no-server and no-renderer panels are computed on each read and refreshed through
 * UpdatePanels after every change that can alter them.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Input;
using MediaController.Commands;
using MediaController.Datasources;
using MediaController.Models;

namespace MediaController.ViewModels
{
    /// <summary>
    /// The main window's view model: discovers servers and renderers through the data provider,
    /// browses and searches the chosen server's library along a breadcrumb trail, and shows errors,
    /// settings and media sharing.
    /// </summary>
    public class MainViewModel : ViewModelBase, IDataProviderCallback
    {
        private readonly IDataProvider _dataProvider;
        private readonly ObservableCollection<ServerViewModel> _servers = new ObservableCollection<ServerViewModel>();
        private readonly ObservableCollection<RendererViewModel> _renderers = new ObservableCollection<RendererViewModel>();
        private readonly SettingsViewModel _settings = new SettingsViewModel();

        // One entry per library level: its crumb, the container shown (none for a server's top
        // level) and the items listed.
        private readonly CustomStack<BreadCrumbViewModel> _breadCrumbs = new CustomStack<BreadCrumbViewModel>();
        private readonly CustomStack<LibraryContainer> _containers = new CustomStack<LibraryContainer>();
        /// <summary>
        /// Library always reads the top of this stack, so it is null while no level is pushed.
        /// </summary>
        private readonly CustomStack<ObservableCollection<LibraryContainerViewModel>> _pages = new CustomStack<ObservableCollection<LibraryContainerViewModel>>();

        private ServerViewModel _selectedServer;
        private InformationErrorViewModel _error;
        private ErrorViewModel _exceptionError;
        private Visibility _isDrag = Visibility.Hidden;
        private DelegateCommand<LibraryContainerViewModel> _openCommand;
        private DelegateCommand<BreadCrumbViewModel> _breadCrumbCommand;
        private DelegateCommand _searchCommand;
        private DelegateCommand _connectCommand;
        private DelegateCommand _showSettingsCommand;

        public MainViewModel()
        {
            ILog log = Global.Current.LogProvider;
            _dataProvider = new MediaControllerDataProviderWithLog(log, new MediaControllerDataProvider(log));
            // Registered before discovery starts, so servers and renderers found during
            // GetServersAndRenderers already reach the Added callbacks.
            _dataProvider.Observers.Add(this);
            // The event is raised off the UI thread, so the panel refresh is posted to the
            // dispatcher. The handler is never removed.
            NetworkChange.NetworkAvailabilityChanged += (s, e) =>
                Application.Current.Dispatcher.BeginInvoke(new Action(UpdatePanels));
            _dataProvider.GetServersAndRenderers();
        }

        #region Properties

        public ObservableCollection<ServerViewModel> Servers
        {
            get { return _servers; }
        }

        public ObservableCollection<RendererViewModel> Renderers
        {
            get { return _renderers; }
        }

        /// <summary>
        /// Choosing a server shows its top-level containers.
        /// </summary>
        public ServerViewModel SelectedServer
        {
            get { return _selectedServer; }
            set
            {
                if (_selectedServer != value)
                {
                    _selectedServer = value;
                    // Every level of the previous server is popped first, so the stacks hold only
                    // the new server's trail. Choosing null leaves them empty and Library null.
                    while (_breadCrumbs.CurrentItem != null)
                    {
                        PopLevel();
                    }
                    if (value != null)
                    {
                        // The server's level has a null container, which OnSearch takes to mean
                        // the server's root. Reading value.Containers here loads the top
                        // containers the first time that server is selected.
                        PushLevel(new BreadCrumbViewModel { Name = value.Name, UniqueDeviceName = value.ItemData.UniqueDeviceName }, null, value.Containers);
                    }
                    OnPropertyChanged("SelectedServer");
                    OnPropertyChanged("Library");
                }
            }
        }

        public ObservableCollection<BreadCrumbViewModel> BreadCrumbs
        {
            get { return _breadCrumbs.List; }
        }

        public ObservableCollection<LibraryContainerViewModel> Library
        {
            get { return _pages.CurrentItem; }
        }

        public string SearchText { get; set; }

        public SettingsViewModel Settings
        {
            get { return _settings; }
        }

        public InformationErrorViewModel Error
        {
            get { return _error; }
        }

        public ErrorViewModel ExceptionError
        {
            get { return _exceptionError; }
        }

        /// <summary>
        /// Set when the user presses on a library item; a drag may start only while it is set.
        /// </summary>
        public bool BeginDrag { get; set; }

        public Visibility IsDrag
        {
            get { return _isDrag; }
            set
            {
                if (_isDrag != value)
                {
                    _isDrag = value;
                    OnPropertyChanged("IsDrag");
                }
            }
        }

        public Visibility NoNetworkVisible
        {
            // Read fresh on every get; the view sees a change only when UpdatePanels raises the
            // property.
            get { return NetworkInterface.GetIsNetworkAvailable() ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Visibility NoServersVisible
        {
            // Example: with the network up and no servers, the no-servers panel shows. With the
            // network down, only the no-network panel shows, because both list panels collapse.
            get { return NetworkInterface.GetIsNetworkAvailable() && _servers.Count == 0 ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility NoRenderersVisible
        {
            get { return NetworkInterface.GetIsNetworkAvailable() && _renderers.Count == 0 ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool IsSharing
        {
            // Read from and written to the data provider on each access; nothing is cached here.
            get { return _dataProvider.GetSharing(); }
            set
            {
                _dataProvider.SetSharing(value);
                OnPropertyChanged("IsSharing");
            }
        }

        public string LibraryName
        {
            get { return _dataProvider.GetLibraryName(); }
        }

        #endregion

        #region Commands

        public ICommand OpenCommand
        {
            get
            {
                // Each command is made on first read, and the same instance is returned
                // afterwards.
                if (_openCommand == null)
                {
                    _openCommand = new DelegateCommand<LibraryContainerViewModel>(OnOpen);
                }
                return _openCommand;
            }
        }

        public ICommand BreadCrumbCommand
        {
            get
            {
                if (_breadCrumbCommand == null)
                {
                    _breadCrumbCommand = new DelegateCommand<BreadCrumbViewModel>(OnBreadCrumb);
                }
                return _breadCrumbCommand;
            }
        }

        public ICommand SearchCommand
        {
            get
            {
                if (_searchCommand == null)
                {
                    _searchCommand = new DelegateCommand(OnSearch);
                }
                return _searchCommand;
            }
        }

        public ICommand ConnectCommand
        {
            get
            {
                if (_connectCommand == null)
                {
                    _connectCommand = new DelegateCommand(OnConnect);
                }
                return _connectCommand;
            }
        }

        public ICommand ShowSettingsCommand
        {
            get
            {
                if (_showSettingsCommand == null)
                {
                    _showSettingsCommand = new DelegateCommand(() => _settings.SettingsVisible = Visibility.Visible);
                }
                return _showSettingsCommand;
            }
        }

        /// <summary>
        /// Opening a container shows its children one level down.
        /// </summary>
        private void OnOpen(LibraryContainerViewModel item)
        {
            // Null and non-container items are ignored. _selectedServer must be set here, because
            // the crumb takes its device name.
            if (item != null && item.IsContainer)
            {
                // The item's data becomes this level's container, so a search made at this level
                // searches inside it.
                PushLevel(new BreadCrumbViewModel { Name = item.Name, UniqueDeviceName = _selectedServer.ItemData.UniqueDeviceName }, item.ItemData, item.Children);
                OnPropertyChanged("Library");
            }
        }

        /// <summary>
        /// Goes back up to the level of the crumb.
        /// </summary>
        private void OnBreadCrumb(BreadCrumbViewModel crumb)
        {
            // Pops until the clicked crumb is on top. A crumb that is not in the trail pops every
            // level and empties all three stacks.
            while (_breadCrumbs.CurrentItem != null && _breadCrumbs.CurrentItem != crumb)
            {
                PopLevel();
            }
            OnPropertyChanged("Library");
        }

        /// <summary>
        /// Searches the container shown (the server's root at its top level); the results replace
        /// earlier results as one level under it.
        /// </summary>
        private void OnSearch()
        {
            // Does nothing without a selected server or with an empty search text.
            if (_selectedServer == null || string.IsNullOrEmpty(SearchText))
            {
                return;
            }
            // An earlier result level is popped first, so a repeated search replaces it instead of
            // stacking, and the new search runs in the container beneath it.
            if (_breadCrumbs.CurrentItem is SearchResultBreadCrumbViewModel)
            {
                PopLevel();
            }
            Server server = _selectedServer.ItemData;
            // At the server's top level the container entry is null, so a container with id "0",
            // the root, is made for the search.
            LibraryContainer container = _containers.CurrentItem ?? new LibraryContainer { Server = server, ID = "0", IsContainer = true };
            var results = new ObservableCollection<LibraryContainerViewModel>(
                _dataProvider.GetContainers(server, container, SearchText).Select(c => new LibraryContainerViewModel(c)));
            // The crumb is a SearchResultBreadCrumbViewModel so the next search can recognise it
            // and pop it; it is named after the search text.
            PushLevel(new SearchResultBreadCrumbViewModel { Name = SearchText, UniqueDeviceName = server.UniqueDeviceName }, container, results);
            OnPropertyChanged("Library");
        }

        private void OnConnect()
        {
            // The lists are not cleared here; servers and renderers found again are dropped by the
            // name checks in the Added callbacks.
            _dataProvider.ReInit();
            _dataProvider.GetServersAndRenderers();
            UpdatePanels();
        }

        #endregion

        /// <summary>
        /// The three stacks are always pushed and popped together, so they keep the same depth and
        /// each depth holds one level's crumb, container and page.
        /// </summary>
        private void PushLevel(BreadCrumbViewModel crumb, LibraryContainer container, ObservableCollection<LibraryContainerViewModel> items)
        {
            _breadCrumbs.Push(crumb);
            _containers.Push(container);
            _pages.Push(items);
        }

        private void PopLevel()
        {
            _breadCrumbs.Pop();
            _containers.Pop();
            _pages.Pop();
        }

        private void UpdatePanels()
        {
            OnPropertyChanged("NoNetworkVisible");
            OnPropertyChanged("NoServersVisible");
            OnPropertyChanged("NoRenderersVisible");
        }

        /// <summary>
        /// Shows a short notice for the failure.
        /// </summary>
        public void SetError(StandardError eCode)
        {
            // The previous notice is disposed before it is replaced.
            if (_error != null)
            {
                _error.Dispose();
            }
            // The message is looked up in the global resources under "Error" followed by the
            // code's name, so a code named X uses the key ErrorX. A missing key gives a null
            // message.
            _error = new InformationErrorViewModel(Global.Current.Resources["Error" + eCode] as string);
            OnPropertyChanged("Error");
        }

        /// <summary>
        /// Shows the exception until the user presses OK.
        /// </summary>
        public void ShowException(Exception e)
        {
            // Each call replaces the shown exception; the old view model is not disposed, unlike
            // Error.
            _exceptionError = new ErrorViewModel(e);
            OnPropertyChanged("ExceptionError");
        }

        /// <summary>
        /// On exit every renderer stops its timers.
        /// </summary>
        public void StopAllTimers()
        {
            foreach (RendererViewModel renderer in _renderers)
            {
                renderer.StopAllTimer();
            }
        }

        #region IDataProviderCallback

        public void ServerAdded(Server server)
        {
            // A server whose unique device name is already listed, ignoring case, is skipped, so
            // repeated announcements add it only once.
            if (FindServer(server) == null)
            {
                _servers.Add(new ServerViewModel(_dataProvider, server));
                UpdatePanels();
            }
        }

        /// <summary>
        /// The server's items leave every renderer's playlist.
        /// </summary>
        public void ServerRemoved(Server server)
        {
            ServerViewModel removed = FindServer(server);
            if (removed != null)
            {
                // Every renderer's playlist loses this server's media before the server leaves the
                // list.
                foreach (RendererViewModel renderer in _renderers)
                {
                    renderer.RemoveServerMedia(removed);
                }
                if (_selectedServer == removed)
                {
                    // Clearing the selection through the property pops this server's browsing
                    // levels and raises Library.
                    SelectedServer = null;
                }
                _servers.Remove(removed);
                UpdatePanels();
            }
        }

        public void RendererAdded(Renderer renderer)
        {
            if (FindRenderer(renderer) == null)
            {
                _renderers.Add(new RendererViewModel(_dataProvider, this, renderer));
                UpdatePanels();
            }
        }

        public void RendererRemoved(Renderer renderer)
        {
            RendererViewModel removed = FindRenderer(renderer);
            if (removed != null)
            {
                // Timers are stopped and the view model disposed before it leaves the list.
                removed.StopAllTimer();
                removed.Dispose();
                _renderers.Remove(removed);
                UpdatePanels();
            }
        }

        private ServerViewModel FindServer(Server server)
        {
            // Compares unique device names ignoring case, as FindRenderer does for renderers.
            return _servers.FirstOrDefault(s => s.ItemData.UniqueDeviceName.Equals(server.UniqueDeviceName, StringComparison.OrdinalIgnoreCase));
        }

        private RendererViewModel FindRenderer(Renderer renderer)
        {
            return _renderers.FirstOrDefault(r => r.UniqueDeviceName.Equals(renderer.UniqueDeviceName, StringComparison.OrdinalIgnoreCase));
        }

        #endregion
    }
}
