/*
 * Checks that FormatFriendlyName puts the device name first, "Server: Den:" becoming "Den
 * (server)", and leaves a name without colons unchanged.
 */
using MediaController;
using Xunit;

namespace MediaController.Tests
{
    public class HelperTests
    {
        [Fact]
        public void FormatFriendlyName_PutsTheDeviceNameFirst()
        {
            Assert.Equal("Den (server)", Helper.FormatFriendlyName("Server: Den:"));
            Assert.Equal("Living room TV", Helper.FormatFriendlyName("Living room TV"));
        }
    }
}
