using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// A fluid with a text beside it (for example the volume to load), as one item of a list.
    /// </summary>
    public class FluidAndField : StackPanel
    {
        public Fluid Fluid { get; private set; }

        /// <summary>
        /// Added at the end of the fluid's tooltip.
        /// </summary>
        public string MoreToolTip { get; set; }

        public FluidAndField(Fluid Fluid, string Field)
        {
            this.Fluid = Fluid;
            Orientation = Orientation.Horizontal;
            Children.Add(new FluidGrid { Fluid = Fluid, MinWidth = 120 });
            Children.Add(new TextBlock { Text = Field, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            // The tooltip is built when it opens, so it shows the MoreToolTip of that moment.
            ToolTip = "";
            ToolTipOpening += (sender, e) => ToolTip = this.Fluid.MakeToolTip(MoreText: MoreToolTip);
        }
    }
}
