using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bridelor
{
    /// <summary>
    /// A small sign for how a fluid is dispensed: V by volume, C by concentration, # by count in a
    /// volume, 1 by single count. It scales to the Width and Height it is given.
    /// </summary>
    public class DispenseByIcon : Viewbox
    {
        public DispenseByIcon(Fluid.DispenseType DispenseBy)
        {
            string sign = "", tipKey = null;
            switch (DispenseBy)
            {
                case Fluid.DispenseType.Volume: sign = "V"; tipKey = "S.Fluids.TipByVolume"; break;
                case Fluid.DispenseType.Concentration: sign = "C"; tipKey = "S.Fluids.TipByConcentration"; break;
                case Fluid.DispenseType.CountVolume: sign = "#"; tipKey = "S.Fluids.TipByCount"; break;
                case Fluid.DispenseType.CountSingle: sign = "1"; tipKey = "S.Fluids.TipByCount"; break;
            }
            Child = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(3),
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.DimGray,
                Child = new TextBlock { Text = sign, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            if (tipKey != null) ToolTip = UILocalization.GetString(tipKey);
        }
    }
}
