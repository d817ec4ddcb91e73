using System.Windows;
using System.Windows.Controls;
using Brabevia.MediaController.Helpers;

namespace MediaController
{
    public partial class NoNetwork : UserControl
    {
        public NoNetwork()
        {
            // Creates the markup's named elements; they are null before this runs.
            InitializeComponent();
        }
    }
}
