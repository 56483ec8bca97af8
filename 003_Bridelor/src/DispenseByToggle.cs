using System.Windows.Controls.Primitives;

namespace Bridelor
{
    /// <summary>
    /// Toggles between dispensing by volume (checked) and by the other way the unit type allows
    /// (unchecked): by count for counted units, by concentration otherwise.
    /// </summary>
    public class DispenseByToggle : ToggleButton
    {
        private UnitType _UnitType;

        public DispenseByToggle()
        {
            MinWidth = 120;
            Checked += (sender, e) => ShowState();
            Unchecked += (sender, e) => ShowState();
            ShowState();
        }

        public UnitType UnitType
        {
            get { return _UnitType; }
            set { _UnitType = value; ShowState(); }
        }

        private void ShowState()
        {
            if (IsChecked == true) Content = "Volume";
            else Content = UnitType == UnitType.CountByVol ? "Count" : "Concentration";
        }
    }
}
