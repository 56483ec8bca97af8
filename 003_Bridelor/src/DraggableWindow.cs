using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Bridelor
{
    /// <summary>
    /// A window that moves when it is dragged by any part that does not take the mouse press
    /// itself (buttons, text boxes, or a panel whose MouseDown handler marks the press handled).
    /// Its PropertyChanged serves the bindings of the windows built on it.
    /// </summary>
    public class DraggableWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string PropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove only works while the left button is still down.
            if (!e.Handled && e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
