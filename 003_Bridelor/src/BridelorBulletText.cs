/*
 * Docks a small round bullet at the left of a wrapping TextBlock, which as the panel's last child
 * fills the rest of the width.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Bridelor
{
    /// <summary>
    /// A wrapped text line with a round bullet before it.
    /// </summary>
    public class BridelorBulletText : DockPanel
    {
        /// <summary>
        /// Aligned to the top with a fixed margin so it stays by the first line when the text
        /// wraps.
        /// </summary>
        private Ellipse Bullet = new Ellipse { Width = 6, Height = 6, Margin = new Thickness(0, 6, 8, 0), VerticalAlignment = VerticalAlignment.Top };

        public BridelorBulletText(string Text)
        {
            SetDock(Bullet, Dock.Left);
            Children.Add(Bullet);
            Children.Add(new TextBlock { Text = Text, TextWrapping = TextWrapping.Wrap });
        }

        /// <summary>
        /// No fill is set by default, so the bullet is not drawn until a brush is given.
        /// </summary>
        public Brush BulletBrush
        {
            get { return Bullet.Fill; }
            set { Bullet.Fill = value; }
        }
    }
}
