/*
 * Runs a four-page wizard (plate, titration, layout, summary) that applies one titration to every
 * checked fluid and lays the resulting wells out on plates. The fluid list and the embedded
 * titration panel feed ValidateTitrationNext. ShiftExtensionCheck clones the shared titration once
 * per fluid. On the layout page, EvaluateLayoutOptions turns the grouping, interleave and density
 * buttons into the three-slot Index nesting order and the Density option. The summary page fills
 * AllIDValues with each fluid's level values, PrepForLayout stores the inputs and a keep-together
 * length, and DoLayout walks fluid, replicate and level like an odometer, placing one well per
 * step. SetContentAndTip reuses that same PrepForLayout/DoLayout path on dummy fluids to draw a
 * preview inside each density button, so it temporarily swaps Density and replaces AllIDValues.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Linq;
using System.Windows.Markup;
using log4net;

namespace Bridelor
{
    ///////////////////////////////////////////////////////////////////////////
    // Wizard for maximizing density of wells
    public partial class QuickPlateWindow : WizardWindow, IComponentConnector
    {
        #region Initialization & data structures

        ///////////////////////////////////////////////////////////////////////
        // Global variables
        private enum IndexBy                    // For iterating in a layout
        {
            /// <summary>
            /// Marks an unused nesting slot. IncIndex reports an immediate carry for it, and
            /// NewRowCol never wraps on it, so a two-deep nesting such as Level then Fluid can
            /// leave Index[2] at this value without changing the walk.
            /// </summary>
            DontIndex = 0,
            Fluid     = 1,
            Replicate = 2,
            Level     = 3
        }

        ///////////////////////////////////////////////////////////////////////
        // Setup page RadioButtons
        public enum Options
        {
            /// <summary>
            /// Interleave choices, read from the four interleave radio buttons by FixRBByPriority.
            /// With several fluids, this choice decides which of fluid, replicate or level becomes
            /// the fastest-moving index in EvaluateLayoutOptions.
            /// </summary>
            InterleaveNone,
            InterleaveReplicates,
            InterleaveLevels,
            InterleaveEach,

            /// <summary>
            /// Density choices, as tested in NewRowCol. Packed fills wells back to back. Each
            /// Together option wraps to a new row or column only when a group of KeepTogetherLength
            /// wells no longer fits on the current line. Each New option always wraps when its
            /// index is about to move on.
            /// </summary>
            DensityPacked,
            DensityFluidTogether,
            DensityReplicateTogether,
            DensityLevelTogether,
            DensityFluidNew,
            DensityReplicateNew,
            DensityLevelNew,
        }

        /// <summary>
        /// Page number of the layout page; SelectPage compares Page against it and against the
        /// inherited plate, titration and summary page numbers.
        /// </summary>
        private int                          QPLayoutPage;
        /// <summary>
        /// Results of the single embedded titration panel. One titration is shared by every checked
        /// fluid and is cloned per fluid in ShiftExtensionCheck.
        /// </summary>
        private TitrationPanelResults        SharedTitrationResults;
        /// <summary>
        /// One clone of SharedTitrationResults per checked fluid, built in the order of
        /// List_SelectedFluids and possibly altered by an accepted shift or extension.
        /// SummaryContinued turns each clone into that fluid's list of level values.
        /// </summary>
        private List<TitrationPanelResults>  TitrationResults;
        /// <summary>
        /// Set on entering the layout page from the titration results. It keeps its previous value,
        /// initially 0, when the results are neither of the two replicate-bearing result types; any
        /// value below 2 counts as no replicates.
        /// </summary>
        private int                          Replicates;
        /// <summary>
        /// Checked fluids, refreshed on every selection change. Its count decides MultiFluid and
        /// whether Next can be enabled.
        /// </summary>
        private List<Fluid>                  List_SelectedFluids;
        private Fluid                        List_FirstFluid;
        private bool                         List_HasError;
        /// <summary>
        /// Recomputed by EvaluateLayoutOptions. With replicates, GroupTitrations and GroupLevels
        /// are always opposites; without replicates both are false.
        /// </summary>
        private bool                         MultiFluid;
        private bool                         HasReplicates;
        private bool                         GroupTitrations;
        private bool                         GroupLevels;
        /// <summary>
        /// Hold the options last resolved by FixRBByPriority. SetContentAndTip overwrites Density
        /// while drawing a preview and restores it afterwards.
        /// </summary>
        private Options                      Interleave;
        private Options                      Density;
        /// <summary>
        /// Grid size of the preview being drawn; NextDumyRegion gives these to every dummy region.
        /// </summary>
        private int                          DumyRows;
        private int                          DumyCols;
        /// <summary>
        /// Inputs stored by PrepForLayout for IncIndex. The level count of every fluid is taken
        /// from LayoutAllIDValues[0].Count, so all fluids are assumed to have the same number of
        /// levels.
        /// </summary>
        private List<Fluid>                  LayoutFluids;
        private int                          LayoutReplicates;
        private List<List<IDAndValue>>       LayoutAllIDValues;
        /// <summary>
        /// Number of consecutive wells that a Together density tries to keep on one row or column.
        /// A value of 0 turns off the fit test in NewRowCol.
        /// </summary>
        private int                          KeepTogetherLength;
        /// <summary>
        /// Per-fluid level values, indexed [fluid][level]. DoLayout reads this field directly while
        /// IncIndex reads LayoutAllIDValues, so the same list must be handed to PrepForLayout.
        /// SetContentAndTip replaces it with dummy data, and SummaryContinued clears and refills it
        /// with real values.
        /// </summary>
        private List<List<IDAndValue>>       AllIDValues = new List<List<IDAndValue>>();
        /// <summary>
        /// Nesting order for DoLayout: Index[0] varies fastest and Index[2] slowest. For example,
        /// {Level, Replicate, Fluid} places every level of fluid 1 replicate 1, then fluid 1
        /// replicate 2, and only then moves to fluid 2.
        /// </summary>
        private IndexBy[]                    Index       = new IndexBy[3];

        // Set up private and global variables ////////////////////////////////
        public QuickPlateWindow()
        {
            // InitializeComponent must run first so the named controls used below exist. Setting
            // the DataContext lets XAML bindings in LayoutRoot reach this window's properties.
            InitializeComponent();
            LayoutRoot.DataContext = this;

            // Set parameters for this wizard
            WizardID               = "QuickPlate";
            // Page numbers compared against Page in SelectPage. Page 0 is the first page, which is
            // why BackBtn is hidden there.
            PlatePage              = 0;
            TitrationPage           = 1;
            QPLayoutPage        = 2;
            SummaryPage            = 3;

            // Assigns this window's named controls to inherited members so the shared wizard code
            // can reach them through those members.
            Chevrons               = ChevronsSP;
            Pages                  = PagesG;
            SelectorPlateGrid      = SelectorPlateG;
            NextOrFinish           = NextBtn;
            PlateGrid              = PlateG;
            PlateNav               = PlateNavSP;
            PrevPlate              = PrevPlateB;
            PlateLabel             = PlateLabelTB;
            NextPlate              = NextPlateB;
            SummaryPanel           = Summary_QP;
            SummaryPrompt          = SummaryTB;
            AssayVolumeTB          = AssayVolumeTB_QP;
            DMSOLimitTB            = DMSOLimitTB_QP;
            ObscureGrid            = ObscureGrid_QP;
            BackfillAndRandomize   = BackAndRand_QP;
            DontCrossExcludedCB    = DontCrossExcludedCB_QP;

            // Rebuilds the plate list for the "All" selection and keeps the resulting static list
            // for plate selection.
            WellPlate.RebuildValidWellPlates("All");
            WellPlates  = WellPlate.WellPlates;

            // Every protocol fluid is offered with none pre-checked, so the user must check at
            // least one before ValidateTitrationNext enables Next.
            foreach (Fluid F in Globals.CurrentProtocol.Fluids)
                // add all fluids to the list unselected
                TheCheckFluidList.AddToList(F, false);
                
            // Gives List_SelectedFluids a value before any handler reads its Count.
            List_SelectedFluids    = TheCheckFluidList.GetSelectedFluids();
        }

        ///////////////////////////////////////////////////////////////////////
        // Select titration and list, after which all is prepared
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Select the last titration
            TheTitration.SelectTitrationPage();

            // Runs the shared loaded-time wizard setup after the titration panel has selected its
            // page.
            WindowLoadedHelper();
        }
            /////////////////////////////////////////////////////////////////////
            // Wizard specific DoWhileUndoActive handling (virtual function)
            protected override void DoWhileUndoActive() { }

        ///////////////////////////////////////////////////////////////////////
        // Log things take are GxP - called after we are sure it was executed
        protected override void LogGxP()
        {
            // Snapshot of the user's choices for the GxP record. Interleave and Density are logged
            // by enum name, and the whole protocol is embedded as a dictionary.
            var OutMap = new System.Collections.Generic.Dictionary<string, object>()
            {
                {"wizard"          , "QuickPlate" },
                {"changed_plate_count" , NewPlateCount },
                {"fluid_count"     , List_SelectedFluids.Count},
                {"layout_order"    , (ByRows ? "rows" : "columns") },
                {"has_replicates"  , HasReplicates },
                {"group_titrations", GroupTitrations },
                {"group_levels"    , GroupLevels },
                {"interleave"      , Interleave.ToString() },
                {"density"         , Density.ToString() },
                {"protocol"        , Globals.CurrentProtocol.ToDictionary()}
            };
            Event.LogGxP("PROTOCOL", "CREATE", "DATA",
                        "Completed QuickPlate Wizard",
                        Event.GxPTypeData("WIZARD", OutMap));
        }

        ///////////////////////////////////////////////////////////////////////
        // Action on destroy
        protected override void DereferenceAndDisconnect()
        {
            // Releases the embedded titration control when the window is torn down.
            TheTitration.DereferenceAndDisconnect();
        }
        #endregion

        #region Fluid list actions

        ///////////////////////////////////////////////////////////////////////
        // FluidListBox selection has changed and the event is bubbling up
        private void TheCheckFluidList_SelectChanged(object sender,
                                                     CheckFluidList.SelectChangedEventArgs e)
        { 
            // Keeps the first checked fluid, which the titration panel displays, and the error
            // flag reported by the list.
            List_FirstFluid    = e.FirstFluid;
            List_HasError      = e.HasError;

            List_SelectedFluids = TheCheckFluidList.GetSelectedFluids();

            // Dispense limits are accumulated over every checked fluid, starting from 0 and 0 and
            // using the current DMSO limit and assay volume. The panel then shows one combined
            // range; with nothing checked, both limits stay 0.
            double MinInCurrentUnits = 0, MaxInCurrentUnits = 0;
            foreach (Fluid F in List_SelectedFluids)
                Titration.AccumulateDispenseLimitsCurrentUnits(F, DMSOLimit, AssayVolume,
                                                               ref MinInCurrentUnits, ref MaxInCurrentUnits);
            TheTitration.EmbeddedPanel.SetFluid(List_FirstFluid);
            TheTitration.EmbeddedPanel.SetMinAndMaxDispense(MinInCurrentUnits, MaxInCurrentUnits);

            // If fluid set or titration is not valid, don't allow Next
            ValidateTitrationNext();
        }

        #endregion

        #region Validation for fluids and titrations

        ///////////////////////////////////////////////////////////////////////
        // Handles titration panel's Changed event
        private void Titration_Changed(object sender, RoutedEventArgs e)
        {
            // Re-reads the titration on every panel change so that the Next check and the later
            // pages work from current values.
            SharedTitrationResults = TheTitration.EmbeddedPanel.GetResults();

            // If fluid set or titration is not valid, don't allow Next
            ValidateTitrationNext();
        }

            /////////////////////////////////////////////////////////////////////
            // Sets NextBtn depending on valid titration and fluids
            private void ValidateTitrationNext()
            {
                // Next requires at least one checked fluid, no error from the fluid list and a
                // valid titration. The two change handlers above refresh all three inputs before
                // calling this.
                NextBtn.IsEnabled = List_SelectedFluids.Count > 0 &&
                                    !List_HasError                &&
                                    SharedTitrationResults.Valid;
            }
        #endregion

        #region Layout actions

        ///////////////////////////////////////////////////////////////////////
        // Determine if any of the various options should be displayed for
        // a layout
        // Layout options may be enabled/disabled
        private void LayoutButton_Click(object sender, RoutedEventArgs e)
        {
            // Re-runs the evaluation on any click, because changing the direction or a grouping
            // option changes both which buttons are shown and what their previews contain.
            EvaluateLayoutOptions();
        }

            /////////////////////////////////////////////////////////////////
            // Shows the options valid for the current selections and reads them
            private void EvaluateLayoutOptions()
            {
                // Interleaving only matters with two or more fluids. With a single fluid, the
                // interleave stack is hidden and Interleave keeps whatever value it had.
                MultiFluid          = List_SelectedFluids.Count > 1;
                InterleaveStack.Visibility = MultiFluid ? Visibility.Visible : Visibility.Collapsed;

                // By rows is used unless ByColsRB is checked. The two branches rearrange the
                // option grid so that the previews line up with the fill direction.
                ByRows              = ! (bool) ByColsRB.IsChecked;
                // By rows, DenseRB sits at column 1 row 0. The Together buttons sit in column 1
                // and the New buttons in column 2, with rows 1 to 3 for fluid, replicate and
                // level.
                if (ByRows)
                {
                    // The default is by rows and the screen is wider than tall
                    LayoutMainStack.Orientation      = Orientation.Horizontal;
                    LayoutOptionsStack.Orientation   = Orientation.Vertical;
                    LayoutOptionsStack.Margin        = new Thickness(0, 0, 40, 0);
                    InterleaveStack.Margin           = new Thickness(0, 18, 0, 0);

                    DenseRB.SetValue(           Grid.ColumnProperty, 1);
                    DenseRB.SetValue(           Grid.RowProperty,    0);
                    AllowMultiFluidRB.SetValue( Grid.ColumnProperty, 1);
                    AllowMultiFluidRB.SetValue( Grid.RowProperty, 1);
                    AllowMultiReplicateRB.SetValue( Grid.ColumnProperty, 1);
                    AllowMultiReplicateRB.SetValue( Grid.RowProperty, 2);
                    AllowMultiLevelRB.SetValue( Grid.ColumnProperty, 1);
                    AllowMultiLevelRB.SetValue( Grid.RowProperty, 3);
                    StartRowFluidRB.SetValue(     Grid.ColumnProperty, 2);
                    StartRowFluidRB.SetValue(     Grid.RowProperty, 1);
                    StartRowReplicateRB.SetValue( Grid.ColumnProperty, 2);
                    StartRowReplicateRB.SetValue( Grid.RowProperty, 2);
                    StartRowLevelRB.SetValue(     Grid.ColumnProperty, 2);
                    StartRowLevelRB.SetValue(     Grid.RowProperty, 3);
                }
                else
                {
                    // By columns, every button goes into row 1, ordered across columns 0 to 6 as
                    // Dense, the fluid pair, the replicate pair and the level pair.
                    LayoutMainStack.Orientation      = Orientation.Vertical;
                    LayoutOptionsStack.Orientation   = Orientation.Horizontal;
                    LayoutOptionsStack.Margin        = new Thickness(0, 0, 0, 40);
                    InterleaveStack.Margin           = new Thickness(40, 0, 0, 0);

                    DenseRB.SetValue(           Grid.ColumnProperty, 0);
                    DenseRB.SetValue(           Grid.RowProperty,    1);
                    AllowMultiFluidRB.SetValue( Grid.ColumnProperty, 1);
                    AllowMultiFluidRB.SetValue( Grid.RowProperty, 1);
                    StartRowFluidRB.SetValue(     Grid.ColumnProperty, 2);
                    StartRowFluidRB.SetValue(     Grid.RowProperty, 1);
                    AllowMultiReplicateRB.SetValue(Grid.ColumnProperty, 3);
                    AllowMultiReplicateRB.SetValue(Grid.RowProperty, 1);
                    StartRowReplicateRB.SetValue(  Grid.ColumnProperty, 4);
                    StartRowReplicateRB.SetValue(  Grid.RowProperty,    1);
                    AllowMultiLevelRB.SetValue(Grid.ColumnProperty, 5);
                    AllowMultiLevelRB.SetValue(Grid.RowProperty, 1);
                    StartRowLevelRB.SetValue(  Grid.ColumnProperty, 6);
                    StartRowLevelRB.SetValue(  Grid.RowProperty,    1);
                }

                // With Replicates below 2, the replicate stack is hidden and both grouping flags
                // are cleared. PrepForLayout then takes its non-grouped-titrations branch.
                HasReplicates           = Replicates > 1;
                ReplicateStack.Visibility = HasReplicates ? Visibility.Visible : Visibility.Collapsed;
                if(HasReplicates)
                {
                    // One checkbox chooses between grouping levels and grouping titrations.
                    GroupLevels         = (bool)GroupLevelsCB.IsChecked;
                    GroupTitrations     = !GroupLevels;
                }
                else
                    GroupTitrations = GroupLevels = false;

                // Only the replicate, level and each interleave buttons are hidden here.
                // DontInterleaveRB keeps its visibility, so FixRBByPriority can fall back to it
                // when it is visible.
                RadioButton InterleaveRepsBtn  = InterleaveRepsRB;
                RadioButton InterleaveLevelsBtn= InterleaveLevelsRB;
                RadioButton InterleaveEachBtn  = InterleaveEachRB;
                InterleaveRepsBtn.Visibility   = InterleaveLevelsBtn.Visibility =
                                                 InterleaveEachBtn.Visibility   = Visibility.Collapsed;
                
                // Figure the Index for the data structure
                for(int i = 0; i < 3; i++)
                    Index[i] = IndexBy.DontIndex;

                // Order of nesting
                if(MultiFluid)
                {
                    // First nest is whether or not to interleave #fluids
                    if(HasReplicates)
                    {
                        // With replicates, only one of the replicate or level interleave buttons
                        // is shown, matching the grouping. For example, grouped titrations keep
                        // InterleaveLevelsRB hidden, so InterleaveLevels cannot be resolved and
                        // the matching switch below has no case for it.
                        if (GroupTitrations)
                            InterleaveRepsBtn.Visibility            = Visibility.Visible;
                        else
                            InterleaveLevelsBtn.Visibility          = Visibility.Visible;
                    }
                    // The each-interleave button is offered whenever there are several fluids,
                    // with or without replicates.
                    InterleaveEachBtn.Visibility                    = Visibility.Visible;
                    // A button hidden by the choices above is unchecked first, so a choice made
                    // under an earlier grouping falls back to the first visible button in this
                    // list.
                    Interleave = FixRBByPriority(
                                new List<RadioButton> 
                                    {DontInterleaveRB, InterleaveRepsRB,
                                     InterleaveLevelsRB, InterleaveEachRB},
                                new List<Options>
                                    {Options.InterleaveNone, Options.InterleaveReplicates,
                                     Options.InterleaveLevels,  Options.InterleaveEach});

                    if(HasReplicates)
                    {
                        // Traced with 2 fluids, 2 replicates and 3 levels. None gives F1R1 L1-L3,
                        // F1R2 L1-L3, then fluid 2. Replicates gives F1 L1-L3, F2 L1-L3 for
                        // replicate 1, then again for replicate 2. Each gives L1 F1 F2, L2 F1 F2,
                        // L3 F1 F2 for replicate 1, then replicate 2.
                        if(GroupTitrations)
                            switch(Interleave)
                            {
                                case Options.InterleaveNone:
                                    // F-level while rows or columns is rep-level-F
                                    Index[0] = IndexBy.Level;
                                    Index[1] = IndexBy.Replicate;
                                    Index[2] = IndexBy.Fluid;
                                    break;

                                case Options.InterleaveReplicates:
                                    // F-F-level-level-F-F-level-level
                                    Index[0] = IndexBy.Level;
                                    Index[1] = IndexBy.Fluid;
                                    Index[2] = IndexBy.Replicate;
                                    break;

                                case Options.InterleaveEach:
                                    // F1level-F1level-F2level-F2level-F3level-F3level-F4level-F4level
                                    Index[0] = IndexBy.Fluid;
                                    Index[1] = IndexBy.Level;
                                    Index[2] = IndexBy.Replicate;
                                    break;
                            }
                        else // GroupLevels
                            switch(Interleave)
                            {
                                // Traced with 2 fluids, 2 replicates and 3 levels. None gives F1
                                // L1R1 L1R2, L2R1 L2R2 and so on, then fluid 2. Levels gives, for
                                // L1, F1R1 F1R2 F2R1 F2R2, then the same for L2. Each gives, for
                                // L1, F1R1 F2R1 F1R2 F2R2, then L2.
                                case Options.InterleaveNone:
                                    // F1rep1level1-F2rep1level1-F3.-F4.-F1r1L2-...-F4r1L2-F1r2L1-...-F4r2L2
                                    Index[0] = IndexBy.Replicate;
                                    Index[1] = IndexBy.Level;
                                    Index[2] = IndexBy.Fluid;
                                    break;

                                case Options.InterleaveLevels:
                                    // F-F-F-F-F-F-F-F-rep-rep-rep-rep-rep-rep-rep-rep
                                    Index[0] = IndexBy.Replicate;
                                    Index[1] = IndexBy.Fluid;
                                    Index[2] = IndexBy.Level;
                                    break;

                                case Options.InterleaveEach:
                                    // F1-rep-rep-rep-rep-rep-rep-rep-rep
                                    Index[0] = IndexBy.Fluid;
                                    Index[1] = IndexBy.Replicate;
                                    Index[2] = IndexBy.Level;
                                    break;
                                }
                                    
                        }
                    else // !HasReplicates
                    {
                        // Without replicates only None or Each can be resolved, because both other
                        // interleave buttons are hidden. With 2 fluids and 3 levels, None gives F1
                        // L1-L3 then F2 L1-L3, and Each gives L1 F1 F2, L2 F1 F2, L3 F1 F2.
                        if (Interleave == Options.InterleaveNone)
                        {
                            // F-cc-F-cc
                            Index[0] = IndexBy.Level;
                            Index[1] = IndexBy.Fluid;
                        }
                        else   // Options.InterleaveEach
                        {
                            // F1cc-F1cc-F2cc-F2cc-F3cc...
                            Index[0] = IndexBy.Fluid;
                            Index[1] = IndexBy.Level;
                        }
                    }
                }
                else // !MultiFluid
                {
                    // With one fluid, grouped titrations repeat the whole titration once per
                    // replicate, while grouped levels place all replicates of a level next to each
                    // other. Without replicates only Level is indexed.
                    if (HasReplicates)
                    {
                        if (GroupTitrations)
                        {
                            // rep-level
                            Index[0] = IndexBy.Level;
                            Index[1] = IndexBy.Replicate;
                        }
                        else
                        {
                            // level-rep
                            Index[0] = IndexBy.Replicate;
                            Index[1] = IndexBy.Level;
                        }
                    }
                    else
                        // level
                        Index[0] = IndexBy.Level;
                }

                // Second nest is density
                // Controls if/how fluids are grouped together
                // We start with Density presumably not set to be able to use default
                // values from the buttons. After initial evaluation, we retain the 
                // values as set by the user
                SetContentAndTip(DenseRB, Options.DensityPacked, "", "S.Quick.Dense");
                
                // Note: these labels may say by row even if we end up doing by columns
                RadioButton FluidRB = StartRowFluidRB;
                RadioButton IntFluidRB = AllowMultiFluidRB;
                RadioButton ReplicateRB = StartRowReplicateRB;
                RadioButton IntReplicateRB = AllowMultiReplicateRB;
                RadioButton LevelRB = StartRowLevelRB;
                RadioButton IntLevelRB = AllowMultiLevelRB;

                // All six grouping buttons start hidden. The loop below reveals only the pair that
                // belongs to Index[1] or Index[2].
                FluidRB.Visibility = IntFluidRB.Visibility =
                    ReplicateRB.Visibility = IntReplicateRB.Visibility =
                    LevelRB.Visibility = IntLevelRB.Visibility = Visibility.Collapsed;
  
                // The loop starts at 1 because Index[0] is always filled consecutively and has no
                // density choice, and a DontIndex slot matches no case. For example, one fluid
                // without replicates reveals no pair, so FixRBByPriority can only pick DenseRB or
                // fall back to its first option, and both give DensityPacked.
                for (int i=1; i<3; i++)
                {
                    string GroupStr = "", Start = "";
                    switch (Index[i])
                    {
                        case IndexBy.Fluid:
                            FluidRB.Visibility = IntFluidRB.Visibility = Visibility.Visible;
                            // Picks the suffix "2" of the fluid group header only for grouped
                            // titrations with replicate interleave, and "1" otherwise. Each
                            // SetContentAndTip call also runs a full dummy layout to redraw that
                            // button's preview.
                            GroupStr = (GroupTitrations && Interleave == Options.InterleaveReplicates)
                                    ? "2" : "1";
                            Start = "S.Quick.GroupFluids" + GroupStr;
                            SetContentAndTip(StartRowFluidRB, Options.DensityFluidNew, Start,
                                                TipKey2: "S.Quick.StartRowFluid");
                            SetContentAndTip(AllowMultiFluidRB, Options.DensityFluidTogether, Start,
                                             TipKey2: "S.Quick.AllowMultFluid");
                            break;

                        case IndexBy.Replicate:
                            ReplicateRB.Visibility = IntReplicateRB.Visibility = Visibility.Visible;
                            // Picks the replicate suffix "1" only for grouped titrations without
                            // interleave, and "2" otherwise. The same suffix selects the header
                            // and both tooltip keys, so all three must exist in the string table
                            // in both variants.
                            GroupStr = (GroupTitrations && Interleave == Options.InterleaveNone)
                                ? "1" : "2";
                            Start = "S.Quick.GroupReplicates"+GroupStr;
                            SetContentAndTip(StartRowReplicateRB, Options.DensityReplicateNew, Start,
                                             TipKey2: ("S.Quick.StartRowReplicate"+GroupStr));
                            SetContentAndTip(AllowMultiReplicateRB, Options.DensityReplicateTogether, Start,
                                             TipKey2: ("S.Quick.AllowMultReplicate"+GroupStr));
                            break;

                        case IndexBy.Level:
                            // The level pair uses a single header and tooltip wording, whatever
                            // the grouping or interleave.
                            LevelRB.Visibility = IntLevelRB.Visibility = Visibility.Visible;
                            Start = "S.Quick.GroupLevels";
                            SetContentAndTip(StartRowLevelRB, Options.DensityLevelNew, Start,
                                             TipKey2: "S.Quick.StartRowLevel");
                            SetContentAndTip(AllowMultiLevelRB, Options.DensityLevelTogether, Start,
                                             TipKey2: "S.Quick.AllowMultLevel");
                            break;
                    }
                }
                // The buttons are listed in priority order. A still-visible button the user
                // checked earlier wins; otherwise the first visible one, normally DenseRB, is
                // checked.
                Density = FixRBByPriority(
                                    new List<RadioButton> 
                                    { DenseRB, AllowMultiFluidRB, StartRowFluidRB, 
                                      AllowMultiReplicateRB, StartRowReplicateRB, 
                                      AllowMultiLevelRB, StartRowLevelRB},
                                    new List<Options>
                                    { Options.DensityPacked, Options.DensityFluidTogether,
                                      Options.DensityFluidNew, 
                                      Options.DensityReplicateTogether, Options.DensityReplicateNew,
                                      Options.DensityLevelTogether, Options.DensityLevelNew });
            }

        // Creates and sets a canvas in a radio button to graphically show 
        // the layout option represented by the supplied parameters.
        public void SetContentAndTip(RadioButton rb, Options DensityForContent,
                                     string TipKey1, string TipKey2)
        {
            // A one-unit gap on the top and left of each cell keeps adjacent rectangles apart.
            Thickness ThicknessFor1px = new Thickness(1, 1, 0, 0);

            // Do a dummy layout to set content
            Options CurrentDensity = Density;         // store so we can restore
            // PrepForLayout and NewRowCol read the Density field, so it is switched to the option
            // being previewed here and restored once the drawing is built.
            Density                = DensityForContent;

            // The defaults describe one fluid, one replicate and one level on a single cell; the
            // branches below raise them to match the current selections.
            int NumFluids = 1;       // assume no multi-stuff
            int NumReplicates = 1;
            int NumLevels = 1;

            int PreviewCols = 1;
            int PreviewRows = 1;

            // Several fluids with replicates preview 3 replicates of 3 levels on a 13 by 4 grid.
            // Particular options lower a count to 2 or switch to a taller 7-column grid so that
            // neighbouring options look different.
            if (MultiFluid && HasReplicates)
            {
                NumReplicates      = 3;      // assume titrations are grouped
                NumLevels          = 3;      // if interleaving levels/reps, 
                PreviewCols        = 13;      // make the dummy layout the same dimensions
                PreviewRows        = 4;      // to show "how packed" things are
                if (GroupLevels)
                {
                    NumReplicates  = 3;
                    switch (Interleave)
                    {
                        case Options.InterleaveNone:
                            NumFluids = 4;
                            // For example, grouped levels without interleave use 4 fluids; the
                            // fluid previews cut replicates to 2, and DensityLevelNew uses a 7 by
                            // 13 grid.
                            if (DensityForContent == Options.DensityFluidTogether ||
                                DensityForContent == Options.DensityFluidNew)
                                NumReplicates = 2;
                            else if (DensityForContent == Options.DensityLevelNew)
                            {
                                // Want to emphasize group by levels vs by titrations/reps
                                PreviewCols = 7;
                                PreviewRows = 13;
                            }
                            break;
                        // Both interleaved cases use 3 fluids. The New previews for fluid or
                        // replicate switch to 7 by 10, and the level previews cut replicates to 2.
                        case Options.InterleaveLevels:
                        case Options.InterleaveEach:
                            NumFluids = 3;
                            if (DensityForContent == Options.DensityFluidNew ||
                                DensityForContent == Options.DensityReplicateNew)
                            {
                                PreviewCols = 7;
                                PreviewRows = 10;
                            }
                            else if (DensityForContent == Options.DensityLevelTogether ||
                                DensityForContent == Options.DensityLevelNew)
                                NumReplicates = 2;
                            break;
                    }
                }
                else
                {  // GroupTitrations
                    switch (Interleave)
                    {
                        case Options.InterleaveNone:
                            NumFluids = 4;
                            if (DensityForContent == Options.DensityFluidTogether ||
                                DensityForContent == Options.DensityFluidNew)
                                NumReplicates = 2;
                            else if (DensityForContent == Options.DensityReplicateNew)
                            {
                                PreviewCols = 7;
                                PreviewRows = 13;
                            }
                            break;
                        // Replicate interleave uses 3 fluids; the fluid New preview uses 7 by 10,
                        // and the replicate previews cut levels to 2.
                        case Options.InterleaveReplicates:
                            NumFluids = 3;
                            if (DensityForContent == Options.DensityFluidNew)
                            {
                                PreviewCols = 7;
                                PreviewRows = 10;
                            }
                            else if (DensityForContent == Options.DensityReplicateTogether ||
                                DensityForContent == Options.DensityReplicateNew)
                                NumLevels = 2;
                            break;
                        case Options.InterleaveEach:
                            NumFluids = 3;
                            if (DensityForContent == Options.DensityReplicateTogether ||
                                DensityForContent == Options.DensityReplicateNew)
                                NumLevels = 2;
                            else if (DensityForContent == Options.DensityLevelNew)
                            {
                                PreviewCols = 7;
                                PreviewRows = 10;
                            }
                            break;
                    }
                }
            }
            else
            {
                // basically HasReplicates==false OR MultiFluid==false
                PreviewCols = 10;
                PreviewRows = 4;
                if (MultiFluid)
                {
                    // HasReplicates==false
                    NumFluids = 4;
                    NumLevels = 3;
                }
                if (HasReplicates)
                {
                    NumReplicates = 3;
                    NumLevels = 4;
                }
                if (!MultiFluid && !HasReplicates)
                    NumLevels = 4;
            }

            // If we're doing by rows, we've set the shape above. Need to transpose
            // otherwise.
            if (!ByRows)
            {
                // The shapes above are given for filling by rows; by columns they are swapped, so
                // 10 columns by 4 rows becomes 4 columns by 10 rows.
                int temp = PreviewCols;
                PreviewCols = PreviewRows;
                PreviewRows = temp;
            }

            // If we are setting contents, need to do dummy fill, even if overwritten while user
            // is selecting options. Both graphic and tooltip must be changed
            DumyRows = PreviewRows;
            DumyCols = PreviewCols;
            List<Fluid> DummyFluids = new List<Fluid>();
            AllIDValues = new List<List<IDAndValue>>();
            // Each dummy fluid's index serves as its ID, which later picks its colour. The values
            // descend to 1: 4 levels give 100, 66, 33, 1; 3 levels give 100, 40, 1; 2 levels give
            // 100, 1.
            for (int i = 0; i < NumFluids; i++)
            {
                DummyFluids.Add(new Fluid("Fluid " + (i + 1).ToString(), false));
                List<IDAndValue> LevelData = new List<IDAndValue>();
                LevelData.Add(new IDAndValue(i, 100));
                if (NumLevels > 3)
                {
                    LevelData.Add(new IDAndValue(i, 66));
                    LevelData.Add(new IDAndValue(i, 33));
                }
                else if (NumLevels > 2)
                {
                    LevelData.Add(new IDAndValue(i, 40));
                }
                LevelData.Add(new IDAndValue(i, 1));
                AllIDValues.Add(LevelData);
            }

            // no exclusion in preview
            PrepForLayout(DummyFluids, NumReplicates, AllIDValues, DumyRows, DumyCols);
            // Runs the real layout walk with dummy regions. The result maps keys built by
            // Utils.MakePRC to the single value placed at that well.
            Dictionary<int, List<IDAndValue>> DummyPRCs = DoLayout(true);

            // Draw a uniform size panel with rectangles reflecting the color and shade
            var Panel = new System.Windows.Controls.Primitives.UniformGrid();
            // Each cell is 13 units square, so a 13 by 4 preview is 169 wide and 52 high.
            Panel.Rows = DumyRows;
            Panel.Height = 13 * DumyRows;
            Panel.Columns = DumyCols;
            Panel.Width = 13 * DumyCols;
            Panel.Children.Clear();
            for (int r = 0; r < DumyRows; r++)
            {
                for (int c = 0; c < DumyCols; c++)
                {
                    List<IDAndValue> LVs;
                    Color TheColor;
                    // Only keys on plate offset 0 are drawn, and a position with no value stays
                    // white. The colour comes from the ID's palette entry, faded by the level
                    // value against a maximum of 100.
                    if (DummyPRCs.TryGetValue(Utils.MakePRC(0, r, c), out LVs) && LVs.Count > 0)
                        TheColor = BridelorColor.BridelorColors[LVs[0].ID].FadedBridelorColor(LVs[0].Value, 100);
                    else
                        TheColor = Colors.White;
                    Rectangle R = new Rectangle();
                    R.Fill = new SolidColorBrush(TheColor);
                    R.Margin = ThicknessFor1px;
                    R.SetValue(Grid.RowProperty, r);
                    R.SetValue(Grid.ColumnProperty, c);
                    Panel.Children.Add(R);
                }
            }
            // The drawing becomes the button content, replacing any earlier preview on that
            // button.
            rb.Content = Panel;
            Density = CurrentDensity;         // restore to actual value

            // Set tooltip
            StackPanel Panel2 = new StackPanel();
            // The row or column word matches the current fill direction and is inserted into the
            // second tooltip line. The first line appears only when a header key is given, which
            // DenseRB does not have.
            string RowStr = UILocalization.GetString(ByRows ? "S.Row_lc" : "S.Column_lc");
            if(!String.IsNullOrEmpty(TipKey1))
                Panel2.Children.Add(Utils.TtTb(UILocalization.GetString(TipKey1)));
            Panel2.Children.Add(Utils.TtTb(UILocalization.GetStringWithParameter(TipKey2, RowStr)));
            string NotePrefix = UILocalization.GetString("S.Quick.GraphicLabel");
            // The note always states the level count, and adds fluid and replicate counts only
            // when they are above 1, matching the dummy data just drawn.
            if (NumFluids > 1)
                NotePrefix += " " + UILocalization.GetStringWithParameter("S.Quick.NoteFluids", NumFluids);
            if (NumReplicates > 1)
                NotePrefix += ", " + UILocalization.GetStringWithParameter("S.Quick.NoteReplicates", NumReplicates);
            NotePrefix += ", " + UILocalization.GetStringWithParameter("S.Quick.NoteLevels", NumLevels);
            Panel2.Children.Add(Utils.TtTb(NotePrefix, false));
            rb.ToolTip = Panel2;
        }

        // returns index of first checked button, or if none is checked
        // it checks the first enabled button and returns its index
        // all visible buttons are enabled.
        private Options FixRBByPriority(List<RadioButton> Buttons,
                                        List<Options> OptionValues)
        {
            // First pass: hidden buttons are unchecked so a stale choice cannot survive, and the
            // first visible checked button wins.
            for (int i = 0; i < Buttons.Count; i++)
            {
                RadioButton b = Buttons[i];
                if (b.Visibility != Visibility.Visible)
                    b.IsChecked = false;
                if (b.IsChecked == true)
                    return OptionValues[i];
            }
            // Second pass: no visible button was checked, so the first visible one is checked and
            // its option returned. For example, if only DontInterleaveRB is visible in the
            // interleave list, it returns InterleaveNone.
            for (int i = 0; i < Buttons.Count; i++)
            {
                RadioButton b = Buttons[i];
                if (b.Visibility == Visibility.Visible)
                {
                    b.IsChecked = true;
                    return OptionValues[i];
                }
            }

            // If no button is visible, nothing is checked and the first option is returned, which
            // is InterleaveNone or DensityPacked for the two lists passed in this class.
            return OptionValues[0];
        }

            /////////////////////////////////////////////////////////////////////////
            // Stores up common elements used in DoLayout
            private void PrepForLayout(List<Fluid> Fluids, int Replicates,
                                       List<List<IDAndValue>> Values, int Rows=-1, int Cols=-1)
        {
            // Stores the inputs that IncIndex and DoLayout rely on. Values must hold at least one
            // fluid, because the level count is read from its first entry.
            LayoutFluids            = Fluids;
            LayoutReplicates        = Replicates;
            LayoutAllIDValues       = Values;
            int NumLevels           = LayoutAllIDValues[0].Count;

            //  Note: KeepTogetherLength needed to control order when density is
            //  set to a "grouping" option like pack-sparse. Without this, we just
            //  add a level's values in the same order every time, creating a disjointed
            //  layout (e.g. F,H).

            // In PrepForLayout so pack/sparse do not require containing routine to do prep
            KeepTogetherLength = 0;
            // With grouped titrations, the length is the span of the group being kept together.
            // With replicate interleave, DensityReplicateTogether keeps one full pass of every
            // fluid's levels, for example 2 fluids times 4 levels gives 8.
            if(GroupTitrations)
                switch (Interleave)
                {
                    // groups of titrations, so for a titration ignore replicates
                    // group fluids if density calls for interleave fluids
                    case Options.InterleaveNone:
                        if (Density == Options.DensityFluidTogether)
                            KeepTogetherLength = LayoutReplicates * NumLevels;
                        if (Density == Options.DensityReplicateTogether)
                            KeepTogetherLength = NumLevels;
                        break;
                    case Options.InterleaveReplicates:
                        if (Density == Options.DensityFluidTogether)
                            KeepTogetherLength = NumLevels;
                        if (Density == Options.DensityReplicateTogether)
                            KeepTogetherLength = LayoutFluids.Count * NumLevels;
                        break;

                    // we have groups of titrations when Index[0] == IndexBy.Fluid
                    case Options.InterleaveEach:
                        if (Density == Options.DensityReplicateTogether)
                            KeepTogetherLength = LayoutFluids.Count * NumLevels;
                        if (Density == Options.DensityLevelTogether)
                            KeepTogetherLength = LayoutFluids.Count;
                        break;
            }
            else    // if !GroupTitrations, Index[0] tells us what is being grouped
                switch (Interleave)
                {
                    // either this is a single fluid layout, or 1 rep and 1 level
                    // Index[0] is either Fluid or Replicate describing how the groups interleave
                    case Options.InterleaveNone:
                        // Without grouped titrations, the same rule applies with replicates as the
                        // inner repeat. For example, DensityLevelTogether with 3 replicates keeps
                        // the 3 copies of each level together.
                        if (Density == Options.DensityFluidTogether)
                            KeepTogetherLength = LayoutReplicates * NumLevels;
                        if (Density == Options.DensityLevelTogether)
                            KeepTogetherLength = LayoutReplicates;
                        break;
                    // Index[0] == IndexBy.Fluid when there are replicates and combinationsLayout=ByGroup
                    case Options.InterleaveLevels:
                        if (Density == Options.DensityFluidTogether)
                            KeepTogetherLength = LayoutReplicates;
                        if (Density == Options.DensityLevelTogether)
                            KeepTogetherLength = LayoutFluids.Count * LayoutReplicates;
                        break;

                    // Index[0] == IndexBy.Fluid when there are replicates and combinationsLayout=Together
                    case Options.InterleaveEach:
                        if (Density == Options.DensityReplicateTogether)
                            KeepTogetherLength = LayoutFluids.Count;
                        if (Density == Options.DensityLevelTogether)
                            KeepTogetherLength = LayoutFluids.Count * LayoutReplicates;
                        break;
            }

            // ClearLayoutCounters starts the walk on fresh plates, so PrepForLayout must run
            // before each DoLayout, as it does in both callers.
            ClearLayoutCounters();            // Start layout new plate(s)
            WizardWindow.Selector.CalcRegions(ByRows);   // Call must be last in this routine - long stmt
        }

            /////////////////////////////////////////////////////////////////////////
            // Adjust index on one of the three levels of indexing.
            // Returns true if it need to reset into next level.
            private bool IncIndex(int IndexLevel,
                                  ref int fluid, ref int rep, ref int level)
        {
            // Advances the counter named by one nesting slot and reports a carry, much like one
            // digit of an odometer.
            bool Reset = false;
            switch (Index[IndexLevel])
            {
                case IndexBy.Fluid:
                    fluid++;
                    // The count wraps to 0 and reports a carry so the next slot moves on. For
                    // example, with 2 fluids, index 1 becomes 2, wraps to 0 and returns true.
                    if (fluid >= LayoutFluids.Count)
                    {
                        fluid = 0;
                        Reset = true;
                    }
                    break;
                case IndexBy.Replicate:
                    rep++;
                    if (rep >= LayoutReplicates)
                    {
                        rep = 0;
                        Reset = true;
                    }
                    break;
                case IndexBy.Level:
                    level++;
                    // The level count is taken from the first fluid's list, so every fluid is
                    // walked through that many levels.
                    if (level >= LayoutAllIDValues[0].Count)
                    {
                        level = 0;
                        Reset = true;
                    }
                    break;
                // A DontIndex slot always carries, so once the last real slot wraps, every higher
                // slot wraps too and DoLayout ends.
                default:
                    Reset = true;
                    break;
            }

            return Reset;
        }

            /////////////////////////////////////////////////////////////////////////
            // Advance row or column and see if region is full.
            private NewRowColResult NewRowCol(int IndexLevel,
                                ref int row, int rows, ref int col, int cols)
        {
            NewRowColResult NRCR = NewRowColResult.Normal;

            IndexBy Level = Index[IndexLevel];
            bool KeepTogetherFits = false;
            // The flag is true when the keep-together group is longer than the cells left on the
            // current line after this position. For example, by rows with 12 columns at col 8, 3
            // cells remain, so a length of 4 sets it.
            if (Level != IndexBy.DontIndex && KeepTogetherLength > 0)
                KeepTogetherFits = KeepTogetherLength > (ByRows ? cols - col - 1
                                                             : rows - row - 1);

            // If no interleaving of this index is required, we need to advance rows or cols.
            if ((Level == IndexBy.Fluid && Density == Options.DensityFluidNew) || 
                (Level == IndexBy.Replicate && Density == Options.DensityReplicateNew) || 
                (Level == IndexBy.Level && Density == Options.DensityLevelNew) || 
                (KeepTogetherFits && (
                    (Level == IndexBy.Fluid && Density == Options.DensityFluidTogether) || 
                    (Level == IndexBy.Replicate && Density == Options.DensityReplicateTogether) || 
                    (Level == IndexBy.Level && Density == Options.DensityLevelTogether))))
            {
                // Moves to the start of the next row when filling by rows, or to the start of the
                // next column otherwise, and reports NewRowCol.
                row = ByRows ? row + 1 : 0;
                col = !ByRows ? col + 1 : 0;
                NRCR = NewRowColResult.NewRowCol;
            }

            // Now check if region is full and filled on full row or column boundary
            if (CheckForFull(ref row, rows, ref col, cols))
                NRCR = NewRowColResult.RegionFull;

            // RegionFull from CheckForFull overrides NewRowCol, telling DoLayout to move to the
            // next region.
            return NRCR;
        }

        // This returns a region set up for filling a dummy area on the layout button.
        private PlateRegion NextDumyRegion()
        {
            // Each dummy region takes the next plate offset, clears its sub-region flag and is
            // sized to the preview grid.
            PlateRegion TmpPR         = new PlateRegion();
            TmpPR.PlateOffset         = PlateOffset++;
            TmpPR.ClearSubRegion      = true;
            TmpPR.AvailRows           = DumyRows;
            TmpPR.AvailCols           = DumyCols;

            return TmpPR;
        }

        ///////////////////////////////////////////////////////////////////////
        // Run through all fluids, replicates and levels
        // Returns a dictionary keyed by PRC to a list of vol/shade, ready for LayoutGrouping
        protected override Dictionary<int, List<IDAndValue>> DoLayout(bool UseDumyRegions=false)
        {
            Dictionary<int,List<IDAndValue>> PlatePRC = new Dictionary<int,List<IDAndValue>>();

            // Starts as RegionFull. DoLayoutPre receives the state, region and position by
            // reference each step and may replace them.
            var CurrentRegionFull = NewRowColResult.RegionFull;
            var CurrentPR         = UseDumyRegions ? NextDumyRegion() : NextRegion();
            int Row               = 0;
            int Col               = 0;
            int Fluid             = 0;
            int Level             = 0;
            int Rep               = 0;

            // Each pass places one well, then advances the nesting slots from fastest to slowest
            // with carries, until the slowest slot wraps.
            while(true)
            {
                // A true result from DoLayoutPre aborts the whole layout, and callers receive null
                // instead of a partial map.
                if(DoLayoutPre(true, ref CurrentRegionFull,
                                       ref CurrentPR, ref Row, ref Col))
                    return null;

                // Add to PlatePRC dictionary
                var LVs    = new List<IDAndValue> { AllIDValues[Fluid][Level] };
                // Dictionary.Add rejects a key that is already present, so every step must land on
                // a distinct plate, row and column. All replicates of a fluid and level carry the
                // same value.
                PlatePRC.Add(Utils.MakePRC(CurrentPR.PlateOffset,
                                           CurrentPR.Row(Row), CurrentPR.Col(Col)),
                             LVs);
                // Records the last plate offset actually used.
                LastPlateOffsetUsed = CurrentPR.PlateOffset;

                // We could condense this but then it would not be so easy to understand

                // Adjust index#0
                CurrentRegionFull = NewRowCol(0, ref Row, CurrentPR.AvailRows,
                                                 ref Col, CurrentPR.AvailCols);
                // Moves to a new region at once when this step filled the current one.
                if (CurrentRegionFull == NewRowColResult.RegionFull)
                    CurrentPR = NextRegion();
                // For example, with one fluid, 2 replicates, 3 levels, Index {Level, Replicate}
                // and DensityReplicateNew by rows, the third level wraps here. NewRowCol(1) then
                // starts replicate 2 on the next row.
                if (IncIndex(0, ref Fluid, ref Rep, ref Level))
                {
                    // Adjust index#1
                    if (CurrentRegionFull == NewRowColResult.Normal)
                    {
                        // A higher slot is tested only when the lower one left the position
                        // Normal, so two boundaries at once cause a single wrap rather than a
                        // blank line.
                        CurrentRegionFull = NewRowCol(1, ref Row, CurrentPR.AvailRows,
                                                         ref Col, CurrentPR.AvailCols);
                        if (CurrentRegionFull == NewRowColResult.RegionFull)
                            CurrentPR = NextRegion();
                    }
                    if (IncIndex(1, ref Fluid, ref Rep, ref Level))
                    {
                        // Adjust index#2
                        if (CurrentRegionFull == NewRowColResult.Normal)
                        {
                            CurrentRegionFull = NewRowCol(2, ref Row, CurrentPR.AvailRows,
                                                             ref Col, CurrentPR.AvailCols);
                            if (CurrentRegionFull == NewRowColResult.RegionFull)
                                CurrentPR = NextRegion();
                        }
                        // The slowest slot wrapping means every fluid, replicate and level has
                        // been placed.
                        if (IncIndex(2, ref Fluid, ref Rep, ref Level))
                            break;       // exhausted all levels and replicates and fluids.
                    }
                }
            }

            // Keys are built by Utils.MakePRC from plate offset and region-adjusted row and
            // column, each pointing to a one-element value list.
            return PlatePRC;
        }

        #endregion

        #region Navigation

        ///////////////////////////////////////////////////////////////////////
        // Switch panels visibility, and do appropriate fiddling when a page is selected
        protected override void SelectPage(int page)
        {
            SelectPageHelper(page);

            // Buttons
            BackBtn.Visibility = Page < 1 ? Visibility.Hidden : Visibility.Visible;
            // The Next button reads Finish only on the summary page. BackBtn is hidden on page 0,
            // the plate page.
            NextBtnTB.Text     = UILocalization.GetString(Page == SummaryPage ? "S.Finish" : "S.Next");

            // Panels
            if (Page == PlatePage)
                NextBtn.IsEnabled = true;          // going back to plate selection always ok
            else if (Page == TitrationPage)
            {
                // The exclusion choice is read here because the rows and columns reported just
                // below depend on the selector's current state.
                DontCrossExcluded = DontCrossExcludedCB.IsChecked.Value;
                TheTitration.Message  =  UILocalization.GetStringWithParameters("S.Quick.RowColMsg",
                                            new object[] { WizardWindow.Selector.AvailableRows,
                                                           WizardWindow.Selector.AvailableCols });
                // The current assay volume and DMSO limit are passed on before the Next check so
                // that the titration's validity reflects them.
                TheTitration.SetLimitParams(AssayVolume, DMSOLimit);
                ValidateTitrationNext();
            }
            else if (Page == QPLayoutPage)
            {
                // Compute repicates in the layout from the results
                if (SharedTitrationResults is TitrationPageResults)
                    Replicates = ((TitrationPageResults)SharedTitrationResults).Replicates;
                else if (SharedTitrationResults is TargetedTitrationPageResults)
                    Replicates = ((TargetedTitrationPageResults)SharedTitrationResults).Replicates;

                // Adjust visible options and set defaults
                EvaluateLayoutOptions();

                // The layout grid is valid only when the titration's levels, counting the zero
                // level, fit across the available columns.
                GridIsValid = SharedTitrationResults.LevelsWithZero <= WizardWindow.Selector.AvailableCols;
                // Next stays enabled on the layout page whatever the grid validity.
                NextBtn.IsEnabled = true;          // can always go back to edit the titration
            }
            else if (Page == SummaryPage)      
            {
                // Previous plates are cleared before the layout is redone, and the backfill
                // control receives the same checked fluids that were laid out.
                ClearNewPlates();
                BackAndRand_QP.Fluids = List_SelectedFluids;
                // Next stays disabled on the summary page, and the prompt is hidden until the
                // summary work runs.
                NextBtn.IsEnabled = false;         // since changes are allowed in Summary panel, forbid until Recompute
                SummaryTB.Visibility = Visibility.Hidden;
                SummaryContinued();
            }
        }

        ///////////////////////////////////////////////////////////////////////
        // Plates, shifts, and extensions are done with this precludes back/next
        protected override bool ShiftExtensionCheck()
        {
            // Re-reads the titration and logs it before cloning, so every fluid starts from the
            // panel's final values.
            SharedTitrationResults = TheTitration.EmbeddedPanel.GetResults();
            logger.Debug("QuickPlate titration:\n" + Titration.ResultsString(SharedTitrationResults));

            // TitrationResults and ShiftExtensionResults are built in the same order, so index i
            // in both lists refers to the same fluid.
            TitrationResults = new List<TitrationPanelResults>();
            var ShiftExtensionResults = new List<ShiftExtensionResult>();
            foreach (Fluid F in List_SelectedFluids)
            {
                // Each fluid gets its own clone, so a shift or extension applied to one fluid
                // leaves the others unchanged.
                TitrationPanelResults Results = SharedTitrationResults.Clone();
                Results.Fluid = F;
                TitrationResults.Add(Results);
                ShiftExtensionResults.Add(Titration.CheckForShiftOrExtension(Results, AssayVolume, DMSOLimit));
            }
            // Clears the protocol's wizard fluid list before the checks below.
            Globals.CurrentProtocol.WizardFluids.Clear();     // Drag and drop may have added items to this list
 
            foreach (ShiftExtensionResult R in ShiftExtensionResults)
                if (R.Recommend == Titration.Recommendation.NoSolution)
                {
                    // Continue stops checking the remaining results and moves on without a
                    // solution. Cancel returns true, which keeps the user on the titration page.
                    if (Message.Show("ShiftExtendNoSolution", Message.ButtonSet.ContinueCancel,
                                     ObscureGrid) == Results.Continue)
                        break;                     // go on without a solution
                    else
                        return true;               // remain on panel until there's a solution
                }

            // Display a message if the results indicate a shift or extension
            var Result = ShiftExtendWindow.AskForShiftExtendOnly(this, ShiftExtensionResults);
            // Returning true keeps the wizard on this page. With MultiAccept, each result marked
            // for inclusion is applied to the clone at the same index.
            if (Result == Titration.Recommendation.NoSolution)
                return true;          // User gives up
            else if (Result == Titration.Recommendation.MultiAccept)
                // Any "Include" results become an actual shift or extension
                for (int i = 0; i < TitrationResults.Count; i++)
                    Titration.ProcessShiftExtension(TitrationResults[i],
                                                    ShiftExtensionResults[i], true);

            // False lets navigation continue.
            return false;
        }

        private void SummaryContinued()
        {
            // Both lists are cleared first, because SetContentAndTip may have left dummy fluid
            // data in AllIDValues and values from an earlier visit must not accumulate.
            AllIDValues.Clear();
            MaxValues.Clear();
            
            // Each fluid's level values are computed from its own clone, in checked-fluid order,
            // while MaxValues collects maxima across all of them.
            foreach (TitrationPanelResults R in TitrationResults)
                AllIDValues.Add(Titration.CalculateTitrationValues(R, AssayVolume, true, MaxValues));
            // No row or column counts are given here, unlike the preview call.
            PrepForLayout(List_SelectedFluids, Replicates, AllIDValues);
            // For example, by rows with grouped levels, two fluids, no interleave, packed density
            // and excluded wells respected, the log reads "ByRows  GroupLevels  InterleaveNone
            // DensityPacked  LayoutByRegions".
            logger.Debug("QuickPlate options:\n" + OptionsString());

            // Hands over to the shared summary routine, which uses the prepared layout state.
            SummaryHelper("S.Quick.PlateName");
        }

        private string OptionsString()
        {
            // Builds the options string from the direction, the grouping (only with replicates),
            // the interleave (only with several fluids), the density and the exclusion choice,
            // each separated by two spaces.
            string Str = ByRows ? "ByRows" : "ByCols";
            if(HasReplicates)
                Str += "  " + (GroupLevels ? "GroupLevels" : "GroupTitrations");
            if(List_SelectedFluids.Count > 1)
                Str += "  " + Interleave.ToString();
            Str += "  " + Density.ToString();
            Str += "  " + (DontCrossExcluded ? "LayoutByRegions" : "LayoutAcrossExclude");
            return Str;
        }

        #endregion

        #region Statics

        ///////////////////////////////////////////////////////////
        // Wrapper around the blocking window routine/obscure stuff
        public static void ShowBlocking()
        {
            // The wizard cannot run without at least one protocol fluid; an error is shown and no
            // window is created.
            if (Globals.CurrentProtocol.Fluids.Count < 1)
            {
                Message.ShowError(Errors.QuickPlateFluids);
                return;
            }

            // Opens a new wizard window through the shared blocking helper, which also handles the
            // obscuring of the parent.
            Utils.ShowBlockingWithObscureHelper(new QuickPlateWindow());
        }
        #endregion
    }   // End of class
}
