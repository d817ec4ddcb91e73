/*
 * Code-behind for a user control whose only job is loading its markup-defined layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace MediaController
{
    /// <summary>
    /// Interaction logic for NoRenderers.xaml
    /// </summary>
    public partial class NoRenderers : UserControl
    {
        public NoRenderers()
        {
            // Builds the control's content from its markup; without this call the control stays
            // empty.
            InitializeComponent();
        }
    }
}
