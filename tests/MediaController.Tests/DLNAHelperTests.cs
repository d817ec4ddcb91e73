/*
 * Checks how search requests are built: the container's search key picks the property the
 * expression compares, the text is quoted and escaped, and a few container ids are remapped before
 * searching.
 */
using MediaController.Datasources;
using Xunit;

namespace MediaController.Tests
{
    public class DLNAHelperTests
    {
        [Fact]
        public void SearchExpression_FollowsTheContainersSearchKeyAndEscapesTheText()
        {
            Assert.Equal("dc:title contains \"blue\"", DLNAHelper.CustomizeExpressionForSearch("blue", new ContainerInfo { SearchKey = "" }));
            Assert.Equal("upnp:album contains \"blue\"", DLNAHelper.CustomizeExpressionForSearch("blue", new ContainerInfo { SearchKey = "Album" }));
            // The text a\b"c comes out as a\\b\"c inside the quotes: each backslash and each quote
            // gets a backslash in front.
            Assert.Equal("upnp:artist contains \"a\\\\b\\\"c\"", DLNAHelper.CustomizeExpressionForSearch("a\\b\"c", new ContainerInfo { SearchKey = "Artist" }));
        }

        [Fact]
        public void SearchContainerId_MapsTwelveAndC()
        {
            // Only 12 and C are remapped, to 13 and B; other ids pass through unchanged.
            Assert.Equal("13", DLNAHelper.CustomizeLibraryContainerIdForSearch("12"));
            Assert.Equal("B", DLNAHelper.CustomizeLibraryContainerIdForSearch("C"));
            Assert.Equal("0/Albums", DLNAHelper.CustomizeLibraryContainerIdForSearch("0/Albums"));
        }
    }
}
