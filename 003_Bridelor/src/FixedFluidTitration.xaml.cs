using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// One fixed value (volume or concentration) of a fluid in a wizard: the single-value page of
    /// a titration panel, with a message above it.
    /// </summary>
    public partial class FixedFluidTitration : UserControl
    {
        public FixedFluidTitration()
        {
            InitializeComponent();
            ValuePanel.Page = 0;
            ValuePanel.HideFluidCombo = true;
            ValuePanel.FixedFluid = true;
        }

        public Fluid Fluid
        {
            get { return ValuePanel.GetFluid(); }
            set { ValuePanel.SetFluid(value); }
        }

        public string Message
        {
            get { return MessageTB.Text; }
            set { MessageTB.Text = value; }
        }

        /// <summary>
        /// Hides the fluid, for a value that stands for several fluids.
        /// </summary>
        public bool HideFluid
        {
            set { ValuePanel.FluidRow.Visibility = value ? Visibility.Collapsed : Visibility.Visible; }
        }

        public void SetLimitParams(double TotalVolume, double DMSOLimit)
        {
            ValuePanel.SetLimitParams(TotalVolume, DMSOLimit);
        }

        public TitrationPanelResults GetResults()
        {
            return ValuePanel.GetResults();
        }
    }
}
