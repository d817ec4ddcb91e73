/*
 * A list item control for an album. In reduced-UI mode it removes the effects from its title text
 * and icon images and empties its glow storyboards. Its button selects the list entry and adds the
 * album to the playlist of the selected renderer.
 */
namespace MediaController.Views
{
	using MediaController.Models;
	using MediaController.ViewModels;
	using System.ComponentModel;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media.Animation;

	/// <summary>
	/// Interaction logic for AlbumListItemView.xaml
	/// </summary>
	public partial class AlbumListItemView : UserControl
	{
		public AlbumListItemView()
		{
			if (!DesignerProperties.GetIsInDesignMode(this))
			{
				InitializeComponent();
			}
			
			if (Global.Current.RunAtReducedUiComplexity)
			{
				foreach (UIElement item in this.albumTitle.Children)
				{
					if (item is TextBlock)
					{
						item.Effect = null;
					}
				}
				foreach (UIElement item in this.Icon.Children)
				{
					if (item is Image)
					{
						item.Effect = null;
					}
				}
				Storyboard sb = this.Resources["textGlow"] as Storyboard;
				// The storyboards stay in the resources, so anything that starts them still finds
				// them, but they now animate nothing.
				sb.Children.Clear();
				sb = this.Resources["textUnGlow"] as Storyboard;
				sb.Children.Clear();
			}
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			var button = (Button)sender;
			// The button must carry its ListBoxItem as CommandParameter and its ListBox as
			// CommandTarget; otherwise these casts throw.
			var item = (ListBoxItem)button.CommandParameter;
			item.IsSelected = true;
			var l = (ListBox)button.CommandTarget;
			
			// The finally block resets the wait cursor even when a cast or the add call throws.
			Application.Current.MainWindow.Cursor = Cursors.Wait;
			try
			{
				// Nothing is added when the list is not inside a MainView or no renderer is
				// selected.
				var view = Helper.FindParent(l, typeof(MainView)) as MainView;
				if (view != null)
				{
					var sb = view.Resources["AddItem"] as Storyboard;
					if (sb != null)
					{
						sb.Begin();
					}
					var rvm = view.renderViewList.SelectedItem as RendererViewModel;
					if (rvm != null)
					{
						LibraryContainerViewModel plvm = item.DataContext as LibraryContainerViewModel;
						rvm.AddToPlayListAsync(plvm.ItemData);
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
