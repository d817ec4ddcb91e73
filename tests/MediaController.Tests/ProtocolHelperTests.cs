/*
 * Checks ProtocolHelper.GetPossibleMatches, which keeps the resources a renderer's comma-separated
 * sink list accepts and orders them. Each protocolInfo has four colon-separated fields: transport,
 * network, MIME type and extra info such as the DLNA profile (DLNA.ORG_PN) and the conversion flag
 * (DLNA.ORG_CI=1 marks a transcoded resource). The tests cover native against transcoded, profile
 * against MIME type, wildcards and the two sort orders.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MediaController.Datasources;
using MediaController.Models;
using Xunit;

namespace MediaController.Tests
{
    public class ProtocolHelperTests
    {
        /// <summary>
        /// Builds a resource from a protocol, a bitrate and a size; leaving width and height at
        /// zero gives the unsized picture used below.
        /// </summary>
        private static Resolution Res(string protocol, int bitrate = 0, int width = 0, int height = 0)
        {
            return new Resolution { Protocol = protocol, Bitrate = bitrate, Size = new Size(width, height) };
        }

        private static List<Resolution> Matches(string sink, bool musicTrack, params Resolution[] resources)
        {
            // The playlist item carries only the music-track flag, which switches between bitrate
            // order and picture order.
            var item = new PlayListItem(new LibraryContainer { IsMusicTrack = musicTrack }, 0);
            return new ProtocolHelper(sink, item).GetPossibleMatches(resources.ToList());
        }

        [Fact]
        public void NativeResourcesWin_TranscodedOnlyWhenNoNativeMatches()
        {
            Resolution transcoded = Res("http-get:*:audio/mpeg:DLNA.ORG_PN=MP3;DLNA.ORG_CI=1");
            Resolution native = Res("http-get:*:audio/mpeg:DLNA.ORG_PN=MP3");
            string sink = "http-get:*:audio/mpeg:DLNA.ORG_PN=MP3;DLNA.ORG_CI=1,http-get:*:audio/mpeg:*";

            // Both resources fit the sink list, yet only the native one, without DLNA.ORG_CI=1, is
            // returned.
            Assert.Equal(new[] { native }, Matches(sink, true, transcoded, native));
            // When the only other resource is a WMA the sink list lacks, the transcoded MP3 is
            // kept.
            Assert.Equal(new[] { transcoded }, Matches(sink, true, transcoded, Res("http-get:*:audio/x-ms-wma:*")));
        }

        [Fact]
        public void DlnaProfile_DecidesWhenTheMimeTypesDiffer()
        {
            string sink = "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_PS_NTSC";
            Resolution sameProfile = Res("http-get:*:video/x-mpeg:DLNA.ORG_PN=MPEG_PS_NTSC");
            Resolution otherProfile = Res("http-get:*:video/x-mpeg:DLNA.ORG_PN=MPEG_PS_PAL");

            // The MIME types video/x-mpeg and video/mpeg differ, yet the resource with the sink's
            // profile MPEG_PS_NTSC matches and the PAL one does not.
            Assert.Equal(new[] { sameProfile }, Matches(sink, false, otherProfile, sameProfile));
        }

        [Fact]
        public void ResourceWithoutProfile_NeedsAWildcardFourthFieldInTheSinkList()
        {
            Resolution plain = Res("http-get:*:image/jpeg:DLNA.ORG_OP=01");

            // A resource with no DLNA.ORG_PN fits a sink entry whose fourth field is *, but not
            // one that names a profile.
            Assert.Equal(new[] { plain }, Matches("http-get:*:image/jpeg:*", false, plain));
            Assert.Empty(Matches("http-get:*:image/jpeg:DLNA.ORG_PN=JPEG_LRG", false, plain));
        }

        [Fact]
        public void MusicSortsByBitrate_WithL16Last()
        {
            Resolution pcm = Res("http-get:*:audio/L16:*", 1411000);
            Resolution low = Res("http-get:*:audio/mpeg:*", 128000);
            Resolution high = Res("http-get:*:audio/mpeg:*", 320000);

            // For music, higher bitrate comes first, 320000 before 128000, and L16 comes last even
            // though its 1411000 is the highest.
            Assert.Equal(new[] { high, low, pcm }, Matches("http-get:*:audio/L16:*,http-get:*:audio/mpeg:*", true, pcm, low, high));
        }

        [Fact]
        public void PicturesSortHttpFirst_ThenWiderRatio_ThenLargerArea_UnsizedLast()
        {
            Resolution streamed = Res("rtsp-rtp-udp:*:image/jpeg:*", 0, 4000, 3000);
            Resolution small = Res("http-get:*:image/jpeg:*", 0, 1280, 720);
            Resolution large = Res("http-get:*:image/jpeg:*", 0, 1920, 1080);
            Resolution square = Res("http-get:*:image/jpeg:*", 0, 2000, 2000);
            Resolution unsized = Res("http-get:*:image/jpeg:*");

            // Traced order: the rtsp resource is last despite 4000x3000; among the http ones 16:9
            // (ratio 1.78) beats 1:1, within 16:9 1920x1080 beats 1280x720, and the unsized one
            // follows every sized one.
            Assert.Equal(new[] { large, small, square, unsized, streamed },
                Matches("http-get:*:image/jpeg:*,rtsp-rtp-udp:*:image/jpeg:*", false, streamed, square, small, large, unsized));
        }
    }
}
