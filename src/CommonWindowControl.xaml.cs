using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using MediaController;

namespace MediaController
{
    public partial class CommonWindowControl : UserControl
    {
        #region Constructor
        /// <summary>
        /// The title bar buttons and checkSharing stay null until InitializeComponent runs.
        /// </summary>
        public CommonWindowControl()
        {
            InitializeComponent();
        }
        #endregion
    }
}
