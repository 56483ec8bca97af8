/*
 * Tracks which wells the user has selected across every visual plate, and holds the shared static
 * state that a dispense run reads and updates. Select keeps a cached summary of the selection
 * (count, plates, wells, backfill groups, fluid classes). UpdateSelectionInfo rebuilds that
 * summary after the visual plates change their own selection flags, then raises global events so
 * views can refresh. Methods that change the visual selection, such as SetSelection and
 * SelectCurrentPlateWells, finish by calling UpdateSelectionInfo, while ClearSelection resets the
 * cache directly. RunUX declares the run, plate and cassette state enums, the nested records that
 * group splits by dispense group, cassette type, cassette and head, and the static run position
 * and progress fields. CheckStrongWarnings scans plates, splits and fluid messages to build the
 * list of strong warnings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace Bridelor
{
	/// <summary>
	/// Static selection cache shared by the whole UI; its lists are cleared and refilled in place,
	/// so a caller holding a reference to one of them sees later changes.
	/// </summary>
	public static class Select
	{
		private static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");

        /// <summary>
        /// Number of selected wells over all plates, summed from each plate's count in
        /// UpdateSelectionInfo; IsASelection and NoSelection test this count rather than the lists.
        /// </summary>
        public static int SelectedCount = 0;
        public static List<Plate> SelectedPlates = new List<Plate>();
        public static List<SelectedWell> SelectedWells = new List<SelectedWell>();
        public static List<BackfillGroup> SelectedBackfillGroups = new List<BackfillGroup>();
        public static List<FluidClass> SelectedFluidClasses = new List<FluidClass>();
        /// <summary>
        /// Both flags are set through ref by each visual plate during UpdateSelectionInfo and reset
        /// to false by ClearSelectionAttributes.
        /// </summary>
        private static bool SelectedHasRandomizedWells = false;
        private static bool SelectedHasPartialRandomizedWells = false;

        public static bool SelectedHasBackfill { get { return SelectedBackfillGroups.Count > 0; } }
        public static bool IsASelection { get { return (SelectedCount > 0); } }
        public static bool NoSelection { get { return (SelectedCount < 1); } }
        /// <summary>
        /// These two report randomized wells only while Randomize.ViewingRandomized is true; with
        /// that view off both read false even when the flags are set.
        /// </summary>
        public static bool SelectionIsRandomized { get { return SelectedHasRandomizedWells && Randomize.ViewingRandomized; } }
        public static bool SelectionIncludesPartialRandomized { get { return SelectedHasPartialRandomizedWells && Randomize.ViewingRandomized; } }
        public static bool SelectionHasFluid { get { return SelectedFluidClasses.Count > 0; } }

        /// <summary>
        /// Resets only the cached summary; the visual wells' Selected flags are untouched, so
        /// callers must clear or rebuild those themselves.
        /// </summary>
        private static void ClearSelectionAttributes()
        {
            SelectedCount = 0;
            SelectedPlates.Clear();
            SelectedWells.Clear();
            SelectedBackfillGroups.Clear();
            SelectedFluidClasses.Clear();
            SelectedHasRandomizedWells = false;
            SelectedHasPartialRandomizedWells = false;
        }

        /// <summary>
        /// The early exit relies on SelectedCount: when it is already zero, no plate is visited and
        /// no event is raised. Otherwise every plate drops its selection, the cache is emptied, and
        /// both selection events fire.
        /// </summary>
        public static void ClearSelection()
        {
            if (NoSelection)
                return;     // nothing to do

            foreach (var VisPlate in VisualMultiPlate.VisualPlates)
            {
                VisPlate.ClearSelection();
            }

            ClearSelectionAttributes();
            Globals.SendGlobalEvent(GlobalEvents.SelectionChange);
            Globals.SendGlobalEvent(GlobalEvents.SelectedWellsChange);
        }

        /// <summary>
        /// Selects the wells of one backfill group on each plate and returns true when any plate
        /// found at least one such well. The cached lists in Select are not refreshed here, so
        /// UpdateSelectionInfo has to follow for them to match the plates.
        /// </summary>
        public static bool SelectBackfillGroup(int BackfillID)
        {
            bool FoundAtLeastOne = false;

            foreach (var VisPlate in VisualMultiPlate.VisualPlates)
            {
                // Clearing first makes the group replace, not extend, the existing selection on
                // that plate.
                VisPlate.ClearSelection();
    			if (VisPlate.SelectBackfillGroup(BackfillID))
                    FoundAtLeastOne = true;
            }

            return FoundAtLeastOne;
        }

        /// <summary>
        /// Selects every well on the current plate and clears all other plates.
        /// </summary>
        public static void SelectCurrentPlateWells()
        {
            foreach (var VisPlate in VisualMultiPlate.VisualPlates)
            {
    			if (VisPlate.IsCurrent)
                    VisPlate.SelectAll();
                else
                    VisPlate.ClearSelection();
            }
            // Rebuilds the cache so SelectedCount, the lists and the events reflect the new visual
            // state.
            UpdateSelectionInfo();
        }

        /// <summary>
        /// Rebuilds every cached list from the visual plates' own state, then decides which events
        /// to send. SelectionChange is sent on every call; SelectedWellsChange is sent only when
        /// the set of selected well positions differs from before. SyncAnimations is passed through
        /// to each plate unchanged.
        /// </summary>
        public static void UpdateSelectionInfo(bool SyncAnimations = false)
        {
            var AffectedGroups = new List<int>();
            var AffectedFluids = new List<int>();
            // Snapshot of the previous well positions, taken before the cache is cleared below, so
            // it can be compared with the rebuilt list.
            List<int> OldPRCList = MakePRCList(SelectedWells);

            ClearSelectionAttributes();
            foreach (var VisPlate in VisualMultiPlate.VisualPlates)
            {
                // Each plate appends its wells, backfill group IDs and fluid dispense indices to
                // the shared lists and may set the two randomized flags; the count it returns
                // decides whether its plate is added to SelectedPlates.
                int PlateSelCount = VisPlate.UpdateSelectionInfo(SelectedWells, AffectedGroups, AffectedFluids,
                    ref SelectedHasRandomizedWells, ref SelectedHasPartialRandomizedWells, out bool _, SyncAnimations);
                if (PlateSelCount > 0)
                {
                    SelectedCount += PlateSelCount;
                    SelectedPlates.Add(VisPlate.ThePlate);
                }
            }

            // Group IDs can repeat across plates; the Contains check keeps each group once, and
            // IDs with no group in the current protocol are dropped.
            foreach (int GroupID in AffectedGroups)
            {
                BackfillGroup Group = Globals.CurrentProtocol.GetGroup(GroupID);
                if (Group != null && !SelectedBackfillGroups.Contains(Group))
                    SelectedBackfillGroups.Add(Group);
            }

            // Each fluid dispense index is mapped to its fluid and then to its class, so several
            // fluids of one class add that class only once.
            foreach (int FluidDispenseIdx in AffectedFluids)
            {
                Fluid TheFluid = Globals.CurrentProtocol.FindFluid(FluidDispenseIdx);
                if (TheFluid != null)
                {
                    FluidClass TheClass = FluidClass.GetClass(TheFluid.ClassID);
                    if (TheClass != null && !SelectedFluidClasses.Contains(TheClass))
                        SelectedFluidClasses.Add(TheClass);
                }
            }

            Globals.SendGlobalEvent(GlobalEvents.SelectionChange);

            // check if selection of wells changed - independent of how selection was changed
            if (OldPRCList.Count != SelectedWells.Count)
                Globals.SendGlobalEvent(GlobalEvents.SelectedWellsChange);
            else
            {
                // The counts matched, so the lists are compared as sorted values and order does
                // not matter. Old positions {9, 5} and new {5, 9} sort to equal lists and send
                // nothing, while {5, 9} against {5, 12} differ at the second entry, send
                // SelectedWellsChange and return.
                List<int> NewPRCList = MakePRCList(SelectedWells);
                OldPRCList.Sort();
                NewPRCList.Sort();
                for (int i = 0; i < OldPRCList.Count; i++)
                {
                    if (OldPRCList[i] != NewPRCList[i])
                    {
                        Globals.SendGlobalEvent(GlobalEvents.SelectedWellsChange);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Encodes each selected well as one integer from plate index, row and column via
        /// Utils.MakePRC; SetSelection decodes the same form with Utils.SplitPRC.
        /// </summary>
        private static List<int> MakePRCList(List<SelectedWell> SelectedWellList)
        {
            var PRCList = new List<int>();

            foreach (var TheSelWell in SelectedWells)
                PRCList.Add(Utils.MakePRC(TheSelWell.PlateIdx, TheSelWell.Row, TheSelWell.Col));

            return PRCList;
        }

        /// <summary>
        /// Returns true when the selected plates disagree on assay volume or, unless IgnoreLimits,
        /// on DMSO limit; both outputs are then 0.0. False is also returned with zeros when no
        /// plate is selected, so only a false result with a plate selected carries the first
        /// plate's values. For example, two plates with volume 10 and limits 1 and 2 give true and
        /// zeros. With IgnoreLimits the same plates give false, volume 10 and the first plate's
        /// limit.
        /// </summary>
        public static bool SelectedPlateProperties(out double AssayVolume, out double DMSOLimit, bool IgnoreLimits = false)
        {
            AssayVolume = DMSOLimit = 0.0;
            if (SelectedPlates.Count < 1)
                return false;

            // The loop starts at 1 because every plate is compared with the first.
            for (int i = 1; i < SelectedPlates.Count; i++)
            {
                if (SelectedPlates[i].AssayVolume != SelectedPlates[0].AssayVolume ||
                    (!IgnoreLimits && SelectedPlates[i].DMSOLimit != SelectedPlates[0].DMSOLimit))
                    return true;
            }

            AssayVolume = SelectedPlates[0].AssayVolume;
            DMSOLimit = SelectedPlates[0].DMSOLimit;
            return false;
        }

        /// <summary>
        /// Returns true as soon as any plate reports the fluid or a related one in its selection;
        /// later plates are not checked.
        /// </summary>
        public static bool IsFluidOrRelatedInSelection(Fluid CheckFluid)
        {
            foreach (var VisPlate in VisualMultiPlate.VisualPlates)
            {
                if (VisPlate.IsFluidOrRelatedInSelection(CheckFluid))
                    return true;
            }
            return false;
        }

        public static bool AreCellsInSelection()
        {
            foreach (var VisPlate in VisualMultiPlate.VisualPlates)
            {
                if (VisPlate.AreCellsInSelection())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Removes all cells from the viewed well of every selected well and writes one GxP audit
        /// entry giving the well count and the number of distinct plates. It returns true in every
        /// case.
        /// </summary>
        public static bool RemoveCellsInSelection()
        {
            var Plates = new List<int>();
            string ops = "";
            foreach (var TheSelWell in SelectedWells)
            {
                TheSelWell.TheVisualWell.ViewedWell.RemoveAllCells();
                ops = "all cells";
                // Each plate index is collected once, so the log reports distinct plates rather
                // than wells.
                if (!Plates.Contains(TheSelWell.PlateIdx))
                    Plates.Add(TheSelWell.PlateIdx);
            }
            Event.LogGxP("PROTOCOL", "DELETE", "CELLS", "User has deleted " + ops + " in " + SelectedWells.Count.ToString() + " wells over " + Plates.Count.ToString() + " plates");

            return true;
        }

        /// <summary>
        /// Collects the distinct fluids used by the selected wells, ordered by ascending fluid ID
        /// because the SortedDictionary sorts its keys. IncludesBackfill becomes true when any
        /// selected well has backfill. With IncludeAllFluids, a placeholder fluid with ID -1 and
        /// the all-fluids label key is placed first, ahead of the real fluids.
        /// </summary>
        public static ObservableCollection<Fluid> GetFluidsInSelection(bool IncludeAllFluids, out bool IncludesBackfill)
        {
            IncludesBackfill = false;
            var FluidList = new ObservableCollection<Fluid>();

            // An empty selection returns an empty collection with IncludesBackfill false.
            if (NoSelection)
                return FluidList;

            var FluidDict = new SortedDictionary<int, Fluid>();
            foreach (var TheSelWell in SelectedWells)
            {
                if (TheSelWell.TheVisualWell.ViewedWell.HasBackfill())
                    IncludesBackfill = true;

                List<int> CurFluidIDs = TheSelWell.TheVisualWell.ViewedWell.GetFluidIDs();
                foreach (int FluidID in CurFluidIDs)
                {
                    if (!FluidDict.ContainsKey(FluidID))
                        FluidDict.Add(FluidID, Globals.CurrentProtocol.FindFluid(FluidID));
                }
            }

            if (IncludeAllFluids)
                FluidList.Add(Fluid.CreateFakeFluid(-1, "S.Fluid.AllFluids"));

            foreach (var Fluid in FluidDict)
                FluidList.Add(Fluid.Value);

            return FluidList;
        }

        /// <summary>
        /// Replaces the selection with the wells given as PRC integers. Entries whose plate index
        /// falls outside VisualPlates are skipped, and UpdateSelectionInfo then rebuilds the cache
        /// and sends the events.
        /// </summary>
        public static void SetSelection(List<int> PRCList)
        {
            ClearSelection();

            foreach (var PRC in PRCList)
            {
                Utils.SplitPRC(PRC, out int PlateIdx, out int Row, out int Col);
                if (PlateIdx >= 0 && PlateIdx < VisualMultiPlate.VisualPlates.Count)
                    VisualMultiPlate.VisualPlates[PlateIdx].VisualWells[Row, Col].Selected = true;
            }
            UpdateSelectionInfo();
        }

        public enum PreSelectModes { Not, Adding, Subtracting, SelectingCols, SelectingRows };
        /// <summary>
        /// Ctrl with the left button over a well that is already selected yields Subtracting.
        /// Otherwise plates are asked in order what lies under the point. The first plate that
        /// reports a hit is written to RowColPlate and decides the mode from the row and column it
        /// returns. A hit with both row and column non-negative, or no hit on any plate, falls
        /// through to Adding.
        /// </summary>
        public static PreSelectModes DetermineSelectModeFromMouseDown(Point MouseRelativeToCanvas, bool CtrlWithLeftMouse,
            ref VisualPlate RowColPlate)
        {
			if (CtrlWithLeftMouse)
			{
                foreach (SelectedWell SelectedWell in SelectedWells)
				{
					if (SelectedWell.TheVisualWell.IsMouseOver)
					{
						return PreSelectModes.Subtracting;
					}
				}
			}

			//look up visual plate,well from mouse pos
			//not if over plate or over row,col header
			//start selection rubber band if over wells
			VisualPlate pVisPlate;
			// RowColPlate is assigned only when a plate reports a hit; otherwise the caller's
			// value stays as passed in.
			for (int i = 0; i < VisualMultiPlate.VisualPlates.Count; i++)
			{
				pVisPlate = VisualMultiPlate.VisualPlates[i];
				if (pVisPlate.WhatIsUnder(MouseRelativeToCanvas.X, MouseRelativeToCanvas.Y,
                    out int Row, out int Col))
				{
                    RowColPlate = pVisPlate;
					// A non-negative row with column -1 selects rows, the reverse selects columns,
					// and the other listed negative pairs give Not; plate controls take priority
					// over all of these.
					if (pVisPlate.IsMouseOverControl())
						// Over plate controls - not selection
                        return PreSelectModes.Not;
					else if (Row >= 0 && Col == -1)
                        // select rows
                        return PreSelectModes.SelectingRows;
					else if (Col >= 0 && Row == -1)
                        // select cols
                        return PreSelectModes.SelectingCols;
					else if (Row == -1 && Col == -1 || Row == -2 || Col == -2 || Row == -3 || Col == -3)
						// Over plate border or outside wellarea rect - not selection
                        return PreSelectModes.Not;
					else
                        // nothing under mouse
                        break; 
				} // if (pVisPlate.WhatIsUnder(...)
			} // for (int i=0...
			// left-clicked no plate or well - not select
            return PreSelectModes.Adding;

		} //SelectionRubberbandManipulation.DetermineSelectModeFromMouseDown()

    } // end of static class Select

    public partial class RunUX : PropertyChangedBase
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger("Debug");
        private static readonly log4net.ILog user_logger = log4net.LogManager.GetLogger("User");

        /// <summary>
        /// Single shared instance; its instance members read the static state below, so every
        /// binding sees the same values.
        /// </summary>
        public static RunUX Singleton = new RunUX();

        public static bool RunAborted = false;
        public static bool LoadSurfactantFreeCassette = false;
        public static bool LoadSurfactantFreeCassetteForEventLog = false;

        public static Dictionary<string, string> dict_of_each_fluid_message = new Dictionary<string, string>();

        private static string[] WellWarningMsg = new string[] { "AboveDMSOLimit", "AboveStockConc", "NoVolForConc", "BelowMinVol", "VolLimited",
                                                                "PctBackfillLimited", "CannotIterate", "PCRMultiSample", "PCRDupReporter" };

        /// <summary>
        /// Bit flags, so values can be combined with |; ES_CONTINUOUS sets the top bit, which is
        /// why the underlying type is uint rather than int.
        /// </summary>
        [Flags]
        public enum EXECUTION_STATE : uint
        {
            ES_AWAYMODE_REQUIRED = 0x00000040,
            ES_CONTINUOUS = 0x80000000,
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_SYSTEM_REQUIRED = 0x00000001
        }

        #region Run Enums

        /// <summary>
        /// Each of these state enums is paired below with a Prev field holding the earlier value,
        /// and both start at Idle.
        /// </summary>
        public enum RunStates
        {
            Idle,
            Prep,
            Ready,
            Starting,
            Waiting,
            Dispensing,
            Finishing,
            Complete,
        };

        public enum PlateStates
        {
            Idle,
            ReadyToLoad,
            Acknowledged,
            Validating,
            ReadyToDispense,
            Dispensing
        };

        public enum CassetteStates
        {
            Idle,
            ReadyToLoad,
            Acknowledged,
            Validating,
            ReadyToFill,
            FillingAndDispensing,
            FillingAndDispensingBlocked,
            DispensingLocked,
            DispensingOnly,
            HeadsAvailable
        };

        // Ignore is mapped to continueOnError=true in CheckExecuteStep
        public enum ContinueOpts { Continue, Ignore, Retry, Abort };

        private enum FindReturns { Ready, Nothing, Aborting, Calculating };

        public enum CountedCellRunStages { NA, CountedOnly, NonCountedOnly };

        #endregion enums

        #region Fields/Properties

        public static RunStates RunState = RunStates.Idle;
        public static RunStates PrevRunState = RunStates.Idle;

        public static CountedCellRunStages CountedCellRunStage = CountedCellRunStages.NA;
        public static int LoopRunCount = 0;

        private static PlateStates PlateState = PlateStates.Idle;
        private static PlateStates PrevPlateState = PlateStates.Idle;

        private static CassetteStates CassetteState = CassetteStates.Idle;
        private static CassetteStates PrevCassetteState = CassetteStates.Idle;

        /// <summary>
        /// Resolved once from the application resources when the class is first used; the as cast
        /// yields null if that resource is not a SolidColorBrush.
        /// </summary>
        private static readonly SolidColorBrush RunningTextBrush = Globals.ThisApp.Resources["HPBlue"] as SolidColorBrush;
        private static readonly SolidColorBrush WaitingTextBrush = Brushes.Black;
        private static readonly SolidColorBrush WaitingBackgroundBrush = Brushes.Gold;
        private static readonly SolidColorBrush CompleteBrush = Brushes.ForestGreen;
        private static readonly SolidColorBrush AbortBrush = Brushes.Firebrick;

        // CassetteHeadTable bindings
        public static List<CassetteHeadInfo> CurrentCassetteHeadInfo = new List<CassetteHeadInfo>();
        public static List<CassetteHeadInfo> PreviousCassetteHeadInfo = new List<CassetteHeadInfo>();
        public static Split PrevHeadSplit = null;

        #endregion fields/properties
        #region Dispense Splits

       /// <summary>
       /// Splits of one dispense group. Family comes from the first entry of AllSplits, so an empty
       /// group reports Undefined and IsCountedCells is computed from that value.
       /// </summary>
       [DebuggerDisplay("Group={Idx} Family={Family} Splits={AllSplits.Count}")]
        public class DispenseGroupInfo
        {
            public int Idx;
            public List<Split> AllSplits = new List<Split>();   // may contain splits for wide and std cassettes
            public List<CassetteTypeInfo> GroupedByType = new List<CassetteTypeInfo>();
            public List<CassetteInfo> PatternGroupedByCassette = new List<CassetteInfo>();

            public DispenseGroupInfo(int GroupIdx) { Idx = GroupIdx; }
            public Device.CassetteFamily Family                 // Family from the first split (all splits in a group have same family), or Undefined
            {
                get { return AllSplits.Count >= 1 ? AllSplits[0].CasFamily : Device.CassetteFamily.Undefined; }
            }
            public bool IsCountedCells { get { return Cassette.IsCountedCellFamily(Family); } }

        }   // class DispenseGroupInfo

        /// <summary>
        /// CassetteType is taken from the first cassette in GroupedByCassette and is null while
        /// that list is empty.
        /// </summary>
        [DebuggerDisplay("Type={CassetteType}")]
        public class CassetteTypeInfo
        {
            public int Idx;
            public List<CassetteInfo> GroupedByCassette = new List<CassetteInfo>();

            public CassetteTypeInfo(int TypeIdx) { Idx = TypeIdx; }
            public Cassette CassetteType { get { return GroupedByCassette.Count >= 1 ? GroupedByCassette[0].CassetteType : null; } }
        }

        /// <summary>
        /// One cassette's plan: its splits by head, the planned starting plate and the plate order
        /// derived from them. FirstPlate and LastPlate index PlateOrder directly, so they throw if
        /// that order is empty.
        /// </summary>
        [DebuggerDisplay("Type={CassetteType} Heads required={HeadsRequired} Plate plan={PlannedPlate} first={FirstPlate} last={LastPlate}")]
        public class CassetteInfo
        {
            public int Idx;
            public int DispenseGroupIdx;
            public int PlannedPlate;
            public int PlannedHeads;
            public List<int> PlateOrder;
            public bool InDispense;
            public bool IsSurfactantFree;
            public List<Split> GroupedByHead = new List<Split>();

            /// <summary>
            /// SplitList is stored by reference, not copied, so later edits to the caller's list
            /// show in GroupedByHead and HeadsRequired; PlateOrder is computed once here and is not
            /// recomputed after such edits.
            /// </summary>
            public CassetteInfo(int CassetteIdx, int DispenseGroupIdx,  int PlannedPlate, List<Split> SplitList, int PlannedHeads)
            {
                Idx = CassetteIdx;
                this.DispenseGroupIdx = DispenseGroupIdx;
                this.PlannedPlate = PlannedPlate;
                this.PlannedHeads = PlannedHeads;

                GroupedByHead = SplitList;
                PlateOrder = WrappedPlateOrder(GroupedByHead, this.PlannedPlate);
            }
            public Cassette CassetteType { get { return GroupedByHead.Count >= 1 ? GroupedByHead[0].Cassette : null; } }
            public int HeadsRequired { get { return GroupedByHead.Count; } }
            public int FirstPlate { get { return PlateOrder[0]; } }
            public int LastPlate { get { return PlateOrder[PlateOrder.Count - 1]; } }
        }

        /// <summary>
        /// A member's position in this enum is its index into the per-group arrays below; QTY is
        /// not a group but their length.
        /// </summary>
        private enum GROUP
        {
            CELL_COUNTED1 = 0, CELL_COUNTED2, CELL_COUNTED3, CELL_BULK, CELL_BACKFILL,
            FLUID_SF_BACKFILL_FIRST, FLUID_SF_STAR_BACKFILL_FIRST, FLUID_STD_BACKFILL_FIRST,
            FLUID_SF, FLUID_SF_STAR, FLUID_STD,
            FLUID_SF_BACKFILL_LAST, FLUID_SF_STAR_BACKFILL_LAST, FLUID_STD_BACKFILL_LAST,
            QTY
        }

        /// <summary>
        /// All these arrays have one slot per group; GroupedSplits entries stay null until filled.
        /// </summary>
        private static DispenseGroupInfo[] GroupedSplits = new DispenseGroupInfo[(int)GROUP.QTY];
        private static bool[] HaveDispensedFromGroup = new bool[(int)GROUP.QTY];
        private static bool[] HighVolPlannedForGroup = new bool[(int)GROUP.QTY];
        private static bool[] LowVolPlannedForGroup = new bool[(int)GROUP.QTY];
        private static HPD.D100.DHPriority[] DHPriorityForGroup = new HPD.D100.DHPriority[(int)GROUP.QTY];



        private static bool RunIncludesCountedCells = false;
        private static bool RunIncludesBulkCells = false;

        private static CassetteInfo FirstCassetteAfterCalc = null;
        private static CassetteInfo PrimaryCassetteInfo = null;

        /// <summary>
        /// SubSplitInfo.RunHeadOrderIdx points into RunHeadOrder, so the two lists have to be
        /// rebuilt together to stay consistent.
        /// </summary>
        private static List<HeadInfo> RunHeadOrder = new List<HeadInfo>();
        private static List<SubSplitInfo> RunSubSplitOrder = new List<SubSplitInfo>();

        [DebuggerDisplay("{Split.Fluid.Name} Group={DispenseGroupIdx} Subsplits={Split.SubSplits.Count}")]
        public class HeadInfo
        {
            public Split Split;
            public int DispenseGroupIdx;

            /// <summary>
            /// Creating a HeadInfo resets HeadWasCancelled on the shared Split, so a split
            /// cancelled earlier reads as not cancelled once a new HeadInfo wraps it.
            /// </summary>
            public HeadInfo(Split Split, int DispenseGroupIdx)
            {
                this.Split = Split;
                this.DispenseGroupIdx = DispenseGroupIdx;
                Split.HeadWasCancelled = false;
            }
        }   // class HeadInfo

        /// <summary>
        /// One sub split of a split, plus the index of its head's entry in RunHeadOrder.
        /// </summary>
        [DebuggerDisplay("{Split.Fluid.Name} Head={RunHeadsIdx} Plate={SubSplit.PlateNumber}")]
        public class SubSplitInfo
        {
            public Split Split;
            public HPD.D100.PlateFluidDataSplit SubSplit;
            public int RunHeadOrderIdx;     // index into RunHeadsOrder

            public SubSplitInfo(Split Split, HPD.D100.PlateFluidDataSplit SubSplit, int RunHeadOrderIdx)
            {
                this.Split = Split;
                this.SubSplit = SubSplit;
                this.RunHeadOrderIdx = RunHeadOrderIdx;
            }
        }   // class SubSplitInfo

        // Some routines make more sense to use the Split rather than the SubSplit
        private static Split CurrentSplit = null;
        private static HPD.D100.PlateFluidDataSplit CurrentSubSplit = null;
        private static Plate CurrentSubSplitPlate = null;
        private static bool RunningASplit = false;
        public static Fluid CurrentSplitFluid = null;

        private static List<Fluid> BackfillFluids = new List<Fluid>();
        private static List<Fluid> RunFluidsByDispenseIdx = new List<Fluid>();
        private static bool RecalculateForOffDispenseHeads = false;
        private static bool RecalculateSplitsAfterCassette = false;

        private static int LastOrCurrentGroup = -1;

        #endregion dispense splits
        #region Plates

        private static bool LoaderIsBusy = false;
        private static int LoaderPlateNumber = -1;
        private static int LoaderUnloadPlateNumber = -1;

        /// <summary>
        /// These progress arrays start with length zero.
        /// </summary>
        private static int[] TotalPlateProgressCCOrAll = new int[0];
        private static int[] TotalPlateProgressNonCC = new int[0];
        private static int[] RemainingPlateProgressCCOrAll = new int[0];
        private static int[] RemainingPlateProgressNonCC = new int[0];

        #endregion plates
        #region Cassettes

        private static int CurrentPlateIdx = -1;
        private static int DesiredPlateIdx = -1;                 // need this to determine what we need next before we are ready
                                                                // to move on to that next cassette; on recalc it changes to first different
        private static int LastPlateIdx = -1;
        private static Cassette DesiredCassetteType = null;
        private static Cassette CurrentCassetteType = null;
        private static Cassette LastCassetteType = null;
        public static string UniqueRunID = "";

        // Support multiple cassettes
        private static List<string> CassetteRunIDs = new List<string>();

        private static bool WriteNewPlateInfo = false;
        private static bool WriteNewCassetteInfo = false;

        private static List<int> MarkUsed = new List<int>();

        private static bool AutoLoadCassetteMustBeRemoved = false; // Flag for PlateDone and "Load Without Scanning"
        private static Thread AutoLoadCassetteThread = null;
        private static Thread RemoveCassetteCheckThread = null;
        private static bool CassetteErrorDisplaying = false;

        private static bool SplitsCalculatingInBackground = false;
        private static int SplitsCalculatingFromPlate = 0;

        #endregion cassettes
        #region Messages

        /// <summary>
        /// Filled by CheckStrongWarnings and cleared at its start, so each call rebuilds the list
        /// from scratch.
        /// </summary>
        private static List<Tuple<string, string>> StrongWarnings = new List<Tuple<string, string>>();

        /// <summary>
        /// Builds the strong warnings in stages. It flags low-volume fluids on dispensed plates and
        /// in split sources, then adds one warning per distinct fluid message, then runs
        /// CheckStrongWarningsSpecific and refreshes the prompt. A fluid marked NoDispense adds to
        /// neither the plate list nor the message list.
        /// </summary>
        public static void CheckStrongWarnings()
        {
            StrongWarnings.Clear();

            Dictionary<string, List<string>> dict_of_all_fluid_messages = new Dictionary<string, List<string>>();

            var LowVolPlateFluidDispenseIdxs = new List<int>();
            var LowVolSplitFluidDispenseIdxs = new List<int>();

            var dict_PlateNum_each_max_vol = CollectMaxVolumeInfo();
            // Plates are visited by position, and plates flagged DontDispense add nothing.
            for (int plate_index = 0; plate_index < dict_PlateNum_each_max_vol.Count(); plate_index++)
            {
                if (!Globals.CurrentPlates[plate_index].DontDispense) // No warning if currentplate.DontDisp
                {
                    var each_plate_dict = dict_PlateNum_each_max_vol[plate_index];
                    foreach (var each_fluidnum_volume in each_plate_dict)
                    {
                        // A fluid whose maximum volume on a plate is below LOWVOLSPLIT_LIMIT is
                        // recorded once by its dispense index.
                        if (each_fluidnum_volume.Value < LOWVOLSPLIT_LIMIT)
                        {
                            // Find the fluid on the plate from protocol
                            var TheFluid = Globals.CurrentProtocol.FindFluid(each_fluidnum_volume.Key);
                            if (!TheFluid.NoDispense)
                            {
                                Utils.EnsureInList(LowVolPlateFluidDispenseIdxs, TheFluid.DispenseIdx);
                            }
                        }
                    }
                }
            }

            // Groups fluid labels by message text, so fluids sharing one message produce a single
            // warning naming them all.
            foreach (var TheFluid in Globals.CurrentProtocol.Fluids)
            {
                if (TheFluid.HasFluidMessage && !TheFluid.NoDispense)
                {
                    if (dict_of_all_fluid_messages.ContainsKey(TheFluid.GetFluidMessage))
                    {
                        var MoreLabels = dict_of_all_fluid_messages[TheFluid.GetFluidMessage];
                        MoreLabels.Add(TheFluid.Label);
                        dict_of_all_fluid_messages[TheFluid.GetFluidMessage] = MoreLabels;
                    }
                    else
                    {
                        var Labels = new List<string> { TheFluid.Label };
                        dict_of_all_fluid_messages.Add(TheFluid.GetFluidMessage, Labels);
                    }
                }
            }

            // Low Vol in non-dispensed (unconverted) fluid well source labware. Does not consider amt included in dead volume conversions.
            foreach (var eachgroup in GroupedSplits)
            {
                foreach (var splits in eachgroup.AllSplits)
                {
                    foreach (var subsplit in splits.SubSplits)
                    {
                        // Sub splits without a positive dispense volume are skipped, so an unused
                        // source raises no low-volume warning.
                        if (!(subsplit.TotalVolumeDispense <= 0.0))
                        {
                            if (GetSplitStartVolume(subsplit) < LOWVOLSPLIT_LIMIT)
                                Utils.EnsureInList(LowVolSplitFluidDispenseIdxs, subsplit.FluidNumber);
                        }
                    }
                }
            }

            // A fluid already flagged for a plate is removed from the split list, so each fluid
            // appears in at most one of the two warnings.
            foreach (var PlateFluidDispenseIdx in LowVolPlateFluidDispenseIdxs)
                LowVolSplitFluidDispenseIdxs.Remove(PlateFluidDispenseIdx);

            // Plate and Splits just need to consider Fluids, not relationship to Head position/Well
            var SplitFluidsNames = CreateNameList(LowVolSplitFluidDispenseIdxs);
            var PlateFluidsNames = CreateNameList(LowVolPlateFluidDispenseIdxs);

            // Each warning is raised only when its name list is non-null, that is, when it names
            // at least one fluid.
            if (PlateFluidsNames != null || SplitFluidsNames != null)
            {
                var ToSensorFamily = Errors.LowVolPlate;
                var ToSensorFamily2 = Errors.LowVolSplitPlate;
                // A plate warning and a split warning are raised separately, each naming its own
                // low-volume fluids.
                if (PlateFluidsNames != null)
                    AddStrongFamilyWarningWithParameter(LOWVOL_ERRFAMILY, ToSensorFamily,
                        Utils.WellVol2VolString(LOWVOLSPLIT_LIMIT, true, false, true), " – " + PlateFluidsNames + ".");
                if (SplitFluidsNames != null)
                    AddStrongFamilyWarningWithParameter(LOWVOL_ERRFAMILY, ToSensorFamily2,
                        Utils.WellVol2VolString(LOWVOLSPLIT_LIMIT, true, false, true), " – " + SplitFluidsNames + ".");
            }

            // Make strong warnings from all fluid messages.
            foreach (var each_fluid_message in dict_of_all_fluid_messages)
            {
                // The key is the message text itself, which is localized and passed as the warning
                // text, while the labels are joined into the title. For example, fluids labelled A
                // and B that share one message give the title "Fluid Message - A, B.".
                var FirstLabel = each_fluid_message.Key;
                var msg = "";
                for (int i = 0; i < each_fluid_message.Value.Count; i++)
                {
                    msg += each_fluid_message.Value[i].ToString();
                    msg += ", ";
                }
                // Drops the trailing separator left by the loop; the list is never empty because
                // each key was added together with one label.
                msg = msg.Remove(msg.Length - 2);
                msg += ".";

                AddStrongWarningCustomMessage("Fluid Message - " + msg, UILocalization.GetString(FirstLabel, false));
            }

            CheckStrongWarningsSpecific();

            UpdatePromptInfoSpecific(Globals.RunEx.PreEx);
        }

        /// <summary>
        /// Joins the labels of the given fluids in ascending dispense index order, or returns null
        /// for an empty list. The sort is in place, so the caller's list is reordered. With more
        /// than MaxCount entries, only MaxCount - 1 names are shown, followed by a localized etc.
        /// With 8 indices and MaxCount 6, indices 0 to 4 are named and the loop stops at i = 5.
        /// Indices with no fluid are skipped without adding a separator.
        /// </summary>
        private static string CreateNameList(List<int> FluidDispenseIdxs, int MaxCount = 6)
        {
            if (FluidDispenseIdxs.Count < 1)
                return null;

            FluidDispenseIdxs.Sort();
            string Names = null;
            for (int i = 0; i < FluidDispenseIdxs.Count; i++)
            {
                if (FluidDispenseIdxs.Count > MaxCount && i > MaxCount - 2)
                {
                    Names += ", " + UILocalization.GetString("S.Etc");
                    break;
                }
                var TheFluid = FluidFromDispenseIdx(FluidDispenseIdxs[i]);
                if (TheFluid != null)
                {
                    if (Names == null)
                        Names = "";
                    else
                        Names += ", ";
                    Names += TheFluid.Label;
                }
            }
            return Names;
        }

        #region for Cassette bindings

        /// <summary>
        /// These read static run state through the instance, so DesiredCassetteType and
        /// PrimaryCassetteInfo must be set before they are called.
        /// </summary>
        public string DesiredCassetteName() { return DesiredCassetteType.Name; }
        public string PrimaryCassetteInfoId() { return PrimaryCassetteInfo.Idx.ToString(); }

        public string DesiredPlateId() { return DesiredPlateIdx.ToString(); }

        /// <summary>
        /// A row of cassette head status. The constructor copies CellConc from the
        /// Reports.CassetteData entry at cassette_Idx once, while the CC properties below look the
        /// data up again on each read.
        /// </summary>
        public class CassetteHeadStatus
        {
            public int cassette_Idx { get; }
            public HeadStates HeadState { get; }
            public string HeadStateString { get; }
            public string FluidName { get; }
            public Brush FluidBrush { get; }
            public CassetteHeadStatus(HeadStates head_state, string fluid_name, Brush fluid_brush, int cassette_Idx)
            {
                this.cassette_Idx = cassette_Idx;
                HeadState = head_state;
                HeadStateString = head_state.ToString();
                FluidName = fluid_name;
                FluidBrush = fluid_brush;
                CellConc = Reports.CassetteData[cassette_Idx].CellConc;
            }

            /// <summary>
            /// Empty when there are no fit points, a notice below 20 points, otherwise the
            /// concentration rounded to a whole number: 35 points and 1234.6 give "Observed cell
            /// concentration 1235 cells/µL".
            /// </summary>
            public string CC_Concentration_string
            {
                get
                {
                    if (CC_NumFitPoints <= 0)
                        return "";
                    return CC_NumFitPoints < 20 ? "Insufficient data for cell concentration calculation" :
                        "Observed cell concentration " + Math.Round(CC_Concentration).ToString() + " cells/µL";
                }
            }

            public HPD.D100.HW.CCFluidCellConcReportData CellConc { get; set; }
            /// <summary>
            /// Scans for a counted-cell cassette whose first head entry has this cassette index and
            /// returns its concentration, or -1.0 when none matches; CC_NumFitPoints does the same
            /// scan and returns 0 when none matches.
            /// </summary>
            public double CC_Concentration {
                get
                {
                    foreach (var cassette in Reports.CassetteData)
                    {
                        if (cassette.Value.CassetteType.IsCountedCellCassette)
                        {
                            if (cassette.Value.CassetteHeadInfo[0].cassette_Idx == cassette_Idx)
                                return cassette.Value.CellConc.Concentration;
                        }
                    }
                    return -1.0;
                }
            }

            public int CC_NumFitPoints
            {
                get
                {
                    foreach (var cassette in Reports.CassetteData)
                    {
                        if (cassette.Value.CassetteType.IsCountedCellCassette)
                        {
                            if (cassette.Value.CassetteHeadInfo[0].cassette_Idx == cassette_Idx)
                                return cassette.Value.CellConc.NumFitPoints;
                        }
                    }
                    return 0;
                }
            }
        }

        #endregion bindings

        /// <summary>
        /// Split and HeadPlateCount are left at their defaults by the constructor and must be set
        /// by whoever builds the entry.
        /// </summary>
        [DebuggerDisplay("{HeadState} {Split.Fluid.Name}")]
        public class CassetteHeadInfo
        {
            public HeadStates HeadState;
            public Split Split;
            public int HeadPlateCount;

            public CassetteHeadInfo(HeadStates HeadState)
            {
                this.HeadState = HeadState;
            }
        }   // class CassetteHeadInfo

        #endregion Messages
        #region Run/Dispense


        #endregion Run/Dispense
        #region Selection

        private static bool RestartHelpMovie = false;
        private static bool HelpHidden = false;

        #endregion selection
    }
}
