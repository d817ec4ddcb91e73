/*
 * Code-behind for a track row. Its button and the playlist row's button both go through
 * AddToSelectedRenderer, which selects the row, plays the window's AddItem animation and gives the
 * row's item to the renderer chosen in the main window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using MediaController.ViewModels;

namespace MediaController.Views
{
    /// <summary>
    /// A music or video track in the library list.
    /// </summary>
    public partial class TrackListItemView : UserControl
    {
        public TrackListItemView()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            AddToSelectedRenderer((Button)sender);
        }

        /// <summary>
        /// Adds the item of the button's list row to the playlist of the renderer selected in the
        /// main view.
        /// </summary>
        internal static void AddToSelectedRenderer(Button button)
        {
            // The button must carry its ListBoxItem as CommandParameter and its ListBox as
            // CommandTarget; any other values throw on these casts.
            ListBoxItem item = (ListBoxItem)button.CommandParameter;
            item.IsSelected = true;
            ListBox list = (ListBox)button.CommandTarget;

            // The wait cursor is reset in finally, so it is cleared even when the add throws.
            Application.Current.MainWindow.Cursor = Cursors.Wait;
            try
            {
                MainView view = Helper.FindParent(list, typeof(MainView)) as MainView;
                if (view != null)
                {
                    Storyboard addItem = view.Resources["AddItem"] as Storyboard;
                    if (addItem != null)
                    {
                        addItem.Begin();
                    }
                    RendererViewModel renderer = view.renderViewList.SelectedItem as RendererViewModel;
                    // Nothing is added while no renderer is selected, though the animation has
                    // already played.
                    if (renderer != null)
                    {
                        renderer.AddToPlayListAsync(((LibraryContainerViewModel)item.DataContext).ItemData);
                    }
                }
            }
            finally
            {
                Application.Current.MainWindow.Cursor = null;
            }
        }
    }
}
