using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// A fluid with a text box beside it, for a text the user gives that fluid.
    /// </summary>
    public class FluidAndTextBox : StackPanel
    {
        private TextBox Edit;

        public Fluid Fluid { get; private set; }

        public FluidAndTextBox(Fluid Fluid, string Text, int TextBoxWidth)
        {
            this.Fluid = Fluid;
            Orientation = Orientation.Horizontal;
            Children.Add(new FluidGrid { Fluid = Fluid, MinWidth = 120 });
            Edit = new TextBox { Text = Text, Width = TextBoxWidth, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            Children.Add(Edit);
        }

        public string TextEdit
        {
            get { return Edit.Text; }
            set { Edit.Text = value; }
        }
    }
}
