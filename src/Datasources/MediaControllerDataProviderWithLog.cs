/*
 * Wraps another IDataProvider and forwards each member to it, writing a log entry ahead of most
 * calls so that discovery, browsing, playback and sharing requests can be traced. The logger and
 * the wrapped provider come in through the constructor and are kept in readonly fields. No other
 * state is held, and results from the inner provider are returned unchanged. Because logging
 * happens before delegation, a call that fails inside the inner provider still leaves its entry. A
 * null argument whose name is logged fails before the inner provider is reached.
 */
using System;
using System.Collections.Generic;
using MediaController.Models;

namespace MediaController.Datasources
{
    public class MediaControllerDataProviderWithLog : IDataProvider
    {
        /// <summary>
        /// Receives either a finished message through WriteLine or a format string plus arguments
        /// through WriteEvent, depending on whether the call has parameters worth recording.
        /// </summary>
        private readonly ILog LogProvider;
        /// <summary>
        /// The provider doing the real work; every member of this class ends by delegating to it.
        /// </summary>
        private readonly IDataProvider DataProvider;

        /// <summary>
        /// Neither argument is checked here, so a null logger or provider only shows up as a
        /// NullReferenceException on the first forwarded call.
        /// </summary>
        public MediaControllerDataProviderWithLog(ILog logger, IDataProvider dataProvider)
        {
            LogProvider = logger;
            DataProvider = dataProvider;
        }

        #region IDataProvider 成员

        /// <summary>
        /// Discovery and cancel methods take no arguments, so each logs a fixed text with WriteLine
        /// and then delegates.
        /// </summary>
        public void GetServers()
        {
            LogProvider.WriteLine("DataProvider.GetServers");
            DataProvider.GetServers();
        }

        public void GetRenderers()
        {
            LogProvider.WriteLine("DataProvider.GetRenderers");
            DataProvider.GetRenderers();
        }

        public void GetServersAndRenderers()
        {
            LogProvider.WriteLine("DataProvider.GetServersAndRenderers");
            DataProvider.GetServersAndRenderers();
        }

        public void CancelFindServers()
        {
            LogProvider.WriteLine("DataProvider.CancelFindServers");
            DataProvider.CancelFindServers();
        }

        public void CancelFindRenderers()
        {
            LogProvider.WriteLine("DataProvider.CancelFindRenderers");
            DataProvider.CancelFindRenderers();
        }

        public void CancelFindServersAndRenderers()
        {
            LogProvider.WriteLine("DataProvider.CancelFindServersAndRenderers");
            DataProvider.CancelFindServersAndRenderers();
        }

        /// <summary>
        /// Returns whatever observer list the inner provider exposes, without logging, so
        /// notifications to those callbacks are not traced by this class.
        /// </summary>
        public List<IDataProviderCallback> Observers
        {
            get { return DataProvider.Observers; }
        }

        /// <summary>
        /// server.Name is read for the log before delegating, so a null server throws here and the
        /// inner provider never sees the call.
        /// </summary>
        public List<LibraryContainer> GetContainers(Server server)
        {
            LogProvider.WriteEvent("DataProvider.GetContainers {0}", server.Name);
            return DataProvider.GetContainers(server);
        }

        /// <summary>
        /// Logs the container's name and ID as well as the server; for container Music with ID 7 on
        /// server Home, the formatted entry would read "DataProvider.GetContainers Home, Music, 7".
        /// </summary>
        public List<LibraryContainer> GetContainers(Server server, LibraryContainer lc)
        {
            LogProvider.WriteEvent("DataProvider.GetContainers {0}, {1}, {2}", server.Name, lc.Name, lc.ID);
            return DataProvider.GetContainers(server, lc);
        }

        public List<LibraryContainer> GetContainers(Server server, LibraryContainer lc, string searchText)
        {
            LogProvider.WriteEvent("DataProvider.GetContainers {0}, {1}, {2}, {3}", server.Name, lc.Name, lc.ID,
                                   searchText);
            return DataProvider.GetContainers(server, lc, searchText);
        }

        public LibraryContainer GetContainerFirstItem(Server server, LibraryContainer lc)
        {
            LogProvider.WriteEvent("DataProvider.GetContainerFirstItem {0}, {1}, {2}", server.Name, lc.Name, lc.ID);
            return DataProvider.GetContainerFirstItem(server, lc);
        }

        /// <summary>
        /// Paging overloads are forwarded with no log entry; startIndex and requestCount pass
        /// through untouched, so any limits on them are the inner provider's concern.
        /// </summary>
        public List<LibraryContainer> GetContainersInPage(Server server, LibraryContainer lc, uint startIndex,
                                                          uint requestCount)
        {
            return DataProvider.GetContainersInPage(server, lc, startIndex, requestCount);
        }


        public List<LibraryContainer> GetContainersInPage(Server server, LibraryContainer lc, string searchText,
                                                          uint startIndex, uint requestCount)
        {
            return DataProvider.GetContainersInPage(server, lc, searchText, startIndex, requestCount);
        }

        public uint GetContainerItemsCount(Server server, LibraryContainer lc)
        {
            LogProvider.WriteEvent("DataProvider.GetContainerItemsCount {0}, {1}, {2}", server.Name, lc.Name, lc.ID);
            return DataProvider.GetContainerItemsCount(server, lc);
        }

        public uint GetContainerItemsCount(Server server, LibraryContainer lc, string searchText)
        {
            LogProvider.WriteEvent("DataProvider.GetContainerItemsCount {0}, {1}, {2}", server.Name, lc.Name, lc.ID);
            return DataProvider.GetContainerItemsCount(server, lc, searchText);
        }

        /// <summary>
        /// The item itself is a format argument, so whatever its string conversion yields is what
        /// the log shows.
        /// </summary>
        public InvokeResult Play(Renderer renderer, PlayListItem item)
        {
            LogProvider.WriteEvent("DataProvider.Play {0}, {1}", renderer.Name, item);
            return DataProvider.Play(renderer, item);
        }

        public bool Pause(Renderer renderer, PlayListItem item)
        {
            LogProvider.WriteEvent("DataProvider.Pause {0}, {1}", renderer.Name, item);
            return DataProvider.Pause(renderer, item);
        }

        /// <summary>
        /// Stop logs item.Name rather than the item, so here a null item throws before the inner
        /// Stop runs.
        /// </summary>
        public bool Stop(Renderer renderer, PlayListItem item)
        {
            LogProvider.WriteEvent("DataProvider.Stop {0}, {1}", renderer.Name, item.Name);
            return DataProvider.Stop(renderer, item);
        }

        public bool Seek(Renderer renderer, TimeSpan position)
        {
            LogProvider.WriteEvent("DataProvider.Seek {0}, {1}", renderer.Name, position);
            return DataProvider.Seek(renderer, position);
        }

        public bool SetVolume(Renderer renderer, double volume)
        {
            LogProvider.WriteEvent("DataProvider.SetVolume {0}, {1}", renderer.Name, volume);
            return DataProvider.SetVolume(renderer, volume);
        }

        public double GetVolume(Renderer renderer)
        {
            LogProvider.WriteEvent("DataProvider.GetVolume {0}", renderer.Name);
            return DataProvider.GetVolume(renderer);
        }

        public bool SetMute(Renderer renderer, bool fMute)
        {
            LogProvider.WriteEvent("DataProvider.SetMute {0}, {1}", renderer.Name, fMute);
            return DataProvider.SetMute(renderer, fMute);
        }

        public bool? GetMute(Renderer renderer)
        {
            LogProvider.WriteEvent("DataProvider.GetMute{0}", renderer.Name);
            return DataProvider.GetMute(renderer);
        }

        public PlayState GetPlayState(Renderer renderer)
        {
            LogProvider.WriteEvent("DataProvider.GetPlayState {0}", renderer.Name);
            return DataProvider.GetPlayState(renderer);
        }

        public PlayListItemPosition GetCurrentTrackPosition(Renderer renderer)
        {
            LogProvider.WriteEvent("DataProvider.GetCurrentTrackPosition {0}", renderer.Name);
            return DataProvider.GetCurrentTrackPosition(renderer);
        }

        /// <summary>
        /// Forwarded silently; like GetSharing and the removal reports below, this call leaves no
        /// log entry.
        /// </summary>
        public string GetLibraryName()
        {
            return DataProvider.GetLibraryName();
        }
        #endregion

        #region IDataProvider Members


        /// <summary>
        /// Only changes to sharing are logged; reading it through GetSharing is not.
        /// </summary>
        public void SetSharing(bool value)
        {
            LogProvider.WriteEvent("DataProvider.SetSharing {0}", value);
            DataProvider.SetSharing(value);
        }

        public bool GetSharing()
        {
            return DataProvider.GetSharing();
        }

        #endregion

        #region IDataProvider Members

        public void ShowMediaControlPanel()
        {
            LogProvider.WriteLine("DataProvider.ShowMediaControlPanel");
            DataProvider.ShowMediaControlPanel();
        }

        #endregion

        #region IDataProvider Members

        public void ReportRendererRemoval(Renderer renderer)
        {
            DataProvider.ReportRendererRemoval(renderer);
        }

        public void ReportServerRemoval(Server server)
        {
            DataProvider.ReportServerRemoval(server);
        }

        /// <summary>
        /// Only renderer.Name is logged; server is passed on but never read here, so a null server
        /// is not caught by this wrapper.
        /// </summary>
        public void ReattachEvents(Renderer renderer, Server server)
        {
            LogProvider.WriteLine(string.Format("DataProvider.ReattachEvents({0})", renderer.Name));
            DataProvider.ReattachEvents(renderer, server);
        }

        public void DeAttachEvents(Renderer renderer, Server server)
        {
            LogProvider.WriteLine(string.Format("DataProvider.DeattachEvents({0})", renderer.Name));
            DataProvider.DeAttachEvents(renderer, server);
        }

        #endregion

        #region IDataProvider Members


        /// <summary>
        /// string.Format has no arguments here, so the logged message is exactly the literal text.
        /// </summary>
        public void ReInit()
        {
            LogProvider.WriteLine(string.Format("DataProvider.ReInit"));
            DataProvider.ReInit();
        }

        #endregion
    }
}
