/*
 * Checks that UserSettings.Load on a fresh directory creates it and gives defaults, and that
 * values saved with SaveSettings come back from a second Load of the same directory. Each test
 * uses its own temporary directory, so saved settings never carry over between tests.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MediaController.Tests
{
    public class UserSettingsTests
    {
        private static string NewDirectory()
        {
            return Path.Combine(Path.GetTempPath(), "MediaController.Tests." + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void Load_WithoutAFile_GivesDefaultsAndCreatesTheDirectory()
        {
            string directory = NewDirectory();
            UserSettings settings = UserSettings.Load(directory);

            Assert.True(Directory.Exists(directory));
            Assert.Equal(directory, settings.UserApplicationDirectory);
            // Defaults on first start: slideshow timeout 5, logging off and an empty name lookup
            // list.
            Assert.Equal(5, settings.SlideShowTimeout);
            Assert.False(settings.LoggingEnabled);
            Assert.Empty(settings.NameLookups);
        }

        [Fact]
        public void SavedSettings_AreReadBackOnTheNextStart()
        {
            string directory = NewDirectory();
            UserSettings settings = UserSettings.Load(directory);
            settings.SlideShowTimeout = 12;
            settings.NameLookups.Add(new NameLookup { UniqueName = "uuid:tv", DisplayName = "Kitchen" });
            // Both the plain value and the list entry must survive a save and a new Load, which
            // builds a new settings object from what was written.
            settings.SaveSettings();

            UserSettings loaded = UserSettings.Load(directory);
            Assert.Equal(12, loaded.SlideShowTimeout);
            NameLookup name = loaded.NameLookups.Single();
            Assert.Equal("uuid:tv", name.UniqueName);
            Assert.Equal("Kitchen", name.DisplayName);
        }
    }
}
