/*
 * Drop target that queues the global drag-and-drop source onto the renderer selected in the
 * enclosing MainView, using a global value rather than the drop data.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace MediaController
{
    public partial class dragTarget : UserControl
    {
        public dragTarget()
        {
            InitializeComponent();
            // Without AllowDrop the control never receives OnDrop.
            this.AllowDrop = true;
        }

        protected override void OnDrop(DragEventArgs e)
        {
            Application.Current.MainWindow.Cursor = Cursors.Wait;
            try
            {
                Views.MainView parent = Helper.FindParent(this, typeof(Views.MainView)) as Views.MainView;
                if (parent != null)
                {

                    ViewModels.RendererViewModel targetRenderer = parent.renderViewList.SelectedItem as ViewModels.RendererViewModel;
                    if (targetRenderer != null)
                    {
                        // The data carried in e is ignored; the global source is what gets queued.
                        targetRenderer.AddToPlayListAsync(Global.Current.DragAndDropSource);

                    }


                }

                // Runs inside try so the cursor is reset even if the base handler throws. It is
                // skipped if an earlier step throws.
                base.OnDrop(e);
            }
            finally
            {
                Application.Current.MainWindow.Cursor = null;
            }
        }
    }
}
