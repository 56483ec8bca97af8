using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// A fluid with two combo boxes beside it, each choosing one entry of its own list.
    /// </summary>
    public class FluidCombos : StackPanel
    {
        private ComboBox Combo1, Combo2;

        public Fluid Fluid { get; private set; }

        public FluidCombos(Fluid Fluid, ObservableCollection<ValueAndString> List1, ObservableCollection<ValueAndString> List2)
        {
            this.Fluid = Fluid;
            Orientation = Orientation.Horizontal;
            Children.Add(new FluidGrid { Fluid = Fluid, MinWidth = 120 });
            Combo1 = MakeCombo(List1);
            Combo2 = MakeCombo(List2);
        }

        private ComboBox MakeCombo(ObservableCollection<ValueAndString> List)
        {
            ComboBox cb = new ComboBox { ItemsSource = List, DisplayMemberPath = "String", MinWidth = 100, Margin = new Thickness(8, 0, 0, 0) };
            Children.Add(cb);
            return cb;
        }

        public ValueAndString Selected1
        {
            set { Combo1.SelectedItem = value; }
        }

        public ValueAndString Selected2
        {
            set { Combo2.SelectedItem = value; }
        }

        /// <summary>
        /// The Value of the chosen entry, or -1 when none is chosen.
        /// </summary>
        public int ComboValue1
        {
            get { return (Combo1.SelectedItem as ValueAndString)?.Value ?? -1; }
        }

        public int ComboValue2
        {
            get { return (Combo2.SelectedItem as ValueAndString)?.Value ?? -1; }
        }
    }
}
