using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MediaController.ViewModels;
using MediaController.Views;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Provider;

namespace MediaController
{
    /// <summary>
    /// Interaction logic for dragSource.xaml
    /// </summary>
    public partial class dragSource : UserControl
    {
        /// <summary>
        /// Returns null when the main window's DataContext is not a MainViewModel; the mouse
        /// handlers dereference it without a check.
        /// </summary>
        private MainViewModel MainViewModel
        {
            get { return Application.Current.MainWindow.DataContext as MainViewModel; }
        }
        /// <summary>
        /// Set only by a left-button press that hit this control, cleared on mouse up; a drag
        /// starts only while it is true.
        /// </summary>
        private bool _startDrag;
        private DragAdorner _adorner;
        private AdornerLayer _layer;
        private FrameworkElement _dragScope;
        private Point _startPoint;
        private bool _isDragging = false;
        private bool _dragHasLeftScope;
        private Point _adornerStartPoint;
        public dragSource()
        {
            InitializeComponent();
        }
        ///<remarks>
        /// change cursor icon on mouse move
        ///</remarks>
        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Released)
            {
                this.Cursor = System.Windows.Input.Cursors.Hand;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // A drag needs three things: the view model's BeginDrag, a press that started on
                // this control, and no drag already running, so one gesture starts one drag.
                if ((MainViewModel.BeginDrag) && (_startDrag) && (!this.IsDragging))
                {
                    StartDragInProcAdorner(e);
                }
            }
        }
        protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);

            // consider it a "drag operation" if the mouse is inside the particular listctrl
            bool mouseOverRenderers = this.IsMouseOver;
            if (mouseOverRenderers)
            {
                HitTestResult r = VisualTreeHelper.HitTest(this, e.GetPosition(this));
                if (r != null)
                {
                    FrameworkElement found = (FrameworkElement)r.VisualHit;
                    // The hit visual may be a nested child, so the press counts only if a
                    // dragSource is among its ancestors.
                    if (Helper.VerifyParent(found, typeof(dragSource)))
                    {
                        _startPoint = e.GetPosition(this);
                        _startDrag = true;
                    }
                }
            }
        }
        ///<remarks>
        /// reset flags
        ///</remarks>
        protected override void OnMouseUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);

            // reset flags.
            _isDragging = false;
            _startDrag = false;
        }
        public FrameworkElement DragScope
        {
            get { return _dragScope; }
            set { _dragScope = value; }
        }
        /// <summary>
        /// references whether we are in the middle between StartDragInProcAdorner and DoDragDrop.
        /// </summary>
        public bool IsDragging
        {
            get { return _isDragging; }
            set { _isDragging = value; }
        }
        ///<remarks>
        /// If the mouse left the DragScope, do not show the DragAdorner anymore.
        ///</remarks>
        private void DragScope_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            if (_dragHasLeftScope)
            {
                e.Action = DragAction.Cancel;
                e.Handled = true;
            }
        }
        /// <summary>
        /// Sets up the handlers and the preview, then blocks inside DoDragDrop until the drop or
        /// cancel; the inner finally is the cleanup, and runs too when the drag throws.
        /// </summary>
        private void StartDragInProcAdorner(System.Windows.Input.MouseEventArgs e)
        {
            MainViewModel vm = (Application.Current.MainWindow.DataContext as MainViewModel);
            try
            {
                if (vm != null) { vm.IsDrag = Visibility.Visible; }
                Grid DragSource = Application.Current.MainWindow.FindName("DragSource") as Grid;
                var listCtrlDevices = Application.Current.MainWindow.FindName("renderViewList");

                // The whole window content is the scope, so the preview can follow the mouse
                // anywhere in the window.
                DragScope = Application.Current.MainWindow.Content as FrameworkElement;
                // Saved so the scope's own AllowDrop can be restored once the drag ends.
                bool dragScopeAllowDrop = DragScope.AllowDrop;

                // setting these events manually on the DragScope instead of in the XAML, because if you set the 
                // AllowDrop="True" in XAML, it fires also other Drag Events which would make it harder to coordinate dropping in embedded ListViews.
                DragScope.AllowDrop = true;
                GiveFeedbackEventHandler feedbackhandler = new GiveFeedbackEventHandler(DragSource_GiveFeedback);
                DragSource.GiveFeedback += feedbackhandler;
                DragEventHandler draghandler = new DragEventHandler(DragScope_PreviewDragOver);
                DragScope.PreviewDragOver += draghandler;
                DragEventHandler dragleavehandler = new DragEventHandler(DragScope_DragLeave);
                DragScope.DragLeave += dragleavehandler;
                QueryContinueDragEventHandler queryhandler = new QueryContinueDragEventHandler(DragScope_QueryContinueDrag);
                DragScope.QueryContinueDrag += queryhandler;

                try
                {
                    // Hit-tests at the press point, not the current mouse position, so the dragged
                    // item is the one pressed even if the mouse has moved off it.
                    HitTestResult r = VisualTreeHelper.HitTest(this, _startPoint);
                    FrameworkElement found = Helper.FindParent((FrameworkElement)r.VisualHit, new Type[]{ typeof(AlbumListItemView),
                        typeof(TrackListItemView),
                        typeof(PlayListListItemView),
                    typeof(ImageListItemView)});

                    FrameworkElement vSource = Helper.FindParent((FrameworkElement)r.VisualHit, typeof(dragSource));
                        // Publishes the library container in the control's Tag as the drag source that
                        // drop targets can read.
                        GenericSingleton<Global>.Current.DragAndDropSource = (vSource.Tag as MediaController.Models.LibraryContainer);

                    // The preview is drawn at half opacity over the whole scope.
                    _adorner = new DragAdorner(DragScope, found, true, 0.5);
                    // Where the mouse sits inside the item, so the preview keeps that offset instead
                    // of jumping its corner to the cursor.
                    _adornerStartPoint = e.GetPosition(found);
                    _layer = AdornerLayer.GetAdornerLayer(DragScope);
                    _layer.Add(_adorner);
                    IsDragging = true;
                    _dragHasLeftScope = false;
                
                    // Carries only an empty text payload; the real data goes through the global
                    // DragAndDropSource.
                    DataObject data = new DataObject(DataFormats.Text.ToString(), "");
                    DragDrop.DoDragDrop(DragSource, data, DragDropEffects.Move);
                }
                finally
                {
                    // here we've either ended or aborted the drag operation, or its setup threw

                    // restore old values
                    DragScope.AllowDrop = dragScopeAllowDrop;

                    // Remove our DragAdorner
                    if (_adorner != null)
                    {
                        AdornerLayer.GetAdornerLayer(DragScope).Remove(_adorner);
                        _adorner = null;
                    }

                    // Remove handler for Dragging over whole window
                    DragSource.GiveFeedback -= feedbackhandler;
                    DragScope.DragLeave -= dragleavehandler;
                    DragScope.QueryContinueDrag -= queryhandler;
                    DragScope.PreviewDragOver -= draghandler;
                }
            }
            finally
            {
                // Runs even if setup throws, so the drag overlay is hidden and BeginDrag is
                // cleared, which blocks a new drag until it is set again.
                if (vm != null) { vm.IsDrag = Visibility.Hidden; }
                IsDragging = false;
                this.MainViewModel.BeginDrag = false;
                this.MainViewModel.IsDrag = Visibility.Hidden;
            }
        }
        private void DragScope_PreviewDragOver(object sender, DragEventArgs args)
        {
            if (_adorner != null)
            {
                // Example: cursor at (300,200) in the scope, grabbed at (20,10) inside the item,
                // gives offsets (280,190).
                _adorner.LeftOffset = args.GetPosition(this.DragScope).X - _adornerStartPoint.X;
                _adorner.TopOffset = args.GetPosition(this.DragScope).Y - _adornerStartPoint.Y;
            }
        }
        private void DragScope_DragLeave(object sender, DragEventArgs e)
        {
            // DragLeave also bubbles up from children; only a leave raised by the scope itself, at
            // a point outside its content bounds, counts as leaving the window.
            if (e.OriginalSource == DragScope)
            {
                Point p = e.GetPosition(DragScope);
                Rect r = VisualTreeHelper.GetContentBounds(DragScope);
                // An empty bounds rectangle gives no reliable test, so the drag is not marked as
                // having left.
                if (r != Rect.Empty && !r.Contains(p))
                {
                    _dragHasLeftScope = true;
                    e.Handled = true;
                }
            }
        }
        private void DragSource_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            // these are the default cursors: they just change not show the real drag/drop visual effect so we need custom cursors        
            e.UseDefaultCursors = false;
            // Default cursors are turned off so the preview shows as the drag visual.
            e.Handled = true;
        }
    }
}
