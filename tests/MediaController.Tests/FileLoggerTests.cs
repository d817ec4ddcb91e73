/*
 * Checks that FileLogger writes lines and exception events to a MediaControllerLog_ file in the
 * settings directory only when logging is enabled. The helper polls for the file rather than
 * reading it at once, because the test does not rely on the write being finished when WriteLine
 * returns.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace MediaController.Tests
{
    public class FileLoggerTests
    {
        private static string LogOf(bool enabled)
        {
            // A fresh temporary directory per call keeps the enabled and disabled runs from seeing
            // each other's log.
            UserSettings settings = UserSettings.Load(Path.Combine(Path.GetTempPath(), "MediaController.Tests." + Guid.NewGuid().ToString("N")));
            settings.LoggingEnabled = enabled;
            var logger = new FileLogger(settings);
            logger.WriteLine("renderer added");
            logger.WriteLine("server added");
            logger.WriteEvent(new InvalidOperationException("lost"));

            // Polls 50 times 100 ms, up to 5 seconds, when enabled; when disabled, 10 tries give 1
            // second for a file to wrongly appear.
            for (int i = 0; i < (enabled ? 50 : 10); i++)
            {
                string[] logs = Directory.GetFiles(settings.UserApplicationDirectory, "MediaControllerLog_*.txt");
                // Waits for the exception's text, the last thing written, before taking the file.
                if (logs.Length > 0 && File.ReadAllText(logs[0]).Contains("lost"))
                {
                    return File.ReadAllText(logs[0]);
                }
                Thread.Sleep(100);
            }
            return null;
        }

        [Fact]
        public void WritesItsFileOnlyWhenLoggingIsEnabled()
        {
            string log = LogOf(true);
            // Each line is expected after a tab and ended by a newline.
            Assert.Contains("\trenderer added" + Environment.NewLine, log);
            Assert.Contains("\tserver added" + Environment.NewLine, log);
            Assert.Contains("System.InvalidOperationException: lost", log);

            Assert.Null(LogOf(false));
        }
    }
}
