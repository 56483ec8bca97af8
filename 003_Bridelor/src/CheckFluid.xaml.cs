using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// A check box with a fluid, and optionally a text after it (for example its volume).
    /// </summary>
    public partial class CheckFluid : UserControl
    {
        public CheckFluid(Fluid Fluid, string MoreText)
        {
            InitializeComponent();
            FluidG.Fluid = Fluid;
            MoreTB.Text = MoreText;
            MoreTB.Visibility = string.IsNullOrEmpty(MoreText) ? Visibility.Collapsed : Visibility.Visible;
        }

        public Fluid Fluid
        {
            get { return FluidG.Fluid; }
        }

        /// <summary>
        /// Setting it raises no CheckedChanged; only the user's click does.
        /// </summary>
        public bool IsChecked
        {
            get { return CB.IsChecked == true; }
            set { CB.IsChecked = value; }
        }

        public event RoutedEventHandler CheckedChanged;

        private void CB_Click(object sender, RoutedEventArgs e)
        {
            CheckedChanged?.Invoke(this, e);
        }
    }
}
