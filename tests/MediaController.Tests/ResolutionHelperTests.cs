/*
 * Checks ResolutionHelper against one DIDL-Lite video item with three res elements: how
 * LoadFromObject turns each res into a Resolution or gives null, and how SanitizeMetadata cuts the
 * metadata down to the allowed protocols and leaves malformed input alone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MediaController.Datasources;
using MediaController.Models;
using UPNPAVTOOLKITlib;
using Xunit;

namespace MediaController.Tests
{
    public class ResolutionHelperTests
    {
        /// <summary>
        /// The first res has every attribute, the second an unreadable resolution and no duration,
        /// the third a relative URL; the item's refID is there to be removed.
        /// </summary>
        private const string Didl =
            "<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\">" +
            "<item id=\"7\" parentID=\"3\" refID=\"99\"><dc:title>Clip</dc:title><upnp:class>object.item.videoItem</upnp:class>" +
            "<res protocolInfo=\"http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_PS_NTSC\" resolution=\"1920x1080\" duration=\"0:01:30.000\" bitrate=\"500000\">http://10.0.0.2/clip.mpg</res>" +
            "<res protocolInfo=\"http-get:*:video/mp4:*\" resolution=\"wide\">http://10.0.0.2/clip.mp4</res>" +
            "<res protocolInfo=\"http-get:*:video/mp4:*\">clip.mp4</res>" +
            "</item></DIDL-Lite>";

        /// <summary>
        /// Expects exactly one object in the DIDL; Single throws otherwise.
        /// </summary>
        private static IUPnPObject Parse(string didl)
        {
            var objects = new UPnPObjectCollectionClass();
            objects.Init(didl);
            return objects.Cast<IUPnPObject>().Single();
        }

        [Fact]
        public void LoadFromObject_ReadsEachResourceUntilTheyRunOut()
        {
            IUPnPObject clip = Parse(Didl);

            Resolution first = ResolutionHelper.LoadFromObject(clip, 0);
            Assert.Equal(new Uri("http://10.0.0.2/clip.mpg"), first.Url);
            Assert.Equal("http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_PS_NTSC", first.Protocol);
            Assert.Equal(new Size(1920, 1080), first.Size);
            // Duration 0:01:30.000 is read as 90 seconds, and resolution 1920x1080 becomes the
            // Size.
            Assert.Equal(TimeSpan.FromSeconds(90), first.Duration);
            Assert.Equal(500000, first.Bitrate);

            Resolution second = ResolutionHelper.LoadFromObject(clip, 1);
            // The resolution "wide" cannot be read as width x height, so Size stays empty, and a
            // missing duration gives zero.
            Assert.Equal(Size.Empty, second.Size);
            Assert.Equal(TimeSpan.Zero, second.Duration);

            // Index 2 is the res whose text clip.mp4 is not an absolute URL; it gives null, just
            // as index 3, past the end, does.
            Assert.Null(ResolutionHelper.LoadFromObject(clip, 2));
            Assert.Null(ResolutionHelper.LoadFromObject(clip, 3));
        }

        [Fact]
        public void SanitizeMetadata_KeepsOnlyAllowedResourcesAndDropsRefId()
        {
            string metadata = Didl;
            // Only res elements whose protocol is in the allowed list survive: the MPEG one is
            // dropped and both mp4 entries stay, the relative one included.
            ResolutionHelper.SanitizeMetadata(ref metadata, new List<Resolution> { new Resolution { Protocol = "http-get:*:video/mp4:*" } });

            IUPnPObject clip = Parse(metadata);
            Assert.Equal("http://10.0.0.2/clip.mp4", clip.GetPropertyString("res", 0));
            Assert.Equal("clip.mp4", clip.GetPropertyString("res", 1));
            // Asking past the last res gives an empty string, not null.
            Assert.Equal("", clip.GetPropertyString("res", 2));
            Assert.DoesNotContain("refID", metadata);

            // Malformed XML is left exactly as given instead of throwing.
            string broken = "<DIDL-Lite><item>";
            ResolutionHelper.SanitizeMetadata(ref broken, new List<Resolution>());
            Assert.Equal("<DIDL-Lite><item>", broken);
        }
    }
}
