/*
 * Wraps a discovered server for the server list and provides its top-level library entries. On the
 * first read of Containers it asks the data provider and wraps each entry in a
 * LibraryContainerViewModel. The collection is kept afterwards, so later reads, including each
 * reselection of the server, show the same items without asking the server again.
 */
using System.Collections.ObjectModel;
using System.Linq;
using MediaController.Datasources;
using MediaController.Models;

namespace MediaController.ViewModels
{
    /// <summary>
    /// A media server in the server list, with its top-level containers for browsing.
    /// </summary>
    public class ServerViewModel : ViewModelBase
    {
        private readonly IDataProvider _dataProvider;
        private readonly Server _server;
        private ObservableCollection<LibraryContainerViewModel> _containers;

        public ServerViewModel(IDataProvider dataProvider, Server server)
        {
            _dataProvider = dataProvider;
            _server = server;
        }

        public Server ItemData
        {
            get { return _server; }
        }

        public string Name
        {
            get { return _server.Name; }
        }

        /// <summary>
        /// Loaded on first read.
        /// </summary>
        public ObservableCollection<LibraryContainerViewModel> Containers
        {
            get
            {
                // Filled only once; the provider call runs on whichever thread first reads the
                // property.
                if (_containers == null)
                {
                    _containers = new ObservableCollection<LibraryContainerViewModel>(
                        _dataProvider.GetContainers(_server).Select(c => new LibraryContainerViewModel(c)));
                }
                return _containers;
            }
        }
    }
}
