/*
 * Code-behind for the no-network control; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace MediaController
{
    public partial class NoNetwork : UserControl
    {
        public NoNetwork()
        {
            InitializeComponent();
        }
    }
}
