/*
 * Shows a see-through copy of a dragged element in the adorner layer above another element. The
 * constructor builds the copy in one of two ways: as a rectangle painted with a VisualBrush of the
 * content, which mirrors the content without moving it, or by using the content itself as the only
 * visual child. Setting LeftOffset or TopOffset stores the value and asks the adorner layer to
 * update. The layer then calls GetDesiredTransform, which adds the offsets as a translation after
 * the base transform.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MediaController
{
    /// <summary>
    /// Draws a copy of the dragged item over the adorned element, moved by LeftOffset and
    /// TopOffset to follow the mouse.
    /// </summary>
    public class DragAdorner : Adorner
    {
        private readonly UIElement child;
        private double leftOffset;
        private double topOffset;

        public DragAdorner(UIElement adornedElement, UIElement content, bool useVisualBrush, double opacity)
            : base(adornedElement)
        {
            // Not hit-testable, so the copy under the mouse never takes mouse or drag events from
            // the elements beneath it.
            IsHitTestVisible = false;
            if (useVisualBrush)
            {
                child = new Rectangle
                {
                    Width = content.RenderSize.Width,
                    Height = content.RenderSize.Height,
                    Fill = new VisualBrush(content),
                    Opacity = opacity,
                };
            }
            else
            {
                // Without the brush, the content element itself becomes this adorner's visual
                // child, so AddVisualChild below needs it to have no other visual parent. Its
                // Opacity is changed in place and stays changed on that element.
                child = content;
                child.Opacity = opacity;
            }
            AddVisualChild(child);
        }

        public double LeftOffset
        {
            set
            {
                leftOffset = value;
                UpdatePosition();
            }
        }

        public double TopOffset
        {
            set
            {
                topOffset = value;
                UpdatePosition();
            }
        }

        private void UpdatePosition()
        {
            // Without an adorner layer the new offset is only stored, and it is used at the next
            // layout pass.
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(AdornedElement);
            if (layer != null)
            {
                layer.Update(AdornedElement);
            }
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            var result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            // Example: offsets 10 and 20 move the copy 10 right and 20 down from where the base
            // transform puts it.
            result.Children.Add(new TranslateTransform(leftOffset, topOffset));
            return result;
        }

        /// <summary>
        /// Always one child, the copy built in the constructor, so GetVisualChild ignores the
        /// index.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return child;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            child.Measure(constraint);
            return child.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The copy is placed at the adorner's top-left corner at its own desired size; all
            // movement comes from the transform.
            child.Arrange(new Rect(child.DesiredSize));
            return finalSize;
        }
    }
}
