/*
 * Code-behind that only loads this class's XAML layout when constructed.
 */
using System.Windows;

namespace MediaController
{
    public partial class ClearPlaylistConfirm
    {
        public ClearPlaylistConfirm()
        {
            InitializeComponent();
        }
    }
}
