/*
 * Lets the user pick a simulated cassette type and set its DH flags in a modal tool window that
 * shows itself from its own constructor. The choices come from Cassette.Cassettes, and the head
 * boxes beyond the selected cassette's Heads count are collapsed. After the window closes,
 * RunUX.Singleton.LoadingCassette is set and the caller can read SelectedCassette and the DH
 * properties.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    public partial class SimCassette : Window
    {
        public int SelectedItemId { get; set; }
        public SimCassette(int default_cassette_type = 1)
        {
            InitializeComponent();
            this.WindowStyle = WindowStyle.ToolWindow;
            this.Owner = Globals.MainWindow;
            this.DataContext = this;
            CassetteOptions.ItemsSource = Cassette.Cassettes;
            // With no cassette whose DHType matches, FirstOrDefault gives null and nothing is
            // preselected.
            CassetteOptions.SelectedItem = Cassette.Cassettes.FirstOrDefault(cassette => (int)cassette.DHType == default_cassette_type);   // Hacky typecast
            CassetteType = default_cassette_type;
            // Blocks until the window closes, so the constructor returns only after the choice is
            // made; LoadingCassette is set however the window was closed.
            ShowDialog();
            RunUX.Singleton.LoadingCassette = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Utils.CenterRelative(this, 0.0);
        }

        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            Utils.CenterRelative(this, 0.0);  // Window actual size is calculated when rendering, so if the centering was done before then it has been wrong.
        }

        public Cassette SelectedCassette { get; set; }

        public int CassetteType { get; set; }
        public bool DH1 { get; set; }
        public bool DH2 { get; set; }
        public bool DH3 { get; set; }
        public bool DH4 { get; set; }
        public bool DH5 { get; set; }
        public bool DH6 { get; set; }
        public bool DH7 { get; set; }
        public bool DH8 { get; set; }

        private void SimCassetteCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.SelectedCassette = CassetteOptions.SelectedItem as Cassette;
            // All eight boxes are made visible first so that a cassette with more heads restores
            // boxes collapsed earlier. Then each box above Heads is collapsed, e.g. Heads = 4
            // collapses dh5 to dh8; dh1 always stays visible.
            dh8.Visibility = dh7.Visibility = dh6.Visibility = dh5.Visibility = dh4.Visibility = dh3.Visibility = dh2.Visibility = dh1.Visibility = Visibility.Visible;
            if (SelectedCassette.Heads < 8) dh8.Visibility = Visibility.Collapsed;
            if (SelectedCassette.Heads < 7) dh7.Visibility = Visibility.Collapsed;
            if (SelectedCassette.Heads < 6) dh6.Visibility = Visibility.Collapsed;
            if (SelectedCassette.Heads < 5) dh5.Visibility = Visibility.Collapsed;
            if (SelectedCassette.Heads < 4) dh4.Visibility = Visibility.Collapsed;
            if (SelectedCassette.Heads < 3) dh3.Visibility = Visibility.Collapsed;
            if (SelectedCassette.Heads < 2) dh2.Visibility = Visibility.Collapsed;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
