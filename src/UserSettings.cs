using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace MediaController
{
    /// <summary>
    /// A renderer name the user gave, keyed by the renderer's unique device name.
    /// </summary>
    public class NameLookup
    {
        public string UniqueName { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// The user's settings, kept as XML in the program's folder under the user's application data.
    /// </summary>
    public class UserSettings
    {
        private const string FileName = "Settings.xml";

        public bool LoggingEnabled { get; set; }

        /// <summary>
        /// Seconds each picture of a slideshow shows.
        /// </summary>
        public int SlideShowTimeout { get; set; } = 5;

        public List<NameLookup> NameLookups { get; set; } = new List<NameLookup>();

        /// <summary>
        /// Where the settings file and the log live.
        /// </summary>
        [XmlIgnore]
        public string UserApplicationDirectory { get; private set; }

        /// <summary>
        /// Reads the settings saved in directory, creating it when missing; defaults when there is
        /// no settings file.
        /// </summary>
        public static UserSettings Load(string directory)
        {
            Directory.CreateDirectory(directory);
            UserSettings settings = new UserSettings();
            string path = Path.Combine(directory, FileName);
            if (File.Exists(path))
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    settings = (UserSettings)new XmlSerializer(typeof(UserSettings)).Deserialize(stream);
                }
            }
            settings.UserApplicationDirectory = directory;
            return settings;
        }

        public void SaveSettings()
        {
            using (FileStream stream = File.Create(Path.Combine(UserApplicationDirectory, FileName)))
            {
                new XmlSerializer(typeof(UserSettings)).Serialize(stream, this);
            }
        }
    }
}
