using System.Windows;
using System.Windows.Controls;

namespace MediaController.Views
{
    public partial class LibraryView : UserControl
    {
        #region Constructor
        /// <summary>
        /// InitializeComponent loads the XAML layout, which here is an empty Grid.
        /// </summary>
        public LibraryView()
        {
            InitializeComponent();
        }
        #endregion
    }
}
