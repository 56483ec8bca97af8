using System.Windows.Controls;

namespace Bridelor.FluidPlateEditor
{
    /// <summary>
    /// The plate side of the fluid and plate editor: edits the plate it is given straight away,
    /// through bindings to the plate's properties.
    /// </summary>
    public partial class PlateEdit : UserControl
    {
        public PlateEdit()
        {
            InitializeComponent();
        }

        public Plate EditItem
        {
            get { return PlateEditGrid.DataContext as Plate; }
            set { PlateEditGrid.DataContext = value; }
        }
    }
}
