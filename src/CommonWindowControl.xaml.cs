/*
 * Title-bar user control that acts on whichever window hosts it, found with Window.GetWindow on
 * each event. Pressing the bar drags that window, and its buttons minimize it, toggle it between
 * maximized and normal, close it, or open help through Helper.
 */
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
        public CommonWindowControl()
        {
            InitializeComponent();
        }
        #endregion

        #region Title bar
        /// <summary>
        /// Pressing on the title bar, outside its buttons, moves the window.
        /// </summary>
        private void LayoutRoot_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is held, which is why it is called from
            // this mouse-down handler.
            Window.GetWindow(this).DragMove();
        }

        private void helpBtn_Click(object sender, RoutedEventArgs e)
        {
            Helper.DisplayHelpFile();
        }

        private void minimizeBtn_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).WindowState = WindowState.Minimized;
        }

        private void maximizeBtn_Click(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            // A maximized window returns to Normal, and any other state, including Minimized,
            // becomes Maximized.
            window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }
        #endregion
    }
}
