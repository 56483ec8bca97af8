using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// One fluid shown as its label on its own color.
    /// </summary>
    public partial class FluidGrid : UserControl
    {
        private Fluid _Fluid;

        public FluidGrid()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The fluid shown; the label and colors follow the fluid's changes through the bindings.
        /// </summary>
        public Fluid Fluid
        {
            get { return _Fluid; }
            set
            {
                _Fluid = value;
                LayoutRoot.DataContext = value;
            }
        }
    }
}
