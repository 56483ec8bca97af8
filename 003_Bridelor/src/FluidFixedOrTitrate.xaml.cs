using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// One fluid of a wizard, with the choice of titrating it or keeping it fixed, and for a
    /// titrated fluid the plate dimension its levels run along, which a click flips.
    /// </summary>
    public partial class FluidFixedOrTitrate : UserControl
    {
        public enum GridDimensions { None, Rows, Columns };

        private GridDimensions _GridDimension = GridDimensions.None;

        public static readonly RoutedEvent DimensionChangedEvent =
            EventManager.RegisterRoutedEvent("DimensionChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FluidFixedOrTitrate));

        /// <summary>
        /// Raised when the user flips the dimension of a titrated fluid. GridDimension already holds
        /// the one picked; the window answers by assigning both dimensions from it.
        /// </summary>
        public event RoutedEventHandler DimensionChanged
        {
            add { AddHandler(DimensionChangedEvent, value); }
            remove { RemoveHandler(DimensionChangedEvent, value); }
        }

        public FluidFixedOrTitrate()
        {
            InitializeComponent();
        }

        public Fluid Fluid
        {
            get { return FluidG.Fluid; }
            set { FluidG.Fluid = value; }
        }

        /// <summary>
        /// Shown in place of the fluid when not null.
        /// </summary>
        public string CustomLabel
        {
            set
            {
                CustomLabelTB.Text = value;
                CustomLabelTB.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
                FluidG.Visibility = value == null ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool IsTitrated
        {
            get { return TitrateCB.IsChecked == true; }
            set { TitrateCB.IsChecked = value; }
        }

        public GridDimensions GridDimension
        {
            get { return _GridDimension; }
            set
            {
                _GridDimension = value;
                DimensionBtn.Content = value.ToString();
                DimensionBtn.Visibility = value == GridDimensions.None ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void DimensionBtn_Click(object sender, RoutedEventArgs e)
        {
            // Handled, so the click does not also reach the page's CheckBox.Click handler
            e.Handled = true;
            GridDimension = GridDimension == GridDimensions.Rows ? GridDimensions.Columns : GridDimensions.Rows;
            RaiseEvent(new RoutedEventArgs(DimensionChangedEvent, this));
        }
    }
}
