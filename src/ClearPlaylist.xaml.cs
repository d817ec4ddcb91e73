/*
 * Code-behind for a WPF user control whose constructor only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace MediaController
{
    public partial class ClearPlaylist : UserControl
    {
        public ClearPlaylist()
        {
            InitializeComponent();
        }
    }
}
