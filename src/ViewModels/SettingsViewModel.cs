/*
 * Holds an editable slide-show delay for a settings panel. It copies the delay from the shared
 * user settings when constructed, and writes it back and saves only when OK runs. The Up and Down
 * commands step the delay by one, never above 100 or below 1. OK also sets SettingsVisible back to
 * Hidden. The setters raise change notifications only when the value actually changes.
 */
using System.Windows;
using System.Windows.Input;
using MediaController.Commands;

namespace MediaController.ViewModels
{
    public class SettingsViewModel: ViewModelBase
    {
        #region Properties
        /// <summary>
        /// Starts Hidden, and OnOkCommand sets it back to Hidden after saving.
        /// </summary>
        private Visibility _settingsVisible = Visibility.Hidden;
        /// <summary>
        /// Commands are built on first read and cached, so every read returns the same instance.
        /// </summary>
        private DelegateCommand _okCommand;
        private DelegateCommand _upCommand;
        private DelegateCommand _downCommand;

        /// <summary>
        /// Working copy that Up and Down edit; the shared setting changes only on OK.
        /// </summary>
        private int _SlideShowDelay;

        public int SlideShowDelay
        {
            get
            {
                return _SlideShowDelay;
            }
            set
            {
                // Skipping equal values means no change notification is raised when nothing
                // changed.
                if (_SlideShowDelay != value)
                {
                    _SlideShowDelay = value;
                    OnPropertyChanged("SlideShowDelay");
                }
            }
        }

        public Visibility SettingsVisible
        {
            get { return _settingsVisible; }

            set
            {
                if ( _settingsVisible != value)
                {
                    _settingsVisible = value;
                    OnPropertyChanged("SettingsVisible");
                }
            }
        }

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

        public ICommand UpCommand
        {
            get
            {
                if (_upCommand == null)
                {
                    _upCommand = new DelegateCommand(OnUpCommand, CanUpCommand);
                }
                return _upCommand;
            }
        }

        public ICommand DownCommand
        {
            get
            {
                if (_downCommand == null)
                {
                    _downCommand = new DelegateCommand(OnDownCommand, CanDownCommand);
                }
                return _downCommand;
            }
        }

        public SettingsViewModel()
        {
            // Reads the saved timeout here, so Global.Current.UserSettings must already exist when
            // this is constructed.
            SlideShowDelay = Global.Current.UserSettings.SlideShowTimeout;
        }

        #endregion

        #region Event Handlers

        private void OnOkCommand()
        {
            // Assigned before SaveSettings so that the saved data includes the new delay.
            Global.Current.UserSettings.SlideShowTimeout = SlideShowDelay;
            
            Global.Current.UserSettings.SaveSettings();

            SettingsVisible = Visibility.Hidden;
        }

        private bool CanUpCommand()
        {
            return SlideShowDelay < 100;            
        }

        private void OnUpCommand()
        {
            // Repeats the CanUpCommand bound so that a direct call still stops at 100. For
            // example, 99 steps to 100, and a further call leaves it at 100.
            if (SlideShowDelay < 100)
            {
                SlideShowDelay += 1;
            }
        }

        private bool CanDownCommand()
        {
            return SlideShowDelay > 1;
        }

        private void OnDownCommand()
        {
            // Stops at 1, so a step down from 1 does nothing.
            if (SlideShowDelay > 1)
            {
                SlideShowDelay -= 1;
            }
        }

        #endregion
    }
}
