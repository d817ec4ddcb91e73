/*
 * Defines what a media data source provides: discovery of servers and renderers, browsing of
 * library containers on a server, and playback control on a renderer. The discovery calls return
 * nothing. Observers holds the IDataProviderCallback objects whose methods report servers and
 * renderers being added and removed.
 */
using System;
using System.Collections.Generic;
using MediaController.Models;

namespace MediaController.Datasources
{
    public interface IDataProvider
    {
        void GetServers();
        void GetRenderers();

        void GetServersAndRenderers();
          
        void CancelFindServers();
        void CancelFindRenderers();

        void CancelFindServersAndRenderers();

        /// <summary>
        /// Callers register or drop observers by editing this list, since the interface has no
        /// separate subscribe method.
        /// </summary>
        List<IDataProviderCallback> Observers { get; }

        List<LibraryContainer> GetContainers(Server server);
        List<LibraryContainer> GetContainers(Server server, LibraryContainer lc);
        List<LibraryContainer> GetContainers(Server server, LibraryContainer lc, string searchText);

        LibraryContainer GetContainerFirstItem(Server server, LibraryContainer lc);

        /// <summary>
        /// Paged variants take a start index and a request count, and GetContainerItemsCount gives
        /// the total to page through.
        /// </summary>
        List<LibraryContainer> GetContainersInPage(Server server, LibraryContainer lc, uint startIndex, uint requestCount);
        List<LibraryContainer> GetContainersInPage(Server server, LibraryContainer lc, string searchText, uint startIndex, uint requestCount);

        uint GetContainerItemsCount(Server server, LibraryContainer lc, string searchText);
        uint GetContainerItemsCount(Server server, LibraryContainer lc);
        
        InvokeResult Play(Renderer renderer, PlayListItem item);
        /// <summary>
        /// Play returns an InvokeResult, while Pause and Stop report only a bool.
        /// </summary>
        bool Pause(Renderer renderer, PlayListItem item);
        bool Stop(Renderer renderer, PlayListItem item);
        
        bool Seek(Renderer renderer, TimeSpan position);

        bool SetVolume(Renderer renderer, double volume);
        double GetVolume(Renderer renderer);

        bool SetMute(Renderer renderer, bool fMute);
        /// <summary>
        /// The nullable result lets an implementation return null when the mute state is unknown.
        /// </summary>
        bool? GetMute(Renderer renderer);

        PlayState GetPlayState(Renderer renderer);

        PlayListItemPosition GetCurrentTrackPosition(Renderer renderer);

        string GetLibraryName();

        void SetSharing(bool value);
        bool GetSharing();

        void ShowMediaControlPanel();

        void ReportRendererRemoval(Renderer renderer);
        void ReportServerRemoval(Server server);

        void ReattachEvents(Renderer renderer, Server server);
        void DeAttachEvents(Renderer renderer, Server server);

        void ReInit();
    }
}
