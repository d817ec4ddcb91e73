/*
 * Code-behind for the sharing options view; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brabevia.MediaController.Views
{
    public partial class SharingOptionsView
    {
        public SharingOptionsView()
        {
            InitializeComponent();
        }
    }
}
