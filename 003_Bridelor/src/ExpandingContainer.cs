using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Bridelor
{
    /// <summary>
    /// Holds content that stays closed until OpenRelative opens it level with another control; it
    /// closes again when the mouse leaves it.
    /// </summary>
    public class ExpandingContainer : ContentControl
    {
        private TranslateTransform Shift = new TranslateTransform();

        public ExpandingContainer()
        {
            Visibility = Visibility.Collapsed;
            RenderTransform = Shift;
        }

        /// <summary>
        /// Opens the content with its top level with the top of Anchor.
        /// </summary>
        public void OpenRelative(ContentControl Anchor)
        {
            Visibility = Visibility.Visible;
            UpdateLayout();
            // The point is measured with the present shift in place, so adding it moves the top
            // onto the anchor wherever the container was before.
            Shift.Y += Anchor.TranslatePoint(new Point(0, 0), this).Y;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            Visibility = Visibility.Collapsed;
        }
    }
}
