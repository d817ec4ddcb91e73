/*
 * Backs an error panel. Given an exception, it exposes the message and full text, shows itself,
 * and hides again when the OK command runs. Built with null, it stays hidden and returns empty
 * strings.
 */
using System;
using System.Windows;
using System.Windows.Input;
using MediaController.Commands;

namespace MediaController.ViewModels
{
    public class ErrorViewModel : ViewModelBase
    {
        private Exception _Exception;
        private DelegateCommand _okCommand;
        private Visibility _errorVisible = Visibility.Hidden;

        public string Message
        {
            get
            {
                if (_Exception != null)
                    return _Exception.Message;

                return string.Empty;
            }
        }

        /// <summary>
        /// Uses ToString rather than the StackTrace property, so the text also carries the
        /// exception type, the message and any inner exceptions.
        /// </summary>
        public string StackTrace
        {
            get
            {
                if (_Exception != null)
                    return _Exception.ToString();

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
                // PropertyChanged is raised only on a real change, so repeated hides send no
                // notifications.
                if (_errorVisible != value)
                {
                    _errorVisible = value;
                    OnPropertyChanged("ErrorVisible");
                }
            }
        }

        /// <summary>
        /// Created on first read and reused, so bindings get the same command instance each time.
        /// </summary>
        public ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    _okCommand = new DelegateCommand(OnOkCommand);
                }
                return _okCommand;
            }
        }

        public ErrorViewModel(Exception e)
        {
            if (e != null)
            {
                _Exception = e;
                ErrorVisible = System.Windows.Visibility.Visible;
            }
        }

        private void OnOkCommand()
        {
            ErrorVisible = System.Windows.Visibility.Hidden;
        }
    }
}
