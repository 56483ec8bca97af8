/*
 * A modal picker that returns one fluid from a caller-supplied list and, when asked, a backfill
 * choice. The static ShowBlocking builds the window and points its bindings at itself through
 * SelectionFluids and SelectedFluid. It shows the backfill checkbox only when AskBackfill is set.
 * It copies the selection back out only when the dialog ends with a true result from OK; Cancel or
 * closing the window leaves the out and ref values as they were on entry.
 */
using log4net;
using System.Collections.ObjectModel;
using System.Windows;

namespace Bridelor
{
    public partial class RemoveFluidWindow : Window
    {
        public ObservableCollection<Fluid> SelectionFluids { get; set; }

        //--------------------------------------------------------------------------------------------
        public Fluid SelectedFluid { get; set; }

        //----------------------------------------------------------------------------------
        public static bool ShowBlocking(ObservableCollection<Fluid> FluidList, bool AskBackfill, out Fluid RemoveFluid,
            ref bool IncludeBackfill)
        {
            // RemoveFluid is cleared first so that a cancelled dialog reports null. FluidList must
            // hold at least one entry, because the first entry is read below.
            RemoveFluid = null;
            var window = new RemoveFluidWindow();
            window.SelectionFluids = FluidList;
            window.SelectedFluid = FluidList[0]; // Pre-Initialize to first fluid.

            if (AskBackfill)
            {
                // The checkbox starts from the caller's value. When AskBackfill is false it stays
                // as the XAML leaves it, and IncludeBackfill is never touched.
                window.IncludeBackfillCB.IsChecked = IncludeBackfill;
                window.IncludeBackfillCB.Visibility = Visibility.Visible;
            }

            var ret = Utils.ShowBlockingHelper(window);
            // ShowBlockingHelper gives a nullable result, so both false and null count as a
            // cancel.
            if (ret != true)
                return false;

            RemoveFluid = window.SelectedFluid;
            if (AskBackfill)
            {
                IncludeBackfill = (bool)window.IncludeBackfillCB.IsChecked;
            }

            return true;
        }

        //--------------------------------------------------------------------------------------------
        public RemoveFluidWindow()
        {
            InitializeComponent();
            LayoutRoot.DataContext = this;
        }

        //--------------------------------------------------------------------------------------------
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Utils.CenterRelative(this, 40);
        }

        //--------------------------------------------------------------------------------------------
        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            Utils.CenterRelative(this, 40);
        }

        //--------------------------------------------------------------------------------------------
        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        //--------------------------------------------------------------------------------------------
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private static ILog logger = LogManager.GetLogger("Debug");
    }
}
