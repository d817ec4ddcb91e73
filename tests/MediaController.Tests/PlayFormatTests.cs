using System.Collections.Generic;
using System.Linq;
using MediaController.Datasources;
using MediaController.Models;
using UPNPAVTOOLKITlib;
using Xunit;

namespace MediaController.Tests
{
    /// <summary>
    /// The play job's format choice, as RendererControl.Play makes it: the track's resources from
    /// the server against the renderer's sink list.
    /// </summary>
    public class PlayFormatTests
    {
        [Fact]
        public void TrackFromServer_MatchesRendererSinkList()
        {
            var server = (IUPnPDevice)StandInLibrary.Find("urn:schemas-upnp-org:device:MediaServer:1");
            var renderer = (IUPnPDevice)StandInLibrary.Find("urn:schemas-upnp-org:device:MediaRenderer:1");

            var directory = new ContentDirectoryClass();
            directory.Init(server);
            string result = "";
            uint returned = 0, total = 0, updateId = 0;
            // BrowseMetadata from start 0 with count 1 asks for this one object; the ref arguments
            // receive the DIDL-Lite XML, the returned and total counts and the update id.
            directory.Browse("0/Albums/Blue/Song.wav", "BrowseMetadata", "*", 0, 1, "", ref result, ref returned, ref total, ref updateId);
            var objects = new UPnPObjectCollectionClass();
            objects.Init(result);
            IUPnPObject track = objects.Cast<IUPnPObject>().Single();

            var resolutions = new List<Resolution>();
            Resolution resource;
            // LoadFromObject returns null once the index passes the last usable resource, which
            // ends the loop.
            for (int i = 0; (resource = ResolutionHelper.LoadFromObject(track, i)) != null; i++)
            {
                resolutions.Add(resource);
            }

            string source = "", sink = "";
            var connectionManager = new AVConnectionManagerClass();
            connectionManager.Init(renderer, server, new AVTransportClass(), new RenderingControlClass());
            // Only the sink list, the protocols the renderer accepts, is used below; the source
            // list is ignored.
            connectionManager.GetProtocolInfo(ref source, ref sink);
            // The item counts as a music track only when the server's class says so, which decides
            // how ProtocolHelper orders its matches.
            var item = new PlayListItem(new LibraryContainer { IsMusicTrack = track.Class == "object.item.audioItem.musicTrack" }, 0);

            Resolution match = new ProtocolHelper(sink, item).GetPossibleMatches(resolutions).Single();
            Assert.Equal("http-get:*:audio/wav:*", match.Protocol);
            // Two seconds is the length of the WAV file StandInLibrary writes.
            Assert.Equal(System.TimeSpan.FromSeconds(2), match.Duration);
        }
    }
}
