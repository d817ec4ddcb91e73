/*
 * Code-behind for the settings control; it only loads the markup declared with it.
 */
using System.Windows;
using System.Windows.Controls;
using MediaController.ViewModels;

namespace MediaController
{
    public partial class Settings : UserControl
    {
        public Settings()
        {
            InitializeComponent();
        }
    }
}
