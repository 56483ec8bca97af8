using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// One fluid of a shift or extension: an existing diluted fluid, or the root fluid with the
    /// dilution to be made from it.
    /// </summary>
    public class ShiftExtendFluid : StackPanel
    {
        public ShiftExtendFluid(Fluid Fluid, int DilutionFactor, bool UseExisting)
        {
            Orientation = Orientation.Horizontal;
            Margin = new Thickness(0, 2, 0, 2);
            Children.Add(new FluidGrid { Fluid = Fluid });
            if (!UseExisting)
            {
                Children.Add(new TextBlock { Text = "1:" + DilutionFactor.ToString(), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            }
        }
    }
}
