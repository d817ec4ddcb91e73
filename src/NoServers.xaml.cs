using System.Windows.Controls;

namespace MediaController
{
    /// <summary>
    /// Interaction logic for NoServers.xaml
    /// </summary>
    public partial class NoServers : UserControl
    {
        public NoServers() {
            // Loads the XAML content; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
