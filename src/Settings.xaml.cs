using System.Windows;
using System.Windows.Controls;
using Brabevia.MediaController.Helpers;
using MediaController.ViewModels;
using MediaController.Windows;

namespace MediaController
{
    public partial class Settings : UserControl
    {
        public Settings()
        {
            // Creates the markup's named elements; they are null before this runs.
            InitializeComponent();
        }
    }
}
