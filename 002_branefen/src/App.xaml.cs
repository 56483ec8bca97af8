using System.Globalization;
using System.Windows;

namespace branefen
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The CSV writer (Bridelor.CSV) separates cells with this; the clipboard text turns the
            // culture's list separator into tabs, so both must be the same.
            Bridelor.Globals.ListSeparator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
        }
    }
}
