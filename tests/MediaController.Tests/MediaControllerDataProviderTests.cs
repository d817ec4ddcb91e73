/*
 * Checks that the library name the data provider reports is the current user's name; the logger
 * gets its own temporary settings directory.
 */
using System;
using System.IO;
using MediaController.Datasources;
using Xunit;

namespace MediaController.Tests
{
    public class MediaControllerDataProviderTests
    {
        [Fact]
        public void GetLibraryName_ComesFromMediaSharing()
        {
            var log = new FileLogger(UserSettings.Load(Path.Combine(Path.GetTempPath(), "MediaController.Tests." + Guid.NewGuid().ToString("N"))));
            Assert.Equal(Environment.UserName, new MediaControllerDataProvider(log).GetLibraryName());
        }
    }
}
