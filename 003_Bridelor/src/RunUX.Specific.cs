/*
 * Plans and shows the run for the dispense workflow. Start-up checks stop runs that break plate or
 * well limits, and the start prompt lists warnings. Fluids are binned into dispense groups, and
 * each group's splits are planned into cassettes on a background thread. The primary cassette's
 * heads and plate-ordered subsplits are then flattened into RunHeadOrder and RunSubSplitOrder. The
 * current and next plate shown on screen are derived from those lists. The steps share static
 * state: GroupedSplits, the order lists, and CurrentVisualPlate, NextVisualPlate and
 * CurrentDispensePlate. CreateSplitsFromProtocolSpecific fills each group's AllSplits before the
 * background calculation reads it, and BuildRunHeadAndSubSplitOrder reads the cassette groupings
 * that calculation leaves behind.
 */
using Humanizer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfAnimatedGif;
using System.Printing;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Automation;


namespace Bridelor
{
    public partial class RunUX : PropertyChangedBase
    {
        /// <summary>
        /// Sets the size of every per-group loop over GroupedSplits and the valid range in
        /// GroupName.
        /// </summary>
        const int NUM_GROUPS = (int)GROUP.QTY;
        /// <summary>
        /// Groups at or above this index hold non-cell fluids. The background calculation masks
        /// failed-cell wells only for these groups, and the start check reads nine
        /// LowVolPlannedForGroup entries starting here.
        /// </summary>
        const int GROUP_START_NONCELL = (int)GROUP.FLUID_SF_BACKFILL_FIRST; // This is used to properly bin cells.

        // defined on plates
        private static DispensePlate CurrentDispensePlate = null;


        // where PlateLoadVisual is bound
        private static VisualPlate CurrentVisualPlate = null;
        // where NextPlate is bound
        private static VisualPlate NextVisualPlate = null;

        // limit in uL where split is considered low vol
        const double LOWVOLSPLIT_LIMIT = 30.0;
        const string LOWVOL_ERRFAMILY = "LowVol";
        /// <summary>
        /// Passing this as either index to SetCurrentAndNextPlates clears that slot to null.
        /// </summary>
        const int PLATE_NONE = -1;
        const int PLATE_DONT_CHANGE = -2; // as in, don't change either plate

        /// <summary>
        /// As the next index, keeps whatever next plate is already shown but reports it to
        /// SpecEx.SetNextPlate as unknown.
        /// </summary>
        const int PLATE_UNKNOWN = -3;
        /// <summary>
        /// Becomes PLATE_UNKNOWN only when a next plate is already shown. With no next plate,
        /// SetNextPlate receives null and the unknown flag stays false.
        /// </summary>
        const int PLATE_UNKNOWN_IF_SET = -4;

        private bool _CompleteInfoVisible;
        private bool _HelpPanelVisible;
        private bool _Simulating;
        private Fluid _CurrentFluid;
        private string _HeadStatusText;
        private string _PlateProgressText;
        private bool _LockedMsgVisible;
        private double _SimDelay;
        public double MaxLoadVolume;
        public string MaxLoadVolumeString;
        private bool _FillingCassette;
        private bool _LoadingCassette;
        private string _CassetteName;
        private SplitVisual _FillingSplitVisual;
        private bool _HasAcumen;
        private bool _ShowHighVolOption;
        private bool _PlanUsingHighVolCassettes;
        private bool _HighVolCassettesRequired;
        private bool _ShowSurfactantFreeCassetteOption;
        private bool _PlanUsingSurfactantFreeCassettes;
        private bool _ShowHighVolCellOption;
        private bool _PlanUsingHighVolCellCassettes;
        private bool _HighVolCellCassettesRequired;
        private bool _RunIncludesAqueous;
        private bool _RunIncludesUserDefinedJunkWell;
        private bool _RunIncludesNCell;
        private bool _LockCassetteVisible;
        private bool _StatusCassetteVisible;
        private bool _CassetteLocked;
        private bool _UsePlateLoader;
        private static bool Initializing;
        private static DateTime CurrentSubSplitStart;
        /// <summary>
        /// Read by the group-index methods to pick the FIRST or LAST backfill groups, and by the
        /// background calculation to choose the fluid priority.
        /// </summary>
        private static BackfillOrders BackfillOrder;
        /// <summary>
        /// Only when this is set and BackfillOrder is First does the background calculation format
        /// data with backfill priority.
        /// </summary>
        private static bool BackfillInRun;
        /// <summary>
        /// This and RestrictedToT8LowFill are summed into the "restricted" count shown on the start
        /// prompt.
        /// </summary>
        private static int RestrictedToT8HighFill;
        private static int RestrictedToT8LowFill;
        private static int TotalProgressCCOrAll;
        private static int TotalProgressNonCC;
        private static int RemainingProgressCCOrAll;
        private static int RemainingProgressNonCC;
        private static int CassetteIdx;
        const string VIDEO_SUBFOLDER = @"\assets\";
        const string HELP_VIDEO_STDVOL = "HelpVideoT1.gif";
        const string HELP_VIDEO_HIVOL = "HelpVideoD1.gif";

        /// <summary>
        /// Windows API that sets the calling thread's execution-state flags, which control whether
        /// the system or display may go idle. It returns the previous flags.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

        /// <summary>
        /// An out-of-range index yields "Group " plus the number, so -1 gives "Group -1" instead of
        /// throwing on the enum cast. A valid index yields the enum member name.
        /// </summary>
        private static string GroupName(int group)
        {
            if (group < 0 || group >= NUM_GROUPS)
                return "Group " + group.ToString();
            return ((GROUP)group).ToString();
        }

        /// <summary>
        /// True only for the three counted-cell groups; the bulk and backfill cell groups return
        /// false.
        /// </summary>
        private static bool IsCountedCellGroup(int Group)
        {
            return Group == (int)GROUP.CELL_COUNTED1 || Group == (int)GROUP.CELL_COUNTED2 || Group == (int)GROUP.CELL_COUNTED3;
        }

        // any initial setup
        private static void ShowRunUXSpecific(RunExperience re)
        {
            // Hidden for the run; HideRunUXSpecific restores it.
            Utils.TempHideTitrationWindow();
            Globals.MainWindow.TheRibbon.UpdateSourceBindings();

            // leave the plate id prompts hidden until we detect the plate on the workcell
            foreach (Plate plate in Globals.CurrentPlates)
                plate.RunID = null;

            // Seeds the run screen's backfill checkbox from the current backfill view setting.
            Globals.RunEx.MainEx.SpecEx.SetInitialBackfillCB(Backfill.ViewingBackfill);
            
            // Switches the plates to run mode before any plate slot is cleared, so the cleared
            // slots show run-mode visuals.
            VisualPlatesToRunMode();
            SetDispensePlate(null);
            // Clears both plate slots. With a null dispense plate, the cancel check inside has
            // nothing to cancel.
            SetCurrentAndNextPlates(PLATE_NONE, PLATE_NONE);
        }

        /// <summary>
        /// Returns true when the run has been stopped through ExitRun after an error, and false
        /// when the run may go on. A BETA warning still returns false.
        /// </summary>
        static bool ShowRunUXSpecificCheck (RunExperience re)
        {
            List<Plate> plates;
            // plateCount and plates come from RunPlateCountAndWells. The static-bar, class-limit
            // and aqueous checks below read them.
            int plateCount = RunPlateCountAndWells(out int total_wells, out plates);
            int maxWells;

            // A dispenser without a static bar cannot run a plate above 96 wells. One 384-well
            // plate in the run is enough to stop it.
            if (!Singleton.DispenserHasStaticBar)
            {
                foreach (Plate plate in plates)
                {
                    if (plate.WellQty > 96)
                    {
                        logger.Error("Errors.NoStaticAbove96");
                        Message.ShowError(Errors.NoStaticAbove96);
                        ExitRun();
                        return true;
                    }
                }
            }
            // Checked per fluid against the class MaxWellCount. Fluids marked NoDispense and
            // classes with no positive limit are skipped. A plate over the limit stops the run
            // only if it actually receives that fluid; for example, a 1536-well plate with zero
            // volume of a fluid limited to 384 wells passes.
            foreach(Fluid fluid in Globals.CurrentProtocol.Fluids)
            {
                if (fluid.NoDispense)
                    continue;

                FluidClass fclass = FluidClass.GetClass(fluid.ClassID);
                if (fclass == null || fclass.MaxWellCount < 1)
                    continue;

                foreach(var plate in plates)
                {
                    if (plate.WellQty > fclass.MaxWellCount)
                    {
                        if (plate.GetTotalVolume(fluid.ID) > 0d)
                        {
                            logger.Error("Errors.Mastermix1536");
                            Message.ShowError(Errors.Mastermix1536);
                            ExitRun();
                            return true;
                        }
                    }
                }
            }
            // Runs without aqueous fluids skip the evaporation limits below.
            if (!Singleton.RunIncludesAqueous)
            {
                return false;
            }

            maxWells = 8;

            // When none of the nine non-cell groups plans a low-volume split, maxWells is set to
            // 8, the same value it already holds.
            if (!LowVolPlannedForGroup[GROUP_START_NONCELL + 0] && !LowVolPlannedForGroup[GROUP_START_NONCELL + 1] && !LowVolPlannedForGroup[GROUP_START_NONCELL + 2] && !LowVolPlannedForGroup[GROUP_START_NONCELL + 3]
                    && !LowVolPlannedForGroup[GROUP_START_NONCELL + 4] && !LowVolPlannedForGroup[GROUP_START_NONCELL + 5] && !LowVolPlannedForGroup[GROUP_START_NONCELL + 6] && !LowVolPlannedForGroup[GROUP_START_NONCELL + 7]
                    && !LowVolPlannedForGroup[GROUP_START_NONCELL + 8])
                maxWells = 8;

            // Either limit trips the check. Nine 96-well plates make 864 wells, which is under the
            // 1536-well limit but over the 8-plate limit, so the run is refused.
            int totalWells = Globals.CurrentProtocol.TotalWellQty(true);
            if (totalWells > 1536 || plateCount > maxWells)
            {
                int total = totalWells;
                // With BETA access the run only shows a warning and continues to return false.
                // Without it, the run stops with the limits as error parameters.
                if (Utils.HasBetaAccess)
                {
                    // show BETA warning but allow
                    string body = $"To minimize evaporation, protocols using aqueous fluid classes will be limited to {1536} total wells and {maxWells} plates.\n\nBETA access allows this run to continue.";
                    Message.Show("AqPlateBetaWarning", "Aqueous Plate Limits", body, Message.ButtonSet.Close);
                }
                else
                {
                    logger.Error("Errors.AqPlateCantRun");
                    Message.ShowErrorWithParameters(Errors.AqPlateCantRun, new object[] { 1536, maxWells });
                    ExitRun();
                    return true;
                }

            }

            return false;
        }

        /// <summary>
        /// Both "required" flags are cleared on every call, so they end up true only for aqueous
        /// runs with more than 8 plates. In that case both high-volume planning flags are also
        /// forced on. With 8 plates, the required flags stay false and the planning flags keep
        /// their values.
        /// </summary>
        private static void CalcSplitsToCheckForBulkDispenseEtcSpecific()
        {
            Singleton.HighVolCassettesRequired = Singleton.HighVolCellCassettesRequired = false;

            if (!Singleton.RunIncludesAqueous)
                return;

            int plateCount = RunPlateCountAndWells(out int total_wells, out List<Plate> plates);

            if (plateCount > 8)
            {
                Singleton.PlanUsingHighVolCassettes = Singleton.PlanUsingHighVolCellCassettes = true;
                Singleton.HighVolCassettesRequired = Singleton.HighVolCellCassettesRequired = true;
            }
        }

        /// <summary>
        /// Builds the start-info prompt. The warning header and its lines are added only when at
        /// least one trigger is present; the fluid list is added either way.
        /// </summary>
        static void UpdatePromptInfoSpecific(RunEx_Pre pre)
        {
            UpdatePromptInfo_First(pre);

            int noDispenses = Globals.CurrentProtocol.CountNoDispenseFluids();
            int plateNoDispenses = Globals.CurrentProtocol.CountDontDispensePlates();

            Globals.CurrentProtocol.CountWarnings(out var well_warnings_mixed, out var well_warnings_sep);

            bool any = false;
            // Scans the nine separate warning counts; any positive count is enough to show the
            // warning section.
            for (int well_warn_idx = 0; well_warn_idx < 9; ++well_warn_idx)
            {
                if (well_warnings_sep[well_warn_idx] > 0)
                {
                    any = true;
                    break;
                }
            }

            // Counts splits restricted to either T8 fill level together as one number for the
            // prompt.
            int restricted = RestrictedToT8LowFill + RestrictedToT8HighFill;

            if (plateNoDispenses > 0 || noDispenses > 0 || any || restricted > 0 || HasHighConcFluids || HasStrongWarning)
            {
                UpdatePromptInfo_WarningHeader(pre);
                UpdatePromptInfo_StrongWarnings(pre);
                UpdatePromptInfo_HighConcFluids();

                if (plateNoDispenses > 0)
                    pre.StartInfoStack.Children.Add(CreatePromptValue("S.Run.PlateNoDispenseCount", plateNoDispenses));
                if (noDispenses > 0)
                    pre.StartInfoStack.Children.Add(CreatePromptValue("S.Run.NoDispenseCount", noDispenses));


                var total_backfill_volume = Globals.CurrentProtocol.GetTotalBackfillVolumeForAllClasses();
                // The backfill-not-dispensed note appears only when the protocol actually has
                // backfill volume to skip.
                if (total_backfill_volume > 0 && Globals.CurrentProtocol.BackfillNoDispense)
                {
                    pre.StartInfoStack.Children.Add(CreatePromptNoValue("S.Run.BackfillNoDispense"));
                }

                // Each of the nine indices maps through WellWarningMsg to its own resource key;
                // zero counts add nothing.
                for (int well_warn_idx = 0; well_warn_idx < 9; ++well_warn_idx)
                    AddWellWarningIfNeeded(well_warnings_sep, well_warn_idx);

                if (restricted > 0)
                    pre.StartInfoStack.Children.Add(CreatePromptValue("S.Run.Restricted", restricted));
            }

            UpdatePromptInfo_Fluids();
        }

        /// <summary>
        /// Adds to Globals.RunEx.PreEx.StartInfoStack directly, with no RunEx_Pre parameter. The
        /// resource key is "S.Run." followed by WellWarningMsg[idx], and idx must be inside
        /// WellWarningMsg.
        /// </summary>
        static void AddWellWarningIfNeeded(int[] well_warnings, int idx)
        {
            int num_warnings = well_warnings[idx];
            if (num_warnings > 0)
                Globals.RunEx.PreEx.StartInfoStack.Children.Add(CreatePromptValue(@"S.Run." + WellWarningMsg[idx], num_warnings));
        }

        /// <summary>
        /// Undoes the temporary hide done in ShowRunUXSpecific.
        /// </summary>
        private static void HideRunUXSpecific()
        {
            Utils.TempRestoreTitrationWindow();
        }

        /// <summary>
        /// Every visual plate is resized after its mode changes and then fully redrawn.
        /// </summary>
        private static void VisualPlatesToRunMode()
        {
            foreach(VisualPlate vp in VisualMultiPlate.VisualPlates)
            {
                vp.SetMode(VisualModes.Run);
                vp.Resize();
                vp.Redraw(true);
            }
        }

        /// <summary>
        /// The reverse of VisualPlatesToRunMode, called when the run completes. The resize and
        /// redraw follow the mode change in the same order.
        /// </summary>
        public static void VisualPlatesToNormalMode()
        {
            foreach (VisualPlate vp in VisualMultiPlate.VisualPlates)
            {
                vp.SetMode(VisualModes.Normal);
                vp.Resize();
                vp.Redraw(true);
            }
        }

        private static void AllDispenseCompleteSpecific()
        {
        }

        /// <summary>
        /// Clears the dispense plate and its progress text, then restores the normal plate visuals
        /// set aside at run start.
        /// </summary>
        private static void RunCompleteSpecific()
        {
            SetDispensePlate(null);
            VisualPlatesToNormalMode();
        }

        /// <summary>
        /// DesiredPlateIdx must index both VisualPlates and CurrentPlates. With the plate loader
        /// the prompt names the plate and the sequence warning stays hidden. When loading by hand,
        /// ValidatePlateID decides the label shown. It also decides whether the ID box starts empty
        /// for the user to fill, or is prefilled with RunID.
        /// </summary>
        private static void SetPlateStateSpecific_ReadyToLoad()
        {
            if (Singleton.UsePlateLoader)
            {
                Globals.RunEx.MainEx.PlatePromptTB.Text = UILocalization.GetStringWithParameter("S.Run.LoadingPlate", VisualMultiPlate.VisualPlates[DesiredPlateIdx].ThePlate.Label);
                Globals.RunEx.MainEx.PlateSeqWarning.Visibility = Visibility.Collapsed;
            }
            else
            {
                Globals.RunEx.MainEx.PlatePromptTB.Text = UILocalization.GetStringWithParameter("S.Run.LoadPlate", Globals.ValidatePlateID ? VisualMultiPlate.VisualPlates[DesiredPlateIdx].ThePlate.Label : VisualMultiPlate.VisualPlates[DesiredPlateIdx].RunLabel);
                Globals.RunEx.MainEx.PlateIDEdit.Text = Globals.ValidatePlateID ? "" : Globals.CurrentPlates[DesiredPlateIdx].RunID;
                // Shown when the requested plate does not follow LastPlateIdx in the expected
                // sequence, as judged by PlateIndexOutOfSeq.
                Globals.RunEx.MainEx.PlateSeqWarning.Visibility = PlateIndexOutOfSeq(LastPlateIdx, DesiredPlateIdx) ?  Visibility.Visible : Visibility.Collapsed;
            }
        }

        static private void SetPlateStateSpecific_Dispensing()
        {
        }


        /// <summary>
        /// CurrentPlateIdx must already be valid, because it indexes VisualPlates directly.
        /// </summary>
        static private void PlateValidateSpecific()
        {
            // setup jitter
            CurrentVisualPlate = VisualMultiPlate.VisualPlates[CurrentPlateIdx];

            // Shaking after each fluid applies only with ShakePerFluid; otherwise the duration is
            // 0. The per-well threshold applies only with ShakePerWell; otherwise double.MaxValue
            // means no well volume reaches it.
            int defaultShakeDuration = Globals.CurrentProtocol.ShakePerFluid ? Globals.CurrentProtocol.ShakeDuration : 0;
            double defaultShakeThreshold = Globals.CurrentProtocol.ShakePerWell ? Globals.CurrentProtocol.ShakeThreshold : double.MaxValue;

            // A plate flagged DontShake, or a plate type that never shakes, overrides both
            // protocol settings.
            if (CurrentVisualPlate.ThePlate.DontShake ||  CurrentVisualPlate.ThePlate.PlateType.NeverShake)
            {
                defaultShakeDuration = 0;
                defaultShakeThreshold = double.MaxValue;
            }

            Device.Singleton.Hw.DispenseOptions.Jitter.AfterDispensingDuration = defaultShakeDuration;
            Device.Singleton.Hw.DispenseOptions.Jitter.ThresholdVolume = defaultShakeThreshold;
        }

        /// <summary>
        /// The progress text is 1-based, so CurrentPlateIdx 0 shows the parameter "1". A null plate
        /// clears the text.
        /// </summary>
        static private void SetDispensePlate(DispensePlate dp)
        {
            CurrentDispensePlate = dp;
            Globals.RunEx.MainEx.SpecEx.SetDispensePlate(CurrentDispensePlate);
            Singleton.PlateProgressText = CurrentDispensePlate == null ? null : UILocalization.GetStringWithParameter("S.Run.Plate", (CurrentPlateIdx + 1).ToString());
        }

        static private void SetCurrentAndNextPlates(int CurrentIdx, int NextIdx)
        {
            RunEx_Main runEx = Globals.RunEx.MainEx;

            // set the plate in cassette or leave it alone
            if (CurrentIdx != PLATE_DONT_CHANGE)
            {
                if (CurrentIdx == PLATE_NONE)
                    CurrentVisualPlate = null;
                else
                    CurrentVisualPlate = ((CurrentIdx < 0) || (CurrentIdx >= VisualMultiPlate.VisualPlates.Count)) ? null : CurrentVisualPlate = VisualMultiPlate.VisualPlates[CurrentIdx];
            }

            // The load visual's brush is refreshed even when the current plate was kept.
            if (CurrentVisualPlate != null)
                CurrentVisualPlate.SetImageBrush(runEx.PlateLoadVisual, true);

            runEx.SpecEx.SetCurrentPlate(CurrentVisualPlate);

            // if the dispense plate isn't the correct plate, cancel it
            if (CurrentDispensePlate != null && (CurrentDispensePlate.Idx != CurrentIdx))
                SetDispensePlate(null);

            // set next plate
            switch (NextIdx)
            {
                case PLATE_NONE:
                    NextVisualPlate = null;
                    break;

                // With no next plate shown, nothing changes and the unknown flag stays false.
                // Otherwise the shown plate is kept and reported as unknown.
                case PLATE_UNKNOWN_IF_SET:
                    if (NextVisualPlate == null)
                        break;
                    else
                        NextIdx = PLATE_UNKNOWN;
                    break;

                // Both keep the previous NextVisualPlate; only PLATE_UNKNOWN sets the unknown flag
                // below.
                case PLATE_UNKNOWN:
                case PLATE_DONT_CHANGE:
                    break;

                // An out-of-range index clears the next plate instead of throwing.
                default:
                    NextVisualPlate = ((NextIdx < 0) || (NextIdx >= VisualMultiPlate.VisualPlates.Count)) ? null : VisualMultiPlate.VisualPlates[NextIdx];
                    break;
            }

            // pass on
            runEx.SpecEx.SetNextPlate(NextVisualPlate, NextIdx == PLATE_UNKNOWN);
        }

        /// <summary>
        /// Derives both plates from RunSubSplitOrder. If that list is empty, it returns at once and
        /// the displayed plates stay as they were. A pending transition means splits are still
        /// being calculated or will be recalculated after the current cassette.
        /// </summary>
        static private void SetCurrentAndNextPlates()
        {
            int CurrentIdx = PLATE_NONE;
            int NextIdx = PLATE_NONE;
            bool HasPendingTransition = SplitsCalculatingInBackground || RecalculateSplitsAfterCassette;

            // show plate in progress
            if (RunSubSplitOrder.Count < 1)
                return;

            int ssCount = 0;
            // The first subsplit's plate becomes current, and the first later subsplit on a
            // different plate becomes next. For plates ordered 2,2,2,5,3, current is 2 and next is
            // 5.
            foreach (SubSplitInfo ssi in RunSubSplitOrder)
            {
                ssCount++;
                int PlateIdx = ssi.SubSplit.PlateNumber;
                if (CurrentIdx < 0)
                    CurrentIdx = PlateIdx;
                else if (PlateIdx != CurrentIdx)
                {
                    NextIdx = PlateIdx;
                    break;
                }
            }

            // When the head order never leaves the current plate and no recalculation is pending,
            // the next plate comes from the first planned cassette not yet in dispense. That
            // cassette's first plate is used, or its second plate in PlateOrder when the first
            // equals the current one. For example, with current 2, FirstPlate 2 and PlateOrder
            // [2,4], next is 4. A cassette whose only plate is the current one is skipped.
            if ((NextIdx < 0) && (!HasPendingTransition))
            {
                bool found = false;
                for (int g = 0; g < NUM_GROUPS && !found; ++g)
                {
                    foreach (CassetteTypeInfo CSTI in GroupedSplits[g].GroupedByType)
                    {
                        foreach (CassetteInfo CI in CSTI.GroupedByCassette)
                        {
                            if (!CI.InDispense)
                            {
                                if (CI.FirstPlate != CurrentIdx)
                                {
                                    NextIdx = CI.FirstPlate;
                                }
                                else if (CI.PlateOrder.Count > 1)
                                {
                                    NextIdx = CI.PlateOrder[1];
                                }

                                if (NextIdx >= 0)
                                {
                                    found = true;
                                    break;
                                }
                            }
                        }
                        if (found)
                            break;
                    } // foreach 
                }
            }

            // While a transition is pending, the next plate slot keeps what it shows but is
            // flagged unknown, instead of being blanked.
            if (HasPendingTransition && (NextIdx == PLATE_NONE))
                NextIdx = PLATE_UNKNOWN_IF_SET;

            SetCurrentAndNextPlates(CurrentIdx, NextIdx);
        }

        /// <summary>
        /// PlateHeight begins as the grid's full height and is capped at half its width. A 400 by
        /// 300 grid gives min(300, 200) = 200.
        /// </summary>
        public static void PlateLoadVisual_SizeChangedSpecific()
        {
            RunEx_Main main = Globals.RunEx.MainEx;
            double PlateHeight = 2.0 * main.PlateLoadVisualGrid.ActualHeight / 2.0;
            if ((main.PlateLoadVisualGrid.ActualWidth / 2) < PlateHeight)
                PlateHeight = main.PlateLoadVisualGrid.ActualWidth / 2;

            VisualPlate.SetWidthAndHeight(ref main.PlateLoadVisual, PlateHeight, 1.5);
        }

        /// <summary>
        /// Appends one Split per fluid and plate that receives anything. Backfill splits are added
        /// before aliquot splits when backfill is dispensed. Plates marked DontDispense are
        /// skipped, and nothing here clears the groups' AllSplits first.
        /// </summary>
        static private void CreateSplitsFromProtocolSpecific()
        {
            System.Console.WriteLine(@"TRACE:  CreateSplitsFromProtocolSpecific");

            // backfill
            if (Globals.CurrentProtocol.DispensingBackfill)
            {
                foreach (Fluid fluid in BackfillFluids)
                {
                    int GIdx = FluidGroupIdx(fluid, true);
                    for (int i = 0; i < Globals.CurrentPlates.Count; i++)
                        if (!Globals.CurrentPlates[i].DontDispense && Globals.CurrentPlates[i].GetTotalBackfillVolumeForClass(fluid.ClassID) > 0.0)
                        {
                            GroupedSplits[GIdx].AllSplits.Add(new Split(i, fluid));
                        }
                }
            }

            // aliquots
            foreach (Fluid fluid in Globals.CurrentProtocol.Fluids)
            {
                if (!fluid.NoDispense)
                {
                    int GIdx = FluidGroupIdx(fluid, false);

                    for (int i = 0; i < Globals.CurrentPlates.Count; i++)
                        if (!Globals.CurrentPlates[i].DontDispense)
                        {
                            // A counted-cell fluid gets a split for cell count alone, even if the
                            // plate has no volume of it.
                            if (Globals.CurrentPlates[i].GetTotalVolume(fluid.ID) > 0.0 || (fluid.IsCountedCellClass && Globals.CurrentPlates[i].GetTotalCellCount(fluid.ID) > 0))
                            {
                                GroupedSplits[GIdx].AllSplits.Add(new Split(i, fluid));
                            }
                        }
                }
            }
        }

        /// <summary>
        /// All grouping in this code goes through _GroupIdx_YUKON_2.
        /// </summary>
        private static int FluidGroupIdx(Fluid fluid, bool IsBackfill)
        {
            return _GroupIdx_YUKON_2(fluid, IsBackfill);
        }

        /// <summary>
        /// Cell fluids bin by role: backfill, then bulk, then counted-cell family. Any family not
        /// matched falls to CELL_COUNTED1 through the default label. Non-cell fluids bin by
        /// BackfillOrder, surfactant-free class and the cassette feature flag.
        /// </summary>
        private static int _GroupIdx_YUKON(Fluid fluid, bool IsBackfill)
        {
            if (fluid.IsCellClass)
            {

                if (IsBackfill)
                    return (int)GROUP.CELL_BACKFILL;
                if (fluid.IsBulkCellClass)
                    return (int)GROUP.CELL_BULK;

                switch (Device.CassetteFamilyFromCellClass(fluid.ClassID))
                {
                    default:
                    case Device.CassetteFamily.CellsCounted1:
                        return (int)GROUP.CELL_COUNTED1;

                    case Device.CassetteFamily.CellsCounted2:
                        return (int)GROUP.CELL_COUNTED2;

                    case Device.CassetteFamily.CellsCounted3:
                        return (int)GROUP.CELL_COUNTED3;
                }
            }

            // First and Last send aliquots to the same FLUID_STD or FLUID_SF groups and differ
            // only in which backfill group they use. Any other order puts backfill fluid in the
            // aliquot group itself.
            switch (BackfillOrder)
            {
                case BackfillOrders.First:
                    {
                        if (fluid.IsSurfactantFreeClass)
                        {
                            if (Globals.FeatureEnabled("YUKON_SF_CASSETTES"))
                                return IsBackfill ? (int)GROUP.FLUID_SF_BACKFILL_FIRST : (int)GROUP.FLUID_SF;
                            else
                                return IsBackfill ? (int)GROUP.FLUID_SF_STAR_BACKFILL_FIRST : (int)GROUP.FLUID_SF_STAR;
                        }
                        else
                            return IsBackfill ? (int)GROUP.FLUID_STD_BACKFILL_FIRST : (int)GROUP.FLUID_STD;
                    }
                case BackfillOrders.Last:
                    {
                        if (fluid.IsSurfactantFreeClass)
                        {
                            if (Globals.FeatureEnabled("YUKON_SF_CASSETTES"))
                                return IsBackfill ? (int)GROUP.FLUID_SF_BACKFILL_LAST : (int)GROUP.FLUID_SF;
                            else
                                return IsBackfill ? (int)GROUP.FLUID_SF_STAR_BACKFILL_LAST : (int)GROUP.FLUID_SF_STAR;
                        }
                        else
                            return IsBackfill ? (int)GROUP.FLUID_STD_BACKFILL_LAST : (int)GROUP.FLUID_STD;
                    }
                default:
                    {
                        if (fluid.IsSurfactantFreeClass)
                        {
                            if (Globals.FeatureEnabled("YUKON_SF_CASSETTES"))
                                return (int)GROUP.FLUID_SF;
                            else
                                return (int)GROUP.FLUID_SF_STAR;
                        }
                        else
                            return (int)GROUP.FLUID_STD;
                    }
            }
        }

        /// <summary>
        /// Bins fluids like _GroupIdx_YUKON, except that an optional surfactant-free fluid counts
        /// as standard unless surfactant-free cassettes are planned. Such a fluid with planning off
        /// lands in FLUID_STD, or in the STD backfill group of the active order.
        /// </summary>
        private static int _GroupIdx_YUKON_2(Fluid fluid, bool IsBackfill)
        {
            if (fluid.IsCellClass)
            {

                if (IsBackfill)
                    return (int)GROUP.CELL_BACKFILL;
                if (fluid.IsBulkCellClass)
                    return (int)GROUP.CELL_BULK;

                switch (Device.CassetteFamilyFromCellClass(fluid.ClassID))
                {
                    default:
                    case Device.CassetteFamily.CellsCounted1:
                        return (int)GROUP.CELL_COUNTED1;

                    case Device.CassetteFamily.CellsCounted2:
                        return (int)GROUP.CELL_COUNTED2;

                    case Device.CassetteFamily.CellsCounted3:
                        return (int)GROUP.CELL_COUNTED3;
                }
            }

            bool IsSF = fluid.IsSurfactantFreeClass;

            if (IsSF && fluid.IsOptionalSurfactantFree && !Singleton.PlanUsingSurfactantFreeCassettes)
                IsSF = false;

            switch (BackfillOrder)
            {
                case BackfillOrders.First:
                    {
                        // IsSF starts from IsSurfactantFreeClass and can only be cleared, so this
                        // test is true exactly when IsSF is.
                        if (fluid.IsSurfactantFreeClass && IsSF)
                        {
                            if (Globals.FeatureEnabled("YUKON_SF_CASSETTES"))
                                return IsBackfill ? (int)GROUP.FLUID_SF_BACKFILL_FIRST : (int)GROUP.FLUID_SF;
                            else
                                return IsBackfill ? (int)GROUP.FLUID_SF_STAR_BACKFILL_FIRST : (int)GROUP.FLUID_SF_STAR;
                        }
                        else
                            return IsBackfill ? (int)GROUP.FLUID_STD_BACKFILL_FIRST : (int)GROUP.FLUID_STD;
                    }
                case BackfillOrders.Last:
                    {
                        if (fluid.IsSurfactantFreeClass && IsSF)
                        {
                            if (Globals.FeatureEnabled("YUKON_SF_CASSETTES"))
                                return IsBackfill ? (int)GROUP.FLUID_SF_BACKFILL_LAST : (int)GROUP.FLUID_SF;
                            else
                                return IsBackfill ? (int)GROUP.FLUID_SF_STAR_BACKFILL_LAST : (int)GROUP.FLUID_SF_STAR;
                        }
                        else
                            return IsBackfill ? (int)GROUP.FLUID_STD_BACKFILL_LAST : (int)GROUP.FLUID_STD;
                    }
                default:
                    {
                        if (fluid.IsSurfactantFreeClass && IsSF)
                        {
                            if (Globals.FeatureEnabled("YUKON_SF_CASSETTES"))
                                return (int)GROUP.FLUID_SF;
                            else
                                return (int)GROUP.FLUID_SF_STAR;
                        }
                        else
                            return (int)GROUP.FLUID_STD;
                    }
            }
        }


        /// <summary>
        /// Runs on a worker thread. WorkerParams is an object array: last group, start plate,
        /// previous cassette, heads available. On success Result is the first cassette planned,
        /// which stays null if no group had splits. An exception is logged and Result is not set.
        /// Completion is always posted back to the UI dispatcher while an application exists.
        /// </summary>
        private static void CalcSplitsInBackground_thread(object info)
        {
            BG_Info bgInfo = (info as BG_Info);

            try
            {
                int LastGroup = (int)((object[])bgInfo.WorkerParams)[0];
                int StartPlate = (int)((object[])bgInfo.WorkerParams)[1];
                Cassette PreviousCassetteType = (Cassette)((object[])bgInfo.WorkerParams)[2];
                int HeadsAvailable = (int)((object[])bgInfo.WorkerParams)[3];
                int OriginalStartPlate = StartPlate;
                CassetteInfo FirstCassette = null;
                // A negative last group sets StartEndAuto, which is passed to ClearSplitsForGroup
                // for every group.
                bool StartEndAuto = LastGroup < 0;
                if (StartEndAuto)
                    LastGroup = 13;
                
                CleanSplits();
                
                // One fluid priority is chosen once and used for every group's formatting.
                HPD.D100.FluidPriority fluid_priority = BackfillInRun && (BackfillOrder == BackfillOrders.First) ? HPD.D100.FluidPriority.Backfill : HPD.D100.FluidPriority.NonBackfill;
                for (int i = 0; i < NUM_GROUPS; i++)
                {
                    // Only planning up to the first cassette uses the requested start plate; once
                    // a cassette exists, each later group begins at plate 0.
                    if (FirstCassette != null)
                        StartPlate = 0;

                    // The group's plate fluid data is taken before ClearSplitsForGroup runs.
                    // Groups with no data are skipped.
                    List<HPD.D100.PlateFluidData> pfds = _AllSplitsToPlateFluidData(i);
                    ClearSplitsForGroup(i, StartEndAuto);

                    if (pfds.Count < 1)
                        continue;

                    // Seeding with the previous cassette lets a group keep using the loaded
                    // cassette when the families match. The check after formatting drops it
                    // otherwise.
                    Cassette PlannedCassette = PreviousCassetteType;
                    DispenseGroupInfo DGI = GroupedSplits[i];
                    HPD.D100.DHPriority dh_priority = _DHPriorityForFamilyAndLastCassette(i, Device.Map(pfds[0].CasFamily), PreviousCassetteType);
                    bool refillPlateFluidData = true;
                    bool nothingDispensed = false;

                    // The outer loop swaps between the family's volume types. The inner loop plans
                    // successive cassettes of one type until no splits of that type remain.
                    do // reload for each cassette type, across plates if necessary
                    {
                        CassetteTypeInfo CSTI = null;

                        do // refilling for each cassette
                        {
                            // Refilling discards the group's current splits and rebuilds them from
                            // formatted dispense data that starts at StartPlate.
                            if (refillPlateFluidData)
                            {
                                DGI.AllSplits.Clear();
                                // format dispense data using the priority passed into this function

                                if (PreviousCassetteType == null || (PreviousCassetteType != null && !PreviousCassetteType.IsCellCassette))
                                {
                                    if (Globals.CurrentProtocol.HasCountedCellFluids && Globals.CurrentProtocol.BlockFluidOnCellFail && i >= GROUP_START_NONCELL)
                                    {
                                        // map invalid data to 0 volume. Fluids will be dropped after this
                                        foreach (HPD.D100.PlateFluidData pfd in pfds)
                                        {
                                            // For junkable fluids, wells marked junk drop to zero
                                            // volume.
                                            if (pfd.IsFluidCountedCellJunkable)
                                            {
                                                for (int row = 0; row < pfd.WellVolume.GetLength(0); row++)
                                                {
                                                    for (int col = 0; col < pfd.WellVolume.GetLength(1); col++)
                                                    {
                                                        if (pfd.WellIsJunk[row, col])
                                                            pfd.WellVolume[row, col] = 0;
                                                    }
                                                }
                                            }
                                            // For fluids outside the CellsCounted1 family, any
                                            // well with volume whose cell step did not succeed is
                                            // zeroed, so that well gets no fluid.
                                            if (pfd.CasFamily != (HPD.D100.CassetteFamily)Device.CassetteFamily.CellsCounted1)
                                            {
                                                // clear out the wells that are not successful
                                                for (int row = 0; row < pfd.WellVolume.GetLength(0); row++)
                                                {
                                                    for (int col = 0; col < pfd.WellVolume.GetLength(1); col++)
                                                    {
                                                        double val = pfd.WellVolume[row, col];
                                                        bool cellOk = Reports.WellCellSuccess(pfd.PlateNumber, col, row);  // row and col are flipped
                                                        if (val > 0.0 && !cellOk)
                                                            pfd.WellVolume[row, col] = 0;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // An empty result sets nothingDispensed and leaves both planning
                                // loops, so the group ends with no cassettes.
                                HPD.D100.DHDispenseData[] ary = FormatDispenseData(pfds, fluid_priority, dh_priority, StartPlate);

                                if (ary.Count() < 1) // nothing dispensed
                                {
                                    nothingDispensed = true;
                                    break;
                                }

                                int dispenseCount = 0;

                                // This pattern builds a parallel array of information that the DHDispenseData does 
                                // not provide. I put it in the subsplit class.
                                foreach (HPD.D100.DHDispenseData dd in ary)
                                {
                                    Fluid fluid = FluidFromDispenseIdx(dd.FluidNumber);
                                    Split s = new Split(dd, fluid);
                                    s.DispenseGroup = i;
                                    DGI.AllSplits.Add(s);
                                    ++dispenseCount;
                                }
                                // end of new pattern
                            }

                            // Cleared so later passes reuse the splits that remain, until a move
                            // to another plate sets it again.
                            refillPlateFluidData = false;

                            // AllSplits is not empty here, because it was either just filled from
                            // a non-empty array or required non-empty by the loop conditions.
                            Device.CassetteFamily Fam = DGI.AllSplits[0].Cassette.Family;

                            // Problem for switching mid group to a same-group different-volume cassette:
                            // we need to first dispense any planned cassettes of this family, up to our level of T8 hi fill, then move on.
                            // This loop will acknowledge the higher right, so we can should have the cassette sorted
                            if (PlannedCassette != null && Fam != PlannedCassette.Family)
                                PlannedCassette = null;
                            // Picks the cassette type using this group's DHPriorityForGroup entry,
                            // searching plates from StartPlate.
                            if (PlannedCassette == null)
                                PlannedCassette = FirstCassetteTypeInSplits(StartPlate, DGI.AllSplits, DHPriorityForGroup[i]);  // re-sort into sub-sub groups for Cassette types (similar, meaning high vol or low vol relative to priority)

                            List<Split> Splits = new List<Split>();
                            foreach (Split s in DGI.AllSplits)
                                if (s.Cassette == PlannedCassette)
                                    Splits.Add(s);

                            // No splits for the planned type ends this inner pass; the outer loop
                            // then tries the family's other volume.
                            if (Splits.Count < 1)
                                break;

                            // One type entry is created per outer pass and shared by every
                            // cassette planned in that pass.
                            if (CSTI == null) // start a new sub sub group
                            {
                                CSTI = new CassetteTypeInfo(DGI.GroupedByType.Count);
                                DGI.GroupedByType.Add(CSTI);
                            }

                            // Problem: we should have consecutive cassettes of the same type and family back to back.
                            // But we can only do this if reducing Heads available past the first cassette, 
                            // Or we're ready to assume a successful dispense after the first cassette and have our heads reset
                            if (FirstCassette == null && PlannedCassette != PreviousCassetteType)
                                HeadsAvailable = 0;

                            // It's important to build them based on maximals available regardless
                            if (HeadsAvailable < 1)
                                HeadsAvailable = Splits[0].Cassette.Heads;

                            // An empty ordering means no split of this type starts on any plate
                            // visited, and planning of this type stops.
                            List<Split> OrderedSplits = OrderSplitsFromPlate(StartPlate, Splits, HeadsAvailable);
                            if (OrderedSplits.Count < 1)
                                break;

                            // Start a cassette
                            CassetteInfo CI = new CassetteInfo(CSTI.GroupedByCassette.Count, i, StartPlate, OrderedSplits, HeadsAvailable);
                            CSTI.GroupedByCassette.Add(CI);

                            // PreviousCassetteType carries into the next group's priority lookup
                            // and its carried-over cassette.
                            CurrentSplitFluid = OrderedSplits[0].Fluid;
                            PreviousCassetteType = CI.CassetteType;

                            // Removing planned splits is what lets the inner loop end once every
                            // split is assigned.
                            foreach (Split s in OrderedSplits)
                            {
                                DGI.AllSplits.Remove(s);
                            }

                            if (FirstCassette == null)
                                FirstCassette = CI;

                            // want to reset this if we continue onto next plate
                            HeadsAvailable = 0;

                            // need to continue to next plate?
                            if (CI.LastPlate != StartPlate)
                            {
                                StartPlate = CI.LastPlate;
                                pfds = _AllSplitsToPlateFluidData(i);
                                refillPlateFluidData = true;
                            }
                        }
                        while (DGI.AllSplits.Count > 0);

                        if (nothingDispensed)
                            break;

                        // Switches to the same family's other volume for the splits that remain.
                        PlannedCassette = Cassette.SameFamilyOtherVolume(PlannedCassette);
                    }
                    while (DGI.AllSplits.Count > 0);

                    // fill DGI.GroupedByType with subsplits
                    foreach (CassetteTypeInfo CTI in DGI.GroupedByType)
                    {
                        foreach (CassetteInfo CI in CTI.GroupedByCassette)
                        {
                            foreach (Split s in CI.GroupedByHead)
                            {
                                DGI.AllSplits.Add(s);
                            }
                        }
                    }

                } // group loop

                // Set only when every group finished without an exception.
                bgInfo.Result = FirstCassette;
            }
            catch (Exception e)
            {
                // Logged only; the finally block still posts completion.
                logger.Error("Exception calculating splits:\n" + Utils.ExceptionString(e));
            }
            finally
            {
                // terminate, execution past end of try is OK because BG.WorkerComplete will be called, all other conditions are bypassed.
                if (Application.Current != null)
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new OneParamDelegate(BG.WorkerComplete), bgInfo);
            }
        }

        static void FormatDispenseDataSpecific(ref HPD.D100.DHDispenseData[] dhdd_array, HPD.D100.FluidPriority fluid_priority, HPD.D100.DHPriority dh_priority, int StartPlate)
        {
        }

        /// <summary>
        /// Visits plates from StartPlate with NextWrappedPlateIdx until it comes back to
        /// StartPlate. It returns the first cassette whose high-volume type matches a High
        /// priority. Failing that, it returns the cassette of the earliest split found, or null
        /// when no split's FirstPlate is visited. With StartPlate 2 of plates 0 to 3, the order is
        /// 2,3,0,1.
        /// </summary>
        static Cassette FirstCassetteTypeInSplits(int StartPlate, List<Split> Splits, HPD.D100.DHPriority DHPriority)
        {
            Cassette firstCas = null;

            bool wantHighVol = DHPriority == HPD.D100.DHPriority.High;

            int platePos = StartPlate;
            do
            {
                foreach (Split s in Splits)
                {
                    if (s.FirstPlate == platePos)
                    {
                        if (firstCas == null)
                            firstCas = s.Cassette;

                        if (s.Cassette.IsHighVolType == wantHighVol)
                            return s.Cassette;
                    }

                }
                platePos = NextWrappedPlateIdx(platePos);
            }
            while (platePos != StartPlate);

            return firstCas;
        }

        /// <summary>
        /// Takes splits in plate-visit order, keeping list order within a plate, and stops once
        /// HeadsAvailable are used. With 3 heads, A and B on plate 2 and C and D on plate 3,
        /// starting at 2 gives A, B, C. Zero heads gives an empty list.
        /// </summary>
        static List<Split> OrderSplitsFromPlate(int StartPlate, List<Split> Splits, int HeadsAvailable)
        {
            List<Split> OrderedSplits = new List<Split>();
            int platePos = StartPlate;
            do
            {
                foreach (Split s in Splits)
                {
                    if (HeadsAvailable < 1)
                        break;
                    if (s.FirstPlate == platePos)
                    {
                        OrderedSplits.Add(s);
                        --HeadsAvailable;
                    }

                }
                platePos = NextWrappedPlateIdx(platePos);
            }
            while (platePos != StartPlate);

            return OrderedSplits;
        }
           
        /// <summary>
        /// The first cassette in group order becomes primary. Its PlannedHeads are spent on splits,
        /// in order, from every cassette of the same type. Those splits' subsplits are then ordered
        /// by plate per group. Ready means there is work; Nothing means no head got a split.
        /// </summary>
        static FindReturns BuildRunHeadAndSubSplitOrder()
        {
            RunHeadOrder = new List<HeadInfo>();
            RunSubSplitOrder = new List<SubSplitInfo>();
            List<int> GroupIdxList = new List<int>();
            List<int> PlateList = new List<int>();

            CleanSplits();

            PrimaryCassetteInfo = null;
            int headsAvailable = 0;
            int gCount = 0;
            foreach (DispenseGroupInfo DGI in GroupedSplits)
            {
                gCount++;
                // Once the primary cassette's heads are used up, every loop stops.
                if (PrimaryCassetteInfo != null && headsAvailable < 1)
                    break;
                if (DGI.GroupedByType.Count > 0)
                {
                    int ctCount = 0;
                    foreach (CassetteTypeInfo CT in DGI.GroupedByType)
                    {
                        ctCount++;
                        if (PrimaryCassetteInfo != null && headsAvailable < 1)
                            break;
                        int cassCount = 0;
                        foreach (CassetteInfo CI in CT.GroupedByCassette)
                        {
                            cassCount++;
                            if (PrimaryCassetteInfo != null && headsAvailable < 1)
                                break;
                            // The first cassette seen in each group sets the plate where that
                            // group's subsplit order begins.
                            if (!GroupIdxList.Contains(DGI.Idx))
                            {
                                GroupIdxList.Add(DGI.Idx);
                                PlateList.Add(CI.PlannedPlate);  // each group has a plate
                            }

                            // Choosing the primary clears FirstCassetteAfterCalc and makes its
                            // type and plate the desired ones.
                            if (PrimaryCassetteInfo == null)
                            {
                                if (FirstCassetteAfterCalc != null)
                                    FirstCassetteAfterCalc = null;
                                PrimaryCassetteInfo = CI;
                                headsAvailable = PrimaryCassetteInfo.PlannedHeads;
                                SetDesiredCassetteTypeAndPlate(PrimaryCassetteInfo);
                            }

                            // fill to the lowest of any cassette's heads unless run is interrupted by pause
                            if (headsAvailable > 0) // hasn't happened yet, that's OK.
                            {
                                // A cassette of another type ends the filling, because it cannot
                                // share the loaded cassette.
                                if (CI.CassetteType != PrimaryCassetteInfo.CassetteType)
                                    headsAvailable = 0;
                                else
                                {
                                    int spCount = 0;
                                    // Only splits with subsplits use a head, and the cassette is
                                    // marked InDispense. SetCurrentAndNextPlates skips marked
                                    // cassettes when looking ahead.
                                    while (headsAvailable > 0 && spCount < CI.GroupedByHead.Count)
                                    {
                                        Split s = CI.GroupedByHead[spCount++];
                                        if (s.SubSplits.Count > 0)
                                        {
                                            RunHeadOrder.Add(new HeadInfo(s, DGI.Idx));
                                            CI.InDispense = true;
                                            --headsAvailable;
                                        }
                                    }
                                    // Heads ran out before this cassette's splits were all
                                    // scanned, so the rest is replanned after it. With 8 heads, 5
                                    // used and 4 splits left, 3 are taken and a recalculation is
                                    // flagged.
                                    if (spCount < CI.GroupedByHead.Count)
                                        RecalculateSplitsAfterCassette = true;
                                }
                            }
                        }
                    }
                }
            }
           
            if (RunHeadOrder.Count < 1)
                return FindReturns.Nothing;
            
            // Each group's subsplits are ordered by plate, wrapping from its start plate, and by
            // head within a plate. The head's index is stored with each subsplit. Starting at
            // plate 1 of plates 0 to 2 gives 1,2,0.
            for (int pCount = 0; pCount < GroupIdxList.Count; pCount++)
            {
                int GroupIdx = GroupIdxList[pCount];
                int plateStart = PlateList[pCount];
                int platePos = plateStart;

                do  // circular to catch last plate entry at end of cassette
                {
                    for (int h = 0; h < RunHeadOrder.Count; h++)
                    {
                        HeadInfo HI = RunHeadOrder[h];
                        if (GroupIdx == HI.DispenseGroupIdx)
                        {
                            foreach (HPD.D100.PlateFluidDataSplit pfds in HI.Split.SubSplits)
                            {
                                if (pfds.PlateNumber == platePos)
                                    RunSubSplitOrder.Add(new SubSplitInfo(HI.Split, pfds, h));
                            }
                        }
                    }
                    platePos = NextWrappedPlateIdx(platePos);
                }
                while (platePos != plateStart);
            }

            return FindReturns.Ready;
        }

        /// <summary>
        /// Returns false on every call without reading its argument.
        /// </summary>
        static bool FindNextSubSplitToRunSpecific(HPD.D100.PlateFluidDataSplit unused_pfds)
        {
            return false;
        }

    };
}
