using System.Windows;
using System.Windows.Controls;
using Brabevia.MediaController.Helpers;
using MediaController.Windows;

namespace Brabevia.MediaController.Views
{
    public partial class SharingOptionsView
    {
        public SharingOptionsView()
        {
            // Creates the markup's named elements; they are null before this runs.
            InitializeComponent();
        }
    }
}
