/*
 * Runs the PCR plate wizard over four pages: the plate, the fluid lists with a fixed volume for
 * each list, the layout, and a summary. The constructor hands the window's controls to the
 * WizardWindow base and builds PCRFluidsInfo over the three check lists, their fixed-volume panels
 * and their obscure elements. Entering the summary page turns the checked fluids into fixed
 * values, and DoLayout then places one well per primer, sample and replicate. DoWhileUndoActive
 * gives each checked fluid its PCR role, and LogGxP records the wizard's settings.
 */
using System.Collections.Generic;
using System.Windows;

namespace Bridelor
{
    /// <summary>
    /// PCR plate wizard: each primer with each sample, in replicates, with the master mix, every
    /// fluid at the volume set under its list. The fluids start as the protocol's PCR fluids
    /// (PCRFluidsWindow) and get these roles on Finish.
    /// </summary>
    public partial class PCRWindow : WizardWindow
    {
        private int PCRFluidsPage, PCRLayoutPage;
        private PCRFluidsInfo FluidsInfo;
        private int Replicates = 1;
        /// <summary>
        /// Filled each time the summary page is entered and read by DoLayout: the fixed values of
        /// the fluids checked in each list.
        /// </summary>
        private List<IDAndValue> MMValues, PrimerValues, SampleValues;

        public PCRWindow()
        {
            InitializeComponent();
            LayoutRoot.DataContext = this;

            WizardID = "PCR";
            PlatePage = 0;
            PCRFluidsPage = 1;
            PCRLayoutPage = 2;
            SummaryPage = 3;

            Chevrons = ChevronsSP;
            Pages = PagesG;
            SelectorPlateGrid = SelectorPlateG;
            NextOrFinish = NextBtn;
            PlateGrid = PlateG;
            PlateNav = PlateNavSP;
            PrevPlate = PrevPlateB;
            PlateLabel = PlateLabelTB;
            NextPlate = NextPlateB;
            SummaryPanel = Summary_P;
            SummaryPrompt = SummaryTB;
            AssayVolumeTB = AssayVolumeTB_P;
            DMSOLimitTB = DMSOLimitTB_P;
            ObscureGrid = ObscureGrid_P;
            BackfillAndRandomize = BackAndRand_P;
            DontCrossExcludedCB = DontCrossExcludedCB_P;

            WellPlate.RebuildValidWellPlates("All");
            WellPlates = WellPlate.WellPlates;

            // FluidsInfo keeps the three check lists, their fixed-volume panels and their obscure
            // elements together, so FluidsCheck can count the fluids of each role.
            FluidsInfo = new PCRFluidsInfo(CheckMMList, CheckPrimerList, CheckSampleList, MMFixed, PrimerFixed, SampleFixed, MMObscure, PrimerObscure, SampleObscure);
            FluidsInfo.InitializeForProcotolPCR();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowLoadedHelper();
        }

        private void FluidsList_SelectChanged(object sender, CheckFluidList.SelectChangedEventArgs e)
        {
            FluidsCheck();
        }

        private void FluidsCheck()
        {
            FluidsInfo.CheckAndUpdateVisuals();
            // Next stays off until each role has at least one fluid: a master mix, a primer, and a
            // sample or standard.
            NextBtn.IsEnabled = FluidsInfo.MMCount > 0 && FluidsInfo.PrimersCount > 0 && FluidsInfo.SamplesOrStandardsCount > 0;
        }

        /// <summary>
        /// The value set under a list, for each fluid checked in it.
        /// </summary>
        private List<IDAndValue> FixedValues(CheckFluidList cfl, FixedFluidTitration fft)
        {
            List<IDAndValue> values = new List<IDAndValue>();
            TitrationPanelResults res = fft.GetResults();
            foreach (Fluid f in cfl.GetSelectedFluids())
            {
                // Each fluid gets its own clone of the panel's one result, so setting Fluid does
                // not change the other fluids' results; a result that is not a VolConcPageResults
                // adds no values.
                VolConcPageResults r = res.Clone() as VolConcPageResults;
                if (r == null)
                    continue;
                r.Fluid = f;
                values.AddRange(Titration.CalculateFixedValue(r, MaxValues));
            }
            return values;
        }

        protected override void SelectPage(int page)
        {
            SelectPageHelper(page);

            BackBtn.Visibility = Page < 1 ? Visibility.Hidden : Visibility.Visible;
            NextBtnTB.Text = UILocalization.GetString(Page == SummaryPage ? "S.Finish" : "S.Next");

            if (Page == PlatePage || Page == PCRLayoutPage)
                NextBtn.IsEnabled = true;
            else if (Page == PCRFluidsPage)
            {
                // Entering the fluids page takes the exclusion choice and passes the assay volume
                // and DMSO limit to the three fixed-volume panels, whose dispense ranges depend on
                // them.
                DontCrossExcluded = DontCrossExcludedCB.IsChecked.Value;
                MMFixed.SetLimitParams(AssayVolume, DMSOLimit);
                PrimerFixed.SetLimitParams(AssayVolume, DMSOLimit);
                SampleFixed.SetLimitParams(AssayVolume, DMSOLimit);
                FluidsCheck();
            }
            else if (Page == SummaryPage)
            {
                ByRows = ByRowsRB.IsChecked.Value;
                // Parsed with 1 as the fallback and held at 1 or more, so an entry of 0 gives one
                // replicate.
                Replicates = Utils.EnforceMinimum(Utils.Parse(ReplicatesTB.Text, 1), 1);

                ClearNewPlates();
                // Cleared before the three FixedValues calls, all of which pass it to
                // Titration.CalculateFixedValue, so it starts empty each time the summary is
                // built.
                MaxValues.Clear();
                MMValues = FixedValues(CheckMMList, MMFixed);
                PrimerValues = FixedValues(CheckPrimerList, PrimerFixed);
                SampleValues = FixedValues(CheckSampleList, SampleFixed);

                List<Fluid> fluids = new List<Fluid>(CheckMMList.GetSelectedFluids());
                fluids.AddRange(CheckPrimerList.GetSelectedFluids());
                fluids.AddRange(CheckSampleList.GetSelectedFluids());
                BackAndRand_P.Fluids = fluids;

                // Finish waits for the summary's layout
                NextBtn.IsEnabled = false;
                SummaryTB.Visibility = Visibility.Hidden;

                ClearLayoutCounters();
                WizardWindow.Selector.CalcRegions(ByRows);
                SummaryHelper("S.PCR.PlateName");
            }
        }

        /// <summary>
        /// Packed: for each primer, each sample, its replicates next to each other.
        /// </summary>
        protected override Dictionary<int, List<IDAndValue>> DoLayout(bool UseDumyRegions = false)
        {
            // The well count is primers × samples × replicates. For example, 2 primers, 3 samples
            // and 2 replicates place 12 wells in the order P1S1, P1S1, P1S2, P1S2 … P2S3, P2S3.
            // With 2 master mix values, each well holds 4 values: both master mixes, one primer
            // and one sample.
            Dictionary<int, List<IDAndValue>> layout = new Dictionary<int, List<IDAndValue>>();
            // result starts as RegionFull and becomes Normal after each placed well; DoLayoutPre
            // takes it by reference along with region and both indexes to move to the next
            // position.
            NewRowColResult result = NewRowColResult.RegionFull;
            PlateRegion region = NextRegion();
            int rowidx = 0, colidx = 0;

            foreach (IDAndValue primer in PrimerValues)
            {
                foreach (IDAndValue sample in SampleValues)
                {
                    for (int rep = 0; rep < Replicates; rep++)
                    {
                        // A true return abandons the whole layout, and null is returned in place
                        // of the wells placed so far.
                        if (DoLayoutPre(true, ref result, ref region, ref rowidx, ref colidx))
                            return null;

                        // Each well gets its own IDAndValue objects built from the list entries,
                        // so no two wells share one.
                        List<IDAndValue> values = new List<IDAndValue>();
                        foreach (IDAndValue mm in MMValues)
                            values.Add(new IDAndValue(mm));
                        values.Add(new IDAndValue(primer));
                        values.Add(new IDAndValue(sample));

                        // The key is made from the region's plate offset and the plate row and
                        // column that the region maps the indexes to.
                        layout.Add(Utils.MakePRC(region.PlateOffset, region.Row(rowidx), region.Col(colidx)), values);
                        LastPlateOffsetUsed = region.PlateOffset;
                        result = NewRowColResult.Normal;
                    }
                }
            }
            return layout;
        }

        protected override bool ShiftExtensionCheck()
        {
            return false;
        }

        /// <summary>
        /// The checked fluids take the role of their list.
        /// </summary>
        protected override void DoWhileUndoActive()
        {
            // The loops run in master mix, primer, sample order, so a fluid checked in more than
            // one list ends with the role of the last such list.
            foreach (Fluid f in CheckMMList.GetSelectedFluids())
                Globals.CurrentProtocol.GetPCRFluidMetaData(f).Actor = PCRActors.MM;
            foreach (Fluid f in CheckPrimerList.GetSelectedFluids())
                Globals.CurrentProtocol.GetPCRFluidMetaData(f).Actor = PCRActors.Primer;
            foreach (Fluid f in CheckSampleList.GetSelectedFluids())
                Globals.CurrentProtocol.GetPCRFluidMetaData(f).Actor = PCRActors.Sample;
            // Well warnings are updated only after all the roles have been set.
            PCR.UpdateWellWarnings(null, null, false);
        }

        protected override void LogGxP()
        {
            // The record holds the wizard name, the changed plate count, the replicates, the
            // layout order and the whole protocol.
            Dictionary<string, object> d = new Dictionary<string, object>() {
                { "wizard", "PCR" },
                { "changed_plate_count", NewPlateCount },
                { "replicates", Replicates },
                { "layout_order", ByRows ? "rows" : "columns" },
                { "protocol", Globals.CurrentProtocol.ToDictionary() }
            };
            Event.LogGxP("PROTOCOL", "CREATE", "DATA", "Completed PCR Wizard", Event.GxPTypeData("WIZARD", d));
        }

        protected override void DereferenceAndDisconnect()
        {
        }

        /// <summary>
        /// Opens the wizard modally only when the protocol has at least three fluids that are not
        /// derived; otherwise Errors.PCRFluids is shown and no window opens.
        /// </summary>
        public static void ShowBlocking()
        {
            // A PCR well needs a master mix, a primer and a sample.
            if (Globals.CurrentProtocol.NonDerivedFluidCount() < 3)
            {
                Message.ShowError(Errors.PCRFluids);
                return;
            }
            Utils.ShowBlockingWithObscureHelper(new PCRWindow());
        }
    }
}
