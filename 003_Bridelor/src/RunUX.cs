/*
 * Drives the run screen of a plate dispenser: it prepares and shows the run views, fixes the order
 * in which fluids are dispensed for the run, and turns device dispense status events into well
 * highlights, progress bar changes and visual plate updates. ShowRunUX resets the run state,
 * orders backfill and protocol fluids into RunFluidsByDispenseIdx, then starts a background split
 * calculation. Its callback chain (ShowRunUX_complete_1, then CompleteCalcOfSplits with
 * UpdatePrepAfterSplitCalc, then ShowRunUX_complete_2) validates the run and moves it to Ready.
 * While dispensing, DispenseEventHandler records junk wells passed, and
 * AdjustCurrentSubSplitForPartialDispense uses them to cut the current subsplit down to the wells
 * already done. The bindable properties live on the Singleton instance, which the constructor sets
 * as DataContext of the pre, main and post run views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Collections.ObjectModel;
using HPD;
using static HPD.D100;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Controls.Ribbon;
using Humanizer;
using Dispatcher = System.Windows.Threading.Dispatcher;

namespace Bridelor
{
	public partial class RunUX : PropertyChangedBase
	{
        /// <summary>
        /// Builds a DispensePlate for the current plate and the current split's fluid, adds the
        /// matching subsplits, paints it, installs it with SetDispensePlate and refreshes the plate
        /// progress bar. CurrentSplit, CurrentPlateIdx and CurrentVisualPlate must already be set,
        /// since each is read without a null check.
        /// </summary>
        private static void RunCurrentSubSplitSpecific()
        {
            logger.Debug("Dispensing a subsplit:\n" +
                        "    Plate " + CurrentPlateIdx + "\n" +
                        "    Fluid '" + CurrentSplit.Fluid.Label + "'\n" +
                        "    Cassette " + CurrentSplit.CassetteIdx + "\n" +
                        "    Head " + CurrentSplit.FillHeadIdx + "\n" +
                        "    LoadTime " + CurrentSplit.LoadTime.ToLongTimeString());

            DispensePlate dispense_plate = new DispensePlate(Singleton.CurrentPlate.PlateType, CurrentPlateIdx);
            dispense_plate.SetDispensed(CurrentVisualPlate, CurrentSplit.Fluid.DispenseIdx);
                    
            // A subsplit is added only when both its plate number and its fluid DispenseIdx match,
            // so subsplits of other fluids on the same plate are not added in this loop.
            foreach (SubSplitInfo subsplit in RunSubSplitOrder)
            {
                if (subsplit.SubSplit.PlateNumber == CurrentPlateIdx &&
                    subsplit.Split.Fluid.DispenseIdx == CurrentSplit.Fluid.DispenseIdx)
                {
                    dispense_plate.AddToDispense(subsplit.SubSplit);
                }
            }
            dispense_plate.AddToOther(Singleton.CurrentPlate, CurrentSplit.Fluid);
            dispense_plate.PaintWells(CurrentSplit.Fluid);
            SetDispensePlate(dispense_plate);
            UpdatePlateProgress();
        }

        /// <summary>
        /// Progress is recomputed from the remaining counts rather than advanced, so it matches the
        /// counts even if some status events were missed.
        /// </summary>
        private static void RunCurrentSubSplitSpecific_CompleteSuccessful()
        {
            UpdatePlateProgress();
        }

        /// <summary>
        /// Maximum is the plate's total count and Value is the completed part, total minus
        /// remaining; for example a total of 384 with 100 remaining shows 284 of 384.
        /// </summary>
        private static void UpdatePlateProgress()
        {
            Globals.RunEx.MainEx.SpecEx.PlateProgress.Maximum = TotalPlateProgressCount(CurrentPlateIdx);
            Globals.RunEx.MainEx.SpecEx.PlateProgress.Value = TotalPlateProgressCount(CurrentPlateIdx) - RemainingPlateProgressCount(CurrentPlateIdx);
        }

        // Returns false if no well of the subsplit was dispensed, in which case
        // CurrentSubSplit is left unchanged.
        private static bool AdjustCurrentSubSplitForPartialDispense(HPD.D100.HW.DispenseReportData dispense_data)
        {
            if (Globals.CONSOLE_TRACE)
                Utils.WriteToConsole("TRACE:  AdjustCurrentSubSplitForPartialDispense");

            // Coordinates listed in the report are treated as wells not yet dispensed (see the
            // Contains test below); for example 96 ordered wells with 10 listed gives notDone 10
            // and a base size of 86.
            int notDone = dispense_data.WellCoord.Count;
            int orderTot = CurrentSubSplit.WellsOrdered.Count();

            int wellcount = orderTot - notDone;
            // Each junk well coordinate recorded by DispenseEventHandler adds its count, stored as
            // 1 per coordinate, so the array can also hold junk well entries.
            foreach (int count in Globals.JunkWellCoordsWePassedByDict.Values)
                wellcount += count;

            // When a user defined junk well is in use and the number of recorded junk coordinates
            // equals this subsplit's junk well count, further slots are added to the array size.
            if (Singleton.RunIncludesUserDefinedJunkWell && Globals.JunkWellCoordsWePassedByDict.Values.Count()
                == CurrentSubSplit.WellsJunk.Count())
            {
                wellcount += 1536;
            }

            // If the report lists at least as many wells as were ordered, nothing counts as done:
            // the method returns false and WellsOrdered is left untouched.
            if (notDone >= orderTot)
                return false;

            int countDone = 0;
            // The array is sized to wellcount, which can exceed the number filled below; unfilled
            // slots stay null.
            WellOrderData[] wellsDone = new WellOrderData[wellcount];
            // Walks the ordered wells in their original order and keeps those whose coordinate is
            // not in the report, so the remaining dispense order is preserved.
            for (int idx = 0; idx < CurrentSubSplit.WellsOrdered.Count(); idx++)
            {
                WellOrderData wod = CurrentSubSplit.WellsOrdered[idx];
                if (!dispense_data.WellCoord.Contains(wod.Coord))
                    wellsDone[countDone++] = wod;
            }

            // With a user defined junk well, the oversized array is cut down to the countDone
            // entries filled in above, dropping the default padding slots.
            if (Singleton.RunIncludesUserDefinedJunkWell)
            {
                // The packed array holds exactly the countDone entries filled in above.
                WellOrderData[] wellsDoneWithoutDummy = new WellOrderData[countDone];
                Array.Copy(wellsDone, wellsDoneWithoutDummy, countDone);
                CurrentSubSplit.WellsOrdered = wellsDoneWithoutDummy;
            }
            else
            {
                // Without a user defined junk well the array is stored at its full wellcount
                // length, without trimming to countDone.
                CurrentSubSplit.WellsOrdered = wellsDone;
            }

            return true;
        }

        /// <summary>
        /// Counts the entries of WellsOrdered, so after AdjustCurrentSubSplitForPartialDispense it
        /// reflects the shortened list.
        /// </summary>
        private static int DispenseLocationCount(PlateFluidDataSplit subsplit)
        {
            return subsplit.WellsOrdered.Count();
        }

        private static void RemoveHighlight()
        {
            // Passes row and column -1, outside any plate, to the highlight method.
            Globals.RunEx.MainEx.SpecEx.HighlightDispenseWell(-1, -1);
        }

        /// <summary>
        /// Handles one device dispense status event. The common handler runs for every event; the
        /// rest runs only while a split is running, a visual plate exists and both well coordinates
        /// are non-negative. It then maps the device coordinate to a row and column for the plate
        /// type, highlights that well, keeps the display awake and updates the head status text
        /// before acting on the status code.
        /// </summary>
        private static void DispenseEventHandler(HPD.D100.HW.DispenseStatusChangedEventArgs e)
        {
            RunEx_Main dex = Globals.RunEx.MainEx;
            DispenseStatusChangedHandler_Common(e);

            if (!RunningASplit)
                return;

            if (CurrentVisualPlate == null)
                return;

            int r, c;
            if ( e.WellCoord.X < 0 || e.WellCoord.Y < 0 )
                return;

            Utils.ExtractDeviceRC(e.WellCoord, out r, out c, CurrentVisualPlate.ThePlate.PlateType);
            dex.SpecEx.HighlightDispenseWell(r, c);

            // SetThreadExecutionState with ES_CONTINUOUS and ES_DISPLAY_REQUIRED asks Windows to
            // keep the display on until the state is changed again; calling it on each event
            // renews this for the whole run.
            SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_DISPLAY_REQUIRED);
            
            Singleton.HeadStatusText = UILocalization.GetStringWithParameter("S.Run.Well", Utils.WellCoord(r, c, 0));
            
            if ( Globals.CONSOLE_TRACE )
                Utils.WriteToConsole("TRACE:     DispenseEventHandler status " + e.StatusCode);

            Console.WriteLine("DispenseEventHandler status " + e.StatusCode + " at " + r + ", " + c);

            // track location of junk well given to us by the controller
            if ( e.StatusCode == (int)DispenseState.AwaitingJunkWell )
            {
                if (Singleton.RunIncludesUserDefinedJunkWell )
                {
                    System.Windows.Point well_coords = new System.Windows.Point(e.WellCoord.X, e.WellCoord.Y);

                    // Only the first visit to a junk well coordinate is recorded, with a count of
                    // 1, so repeated AwaitingJunkWell events at the same well do not enlarge the
                    // array built in AdjustCurrentSubSplitForPartialDispense.
                    if (!Globals.JunkWellCoordsWePassedByDict.ContainsKey(well_coords))
                    {
                        Globals.JunkWellCoordsWePassedByDict.Add(well_coords, 1);
                    }
                }
            }

            // Only DispensingFluid events change progress and visual wells; any dispense sets
            // FluidDispensedSincePlateLoad for the loaded plate.
            if (e.StatusCode == (int)DispenseState.DispensingFluid)
            {
                Singleton.FluidDispensedSincePlateLoad = true;

                if ( ! e.IsStartAction )
                {
                    // Progress advances once per arm move to a new coordinate, and start action
                    // events are skipped; two non-start events at the same well in a row add 1,
                    // not 2, to both progress bars.
                    if (Globals.CoordsOfTheArm.X != e.WellCoord.X || Globals.CoordsOfTheArm.Y != e.WellCoord.Y)
                    {
                        Globals.CoordsOfTheArm.X = e.WellCoord.X;
                        Globals.CoordsOfTheArm.Y = e.WellCoord.Y;

                        dex.Progress.Value++;
                        dex.SpecEx.PlateProgress.Value++;
                    }

                    // Any non-zero cell count, quality or volume figure marks the well as cell
                    // dispensed for this plate, row, column and fluid number.
                    if ( e.CCTotalCells > 0 || e.CCTotalQuality > 0 || e.CCTotalVolume > 0.0f )
                    {
                        dex.SpecEx.SetCellDispensed(CurrentPlateIdx, r, c, e.FluidNumber);
                    }
                }

                // This runs for start action events too. Backfill or fake fluids mark the well by
                // class ID, other fluids by fluid ID, both taken from Singleton.CurrentFluid.
                if (CurrentSplit.Fluid.IsBackfillOrFake)
                    CurrentVisualPlate.VisualWells[r, c].SetBackfillDispensed(Singleton.CurrentFluid.ClassID);
                else
                    CurrentVisualPlate.VisualWells[r, c].SetFluidDispensed(Singleton.CurrentFluid.ID);
                                
                dex.SpecEx.SetDispensed(r, c);
            }
        }
    
		// sets up for and shows the prep (before run) view
		// returns true if the function has failed and the try to set up for the Run should be aborted
		private static bool PrepAndShowRunUXSpecific()
		{
			// Stops at the first plate whose PlateType is null, logging and showing the error and
			// returning true; later plates are not checked.
			foreach (Plate plate in Globals.CurrentPlates)
			{
				if (plate.PlateType == null)
				{
					logger.Error("Errors.UnknownPlateType");
					Console.WriteLine("Error Unknown Plate Type");
					Message.ShowError(Errors.UnknownPlateType);
					return true;
				}
			}

			Select.ClearSelection();
			// ensure the mutliplate is updated (selection) so the next step can work
			Globals.MainWindow.TheVisualMultiPlate.ForceSelectionCalcluateNow();
			Globals.MainWindow.TheVisualMultiPlate.WaitForRender(); // do it here to avoid flicker
			return false;
		}

		private static void ExitRunSpecific()
		{
			// Returns the visual plates to normal mode, the reverse of VisualPlatesToRunMode
			// called in ShowRunUX.
			VisualPlatesToNormalMode();
		}

        /// <summary>
        /// Returns one dictionary per plate, at the same index as the plate in
        /// Globals.CurrentPlates, each filled by that plate's GetMaxWellVolumesPerFluid.
        /// </summary>
        private static Dictionary<int, double>[] CollectMaxVolumeInfo()
        {
            int plate_count = Globals.CurrentPlates.Count;
            Dictionary<int, double>[] maxVolDict = new Dictionary<int, double>[plate_count];
            for (int plate_idx = 0; plate_idx < plate_count; plate_idx++)
            {
                maxVolDict[plate_idx] = Globals.CurrentPlates[plate_idx].GetMaxWellVolumesPerFluid();
            }
            return maxVolDict;
        }

        /// <summary>
        /// Takes the volume of the first ordered well, so WellsOrdered must hold at least one
        /// entry; an empty list throws.
        /// </summary>
        static double GetSplitStartVolume( HPD.D100.PlateFluidDataSplit pfds )
        {
            return pfds.WellsOrdered[ 0 ].Volume;
        }

        /// <summary>
        /// Each check is independent, so a run with aqueous fluids, per-fluid shaking and a user
        /// defined junk well gets both warnings.
        /// </summary>
        private static void CheckStrongWarningsSpecific()
        {
            if (Singleton.RunIncludesAqueous && Globals.CurrentProtocol.ShakePerFluid)
            {
                AddStrongWarning(Errors.AqWithFluidShake);
            }
            if (Singleton.RunIncludesUserDefinedJunkWell)
            {
                AddStrongWarning(Errors.UserDefinedJunkWellInDispense);
            }
        }

        static public bool InPreRunState
        {
            // Relies on the RunStates enum order: every state declared before Starting counts
            // as pre-run.
            get { return (int)RunState < (int)RunStates.Starting; }
        }

        /// <summary>
        /// True only in the Dispensing and Waiting states; every other state, including Starting,
        /// counts as not running.
        /// </summary>
        static public bool RunningProtocol
        {
            get { return RunState == RunStates.Dispensing || RunState == RunStates.Waiting; }
        }

        public bool CompleteInfoVisible
        {
            get { return _CompleteInfoVisible; }
            set
            {
                _CompleteInfoVisible = value;
                OnPropertyChanged("CompleteInfoVisible");
            }
        }

        public bool HelpPanelVisible
        {
            // The stored flag is only one of three conditions: setting it true still leaves the
            // panel hidden while global suppression or HelpHidden is on.
            get { return !Globals.SuppressRunHelpPanel && !HelpHidden && _HelpPanelVisible; }
            set
            {
                _HelpPanelVisible = value;
                OnPropertyChanged("HelpPanelVisible");
            }
        }

        /// <summary>
        /// LoadFluids is emptied by ClearPromptInfo each time the run view is shown.
        /// </summary>
        public ObservableCollection<FluidAndField> LoadFluids = new ObservableCollection<FluidAndField>();
        public List<Fluid> FluidsForNotes = new List<Fluid>();
        public List<string> FluidNotes = new List<string>();
        public int LastPromptedFluidIdx = -1;
        public int LastPromptedFluidIdx2 = -1;

        public bool SimulateCassette { get; set; }

        public bool Simulating
        {
            get { return _Simulating; }
            set
            {
                _Simulating = value;
                OnPropertyChanged("Simulating");
            }
        }

        public bool DispenserHasStaticBar
        {
            // While simulating, a static bar is reported present whatever the device reports.
            get { return Simulating || Device.HasStaticBar; }
        }

        public Fluid CurrentFluid
        {
            get { return _CurrentFluid; }
            // FluidName, FluidBrush and FluidTextBrush are computed from _CurrentFluid, so the
            // setter raises change notices for them as well.
            set
            {
                _CurrentFluid = value;
                OnPropertyChanged("CurrentFluid");
                OnPropertyChanged("FluidName");
                OnPropertyChanged("FluidBrush");
                OnPropertyChanged("FluidTextBrush");
            }
        }

        public string FluidName
        {
            // With no current fluid the name is empty and both brushes below are Transparent.
            get { return _CurrentFluid != null ? _CurrentFluid.Name : ""; }
        }

        public System.Windows.Media.Brush FluidBrush
        {
            get { return _CurrentFluid != null ? _CurrentFluid.Brush : System.Windows.Media.Brushes.Transparent; }
        }

        public System.Windows.Media.Brush FluidTextBrush
        {
            get { return _CurrentFluid != null ? _CurrentFluid.TextBrush : System.Windows.Media.Brushes.Transparent; }
        }

        public string HeadStatusText
        {
            get { return _HeadStatusText; }
            set { _HeadStatusText = value; OnPropertyChanged("HeadStatusText"); }
        }

        public string PlateProgressText
        {
            get { return _PlateProgressText; }
            set { _PlateProgressText = value; OnPropertyChanged("PlateProgressText"); }
        }

        public bool LockedMsgVisible
        {
            get { return _LockedMsgVisible; }
            set { _LockedMsgVisible = value; OnPropertyChanged("LockedMsgVisible"); }
        }

        public double SimDelay
        {
            get { return _SimDelay; }
            set { _SimDelay = value; OnPropertyChanged("SimDelay"); }
        }

        public bool PlateIsLoaded
        {
            // A plate counts as loaded only in the ReadyToDispense and Dispensing states.
            get { return PlateState == RunUX.PlateStates.ReadyToDispense || PlateState == RunUX.PlateStates.Dispensing; }
        }

        /// <summary>
        /// Set true by DispenseEventHandler on any DispensingFluid event.
        /// </summary>
        public bool FluidDispensedSincePlateLoad { get; private set; } = false; 

        public Plate CurrentPlate { get; private set; }

        public bool FillingCassette
        {
            get { return _FillingCassette; }
            set { _FillingCassette = value; OnPropertyChanged("FillingCassette"); }
        }

        public bool LoadingCassette
        {
            get { return _LoadingCassette; }
            set { _LoadingCassette = value; OnPropertyChanged("LoadingCassette"); }
        }

        public string CassetteName
        {
            get { return _CassetteName; }
            set { _CassetteName = value; OnPropertyChanged("CassetteName"); }
        }

        public SplitVisual FillingSplitVisual
        {
            get { return _FillingSplitVisual; }
            set { _FillingSplitVisual = value; OnPropertyChanged("FillingSplitVisual"); }
        }

        public int CurrentFillHeadIdx
        {
            get { return _CurrentFillHeadIdx; }
            set { _CurrentFillHeadIdx = value; OnPropertyChanged("CurrentFillHeadIdx"); }
        }

        /// <summary>
        /// -1 means no fill head; the CassetteLocked setter treats any negative value this way.
        /// </summary>
        private int _CurrentFillHeadIdx = -1;

        public int DispenseHead
        {
            get { return _DispenseHead; }
            set { _DispenseHead = value; OnPropertyChanged("DispenseHead"); }
        }

		private int _DispenseHead = -1;

        public ObservableCollection<SplitVisual> PendingSplitVisuals { get; private set; } = new ObservableCollection<SplitVisual>();

        public bool HasAcumen
        {
            get { return _HasAcumen; }
            set { _HasAcumen = value; OnPropertyChanged("HasAcumen"); }
        }

        public bool ShowHighVolOption
        {
            get { return _ShowHighVolOption; }
            set { _ShowHighVolOption = value; OnPropertyChanged("ShowHighVolOption"); }
        }

        public bool PlanUsingHighVolCassettes
        {
            get { return _PlanUsingHighVolCassettes; }
            set
            {
                _PlanUsingHighVolCassettes = value;
                OnPropertyChanged("PlanUsingHighVolCassettes");
            }
        }

        public bool HighVolCassettesRequired
        {
            get { return _HighVolCassettesRequired; }
            set { _HighVolCassettesRequired = value; OnPropertyChanged("HighVolCassettesRequired"); }
        }

        public bool ShowSurfactantFreeCassetteOption
        {
            get { return _ShowSurfactantFreeCassetteOption; }
            set { _ShowSurfactantFreeCassetteOption = value; OnPropertyChanged("ShowSurfactantFreeCassetteOption"); }
        }

        public bool PlanUsingSurfactantFreeCassettes
        {
            get { return _PlanUsingSurfactantFreeCassettes; }
            set
            {
                _PlanUsingSurfactantFreeCassettes = value;
                OnPropertyChanged("PlanUsingSurfactantFreeCassettes");
            }
        }

        public bool ShowHighVolCellOption
        {
            get { return _ShowHighVolCellOption; }
            set { _ShowHighVolCellOption = value; OnPropertyChanged("ShowHighVolCellOption"); }
        }

        public bool PlanUsingHighVolCellCassettes
        {
            get { return _PlanUsingHighVolCellCassettes; }
            set
            {
                _PlanUsingHighVolCellCassettes = value;
                OnPropertyChanged("PlanUsingHighVolCellCassettes");
            }
        }

        public bool HighVolCellCassettesRequired
        {
            get { return _HighVolCellCassettesRequired; }
            set { _HighVolCellCassettesRequired = value; OnPropertyChanged("HighVolCellCassettesRequired"); }
        }

        private static bool HasHighConcFluids
        {
            get { return HighConcDispenseIdxs.Count > 0; }
        }

        public bool RunIncludesAqueous
        {
            get { return _RunIncludesAqueous; }
            set { _RunIncludesAqueous = value; OnPropertyChanged("IncludesAqueous"); }
        }

        public bool RunIncludesUserDefinedJunkWell
        {
            get { return _RunIncludesUserDefinedJunkWell; }
            set { _RunIncludesUserDefinedJunkWell = value; OnPropertyChanged("RunIncludesUserDefinedJunkWell"); }
        }

        public bool RunIncludesNCell
        {
            get { return _RunIncludesNCell; }
            set { _RunIncludesNCell = value; OnPropertyChanged("RunIncludesNCell"); }
        }

        private static bool RunIncludesCells
        {
            get { return RunIncludesCountedCells || RunIncludesBulkCells; }
        }

        public bool LockCassetteVisible
        {
            get { return _LockCassetteVisible; }
            set { _LockCassetteVisible = value; OnPropertyChanged("LockCassetteVisible");  }
        }

        public bool StatusCassetteVisible
        {
            get { return _StatusCassetteVisible; }
            set { _StatusCassetteVisible = value; OnPropertyChanged("StatusCassetteVisible"); }
        }

        private int _CassetteLockedIdx = -1;
        public int CassetteLockedIdx
        {
            get { return _CassetteLockedIdx; }
        }

        public bool CassetteLocked
        {
            get { return _CassetteLocked; }
            // Does nothing if the value is unchanged. Locking while no fill head is current (index
            // below 0) is forced back to false, yet the change notice is still raised. The locked
            // index takes the current fill head index when locked, else -1; locking at head 2
            // gives 2, unlocking gives -1.
            set 
            {
                if (_CassetteLocked == value)
                    return;

                _CassetteLocked = value;
                if (Singleton.CurrentFillHeadIdx < 0)
                {
                    _CassetteLocked = false;
                }
                
                _CassetteLockedIdx = _CassetteLocked ? Singleton.CurrentFillHeadIdx : -1;
                OnPropertyChanged("CassetteLocked");
            }
        }

        // The next head is stopped by the lock if the lock is on and the locked cassette's head index >= the next head index to be dispensed
        public bool IsStoppedByCassetteLock
        {
            get
            {
                if (CurrentSplit == null)
                    return false;

                // With head 2 locked, a next split on head 1 is not stopped (1 < 2), while a split
                // on head 2 or 3 is.
                return Singleton.CassetteLocked && !(CurrentSplit.FillHeadIdx < Singleton.CassetteLockedIdx);
            }
        }

        /// <summary>
        /// Fixed layout sizes; LeftWithAccent is 440 + 36 = 476.
        /// </summary>
        public double UpperHeight { get { return 200; } }
        public double LeftWidth { get { return 440; } }
        public double StatusPlateWidth { get { return 340.0; } }
		public double AccentSize { get { return 36; } }
		public double LeftWithAccent { get { return LeftWidth + AccentSize; } }

		public GridLength UpperHeightGL { get; private set; }
		public Thickness StatusMarginDefault { get; private set; }
		public Thickness PlateLoadMarginT { get; private set; }
		public Thickness CassetteLoadMarginT { get; private set; }
		public Thickness MainMarginDuringCassetteLoad { get; private set; }

		public bool UsePlateLoader
		{
			get
			{
				return _UsePlateLoader;
			}
			set
			{
				_UsePlateLoader = value;
				OnPropertyChanged("UsePlateLoader");
			}
		}
		/// <summary>
		/// Plate states counted as loading or validating; the cassette properties below group
		/// cassette states the same way.
		/// </summary>
		private static bool PlateLoadingOrValidating { get { return PlateState == PlateStates.ReadyToLoad || PlateState == PlateStates.Acknowledged || PlateState == PlateStates.Validating; } }

		private static bool CassetteLoadingOrValidating { get { return CassetteState == CassetteStates.ReadyToLoad || CassetteState == CassetteStates.Acknowledged || CassetteState == CassetteStates.Validating; } }
		private static bool CassetteWaiting { get { return CassetteState == CassetteStates.ReadyToFill || CassetteState == CassetteStates.FillingAndDispensingBlocked || CassetteState == CassetteStates.DispensingLocked; } }

		public RunUX()
		{
			// Builds the layout values once from the fixed sizes: a 200 high upper row, a 340 left
			// status margin, 36 accent margins on top or right, and a 476 left main margin during
			// cassette load.
			UpperHeightGL = new GridLength(UpperHeight);
			StatusMarginDefault = new Thickness(StatusPlateWidth, 0, 0, 0);
			PlateLoadMarginT = new Thickness(0, AccentSize, 0, 0);
			CassetteLoadMarginT = new Thickness(0, 0, AccentSize, 0);
			MainMarginDuringCassetteLoad = new Thickness(LeftWithAccent, 0, 0, 0);

            RunEx_Pre rex_pre = Globals.RunEx.PreEx;
            RunEx_Main rex_main = Globals.RunEx.MainEx;
			RunEx_Post rex_post = Globals.RunEx.PostEx;
			// All three run views share this instance as DataContext, so every property change
			// notice here reaches each of them.
			rex_post.DataContext = rex_main.DataContext = rex_pre.DataContext = this;
		}

		private static void ShowRunUX()
		{
            // Returns early when the run view is already active, so a second call does not reset a
            // run in progress.
            if ( Globals.MainWindow.RunViewIsActive() )
                return;

            RunEx_Pre rex_pre = Globals.RunEx.PreEx;
            RunEx_Main rex_main = Globals.RunEx.MainEx;
            RunEx_Post rex_post = Globals.RunEx.PostEx;

            // Initializing stays true until ShowRunUX_complete_2 passes its checks and sets the
            // Ready state.
            Initializing = true;
            Revision.LockCurrentRevision();
            Reports.IsValid = false;

			BridelorRibbon.UpdateLastRun();
			VisualPlatesToRunMode();
            // redraw mutli plate after hiding the unused dropdown
            Globals.MultiPlate.Redraw(); 
			ShowRunUXSpecific(Globals.RunEx);

            // These must happen before pfds calculated in CalcAllSplits()
			BackfillOrder = Globals.CurrentProtocol.BackfillOrder;

			rex_pre.ExtendedStartPanel.DataContext = Globals.CurrentProtocol;

            rex_main.FilledBtnTB.Text = UILocalization.GetString("S.Run.Filled") + "  (" + UILocalization.GetString("S.Enter") + ")";
            rex_main.AllFilledBtnTB.Text = UILocalization.GetString("S.Run.AllFilled") + "  " + Utils.GestureString(Commands.AllFilledCommand, true);
            rex_main.CassetteLoadedBtnTB.Text = UILocalization.GetString("S.Run.Loaded") + "  " + Utils.GestureString(Commands.CassetteLoadedCommand, true);
            rex_main.PlateLoadedBtnTB.Text = UILocalization.GetString("S.Run.Loaded") + "  " + Utils.GestureString(Commands.PlateLoadedCommand, true);
            if (Globals.ValidatePlateID)
			{
                rex_main.PlateIDPromptBtn.Text = UILocalization.GetString("S.Run.PlateIDPrompt");
                rex_main.PlateLoadedNoIDBtn.Visibility = Visibility.Visible;
			}
			else
			{
                rex_main.PlateIDPromptBtn.Text = UILocalization.GetString("S.Run.PlateIDPrompt") + " " + UILocalization.GetString("S.Run.Optional");
                rex_main.PlateLoadedNoIDBtn.Visibility = Visibility.Collapsed;
			}

            rex_main.PlateHeightBtn.Visibility = Visibility.Visible;
			Device.LEDOff();

			rex_pre.ReportNotes.Text = "";
			rex_pre.StartInfoStack.Children.Clear();

			// In simulation the slider shows the current global delay within a range of 0 to 400,
			// and the device gets the same delay.
			if ( Singleton.Simulating )
			{
				Device.Singleton.SetSimulationDelay(Globals.SimulationDelay);
				rex_main.SimSpeedSlider.Value = Globals.SimulationDelay;
				rex_main.SimSpeedSlider.Minimum = 0;
				rex_main.SimSpeedSlider.Maximum = 400;
                rex_main.SimSpeedPanel.Visibility = Visibility.Visible;
			}
			else
			{
                rex_main.SimSpeedPanel.Visibility = Visibility.Collapsed;
			}

            ClearPromptInfo();
            rex_pre.Show();
			Globals.MainWindow.ShowRunView(true);
			// The RUN_SHOW obscure started here is ended by ShowRunUX_complete_1 on error or by
			// the finally block in ShowRunUX_complete_2.
			Obscure.Begin(OBID.RUN_SHOW, UILocalization.GetString("S.Run.Prep"));

            BackfillFluids.Clear();
            // CreateBackfillFluidForRun receives backfill_dispenseIdx as -1, -2 and so on, and
            // matid from the protocol fluid count upward; with 5 protocol fluids and two backfill
            // classes the pairs are (-1, 5) and (-2, 6).
            int backfill_dispenseIdx = -1;
            int matid = Globals.CurrentProtocol.Fluids.Count;
            foreach( FluidClass cls in FluidClass.ClassList )
            {
                // Active backfill classes get one backfill fluid each, except counted cell
                // classes.
                if( Globals.CurrentProtocol.IsActiveBackfillClass( cls.ID ) && ! cls.IsCountedCells )
                {
 					Fluid backfill_fluid = Fluid.CreateBackfillFluidForRun(backfill_dispenseIdx--, matid++, UILocalization.GetStringWithParameter( "S.Run.BackfillFluidName", FluidClass.ClassAbbr( cls.ID, false, false ) ), Globals.BackfillColor);
                    backfill_fluid.SetClassID(cls.ID);
                    backfill_fluid.NoDispense = Globals.CurrentProtocol.BackfillNoDispense;
                    BackfillFluids.Add( backfill_fluid );
                }
            }

            // DispenseIdx is reassigned contiguously from 0 in run order, replacing the index
            // passed at creation. With 2 backfill fluids and 3 protocol fluids,
            // BackfillOrders.First gives backfill 0 and 1 and fluids 2 to 4; any other order gives
            // fluids 0 to 2 and backfill 3 and 4.
            int dispense_idx = 0;
            RunFluidsByDispenseIdx.Clear();
            if( BackfillFluids.Count > 0 && BackfillOrder == BackfillOrders.First ){
                foreach( Fluid backfill_fluid in BackfillFluids )
                {
 					backfill_fluid.DispenseIdx = dispense_idx++;
                	RunFluidsByDispenseIdx.Add( backfill_fluid );
                }
            }
            foreach( Fluid fluid in Globals.CurrentProtocol.Fluids )
            {
                fluid.DispenseIdx = dispense_idx++;
                RunFluidsByDispenseIdx.Add( fluid );
            }
            if( BackfillFluids.Count > 0 && BackfillOrder != BackfillOrders.First ){
                foreach( Fluid backfill_fluid in BackfillFluids )
                {
 					backfill_fluid.DispenseIdx = dispense_idx++;
                	RunFluidsByDispenseIdx.Add( backfill_fluid );
                }
            }

            // GroupedSplits gets a fresh DispenseGroupInfo for each group index, dropping any data
            // from an earlier run.
            for ( int i = 0; i < RunUX.NUM_GROUPS; i++ )
            {
                GroupedSplits[i] = new DispenseGroupInfo(i);
            }

            // Resets run, plate and cassette state so nothing from a previous run carries into the
            // split calculation.
            RunAborted = false;
            Device.ClearDispenseState();
            CassetteIdx = -1;
            CassetteRunIDs.Clear();
            RunningASplit = false;
            ClearDispenseInfo();

            SetPlateState(PlateStates.Idle);
            LastPlateIdx = DesiredPlateIdx = CurrentPlateIdx = -1;
            DesiredCassetteType = CurrentCassetteType = LastCassetteType = null;
            SetCassetteState(CassetteStates.Idle);
            CurrentCassetteHeadInfo.Clear();

			TotalProgressCCOrAll = 0;
			TotalProgressNonCC = 0;
			RemainingProgressCCOrAll = 0;
			RemainingProgressNonCC = 0;
			// Per-plate progress arrays are sized to the protocol's plate list and indexed by
			// plate index.
			TotalPlateProgressCCOrAll = new int[Globals.CurrentProtocol.PlateList.Count];
			TotalPlateProgressNonCC = new int[Globals.CurrentProtocol.PlateList.Count];
			RemainingPlateProgressCCOrAll = new int[Globals.CurrentProtocol.PlateList.Count];
			RemainingPlateProgressNonCC = new int[Globals.CurrentProtocol.PlateList.Count];

            AutoLoadCassetteMustBeRemoved = false;
            RecalculateSplitsAfterCassette = false;

            if ( Device.HasPlateLoader )
                Singleton.UsePlateLoader = true;
            else
                Singleton.UsePlateLoader = false;

            // High volume planning is turned on each time the view is shown; surfactant free
            // planning follows the protocol only when its feature is enabled.
            Singleton.PlanUsingHighVolCassettes = Singleton.PlanUsingHighVolCellCassettes = true;

            if (Globals.FeatureEnabled("YUKON_SF_CASSETTES"))
            {
                Singleton.PlanUsingSurfactantFreeCassettes = Globals.CurrentProtocol.PrioritizeSurfactantFreeCassettes;
            }
            else
            {
                Singleton.PlanUsingSurfactantFreeCassettes = false;
            }

            // The split calculation runs in the background; ShowRunUX_complete_1 continues the
            // setup with its result.
            BG.Start(BG_Process.CALC_HIGHVOL_SPLITS, null, null, ShowRunUX_complete_1);
        }

        private static void ShowRunUX_complete_1(object unused, object result)
        {
            // An Errors result means the calculation failed: the error is logged and shown, the
            // run is exited and the obscure started in ShowRunUX is ended.
            if (result is Errors)
            {
                Errors errCode = (Errors)result;
                logger.Error("error " + errCode);
                Message.ShowError(errCode);
                ExitRun();
                Obscure.End(OBID.RUN_SHOW);
                return;
            }

            // ShowRunUX_complete_2 travels as the pass-through and is called by
            // UpdatePrepAfterSplitCalc once the split data is ready.
            CompleteCalcOfSplits(new OneParamDelegate(ShowRunUX_complete_2), UpdatePrepAfterSplitCalc);
        }

        private static void UpdatePrepAfterSplitCalc(object PassThrough, object Result)
        {
            // Remaining counts are updated before the totals are saved, then the main progress and
            // strong warnings are refreshed; the callback runs only if PassThrough is a
            // OneParamDelegate.
            OneParamDelegate clientCallback = PassThrough as OneParamDelegate;
            UpdateRemainingProgressCounts();
            SaveTotalProgressCounts();
            UpdateMainProgress();
            CheckStrongWarnings();

            if (clientCallback != null)
                clientCallback(Result);
        }

        private static void ShowRunUX_complete_2(object result)
        {
			RunExperience Rx = Globals.RunEx;

            // Checks run in order (fluid classes, cell feature, plate well limit, device specific
            // check) and the first failure stops setup; the finally block ends the obscure on
            // every path, early returns included.
            try
            {
                // collect plate count and wells
                List<Plate> plate_list;
                int plate_count = RunPlateCountAndWells(out int wellCnt, out plate_list);

                foreach (Fluid fluid in RunFluidsByDispenseIdx)
                {
                    if (!FluidClass.ClassIsValid(fluid.ClassID))
                    {
                        logger.Error("Errors.UnsupportedClass");
                        Message.ShowError(Errors.UnsupportedClass);
                        ExitRun();
                        return;
                    }
                }

                if (RunIncludesCells && !Globals.FeatureEnabled("CELL_DISPENSE"))
                {
                    logger.Error("Errors.UnsupportedProtocol");
                    Message.ShowError(Errors.UnsupportedProtocol);
                    ExitRun();
                    return;
                }

                // A MaxPlateWells of 0 or less skips the limit; with a limit of 384, a run with
                // 400 wells is refused.
                if (Device.MaxPlateWells > 0 && wellCnt > Device.MaxPlateWells)
                {
                    logger.Warn("Errors.DevicePlateWells");
                    Message.ShowErrorWithParameter(Errors.DevicePlateWells, Device.MaxPlateWells);
                    ExitRun();
                    return;
                }

                bool failed = ShowRunUXSpecificCheck(Rx);

                // On a failed specific check the method returns without ExitRun here, and
                // Initializing stays true.
                if (failed)
                    return;

                Initializing = false;
                SetRunState(RunStates.Ready);
            }
			finally
			{
                Obscure.End(OBID.RUN_SHOW);
			}
		}

        private static void ClearPromptInfo()
        {
            // Empties the start info panel and the load fluids list shown before the run.
            Globals.RunEx.PreEx.StartInfoStack.Children.Clear();
            Singleton.LoadFluids.Clear();
        }
    }
}
