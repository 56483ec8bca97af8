/*
 * Dialog that creates diluted copies of a root fluid from dilution factors the user types in. OK
 * parses the factors and drops those that are below 2, repeated, or already present among the
 * root's related fluids. It then asks for confirmation, logs the request, sets an undo point and
 * creates one diluted fluid per remaining factor.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace Bridelor
{
    public partial class DilutionWindow : Window
    {
        public Fluid RootFluid { get { return (Fluid)GetValue(RootFluidProperty); } set { SetValue(RootFluidProperty, value); } }

        private static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");

        public DilutionWindow(Fluid RootFluid)
        {
            InitializeComponent();

            LayoutRoot.DataContext = this;
            this.RootFluid = RootFluid;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Utils.CenterRelative(this, 0.0);
        }

        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            Utils.CenterRelative(this, 0.0);
        }

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            // Empty input, or input without digits, closes the dialog as canceled.
            string s = FactorTB.Text.Trim();

            if (s.Length < 1)
            {
                _Cancel();
                return;
            }

            List<int> Factors = new List<int>();

            // Every run of digits counts as a factor, whatever separates them.
            foreach (Match m in Regex.Matches(s, @"(\d+)"))
                Factors.Add(int.Parse(m.Value));

            if (Factors.Count < 1)
            {
                _Cancel();
                return;
            }

            // Sorting puts duplicates side by side, and the backward pass drops factors below 2
            // and each repeat: "10, 2, 10 x 1 5" gives 1, 2, 5, 10, 10 and then 2, 5, 10. Walking
            // from the end leaves lower positions, and so the i - 1 comparison, unchanged by each
            // removal.
            Factors.Sort();

            for (int i = Factors.Count - 1; i >= 0; i--)
            {
                if (Factors[i] < 2 || (i > 0 && Factors[i] == Factors[i - 1]))
                    Factors.RemoveAt(i);
            }

            // Drop factors for which a related fluid already has that dilution from the root;
            // since duplicates are gone, one Remove suffices.
            foreach (int fid in RootFluid.RelatedFluidIDs)
            {
                Fluid f = Globals.CurrentProtocol.FindFluid(fid);
                if (f != null && Factors.Contains(f.DilutionFactorFromRoot))
                    Factors.Remove(f.DilutionFactorFromRoot);
            }

            // Here, and on a declined confirmation, the dialog stays open so the input can be
            // edited.
            if (Factors.Count < 1)
            {
                logger.Error("Errors.NoNewDilution");
                Message.ShowError(Errors.NoNewDilution);
                return;
            }

            s = "";
            for (int i = 0; i < Factors.Count; i++)
                s += (i > 0 ? ", " : "") + Factors[i].ToString();

            if (Message.Show("S.Dilution.Confirm.Title", "S.Dilution.Confirm.Body", new object[] { s }, Message.ButtonSet.ContinueCancel) != Results.Continue)
                return;

            Event.LogGxP("PROTOCOL", "RESPOND", "DILUTION", "User has requested " + Factors.Count.ToString() + " dilution(s) from root fluid " + RootFluid.Description + " with factors " + s, null, null, null, true);

            // Undo/redo
            UndoRedo.CreateFluidsUndoPointAndClose("S.Undo.Dilution");     // Redo not allowed across this change

            foreach (int i in Factors)
            {
                string Name = Fluid.DeriveAName(RootFluid, i);
                Fluid.CreateDilutedFluid(RootFluid, i, Name, false);    // Shouldn't fail, we just validated above
            }

            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void _Cancel()
        {
            DialogResult = false;
            Close();
        }

        public static readonly DependencyProperty RootFluidProperty = DependencyProperty.Register("RootFluid", typeof(Fluid), typeof(DilutionWindow));

        /// <summary>
        /// Returns false without showing the dialog for a derived fluid, a count-by-volume stock
        /// unit or a zero stock concentration; otherwise returns the dialog's result.
        /// </summary>
        public static bool? ShowBlocking(Fluid RootFluid)
        {
            if (RootFluid.IsDerivedFluid || RootFluid.StockConcentrationUnit.Type == UnitType.CountByVol || RootFluid.StockConcentration == 0.0)
                return false;

            DilutionWindow Window = new DilutionWindow(RootFluid);

            return Utils.ShowBlockingHelper(Window);
        }
    }
}
