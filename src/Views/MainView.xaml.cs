/*
 * Code-behind of the main window that connects renderer selection, mouse clicks and keys to the
 * selected renderer's view model. A selection change and a click on an already selected renderer
 * both go through ShowPlayer, which shows the player panel and tells the renderer it is being
 * viewed. Key presses are turned into a KeyboardAction by ActionOf and sent to the selected
 * renderer. When the window closes, its MainViewModel stops every renderer's timers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MediaController.ViewModels;

namespace MediaController.Views
{
    /// <summary>
    /// The main window: servers and their library, the renderers and the selected renderer's player.
    /// </summary>
    public partial class MainView : Window
    {
        public MainView()
        {
            InitializeComponent();
        }

        private void renderViewList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A deselection gives null, which hides the player.
            ShowPlayer(renderViewList.SelectedItem as RendererViewModel);
        }

        /// <summary>
        /// A click on the renderer that is already selected raises no SelectionChanged, so it shows
        /// the player here.
        /// </summary>
        private void RendererItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem item = (ListBoxItem)sender;
            // This is a preview event, so it runs before the click changes the selection;
            // IsSelected is true only if the item was already selected.
            if (item.IsSelected)
            {
                ShowPlayer(item.DataContext as RendererViewModel);
            }
        }

        /// <summary>
        /// The player shows the selected renderer, and is hidden while no renderer is selected.
        /// </summary>
        private void ShowPlayer(RendererViewModel renderer)
        {
            if (renderer != null)
            {
                Player.Visibility = Visibility.Visible;
                // The renderer is told each time the player shows it, including repeated clicks on
                // the same renderer.
                renderer.OnRendererViewActivated();
            }
            else
            {
                Player.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Media keys and their keyboard equivalents go to the selected renderer.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            RendererViewModel renderer = renderViewList.SelectedItem as RendererViewModel;
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
            // that key is used instead.
            KeyboardAction? action = ActionOf(e.Key == Key.System ? e.SystemKey : e.Key, Keyboard.Modifiers);
            // A key is handled only when a renderer is selected and the key maps to an action; all
            // other keys are left for the rest of the window.
            if (renderer != null && action.HasValue)
            {
                renderer.ExecuteKeyboardAction(action.Value);
                e.Handled = true;
            }
        }

        private static KeyboardAction? ActionOf(Key key, ModifierKeys modifiers)
        {
            // Media and volume keys map whatever modifiers are held, and F7, F8 and F9 act as
            // mute, volume down and volume up.
            switch (key)
            {
                case Key.MediaPlayPause:
                case Key.Play:
                    return KeyboardAction.Play;
                case Key.MediaStop:
                    return KeyboardAction.Stop;
                case Key.MediaNextTrack:
                    return KeyboardAction.NextTrack;
                case Key.MediaPreviousTrack:
                    return KeyboardAction.PreviousTrack;
                case Key.VolumeUp:
                case Key.F9:
                    return KeyboardAction.VolumeUp;
                case Key.VolumeDown:
                case Key.F8:
                    return KeyboardAction.VolumeDown;
                case Key.VolumeMute:
                case Key.F7:
                    return KeyboardAction.Mute;
            }
            // Modifiers must match exactly: Ctrl+P plays, but Ctrl+Alt+P maps to nothing.
            if (modifiers == ModifierKeys.Control)
            {
                switch (key)
                {
                    case Key.P: return KeyboardAction.Play;
                    case Key.S: return KeyboardAction.Stop;
                    case Key.F: return KeyboardAction.NextTrack;
                    case Key.B: return KeyboardAction.PreviousTrack;
                    case Key.T: return KeyboardAction.Repeat;
                }
            }
            // Example: Ctrl+Shift+F fast-forwards within the track, while Ctrl+F skips to the next
            // track.
            if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                switch (key)
                {
                    case Key.F: return KeyboardAction.FastForwardTrack;
                    case Key.B: return KeyboardAction.RewindTrack;
                }
            }
            return null;
        }

        private void MainView_Closed(object sender, EventArgs e)
        {
            // Timers are stopped only when the data context is a MainViewModel.
            MainViewModel viewModel = DataContext as MainViewModel;
            if (viewModel != null)
            {
                viewModel.StopAllTimers();
            }
        }
    }
}
