/*
 * Removes a playlist entry when its button is clicked. The button carries the entry's ListBoxItem
 * and its owning ListBox, and the entry's number goes to the view model's remove command. No
 * selection is restored afterwards.
 */
using System.Windows;
using System.Windows.Controls;

namespace MediaController.Views
{
    /// <summary>
    /// Interaction logic for PlayListImageView.xaml
    /// </summary>
    public partial class PlayListImageView : UserControl
    {
        #region Events
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            ListBoxItem selected = (ListBoxItem)btn.CommandParameter;
            ListBox list = (ListBox)btn.CommandTarget;

            ViewModels.RendererViewModel vm = list.DataContext as ViewModels.RendererViewModel;

            // Without a RendererViewModel as the list's data context, the click does nothing.
            if (vm != null)
            {
                ViewModels.PlayListItemViewModel item = (ViewModels.PlayListItemViewModel)selected.DataContext;
                vm.RemoveItemCommand.Execute(item.Number);
            }
        }
        #endregion

        public PlayListImageView()
        {
            this.InitializeComponent();
        }
    }
}
