/*
 * Shows a short informational message that hides itself. A non-null message makes it visible and
 * starts a one-shot timer that hides it five seconds later; disposing stops that timer. The tag
 * line is shown exactly when the message is not, and both visibilities are announced together.
 */
using System;
using System.Threading;
using System.Windows;
using MediaController.Commands;

namespace MediaController.ViewModels
{
    public class InformationErrorViewModel : ViewModelBase, IDisposable
    {
        private string _ExceptionMessage;
        private Visibility _errorVisible = Visibility.Hidden;
        private Timer _displayTimeout;
        private bool disposed;

        public string Message
        {
            get
            {
                if (_ExceptionMessage != null)
                    return _ExceptionMessage;

                return string.Empty;
            }
        }

        public Visibility ErrorVisible
        {
            get
            {
                return _errorVisible;
            }
            set
            {
                if (_errorVisible != value)
                {
                    _errorVisible = value;
                    OnPropertyChanged("ErrorVisible");
                    // TagLineVisible is derived from ErrorVisible, so it is announced with every
                    // change to it.
                    OnPropertyChanged("TagLineVisible");
                }
            }
        }

        public Visibility TagLineVisible
        {
            get
            {
                if (ErrorVisible == System.Windows.Visibility.Visible)
                    return System.Windows.Visibility.Hidden;
                else
                    return System.Windows.Visibility.Visible;
            }
        }


        public InformationErrorViewModel(string message)
        {
            if (message != null)
            {
                _ExceptionMessage = message;
                ErrorVisible = System.Windows.Visibility.Visible;
                // The due time is five seconds and the period is one negative tick, which
                // truncates to zero milliseconds. The callback therefore runs once, on a
                // thread-pool thread, and raises PropertyChanged there.
                _displayTimeout = new Timer(new TimerCallback((object state) => { ErrorVisible = System.Windows.Visibility.Hidden; }), null, new TimeSpan(0, 0, 0, 5), new TimeSpan(-1));
            }
        }

        private void OnOkCommand()
        {
            ErrorVisible = System.Windows.Visibility.Hidden;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (_displayTimeout != null)
                    {
                        // Cancels the pending hide before disposing the timer.
                        _displayTimeout.Change(-1, -1);
                        _displayTimeout.Dispose();
                        _displayTimeout = null;
                    }
                }
                disposed = true;
            }
        }

        /// <summary>
        /// The finalizer path only marks the object disposed; the timer is left to its own cleanup.
        /// </summary>
        ~InformationErrorViewModel()
        {
            Dispose(false);
        }

    }
}
