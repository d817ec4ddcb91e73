/*
 * Inline editor for the text in textBlock. A click on the path hides textBlock and textBlock1 and
 * shows textBox holding the same text, selected and focused. Return, or losing focus, copies the
 * edit back and restores the blocks; Escape restores them without copying in its key handler.
 * Moving over the path sets its tooltip to whichever block lies under the pointer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;


namespace MediaController.Views
{
    public partial class RendererView : UserControl
    {
        public RendererView()
        {
            InitializeComponent();
            this.textBox.PreviewKeyUp += new KeyEventHandler(textBox_PreviewKeyUp);
            this.textBox.LostFocus += new RoutedEventHandler(textBox_LostFocus);
        }

        void textBox_LostFocus(object sender, RoutedEventArgs e)
        {
            this.textBox.Visibility = System.Windows.Visibility.Hidden;
            this.textBlock.Visibility = System.Windows.Visibility.Visible;
            this.textBlock1.Visibility = System.Windows.Visibility.Visible;
            this.textBlock.Text = this.textBox.Text;
        }

        void textBox_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            Key key = e.Key;
            if (key == Key.ImeProcessed)
            {
                key = e.ImeProcessedKey;
            }

            // Both keys end editing, but only Return copies the text, and it does so here on key
            // up.
            if (key == Key.Return || key == Key.Escape)
            {
                this.textBox.Visibility = System.Windows.Visibility.Hidden;
                this.textBlock.Visibility = System.Windows.Visibility.Visible;
                this.textBlock1.Visibility = System.Windows.Visibility.Visible;
                if (key == Key.Return)
                {
                    this.textBlock.Text = this.textBox.Text;
                }
            }
        }

        private void Path_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.textBox.Visibility = System.Windows.Visibility.Visible;
            this.textBlock.Visibility = System.Windows.Visibility.Hidden;
            this.textBlock1.Visibility = System.Windows.Visibility.Hidden;
            this.textBox.Text = this.textBlock.Text;
            this.textBox.SelectAll();
            this.textBox.Focus();
        }

        private void Path_MouseMove(object sender, MouseEventArgs e)
        {
            Point mousePoint = e.GetPosition(this);
            // textBlock is tested before textBlock1; when neither contains the pointer, the
            // tooltip keeps its last text.
            if (ContainsPoint(this.textBlock, mousePoint))
            {
                this.path.ToolTip = this.textBlock.Text;
            }
            else if (ContainsPoint(this.textBlock1, mousePoint))
            {
                this.path.ToolTip = this.textBlock1.Text;
            }
        }

        private bool ContainsPoint(FrameworkElement element, Point point)
        {
            // Maps the element's top-left corner into this control's coordinates and builds its
            // bounds from its actual size. For example, an element at (10, 5) sized 100 by 20
            // gives a rect from (10, 5) to (110, 25), which contains (50, 10).
            var pointFromScreen = element.TransformToAncestor(this)
                                           .Transform(new Point(0, 0));
            var rect = new Rect(pointFromScreen, new Size(element.ActualWidth, element.ActualHeight));
            return rect.Contains(point);
        }
    }
}
