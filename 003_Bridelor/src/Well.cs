using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Xml.XPath;

namespace Bridelor {
	[DebuggerDisplay("({Row},{Col})  {Fluids.FluidCount} fluids")]
	public partial class Well : PropertyChangedBase {
		/// <summary>
		/// Smallest backfill volume in nanolitres.
		/// </summary>
		public const double MIN_BACKFILL_NL = 1.0;
		private static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");
		/// <summary>
		/// COUNT must stay last, because it sizes the Warnings array and bounds the loop in
		/// HasWarning; add new warnings above it.
		/// </summary>
		public enum WellWarnings : int { 
			AboveDMSOLimit = 0,
			AboveStockConc,
			NoVolForConc,
			BelowMinVol,
			VolLimited,
			PctBackfillLimited,
			CannotIterate,
			PCRMultiSample,
			PCRDupReporter,
			COUNT, };
		
		//---------------------
		// MEMBER VARIABLES
		//---------------------			
		
		public List<int> MetaDataIDs = null;		// Metadata associated with well
													// using List because could have more than one record for a well, e.g., PCR task
		
		private int ParseFluidID;					// Fluid ID during XML parsing
		private bool ParseError;					// Set to true by any method to indicate parsing failure

		private bool _JunkWell = false;				// Flag for wells that don't hold valid data, only used in some protocols with RDG
		private bool _Locked = false;				// Well is locked, random group methods don't change
		
		public Protocol ParentProtocol { get; private set; }		// Protocol this well belongs to
		public Plate ParentPlate { get; private set; }				// Plate this well belongs to
		
		public int Row { get; private set; }		// Row this well is in
		public int Col { get; private set; }		// Column this well is in

		public WellFluidsDictionary Fluids = new WellFluidsDictionary();			// Fluids and backfill added to this well
		
		/// <summary>
		/// Indexed by casting WellWarnings to int; each flag is set only through SetWarningValue,
		/// so the UI is notified only when a flag really changes.
		/// </summary>
		public bool[] Warnings = new bool[(int)WellWarnings.COUNT];				// Warnings that indicate problems during or after dispense calculation

		
		
		//---------------------
		// CUSTOM BUBBLING ROUTINES
		//---------------------


		/// <summary>
		/// Call PropertyChanged for the current location wherever the well is viewed, WIP vs Randomized side
		/// </summary>
		private void SendPropertyChangedToCurrentLocation(string propertyName) {
			// Events go to EventWell, which may be the randomized well standing at this location,
			// so the side being viewed redraws.
			EventWell.OnPropertyChanged(propertyName);
		}
		
		
		
		/// <summary>
		/// Send the bubbles and events from whatever changed
		/// </summary>
		/// <remarks>Should be singular in effect when the well is updated on screen</remarks>
		private void SendBubblesAndEvents(bool ForceFluidsEvent=false) {
			// Bail out before GetChangeListsAndClear, so during loading the change lists are left
			// uncleared and nothing is bubbled to the plate.
			if (ParentProtocol.IsLoading) return;       // Don't send the bubbles during loading, changed flags are discarded anyway, but saves a number of steps

			List<int> FluidChanges;
			List<int> VolumeChanges;
			List<int> BackfillChanges;
			
			// The three lists are taken and cleared in one call, so each change is reported once;
			// a second call with no edits in between sends nothing unless ForceFluidsEvent is set.
			Fluids.GetChangeListsAndClear(out FluidChanges, out VolumeChanges, out BackfillChanges);
			
			// The non-short-circuit | still gives the right result here because both sides are
			// plain bools with no side effects.
			if ((FluidChanges.Count>0 || VolumeChanges.Count>0) | ForceFluidsEvent)
				SendPropertyChangedToCurrentLocation("Fluids");		// A well constituent changed
			
			if (BackfillChanges.Count>0)
				SendPropertyChangedToCurrentLocation("Backfill");	// Need to update well colors re random groups
			
			
			// Bubble the changes up to the Plate
			if (FluidChanges.Count>0)
				ParentPlate.VolumeOrValueChanged_bubble(FluidChanges, Row, Col);
			// Volume changes go to the plate as backfill volume changes, since any volume change
			// shifts the backfill needed to fill the well.
			if (VolumeChanges.Count>0)
				ParentPlate.BackfillVolumeChanged_bubble(VolumeChanges, Row, Col);
			if (BackfillChanges.Count>0)
				ParentPlate.BackfillChanged_bubble(BackfillChanges, Row, Col);
			
			
		}
		
		
		
		
		/// <summary>
		/// A generic event to tell the UI to redraw the well
		/// </summary>
		public void ForceRedraw() {
			SendPropertyChangedToCurrentLocation("Redraw");
		}
		
		
		
		
		//---------------------
		// NON-UI CODE
		//---------------------
		
		
		/// <summary>
		/// Constructor
		/// </summary>
		public Well(Plate ParentPlate, int R, int C) {
			// The protocol is taken from the plate, so ParentPlate must already have its
			// ParentProtocol set when the well is built.
			ParentProtocol = ParentPlate.ParentProtocol;
			this.ParentPlate = ParentPlate;
			
			Row = R;
			Col = C;
		}
		
		
		
		/// <summary>
		/// Returns fluid data for given fluid ID, throws error if doesn't exist
		/// </summary>
		public FluidData GetFluidData(int FluidID) {
			return Fluids.GetFluidData(FluidID);
		}
		
		
		
		/// <summary>
		/// Returns fluid data for given fluid ID when exists, null if doesn't
		/// </summary>
		public bool TryGetFluidData(int FluidID, out FluidData Data) {
			return Fluids.TryGetFluidData(FluidID, out Data);
		}
		
		
		
		
		/// <summary>
		/// Return current total volume of given fluid in the well. 0 if fluid isn't in the well.
		/// </summary>
		public double GetVolume(int FluidID) {
			return Fluids.GetFluidData(FluidID).Volume;
		}
		
		
		/// <summary>
		/// Return current concentration of given fluid in the well. 0 if fluid isn't in the well.
		/// </summary>
		public double GetConcentrationOrCount(int FluidID) {
			return Fluids.GetFluidData(FluidID).ConcentrationOrCount;
		}
		
		
		/// <summary>
		/// Return the concentration or volume of the given fluid, as appropriate for the current
		/// dispense mode for the fluid.  In cell class wells, will return a cell count value.
		/// 0 when the fluid is not in the well.
		/// </summary>
		public double GetValueForMode(Fluid Fluid) {
			return Fluids.GetFluidData(Fluid.ID).GetValueForMode(Fluid.IsDispensedByVolume);
		}
		
		
		/// <summary>
		/// Returns a tuple containing the value (as GetValueForMode() above), the actual volume dispense,
		/// and an int containing the cell count value when the fluid is a cell fluid on a cell plate, 0 otherwise.
		/// </summary>
		public (double Value, double Volume, int CellCount) GetValueAndVolumeForMode(int FluidID) {
			// A fluid unknown to the protocol yields all zeros instead of throwing.
			Fluid f = ParentProtocol.FindFluid(FluidID);

			if (f == null) {
				return (0.0, 0.0, 0);
			}
			
			FluidData fd = Fluids.GetFluidData(FluidID);
			double val = fd.GetValueForMode(f.IsDispensedByVolume);
			int ccval = 0;
			
			// The cell count is the value truncated toward zero, e.g. 12.9 becomes 12; it stays 0
			// for fluids that are not cell class.
			if (f.IsCellClass) ccval = (int)val;
			
			return (val, fd.Volume, ccval);
		}
		
		
		
		
		
		/// <summary>
		/// Add a fluid to a well.  Must recalculate the dispense volumes for all fluids and backfill.
		/// 0 means remove fluid.
		/// </summary>
		public void SetValue(Fluid Fluid, double NewValue, bool JustThisFluid=false, bool IsJunkWell=false) {
			// Check for related fluads unless the caller requests just one
			if (!JustThisFluid) {
				// If the fluid has one ore more "related fluids" remove them
				foreach (int RelatedID in Fluid.RelatedFluidIDs) {
					// Each related fluid that is removed saves its own undo snapshot before the
					// removal.
					if (Fluids.HasFluid(RelatedID)) {
						UndoRedo.SaveWellData(this);
						// Related fluids are removed without iterating; the
						// SetNewFluidValueAndIterate call below does the recalculation for the
						// whole well.
						Fluids.RemoveFluidValueONLY(this, RelatedID);
					}
				}
			}
			
			// Bail if old value is 0, and new value is 0 as well -- no changes
			if (!Fluids.HasFluid(Fluid.ID) && NewValue == 0 && !IsJunkWell) return;
			
			// The undo snapshot has to be saved before the data is changed, or undo would restore
			// the new state.
			UndoRedo.SaveWellData(this);
			Fluids.SetNewFluidValueAndIterate(this, Fluid.ID, NewValue, Fluid.IsDispensedByVolume, IsJunkWell);
			SendBubblesAndEvents(false);
		}
		
		
		
		
		
		/// <summary>
		/// Remove all fluids from the well.
		/// </summary>
		public void RemoveAllFluids() {
			if (Fluids.FluidCount < 1) return;
			UndoRedo.SaveWellData(this);
			Fluids.RemoveAllFluidsAndIterate(this);
			// Metadata belongs to the fluids it describes, so it is dropped along with them.
			MetaDataIDs = null;
			SendBubblesAndEvents(false);
		}
		
		
		
		
		/// <summary>
		/// Remove all cells from the well.
		/// </summary>
		public void RemoveAllCells() {
			if (Fluids.FluidCount < 1) return;
			UndoRedo.SaveWellData(this);
			Fluids.RemoveAllCellsAndIterate(this);
			MetaDataIDs = null;
			SendBubblesAndEvents(false);
		}
		
		
		
		/// <summary>
		/// One of the assay-level volumes changed, DMSO/Backfill, so just iterate the concentrations into existing final volumes.
		/// </summary>
		public void AssayVolumeChanged() {
			Fluids.CalcAndIterate(this);
			SendBubblesAndEvents(false);
		}
		
		
		
		
		/// <summary>
		/// Return list of fluid ID's in the well
		/// </summary>
		public List<int> GetFluidIDs() {
			return Fluids.GetFluidIDs();
		}
		
		
		
		
		/// <summary>
		/// True if well contains a non-zero amount of the given fluid ID
		/// </summary>
		public bool HasFluid(int FluidID) {
			return Fluids.HasFluid(FluidID);
		}
		
		
		
		
		/// <summary>
		/// True if well contains the given fluid, or it's designated as related to a fluid present here
		/// </summary>
		public bool HasFluidOrRelated(Fluid f) {
			if (Fluids.HasFluid(f.ID)) return true;
			foreach (int RelatedID in f.RelatedFluidIDs)
				if (Fluids.HasFluid(RelatedID)) return true;
			return false;
		}
		
		
		
		
		/// <summary>
		/// Number of fluids found in the well
		/// </summary>
		public int FluidCount { get { return Fluids.FluidCount; } }
		
		
		
		/// <summary>
		/// Number of cell fluids found in the well
		/// </summary>
		public int CellFluidCount { get { return Fluids.CellFluidCount; } }
		
		
		
		/// <summary>
		/// Number of classes (variations of fluid count) in the well
		/// </summary>
		public int ClassCount { get { return Fluids.ClassCount; } }
		
		
		
		
		/// <summary>
		/// True if the well contains any fluid
		/// </summary>
		public bool HasAnyFluid { get { return FluidCount > 0; } }
		
		
		
		
		/// <summary>
		/// Returns a copy of the internal fluid data list, which could be useful in ordering list as done to create reports
		/// </summary>
		public List<FluidData> GetFluidDataCopy() {
			return Fluids.GetFluidDataCopy();
		}
		
		
		
		
		/// <summary>
		/// Get a list of the fluids present in this well in plate mapped order
		/// </summary>
		public List<FluidData> GetSortedFluidDataCopy()
		{
			List<FluidData> l = Fluids.GetFluidDataCopy();
			// Plate map order is the fluid's index in the protocol list; fluids not found there
			// sort by whatever FindFluidIdx returns for them.
			l.Sort(OrderFluidData);
			return l;
		}
		
		
		/// <summary>
		/// Comparison function for sorting Fluid Data list in plate map order
		/// </summary>
		private int OrderFluidData(FluidData fd1, FluidData fd2) {
			int iFluidIdx1 = ParentProtocol.FindFluidIdx(fd1.FluidID);
			int iFluidIdx2 = ParentProtocol.FindFluidIdx(fd2.FluidID);
			return iFluidIdx1.CompareTo(iFluidIdx2);
		}
		
		
		
		
		
		
		/// <summary>
		/// Test if new fluid values for the given fluids affect any wells for updating display
		/// </summary>
		public void NewFluidMaxWellValues(List<int> WhichFluids) {
			foreach (int FluidID in WhichFluids) {
				if (HasFluid(FluidID)) {
					// One matching fluid is enough to force a redraw; this return skips the change
					// bubbling below.
					SendPropertyChangedToCurrentLocation("Redraw");
					return;
				}
			}
			SendBubblesAndEvents(false);
		}
		
		
		
		
		/// <summary>
		/// Changed well overrides back to automatic
		/// </summary>
		public void RemoveAllOverrides() {
			Fluids.RemoveAllOverridesAndIterate(this);
			SendBubblesAndEvents(false);
		
		}
		
		
		/// <summary>
		/// One of the stock fluid properties changed, so recalc at this location since the fluid is present.
		/// </summary>
		public void StockFluidChanged(Fluid f, Fluid.FluidChanges StockFluidChange) {
			bool force = false;
			
			// Bail if fluid is not present in this well
			if (!Fluids.HasFluid(f.ID)) return;
			
			// Concentration and Class changes save undo, NoDispense only recalculates, and Color
			// only forces a Fluids event; any other change just sends whatever changes are
			// pending.
			switch (StockFluidChange) {
			case Fluid.FluidChanges.Concentration:
			case Fluid.FluidChanges.Class:
				UndoRedo.SaveWellData(this);
				Fluids.CalcAndIterate(this);
				break;
			
			case Fluid.FluidChanges.NoDispense:
				Fluids.CalcAndIterate(this);
				break;
			
			case Fluid.FluidChanges.Color:
				force = true;
				break;
			}
			SendBubblesAndEvents(force);
		}
		
		
		
		
		/// <summary>
		/// True if this well has fluids assigned to or backfilled with the given group ID
		/// </summary>
		public bool InBackfillGroup(int BackfillID) {
			return Fluids.InBackfillGroup(BackfillID);
		}
		
		
		/// <summary>
		/// True if this well has backfill of any kind
		/// </summary>
		public bool HasBackfill() {
			return Fluids.HasBackfill();
		}
		
		
		/// <summary>
		/// Return the backfill data for the class associated with the given fluid
		/// </summary>
		public ClassData GetClassData(int ClassID) {
			return Fluids.GetClassDataForClass(ClassID);
		}
		
		
		/// <summary>
		/// Return the backfilled volume for the class associated with the given fluid, 0 if none
		/// </summary>
		public double GetBackfillVolumeForClass(int ClassID) {
			return Fluids.GetClassDataForClass(ClassID).BackfillVolume;
		}
		
		
		/// <summary>
		/// Return the backfilled volume for the class with the given group ID, 0 if none
		/// </summary>
		public double GetBackfillVolumeForGroup(int BackfillID) {
			return Fluids.GetClassDataForBackfill(BackfillID).BackfillVolume;
		}
		
		
		/// <summary>
		/// Return the sum class volume for the given backfill group, or 0 if none
		/// </summary>
		public double GetClassVolumeForGroup(int BackfillID) {
			return Fluids.GetClassDataForBackfill(BackfillID).ClassVolume;
		}
		
		
		/// <summary>
		/// Return the Calc Against value for the given backfill group, null if empty
		/// </summary>
		public double? GetCalcAgainstVolumeForGroup(int BackfillID) {
			return Fluids.GetCalcAgainstVolumeForBackfill(BackfillID);
		}
		
		
		/// <summary>
		/// Add a Backfill group to this well.  Returns false if there wasn't enough free volume to add the backfill.
		/// </summary>
		public bool AddBackfill(BackfillGroup bg, bool JustCheck=false) {
			// With JustCheck set there is no undo and no events, so the call only reports whether
			// the backfill would fit.
			if (!JustCheck) UndoRedo.SaveWellData(this);
			bool FreeVolumeFlag = Fluids.AddBackfillAndIterate(this, bg, JustCheck);
			if (!JustCheck) SendBubblesAndEvents(false);
			return FreeVolumeFlag;
		}
		
		
		
		
		/// <summary>
		/// Change a well's override volume, or clear it with -1
		/// </summary>
		public void OverrideVolume(int FluidID, double OverrideVol) {
			Fluids.OverrideFluidVolumeAndIterate(this, FluidID, OverrideVol);
			SendBubblesAndEvents(false);
		}
		
		
		
		
		/// <summary>
		/// Maximum Well Values, or Maximum Backfill CalcAgainst has changed for one or more random group of wells
		/// </summary>
		public void NewMaxCalcAgainstVolumeForBackfill(List<int> WhichBackfillGroups) {
			foreach (int BGID in WhichBackfillGroups) {
				// A recalculation runs once for each matching group, so a well in several listed
				// groups is recalculated more than once.
				if (InBackfillGroup(BGID)) Fluids.CalcAndIterate(this);
			}
			SendBubblesAndEvents(false);
		}
		
		
		
		
		/// <summary>
		/// Return backfill groups found in this wells ordered by group #
		/// </summary>
		public List<int> GetSortedBackfillIDs() {
			return Fluids.GetSortedBackfillIDs();
		}
		
		
		
		
		/// <summary>
		/// Remove all backfill.  Recalc assay fluids.
		/// </summary>
		public void RemoveAllBackfill() {
			if (!Fluids.HasBackfill()) return;
			UndoRedo.SaveWellData(this);
			Fluids.ClearAllBackfillAndIterate(this);
			SendBubblesAndEvents(false);
		}
		
		
		
		
		/// <summary>
		/// Replace the fluid and backfill data for what's here with that from the given source well
		/// </summary>
		public void ReplaceFluidsAndBackfill(Well SourceWell, bool ReplaceLocked) {
			List<FluidData> frl = SourceWell.GetFluidDataCopy();
			List<ClassData> cdl = SourceWell.GetClassDataCopy();
			Fluids.ReplaceDataLists(this, frl, cdl);
			// Lock state is copied only on request; otherwise this well keeps its own lock.
			if (ReplaceLocked) Locked = SourceWell.Locked;
			SendBubblesAndEvents(false);
		}
		
		
		/// <summary>
		/// Return a copy of the class data for this well
		/// </summary>
		public List<ClassData> GetClassDataCopy() {
			return Fluids.GetClassDataCopy();
		}
		
		
		/// <summary>
		/// Do a manual iteration to try to correct bad volumes (should occur automatically as volumes are added)
		/// </summary>
		public void ReCalculateAfterBulkWellChanges() {
			Fluids.CalcAndIterate(this);
			SendBubblesAndEvents(false);
		}
		
		
		/// <summary>
		/// Condense any metadata associated with this well into a single line for displaying on the well
		/// </summary>
		public string MetaString() {
			List<Meta> MetaList = Meta.MetaDataList(ParentProtocol, MetaDataIDs);
			
			foreach (Meta m in MetaList) {
				// The group is shown one-based, so internal group 0 is shown as group 1.
				if (m is MetaPCRGroup g) return UILocalization.GetStringWithParameter("S.PCR.GroupLabel", g.Group + 1, false);
				if (m is MetaPCRTask t) {
					// An Undefined task adds no label, so the search goes on to the next metadata
					// record.
					if (t.Task != PCRTasks.Undefined) return UILocalization.GetString("S.PCR." + t.Task.ToString(), false);
				}
				
			}
			return null; 
		}
		
		
		
		/// <summary>
		/// Condense any metadata warnings into a single line for displaying on the well
		/// </summary>
		[SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
		public string MetaErrorString() {
			if (MetaDataIDs is null) return null;
			
			return null;
		}
		
		
		
		/// <summary>
		/// Set a dispense warning, and update the well border or strip color if anything changed
		/// </summary>
		private void SetWarningValue(Well.WellWarnings Warning, bool NewValue) {
			int idx = (int)Warning;
			// Writing an unchanged value sends no event, and warnings are never bubbled to the
			// plate.
			if (Warnings[idx] != NewValue) {     // If value changed, set it and notif
				Warnings[idx] = NewValue;
				SendPropertyChangedToCurrentLocation("Warning");     // Don't bubble to plate, just send only to the border or strip color
			}
		}
		
		
		
		/// <summary>
		/// True if any dispense warning is found 
		/// </summary>
		public bool HasWarning {
			get {
				for (int wn = 0; wn < (int)Well.WellWarnings.COUNT; wn++)
					if (Warnings[wn]) return true;
				return false;
			}
		}
		
		
		
		/// <summary>
		/// If true, then we have exceeded the DMSO volume limit in this well
		/// </summary>
		public bool AboveDMSOLimit {
			get { return Warnings[(int)Well.WellWarnings.AboveDMSOLimit]; }
			set { SetWarningValue(Well.WellWarnings.AboveDMSOLimit, value); }
		}
		
		
		/// <summary>
		/// If true, then we have exceeded a concentration above a stock fluid concentration defined in protocol
		/// </summary>
		public bool AboveStockConc {
			get { return Warnings[(int)Well.WellWarnings.AboveStockConc]; }
			set { SetWarningValue(Well.WellWarnings.AboveStockConc, value); }
		}
		
		
		/// <summary>
		/// If true, then user specified an absolute concentration in this well, but it wasn't added due to a dispensing limitation
		/// </summary>
		public bool NoVolForConc {
			get { return Warnings[(int)Well.WellWarnings.NoVolForConc]; }
			set { SetWarningValue(Well.WellWarnings.NoVolForConc, value); }
		}
		
		
		/// <summary>
		/// If true, then user specified a fixed volume or concentration in this well, but it was used up by other higher priority dispenses that left nothing for this one
		/// </summary>
		public bool BelowMinVol {
			get { return Warnings[(int)Well.WellWarnings.BelowMinVol]; }
			set { SetWarningValue(Well.WellWarnings.BelowMinVol, value); }
		}
		
		
		/// <summary>
		/// If true, then the total well volume is too small for all the fixed/concentration dispenses to fit
		/// </summary>
		public bool VolLimited {
			get { return Warnings[(int)Well.WellWarnings.VolLimited]; }
			set { SetWarningValue(Well.WellWarnings.VolLimited, value); }
		}
		
		
		/// <summary>
		/// If true, then the user specified a fraction of the well to be backfilled with a class, but this prevented adequate space for assay fluids or backfill
		/// </summary>
		public bool PctBackfillLimited {
			get { return Warnings[(int)Well.WellWarnings.PctBackfillLimited]; }
			set { SetWarningValue(Well.WellWarnings.PctBackfillLimited, value); }
		}
		
		
		/// <summary>
		/// If true, then the system was unable to balance the concentrations and available well volume--using the max number of iterations and then cutting off
		/// </summary>
		public bool CannotIterate {
			get { return Warnings[(int)Well.WellWarnings.CannotIterate]; }
			set { SetWarningValue(Well.WellWarnings.CannotIterate, value); }
		}
		
		
		/// <summary>
		/// If true, then the well will become multi-sample on dispense, multiple blank wells could be created upstream
		/// </summary>
		public bool PCRMultiSample {
			get { return Warnings[(int)Well.WellWarnings.PCRMultiSample]; }
			set { SetWarningValue(Well.WellWarnings.PCRMultiSample, value); }
		}
		
		
		/// <summary>
		/// If true, then the well will dispense with both a ROX and SYBR probe.  Extra probe won't be dispensed.
		/// </summary>
		public bool PCRDupReporter {
			get { return Warnings[(int)Well.WellWarnings.PCRDupReporter]; }
			set { SetWarningValue(Well.WellWarnings.PCRDupReporter, value); }
		}
		



		/// <summary>
		/// Clear the PCR-related dispense warnings
		/// </summary>
		public void ClearPCRWarnings() {
			PCRMultiSample = PCRDupReporter = false;
		}
		
		
		
		
		/// <summary>
		/// Checks the well for DMSO and returns the volume and total percent if any detected
		/// </summary>
		public bool DMSOVolumeAndPercent(out double Volume, out double Percent) {
			Volume = Fluids.TotalDMSOVolume;
			if (Volume > 0) {
				// The percentage uses the fluid and backfill volume plus the plate assay volume;
				// e.g. 5 nL DMSO in 45 nL plus a 50 nL assay volume is 5/95, about 0.053.
				double Total = Fluids.TotalFluidsAndBackfillVolume + ParentPlate.AssayVolume;
				Percent = Volume / Total;
			}
			else Percent = 0;
			
			return Fluids.HasDMSOFluidOrBackfill;
		}
		
		
		
		
		/// <summary>
		/// Checks the well for Aqueous class and returns the amount in volume
		/// </summary>
		public bool AqueousVolume(out double Volume) {
			Volume = Fluids.TotalAqueousVolume;
			return Fluids.HasAqueousFluidOrBackfill;
		}
		
		
		
		
		
		/// <summary>
		/// Return the total of all fluid volumes and backfill assigned to this well
		/// </summary>
		public double TotalFluidsAndBackfillVolume { get { return Fluids.TotalFluidsAndBackfillVolume; } }
		
		
		
		
		/// <summary>
		/// Test DMSO volume and set error if above the limit.  Assuming that all iteration is done and final volumes are in place.
		/// </summary>
		public void DMSOLimitCheck() {
			if (Fluids.TotalDMSOVolume > 0) {
				double Total = Fluids.TotalFluidsAndBackfillVolume + ParentPlate.AssayVolume;	// Total well volume, including volume dispensed from active portion of well
				// Rounding to 13 digits keeps float noise from tipping a value that sits exactly
				// at the limit over it.
				AboveDMSOLimit = Utils.Round(Fluids.TotalDMSOVolume / Total, 13) > ParentPlate.DMSOLimitForComparison;          // Exceeded if greater than, rounding about 14 digits-ish for FPE
			}
			else AboveDMSOLimit = false;		// No DMSO
		}
		
		
		
		/// <summary>
		/// Just an event in case we need to do something re DMSO limit set or changed, DMSO limit not set yet at well level
		/// </summary>
		public void DMSOLimitChanged() {
			DMSOLimitCheck();
		}
		
		
		
		
		/// <summary>
		/// True if this spot in the plate is supposed to skip all dispenses, in which growth wells it comes back as invalid
		/// </summary>
		public bool JunkWell {
			get { return _JunkWell; }
			set {
				// Setting the same value again saves no undo and sends no event; Locked below
				// works the same way.
				if (value == _JunkWell) return;
				UndoRedo.SaveWellData(this);
				_JunkWell = value;
				SendPropertyChangedToCurrentLocation("JunkWell");
			}
		}
		
		
		
		/// <summary>
		/// True if this well is locked to only be dispensed in Protocol.MasterStockPlate for random group selections
		/// </summary>
		public bool Locked {
			get { return _Locked; }
			set {
				if (value == _Locked) return;
				UndoRedo.SaveWellData(this);
				_Locked = value;
				SendPropertyChangedToCurrentLocation("Lock");
			}
		}
		
		
		
		
		/// <summary>
		/// WIP well showing this randomized well in the UI by user request.  Could be null if not set,
		/// could also be a link back to the randomized well, indirectly, which would be a mistake in the 
		/// program and shouldn't be allowed.
		/// </summary>
		public Well RandomizedWellAtThisLocation {
			get { return _RandomizedWellAtThisLocation; }
			set {
				// Bail if values are same
				if (ReferenceEquals(value, _RandomizedWellAtThisLocation)) return;
				
				// If changing the location well, remove references to this well so it doesn't get stuck
				Well OldLocationWell = _RandomizedWellAtThisLocation;
				// The old well's back link is cleared only if it still points here, so a link it
				// has since taken to another well is kept.
				if (OldLocationWell is not null && ReferenceEquals(OldLocationWell.MyRandomizedLocationWell, this))
					OldLocationWell.MyRandomizedLocationWell = null;
				
				// Set the well and properly link it to the new randomized well
				_RandomizedWellAtThisLocation = value;
				// The back link keeps both sides paired, and EventWell reads it to route events.
				if (_RandomizedWellAtThisLocation is not null) _RandomizedWellAtThisLocation.MyRandomizedLocationWell = this;
				
				ParentPlate.RandomizeChanged_bubble();
				
				if (OldLocationWell is not null) OldLocationWell.OnPropertyChanged("Randomize");
				if (MyRandomizedLocationWell is not null) MyRandomizedLocationWell.OnPropertyChanged("Randomize");
				OnPropertyChanged("Randomize");

			}
		}
		private Well _RandomizedWellAtThisLocation = null;
		
		
		
		/// <summary>
		/// If this well is the location for a Randomized well, then it sometimes needs a reference to the randomized well.
		/// </summary>
		public Well MyRandomizedLocationWell { get; set; } = null;
		
		
		
		/// <summary>
		/// Return the correct well to send events depending of whether the UI is showing this well (WIP side) or a 
		/// randomized well representing this location.  This allows the UI to reflect the correct backfill group colors
		/// regardless of what side of the screen/plate the user is viewing. 
		/// </summary>
		public Well EventWell {
			get {
				// Events are rerouted only while the randomized side is being viewed and a paired
				// well exists.
				if (Randomize.ViewingRandomized && MyRandomizedLocationWell is not null) return MyRandomizedLocationWell;
				return this;
			}
		}
		
		
		
		/// <summary>
		/// True if this well is a randomized well displayed 
		/// </summary>
		public bool IsRandomized {
			get { return RandomizedWellAtThisLocation is not null; }
		}
		
		
		
		/// <summary>
		/// A well counts as dereferenced once DereferenceAndDisconnect has cleared its plate.
		/// </summary>
		public bool IsDereferenced { get => ParentPlate is null; }
		
		
		/// <summary>
		/// The links are cleared only on this side; the paired well's references back to this one
		/// are left as they are.
		/// </summary>
		public void DereferenceAndDisconnect() {
			_RandomizedWellAtThisLocation = null;
			MyRandomizedLocationWell = null;
			ParentPlate = null;
			ParentProtocol = null;
		}
		
		
	}
}
