/*
 * Keeps the UI-facing state of one media renderer: its playlist, current index, transport state,
 * volume and mute, and the commands and keyboard actions bound to them. User actions go through
 * OnPlay, OnNext, OnPrevious, Stop and the remove commands, which call the data provider and then
 * raise property changes so the bound Visibility and Can* properties recompute. Device outcomes
 * come back three ways: an immediate InvokeResult, the InvokeActionFinished callback, and a
 * 1.5-second poll of the play state. These meet in PlaySucceeded, PlayFailed or the
 * StateChanged_To* helpers. A one-shot threading timer, rearmed after each run, moves onto the
 * dispatcher to refresh the track position or advance the picture slideshow, and a 30-second
 * dispatcher timer re-queries the device if playback stays Transitioning.
 */
#region

using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Serialization;
using MediaController.Commands;
using MediaController.Datasources;
using MediaController.Models;
using UPNPAVTOOLKITlib;
using UPNPLib;
using System.ComponentModel;
using System.Windows.Input;

#endregion

namespace MediaController.ViewModels {
    #region Using Directives

    #endregion

    /// <summary>
    /// Implements IDisposable so the position timer and the renderer event subscriptions made in
    /// the constructor can be released; the finalizer path only sets the disposed flag.
    /// </summary>
    public class RendererViewModel : ViewModelBase, IDisposable {
        #region POSITION_TIMEOUT

        /// <summary>
        /// Delay in milliseconds before the position timer fires again for audio or video;
        /// GetTimerUpdateTime picks between this and the picture value.
        /// </summary>
        public const int POSITION_TIMEOUT = 1000;
        /// <summary>
        /// Shorter delay for picture tracks, so the slideshow clock is checked roughly three times
        /// a second.
        /// </summary>
        public const int PICTURE_POSITION_TIMEOUT = 300;

        #endregion

        public const int IGNORE_STOPPED_SPAN_SECONDS = 5;
        private const int _pos_totalEqualCount = 3;

        private static MainViewModel _mainView;
        private static IDataProvider _dataProvider;
        private bool disposed;
        /// <summary>
        /// One-shot System.Threading.Timer: it is created with an infinite period, so each
        /// TrackUpdatePosition run must rearm it. It becomes null after Dispose, which ends the
        /// cycle.
        /// </summary>
        private Timer _timer;
        private Renderer _renderer;
        /// <summary>
        /// Cached renderer icon, looked up on the first read of Icon and reused afterwards.
        /// </summary>
        private BitmapImage img;
        /// <summary>
        /// Incremented for every item added and handed to each new PlayListItem; clearing the
        /// playlist does not reset it.
        /// </summary>
        private int _listIndex;
        private bool _isOnHold;
        /// <summary>
        /// While true, TrackUpdatePosition skips its work; it is set during seeks, on entering
        /// Transitioning and after a failed position query.
        /// </summary>
        private bool _pauseTrackPositionUpdate;
        private bool _isRepeat;
        private bool _isShuffle;
        private double _volume;
        /// <summary>
        /// Guard timer that only runs while CurrentState is Transitioning: the CurrentState setter
        /// starts it on entering that state and stops it on leaving.
        /// </summary>
        private DispatcherTimer timer_playbackStart;
        private DispatcherTimer timer_getPlayState;
        /// <summary>
        /// Number of consecutive polls that returned Stopped; any other reply resets it to 0, and
        /// StateChanged_ToStopped acts only from the third.
        /// </summary>
        private int i_howManyTimesGetStoppedState;
        /// <summary>
        /// Set by StopAllTimer and cleared in Dispose; StartGetStateTimer restarts polling only
        /// while it is true.
        /// </summary>
        private bool _isTimerGetPlayStateStopped;
        private DelegateCommand _playCommand;
        private DelegateCommand _stopCommand;
        private DelegateCommand _nextCommand;
        private DelegateCommand _previousCommand;
        private DelegateCommand _closeCommand;
        private DelegateCommand _closeConfirmCommand;
        private DelegateCommand _clearPlayListConfirmCommand;
        private DelegateCommand _clearPlayListCommand;
        private DelegateCommand<string> _removeItemCommand;
        private int _pos_equalCount;

        #region Constructors

        /// <summary>
        /// The NameLookups loop applies a saved display name for this device, matched
        /// case-insensitively; if several entries match, the last one wins.
        /// </summary>
        public RendererViewModel(IDataProvider dataProvider, MainViewModel mainView, Renderer renderer) {
            _mainView = mainView;
            _renderer = renderer;
            _dataProvider = dataProvider;

            foreach (NameLookup nl in GenericSingleton<Global>.Current.UserSettings.NameLookups) {
                if (renderer.UniqueDeviceName.Equals(nl.UniqueName, StringComparison.OrdinalIgnoreCase)) {
                    renderer.Name = nl.DisplayName;
                }
            }

            // The first position refresh fires after GetTimerUpdateTime, which is 1000 ms while
            // the playlist is empty. The period is infinite, so the callback does its own
            // rescheduling.
            _timer = new Timer(TrackUpdatePosition, null, GetTimerUpdateTime(), Timeout.Infinite);

            // Both subscriptions are removed again in Dispose(true).
            _renderer.InvokeActionFinishedDelegate += InvokeActionFinished;
            _renderer.StateChanged += Renderer_StateChanged;

            _slideshowHelper = new SlideshowHelper();

            // A DispatcherTimer ticks on the dispatcher of the thread that creates it, so the tick
            // handlers can touch bound state directly.
            timer_playbackStart = new DispatcherTimer(DispatcherPriority.Normal);
            timer_playbackStart.Interval = TimeSpan.FromSeconds(30);
            timer_playbackStart.Tick += timer_playbackStart_Tick;

            //Check the renderer play state every Interval, 1.5 secs in this case, react when the state changed from Stopped to Playing.
            //because some old renderers can't event Stopped state, like ART(Radioshack), Winamp DLNA2.xx  
            timer_getPlayState = new DispatcherTimer();
            // The poll is created here but not started; PlaySucceeded and StartGetStateTimer start
            // it.
            timer_getPlayState.Interval = TimeSpan.FromSeconds(1.5);
            timer_getPlayState.Tick += timer_getPlayState_Tick;
        }

        /// <summary>
        /// Fires once the state has stayed Transitioning for 30 seconds with no outcome. It asks
        /// the device for its state and settles the view model on the answer.
        /// </summary>
        private void timer_playbackStart_Tick(object sender, EventArgs e) {
            try {
                // Stopped first so the one-shot guard does not tick again 30 seconds later while
                // this query is still being handled.
                timer_playbackStart.Stop();
            } catch {
            }
            PlayState currentState = _dataProvider.GetPlayState(_renderer);
            switch (currentState) {
                case PlayState.Play:
                    Renderer_StateChanged("TransportState", "PLAYING");
                    break;

                case PlayState.Pause:
                    Renderer_StateChanged("TransportState", "PAUSED_PLAYBACK");
                    break;

                // Any state other than Play or Pause, Transitioning included, is treated as
                // stopped. OnStop halts polling, records PlayerState.Stop and sends a stop to the
                // device.
                default:
                    OnStop();
                    Renderer_StateChanged("TransportState", "STOPPED");
                    break;
            }
        }
        
        /// <summary>
        /// May be raised off the UI thread. Such calls are requeued onto the dispatcher with
        /// BeginInvoke, so the fields are only changed on the UI thread. Only the Volume message is
        /// handled; any other message name passes through the switch without effect.
        /// </summary>
        private void Renderer_StateChanged(string message, string value) {
            if (Application.Current != null) {
                // Check the calling thread ID agains the dispatcher thread
                if (Application.Current.Dispatcher.CheckAccess()) {
                    // A call queued before Dispose can still run after it; the flag turns it into
                    // a no-op.
                    if (disposed) {
                        return;
                    }

                    double result;
                    switch (message) {
                        case "Volume":
                            // A value that does not parse as a double is dropped, and Volume keeps
                            // its old value with no notification.
                            if (double.TryParse(value, out result)) {
                                _volume = result;
                                OnPropertyChanged("Volume");
                            }
                            break;
                    }
                } else
                    Application.Current.Dispatcher.BeginInvoke(
                        new StateChangedDelegate(Renderer_StateChanged),
                        DispatcherPriority.Normal, new object[] {message, value});
            }
        }

        #endregion

        #region Public Properties

        public Renderer DataItem {
            get { return _renderer; }
        }

        public string UniqueDeviceName {
            get { return _renderer.UniqueDeviceName; }
        }

        /// <summary>
        /// A new name is persisted through SaveOrUpdateCustomName before notifying, so the
        /// constructor applies it again the next time a view model is built for this device.
        /// </summary>
        public string Name {
            get { return _renderer.Name; }
            set {
                if (value != _renderer.Name) {
                    _renderer.Name = value;
                    SaveOrUpdateCustomName();
                    OnPropertyChanged("Name");
                }
            }
        }

        public string Description {
            get { return _renderer.Description; }
        }

        public Visibility Streaming {
            // Hidden rather than Collapsed, so the indicator keeps its layout space when not
            // streaming.
            get { return (_renderer.Streaming ? Visibility.Visible : Visibility.Hidden); }
        }

        public PlayListViewModel PlayList {
            get { return _PlayList; }
        }

        public Visibility PlayImage {
            get { return (CurrentState == PlayState.Play) ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Visibility PauseImage {
            get { return (CurrentState == PlayState.Play) ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// PlayImage and PauseImage are always opposite, so this is Collapsed while playing and
        /// Visible in every other state.
        /// </summary>
        public Visibility PlayButton {
            get {
                return ((PauseImage == Visibility.Collapsed && PlayImage == Visibility.Collapsed ||
                         PauseImage == Visibility.Visible)
                    ? Visibility.Collapsed
                    : Visibility.Visible);
            }
        }

        public Visibility DragNote {
            // Shown only while the playlist is empty and nothing can play; ViewControls is its
            // mirror image.
            get { return ((CanPlay == false && PlayList.Count <= 0) ? Visibility.Visible : Visibility.Collapsed); }
        }

        public Visibility PlayerIcons {
            get { return Visibility.Visible; }
        }

        public Visibility ViewControls {
            get { return ((CanPlay == false && PlayList.Count <= 0) ? Visibility.Hidden : Visibility.Visible); }
        }

        public bool SliderEnabled {
            get { return CanPlay; }
        }

        public bool BinEnabled {
            get { return ((PlayList.Count > 0) ? true : false); }
        }

        /// <summary>
        /// Turning hold on stops playback first through Stop(true), which can report a stop error;
        /// turning it off only clears the flag. No change notification is raised here, so bound
        /// Can* values refresh on the next UpdatePlayerControls.
        /// </summary>
        public bool IsOnHold {
            get { return _isOnHold; }
            set {
                if (value) {
                    Stop();
                }
                _isOnHold = value;
            }
        }

        public bool IsRepeat {
            get { return _isRepeat; }
            set {
                if (_isRepeat != value) {
                    _isRepeat = value;
                    OnPropertyChanged("IsRepeat");
                }
            }
        }

        public bool IsShuffle {
            get { return _isShuffle; }
            set {
                if (_isShuffle != value) {
                    _isShuffle = value;
                    OnPropertyChanged("IsShuffle");
                }
            }
        }

        /// <summary>
        /// Index of the last item that started successfully; OnPlay and PlayFailed fall back to it.
        /// </summary>
        public int PreviousIndex {
            get { return _previousIndex; }
            set { _previousIndex = value; }
        }

        public int SelectedIndex {
            get { return _selectedIndex; }
            set { _selectedIndex = value; }
        }

        /// <summary>
        /// On a real change, every item's CurrentTrack flag is recomputed and all properties
        /// derived from the index are notified. A value of -1 on a non-empty list is undone by the
        /// next CurrentTrack read, which moves it to 0.
        /// </summary>
        public int CurrentIndex {
            get { return _currentIndex; }
            set {
                if (_currentIndex != value) {
                    _currentIndex = value;
                    foreach (PlayListItemViewModel plivm in PlayList) {
                        plivm.CurrentTrack = (plivm == CurrentTrack ? true : false);
                    }
                    OnPropertyChanged("PlayImage");
                    OnPropertyChanged("PauseImage");
                    OnPropertyChanged("SliderEnabled");
                    OnPropertyChanged("BinEnabled");
                    OnPropertyChanged("CurrentIndex");
                    OnPropertyChanged("CurrentTrack");
                    OnPropertyChanged("PlayButton");
                    OnPropertyChanged("CanPlay");
                    OnPropertyChanged("CanStop");
                    OnPropertyChanged("CanPause");
                }
            }
        }

        /// <summary>
        /// Reading has a side effect: with a non-empty list and index -1 it sets CurrentIndex to 0
        /// through the setter, which notifies. With an empty list it returns null and leaves the
        /// index as it is. For example, after the first item goes into an empty list, the first
        /// read returns item 0 and makes it current.
        /// </summary>
        public PlayListItemViewModel CurrentTrack {
            get {
                if (PlayList.Count > 0) {
                    if (CurrentIndex == -1) {
                        CurrentIndex += 1;
                    }
                    return PlayList[CurrentIndex];
                }
                return null;
            }
        }

        public BitmapImage Icon {
            get {
                if (img == null) {
                    img = GenericSingleton<Global>.Current.RendererMapping.GetImage(_renderer.ModelName,
                                                                                    _renderer.ModelNumber);
                }
                return img;
            }
        }

        /// <summary>
        /// Only a real change has any effect. Entering Transitioning arms the 30-second guard and
        /// any other state disarms it, so the guard measures time spent in Transitioning without a
        /// break.
        /// </summary>
        public PlayState CurrentState {
            get { return currentState; }
            set {
                if (currentState != value) {
                    currentState = value;
                    OnPropertyChanged("CurrentState");
                    OnPropertyChanged("CanPlay");
                    OnPropertyChanged("CanStop");
                    OnPropertyChanged("CanPause");

                    // Refreshes button enablement and locks or unlocks the current item's remove
                    // button for the new state.
                    UpdatePlayerControls();
                    OnMinusButtonEnabled();
                    if (value == PlayState.Transitioning) {
                        timer_playbackStart.Start();
                    } else {
                        timer_playbackStart.Stop(); //Stop when state change
                    }
                }
            }
        }

        public bool CanMovePrevious {
            // Moving is blocked while on hold, with an empty list or during Transitioning;
            // CanMoveNext applies the same test and also logs a Transitioning refusal.
            get { return (!IsOnHold && PlayList.Count > 0 && currentState != PlayState.Transitioning); }
        }

        public bool CanMoveNext {
            get {
                if (currentState == PlayState.Transitioning) {
                    GenericSingleton<Global>.Current.LogProvider.WriteLine("PLT:[CanMoveNext]currentState==Transitioning");
                }
                return (!IsOnHold && PlayList.Count > 0 && currentState != PlayState.Transitioning);
            }
        }

        public bool CanPlay {
            // Stays true while playing, which is what lets OnPlay act as a pause toggle.
            get { return (!IsOnHold && CurrentTrack != null && currentState != PlayState.Transitioning); }
        }

        public bool CanPause {
            get { return (!IsOnHold && CurrentTrack != null && CurrentState == PlayState.Play); }
        }

        public bool CanStop {
            get {
                return
                    (!IsOnHold && CurrentTrack != null && CurrentState != PlayState.Stopped &&
                     currentState != PlayState.Transitioning);
            }
        }

        /// <summary>
        /// After a successful set, the stored value is read back from the device rather than taken
        /// from the request, so a device that rounds or clamps shows its own number. A failed or
        /// disallowed set keeps the old value but still notifies, so the bound control returns to
        /// it.
        /// </summary>
        public double Volume {
            get { return _volume; }
            set {
                if (value != _volume) {
                    if (SetVolume(value)) {
                        _volume = GetVolume();
                    }
                    OnPropertyChanged("Volume");
                }
            }
        }

        /// <summary>
        /// Support is probed once by writing the device's current volume back to it. Any exception
        /// marks volume as unsupported for the life of this instance, and the cached answer is
        /// reused on later reads.
        /// </summary>
        public bool CanSetVolume {
            get {
                // && binds tighter than ||, so this returns false when on hold, or when the state
                // is neither Play nor Pause; in that case no probe runs.
                if (IsOnHold || CurrentState != PlayState.Play && CurrentState != PlayState.Pause)
                    return false;

                if (_supportsSetVolume == null) {
                    try {
                        _dataProvider.SetVolume(_renderer, _dataProvider.GetVolume(_renderer));
                        _supportsSetVolume = true;
                    }
                    catch {
                        _supportsSetVolume = false;
                    }
                }

                return _supportsSetVolume.Value;
            }
        }

        public Visibility ClearPlayListConfirm {
            get { return _clearPlayListConfirmVisibility; }
            set {
                if (value != _clearPlayListConfirmVisibility) {
                    _clearPlayListConfirmVisibility = value;
                    OnPropertyChanged("ClearPlayListConfirm");
                }
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Each command is created on its first read and then reused.
        /// </summary>
        public ICommand PlayCommand {
            get {
                if (_playCommand == null)
                    _playCommand = new DelegateCommand(OnPlay);
                return _playCommand;
            }
        }

        public ICommand NextCommand {
            get {
                if (_nextCommand == null)
                    _nextCommand = new DelegateCommand(OnNext);
                return _nextCommand;
            }
        }

        public ICommand StopCommand {
            get {
                if (_stopCommand == null)
                    _stopCommand = new DelegateCommand(OnStop);
                return _stopCommand;
            }
        }

        public ICommand PreviousCommand {
            get {
                if (_previousCommand == null)
                    _previousCommand = new DelegateCommand(OnPrevious);
                return _previousCommand;
            }
        }

        public ICommand CloseCommand {
            get {
                if (_closeCommand == null)
                    _closeCommand = new DelegateCommand(OnCloseCommand);
                return _closeCommand;
            }
        }

        public ICommand RemoveItemCommand {
            get {
                if (_removeItemCommand == null)
                    _removeItemCommand = new DelegateCommand<string>(OnRemoveItemCommand);
                return _removeItemCommand;
            }
        }

        public ICommand ClearPlayListConfirmCommand {
            get {
                if (_clearPlayListConfirmCommand == null)
                    _clearPlayListConfirmCommand = new DelegateCommand(OnClearPlayListConfirmCommand);
                return _clearPlayListConfirmCommand;
            }
        }

        public ICommand CloseConfirmCommand {
            get {
                if (_closeConfirmCommand == null)
                    _closeConfirmCommand = new DelegateCommand(OnCloseConfirmCommand);
                return _closeConfirmCommand;
            }
        }

        public ICommand ClearPlayListCommand {
            get {
                if (_clearPlayListCommand == null)
                    _clearPlayListCommand = new DelegateCommand(OnClearPlayListCommand);
                return _clearPlayListCommand;
            }
        }

        /// <summary>
        /// Disables the current item's remove button only while Transitioning and enables it in
        /// every other state; with no current item it does nothing.
        /// </summary>
        private void OnMinusButtonEnabled() {
            if (CurrentTrack != null) {
                if (CurrentState == PlayState.Transitioning) {
                    CurrentTrack.MinusButtonEnabled = false;
                } else {
                    CurrentTrack.MinusButtonEnabled = true;
                }
            }
        }

        /// <summary>
        /// Shows the clear-playlist confirmation; ClearPlayListCommand or CloseConfirmCommand hides
        /// it again.
        /// </summary>
        protected void OnClearPlayListConfirmCommand() {
            ClearPlayListConfirm = Visibility.Visible;
        }

        protected void OnCloseConfirmCommand() {
            ClearPlayListConfirm = Visibility.Hidden;
        }

        /// <summary>
        /// Stop runs while CurrentTrack still exists, since it returns early once the list is
        /// empty; the index is then reset to -1, meaning no current item.
        /// </summary>
        protected void OnClearPlayListCommand() {
            Stop();
            PlayList.Clear();
            CurrentIndex = -1;
            ClearPlayListConfirm = Visibility.Hidden;
            OnPropertyChanged("PlayList");
            OnPropertyChanged("PlayImage");
            OnPropertyChanged("PlayButton");
            OnPropertyChanged("PauseImage");
            OnPropertyChanged("CurrentTrack");
            OnPropertyChanged("DragNote");
            OnPropertyChanged("ViewControls");
            OnPropertyChanged("PlayerIcons");
            UpdatePlayerControls();
        }

        /// <summary>
        /// Bound variant: removing an item that is playing or paused moves playback on to the item
        /// that takes its place.
        /// </summary>
        protected void OnRemoveItemCommand(string number) {
            OnRemoveItemCommand(number, true);
        }

        /// <summary>
        /// number is the item's display number, one more than its slot when it was added. First
        /// throws InvalidOperationException if no item carries that number.
        /// </summary>
        protected void OnRemoveItemCommand(string number, bool isTryToPlayNext) {
            PlayListItemViewModel current = PlayList.First(p => p.Number.Equals(number));

            bool playNext = false;
            //Remove the playing one, then can't find notifications after closing, so startup the next one. 
            if (isTryToPlayNext) {
                if (CurrentState == PlayState.Play || CurrentState == PlayState.Pause) {
                    if (CurrentTrack == current) {
                        // Only the current item stops the device. A successful stop sets Stopped,
                        // so the later OnPlay starts the next item instead of pausing.
                        if (_dataProvider.Stop(DataItem, current.DataItem)) {
                            CurrentState = PlayState.Stopped;
                        } else {
                            SetError(StandardError.Stop);
                        }
                        if (CurrentTrack.IsPictureTrack) {
                            _slideshowHelper.Stop();
                        }
                        playNext = true;
                    }
                }
            }

            //remove the item from playlist
            PlayList.Remove(current);
            // The display number becomes a zero-based slot. Example: removing number 3, which is
            // slot 2, while CurrentIndex is 4 moves the index to 3 and keeps the same track. If
            // slot 2 of 3 was current, the count drops to 2, equal to the slot, so the index wraps
            // to 0.
            int index = 0;
            int.TryParse(number, out index);
            index--;
            if (index == PlayList.Count && index == CurrentIndex) {
                CurrentIndex = 0;
            } else if (index < CurrentIndex) {
                CurrentIndex -= 1;
            }

            if (PlayList.Count == 0) {
                CurrentState = PlayState.Stopped;
            }

            //Play next!
            if (playNext)
                OnPlay();

            // When the index did not change, its setter did not run, so the item that moved into
            // the current slot is flagged here.
            if (CurrentTrack != null) {
                CurrentTrack.CurrentTrack = true;
            }
            OnPropertyChanged("PlayList");
            OnPropertyChanged("CurrentTrack");
            OnPropertyChanged("PlayImage");
            OnPropertyChanged("PlayButton");
            OnPropertyChanged("PauseImage");
            OnPropertyChanged("DragNote");
            OnPropertyChanged("ViewControls");
            OnPropertyChanged("PlayerIcons");
            UpdatePlayerControls();
        }

        /// <summary>
        /// Hides the main window element named Player; if no such element exists, nothing happens.
        /// </summary>
        protected void OnCloseCommand() {
            FrameworkElement elFrameworkElement = Application.Current.MainWindow.FindName("Player") as FrameworkElement;
            if (elFrameworkElement != null) {
                elFrameworkElement.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Polling is stopped and PlayerState.Stop recorded before the device call.
        /// StateChanged_ToStopped ignores Stopped polls while that value is set, so a user stop
        /// does not advance the list.
        /// </summary>
        protected void OnStop() {
            if (timer_getPlayState.IsEnabled)
                timer_getPlayState.Stop();
            
            playerState = PlayerState.Stop;

            Stop();
        }

        /// <summary>
        /// The state switches to Pause before the device call, so the controls change at once. A
        /// failed pause on a picture reports no error, and a picture's slideshow clock is paused
        /// locally either way.
        /// </summary>
        protected void OnPause() {
            if (timer_getPlayState.IsEnabled)
                timer_getPlayState.Stop();

            playerState = PlayerState.Pause;
            CurrentState = PlayState.Pause;

            // Requires a current track; OnPlay reaches this only when CanPlay holds.
            if (!_dataProvider.Pause(DataItem, CurrentTrack.DataItem)) {
                if (!CurrentTrack.DataItem.IsPictureTrack)
                    SetError(StandardError.Pause);
            }
            if (CurrentTrack.IsPictureTrack) {
                _slideshowHelper.Pause();
            }
        }

        /// <summary>
        /// A picture starts its slideshow clock, or resumes it after a pause.
        /// </summary>
        private void OnPlayPictureSucceeded() {
            // StartOrResume either starts the clock or continues it from where a pause left it.
            _slideshowHelper.StartOrResume();
        }

        private void OnPlayAudioOrVideoSucceeded() {
            playerState = PlayerState.Play;

            // Removing before adding keeps exactly one seek handler on the item, however many
            // times it is played.
            CurrentTrack.CurrentPosition.SeekPosition -= CurrentPosition_SeekPosition;
            CurrentTrack.CurrentPosition.SeekPosition += CurrentPosition_SeekPosition;
        }

        /// <summary>
        /// Acts as a toggle: while playing it pauses; while stopped or paused it plays.
        /// Transitioning is excluded through CanPlay. An iResult of OK is an immediate success and
        /// FAILED a failure. Any other value leaves the state Transitioning until
        /// InvokeActionFinished reports the outcome or the 30-second guard fires.
        /// </summary>
        protected void OnPlay() {
            // When play is not allowed (on hold, no track, or Transitioning), the index goes back
            // to the last item that played.
            if (!CanPlay) {
                CurrentIndex = PreviousIndex;
                return;
            }

            if (CurrentState == PlayState.Play) {
                OnPause();
                Thread.Sleep(200);
            } else if (CurrentState == PlayState.Stopped || CurrentState == PlayState.Pause) {
                // Transitioning is set before the device call, which makes CanPlay false, so a
                // second press during the request only resets the index.
                CurrentState = PlayState.Transitioning;
                OnPropertyChanged("PlayImage");
                OnPropertyChanged("PauseImage");
                OnPropertyChanged("PlayButton");

                InvokeResult ir = _dataProvider.Play(DataItem, CurrentTrack.DataItem);
                if (ir.iResult == InvokeResult.OK) {
                    // sResult identifies the item the device started; PlaySucceeded looks it up by
                    // GUID to set the index.
                    PlaySucceeded(ir.sResult);
                } else if (ir.iResult == InvokeResult.FAILED) {
                    PlayFailed();
                }
            }
        }

        /// <summary>
        /// Handles the item's seek request, given as a percentage of the duration. Position polling
        /// is suspended while the seek runs and turned back on in finally, even if the seek throws.
        /// </summary>
        private void CurrentPosition_SeekPosition(double position) {
            _pauseTrackPositionUpdate = true;
            try {
                SeekToPosition(position);
                //Special treatment for pause test
                if (CurrentState == PlayState.Pause) {
                    // While paused, polling does not update the position, so it is computed here
                    // from the percentage view.
                    CurrentTrack.CurrentPosition.Position = GetPositionFromDouble(CurrentTrack.CurrentPosition.PositionView);
                }
            }
            finally {
                _pauseTrackPositionUpdate = false;
            }
        }

        /// <summary>
        /// Advances one item, wrapping from the last to the first, and starts it. Example with 3
        /// items: index 0 goes to 1 and index 2 wraps to 0. The old item is unflagged before the
        /// move and the new one flagged after.
        /// </summary>
        protected void OnNext() {
            GenericSingleton<Global>.Current.LogProvider.WriteLine("PLT:[OnNext] OnNext called\n");
            if (CanMoveNext) {
                GenericSingleton<Global>.Current.LogProvider.WriteLine("PLT:[OnNext] CanMoveNext true\n");
                PlayList[CurrentIndex].CurrentTrack = false;
                CurrentTrack.CurrentPosition.SeekPosition -= CurrentPosition_SeekPosition;
                CurrentTrack.CurrentPosition.SeekPosition += CurrentPosition_SeekPosition;
                if (CurrentIndex < PlayList.Count - 1) {
                    CurrentIndex += 1;
                    GenericSingleton<Global>.Current.LogProvider.WriteLine("PLT:[OnNext] TryPlayCurrentItem begin\n");
                    TryPlayCurrentItem();
                    GenericSingleton<Global>.Current.LogProvider.WriteLine("PLT:[OnNext] TryPlayCurrentItem end\n");
                } else {
                    CurrentIndex = 0;
                    TryPlayCurrentItem();
                }
                PlayList[CurrentIndex].CurrentTrack = true;
                if (CurrentTrack != null && CurrentTrack.IsPictureTrack) {
                    // A picture reached this way gets its slideshow clock reset to the start.
                    _slideshowHelper.Reset();
                }
                OnPropertyChanged("CurrentTrack");
                UpdatePlayerControls();
            }
            GenericSingleton<Global>.Current.LogProvider.WriteLine("PLT:[OnNext] CanMoveNext is false\n");
        }

        /// <summary>
        /// While playing, and more than 3 seconds into the track, this restarts the current track
        /// instead of going back. From the first item it wraps to the last, and a picture gets a
        /// fresh slideshow clock.
        /// </summary>
        protected void OnPrevious() {
            if (CanMovePrevious) {
                if (this.CurrentState == PlayState.Play) {
                    // Position is the last value the position refresh wrote, so the 3-second test
                    // uses what the most recent poll saw.
                    if (PlayList[CurrentIndex].CurrentPosition.Position.TotalSeconds > 3) {
                        SeekToPosition(0);
                        return;
                    }
                }
                CurrentTrack.CurrentPosition.SeekPosition -= CurrentPosition_SeekPosition;
                CurrentTrack.CurrentPosition.SeekPosition += CurrentPosition_SeekPosition;
                PlayList[CurrentIndex].CurrentTrack = false;
                if (CurrentIndex > 0) {
                    CurrentIndex -= 1;
                } else {
                    CurrentIndex = PlayList.Count - 1;
                }
                TryPlayCurrentItem();
                PlayList[CurrentIndex].CurrentTrack = true;
                if (CurrentTrack != null && CurrentTrack.IsPictureTrack) {
                    _slideshowHelper = new SlideshowHelper();
                    CurrentTrack.CurrentPosition.Duration = _slideshowHelper.Duration;
                    CurrentTrack.CurrentPosition.Position = _slideshowHelper.Position;
                    _slideshowHelper.Start();
                }
                OnPropertyChanged("CurrentTrack");
                UpdatePlayerControls();
            }
        }

        /// <summary>
        /// Same request path as OnPlay, without the CanPlay check or the pause toggle; an
        /// asynchronous reply is left to InvokeActionFinished. On immediate success the current
        /// item's own GUID is passed, so PlaySucceeded keeps the index that was just chosen.
        /// </summary>
        private void TryPlayCurrentItem() {
            CurrentState = PlayState.Transitioning;
            OnPropertyChanged("PlayImage");
            OnPropertyChanged("PauseImage");
            OnPropertyChanged("PlayButton");

            int result = _dataProvider.Play(DataItem, CurrentTrack.DataItem).iResult;
            if (result == InvokeResult.FAILED) {
                PlayFailed();
            } else if (result == InvokeResult.OK) {
                PlaySucceeded(CurrentTrack.DataItem.GUID);
            }
        }

        public void Play() {
            OnPlay();
        }

        /// <summary>
        /// Stops the poll and the Transitioning guard but not the position timer. The flag lets
        /// StartGetStateTimer resume polling later, and each Stop has its own empty catch so one
        /// failure does not skip the other.
        /// </summary>
        public void StopAllTimer() {
            //Force Stop timers
            try {
                timer_getPlayState.Stop();
                _isTimerGetPlayStateStopped = true;
            } catch {
            }

            try {
                timer_playbackStart.Stop();
            } catch {
            }
        }

        /// <summary>
        /// Does nothing unless StopAllTimer ran before. Stopping first makes Start count the
        /// 1.5-second interval from now.
        /// </summary>
        public void StartGetStateTimer() {
            if (_isTimerGetPlayStateStopped) {
                //Sometimes, will async playlist to next renderer is issused (need avoid)
                if (timer_getPlayState.IsEnabled)
                    timer_getPlayState.Stop();

                timer_getPlayState.Start();
            }
        }

        public void Stop() {
            Stop(true);
        }
    
        /// <summary>
        /// With no current track nothing is sent and the controls are not refreshed. A stop goes to
        /// the device only from Play, Pause or Transitioning, and the state becomes Stopped whether
        /// or not the device accepts it; displayMessage only decides whether a failure is reported.
        /// </summary>
        public void Stop(bool displayMessage) {
            if (CurrentTrack == null) {
                return;
            }
            if (CurrentState == PlayState.Play || CurrentState == PlayState.Pause ||
                CurrentState == PlayState.Transitioning) {
                // The seek handler is detached so the stopped item no longer forwards slider
                // seeks.
                CurrentTrack.CurrentPosition.SeekPosition -= CurrentPosition_SeekPosition;
                if (_dataProvider.Stop(DataItem, CurrentTrack.DataItem)) {
                    // The progress view goes back to 0 only when the device confirmed the stop.
                    CurrentTrack.CurrentPosition.PositionView = 0;
                    CurrentState = PlayState.Stopped;
                } else {
                    if (displayMessage)
                        SetError(StandardError.Stop);

                    //Force the stop state
                    CurrentState = PlayState.Stopped;
                }
            }
            UpdatePlayerControls();
        }

        public void Update(string property) {
            OnPropertyChanged(property);
        }

        /// <summary>
        /// Queues the add at Background priority, behind pending higher-priority dispatcher work;
        /// the container travels as the delegate's state argument.
        /// </summary>
        public void AddToPlayListAsync(LibraryContainer c) {
            Application.Current.Dispatcher.BeginInvoke(
                new ParameterizedThreadStart(state => AddToPlayList(state as LibraryContainer)),
                DispatcherPriority.Background, new object[] {c});
        }

        /// <summary>
        /// Music and photo albums are expanded recursively, while any other child, even a plain
        /// container, is added as one item. The list is capped at 999 items and further items are
        /// skipped without notice. Adding the first item to an empty list schedules playback
        /// through PlayAsync.
        /// </summary>
        public void AddToPlayList(LibraryContainer c) {
            if (c.IsContainer) {
                foreach (LibraryContainer child in c.Children) {
                    if (child.IsMusicAlbum || child.IsPhotoAlbum) {
                        AddToPlayList(child);
                    } else if (PlayList.Count < 999) {
                        // The display number is Count + 1 when the item is added; for example, the
                        // fourth item added to a list of three gets 4.
                        PlayList.Add(new PlayListItemViewModel(PlayList.Count + 1,
                                                               new PlayListItem(child, _listIndex++)));
                        if (PlayList.Count == 1)
                            PlayAsync();
                    }
                }
            } else {
                if (PlayList.Count < 999) {
                    PlayListItemViewModel item = new PlayListItemViewModel(PlayList.Count + 1,
                                                                           new PlayListItem(c, _listIndex++));
                    try {
                        // An empty list is replaced by a new PlayListViewModel before the first
                        // add, and any exception from the add is swallowed.
                        if (PlayList.Count == 0) {
                            this._PlayList = new PlayListViewModel();
                        }
                        PlayList.Add(item);
                    } catch {
                    }
                }

                if (PlayList.Count == 1)
                    PlayAsync();
            }

            OnPropertyChanged("PlayList");
            OnPropertyChanged("CurrentTrack");
            OnPropertyChanged("DragNote");
            OnPropertyChanged("ViewControls");
            OnPropertyChanged("PlayerIcons");
            UpdatePlayerControls();
        }

        /// <summary>
        /// position is a percentage from 0 to 100 of the track duration. Pictures ignore it and
        /// restart their slideshow clock with a new helper.
        /// </summary>
        public void SeekToPosition(double position) {
            if (CurrentTrack != null && CurrentTrack.IsPictureTrack) {
                _slideshowHelper = new SlideshowHelper();
                CurrentTrack.CurrentPosition.Duration = _slideshowHelper.Duration;
                CurrentTrack.CurrentPosition.Position = _slideshowHelper.Position;
                _slideshowHelper.Start();
            } else {
                TimeSpan newPosition = GetPositionFromDouble(position);
                TimeSpan full = newPosition;
                //Deal with wierd DMR duration/position
                TimeSpan duration = CurrentTrack.CurrentPosition.Duration;

                // A seek exactly to the duration is moved back one second. Example: a 200-second
                // track at 100 gives 200 s, which is sent as 199 s.
                if (duration.Equals(full)) {
                    full -= TimeSpan.FromSeconds(1);
                }
                if (!_dataProvider.Seek(_renderer, full)) {
                    // A failed seek to 0, as used by OnPrevious to restart a track, is not
                    // reported.
                    if (position > 0)
                        SetError(StandardError.Seek);
                }
            }
        }

        /// <summary>
        /// Converts a percentage to time. Example: a 240-second duration gives a factor of 2.4, so
        /// 25 maps to 60 seconds; a zero duration always gives zero.
        /// </summary>
        private TimeSpan GetPositionFromDouble(double position) {
            double factor = CurrentTrack.CurrentPosition.Duration.TotalSeconds / 100;
            TimeSpan newPosition = TimeSpan.FromSeconds(factor*position);
            return newPosition;
        }

        public void StartTrackUpdatePosition() {
            // Rearms the one-shot position timer with the interval for the current track type.
            _timer.Change(GetTimerUpdateTime(), Timeout.Infinite);
        }

        public void StopTrackUpdatePosition() {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private delegate void TrackUpdatePositionDelegate(object state);

        /// <summary>
        /// Static, so every renderer view model shares this lock.
        /// </summary>
        public static object _SyncLock = new object();

        /// <summary>
        /// Timer callback on a thread-pool thread: it reposts itself to the dispatcher, then on the
        /// UI thread pauses the timer, refreshes the position and rearms in finally. The next tick
        /// is therefore counted from the end of this one, and runs never overlap. Work is done only
        /// while playing with updates not suspended.
        /// </summary>
        private void TrackUpdatePosition(object state) {
            if (Application.Current == null)
                return;

            try {
                if (Application.Current.Dispatcher.CheckAccess()) {
                    lock (_SyncLock) {
                        if (_timer != null)
                            _timer.Change(Timeout.Infinite, Timeout.Infinite);

                        try {
                            if (CurrentTrack != null && !_pauseTrackPositionUpdate && CurrentState == PlayState.Play) {
                                // Pictures have no device position: the slideshow helper supplies
                                // both duration and position, and an expired clock is reset before
                                // the list advances.
                                if (CurrentTrack != null && CurrentTrack.IsPictureTrack) {
                                    if (_slideshowHelper.HasExpired()) {
                                        _slideshowHelper.Reset();
                                        CurrentTrack.CurrentPosition.Duration = _slideshowHelper.Duration;
                                        CurrentTrack.CurrentPosition.Position = _slideshowHelper.Position;
                                        MoveToNextTrack();
                                    } else {
                                        CurrentTrack.CurrentPosition.Duration = _slideshowHelper.Duration;
                                        CurrentTrack.CurrentPosition.Position = _slideshowHelper.Position;
                                    }
                                } else if (CurrentTrack != null) {
                                    try {
                                        PlayListItemPosition positionMetaData =
                                            _dataProvider.GetCurrentTrackPosition(DataItem);
                                        if (CurrentTrack != null) {
                                            // A zero duration from the device keeps the last known
                                            // duration and updates only the position.
                                            if (positionMetaData.Duration != new TimeSpan(0, 0, 0)) {
                                                CurrentTrack.CurrentPosition.Position = positionMetaData.Position;
                                                CurrentTrack.CurrentPosition.Duration = positionMetaData.Duration;
                                            } else
                                                CurrentTrack.CurrentPosition.Position = positionMetaData.Position;
                                        }
                                    }
                                    catch (StandardErrorException) {
                                        // A StandardErrorException from the query suspends further
                                        // position polling and reports the renderer as removed.
                                        DisableTrackPositionUpdates(true);
                                        _dataProvider.ReportRendererRemoval(_renderer);
                                    }
                                }
                            }
                        }
                        finally {
                            // Rearming uses the interval for the current track, which may have
                            // changed; moving onto a picture switches to 300 ms. After Dispose the
                            // timer is null and the cycle ends.
                            if (_timer != null)
                                _timer.Change(GetTimerUpdateTime(), Timeout.Infinite);
                        }
                    }
                } else {
                    Application.Current.Dispatcher.BeginInvoke(
                        new TrackUpdatePositionDelegate(TrackUpdatePosition),
                        DispatcherPriority.Normal, new object[] {state});
                }
            } catch (InvalidOperationException) {
                // An InvalidOperationException anywhere in the attempt requeues the whole call on
                // the dispatcher.
                Application.Current.Dispatcher.BeginInvoke(
                    new TrackUpdatePositionDelegate(TrackUpdatePosition),
                    DispatcherPriority.Normal, new object[] {state});
            }
        }

        private void CheckPositionStable(TimeSpan positionFromDMR) {
            if (_previousPosition == TimeSpan.FromSeconds(0)) {
                _previousPosition = positionFromDMR;
                return;
            }

            if (_previousPosition == positionFromDMR && CurrentState == PlayState.Play) {
                _pos_equalCount++;
            } else {
                _pos_equalCount = 0;
                _previousPosition = positionFromDMR;
            }
            if (_pos_equalCount == _pos_totalEqualCount) {
                _pos_equalCount = 0;
                MoveToNextTrack();
            }
        }

        /// <summary>
        /// Decides what follows a finished item. A lone picture stops unless repeat is on, in which
        /// case its clock has already been reset and it keeps showing. At the last item of a list,
        /// or a single audio or video item, repeat wraps through OnNext and otherwise playback
        /// stops. Anywhere else the list moves to the next item. While CanMoveNext is false nothing
        /// moves.
        /// </summary>
        private void MoveToNextTrack() {
            if (PlayList.Count == 1 && PlayList[0] == CurrentTrack && CurrentTrack.IsPictureTrack) {
                if (!IsRepeat) {
                    Stop();
                    GenericSingleton<Global>.Current.LogProvider.WriteLine("PLT:[MoveToNextTrack] Stop 1");
                }
            } else {
                if (CanMoveNext) {
                    GenericSingleton<Global>.Current.LogProvider.WriteLine("PLT:[MoveToNextTrack] CanMoveNext true");
                    if (PlayList.Count == 1 || CurrentIndex == PlayList.Count - 1) {
                        if (IsRepeat) {
                            OnNext();
                            GenericSingleton<Global>.Current.LogProvider.WriteLine("PLT:[MoveToNextTrack] OnNext 1");
                        } else {
                            Stop();
                            GenericSingleton<Global>.Current.LogProvider.WriteLine("PLT:[MoveToNextTrack] Stop 2");
                        }
                    } else {
                        OnNext();
                        GenericSingleton<Global>.Current.LogProvider.WriteLine("PLT:[MoveToNextTrack] OnNext 2");
                    }
                }
                GenericSingleton<Global>.Current.LogProvider.WriteLine("PLT:[MoveToNextTrack] CanMoveNext false");
            }
            GenericSingleton<Global>.Current.LogProvider.WriteLine("PLT:[MoveToNextTrack] 1");
        }

        /// <summary>
        /// Notifies every property the transport controls bind to; callers use it after any change
        /// to state, index or playlist.
        /// </summary>
        public void UpdatePlayerControls() {
            OnPropertyChanged("CurrentState");
            OnPropertyChanged("CanMovePrevious");
            OnPropertyChanged("CanMoveNext");
            OnPropertyChanged("CanPlay");
            OnPropertyChanged("CanSetVolume");
            OnPropertyChanged("PlayImage");
            OnPropertyChanged("PauseImage");
            OnPropertyChanged("PlayButton");
            OnPropertyChanged("SliderEnabled");
            OnPropertyChanged("BinEnabled");
            OnPropertyChanged("DragNote");
            OnPropertyChanged("ViewControls");
            OnPropertyChanged("PlayerIcons");
        }

        /// <summary>
        /// Sends a volume only while playing or paused and returns false otherwise without an
        /// error. Pictures report success without contacting the device.
        /// </summary>
        public bool SetVolume(double volume) {
            if ((CurrentState == PlayState.Play) || (CurrentState == PlayState.Pause))
            {
                if (CurrentTrack != null && CurrentTrack.IsPictureTrack)
                    return true; //no need setvolume for picture

                if (_dataProvider.SetVolume(DataItem, volume)) {
                    return true;
                } else {
                    SetError(StandardError.Volume);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// 50 is the fallback whenever no device reading is used: not playing or paused, a picture,
        /// or volume already marked unsupported. A device reply of -1 marks volume unsupported for
        /// good, and later calls return 50 without asking.
        /// </summary>
        public double GetVolume() {
            double volume = 50;
            if (_canDoVolume) {
                if ((currentState == PlayState.Play) || (currentState == PlayState.Pause)) {
                    if (CurrentTrack != null && CurrentTrack.IsPictureTrack)
                        return 50;

                    volume = _dataProvider.GetVolume(DataItem);
                    if (volume == -1) //Device can't get a valid volume
                    {
                        _canDoVolume = false;
                    } else {
                        return volume;
                    }
                } else
                    return 50;
            }
            return 50;
        }

        /// <summary>
        /// Reports a mute error to the main view when the device rejects the change.
        /// </summary>
        public bool SetMute(bool fMute) {
            if (_dataProvider.SetMute(DataItem, fMute)) {
                return true;
            } else {
                SetError(StandardError.Mute);
                return false;
            }
        }

        /// <summary>
        /// A null reply marks mute unsupported for good; from then on false is returned without
        /// asking the device.
        /// </summary>
        public bool GetMute() {
            if (_canDoMute) {
                bool? muted = _dataProvider.GetMute(DataItem);
                if (muted != null)
                    return (bool) muted;
                else
                    _canDoMute = false;
            }
            return false;
        }

        public Visibility CanMute {
            get { return (_canDoMute ? Visibility.Visible : Visibility.Collapsed); }
        }

        private bool _canDoVolume = true;
        private bool _canDoMute = true;

        /// <summary>
        /// Matches the device case-insensitively, as the constructor does, updates the first match
        /// and saves; with no match a new entry is added and saved.
        /// </summary>
        private void SaveOrUpdateCustomName() {
            //Look to see if the name already exists
            foreach (NameLookup n in GenericSingleton<Global>.Current.UserSettings.NameLookups) {
                if (n.UniqueName.Equals(UniqueDeviceName, StringComparison.OrdinalIgnoreCase)) {
                    n.DisplayName = Name;

                    GenericSingleton<Global>.Current.UserSettings.SaveSettings();

                    return;
                }
            }

            //Add a new custom name
            GenericSingleton<Global>.Current.UserSettings.NameLookups.Add(new NameLookup
                                                            {UniqueName = UniqueDeviceName, DisplayName = Name});

            GenericSingleton<Global>.Current.UserSettings.SaveSettings();
        }

        #region TrackUpdatePosition Helper Functions

        /// <summary>
        /// Example: a picture as current track gives 300 ms, while audio, video or an empty list
        /// gives 1000 ms.
        /// </summary>
        private int GetTimerUpdateTime() {
            return (CurrentTrack != null && CurrentTrack.IsPictureTrack
                        ? PICTURE_POSITION_TIMEOUT
                        : POSITION_TIMEOUT);
        }

        #endregion

        /// <summary>
        /// Forwards the error to the main view; without one the error is dropped.
        /// </summary>
        public void SetError(StandardError eCode) {
            if (_mainView != null)
                _mainView.SetError(eCode);
        }

        /// <summary>
        /// -1 means no current item; the CurrentTrack getter turns it into 0 once the list has
        /// items.
        /// </summary>
        private int _currentIndex = -1;
        /// <summary>
        /// -1 until some item has played; PlayFailed only restores it when it is still a valid
        /// slot.
        /// </summary>
        private int _previousIndex = -1;
        private int _selectedIndex = -1;
        private PlayListViewModel _PlayList = new PlayListViewModel();
        private Visibility _clearPlayListConfirmVisibility = Visibility.Hidden;
        private SlideshowHelper _slideshowHelper = new SlideshowHelper();
        private PlayState currentState = PlayState.Stopped;
        /// <summary>
        /// The state last requested or confirmed locally, kept apart from CurrentState, which
        /// follows the device. StateChanged_ToStopped auto-advances only when this is not Stop.
        /// </summary>
        private PlayerState playerState = PlayerState.Stop;
        /// <summary>
        /// null until CanSetVolume first probes the device; after that it holds the cached answer.
        /// </summary>
        private bool? _supportsSetVolume;

        public void RemoveServerMedia(ServerViewModel svm) {
            // Removes every playlist item that belongs to the server behind this view model.
            RemoveServerMedia(svm.ItemData);
        }

        /// <summary>
        /// After a removal the loop does not advance, because the next item has shifted into the
        /// same slot. Removing the current track only marks the state Stopped locally; no stop is
        /// sent to the device. The index, set through the field, follows the current item, wraps to
        /// 0 when nothing is left from it on, and is -1 once the list empties.
        /// </summary>
        public void RemoveServerMedia(Server server) {
            // Example: items A on server X, B on Y and C on X, with C current at index 2. Removing
            // A shifts the index to 1. C at slot 1 is then removed without a shift, which leaves
            // index 1 past the one-item list, so it wraps to 0 and B becomes current.
            int startAt = 0;
            //Remove all the songs under the same server
            while (PlayList.Count != startAt) {
                PlayListItemViewModel current = PlayList.ElementAt(startAt);

                // Items are matched to the server by unique device name, ignoring case.
                if (current.DataItem.DataItem.Server.UniqueDeviceName.Equals(server.UniqueDeviceName,
                                                                             StringComparison.OrdinalIgnoreCase)) {
                    if (current.CurrentTrack == true) {
                        CurrentState = PlayState.Stopped;
                    }
                    // An item before the current one shifts the current index back by one.
                    if (startAt < _currentIndex) {
                        _currentIndex -= 1;
                    }

                    PlayList.Remove(current);
                    continue;
                }

                startAt += 1;
            }

            if (PlayList.Count <= 0) {
                _currentIndex = -1;
            } else if (_currentIndex >= PlayList.Count) {
                // The current track was removed with everything after it; as in
                // OnRemoveItemCommand, the index wraps to 0.
                _currentIndex = 0;
            }

            OnPropertyChanged("PlayList");
            OnPropertyChanged("PlayImage");
            OnPropertyChanged("PlayButton");
            OnPropertyChanged("PauseImage");
            OnPropertyChanged("CurrentTrack");
            OnPropertyChanged("DragNote");
            OnPropertyChanged("ViewControls");
            OnPropertyChanged("PlayerIcons");
            UpdatePlayerControls();
        }

        #region Set, Get, Stop, Play
        private TimeSpan _previousPosition = TimeSpan.FromSeconds(0);


        #endregion

        #region Set Disable/Enable Update Position

        /// <summary>
        /// true suspends the work done by TrackUpdatePosition; false lets it resume.
        /// </summary>
        public void DisableTrackPositionUpdates(bool status) {
            _pauseTrackPositionUpdate = status;
        }

        #endregion

        /// <summary>
        /// Keyboard shortcuts go through the same handlers as the on-screen controls, so the same
        /// Can* checks apply.
        /// </summary>
        public void ExecuteKeyboardAction(KeyboardAction action) {
            switch (action) {
                case KeyboardAction.Play:
                    OnPlay();
                    break;

                case KeyboardAction.Stop:
                    OnStop();
                    break;

                case KeyboardAction.NextTrack:
                    OnNext();
                    break;

                case KeyboardAction.PreviousTrack:
                    OnPrevious();
                    break;

                case KeyboardAction.Repeat:
                    IsRepeat = !IsRepeat;
                    break;

                case KeyboardAction.FastForwardTrack: {
                    // Fast forward and rewind step 4 percent of the duration and skip any step
                    // that would reach either end: at 97, 101 is not below 100, so nothing
                    // happens, and at 3 a rewind does nothing.
                    double position = CurrentTrack.CurrentPosition.PositionView;

                    if (position + 4 < 100) {
                        SeekToPosition(position + 4);
                    }
                    break;
                }
                case KeyboardAction.RewindTrack: {
                    double position = CurrentTrack.CurrentPosition.PositionView;

                    if (position - 4 > 0) {
                        SeekToPosition(position - 4);
                    }
                    break;
                }

                // Volume steps by 10 and clamps at 100 or 0: from 95 it sets 100, and from 5 it
                // sets 0. It goes through SetVolume, so _volume and the Volume binding are not
                // updated here.
                case KeyboardAction.VolumeUp: {
                    double volume = GetVolume();
                    if (volume + 10 < 100) {
                        SetVolume(volume + 10);
                    } else {
                        SetVolume(100);
                    }
                    break;
                }

                case KeyboardAction.VolumeDown: {
                    double volume = GetVolume();
                    if (volume - 10 > 0) {
                        SetVolume(volume - 10);
                    } else {
                        SetVolume(0);
                    }
                    break;
                }

                case KeyboardAction.Mute: {
                    // Toggles from the device's reported mute; when mute is marked unsupported,
                    // GetMute returns false, so this asks for mute.
                    bool mute = GetMute();
                    SetMute(!mute);
                    break;
                }
            }
        }

        /// <summary>
        /// Reattaches the renderer's events, then queries the position once with suspension lifted
        /// for that call only and the previous setting restored after; the result is not stored
        /// here.
        /// </summary>
        public void OnRendererViewActivated() {
            if (_renderer != null) {
                _dataProvider.ReattachEvents(_renderer, null);

                if (CurrentTrack != null && !CurrentTrack.IsPictureTrack) {
                    bool pauseTrackPositionUpdate = _pauseTrackPositionUpdate;

                    _pauseTrackPositionUpdate = false;
                    _dataProvider.GetCurrentTrackPosition(_renderer);
                    _pauseTrackPositionUpdate = pauseTrackPositionUpdate;
                }

                Application.Current.Dispatcher.Invoke((Action) UpdatePlayerControls);
                UpdatePlayerControls();
            }
		
        }

        /// <summary>
        /// Reports a play error, forces Stopped and records PlayerState.Stop so the Stopped state
        /// is not treated as a finished item.
        /// </summary>
        private void PlayFailed() {
            playerState = PlayerState.Stop;

            try {
                throw new StandardErrorException(StandardError.Play);
            } catch (StandardErrorException ex) {
                SetError(ex.Error);
                CurrentState = PlayState.Stopped;
            }

            // Example: if item 5 fails after item 2 played, the index returns to 2; if the list
            // has shrunk so that the previous slot no longer exists, the index stays where it is.
            if (PreviousIndex != -1 && PreviousIndex < PlayList.Count) {
                CurrentIndex = PreviousIndex;
            }
        }

        /// <summary>
        /// guid names the item the device started; its slot becomes both the current and the
        /// previous index, and with no match both fall back to 0. Polling is restarted, so its
        /// first check comes 1.5 seconds from now.
        /// </summary>
        private void PlaySucceeded(string guid) {
            if (!CurrentTrack.IsPictureTrack) {
                OnPlayAudioOrVideoSucceeded();
            } else {
                OnPlayPictureSucceeded();
            }

            playerState = PlayerState.Play;

            if (timer_getPlayState.IsEnabled)
                timer_getPlayState.Stop();

            timer_getPlayState.Start();

            int index = -1;
            foreach (PlayListItemViewModel item in PlayList) {
                if (item.DataItem.GUID == guid) {
                    index = PlayList.IndexOf(item);
                    break;
                }
            }

            if (index != -1) {
                CurrentIndex = index;
                PreviousIndex = index;
            }
            else {
                CurrentIndex = 0;
                PreviousIndex = 0;
            }
        }

        /// <summary>
        /// Reached from the poll when the device reports Play while the view model is in another
        /// state. Both picture branches resume the slideshow clock. Position updates resume, the
        /// state becomes Play only with a non-empty list, and the volume is read again from the
        /// device.
        /// </summary>
        private void StateChanged_ToPlaying() {
            timer_playbackStart.Stop();

            if (CurrentTrack.IsPictureTrack && playerState == PlayerState.Stop) {
                _slideshowHelper.StartOrResume();
            } else if (CurrentTrack.IsPictureTrack && playerState == PlayerState.Pause) {
                _slideshowHelper.StartOrResume();
            }

            DisableTrackPositionUpdates(false);

            if (PlayList.Count != 0) {
                CurrentState = PlayState.Play;
            }

            //Reflesh vol. everytime when song changed.
            _volume = GetVolume();
            OnPropertyChanged("Volume");
        }

        
        /// <summary>
        /// Records the pause locally, freezes a picture's slideshow clock and, with a non-empty
        /// list, shows Pause.
        /// </summary>
        private void StateChanged_ToPause() {
            playerState = PlayerState.Pause;

            if (CurrentTrack.IsPictureTrack) {
                _slideshowHelper.Pause();
            }

            if (PlayList.Count != 0) {
                CurrentState = PlayState.Pause;
            }
        }

        /// <summary>
        /// Acts only after three Stopped polls in a row, about 4.5 seconds at 1.5-second intervals,
        /// and only when no stop was requested. The item is then treated as finished and the list
        /// advances.
        /// </summary>
        private void StateChanged_ToStopped() {
            if (i_howManyTimesGetStoppedState >= 3 && playerState != PlayerState.Stop) {
                if (CurrentTrack != null && CurrentTrack.IsPictureTrack) {
                    _slideshowHelper.Stop();
                }

                CurrentState = PlayState.Stopped;

                MoveToNextTrack();
            }
        }

        private void StateChange_ToTransitioning() {
            //Fix mouse dragging lock up, need Check my more 
            if (PlayList.Count != 0) {
                CurrentState = PlayState.Transitioning;
            }
            // Position polling stays suspended until StateChanged_ToPlaying lifts it.
            DisableTrackPositionUpdates(true);
        }

        void timer_getPlayState_Tick(object sender, EventArgs e) {
            // Polling is skipped entirely while the global IsProcessS3S4 flag is set.
            if (GenericSingleton<Global>.Current.IsProcessS3S4)
                return;

            PlayState playState = _dataProvider.GetPlayState(_renderer);
            if (playState == PlayState.Stopped)
                i_howManyTimesGetStoppedState++;
            else
                i_howManyTimesGetStoppedState = 0;


            // A state that matches CurrentState is ignored, except Stopped, which is passed on
            // every time so the consecutive count can reach three.
            if (playState == CurrentState && playState != PlayState.Stopped)
                return;

            switch (playState) {
                case PlayState.Stopped:
                    StateChanged_ToStopped();
                    break;

                case PlayState.Transitioning:
                    StateChange_ToTransitioning();
                    break;

                case PlayState.Pause:
                    StateChanged_ToPause();
                    break;

                case PlayState.Play:
                    StateChanged_ToPlaying();
                    break;
            }
        }

        #endregion

        #region Action Completion Event Handlers

        /// <summary>
        /// Asynchronous completion reported by the renderer. For Play, args[0] is the success flag
        /// and args[1] the GUID of the started item; other action names are ignored.
        /// </summary>
        public void InvokeActionFinished(string actionName, object[] args) {
            switch (actionName) {
                case "Play": {
                    bool result = (bool) args[0];

                    if (result) {
                        PlaySucceeded((string) args[1]);
                    } else {
                        PlayFailed();
                    }
                    break;
                }
            }
        }

        #endregion


        #region IDisposable 成员

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first call does anything. Managed cleanup runs only when disposing is true; the
        /// finalizer path just sets the flag.
        /// </summary>
        public void Dispose(bool disposing) {
            if (!disposed) {
                if (disposing) {
                    if (_timer != null) {
                        _timer.Change(Timeout.Infinite, Timeout.Infinite);
                        _timer.Dispose();
                        _timer = null;
                    }
                    StopAllTimer();
                    // Cleared after StopAllTimer has set it, so StartGetStateTimer cannot restart
                    // polling on a disposed instance.
                    _isTimerGetPlayStateStopped = false;
                    // The renderer may outlive this view model, so its events no longer reach it.
                    _renderer.InvokeActionFinishedDelegate -= InvokeActionFinished;
                    _renderer.StateChanged -= Renderer_StateChanged;
                }
                disposed = true;
            }
        }

        #endregion

        #region IDisposable Members

        ~RendererViewModel() {
            Dispose(false);
        }

        #endregion

        /// <summary>
        /// Queues OnPlay at Background priority instead of calling it directly, so it runs after
        /// the current add has returned.
        /// </summary>
        void PlayAsync() {
            //Information for why we need BeginInvoke
            //http://msdn.microsoft.com/en-us/library/ms741870.aspx
            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() => this.OnPlay()), DispatcherPriority.Background, null);
        }
    }
}
