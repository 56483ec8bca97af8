/*
 * Turns the loaded protocol into per-group dispense splits, plans cassette types and dispense-head
 * priorities for them, and sequences the sub-splits a loaded cassette runs, keeping progress
 * counts and the help panel in step. CreateSplitsFromProtocol fills GroupedSplits and tags each
 * split with a cassette family. The initial background calculation formats each group through the
 * device and sets DHPriorityForGroup for each run of same-family groups. Recalculations go through
 * CalcSplitsInBackground, guarded by SplitsCalculatingInBackground until
 * CalcSplitsInBackground_post picks the next cassette and plate. FindNextSubSplitToRun then builds
 * the head and sub-split orders, assigns splits to good heads and takes the first queued
 * sub-split.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Threading;

namespace Bridelor
{
    public partial class RunUX : PropertyChangedBase
    {
        /// <summary>
        /// Chooses one of three help states for the cassette being loaded: the panel hidden,
        /// surfactant-free guidance, or the default best-practice movie. The suppress flag, the
        /// hidden flag and a null cassette all take precedence over the surfactant-free state. The
        /// two content branches set only the movie, image and text blocks, never the panel's own
        /// visibility.
        /// </summary>
        private static void SetupHelpText(Cassette WhichCassette)
        {
            RunEx_Main mainEx = Globals.RunEx.MainEx;
            if (Globals.SuppressRunHelpPanel || HelpHidden || WhichCassette == null)
            {
                // Only the panel is hidden here; its movie, image and text keep whatever the last
                // call set.
                mainEx.HelpPanel.Visibility = Visibility.Hidden;
            }
            else if (LoadSurfactantFreeCassetteForEventLog)
            {
                // The surfactant-free state shows a still image instead of the movie and clears
                // the highlight line, so no warning from the default state is left on screen.
                Globals.RunEx.MainEx.HelpMovie.Visibility = Visibility.Hidden;
                Globals.RunEx.MainEx.SurfactantFreeHelpImage.Visibility = Visibility.Visible;
                Globals.RunEx.MainEx.HelpTitleTB.Text = UILocalization.GetString("S.Run.SurfactantFree");
                Globals.RunEx.MainEx.HelpBodyTB.Text = UILocalization.GetString("S.Run.SurfactantFree.Hint");
                Globals.RunEx.MainEx.HelpBodyHighlightTB.Text = "";
            }
            else
            {
                // Default state: the movie is shown, the image is hidden, and the highlight block
                // carries the warning string.
                Globals.RunEx.MainEx.HelpMovie.Visibility = Visibility.Visible;
                Globals.RunEx.MainEx.SurfactantFreeHelpImage.Visibility = Visibility.Hidden;
                Globals.RunEx.MainEx.HelpTitleTB.Text = UILocalization.GetString("S.Run.BestPractice");
                Globals.RunEx.MainEx.HelpBodyTB.Text = UILocalization.GetString("S.Run.PositionTip");
                Globals.RunEx.MainEx.HelpBodyHighlightTB.Text = UILocalization.GetString("S.Run.T8Warning");
            }
        }

        private static void StopHelpVideo()
        {
            // Only clears the restart flag; the movie control itself is not touched here.
            RestartHelpMovie = false;
        }

        /// <summary>
        /// Sums the counted-cell (or all) and non-counted-cell totals, so progress covers both
        /// stages of a split run.
        /// </summary>
        private static int TotalProgressCount()
        {
            return TotalProgressCCOrAll + TotalProgressNonCC;
        }

        private static int RemainingProgressCount()
        {
            return RemainingProgressCCOrAll + RemainingProgressNonCC;
        }

        /// <summary>
        /// The plate index is used on both arrays directly with no bounds check, so it must be a
        /// valid plate index.
        /// </summary>
        private static int TotalPlateProgressCount(int plate)
        {
            return TotalPlateProgressCCOrAll[plate] + TotalPlateProgressNonCC[plate];
        }

        private static int RemainingPlateProgressCount(int plate)
        {
            return RemainingPlateProgressCCOrAll[plate] + RemainingPlateProgressNonCC[plate];
        }

        /// <summary>
        /// Snapshots the current remaining counts as totals, for both the run-wide counters and
        /// every per-plate entry. The loop bound comes from RemainingPlateProgressCCOrAll, so all
        /// four per-plate arrays are expected to be the same length.
        /// </summary>
        private static void SaveTotalProgressCounts()
        {
            TotalProgressCCOrAll = RemainingProgressCCOrAll;
            TotalProgressNonCC = RemainingProgressNonCC;
            for (int i = 0; i < RemainingPlateProgressCCOrAll.Count(); i++)
            {
                TotalPlateProgressCCOrAll[i] = RemainingPlateProgressCCOrAll[i];
                TotalPlateProgressNonCC[i] = RemainingPlateProgressNonCC[i];
            }
        }

        /// <summary>
        /// Rebases only the non-counted-cell totals onto what still remains, and only when the run
        /// is not aborted and is in the NonCountedOnly stage. Counted-cell totals keep their
        /// earlier values, so work already done in the counted stage still counts towards the bar.
        /// </summary>
        private static void AdjustTotalProgressCounts()
        {
            if (RunAborted)
            {
                return;
            }
            if (CountedCellRunStage != CountedCellRunStages.NonCountedOnly)
            {
                return;
            }
            TotalProgressNonCC = RemainingProgressNonCC;
            for (int i = 0; i < RemainingPlateProgressCCOrAll.Count(); i++)
            {
                TotalPlateProgressNonCC[i] = RemainingPlateProgressNonCC[i];
            }
        }

        /// <summary>
        /// Recomputes every remaining count from scratch by zeroing them and then walking all
        /// sub-splits in GroupedSplits. Each non-null sub-split adds DispenseLocationCount to the
        /// counted-cell or non-counted bucket, chosen per split by its dispense group.
        /// </summary>
        private static void UpdateRemainingProgressCounts()
        {
            RemainingProgressCCOrAll = 0;
            RemainingProgressNonCC = 0;
            for (int i = 0; i < RemainingPlateProgressCCOrAll.Count(); i++)
            {
                RemainingPlateProgressCCOrAll[i] = 0;
                RemainingPlateProgressNonCC[i] = 0;
            }
            foreach (DispenseGroupInfo group in GroupedSplits)
            {
                foreach (Split split in group.AllSplits)
                {
                    // Splits without a sub-split list add nothing; null entries inside a list are
                    // skipped further down.
                    if (split.SubSplits == null)
                    {
                        continue;
                    }
                    bool countedCells = IsCountedCellGroup(split.DispenseGroup);
                    for (int i = 0; i < split.SubSplits.Count; i++)
                    {
                        if (split.SubSplits[i] != null)
                        {
                            int plateNumber = split.SubSplits[i].PlateNumber;
                            int locations = DispenseLocationCount(split.SubSplits[i]);
                            if (countedCells)
                            {
                                // The run-wide total is always increased, but the per-plate total
                                // only when the plate number is inside the array. For example, a
                                // sub-split with 24 locations on plate 7 of a 4-entry array adds
                                // 24 to the run total only.
                                RunUX.RemainingProgressCCOrAll += locations;
                                if (plateNumber >= 0 && plateNumber < RemainingPlateProgressCCOrAll.Count())
                                {
                                    RunUX.RemainingPlateProgressCCOrAll[plateNumber] += locations;
                                }
                            }
                            else
                            {
                                RunUX.RemainingProgressNonCC += locations;
                                if (plateNumber >= 0 && plateNumber < RemainingPlateProgressNonCC.Count())
                                {
                                    RunUX.RemainingPlateProgressNonCC[plateNumber] += locations;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Value is the work already done. For example, a total of 120 and 45 remaining gives
        /// Maximum 120 and Value 75.
        /// </summary>
        private static void UpdateMainProgress()
        {
            Globals.RunEx.MainEx.Progress.Maximum = TotalProgressCount();
            Globals.RunEx.MainEx.Progress.Value = TotalProgressCount() - RemainingProgressCount();
        }

        /// <summary>
        /// Empties the three split collections of one group. The dispensed-from flag is reset only
        /// on request, so a recalculation can keep the record that the group has already dispensed.
        /// </summary>
        private static void ClearSplitsForGroup(int Group, bool ClearHaveDispensedFrom = false)
        {
            DispenseGroupInfo dispenseGroupInfo = GroupedSplits[Group];
            dispenseGroupInfo.AllSplits.Clear();
            dispenseGroupInfo.GroupedByType.Clear();
            dispenseGroupInfo.PatternGroupedByCassette.Clear();
            if (ClearHaveDispensedFrom)
            {
                HaveDispensedFromGroup[Group] = false;
            }
        }

        private static void ClearSplitsAndHaveDispensedFromForAllGroups()
        {
            for (int i = 0; i < NUM_GROUPS; i++)
            {
                ClearSplitsForGroup(i, ClearHaveDispensedFrom: true);
            }
        }

        /// <summary>
        /// Rebuilds every group's splits from the protocol and sets the run-wide fluid flags and
        /// each split's cassette family. With InitialSplits the counted-cell stage starts at NA and
        /// becomes CountedOnly once any counted-cell fluid is found; on later calls the stage is
        /// left unchanged. Returns NO_ERROR unless the protocol-specific step reports that no
        /// counted cells are possible.
        /// </summary>
        private static Errors CreateSplitsFromProtocol(bool InitialSplits)
        {
            // Clears all groups and the run-wide flags first, so results from an earlier protocol
            // or stage cannot leak into this build.
            RunUX.ClearSplitsAndHaveDispensedFromForAllGroups();
            RunUX.Singleton.RunIncludesAqueous = false;
            RunUX.Singleton.RunIncludesUserDefinedJunkWell = false;
            RunUX.Singleton.RunIncludesNCell = false;
            RunUX.RunIncludesCountedCells = false;
            RunUX.RunIncludesBulkCells = false;
            if (InitialSplits)
            {
                RunUX.CountedCellRunStage = CountedCellRunStages.NA;
            }

            try
            {
                CreateSplitsFromProtocolSpecific();
            }
            catch (System.ApplicationException ex)
            {
                // Only the exception whose message equals the DeviceNoCountedCells name becomes a
                // return code: that code when CELL_DISPENSE is enabled, otherwise
                // UnsupportedProtocol. Any other ApplicationException propagates.
                if (ex.Message == Errors.DeviceNoCountedCells.ToString())
                {
                    return Globals.FeatureEnabled("CELL_DISPENSE") ? Errors.DeviceNoCountedCells : Errors.UnsupportedProtocol;
                }
                throw ex;
            }

            foreach (DispenseGroupInfo group in GroupedSplits)
            {
                foreach (Split split in group.AllSplits)
                {
                    // The fluid of the first sub-split stands for the whole split, so every split
                    // here must have at least one sub-split.
                    Fluid fluid = RunUX.RunFluidFromDispenseIdx(split.SubSplits[0].FluidNumber);
                    if (fluid.IsAqueousClass)
                    {
                        RunUX.Singleton.RunIncludesAqueous = true;
                    }
                    // The checks run in a fixed order, so a fluid that matches several classes
                    // takes the first match: bulk cells, then counted cells, then non-cell fluids
                    // that use the bulk head, then surfactant-free, else Plus. The aqueous flag is
                    // checked separately and can be set alongside any family.
                    if (fluid.IsBulkCellClass)
                    {
                        RunUX.RunIncludesBulkCells = true;
                        split.CasFamily = Device.CassetteFamily.CellsBulk;
                    }
                    else if (fluid.IsCountedCellClass)
                    {
                        RunUX.RunIncludesCountedCells = true;
                        split.CasFamily = Device.CassetteFamilyFromCellClass(fluid.ClassID);
                        if (InitialSplits)
                        {
                            RunUX.CountedCellRunStage = CountedCellRunStages.CountedOnly;
                        }
                    }
                    else if (fluid.NotCellsUsingBulkDH)
                    {
                        split.CasFamily = Device.CassetteFamily.CellsBulk;
                    }
                    else if (fluid.IsSurfactantFreeClass)
                    {
                        // An optional surfactant-free fluid uses a Plus cassette unless the plan
                        // uses surfactant-free cassettes. Otherwise the YUKON_SF_CASSETTES feature
                        // chooses between the current and the legacy surfactant-free family.
                        if (fluid.IsOptionalSurfactantFree && !RunUX.Singleton.PlanUsingSurfactantFreeCassettes)
                        {
                            split.CasFamily = Device.CassetteFamily.Plus;
                        }
                        else if (Globals.FeatureEnabled("YUKON_SF_CASSETTES"))
                        {
                            split.CasFamily = Device.CassetteFamily.SurfactantFree;
                        }
                        else
                        {
                            split.CasFamily = Device.CassetteFamily.SurfactantFreeLegacy;
                        }

                    }
                    else
                    {
                        split.CasFamily = Device.CassetteFamily.Plus;
                    }
                }
            }

            return Errors.NO_ERROR;
        }

        /// <summary>
        /// Applies the counted-cell stage by emptying the groups that belong to the other stage.
        /// With NA every group is kept; CountedOnly keeps counted-cell groups only, and
        /// NonCountedOnly keeps the rest. Only AllSplits is cleared; the type and cassette
        /// groupings of those groups are not touched here.
        /// </summary>
        private static void RemoveUnwantedSplits()
        {
            if (RunUX.CountedCellRunStage != CountedCellRunStages.NA)
            {
                foreach (DispenseGroupInfo group in GroupedSplits)
                {
                    if ((group.IsCountedCells && RunUX.CountedCellRunStage == CountedCellRunStages.NonCountedOnly) || (!group.IsCountedCells && RunUX.CountedCellRunStage == CountedCellRunStages.CountedOnly))
                    {
                        group.AllSplits.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a background worker and plans the run's first pass. It builds the splits,
        /// formats each non-empty group with high-volume heads preferred to learn which head types
        /// would be used, sets the high-volume options, and chooses a head priority for each run of
        /// same-family groups. The result code goes into the BG_Info, and the finally block always
        /// posts completion to the UI dispatcher, including after an early return or an exception.
        /// </summary>
        private static void InitialDispenseCalcToCheckHighVolDispenseEtc_thread(object info)
        {
            BG_Info bgInfo = info as BG_Info;
            try
            {
                List<HPD.D100.PlateFluidData>[] groupPlateData = new List<HPD.D100.PlateFluidData>[NUM_GROUPS];
                HPD.D100.DHDispenseData[][] groupDispenseData = new HPD.D100.DHDispenseData[NUM_GROUPS][];
                // These planning outputs are reset before the build so that values from an earlier
                // calculation don't survive when a group turns out empty.
                BackfillInRun = false;
                RestrictedToT8HighFill = RestrictedToT8LowFill = 0;
                RunUX.Singleton.ShowHighVolOption = RunUX.Singleton.ShowHighVolCellOption = false;
                Utils.WriteToConsole(">> Creating/calculating initial splits to check for high volume use");
                Errors errors = RunUX.CreateSplitsFromProtocol(InitialSplits: true);
                if (errors != Errors.NO_ERROR)
                {
                    bgInfo.Result = errors;
                    return;
                }
                bool anyToDispense = false;
                for (int i = 0; i < NUM_GROUPS; i++)
                {
                    RunUX.HighVolPlannedForGroup[i] = RunUX.LowVolPlannedForGroup[i] = false;
                    groupPlateData[i] = RunUX._AllSplitsToPlateFluidData(i);
                    // An empty group keeps a null entry in groupDispenseData; groupPlateData keeps
                    // an empty list, which later loops test for.
                    if (groupPlateData[i].Count < 1)
                    {
                        continue;
                    }
                    // Formats with HighVolDH priority and reduced split data, so the head types
                    // returned show where high-volume heads would be used at all.
                    HPD.D100.DHDispenseData[] dispenseData = FormatDispenseData(groupPlateData[i], HPD.D100.FluidPriority.ReduceSplitData, HPD.D100.DHPriority.HighVolDH, 0, out var DhReductionData);
                    groupDispenseData[i] = dispenseData;
                    anyToDispense = true;
                    // Only the first plate fluid entry of the group is checked for a normalization
                    // fluid.
                    if (groupPlateData[i][0].IsNormalizationFluid)
                    {
                        RunUX.BackfillInRun = true;
                    }
                    foreach (HPD.D100.DHDispenseData dhData in dispenseData)
                    {
                        // The lookup's star flag is set only for the surfactant-free star group.
                        Cassette cassette = Cassette.FindCassetteByDHType(Device.Map(dhData.DhType), i == (int)GROUP.FLUID_SF_STAR);
                        // A group can end up with both flags set when its dispense data mixes
                        // high- and low-volume head types; the priority pass below treats such
                        // groups as undecided.
                        if (cassette.IsHighVolType)
                        {
                            RunUX.HighVolPlannedForGroup[i] = true;
                            if (cassette.IsCellCassette)
                            {
                                RunUX.Singleton.ShowHighVolCellOption = true;
                            }
                            else
                            {
                                RunUX.Singleton.ShowHighVolOption = true;
                            }
                        }
                        else
                        {
                            RunUX.LowVolPlannedForGroup[i] = true;
                        }
                    }
                    // Counts head reductions by kind: ReducedByDeltaT8 counts towards the
                    // high-fill restriction and ReducedByT8 towards the low-fill one. Other
                    // reduction types are not counted.
                    foreach (HPD.D100.DHReductionData reduction in DhReductionData)
                    {
                        if (reduction.DhReductionType == HPD.D100.DHReductionType.ReducedByDeltaT8)
                        {
                            RunUX.RestrictedToT8HighFill++;
                        }
                        else if (reduction.DhReductionType == HPD.D100.DHReductionType.ReducedByT8)
                        {
                            RunUX.RestrictedToT8LowFill++;
                        }
                    }
                }
                RunUX.Singleton.PlanUsingHighVolCassettes = RunUX.Singleton.PlanUsingHighVolCellCassettes = false;
                // High-volume cassettes are planned by default only when the global bulk default
                // is on and the matching option was offered.
                if (Globals.DefaultUseBulkCassettes)
                {
                    if (RunUX.Singleton.ShowHighVolOption)
                    {
                        RunUX.Singleton.PlanUsingHighVolCassettes = true;
                    }
                    if (RunUX.Singleton.ShowHighVolCellOption)
                    {
                        RunUX.Singleton.PlanUsingHighVolCellCassettes = true;
                    }
                }
                // This check comes after the option flags are set, so they are already false when
                // every group is empty.
                if (!anyToDispense)
                {
                    bgInfo.Result = Errors.NothingToDispenseLater;
                    return;
                }
                // Splits the non-empty groups, in group order, into runs that share the cassette
                // family of their first plate entry; empty groups in between are skipped and don't
                // end a run. For example, groups 0 (Plus), 1 (empty), 2 (Plus) and 3 (CellsBulk)
                // give runs [0, 2] and [3].
                List<List<int>> familyRuns = new List<List<int>>();
                int runStart = 0;
                while (runStart < NUM_GROUPS)
                {
                    if (groupPlateData[runStart].Count < 1)
                    {
                        runStart++;
                        continue;
                    }
                    List<int> run = new List<int> { runStart };
                    int j;
                    for (j = runStart + 1; j < NUM_GROUPS; j++)
                    {
                        if (groupPlateData[j].Count < 1)
                        {
                            continue;
                        }
                        if (groupPlateData[runStart][0].CasFamily != groupPlateData[j][0].CasFamily)
                        {
                            break;
                        }
                        run.Add(j);
                    }
                    familyRuns.Add(run);
                    // After a break j points at the first group of a different family, which
                    // starts the next run; when the inner loop ends, j equals NUM_GROUPS and the
                    // outer loop stops.
                    runStart = j;
                }
                // In each run, the first group planned with only low-volume or only high-volume
                // heads fixes its priority to match. Groups with both kinds, or with neither, are
                // skipped.
                foreach (List<int> run in familyRuns)
                {
                    HPD.D100.DHPriority DHPri;
                    bool decided = false;
                    for (int k = 0; k < run.Count && !decided; k++)
                    {
                        int group = run[k];
                        if (RunUX.LowVolPlannedForGroup[group] && !RunUX.HighVolPlannedForGroup[group])
                        {
                            DHPri = HPD.D100.DHPriority.LowVolDH;
                        }
                        else
                        {
                            if (!RunUX.HighVolPlannedForGroup[group] || RunUX.LowVolPlannedForGroup[group])
                            {
                                continue;
                            }
                            DHPri = HPD.D100.DHPriority.HighVolDH;
                        }
                        RunUX.DHPriorityForGroup[group] = DHPri;
                        // Earlier groups in the run get alternating priorities going back from the
                        // decided group. For example, in run [0, 2, 5], if group 5 is high-volume
                        // only, group 5 gets HighVolDH, group 2 LowVolDH and group 0 HighVolDH.
                        // Groups after the decided one keep whatever priority they already held.
                        for (int earlier = k - 1; earlier >= 0; earlier--)
                        {
                            int earlierGroup = run[earlier];
                            DHPri = (DHPri != HPD.D100.DHPriority.LowVolDH) ? HPD.D100.DHPriority.LowVolDH : HPD.D100.DHPriority.HighVolDH;
                            RunUX.DHPriorityForGroup[earlierGroup] = DHPri;
                        }
                        decided = true;
                    }
                    // When no group in the run is decided, only the run's first group is set, from
                    // the head type of the first dispense found by _FindFirstUse.
                    if (!decided)
                    {
                        int firstGroup = run[0];
                        RunUX.DHPriorityForGroup[firstGroup] = RunUX._FindFirstUse(groupDispenseData[firstGroup]);
                    }
                }
                RunUX.CalcSplitsToCheckForBulkDispenseEtcSpecific();
            }
            catch (Exception ex)
            {
                logger.Error("Exception calculating splits:\n" + Utils.ExceptionString(ex, ""));
                bgInfo.Result = Errors.UnexpectedError;
            }
            finally
            {
                // Completion is marshalled to the UI thread; if there is no current application,
                // nothing is posted.
                System.Windows.Application current = System.Windows.Application.Current;
                if (current != null)
                {
                    current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new OneParamDelegate(BG.WorkerComplete), bgInfo);
                }
            }
        }

        /// <summary>
        /// Returns the priority matching the head type that dispenses first, searching plates in
        /// index order, then fluids in dispense-index order, then the given dispense data. The
        /// first sub-split that lands on the current plate decides: HighVolDH if its cassette type
        /// is high-volume, else LowVolDH. LowVolDH is also returned when nothing matches or no
        /// cassette is found.
        /// </summary>
        private static HPD.D100.DHPriority _FindFirstUse(HPD.D100.DHDispenseData[] dhdd_array)
        {
            for (int i = 0; i < Globals.CurrentPlates.Count; i++)
            {
                foreach (Fluid fluid in RunUX.RunFluidsByDispenseIdx)
                {
                    foreach (HPD.D100.DHDispenseData dhData in dhdd_array)
                    {
                        if (dhData.FluidNumber != fluid.DispenseIdx)
                        {
                            continue;
                        }
                        foreach (HPD.D100.PlateFluidDataSplit subSplit in dhData.SplitData)
                        {
                            if (subSplit.PlateNumber == i)
                            {
                                Cassette cassette = Cassette.FindCassetteByDHType(Device.Map(dhData.DhType));
                                return (cassette != null && cassette.IsHighVolType) ? HPD.D100.DHPriority.HighVolDH : HPD.D100.DHPriority.LowVolDH;
                            }
                        }
                    }
                }
            }
            return HPD.D100.DHPriority.LowVolDH;
        }

        /// <summary>
        /// Lists, in wrapped order starting at StartPlate, each plate that some sub-split in the
        /// list targets; each plate appears at most once. For example, with 4 plates, StartPlate 2
        /// and sub-splits on plates 0 and 3, the result is [3, 0]. The loop ends only when the
        /// wrapped index returns to StartPlate, so StartPlate must be a valid plate index.
        /// </summary>
        private static List<int> WrappedPlateOrder(List<Split> SplitList, int StartPlate)
        {
            List<int> plates = new List<int>();
            int plateIdx = StartPlate;
            do
            {
                bool found = false;
                foreach (Split split in SplitList)
                {
                    foreach (HPD.D100.PlateFluidDataSplit subSplit in split.SubSplits)
                    {
                        if (subSplit.PlateNumber == plateIdx)
                        {
                            plates.Add(plateIdx);
                            found = true;
                            break;
                        }
                    }
                    if (found)
                    {
                        break;
                    }
                }
                plateIdx = NextWrappedPlateIdx(plateIdx);
            }
            while (plateIdx != StartPlate);
            return plates;
        }

        /// <summary>
        /// Starts a full recalculation with no previous group (-1), plate 0, no cassette and no
        /// heads available.
        /// </summary>
        private static void CompleteCalcOfSplits(object PassThrough, TwoParamDelegate CompleteDelegate)
        {
            CalcSplitsInBackground(-1, 0, null, 0, PassThrough, CompleteDelegate);
        }

        /// <summary>
        /// Recalculates from the current position, passing the current cassette or else the last
        /// one. Heads are counted only when a cassette is currently loaded, otherwise 0. The
        /// completion goes to EvaluateAfterRecalcSplits.
        /// </summary>
        private static void RecalcSplitsDuringRun()
        {
            if (!SplitsCalculatingInBackground)
            {
                CalcSplitsInBackground(LastOrCurrentGroup, DesiredPlateIdx, CurrentCassetteType ?? LastCassetteType, (CurrentCassetteType == null) ? 0 : AvailHeadCount(0, false), null, EvaluateAfterRecalcSplits);
            }
        }

        /// <summary>
        /// A LastGroup outside 0..NUM_GROUPS-1 is normalised to -1. Only one calculation runs at a
        /// time: a call made while the flag is set is dropped, not queued. The flag is set before
        /// the worker starts and cleared by CalcSplitsInBackground_post.
        /// </summary>
        private static void CalcSplitsInBackground(int LastGroup, int StartPlate, Cassette LastOrCurrentCassette, int HeadsAvailable, object PassThrough, TwoParamDelegate CompleteDelegate)
        {
            if (LastGroup < 0 || LastGroup >= NUM_GROUPS)
            {
                LastGroup = -1;
            }
            if (SplitsCalculatingInBackground)
            {
                return;
            }
            SplitsCalculatingInBackground = true;
            SplitsCalculatingFromPlate = StartPlate;
            // The four arguments go to the worker in this order: group, start plate, cassette,
            // head count.
            BG.Start(BG_Process.CALC_SPLITS, new object[4] { LastGroup, StartPlate, LastOrCurrentCassette, HeadsAvailable }, PassThrough, CompleteDelegate);
        }

        /// <summary>
        /// Picks up the worker's result as the first cassette to load. A result that isn't a
        /// CassetteInfo becomes null, which clears the desired cassette and plate. The in-progress
        /// flag is cleared in finally, so a failure here doesn't block later recalculations.
        /// </summary>
        private static void CalcSplitsInBackground_post(object info)
        {
            BG_Info bgInfo = info as BG_Info;
            try
            {
                FirstCassetteAfterCalc = (bgInfo.Result as CassetteInfo);
                ClearDispenseInfo();
                SetDesiredCassetteTypeAndPlate(FirstCassetteAfterCalc);
            }
            finally
            {
                SplitsCalculatingInBackground = false;
            }
        }

        /// <summary>
        /// Builds one PlateFluidData per sub-split of the group, in split then sub-split order,
        /// sized to that sub-split's plate. Returns an empty list for an empty group.
        /// </summary>
        private static List<HPD.D100.PlateFluidData> _AllSplitsToPlateFluidData(int g_idx)
        {
            List<HPD.D100.PlateFluidData> list = new List<HPD.D100.PlateFluidData>();
            List<Split> allSplits = GroupedSplits[g_idx].AllSplits;
            if (allSplits.Count <= 0)
            {
                return list;
            }

            foreach (Split split in allSplits)
            {
                foreach (HPD.D100.PlateFluidDataSplit subSplit in split.SubSplits)
                {
                    Plate plate = Globals.CurrentPlates[subSplit.PlateNumber];
                    HPD.D100.PlateFluidData plateFluidData = new HPD.D100.PlateFluidData(plate.Cols, plate.Rows);
                    plateFluidData.CasFamily = Device.Map(split.CasFamily);
                    // High-volume heads are allowed only when the plan uses high-volume cassettes
                    // and the fluid isn't limited to low volume.
                    bool allowD = RunUX.Singleton.PlanUsingHighVolCassettes;
                    if (split.Fluid != null && split.Fluid.IsLowVolumeOnly)
                    {
                        allowD = false;
                    }
                    plateFluidData.AllowD1 = allowD;
                    plateFluidData.IsBelowBulkThreshold = split.IsBelowBulkThreshold;
                    plateFluidData.FluidConcentration = split.FluidConcentration;
                    plateFluidData.FluidConcUnits = split.FluidConcUnits;
                    plateFluidData.AllowReduction = split.AllowReduction;
                    plateFluidData.PlateNumber = subSplit.PlateNumber;
                    plateFluidData.LayerNumber = subSplit.LayerNumber;
                    plateFluidData.FluidNumber = subSplit.FluidNumber;
                    plateFluidData.FluidClassIndex = subSplit.FluidClassIndex;
                    plateFluidData.IsNormalizationFluid = subSplit.IsNormalizationFluid;
                    plateFluidData.IsFluidCountedCellJunkable = true;
                    plateFluidData.UseCustomDispensePoints = subSplit.UseCustomDispensePoints;
                    // Custom dispense points replace the well volume, junk and cell count arrays,
                    // which are then left unfilled.
                    if (subSplit.UseCustomDispensePoints)
                    {
                        plateFluidData.CustomDispensePoints = subSplit.CustomDispensePointsOrdered;
                    }
                    else
                    {
                        foreach (HPD.D100.WellOrderData wellOrder in subSplit.WellsOrdered)
                        {
                            System.Drawing.Point coord = wellOrder.Coord;
                            // Volumes and cell counts are summed, so several ordered entries for
                            // the same well add up.
                            plateFluidData.WellVolume[coord.X, coord.Y] += wellOrder.Volume;
                            plateFluidData.WellIsJunk[coord.X, coord.Y] = false;
                            if (subSplit.IsCountedCellDispense)
                            {
                                plateFluidData.WellCellCount[coord.X, coord.Y] += wellOrder.CellCount;
                            }
                        }
                        // Junk wells are marked after the ordered wells, so a well listed in both
                        // ends up marked as junk.
                        foreach (System.Drawing.Point junkWell in subSplit.WellsJunk)
                        {
                            plateFluidData.WellIsJunk[junkWell.X, junkWell.Y] = true;
                        }
                    }
                    list.Add(plateFluidData);
                }
            }
            return list;
        }

        /// <summary>
        /// Starts from the group's planned priority. When the last planned cassette is of the same
        /// family, that cassette's volume type decides instead, so consecutive cassettes of one
        /// family keep the same kind of head.
        /// </summary>
        private static HPD.D100.DHPriority _DHPriorityForFamilyAndLastCassette(int Group, Device.CassetteFamily Family, Cassette LastPlannedCassette)
        {
            HPD.D100.DHPriority priority = DHPriorityForGroup[Group];
            if (LastPlannedCassette != null && LastPlannedCassette.Family == Family)
            {
                priority = LastPlannedCassette.IsHighVolType ? HPD.D100.DHPriority.HighVolDH : HPD.D100.DHPriority.LowVolDH;

            }
            return priority;
        }

        /// <summary>
        /// A null cassette info clears the desired cassette type and sets the plate to -1.
        /// Otherwise the surfactant-free flag is recomputed from the cassette's splits, then the
        /// cassette panel, name, load message and help are updated before the first plate is
        /// stored. Fill head and dispense head are reset to -1 so that no head from the previous
        /// cassette stays selected.
        /// </summary>
        private static void SetDesiredCassetteTypeAndPlate(CassetteInfo cassette_info)
        {
            if (cassette_info == null)
            {
                DesiredCassetteType = null;
                DesiredPlateIdx = -1;
                return;
            }

            cassette_info.IsSurfactantFree = false;
            foreach (Split split in cassette_info.GroupedByHead)
            {
                // After the loop CurrentSplitFluid holds the fluid of the last split in
                // GroupedByHead; the surfactant-free flag is set if any split's fluid is
                // surfactant-free.
                CurrentSplitFluid = split.Fluid;
                if (split.Fluid.IsSurfactantFreeClass)
                {
                    cassette_info.IsSurfactantFree = true;
                }
            }
            DesiredCassetteType = cassette_info.CassetteType;
            LoadSurfactantFreeCassette = cassette_info.IsSurfactantFree;
            RunUX.LoadSurfactantFreeCassetteForEventLog = LoadSurfactantFreeCassette;
            Globals.RunEx.MainEx.PanelCV.SetCassetteType(DesiredCassetteType);
            Singleton.CassetteName = DesiredCassetteType.Name;
            Singleton.CurrentFillHeadIdx = Singleton.DispenseHead = -1;
            SetCassetteLoadMessage();
            SetupCassetteHelp(DesiredCassetteType);
            DesiredPlateIdx = cassette_info.FirstPlate;
        }

        /// <summary>
        /// Drops the planned head and sub-split orders and the primary cassette. The current
        /// sub-split is kept while a split is running, so the dispense in progress still has its
        /// data.
        /// </summary>
        private static void ClearDispenseInfo()
        {
            RunHeadOrder.Clear();
            RunSubSplitOrder.Clear();
            PrimaryCassetteInfo = null;
            if (!RunningASplit)
            {
                CurrentSubSplit = null;
            }
        }

        /// <summary>
        /// Removes splits with no sub-splits from each group, iterating backwards so RemoveAt
        /// doesn't shift entries still to be visited. The cassette groupings are cleaned only for
        /// groups where a split was removed, and a cassette type entry left with no cassettes is
        /// dropped.
        /// </summary>
        private static void CleanSplits()
        {
            for (int i = 0; i < NUM_GROUPS; i++)
            {
                DispenseGroupInfo dispenseGroupInfo = GroupedSplits[i];
                bool removedAny = false;
                for (int splitIdx = dispenseGroupInfo.AllSplits.Count - 1; splitIdx >= 0; splitIdx--)
                {
                    if (dispenseGroupInfo.AllSplits[splitIdx].SubSplits.Count < 1)
                    {
                        dispenseGroupInfo.AllSplits.RemoveAt(splitIdx);
                        removedAny = true;
                    }
                }
                if (!removedAny)
                {
                    continue;
                }
                _CleanSplits_CassetteGroup(dispenseGroupInfo.PatternGroupedByCassette);
                for (int typeIdx = dispenseGroupInfo.GroupedByType.Count - 1; typeIdx >= 0; typeIdx--)
                {
                    RunUX.CassetteTypeInfo cassetteTypeInfo = dispenseGroupInfo.GroupedByType[typeIdx];
                    RunUX._CleanSplits_CassetteGroup(cassetteTypeInfo.GroupedByCassette);
                    if (cassetteTypeInfo.GroupedByCassette.Count < 1)
                    {
                        dispenseGroupInfo.GroupedByType.RemoveAt(typeIdx);
                    }
                }
            }
        }

        /// <summary>
        /// Removes heads whose split has no sub-splits, then any cassette left with no heads,
        /// walking both lists backwards so removal is safe during iteration.
        /// </summary>
        private static void _CleanSplits_CassetteGroup(List<CassetteInfo> cassettes)
        {
            for (int cassetteIdx = cassettes.Count - 1; cassetteIdx >= 0; cassetteIdx--)
            {
                CassetteInfo cassetteInfo = cassettes[cassetteIdx];
                for (int headIdx = cassetteInfo.GroupedByHead.Count - 1; headIdx >= 0; headIdx--)
                {
                    if (cassetteInfo.GroupedByHead[headIdx].SubSplits.Count < 1)
                    {
                        cassetteInfo.GroupedByHead.RemoveAt(headIdx);
                    }
                }
                if (cassetteInfo.GroupedByHead.Count < 1)
                {
                    cassettes.RemoveAt(cassetteIdx);
                }
            }
        }

        /// <summary>
        /// The device formats first, then FormatDispenseDataSpecific may change or replace the
        /// array through its ref parameter before it is returned.
        /// </summary>
        private static HPD.D100.DHDispenseData[] FormatDispenseData(List<HPD.D100.PlateFluidData> pfdlist, HPD.D100.FluidPriority fluid_priority, HPD.D100.DHPriority dh_priority, int StartPlate)
        {
            HPD.D100.DHDispenseData[] dhDispenseData = Device.Singleton.FormatDispenseData(pfdlist.ToArray(), fluid_priority, dh_priority, StartPlate);
            RunUX.FormatDispenseDataSpecific(ref dhDispenseData, fluid_priority, dh_priority, StartPlate);
            return dhDispenseData;
        }

        /// <summary>
        /// Same as the overload above, but also passes back the device's head reduction data, which
        /// the initial calculation uses for the T8 restriction counts.
        /// </summary>
        private static HPD.D100.DHDispenseData[] FormatDispenseData(List<HPD.D100.PlateFluidData> pfdlist, HPD.D100.FluidPriority fluid_priority, HPD.D100.DHPriority dh_priority, int StartPlate, out HPD.D100.DHReductionData[] DhReductionData)
        {
            HPD.D100.DHDispenseData[] dhDispenseData = Device.Singleton.FormatDispenseData(pfdlist.ToArray(), fluid_priority, dh_priority, StartPlate, out DhReductionData);
            RunUX.FormatDispenseDataSpecific(ref dhDispenseData, fluid_priority, dh_priority, StartPlate);
            return dhDispenseData;
        }

        /// <summary>
        /// With 4 plates, index 3 wraps to 0.
        /// </summary>
        private static int NextWrappedPlateIdx(int Idx)
        {
            return (Idx + 1) % Globals.CurrentPlates.Count();
        }

        private static int PreviousWrappedPlateIdx(int Idx)
        {
            // The plate count is added before subtracting one so the result never goes negative:
            // with 4 plates, index 0 gives (0 + 4 - 1) % 4 = 3.
            int plateCount = Globals.CurrentPlates.Count();
            return (Idx + plateCount - 1) % plateCount;
        }

        private static bool PlateIndexOutOfSeq(int PreviousIdx, int NextIdx)
        {
            // A negative previous index means nothing has run yet, so plate 0 is expected. For
            // example, with 4 plates and previous 3, expected is 0, so next 0 is in sequence and
            // next 2 is not.
            int expectedIdx = (PreviousIdx >= 0) ? NextWrappedPlateIdx(PreviousIdx) : 0;
            return NextIdx != expectedIdx;
        }

        /// <summary>
        /// Returns a new list holding GetCopy of each backfill fluid, in the original order.
        /// </summary>
        private static List<Fluid> GetBackfillListCopy()
        {
            List<Fluid> list = new List<Fluid>();
            foreach (Fluid backfillFluid in BackfillFluids)
            {
                list.Add(backfillFluid.GetCopy());
            }
            return list;
        }

        /// <summary>
        /// Counts heads on the current cassette whose split still has assigned sub-splits.
        /// </summary>
        private static int AllocatedAndUndispensedHeadCount()
        {
            int count = 0;
            foreach (CassetteHeadInfo headInfo in CurrentCassetteHeadInfo)
            {
                if (headInfo.Split != null && headInfo.Split.HasAssignedSubsplits)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Counts head-order entries whose split has sub-splits but has never had any assigned, and
        /// reports the first such index. It stays -1 when there is none.
        /// </summary>
        private static int UnallocatedPlannedSplitCount(out int FirstUnallocatedIdx)
        {
            int count = 0;
            FirstUnallocatedIdx = -1;
            for (int i = 0; i < RunHeadOrder.Count; i++)
            {
                Split split = RunHeadOrder[i].Split;
                if (split.SubSplits.Count >= 1 && split.HasNeverAssignedSubsplits)
                {
                    count++;
                    if (FirstUnallocatedIdx < 0)
                    {
                        FirstUnallocatedIdx = i;
                    }
                }
            }
            return count;
        }

        private static int UnallocatedPlannedSplitCount()
        {
            int FirstUnallocatedIdx;
            return UnallocatedPlannedSplitCount(out FirstUnallocatedIdx);
        }

        /// <summary>
        /// Assigns planned splits to the current cassette's good heads, walking RunHeadOrder once
        /// with a shared index. Heads not in the Good state are skipped and keep their split.
        /// Entries whose split is not NotFilled are passed over. Returns true when head-order
        /// entries remain beyond the last one examined. For example, 3 good heads and 5 unfilled
        /// entries fill heads from entries 0 to 2 and return true.
        /// </summary>
        private static bool FillCurrentCassetteFromRunHeadOrder()
        {
            System.Console.WriteLine("FillCurrentCassetteFromRunHeadOrder");
            int orderIdx = 0;
            int filledCount = 0;
            for (int i = 0; i < CurrentCassetteHeadInfo.Count; i++)
            {
                CassetteHeadInfo cassetteHeadInfo = CurrentCassetteHeadInfo[i];
                if (cassetteHeadInfo.HeadState != HeadStates.Good)
                {
                    System.Console.WriteLine("   Skip DH " + i);
                    continue;
                }
                if (cassetteHeadInfo.Split != null)
                {
                    System.Console.WriteLine("   Clear DH split " + i);
                    // Any split already on the head is unlinked first by resetting its pre-fill
                    // index; it stays attached if no unfilled split is found for this head.
                    cassetteHeadInfo.Split.PreFillHeadIdx = -1;
                }
                while (orderIdx < RunHeadOrder.Count)
                {
                    Split split = RunHeadOrder[orderIdx++].Split;
                    if (split.NotFilled)
                    {
                        cassetteHeadInfo.Split = split;
                        cassetteHeadInfo.Split.PreFillHeadIdx = i;
                        filledCount++;
                        break;
                    }
                }
            }
            if (filledCount < RunHeadOrder.Count)
            {
                Utils.WriteToConsole("   Filled " + filledCount + " heads, but had " + RunHeadOrder.Count);
            }
            bool uncopiedHeads = RunHeadOrder.Count > orderIdx;
            System.Console.WriteLine("   uncopied heads = " + uncopiedHeads);
            return uncopiedHeads;
        }

        /// <summary>
        /// Drops queued sub-splits whose split is no longer on the current cassette, walking
        /// backwards so RemoveAt doesn't skip entries.
        /// </summary>
        private static void CleanRunSubSplits()
        {
            List<Split> splits = CurrentCassetteSplits();
            for (int orderIdx = RunSubSplitOrder.Count - 1; orderIdx >= 0; orderIdx--)
            {
                SubSplitInfo subSplitInfo = RunSubSplitOrder[orderIdx];
                if (!splits.Contains(subSplitInfo.Split))
                {
                    RunSubSplitOrder.RemoveAt(orderIdx);
                }
            }
        }

        /// <summary>
        /// Selects the first queued sub-split and makes it current: plate, split, sub-split, plate
        /// object and group. When the queue is empty it first builds the head and sub-split orders
        /// and fills the cassette, passing back any non-Ready build result. The entry is not
        /// removed here. A specific check can abort the run, which returns Aborting.
        /// </summary>
        private static FindReturns FindNextSubSplitToRun()
        {
            SubSplitInfo subSplitInfo;
            if (RunSubSplitOrder.Count < 1)
            {
                FindReturns findReturns = BuildRunHeadAndSubSplitOrder();
                if (findReturns != FindReturns.Ready)
                {
                    return findReturns;
                }
                _ = FillCurrentCassetteFromRunHeadOrder();
            }
            if (RunSubSplitOrder.Count < 1)
            {
                return FindReturns.Nothing;
            }
            subSplitInfo = RunSubSplitOrder[0];
            // DesiredPlateIdx must be set before it is used to look up the plate and before
            // SetCurrentAndNextPlates runs.
            DesiredPlateIdx = subSplitInfo.SubSplit.PlateNumber;
            CurrentSplit = RunUX.RunHeadOrder[subSplitInfo.RunHeadOrderIdx].Split;
            CurrentSubSplit = subSplitInfo.SubSplit;
            CurrentSubSplitPlate = Globals.CurrentPlates[DesiredPlateIdx];
            LastOrCurrentGroup = RunHeadOrder[subSplitInfo.RunHeadOrderIdx].DispenseGroupIdx;
            SetCurrentAndNextPlates();
            if (FindNextSubSplitToRunSpecific(CurrentSubSplit))
            {
                AbortRun();
                return FindReturns.Aborting;
            }
            return FindReturns.Ready;
        }
    }
}
