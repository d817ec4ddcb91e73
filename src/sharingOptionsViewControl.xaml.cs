/*
 * Code-behind for a WPF user control whose constructor only loads the content defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace MediaController
{
    public partial class sharingOptionsViewControl : UserControl
    {
        public sharingOptionsViewControl()
        {
            InitializeComponent();
        }
    }
}
