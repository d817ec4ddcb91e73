using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UPNPLib;

namespace MediaController.Tests
{
    /// <summary>
    /// Points the stand-in media server at a small library made for the tests, and finds the
    /// stand-in devices as the program's UPnPFinder does.
    /// </summary>
    internal static class StandInLibrary
    {
        /// <summary>
        /// A fresh GUID in the name keeps this run's library apart from those of other runs.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "MediaController.Tests." + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The static constructor runs before the first use of Folder or Find, so the files and the
        /// variable exist before any search.
        /// </summary>
        static StandInLibrary()
        {
            string blue = Path.Combine(Folder, "Albums", "Blue");
            Directory.CreateDirectory(blue);
            Directory.CreateDirectory(Path.Combine(Folder, "Artists"));
            WriteWav(Path.Combine(blue, "Song.wav"), 2);
            Environment.SetEnvironmentVariable("MEDIACONTROLLER_MEDIA_FOLDER", Folder);
        }

        public static UPnPDevice Find(string deviceType)
        {
            var callback = new FinderCallback();
            var finder = new UPnPDeviceFinderClass();
            finder.StartAsyncFind(finder.CreateAsyncFind(deviceType, 0, callback));
            // The wait is capped at 10 seconds; Single then throws unless exactly one device of
            // the type has arrived.
            callback.Complete.WaitOne(10000);
            return callback.Devices.Single();
        }

        /// <summary>
        /// A silent 8 kHz, 8-bit mono WAV file of the given length.
        /// </summary>
        private static void WriteWav(string path, int seconds)
        {
            const int rate = 8000;
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // RIFF size is 36 header bytes plus the data: 2 seconds at 8000 one-byte samples
                // gives 16000 data bytes and 16036 here.
                writer.Write(36 + rate * seconds);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                // Sample rate and byte rate are both 8000 because each sample is one byte on one
                // channel; block align 1 and 8 bits follow.
                writer.Write(rate);
                writer.Write(rate);
                writer.Write((short)1);
                writer.Write((short)8);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(rate * seconds);
                // In 8-bit PCM, samples are unsigned with 128 as the midpoint, so every sample at
                // 128 gives silence.
                writer.Write(Enumerable.Repeat((byte)128, rate * seconds).ToArray());
            }
        }

        /// <summary>
        /// Collects devices as the finder reports them from its pool thread; the event lets Find
        /// wait for the end of the search.
        /// </summary>
        private class FinderCallback : IUPnPDeviceFinderCallback
        {
            public readonly List<UPnPDevice> Devices = new List<UPnPDevice>();
            public readonly ManualResetEvent Complete = new ManualResetEvent(false);

            public void DeviceAdded(int lFindData, UPnPDevice pDevice)
            {
                Devices.Add(pDevice);
            }

            public void DeviceRemoved(int lFindData, string bstrUDN)
            {
            }

            public void SearchComplete(int lFindData)
            {
                Complete.Set();
            }
        }
    }
}
