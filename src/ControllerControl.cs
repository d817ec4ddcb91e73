/*
 * Code-behind for a player panel whose DataContext is a RendererViewModel. Storyboards flip
 * between the play list and the player controls, clicks and keys on the list start tracks, and a
 * sound button and slider drive volume and mute. The renderer is read from DataContext at each
 * use, and the list box's handlers subscribe to the renderer being shown so that the selection and
 * the flips follow it. One key timestamp is shared by three key handlers. Slider thresholds pick
 * the volume button style, and the sound panel's visibility decides whether a click opens the
 * panel or toggles mute.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MediaController.ViewModels;
using System.Windows.Media.Animation;
using MediaController.Models;

namespace MediaController
{
    public partial class controllerControl : UserControl
    {
        /// <summary>
        /// Timestamp in milliseconds of the last accepted Space or Return, shared by the flip
        /// button, the clear button and the play list, and starting at -1. A press less than 500 ms
        /// after it is dropped without restamping. For example, with a stamp of 10000, a Return at
        /// 10300 is ignored, and one at 10600 is accepted and becomes the new stamp.
        /// </summary>
        private int lastKeyEvent = -1;
        public controllerControl()
        {
            // In the designer nothing is set up, not even the XAML content, so none of the
            // handlers below are attached there.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                InitializeComponent();
                playListBox.MouseLeftButtonUp += new MouseButtonEventHandler(PlayList_MouseLeftButtonUp);
                playListBox.PreviewMouseWheel += new MouseWheelEventHandler(playListBox_PreviewMouseWheel);
                playListBox.KeyUp += new KeyEventHandler(PlayListBox_KeyUp);
                this.soundSettingPanel.slider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(slider_ValueChanged);
                playListBox.DataContextChanged += new DependencyPropertyChangedEventHandler(playListBox_DataContextChanged);
                this.DataContextChanged += new DependencyPropertyChangedEventHandler(controllerControl_DataContextChanged);
                this.IsEnabledChanged += new DependencyPropertyChangedEventHandler(controllerControl_IsEnabledChanged);
                // Runs the style update once so the volume button matches the slider's starting
                // value; the handler reads the slider itself and ignores these arguments.
                slider_ValueChanged(this, new RoutedPropertyChangedEventArgs<Double>(0, 0));
                goToPlayListOrControl.PreviewKeyDown += new KeyEventHandler(GoToPlayListOrControl_PreviewKeyDown);
                clearListButton.PreviewKeyUp += new KeyEventHandler(ClearListButton_PreviewKeyUp);
                playListBox.MouseRightButtonUp += new MouseButtonEventHandler(PlayList_MouseRightButtonUp);
            }
        }

        private void GoToPlayListOrControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Key key = e.Key;
            // When an IME consumes the key, Key reports ImeProcessed and the real key is carried
            // in ImeProcessedKey.
            if (key == Key.ImeProcessed)
            {
                key = e.ImeProcessedKey;
            }

            // Only Space and Return are stamped; other keys neither wait nor block them.
            if (key != Key.Space && key != Key.Return)
            {
                return;
            }

            // The stamp is shared, so a press accepted by the clear button or the list within the
            // last 500 ms also blocks this one.
            if ((e.Timestamp - lastKeyEvent) < 500)
            {
                return;
            }
            else
            {
                lastKeyEvent = e.Timestamp;
            }

            if (key == Key.Space || key == Key.Return)
            {
                Storyboard storyboard1 = (Storyboard)Resources["FlipToLibrary"];
                Storyboard storyboard2 = (Storyboard)Resources["FlipToPlayerControls"];
                // Toggles the view: with the list not visible the library flip runs, otherwise the
                // flip back to the player controls.
                if (playListBox.Visibility != Visibility.Visible)
                {
                    storyboard1.Begin();
                }
                else
                {
                    storyboard2.Begin();
                }
            }            
        }
        private void ClearListButton_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            Key key = e.Key;
            if (key == Key.ImeProcessed)
            {
                key = e.ImeProcessedKey;
            }

            // Only Space and Return are stamped; other keys neither wait nor block them.
            if (key != Key.Space && key != Key.Return)
            {
                return;
            }

            // Same shared debounce as the flip button, but this handler runs on key up, so the
            // stamp records the release time.
            if ((e.Timestamp - lastKeyEvent) < 500)
            {
                return;
            }
            else
            {
                lastKeyEvent = e.Timestamp;
            }

            if (key == Key.Space || key == Key.Return)
            {
                // 点清除按钮后，确认按钮获得键盘焦点，这样就可以通过UPDOWN方向键进行确认和取消了
                if (clearPlaylistConfirm.YesButton.Visibility == Visibility.Visible)
                {
                    clearPlaylistConfirm.YesButton.Focus();
                }
            }            
        }
        public double volume = 0.0;
        void controllerControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Hidden rather than Collapsed keeps the sound button's layout space while the control
            // is disabled.
            this.soundControl.Visibility = this.IsEnabled ? Visibility.Visible : Visibility.Hidden;
            if (this.IsEnabled == true)
            {
                // On re-enable the button style is recomputed from the slider's current value.
                slider_ValueChanged(this, new RoutedPropertyChangedEventArgs<Double>(0, RendererViewModel.GetVolume()));
            }
        }

        void controllerControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (RendererViewModel != null)
            {
                // Setting the slider raises ValueChanged when the value differs, which also
                // refreshes the button style through slider_ValueChanged.
                this.soundSettingPanel.slider.Value = RendererViewModel.GetVolume();
            }
        }

        void playListBox_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The renderer shown before gives up its subscriptions, so each renderer holds one
            // while it is shown.
            RendererViewModel oldRenderer = e.OldValue as RendererViewModel;
            if (oldRenderer != null)
            {
                oldRenderer.PlayList.CollectionChanged -= PlayList_CollectionChanged;
                oldRenderer.PropertyChanged -= RendererViewModel_PropertyChanged;
            }
            // The new renderer is read from this control's own DataContext rather than from
            // e.NewValue.
            if (RendererViewModel != null)
            {
                RendererViewModel.PlayList.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(PlayList_CollectionChanged);
                RendererViewModel.PropertyChanged += new PropertyChangedEventHandler(RendererViewModel_PropertyChanged);
            }
        }

        void RendererViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentIndex")
            {
                // The list selection and scroll position follow the renderer's playing index;
                // other property names are ignored.
                this.playListBox.SelectedIndex = RendererViewModel.CurrentIndex;
                this.playListBox.ScrollIntoView(this.playListBox.SelectedItem);
            }
        }

        void PlayList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (RendererViewModel.PlayList.Count == 0)
            {
                // When the last item is removed or the list is cleared, the view flips back to the
                // player controls so an empty list is not left showing.
                this.FlipToPlayerControls_BeginStoryboard.Storyboard.Begin();
            }
        }

        void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Storyboard storyboard = (Storyboard)Resources["CloseVolume"];
            // Thresholds at 66.6 and 33.3 plus zero pick four styles: 80 gives VolumeButton, 50
            // gives VolumeButton2, 10 gives VolumeButton3 and 0 gives VolumeButton4. A negative
            // value matches no branch and keeps the current style.
            if (soundSettingPanel.slider.Value > 66.6)
            {
                this.soundControl.Style = (Style)FindResource("VolumeButton");
            }
            else if (soundSettingPanel.slider.Value > 33.3)
            {
                this.soundControl.Style = (Style)FindResource("VolumeButton2");
            }
            else if (soundSettingPanel.slider.Value > 0)
            {
                this.soundControl.Style = (Style)FindResource("VolumeButton3");
            }
            else if(soundSettingPanel.slider.Value == 0)
            {
                this.soundControl.Style = (Style)FindResource("VolumeButton4");
            }
            // Changing the volume while the panel is open begins CloseVolume.
            if (this.soundSettingPanel.Visibility == System.Windows.Visibility.Visible)
            {
                storyboard.Begin();
            }
        }

        /// <summary>
        /// 自定义滚动条，确切的说应该不是滚动条
        /// 因为设置改变滚动的时候就是一项一项的改变
        /// 属于相对滚动，不会产生滚动条那种流畅的
        /// 滚动效果，那看起来还不像比一行一行更舒服
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void playListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            base.OnPreviewMouseWheel(e);
            // Only wheel turns made over the list box are taken over.
            if (playListBox.IsMouseOver)
            {
                ScrollViewer scrollViewer = Helper.FindChild(playListBox, typeof(ScrollViewer)) as ScrollViewer;
                if (scrollViewer != null)
                {
                    // With item scrolling the offset counts items, so each wheel event moves one
                    // item; with pixel scrolling it moves 50 pixels. Only the sign of Delta
                    // matters: a Delta of -120 at offset 3 gives 4, as would a Delta of -1.
                    int change = scrollViewer.CanContentScroll ? 1 : 50;
                    if (e.Delta < 0)
                    {                       
                        scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + change);                       
                    }
                    else
                    {
                        scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - change);
                    }
                    // Handled, so the scroll viewer doesn't scroll again by its own step.
                    e.Handled = true;
                }
            }
        }        

        private void PlayListBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focusing a list with nothing selected selects the first item, so arrow keys start
            // from the top.
            ListBox listBox = e.Source as ListBox;
            if (listBox.SelectedItem == null)
            {
                listBox.SelectedIndex = 0;
            }
        }

        private void PlayListBox_KeyUp(object sender, KeyEventArgs e)
        {
            Key key = e.Key;
            if (key == Key.ImeProcessed)
            {
                key = e.ImeProcessedKey;
            }
            ListBox listBox = e.Source as ListBox;

            if (key == Key.Up)
            {
                // Up on the first item and Down on the last return at once.
                if (listBox.SelectedIndex == 0)
                {
                    return;
                }
            }
            else if (key == Key.Down)
            {
                if (listBox.SelectedIndex == listBox.Items.Count - 1)
                {
                    return;
                }
            }
            else if (key == Key.Delete)
            {
                // Delete needs a selection inside the list; -1, meaning nothing is selected,
                // returns here.
                if (listBox.SelectedIndex < 0 || listBox.SelectedIndex > listBox.Items.Count - 1)
                {
                    return;
                }
                var item = listBox.SelectedItem as PlayListItemViewModel;
                var renderer = listBox.DataContext as RendererViewModel;
                // Nothing is removed while the renderer is transitioning. Removal goes through the
                // renderer's command using the item's Number, not its list position.
                if (renderer.CurrentState == PlayState.Transitioning)
                {
                    return;
                }
                if (renderer != null && item != null)
                {
                    renderer.RemoveItemCommand.Execute(item.Number);
                } 
            }
            else if (key == Key.Space || key == Key.Return)
            {
                // Same shared debounce as the two button handlers.
                if ((e.Timestamp - lastKeyEvent) < 500)
                {
                    return;
                }
                else
                {
                    lastKeyEvent = e.Timestamp;
                }
                // With no renderer in DataContext the calls below throw NullReferenceException,
                // which is caught, so the key press simply has no effect.
                try
                {
                    // If a different item is selected, it becomes current and, unless playback is
                    // paused, playback is stopped and restarted on it; when paused, only the index
                    // moves. Choosing the current item calls Play again unless playback is
                    // stopped, so Return on the current item while stopped does nothing.
                    RendererViewModel.PreviousIndex = RendererViewModel.CurrentIndex;
                    if (RendererViewModel.CurrentIndex != listBox.SelectedIndex)
                    {
                        RendererViewModel.CurrentIndex = listBox.SelectedIndex;
                        if (RendererViewModel.CurrentState != PlayState.Pause)
                        {
                            RendererViewModel.Stop();
                            RendererViewModel.Play();
                        }
                    }
                    else if(RendererViewModel.CurrentState != PlayState.Stopped)
                    {
                        RendererViewModel.Play();
                    }
                }
                catch (System.NullReferenceException)
                {
                    
                }
            }
            else if (key == Key.R)
            {
                // 按下R，用于切换清除按钮和确定按钮  认定是clearPlaylistButton
                if (clearPlaylistConfirm.YesButton.Visibility == Visibility.Visible)
                {
                    clearPlaylistConfirm.YesButton.Focus();
                }
            }
        }

        void PlayList_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Marking the right-button release handled stops it from routing further up the tree.
            e.Handled = true;
        }

        void PlayList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (RendererViewModel != null)
                {
                    // Hit-tests at the pointer, so playback is started only from a release over an
                    // item's content rather than anywhere in the list box.
                    Point mousePosition = e.GetPosition(playListBox);

                    HitTestResult result = VisualTreeHelper.HitTest(playListBox, mousePosition);
                    if (result != null)
                    {
                        if (result.VisualHit != null)
                        {
                            // Both VerifyParent checks must pass: one against the two playlist
                            // view types, and one against TextBlock and Image. If either fails,
                            // playback is left untouched.
                            if (!Helper.VerifyParent((FrameworkElement)result.VisualHit, new Type[] { typeof(PlayListView), typeof(Views.PlayListImageView) }))
                            {
                                return;
                            }
                            
                            if (!Helper.VerifyParent((FrameworkElement)result.VisualHit, new Type[] { typeof(TextBlock), typeof(Image) }))
                            {
                                return;
                            }

                            // Same selection-to-playback rule as Space or Return on the list, with
                            // PreviousIndex recorded before CurrentIndex may change.
                            RendererViewModel.PreviousIndex = RendererViewModel.CurrentIndex;
                            if (RendererViewModel.CurrentIndex != playListBox.SelectedIndex)
                            {
                                RendererViewModel.CurrentIndex = playListBox.SelectedIndex;

                                if (RendererViewModel.CurrentState != PlayState.Pause)
                                {
                                    RendererViewModel.Stop();
                                    RendererViewModel.Play();
                                }
                            }
                            else if(RendererViewModel.CurrentState != PlayState.Stopped)
                            {
                                RendererViewModel.Play();
                            }
                        }
                    }
                }
            }
            catch (System.NullReferenceException)
            {
                
            }
        }
	

        /// <summary>
        /// Recomputed from DataContext on each access; it is null when DataContext is not a
        /// RendererViewModel.
        /// </summary>
        RendererViewModel RendererViewModel
        {
            get
            {
                return this.DataContext as RendererViewModel;
            }
        }

        private void shuffleCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (RendererViewModel != null)
            {
                // When stopped or paused, the current index is handed to Shuffle; while playing,
                // Shuffle gets -1 and the current index resets to 0.
                if (RendererViewModel.CurrentState == PlayState.Stopped || RendererViewModel.CurrentState == PlayState.Pause)
                {
                    RendererViewModel.PlayList.Shuffle(RendererViewModel.CurrentIndex);
                }
                else
                {
                    RendererViewModel.PlayList.Shuffle(-1);
                    RendererViewModel.CurrentIndex = 0;
                }
                RendererViewModel.IsShuffle = true;
                RendererViewModel.Update("PlayList");
                RendererViewModel.Update("CurrentTrack");
            }
        }

        private void shuffleCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (RendererViewModel != null)
            {
                // Unchecking calls UnShuffle without changing CurrentIndex, then issues the same
                // two updates as checking does.
                RendererViewModel.PlayList.UnShuffle();
                RendererViewModel.IsShuffle = false;
                RendererViewModel.Update("PlayList");
                RendererViewModel.Update("CurrentTrack");
            }
        }

        private void soundControl_Click(object sender, RoutedEventArgs e)
        {
            Storyboard storyboard = (Storyboard)Resources["VolumeOpen"];
  
            Storyboard storyboard1 = (Storyboard)Resources["VolumeClose"];

            Storyboard storyboard2 = (Storyboard)Resources["CloseVolume"];
  
            // Only Hidden counts as closed. The first click opens the panel, loads the slider from
            // the renderer's volume and returns without touching mute.
            if (soundSettingPanel.Visibility == Visibility.Hidden)
            {
                storyboard.Begin();
                soundSettingPanel.slider.Value = RendererViewModel.GetVolume();
                return;
            }
            else
            {
                // A click while the panel is open begins CloseVolume and then toggles mute.
                storyboard2.Begin();
            }



            // The style shows the state after the toggle. If the renderer is muted now, it is
            // about to be unmuted, so the slider thresholds pick the volume style; otherwise it is
            // about to be muted, so MuteButton is shown.
            bool isMute = RendererViewModel.GetMute();
            if (isMute)
            {
                if (soundSettingPanel.slider.Value > 66.6)
                { 
                    this.soundControl.Style = (Style)FindResource("VolumeButton");
                }
                else if (soundSettingPanel.slider.Value > 33.3)
                {
                    this.soundControl.Style = (Style)FindResource("VolumeButton2");
                }
                else if (soundSettingPanel.slider.Value > 0)
                {
                    this.soundControl.Style = (Style)FindResource("VolumeButton3");
                }
                else if(soundSettingPanel.slider.Value == 0)
                {
                    this.soundControl.Style = (Style)FindResource("VolumeButton4");
                }
               
               
            }
            else
            {
                this.soundControl.Style = (Style)FindResource("MuteButton");
               
            }
            RendererViewModel.SetMute(!isMute);

        }

        private void rectangle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
	        // A left click on this rectangle closes the volume panel through VolumeClose.
	        Storyboard storyboard = (Storyboard)Resources["VolumeClose"];
            storyboard.Begin();
        }

        private void soundControl_MouseEnter(object sender, MouseEventArgs e)
        {
            // Tooltips mirror soundControl_Click. With the panel open a click toggles mute, so the
            // text offers sound when muted and mute otherwise; with the panel closed a click opens
            // it, so the volume text is shown. GetMute is queried even when the panel is closed.
            if (IsMuted && soundSettingPanel.Visibility == Visibility.Visible)
            {
                this.soundControl.ToolTip = (string)GenericSingleton<Global>.Current.Resources["ToolTipSoundText"];
            }
            else if(soundSettingPanel.Visibility == Visibility.Visible)
            {
                this.soundControl.ToolTip = (string)GenericSingleton<Global>.Current.Resources["ToolTipMuteText"];
            }
            else
            {
                this.soundControl.ToolTip = (string)GenericSingleton<Global>.Current.Resources["ToolTipVolumeText"];
            }
        }

        private void soundControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        
        private void playListBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Pressing on the play list also closes the volume panel.
            Storyboard storyboard = (Storyboard)Resources["VolumeClose"];
            storyboard.Begin();
        }

        private bool IsMuted
        {
            get
            {
                // Asks the renderer on every read; nothing is cached.
                return RendererViewModel.GetMute();
            }
        }

        
	
	
    }
}
