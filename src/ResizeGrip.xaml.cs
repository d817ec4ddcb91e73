using System.Windows;
using System.Windows.Controls;
namespace MediaController {
    
    
    /// <summary>
    /// Interaction logic for ResizeGrip.xaml
    /// </summary>
    public partial class ResizeGrip : UserControl {
        
        public ResizeGrip() {
            // Loads the XAML content; named elements stay null until this runs.
            this.InitializeComponent();
        }
    }
}
