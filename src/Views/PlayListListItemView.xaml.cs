/*
 * Code-behind for a playlist row; its button adds the row's item to the selected renderer's
 * playlist through the same routine a track row uses.
 */
using System.Windows;
using System.Windows.Controls;

namespace MediaController.Views
{
    /// <summary>
    /// A playlist in the library list.
    /// </summary>
    public partial class PlayListListItemView : UserControl
    {
        public PlayListListItemView()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            TrackListItemView.AddToSelectedRenderer((Button)sender);
        }
    }
}
