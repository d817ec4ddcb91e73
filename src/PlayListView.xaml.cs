/*
 * Removes a playlist entry when its button is clicked, then puts focus and selection back on the
 * list near the removed entry.
 */
using System.Windows;
using System.Windows.Controls;
namespace MediaController {
    
    
    /// <summary>
    /// Interaction logic for PlayListView.xaml
    /// </summary>
    public partial class PlayListView : UserControl {

        #region Events
        private void Button_Click(object sender, RoutedEventArgs e) {
            Button btn = (Button)sender;
            ListBoxItem selected = (ListBoxItem)btn.CommandParameter;
            ListBox list = (ListBox)btn.CommandTarget;
            int prevIndex = list.SelectedIndex;

            // With the last entry selected, the index steps back one because that position
            // disappears; for example, 5 items with index 4 selected gives 3.
            if (prevIndex == list.Items.Count - 1)
                --prevIndex;

            ViewModels.RendererViewModel vm = list.DataContext as ViewModels.RendererViewModel;

            if (vm != null)
            {
                ViewModels.PlayListItemViewModel item = (ViewModels.PlayListItemViewModel)selected.DataContext;
                vm.RemoveItemCommand.Execute(item.Number);
            }

            // A negative index, from no selection or from removing the only entry, skips restoring
            // selection.
            if (prevIndex < 0)
                return;

            list.Focus();
            list.SelectedIndex = prevIndex;
            selected.IsSelected = true;
        }
        #endregion

        public PlayListView() {
            this.InitializeComponent();
        }
    }
}
