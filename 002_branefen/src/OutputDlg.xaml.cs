/*
 * Loads the saved output choices from Globals into the controls. Each of the three destination
 * buttons goes through Choose, which writes the controls back into Globals, sets Reports.RType and
 * then closes the dialog with a true result.
 */
using System.Windows;

namespace branefen
{
    /// <summary>
    /// Chooses where the merged table goes (Reports.RType) and how it is laid out. Cancel or closing
    /// the window leaves ReportTypes.None.
    /// </summary>
    public partial class OutputDlg : Window
    {
        public OutputDlg()
        {
            InitializeComponent();

            // Cleared here, at the start, so that only Choose can set a destination.
            Reports.RType = Reports.ReportTypes.None;
            TableRB.IsChecked = Globals.OutFormat == OutFormatOpts.Table;
            GridRB.IsChecked = Globals.OutFormat == OutFormatOpts.Grid;
            ByRowsRB.IsChecked = Globals.OutByRowsOrCols == OutByRowsOrColsOpts.Rows;
            ByColsRB.IsChecked = Globals.OutByRowsOrCols == OutByRowsOrColsOpts.Cols;
            VolumeCB.IsChecked = Globals.VolumeOut;
            ConcentrationCB.IsChecked = Globals.ConcentrationOut;
            // Without randomized wells the dispensed and non-random locations are the same.
            DeRandomizeCB.IsEnabled = Globals.Randomized;
            DeRandomizeCB.IsChecked = Globals.DeRandomize;
            CondenseCB.IsChecked = Globals.Condense;
        }

        private void Choose(Reports.ReportTypes Type)
        {
            // A null IsChecked counts as unchecked, so the output stays Table and Rows unless Grid
            // or By Columns is checked.
            Globals.OutFormat = GridRB.IsChecked == true ? OutFormatOpts.Grid : OutFormatOpts.Table;
            Globals.OutByRowsOrCols = ByColsRB.IsChecked == true ? OutByRowsOrColsOpts.Cols : OutByRowsOrColsOpts.Rows;
            Globals.VolumeOut = VolumeCB.IsChecked == true;
            Globals.ConcentrationOut = ConcentrationCB.IsChecked == true;
            // Read whether or not the box is enabled, so a disabled box still passes on the
            // checked state it was given.
            Globals.DeRandomize = DeRandomizeCB.IsChecked == true;
            Globals.Condense = CondenseCB.IsChecked == true;
            // Set before DialogResult, because setting DialogResult closes a dialog shown with
            // ShowDialog.
            Reports.RType = Type;
            DialogResult = true;
        }

        private void ExcelBtn_Click(object sender, RoutedEventArgs e)
        {
            Choose(Reports.ReportTypes.Excel);
        }

        private void CSVBtn_Click(object sender, RoutedEventArgs e)
        {
            Choose(Reports.ReportTypes.CSV);
        }

        private void ClipboardBtn_Click(object sender, RoutedEventArgs e)
        {
            Choose(Reports.ReportTypes.Clipboard);
        }
    }
}
