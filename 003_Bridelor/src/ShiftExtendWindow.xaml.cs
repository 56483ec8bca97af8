/*
 * Asks the user whether to accept a fluid shift, extension or dilution before titration, in one of
 * two modes. AskForShiftExtend handles a single ShiftExtensionResult. It settles the OK and
 * NoSolution cases without a window; otherwise it fills this window from the result and shows it
 * blocking. AskForShiftExtendOnly merges one or two result lists and drops duplicates. It then
 * shows the window in multi-fluid mode, with a section for fluids that already exist and one for
 * new fluids. The button handlers set Selection and the dialog result, and the static methods read
 * both back after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    public partial class ShiftExtendWindow : Window
    {
        /// <summary>
        /// Registered as a dependency property; the constructor makes this window the data context
        /// of LayoutRoot, so bindings under LayoutRoot can read it.
        /// </summary>
        public static readonly DependencyProperty IsMultiFluidProperty =
            DependencyProperty.Register("IsMultiFluid", typeof(Boolean), typeof(ShiftExtendWindow));
        public Boolean IsMultiFluid
        {
            get { return (Boolean)GetValue(IsMultiFluidProperty); }
            set { SetValue(IsMultiFluidProperty, value); }
        }

        /// <summary>
        /// The single result being asked about. It is set only by AskForShiftExtend and stays null
        /// in multi-fluid mode, so the button handlers touch it only when IsMultiFluid is false.
        /// </summary>
        private ShiftExtensionResult Recommendation = null;
        private Titration.Recommendation Selection = Titration.Recommendation.NoSolution;

        public ShiftExtendWindow(Boolean MultiFluid)
        {
            InitializeComponent();

            LayoutRoot.DataContext = this;
            IsMultiFluid = MultiFluid;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Utils.CenterRelative(this, 0.0);
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            Utils.CenterRelative(this, 0.0);  // Window actual size is calculated when rendering, so if the centering was done before then it has been wrong.
        }

        private void ShiftExtendBtn_Click(object sender, RoutedEventArgs e)
        {
            // Single mode accepts whatever the result recommends (Shift or Extension); multi mode
            // has no single result, so it returns MultiAccept.
            Selection = IsMultiFluid ? Titration.Recommendation.MultiAccept : Recommendation.Recommend;
            DialogResult = true;
            Close();
        }

        private void ContinueBtn_Click(object sender, RoutedEventArgs e)
        {
            Selection = Titration.Recommendation.OK;
            if (!IsMultiFluid)
            {
                // Writes OK back into the caller's own result object, so code holding the same
                // ShiftExtensionResult sees OK instead of the shift/extend recommendation.
                Recommendation.Recommend = Selection;
            }
            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Selection = Titration.Recommendation.NoSolution;
            if (!IsMultiFluid)
            {
                // Marks the caller's result NoSolution as well; DialogResult false already makes
                // AskForShiftExtend return NoSolution.
                Recommendation.Recommend = Selection;
            }
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Returns OK at once for a result needing no change. A NoSolution result becomes OK if the
        /// caller already handled it or the user presses Continue, and stays NoSolution otherwise.
        /// Any other recommendation opens this window in single mode.
        /// </summary>
        public static Titration.Recommendation AskForShiftExtend(Window Parent, FrameworkElement Obscure, ShiftExtensionResult ser, Boolean NoSolutionHandled = false)
        {
            if (ser.Recommend == Titration.Recommendation.OK)
            {
                return Titration.Recommendation.OK;
            }

            if (ser.Recommend == Titration.Recommendation.NoSolution)
            {
                if (NoSolutionHandled)
                {
                    return Titration.Recommendation.OK;
                }

                if (Message.Show("ShiftExtendNoSolution", Message.ButtonSet.ContinueCancel, Obscure) != Results.Continue)
                {
                    return Titration.Recommendation.NoSolution;
                }

                return Titration.Recommendation.OK;
            }

            ShiftExtendWindow sew = new ShiftExtendWindow(false);
            sew.Recommendation = ser;
            // Shift gives S.UseShift, anything else S.UseExtend, and a single-value result
            // overrides both with S.UseDiluted; the other texts are built from this key by suffix,
            // e.g. S.UseShift.Message and S.UseShiftNot.Title.
            String MsgKey = (ser.Recommend == Titration.Recommendation.Shift ? "S.UseShift" : "S.UseExtend");
            if (ser.SingleValue)
            {
                MsgKey = "S.UseDiluted";
            }

            sew.ShiftExtendFluidG.Background = ser.RootFluid.Brush;
            sew.ShiftExtendFluid.Text = ser.RootFluid.Label;
            sew.ShiftExtendFluid.Foreground = ser.RootFluid.TextBrush;
            if (ser.ExistingShiftExtensionFluid != null)
            {
                sew.ShiftExtendFluid2G.Background = ser.ExistingShiftExtensionFluid.Brush;
                sew.ShiftExtendFluid2.Text = ser.ExistingShiftExtensionFluid.Label;
                sew.ShiftExtendFluid2.Foreground = ser.ExistingShiftExtensionFluid.TextBrush;
                sew.ShiftExtendFluid2G.Visibility = Visibility.Visible;
            }
            sew.ShiftExtendIcon.Template =
                (ControlTemplate)Globals.ThisApp.FindResource
                (ser.Recommend == Titration.Recommendation.Shift ? "Icon_FluidShift" : "Icon_FluidExtend");
            if (ser.SingleValue)
            {
                sew.ShiftExtendIcon.Visibility = Visibility.Hidden;
            }
            sew.ShiftExtendTitle.Text = UILocalization.GetString(MsgKey);
            sew.ShiftExtendMsg.Text = UILocalization.GetString(MsgKey + ".Message");
            // Factors up to 20 also show the root fluid's share as a percentage without decimals:
            // a factor of 4 gives 1.0 / 4 = 25%. Above 20 only the factor is shown.
            sew.DilutionMsg.Text = (ser.DilutionFactorFromRoot <= 20
                ? UILocalization.GetStringWithParameters("S.Dilution.MessageEx", ser.DilutionFactorFromRoot, Utils.PercentStringNoDecimals(1.0 / ser.DilutionFactorFromRoot))
                : UILocalization.GetStringWithParameter("S.Dilution.Message", ser.DilutionFactorFromRoot));
            sew.ShiftExtendNotMsg.Text = UILocalization.GetString(MsgKey + "Not.Message");
            sew.ShiftExtendNotTitle.Text = UILocalization.GetString(MsgKey + "Not.Title");

            // Any dialog result other than true, including closing the window without a button,
            // counts as NoSolution.
            if (Utils.ShowBlockingHelper(sew, Parent) != true)
            {
                return Titration.Recommendation.NoSolution;
            }
            return sew.Selection;
        }

        /// <summary>
        /// Use when you don't want to start titration if there's nothing to do, 
        /// or when there's no additional warning that needs to be shown anywhere,
        /// i.e. no shift/extend was used.
        /// </summary>
        /// <param name="Parent">Main window</param>
        /// <param name="ResultList">More ShiftExtensionResult.</param>
        /// <param name="ExtraResultList">Optional list of solution calculations from a parallel process.</param>
        /// <returns>Action that was selected, or OK when no foreseen problems this time around.</returns>
        public static Titration.Recommendation AskForShiftExtendOnly(Window Parent, List<ShiftExtensionResult> ResultList, List<ShiftExtensionResult> ExtraResultList = null)
        {
            Int32 NewCount = 0;
            Int32 ExistingCount = 0;
            List<ShiftExtensionResult> MasterList = new List<ShiftExtensionResult>();
            
            // Only non-null results flagged as shift or extend are gathered; the extra list is
            // appended after the main one, so main-list entries are the ones kept when duplicates
            // are removed.
            foreach (ShiftExtensionResult ser in ResultList)
            {
                if (ser != null && ser.IsShiftOrExtend)
                {
                    MasterList.Add(ser);
                }
            }
            if (ExtraResultList != null)
            {
                foreach (ShiftExtensionResult ser in ExtraResultList)
                {
                    if (ser != null && ser.IsShiftOrExtend)
                    {
                        MasterList.Add(ser);
                    }
                }
            }

            // Remove duplicates first.
            for (Int32 i = 0; i < MasterList.Count; i++)
            {
                // Scans backwards so RemoveAt never shifts an index still to be visited, and the
                // first occurrence at i is kept. For [A, B, A'] where A' has the same dilution
                // fluid as A, i = 0 removes index 2 and leaves [A, B].
                for (Int32 j = MasterList.Count - 1; j > i; j--)
                {
                    if (Titration.IsSameDilutionFluid(MasterList[i], MasterList[j]))
                    {
                        MasterList.RemoveAt(j);
                    }
                }
            }

            // Count how many were used.
            foreach (ShiftExtensionResult ser in MasterList)
            {
                CountResult(ser, ref NewCount, ref ExistingCount);
            }

            // Nothing to ask about, so no window is shown.
            if (NewCount < 1 && ExistingCount < 1)
            {
                return Titration.Recommendation.OK;
            }
                
            ShiftExtendWindow sew = new ShiftExtendWindow(true);
            sew.Owner = Parent;

            // Treat existing fluids always first. Because they're generally more important and serious.
            if (ExistingCount > 0)
            {
                // Both sections receive the whole merged list; AddToPanel keeps only the results
                // that do, or do not, reuse an existing fluid.
                sew.AddToPanel("S.MultiShiftExt.FluidExists", true, MasterList);
            }
            if (NewCount > 0)
            {
                sew.AddToPanel("S.MultiShiftExt.NewFluid", false, MasterList);
            }
            if (sew.ShowDialog() != true)
            {
                return Titration.Recommendation.NoSolution;
            }
            return sew.Selection;
        }

        /// <summary>
        /// Adds one to ExistingCount when a Shift or Extension result reuses a fluid, and to
        /// NewCount when it does not. A null result or any other recommendation leaves both counts
        /// unchanged.
        /// </summary>
        private static void CountResult(ShiftExtensionResult ser, ref Int32 NewCount, ref Int32 ExistingCount)
        {
            if (ser == null)
            {
                return;
            }

            if (ser.Recommend == Titration.Recommendation.Shift ||
                ser.Recommend == Titration.Recommendation.Extension)
            {
                // Just count.
                if (ser.ExistingShiftExtensionFluid == null)
                {
                    NewCount++;
                }
                else
                {
                    ExistingCount++;
                }
            }
        }

        private void AddToPanel(String LabelKey, Boolean UseExisting, List<ShiftExtensionResult> ResultList)
        {
            TextBlock tb = new TextBlock();
            tb.Text = UILocalization.GetString(LabelKey);
            tb.TextAlignment = TextAlignment.Center;
            tb.TextWrapping = TextWrapping.Wrap;
            tb.Margin = new Thickness(20.0, 8.0, 20.0, 8.0);
            DetailPanel.Children.Add(tb);
            // Sorts the caller's list in place by root fluid index, so both sections list fluids
            // in the same order; the second call re-sorts a list that is already sorted.
            ResultList.Sort(OrderShiftExtensionResult);
            foreach (ShiftExtensionResult ser in ResultList)
            {
                Fluid fl;
                // A result belongs in the existing section exactly when
                // ExistingShiftExtensionFluid is set. That section shows the existing fluid, and
                // the new section shows the root fluid.
                if (ser.ExistingShiftExtensionFluid == null)
                {
                    if (UseExisting)
                    {
                        continue;
                    }
                    fl = ser.RootFluid;
                }
                else
                {
                    if (!UseExisting)
                    {
                        continue;
                    }
                    fl = ser.ExistingShiftExtensionFluid;
                }
                ShiftExtendFluid sef = new ShiftExtendFluid(fl, ser.DilutionFactorFromRoot, UseExisting);
                sef.HorizontalAlignment = HorizontalAlignment.Center;
                DetailPanel.Children.Add(sef);
            }
        }

        /// <summary>
        /// Puts nulls first, then orders by ascending RootFluid.Idx: Idx 2 against Idx 5 gives -1.
        /// Equal indices give 0, and List.Sort does not keep such ties in their original order.
        /// </summary>
        private Int32 OrderShiftExtensionResult(ShiftExtensionResult ser1, ShiftExtensionResult ser2)
        {
            if (ser1 == null && ser2 == null) return 0;
            if (ser1 == null) return -1;
            if (ser2 == null) return 1;
            if (ser2.RootFluid.Idx > ser1.RootFluid.Idx)
            {
                return -1;
            }
            if (ser1.RootFluid.Idx > ser2.RootFluid.Idx)
            {
                return 1;
            }
            return 0;
        }
    }
}
