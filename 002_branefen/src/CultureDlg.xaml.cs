using System.Globalization;
using System.Windows;

namespace branefen
{
    /// <summary>
    /// Asks for the region of a CSV report whose first line names none; the caller reads
    /// CultureCB.SelectedItem.
    /// </summary>
    public partial class CultureDlg : Window
    {
        public CultureDlg()
        {
            InitializeComponent();

            CultureCB.ItemsSource = Globals.Cultures;
            CultureCB.SelectedItem = CultureInfo.CurrentCulture;
        }

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
