using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// One fluid of a wizard, with the choice of titrating it or keeping it fixed, and for a
    /// titrated fluid the plate dimension its levels run along.
    /// </summary>
    public partial class FluidFixedOrTitrate : UserControl
    {
        public enum GridDimensions { None, Rows, Columns };

        private GridDimensions _GridDimension = GridDimensions.None;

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
                DimensionTB.Text = value == GridDimensions.None ? "" : value.ToString();
            }
        }
    }
}
