/*
 * Runs a multi-page wizard that lays out combination (synergy) titrations on well plates, either
 * crossing every panel's fluid with every other (ABC) or pairing one row fluid A with each fluid
 * checked in a list (ABAC). Each change to a titration panel or the fluid list calls
 * TitrationCheck. That method rebuilds TitrationResults through RefreshTitrationResults,
 * recomputes volume and DMSO limits, and enables Next only for a consistent set. Entering each
 * page reads the previous page's controls; entering the summary fixes the layout type, turns each
 * titration into a value list, and starts the base layout. DoLayout then walks those lists with
 * the shared Idx counters and assigns each combination to a plate, row and column key.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Bridelor {
    /// <summary>
    /// Interaction logic for SynergyWindow.xaml
    /// </summary>
    public partial class SynergyWindow : WizardWindow {
        /// <summary>
        /// ABCSynergy and ABACSynergy are set as exact opposites when the plate page is entered; as
        /// dependency properties on the window, which is the DataContext of LayoutRoot, XAML
        /// bindings can react to them.
        /// </summary>
        public static readonly DependencyProperty ABCSynergyProperty = DependencyProperty.Register("ABCSynergy", typeof(bool), typeof(SynergyWindow), null);
        protected bool ABCSynergy { get { return (bool)GetValue(ABCSynergyProperty); } set { SetValue(ABCSynergyProperty, value); } }
        public static readonly DependencyProperty ABACSynergyProperty = DependencyProperty.Register("ABACSynergy", typeof(bool), typeof(SynergyWindow), null);
        protected bool ABACSynergy { get { return (bool)GetValue(ABACSynergyProperty); } set { SetValue(ABACSynergyProperty, value); } }

        /// <summary>
        /// ABC crosses every panel's fluid with every other panel's fluid; ABAC pairs fluid A with
        /// each listed fluid separately, so an ABAC well never holds more than two fluids.
        /// </summary>
        private enum SynTypes { ABC, ABAC };
        /// <summary>
        /// NewPlate gives their effect: Packed never forces a new plate, Grid forces one after each
        /// complete row-by-column grid, MultiGrid forces none, and MultiGridLevel forces one after
        /// each value at level MultiGridLevel.
        /// </summary>
        private enum SynLayouts { Packed, Grid, MultiGrid, MultiGridLevel};

        private const int RowIdx = 0, ColIdx = 1;

        // Each panel can be tied to either rows or columns
        private int SynTypePage = 0;
        private int SynLayoutPage = 0;
        /// <summary>
        /// True from the end of the constructor until Window_Loaded has seeded the panels, and
        /// during AddTitrationBtn_Click, so Titration_Changed does not run TitrationCheck on
        /// half-built state.
        /// </summary>
        private bool IgnorePanelEvents = false;

        /// <summary>
        /// Computed by Titration.CalcTotalVolume in TitrationCheck and reused for panel limits,
        /// shift/extension checks and value calculation, so it is stale until the next
        /// TitrationCheck.
        /// </summary>
        private double TotalFixedVolume;

        private int TitrationCount;   // Count of fluids being dispensed - depends on mode (either ABC or ABAC)
        /// <summary>
        /// In ABAC mode the listed fluids add at most one to each of DMSOCount and AqueousCount,
        /// because they share the single column panel.
        /// </summary>
        private int DMSOCount;        // of those, how many are DMSO classed fluids
        private int AqueousCount;     // of those, how many are aqueous class fluids
        /// <summary>
        /// Mirrors the check list selection and is only used for the logged fluid count, not for
        /// the layout.
        /// </summary>
        private List<Fluid> List_SelectedFluids;   // set of fluids
        private Fluid List_FirstFluid;
        private bool List_HasError;

        private string synergy_layout_label = "";

        /// <summary>
        /// Rebuilt by RefreshTitrationResults in the same order as TitrationResults and handed to
        /// the backfill/randomize control on the summary page.
        /// </summary>
        private List<Fluid> SelectedFluids = new List<Fluid>();  // set of fluids
        /// <summary>
        /// Index 0 is the row fluid and index 1 the column fluid; later entries are further levels
        /// in ABC mode, or clones of the column panel's results, one per listed fluid, in ABAC
        /// mode.
        /// </summary>
        private List<TitrationPanelResults> TitrationResults = new List<TitrationPanelResults>();

        private SynTypes SynergyType;
        private SynLayouts LayoutType;

        /// <summary>
        /// A one-based level number chosen on the summary page; NewPlate compares it with the
        /// zero-based recursion level, so a value of 4 starts a new plate after each value of the
        /// fifth titration.
        /// </summary>
        private int MultiGridLevel;

        /// <summary>
        /// DMSOLimit shared out among the DMSO-class titrations, e.g. a limit of 1.0 with 2 DMSO
        /// fluids gives 0.5 each; TitrationCheck recomputes it on every change.
        /// </summary>
        private double DMSOLimitPerTitration;

        /// <summary>
        /// One value list per titration, built in SummaryContinued; Idx holds the current position
        /// in each list and is advanced by the recursive layout like an odometer.
        /// </summary>
        List<List<IDAndValue>> IDValues = new List<List<IDAndValue>>();
        List<int> Idx = new List<int>();

        /// <summary>
        /// Guards TitrationCheck against re-entry, since setting panel limits or warnings inside it
        /// may raise further change events.
        /// </summary>
        private bool check_busy = false;

        /// <summary>
        /// Sets the page order, hands the named XAML controls to the base wizard properties, and
        /// fills the check list with every protocol fluid, all unchecked.
        /// </summary>
        public SynergyWindow() {
            InitializeComponent();

            LayoutRoot.DataContext = this;
            WizardID = "Synergy";

            SynTypePage = 0;         // types
            PlatePage = 1;
            TitrationPage = 2;
            SynLayoutPage = 3;
            SummaryPage = 4;

            Chevrons = ChevronsSP;
            Pages = PagesG;
            SelectorPlateGrid = SelectorPlateG;
            NextOrFinish = NextBtn;
            PlateGrid = PlateG;
            PlateNav = PlateNavSP;
            PrevPlate = PrevPlateB;
            PlateLabel = PlateLabelTB;
            NextPlate = NextPlateB;
            SummaryPanel = Summary_S;
            SummaryPrompt = SummaryTB;
            AssayVolumeTB = AssayVolumeTB_S;
            DMSOLimitTB = DMSOLimitTB_S;
            ObscureGrid = ObscureGrid_S;
            BackfillAndRandomize = BackAndRand_S;
            DontCrossExcludedCB = DontCrossExcludedCB_S;

            // Get the size constraint of the left inner side of the main window
            // The maximum size open to a fluid list is just below
            FluidsScroller.MaxWidth = Globals.MainWindow.MainWindowGrid.ActualWidth - 120;

            // Rebuilds the list of valid plates with the "All" filter before the base wizard's
            // WellPlates is taken from it.
            WellPlate.RebuildValidWellPlates("All");
            WellPlates = WellPlate.WellPlates;

            foreach (Fluid f in Globals.CurrentProtocol.Fluids) {
                TheCheckFluidList.AddToList(f, false); // add as NOT selected
            }
            List_SelectedFluids = TheCheckFluidList.GetSelectedFluids();  // gets the selected fluids - which will be zero at this point...

            IgnorePanelEvents = true;  // to suppress events during setup
        }

        /// <summary>
        /// Seeds the fixed panels with the first two non-derived fluids; ShowBlocking only opens
        /// the window when at least two exist, which these two lookups rely on. TitrationBC gets
        /// its fluid later from the check list selection.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            Titration0.SelectTitrationPage();
            Titration1.SelectTitrationPage();
            TitrationA.SelectTitrationPage();
            TitrationBC.SelectTitrationPage();

            int idx0 = Globals.CurrentProtocol.FirstNonDerivedFluidIdx();
            int idx1 = Globals.CurrentProtocol.NextNonDerivedFluidIdx(idx0 + 1, true);

            Titration0.EmbeddedPanel.SetFluid(Globals.CurrentProtocol.Fluids[idx0]);
            Titration1.EmbeddedPanel.SetFluid(Globals.CurrentProtocol.Fluids[idx1]);
            TitrationA.EmbeddedPanel.SetFluid(Globals.CurrentProtocol.Fluids[idx0]);

            // Events are re-enabled only after all seeded fluids are set, so the first real
            // TitrationCheck sees complete panels.
            IgnorePanelEvents = false;

            WindowLoadedHelper();
        }

        protected override void DoWhileUndoActive() {
            // none needed here
        }

        /// <summary>
        /// Writes a GxP record of the completed wizard; fluid_count comes from the check list
        /// selection rather than from TitrationCount.
        /// </summary>
        protected override void LogGxP() {
            Dictionary<string, object> d = new Dictionary<string, object>() {
                { "wizard", "Synergy" },
                { "changed_plate_count", NewPlateCount },
                { "fluid_count", List_SelectedFluids.Count },
                { "synergy_type", SynergyType.ToString() },
                { "layout_type", LayoutType.ToString() },
                { "layout_order", ByRows ? "rows" : "columns" },
                { "protocol", Globals.CurrentProtocol.ToDictionary() }
            };
            Event.LogGxP("PROTOCOL", "CREATE", "DATA", "Completed Synergy Wizard", Event.GxPTypeData("WIZARD", d, ""), null, null, true);
        }

        /// <summary>
        /// Disconnects the four fixed panels and every panel added at run time to ABCFluidsSP;
        /// non-panel children of that stack are skipped.
        /// </summary>
        protected override void DereferenceAndDisconnect() {
            Titration0.DereferenceAndDisconnect();
            Titration1.DereferenceAndDisconnect();
            TitrationA.DereferenceAndDisconnect();
            TitrationBC.DereferenceAndDisconnect();

            foreach (UIElement ui in ABCFluidsSP.Children) {   // dereference the titration panels contained within
                if (ui is WizardTitration) {
                    (ui as WizardTitration).DereferenceAndDisconnect();
                }
            }
        }

        /// <summary>
        /// Shared change handler for all titration panels; ignored while IgnorePanelEvents is set
        /// so setup work does not trigger a check.
        /// </summary>
        private void Titration_Changed(object sender, RoutedEventArgs e) {
            if (IgnorePanelEvents) {
                return;
            }
            TitrationCheck();
        }

        /// <summary>
        /// Adds an ABC panel that shows the first non-derived fluid not yet used by another ABC
        /// panel; when all are in use it falls back to the first non-derived fluid.
        /// </summary>
        private void AddTitrationBtn_Click(object sender, RoutedEventArgs e) {
            IgnorePanelEvents = true;

            WizardTitration wt = new WizardTitration() {
                IsSynergy = true,  // needed to prevent the blank choice
                ShowCopy = true,
                ShowRemove = true,
                LowToHigh = true,    // low to high order, default is high to low order
                Margin = new Thickness(20, 0, 0, 0)
            };
            wt.SelectTitrationPage();

            // Find a fluid not yet done, if we have one... otherwise, just use the first in the list
            Fluid f = Globals.CurrentProtocol.FirstNonDerivedFluid();
            // Walks non-derived fluid indices until the lookup yields a negative index.
            for (int i = Globals.CurrentProtocol.FirstNonDerivedFluidIdx(); i >= 0; i = Globals.CurrentProtocol.NextNonDerivedFluidIdx(i + 1, false)) {
                bool FluidInUse = false;

                Fluid fi = Globals.CurrentProtocol.Fluids[i];
                foreach (UIElement ui in ABCFluidsSP.Children) {
                    WizardTitration wt_test = ui as WizardTitration;
                    if (wt_test != null) {
                        // Reference comparison against the fluid each existing panel shows;
                        // non-panel children are skipped.
                        if (wt_test.EmbeddedPanel.GetFluid() == fi) {
                            FluidInUse = true;
                            break;
                        }
                    }
                }
                if (!FluidInUse) {
                    f = fi;
                    break;
                }
            }
            // The change event raised here is swallowed by IgnorePanelEvents; the explicit
            // TitrationCheck below runs once the panel is in the stack, so the counts include it.
            wt.EmbeddedPanel.SetFluid(f); // this also causes a refresh and a Titration_Changed event

            // The delegates are kept on the panel so RemoveTitration can unsubscribe the very same
            // instances.
            wt.TitrationChangedEventHandler = new RoutedEventHandler(Titration_Changed);
            wt.CopyEventHandler = new RoutedEventHandler(CopyTitration);
            wt.RemoveEventHandler = new RoutedEventHandler(RemoveTitration);

            wt.TitrationChanged += wt.TitrationChangedEventHandler;
            wt.Copy += wt.CopyEventHandler;
            wt.Remove += wt.RemoveEventHandler;

            // Inserting at Count - 1 keeps the stack's current last child in last place, so new
            // panels appear just before it.
            ABCFluidsSP.Children.Insert(ABCFluidsSP.Children.Count - 1, wt);   // always add in last to the second to last spot
            FluidsScroller.ScrollToRightEnd();

            TitrationCheck();

            IgnorePanelEvents = false;
        }

        /// <summary>
        /// ABC copies settings from the panel directly to the left of the sender; ABAC always
        /// copies from TitrationA. Nothing happens if the left neighbour is not a titration panel
        /// or the sender is first.
        /// </summary>
        private void CopyTitration(object sender, RoutedEventArgs e) {
            WizardTitration wt = sender as WizardTitration;
            if (wt == null) {
                return;
            }

            WizardTitration wt_prev = null;
            switch (SynergyType) {
            case SynTypes.ABC:
                // copy should only be available for any but first one added since we copy the previous one
                for (int i = 0; i < ABCFluidsSP.Children.Count; i++) {
                    if (ABCFluidsSP.Children[i] == wt) {
                        if (i <= 0) {
                            // shouldn't happen...
                            return;
                        }
                        wt_prev = ABCFluidsSP.Children[i - 1] as WizardTitration;
                        break;
                    }
                }
                break;

            case SynTypes.ABAC:
                wt_prev = TitrationA;
                break;
            }
            if (wt_prev != null) {
                // Uses the two-argument CopyTitration overload with the source panel first and the
                // target second.
                CopyTitration(wt_prev, wt);
            }
        }

        /// <summary>
        /// Unsubscribes each stored handler and nulls it, so a second removal does not try to
        /// unsubscribe again, then removes the panel and rechecks.
        /// </summary>
        private void RemoveTitration(object sender, RoutedEventArgs e) {
            WizardTitration wt = sender as WizardTitration;
            if (wt == null) {
                return;
            }

            wt.EmbeddedPanel.DereferenceAndDisconnect();

            if (wt.RemoveEventHandler != null) {
                wt.Remove -= wt.RemoveEventHandler;
                wt.RemoveEventHandler = null;
            }
            if (wt.CopyEventHandler != null) {
                wt.Copy -= wt.CopyEventHandler;
                wt.CopyEventHandler = null;
            }
            if (wt.TitrationChangedEventHandler != null) {
                wt.TitrationChanged -= wt.TitrationChangedEventHandler;
                wt.TitrationChangedEventHandler = null;
            }

            ABCFluidsSP.Children.Remove(wt);

            TitrationCheck();
        }

        /// <summary>
        /// Records the list's first fluid and error state, and gives the first selected fluid to
        /// the shared column panel so its display follows the list.
        /// </summary>
        private void TheCheckFluidList_SelectChanged(object sender, CheckFluidList.SelectChangedEventArgs e) {
            List_FirstFluid = e.FirstFluid;
            List_HasError = e.HasError;
            List_SelectedFluids = TheCheckFluidList.GetSelectedFluids();
            TitrationBC.EmbeddedPanel.SetFluid(List_FirstFluid);

            TitrationCheck();
        }

        /// <summary>
        /// Each page entry reads the settings chosen on the previous page, so moving forward always
        /// uses the latest choices.
        /// </summary>
        protected override void SelectPage(int page) {
            SelectPageHelper(page);

            BackBtn.Visibility = (Page < 1) ? Visibility.Hidden : Visibility.Visible;
            NextBtnTB.Text = UILocalization.GetString((Page == SummaryPage) ? "S.Finish" : "S.Next");

            if (Page == SynTypePage) {
                NextBtn.IsEnabled = true;
                return;
            }

            if (Page == PlatePage) {
                // The synergy type is read here, on leaving the type page, so later pages and
                // TitrationCheck see the chosen mode.
                SynergyType = TypeAbAcRB.IsChecked.Value ? SynTypes.ABAC : SynTypes.ABC;
                ABCSynergy = SynergyType == SynTypes.ABC;
                ABACSynergy = SynergyType == SynTypes.ABAC;
                NextBtn.IsEnabled = true;
                return;
            }

            if (Page == TitrationPage) {
                DontCrossExcluded = DontCrossExcludedCB.IsChecked.Value;
                // A provisional split; the TitrationCheck call below replaces it with DMSOLimit
                // divided by the real DMSO count.
                DMSOLimitPerTitration = DMSOLimit / 2;

                // Finds how many rows and columns the selected plates allow, optionally without
                // crossing excluded wells, for the panel messages.
                WizardWindow.Selector.FindMaxRowsCols(DontCrossExcluded);

                // The "Fit" suffix picks the message variant used when excluded wells must not be
                // crossed.
                string Fit = DontCrossExcluded ? "Fit" : "";
                Titration0.Message = UILocalization.GetStringWithParameter("S.Wiz.RowMsg" + Fit, WizardWindow.Selector.MaxRowsUsingCB);
                Titration1.Message = UILocalization.GetStringWithParameter("S.Wiz.ColMsg" + Fit, WizardWindow.Selector.MaxColsUsingCB);
                TitrationA.Message = UILocalization.GetStringWithParameter("S.Wiz.RowMsg" + Fit, WizardWindow.Selector.MaxRowsUsingCB);
                TitrationBC.Message = UILocalization.GetStringWithParameter("S.Wiz.ColMsg" + Fit, WizardWindow.Selector.MaxColsUsingCB);

                TitrationCheck();

                TitrationPrompt.Text = UILocalization.GetString(ABACSynergy ? "S.Syn.TitrationPromptABAC" : "S.Syn.TitrationPromptABC");

                FluidsScroller.Visibility = ABCSynergy ? Visibility.Visible : Visibility.Collapsed;
                ABACFluidsSP.Visibility = ABACSynergy ? Visibility.Visible : Visibility.Collapsed;
                return;
            }

            if (Page == SynLayoutPage) {
                bool ShowMultiGrid = false;
                bool ShowMGL = false;
                MultiGridLayoutTB.Text = MultiGridLevelLayoutTB.Text = GridLayoutTB.Text = UILocalization.GetString(ABACSynergy ? "S.Syn.GridLayoutABAC" : "S.Syn.GridLayoutABC");
                
                // Tests the row count times the column count, both including the zero level; 0
                // means no grid fits, 1 allows only a single grid, and any other value also allows
                // multi-grid.
                int GridFit = WizardWindow.Selector.CheckFit(TitrationResults[0].LevelsWithZero, TitrationResults[1].LevelsWithZero, DontCrossExcluded, ByRows, false);

                GridIsValid = MultiGridIsValid = false;

                switch (GridFit) {
                case 0:
                    break;
                case 1:
                    GridIsValid = true;
                    break;
                default:
                    GridIsValid = MultiGridIsValid = true;
                    break;
                }

                // Multi-grid needs a third titration to spread grids across, so it is invalid and
                // hidden below three.
                if (TitrationCount < 3) {
                    MultiGridIsValid = false;
                }

                if (TitrationCount >= 3) {
                    ShowMultiGrid = true;
                }

                // 4 fluids or more creates too many layouts in one plate unless its ABAC or the levels are reasonable
                if (TitrationCount >= 4 && SynergyType == SynTypes.ABC) {
                    ShowMGL = true;
                }

                MultiGridLayoutRB.Visibility = ShowMultiGrid ? Visibility.Visible : Visibility.Collapsed;
                MultiGridLevelLayoutRB.Visibility = ShowMGL ? Visibility.Visible : Visibility.Collapsed;

                // Downgrades an invalid choice step by step: multi-grid level falls back to
                // multi-grid, multi-grid to grid, grid to packed. Each test reads the button just
                // set, so a single entry can drop several steps.
                if (MultiGridLevelLayoutRB.IsChecked.Value) {         // multi-grid level requires multi-grid
                    if (!ShowMGL || !MultiGridIsValid) {
                        MultiGridLayoutRB.IsChecked = true;
                    }
                }

                if (MultiGridLayoutRB.IsChecked.Value) {
                    if (!ShowMultiGrid || !MultiGridIsValid) {
                        GridLayoutRB.IsChecked = true;     // multi-grid requires grid
                    }
                }

                if (GridLayoutRB.IsChecked.Value && !GridIsValid) {      // grid requires grid
                    PackedLayoutRB.IsChecked = true;
                }

                NextBtn.IsEnabled = true;
                return;
            }

            if (Page != SummaryPage) {
                return;
            }

            // Multi-grid level is honoured only with at least four titrations, and multi-grid with
            // at least three; otherwise the next simpler checked layout wins.
            if (MultiGridLevelLayoutRB.IsChecked.Value && TitrationCount >= 4) {
                LayoutType = SynLayouts.MultiGridLevel;
                ByRows = MGLByRowsRB.IsChecked.Value;
                MultiGridLevel = 3;
                // Multiplies levels from the third titration onward while they fit the usable
                // coordinates; e.g. levels 3, 4, 2 with 20 coordinates give 3, then 12 fits (level
                // 4), then 24 does not, so MultiGridLevel stays 4.
                int AccumulatedPlateWellCount = TitrationResults[2].LevelsWithZero; // start with 3rd level because level 1 and 2 are the row and col
                for (int i = 3; i < TitrationCount; i++) {
                    AccumulatedPlateWellCount *= TitrationResults[i].LevelsWithZero;   // account for the new levels
                    if (AccumulatedPlateWellCount <= WizardWindow.Selector.FitCoords.Count) {
                        MultiGridLevel = i + 1;   // level is base 1
                    }
                }
                synergy_layout_label = "Each plate contains multiple grids laid out by " + (ByRows ? "rows" : "colulmns");
            } else if (MultiGridLayoutRB.IsChecked.Value && TitrationCount >= 3) {
                LayoutType = SynLayouts.MultiGrid;
                ByRows = MGByRowsRB.IsChecked.Value;
                synergy_layout_label = "Each plate contains multiple grids laid out by " + (ByRows ? "rows" : "colulmns");
            } else if (GridLayoutRB.IsChecked.Value) {
                LayoutType = SynLayouts.Grid;
                ByRows = false; // matters only for Packed
                synergy_layout_label = "Grid";
                synergy_layout_label = "Each plate contains a single grid";
            } else {
                LayoutType = SynLayouts.Packed;
                ByRows = PackByRowsRB.IsChecked.Value;
                synergy_layout_label = "Layout is packed without any empty wells and is laid out by " + (ByRows ? "rows" : "colulmns");
            }

            // We should likely be good to go. We recalc the layouts just in case did something changed
            WizardWindow.Selector.CheckFit(TitrationResults[0].LevelsWithZero, TitrationResults[1].LevelsWithZero, DontCrossExcluded, ByRows, false);

            // Discards plates left from an earlier pass through the summary before the layout is
            // redone.
            ClearNewPlates();

            BackAndRand_S.Fluids = SelectedFluids;

            NextBtn.IsEnabled = false;   // to prevent lots of clicking
            SummaryTB.Visibility = Visibility.Hidden;   // clear any error messages on entry

            // Builds the value lists and runs the layout for the chosen settings.
            SummaryContinued();
        }

        /// <summary>
        /// Logs every titration, asks for a shift/extension recommendation for each, and returns
        /// true to send the user back. A NoSolution result prompts Continue or Cancel; Continue
        /// leaves the loop and still shows the shift/extend dialog.
        /// </summary>
        protected override bool ShiftExtensionCheck() {
            logger.Debug("Synergy rows:\n" + Titration.ResultsString(TitrationResults[0]));
            logger.Debug("Synergy columns:\n" + Titration.ResultsString(TitrationResults[1]));
            for (int i = 2; i < TitrationCount; i++) {
                logger.Debug("Synergy fluid " + (i + 1) + ":\n" + Titration.ResultsString(TitrationResults[i]));
            }

            List<ShiftExtensionResult> shift_extend = new List<ShiftExtensionResult>();
            for (int i = 0; i < TitrationCount; i++) {
                shift_extend.Add(Titration.CheckForShiftOrExtension(TitrationResults[i], TotalFixedVolume, DMSOLimitPerTitration));
            }

            Globals.CurrentProtocol.WizardFluids.Clear();   // just being defensive, not entirely sure if there is some other condition this is not true..., but it should be

            foreach (ShiftExtensionResult p in shift_extend) {
                if (p.Recommend == Titration.Recommendation.NoSolution) {
                    Results r_none = Message.Show("ShiftExtendNoSolution", Message.ButtonSet.ContinueCancel, ObscureGrid);
                    if (r_none == Results.Continue) {
                        break;
                    }
                    return true;
                }
            }

            // NoSolution from the dialog goes back; MultiAccept applies each recommendation to its
            // own titration by index; SingleAccept changes nothing here.
            Titration.Recommendation r = ShiftExtendWindow.AskForShiftExtendOnly(this, shift_extend);
            switch (r) {
            case Titration.Recommendation.NoSolution:
                return true; // go back
            case Titration.Recommendation.SingleAccept:   // not valid at this point (only occurs when a single fluid)
                break;
            case Titration.Recommendation.MultiAccept:
                for (int i = 0; i < TitrationCount; i++) {
                    Titration.ProcessShiftExtension(TitrationResults[i], shift_extend[i], true);
                }
                break;
            }

            return false;
        }

        /// <summary>
        /// Rebuilds counts, fluids and results from the panels. ABC takes every panel in stack
        /// order; ABAC takes A, then one clone of the column panel's results per checked list
        /// fluid.
        /// </summary>
        private void RefreshTitrationResults() {
            TitrationCount = DMSOCount = AqueousCount = 0;
            SelectedFluids.Clear();
            TitrationResults.Clear();

            TitrationPanelResults tr;
            switch (SynergyType) {
            case SynTypes.ABC:
                // There aren't any "Unknown" mode panels in Synergy wizards
                foreach (UIElement ui in ABCFluidsSP.Children) {
                    WizardTitration wt = ui as WizardTitration;
                    if (wt != null) {
                        tr = wt.EmbeddedPanel.GetResults();
                        AddToCounts(tr.Fluid);
                        SelectedFluids.Add(tr.Fluid);
                        TitrationResults.Add(tr);
                    }
                }
                break;

            case SynTypes.ABAC:
                tr = TitrationA.EmbeddedPanel.GetResults();
                AddToCounts(tr.Fluid);
                SelectedFluids.Add(tr.Fluid);
                TitrationResults.Add(tr);
                if (tr.Fluid != null) {
                    // A's fluid is handed to the list's IgnoreOneFluid before the list's selection
                    // is read below.
                    TheCheckFluidList.IgnoreOneFluid(tr.Fluid);
                }

                tr = TitrationBC.EmbeddedPanel.GetResults();
                bool AnyDMSO = false, AnyAqueous = false;
                foreach (Fluid f in TheCheckFluidList.GetSelectedFluids()) {
                    TitrationCount++;
                    if (f.IsDMSOClass) {
                        AnyDMSO = true;
                    }
                    if (f.IsAqueousClass) {
                        AnyAqueous = true;
                    }
                    // Cloning gives each listed fluid its own result object, with the column
                    // panel's levels and its own Fluid.
                    TitrationPanelResults tr2 = tr.Clone();
                    tr2.Fluid = f;
                    TitrationResults.Add(tr2);
                    SelectedFluids.Add(f);
                }
                // Counted once per class for the whole list, e.g. A aqueous plus three DMSO list
                // fluids gives AqueousCount 1 and DMSOCount 1.
                if (AnyDMSO) {
                    DMSOCount++;
                }
                if (AnyAqueous) {
                    AqueousCount++;
                }
                break;
            }
        }

        /// <summary>
        /// Ignores null; any fluid not classed aqueous is counted as DMSO.
        /// </summary>
        private void AddToCounts(Fluid f) {
            if (f == null) {
                return;
            }
            TitrationCount++;
            if (f.IsAqueousClass) {
                AqueousCount++;
            } else {
                DMSOCount++;
            }
        }

        /// <summary>
        /// Recomputes everything after any change and sets panel limits, duplicate warnings, Add
        /// button visibility and whether Next is enabled.
        /// </summary>
        private void TitrationCheck() {
            if (check_busy) {
                return;
            }
            try {
                check_busy = true;

                List<Fluid> duplicates = new List<Fluid>();

                RefreshTitrationResults();

                TotalFixedVolume = Titration.CalcTotalVolume(AssayVolume, TitrationResults, -1, 0);

                bool AnyError = false;
                // Each pair i < j whose fluids are related marks both as duplicates, stopping at
                // the first match for each i; validity is checked for all but the last entry here
                // and for the last one below.
                for (int i = 0; i < TitrationCount - 1; i++) {
                    if (!TitrationResults[i].Valid) {
                        AnyError = true;
                    }
                    for (int j = i + 1; j < TitrationCount; j++) {
                        if (TitrationResults[j].Fluid.IsRelated(TitrationResults[i].Fluid)) {
                            duplicates.Add(TitrationResults[i].Fluid);
                            duplicates.Add(TitrationResults[j].Fluid);
                            break;
                        }
                    }
                }
                if (TitrationCount > 0 && !TitrationResults[TitrationCount - 1].Valid) {
                    AnyError = true;
                }

                // EnforceMinimum keeps the divisor at 1 or more, so with no DMSO fluid the whole
                // limit goes to one titration.
                DMSOLimitPerTitration = DMSOLimit / Utils.EnforceMinimum(DMSOCount, 1);

                switch (SynergyType) {
                case SynTypes.ABC:
                    foreach (UIElement ui in ABCFluidsSP.Children) {
                        WizardTitration wt = ui as WizardTitration;
                        if (wt != null) {
                            Fluid f = wt.EmbeddedPanel.GetSelectedFluid();
                            wt.SetLimitParams(TotalFixedVolume, DMSOLimitPerTitration);
                            // Panels whose fluid is in a related pair get the same-fluid warning;
                            // the rest have it cleared with null.
                            wt.EmbeddedPanel.SetCustomWarning(duplicates.Contains(f) ? UILocalization.GetString("S.Syn.SameFluid") : null);
                        }
                    }
                    break;

                case SynTypes.ABAC:
                    // Widens the column panel's dispense range across every listed fluid, since
                    // one panel's settings are applied to all of them.
                    double MinForBC = 0;
                    double MaxForBC = 0;
                    foreach (Fluid f in TheCheckFluidList.GetSelectedFluids()) {
                        Titration.AccumulateDispenseLimitsCurrentUnits(f, DMSOLimitPerTitration, TotalFixedVolume, ref MinForBC, ref MaxForBC);
                    }

                    TitrationA.SetLimitParams(TotalFixedVolume, DMSOLimitPerTitration);
                    TitrationBC.SetLimitParams(TotalFixedVolume, DMSOLimitPerTitration);

                    // adjust the column panel to the accumulated dispense limits
                    TitrationBC.EmbeddedPanel.SetMinAndMaxDispense(MinForBC, MaxForBC);

                    break;
                }

                // The above calculations can determine if we can add another titration
                AddTitrationBtn.Visibility = (TitrationCount < Globals.CurrentProtocol.NonDerivedFluidCount()) ? Visibility.Visible : Visibility.Collapsed;

                // Next needs at least two titrations, no related pair, all results valid and, in
                // ABAC mode, no list error.
                NextBtn.IsEnabled = TitrationCount > 1 &&  duplicates.Count < 1 && (!ABACSynergy || !List_HasError) && !AnyError;
            } finally {
                check_busy = false;
            }
        }

        /// <summary>
        /// Turns each titration into its value list, collecting maxima in MaxValues, and resets
        /// each Idx counter to 0 before the layout runs.
        /// </summary>
        private void SummaryContinued() {

            IDValues.Clear();
            MaxValues.Clear();
            Idx.Clear();
            foreach (TitrationPanelResults tpr in TitrationResults) {
                IDValues.Add(Titration.CalculateTitrationValues(tpr, TotalFixedVolume, false, MaxValues));
                Idx.Add(0);
            }

            ClearLayoutCounters();

            // Some layouts fit into a grid layout, some require a multi-grid format (multiple grids on the same plate).
            // For multigrid, the lower the better since there will be less wasted space, but too low and there can be issues with crossing excluded zones
            WizardWindow.Selector.CalcRegions(ByRows);

            // Once the regions are know, we do the layout offering us the total number of plates we will be generating in this wizard
            SummaryHelper("S.Syn.PlateName", null);
        }

        /// <summary>
        /// Called after each value at a recursion level. Level 0 resets result to Normal after
        /// every well; level 2 sets NewPlate in Grid mode after each full row-by-column grid;
        /// MultiGridLevel sets it at its chosen level.
        /// </summary>
        private void NewPlate(int IndexLevel, ref NewRowColResult result) {
            if (IndexLevel == 0) {
                result = NewRowColResult.Normal;      // start over...
            }

            if (LayoutType == SynLayouts.Packed) {   // all rows or columns...
                return;
            }

            if (IndexLevel == 2) {	// the second level down - rows and columns are the first two
                if (LayoutType == SynLayouts.Grid) {
                    result = NewRowColResult.NewPlate;
                }
            } else if (IndexLevel == MultiGridLevel && LayoutType == SynLayouts.MultiGridLevel) {
                result = NewRowColResult.NewPlate;
            }
        }

        /// <summary>
        /// Maps a plate/row/column key to the values placed in that well, and returns null when a
        /// layout helper reports that the layout cannot go on.
        /// </summary>
        protected override Dictionary<int, List<IDAndValue>> DoLayout(bool UseDumyRegions = false) {
            Dictionary<int, List<IDAndValue>> layout = new Dictionary<int, List<IDAndValue>>();

            // Some layouts require packing within the whole plate (such as "left to right" or "top to bottom" on symmetrical stationary nozzles)
            bool PackedLayout = LayoutType == SynLayouts.Packed;

            // This wizard has a lot of opportunities to fill entire plates since only the intersection regions have data, so we keep track
            // of the index for our submatrix and move on to the next one when it is full
            NewRowColResult result = NewRowColResult.RegionFull;   // this triggers the 1st region below   
            PlateRegion region = NextRegion(!PackedLayout);        // PackedLayout = true is columns, row priority
            int rowidx = 0, colidx = 0;                            // indicies into the particular region

            switch (SynergyType) {
            case SynTypes.ABC:
                // Starting at the outermost level makes level 0, the row fluid, change fastest,
                // then the column fluid, then each further fluid.
                if (DoLayoutABC(Idx.Count - 1, layout, PackedLayout, ref result, ref region, ref rowidx, ref colidx)) {
                    return null;
                }
                break;

            case SynTypes.ABAC:
                if (DoLayoutABAC(layout, PackedLayout, ref result, ref region, ref rowidx, ref colidx)) {
                    return null;
                }
                break;
            }

            return layout;
        }

        /// <summary>
        /// Recursive odometer over all titrations; e.g. 2, 3 and 2 values give 12 wells, each
        /// holding one copied value per titration in titration order. Returns true as soon as
        /// DoLayoutPre reports a stop.
        /// </summary>
        private bool DoLayoutABC(int level, Dictionary<int, List<IDAndValue>> layout, bool PackedLayout, ref NewRowColResult result, ref PlateRegion region, ref int rowidx, ref int colidx) {
            Idx[level] = 0;
            while (Idx[level] < IDValues[level].Count) {
                if (level == 0) {
                    if (DoLayoutPre(PackedLayout, ref result, ref region, ref rowidx, ref colidx)) {
                        return true;
                    }

                    List<IDAndValue> values = new List<IDAndValue>();
                    for (int i = 0; i < Idx.Count; i++) {
                        int j = Idx[i];
                        List<IDAndValue> lidj = IDValues[i];
                        values.Add(new IDAndValue(lidj[j]));
                    }

                    layout.Add(Utils.MakePRC(region.PlateOffset, region.Row(rowidx), region.Col(colidx)), values);
                    // Remembered so a forced new plate starts at the plate after the last one that
                    // received a well.
                    LastPlateOffsetUsed = region.PlateOffset;
                } else {
                    if (DoLayoutABC(level - 1, layout, PackedLayout, ref result, ref region, ref rowidx, ref colidx)) {
                        return true;
                    }
                }

                NewPlate(level, ref result);
                if (result == NewRowColResult.NewPlate) {
                    DoNewPlate(PackedLayout, ref region, ref rowidx, ref colidx);
                }

                Idx[level]++;
            }
            return false;
        }

        /// <summary>
        /// Starts the plate after the last used one, resets the region counter, takes its first
        /// region, and zeroes the indices within it.
        /// </summary>
        private void DoNewPlate(bool PackedLayout, ref PlateRegion region, ref int rowidx, ref int colidx) {
            PlateOffset = LastPlateOffsetUsed + 1;
            LayoutRegion = 0;
            region = NextRegion(!PackedLayout);   // row priority is needed for non packed layouts
            rowidx = colidx = 0;
        }

        /// <summary>
        /// Lays out one block per listed fluid; e.g. A with 4 values and 3 listed fluids with 5
        /// values each gives 3 blocks of 20 wells.
        /// </summary>
        private bool DoLayoutABAC(Dictionary<int, List<IDAndValue>> layout, bool PackedLayout, ref NewRowColResult result, ref PlateRegion region, ref int rowidx, ref int colidx) {
            for (int i = 1; i < Idx.Count; i++) {
                if (_DoLayoutABAC(i, layout, PackedLayout, ref result, ref region, ref rowidx, ref colidx)) {
                    return true;
                }
            }
            return false;
        }

        private bool _DoLayoutABAC(int level, Dictionary<int, List<IDAndValue>> layout, bool PackedLayout, ref NewRowColResult result, ref PlateRegion region, ref int rowidx, ref int colidx) {
            List<IDAndValue> lid0 = IDValues[0];
            List<IDAndValue> lidk = IDValues[level];
            // The A value varies fastest inside each listed-fluid value, and each well gets
            // exactly the two values.
            for (int j = 0; j < lidk.Count; j++) {
                for (int i = 0; i < lid0.Count; i++) {
                    if (DoLayoutPre(PackedLayout, ref result, ref region, ref rowidx, ref colidx)) {
                        return true;
                    }

                    List<IDAndValue> values = new List<IDAndValue>();
                    values.Add(new IDAndValue(lid0[i]));
                    values.Add(new IDAndValue(lidk[j]));

                    layout.Add(Utils.MakePRC(region.PlateOffset, region.Row(rowidx), region.Col(colidx)), values);
                    LastPlateOffsetUsed = region.PlateOffset;
                    result = NewRowColResult.Normal;
                }
            }

            // In grid mode each listed fluid's block gets a plate of its own.
            if (LayoutType == SynLayouts.Grid) {
                result = NewRowColResult.NewPlate;
                DoNewPlate(PackedLayout, ref region, ref rowidx, ref colidx);
            }
            return false;
        }

        /// <summary>
        /// Entry point that opens the wizard only when the protocol has at least two non-derived
        /// fluids and otherwise shows an error.
        /// </summary>
        public static void ShowBlocking() {
            if (Globals.CurrentProtocol.NonDerivedFluidCount() < 2) {
                Message.ShowError(Errors.SynergyFluids);
            } else {
                Utils.ShowBlockingWithObscureHelper(new SynergyWindow());
            }

        }
    }
}
