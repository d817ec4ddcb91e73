/*
 * Buffers log text in memory and appends it to a log file on a background thread. The public
 * WriteLine and WriteEvent overloads take the lock on the shared StringBuilder and call the
 * private WriteEvent. That method adds a timestamp when the previous message ended its line,
 * appends the text and signals an AutoResetEvent. The flush thread wakes on that signal, takes the
 * whole buffer under the same lock and appends it to the file, ignoring any write error. Because
 * the event is auto-reset, several signals before one wake lead to a single flush of everything
 * buffered.
 */
namespace MediaController
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;

    public class FileLogger : ILog
    {
        bool enabled;
        string fileName;
        StringBuilder localBuffer;
        AutoResetEvent evtWrite;
        Thread th;
        /// <summary>
        /// True when the next appended text starts a new line and so gets a timestamp; it starts
        /// true so the first message is stamped. Read and written only under the localBuffer lock.
        /// </summary>
        bool fNewLine = true;

        public FileLogger(UserSettings settings)
        {
            var pid = Process.GetCurrentProcess ().Id;

            enabled = settings.LoggingEnabled;
            // The name is fixed once, from the construction day and the process id, so a run that
            // passes midnight keeps its first file and two processes never share one.
            fileName = Path.Combine(settings.UserApplicationDirectory, String.Format("MediaControllerLog_{0:yyyyMMdd}_{1}.txt", DateTime.Now.Date, pid));

            localBuffer = new StringBuilder(2048);
            evtWrite = new AutoResetEvent(false);
            th = new Thread(this.ThreadFlushProc);
            // A background thread does not keep the process alive at exit.
            th.IsBackground = true;
            th.Start();
        }

        void ThreadFlushProc(object state)
        {
            for (; ; )
            {
                evtWrite.WaitOne();

                string data;
                lock (localBuffer)
                {
                    data = localBuffer.ToString();
                    // Emptying the buffer under the lock hands this batch to the flush thread, and
                    // writers can keep appending while the file is written.
                    localBuffer.Length = 0;
                }

                try
                {
                    // The writer is opened in append mode for each batch, which creates the file
                    // if needed, and is closed again afterwards.
                    using (StreamWriter sw = new StreamWriter(fileName, true))
                    {

                        // The line breaks come with the messages, so a batch is written as it is.
                        sw.Write(data);
                    }
                }
                catch
                {
                }
            }
        }

        void WriteEvent(string message)
        {
            // When logging is disabled, nothing is buffered and the flush thread is never woken.
            if (enabled)
            {
                lock (localBuffer)
                {
                    if (fNewLine)
                    {
                        // Local time down to milliseconds, then a tab.
                        localBuffer.AppendFormat("{0:yyyy-MM-dd HH:mm:ss.fff}\t", DateTime.Now);
                    }
                    localBuffer.AppendFormat("{0}", message);
                    // A message that ends its line lets the next one start with a timestamp.
                    fNewLine = message.EndsWith("\n");
                }

                evtWrite.Set();
            }
        }//WriteEvent

        public void WriteLine(string message)
        {
            // The flag is set and the line ended under the buffer's lock, so another thread's
            // message can't land between them.
            lock (localBuffer)
            {
                fNewLine = true;
                this.WriteEvent(message + Environment.NewLine);
            }
        }

        public void WriteEvent(string format, params object[] args)
        {
            // Monitor locks are re-entrant, so the nested lock in the private WriteEvent succeeds
            // on this thread.
            lock (localBuffer)
            {
                this.WriteEvent(String.Format(format, args));
                // The flag comes from the format string, not the formatted text: a "\n" anywhere
                // in the format marks the next message as a new line.
                fNewLine = format.Contains("\n");
            }
        }//WriteEvent

        public void WriteEvent(Exception e)
        {
            lock (localBuffer)
            {
                fNewLine = true;
                WriteEvent(e.ToString() + Environment.NewLine);
                // Each inner exception is also logged on its own line, even though e.ToString()
                // already contains it.
                for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
                {
                    WriteEvent(inner.ToString() + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// The message is put in front of the outer exception and in front of each inner one, and
        /// each goes on its own stamped line.
        /// </summary>
        public void WriteEvent(string message, Exception e)
        {
            lock (localBuffer)
            {
                fNewLine = true;
                WriteEvent(String.Format("{0} {1}",message,e.ToString()) + Environment.NewLine);
                for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
                {
                    WriteEvent(String.Format("{0} {1}", message, inner.ToString()) + Environment.NewLine);
                }
            }
        }
    }
}
