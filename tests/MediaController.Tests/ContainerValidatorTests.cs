using MediaController.Datasources;
using UPNPAVTOOLKITlib;
using VelteVex.UPnP;
using Xunit;

namespace MediaController.Tests
{
    public class ContainerValidatorTests
    {
        [Fact]
        public void GetContainer_LearnsTopLevelAndSearchKeyFromTheServer()
        {
            var server = (IUPnPDevice)StandInLibrary.Find("urn:schemas-upnp-org:device:MediaServer:1");
            ContainerValidator validator = ContainerValidator.FromServer(server);

            ContainerInfo albums = validator.GetContainer("0/Albums");
            Assert.True(albums.IsTop);
            // A top-level folder's key here is its name without the plural s: Albums gives Album,
            // and Artists gives Artist.
            Assert.Equal("Album", albums.SearchKey);
            Assert.Equal("Artist", validator.GetContainer("0/Artists").SearchKey);

            ContainerInfo blue = validator.GetContainer("0/Albums/Blue");
            Assert.False(blue.IsTop);
            Assert.False(blue.IsAlbum);
            // Below the top level, and for ids the server does not know, the key is empty, which
            // DLNAHelper turns into a title search.
            Assert.Equal("", blue.SearchKey);
            Assert.Equal("", validator.GetContainer("0/NoSuchFolder").SearchKey);
        }

        [Fact]
        public void IsValid_RefusesAMissingId()
        {
            var server = (IUPnPDevice)StandInLibrary.Find("urn:schemas-upnp-org:device:MediaServer:1");
            // Each call builds a fresh validator; an empty or null id is refused with false rather
            // than an exception.
            Assert.True(ContainerValidator.FromServer(server).IsValid("0/Albums"));
            Assert.False(ContainerValidator.FromServer(server).IsValid(""));
            Assert.False(ContainerValidator.FromServer(server).IsValid(null));
        }
    }
}
