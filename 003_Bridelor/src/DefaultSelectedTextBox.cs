/*
 * A TextBox that selects all its text when it gains focus and selects it again on the first
 * mouse-up, so clicking into it leaves everything selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Bridelor
{
    public class DefaultSelectedTextBox : TextBox
    {
        static DefaultSelectedTextBox()
        {
            // Keeps the standard TextBox style, so the subclass looks like a plain TextBox.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DefaultSelectedTextBox), new FrameworkPropertyMetadata(typeof(TextBox)));
        }

        /// <summary>
        /// Stays set after focus until the next mouse-up, even when focus came from the keyboard.
        /// </summary>
        private bool _firstFocus;

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            SelectAll();
            _firstFocus = true;
            base.OnGotFocus(e);
        }

        /// <summary>
        /// A click that gives focus also places the caret on release, which clears the selection
        /// made in OnGotFocus. This restores it once.
        /// </summary>
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            if (_firstFocus)
            {
                SelectAll();
                _firstFocus = false;
            }
            base.OnMouseUp(e);
        }
    }
}
