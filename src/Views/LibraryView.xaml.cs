using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MediaController.ViewModels;

namespace MediaController.Views
{
    public partial class LibraryView : UserControl
    {
        #region Constructor
        /// <summary>
        /// InitializeComponent loads the XAML layout: the list of the library level shown.
        /// </summary>
        public LibraryView()
        {
            InitializeComponent();
        }
        #endregion

        /// <summary>
        /// A press on a library item may begin a drag to a renderer.
        /// </summary>
        private void libraryList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ((MainViewModel)DataContext).BeginDrag = true;
        }

        /// <summary>
        /// Double-clicking a container opens it.
        /// </summary>
        private void LibraryItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ((MainViewModel)DataContext).OpenCommand.Execute(((ListBoxItem)sender).DataContext);
        }
    }
}
