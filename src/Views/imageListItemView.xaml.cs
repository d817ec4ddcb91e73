/*
 * List item for a library entry. Its button selects the entry's ListBoxItem, plays the AddItem
 * storyboard of the enclosing MainView and queues the entry's data onto the renderer selected in
 * that view's renderer list. When the global reduced-complexity flag is set, the constructor
 * removes effects from direct TextBlock children and empties the textGlow and textUnGlow
 * storyboards.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace MediaController.Views
{
    public partial class ImageListItemView : UserControl
    {



        public ImageListItemView()
        {
            // Skipped only in the designer; the code below runs either way.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                InitializeComponent();

            }

           

            if (Global.Current.RunAtReducedUiComplexity)
            {
                // Only direct children of LayoutRoot are visited, so nested TextBlocks keep their
                // effects.
                foreach(UIElement element in LayoutRoot.Children)
                {
                    if (element is TextBlock )
                    {
                        (element as TextBlock).Effect = null;
                    }
                }
                Storyboard textGlow = this.Resources["textGlow"] as Storyboard;
                // The storyboards stay in the resources but hold no animations, so beginning them
                // changes nothing.
                textGlow.Children.Clear();

                textGlow = this.Resources["textUnGlow"] as Storyboard;
                textGlow.Children.Clear();

                
            }

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            // Expects CommandParameter to hold the ListBoxItem and CommandTarget the ListBox;
            // these casts throw otherwise.
            ListBoxItem item = (ListBoxItem)button.CommandParameter;
            item.IsSelected = true; 
            ListBox targetList = (ListBox)button.CommandTarget;



            // The wait cursor lasts for the call, and finally restores the default even if a step
            // throws.
            Application.Current.MainWindow.Cursor = Cursors.Wait;
            try
            {
                // The ListBox is used to walk up to the MainView; if none is found, nothing is
                // animated or queued.
                Views.MainView parent = Helper.FindParent(targetList, typeof(Views.MainView)) as Views.MainView;
                if (parent != null)
                {
                    Storyboard anim = parent.Resources["AddItem"] as Storyboard;
                    if (anim != null)
                    {
                        anim.Begin();
                    }

                    ViewModels.RendererViewModel targetRenderer = parent.renderViewList.SelectedItem as ViewModels.RendererViewModel;
                    if (targetRenderer != null)
                    {
                        ViewModels.LibraryContainerViewModel obj = item.DataContext as ViewModels.LibraryContainerViewModel;
                        // The cursor is reset as soon as this call returns.
                        targetRenderer.AddToPlayListAsync(obj.ItemData);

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
