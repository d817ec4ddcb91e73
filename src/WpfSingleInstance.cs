/*
 * Lets only one copy run per user, using a named auto-reset event. Make first tries to open an
 * existing event of that name, then creates or opens it. If the event already existed, the new
 * copy signals it and exits at once. Otherwise a thread pool wait stays registered for the
 * program's life and, on each signal, posts BringForward to the application's dispatcher.
 */
using System;
using System.Threading;
using System.Windows;
using MediaController.Classes;

namespace MediaController
{
    /// <summary>
    /// Keeps one copy of the program running: a second start signals the first copy's named event,
    /// which brings its main window forward, and then ends.
    /// </summary>
    public static class WpfSingleInstance
    {
        private static EventWaitHandle activateEvent;

        public static void Make(string name, Application app)
        {
            // The user name is part of the event name, so each user gets a separate copy.
            string eventName = name + "." + Environment.UserName;
            IntPtr firstCopy = UnsafeNativeMethods.OpenEvent(OpenEventFlags.EVENT_MODIFY_STATE, false, eventName);
            // Created after the probe; for a second copy this opens the same event that the first
            // copy made.
            activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
            if (firstCopy != IntPtr.Zero)
            {
                UnsafeNativeMethods.CloseHandle(firstCopy);
                activateEvent.Set();
                Environment.Exit(0);
            }

            // Passing false for executeOnlyOnce keeps the wait registered, so every later start
            // brings the window forward again.
            ThreadPool.RegisterWaitForSingleObject(activateEvent, (state, timedOut) =>
                app.Dispatcher.BeginInvoke(new Action(() => BringForward(app))), null, Timeout.Infinite, false);
        }

        private static void BringForward(Application app)
        {
            Window window = app.MainWindow;
            if (window != null)
            {
                // A minimized window is restored before it is activated.
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }
                window.Activate();
            }
        }
    }
}
