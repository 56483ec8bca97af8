using System.Globalization;
using System.Xml;
using System.Xml.XPath;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Resources;
using System.Windows.Input;
using log4net;

namespace Bridelor
{

	/// <summary>
	///   Class for a Plate.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("{Label} {PlateType.Name,nq}")]
	public class Plate : PropertyChangedBase
	{
		const int MAX_WELLS = 4000;

		private int ParsedWellRow;
		private int ParsedWellCol;
		private int ParsedRandomRow;
		private int ParsedRandomCol;
		private bool ParseError;
		private int RandomizedWellCount;
		private string _Name;
		private double _AssayVolume;
		private double _DMSOLimit;
		public string PlateTypeFullID;
		public WellPlate _PlateType;
		private bool _DontShake;
		private bool _Deionize;
		private bool _PromptPlateLoad;
		private bool _DontDispense;
		private bool DirtyRandomize;
		private int DebugID;
		public Guid GUID;
		private Throttle CalculateDelay;

		private List<int> ParsedRandomFrom = new List<int>();
		private List<int> ParsedRandomTo = new List<int>();
		public bool Initializing = true;
		private List<int> ChangedFluidsList = new List<int>();
		public List<string> NonFatalErrors = new List<string>();
		private int _Idx = -1;

		// Values that are calculated and maintained plate-wide
		private PositiveDoubleDictionary TotalVolumes = new PositiveDoubleDictionary();
		private PositiveDoubleDictionary TotalCellCounts = new PositiveDoubleDictionary();
		private PositiveDoubleDictionary MaxWellVolumes = new PositiveDoubleDictionary();
		private PositiveDoubleDictionary MaxWellValues = new PositiveDoubleDictionary();
		private PositiveDoubleDictionary BackfillWellCount = new PositiveDoubleDictionary();
		private PositiveDoubleDictionary MaxCalcAgainstVolumeForBackfill = new PositiveDoubleDictionary();
		private PositiveDoubleDictionary BackfillVolumesForGroups = new PositiveDoubleDictionary();
		private PositiveDoubleDictionary BackfillVolumesForClasses = new PositiveDoubleDictionary();

		// Pending recalculation requests, consumed by DelayedCalculate()
		private List<int> DirtyFluidVolOrValList = new List<int>();
		private List<int> DirtyBackfillList = new List<int>();
		private List<int> DirtyBackfillVolumeList = new List<int>();
		private List<int> DirtyClassBackfillVolumeList = new List<int>();
		/// <summary>
		/// This is a boxed bool, used only as a lock object. DirtyRandomize itself holds the flag.
		/// </summary>
		private object DirtyRandomizeLock = false;

		private static ILog logger = LogManager.GetLogger("Debug");

		public int Idx
		{
			get
			{
				return _Idx;
			}
			set
			{
				_Idx = value;
				OnPropertyChanged("Idx");
				OnPropertyChanged("Label");
				OnPropertyChanged("InfoElement");
				OnPropertyChanged("PlateOfPlatesString");
			}
		}

		public string PlateOfPlatesString
		{
			get
			{
				// Idx is zero-based, so a plate with Idx 0 is shown as plate 1.
				return UILocalization.GetStringWithParameters("S.Main.PlateOfPlates", new object[] { Idx + 1, Globals.CurrentPlates.Count }, false);
			}
		}

		public void RefreshPlateOfPlatesString()
		{
			OnPropertyChanged("PlateOfPlatesString");
		}

		public string Name
		{
			get
			{
				return _Name;
			}
			set
			{
				// Names are trimmed, so values that differ only in surrounding whitespace count as
				// unchanged. A null value would throw here.
				string s = value.Trim();
				if (s == _Name)
				{
					return;
				}
				// Undo points are recorded only after initialization, so parsing and construction
				// do not fill the undo history.
				if (!Initializing)
				{
					UndoRedo.CreatePlateParamsUndoPointAndClose("S.Undo.PlateName", this);
				}
				_Name = s;
				OnPropertyChanged("Name");
				OnPropertyChanged("Label");
				OnPropertyChanged("InfoElement");
			}
		}

		public string Label
		{
			get
			{
				string s = "";
				if (PlateType != null && PlateType.IsCustomPlate())
				{
					if (PlateType.IsSubPlate)
					{
						s = UILocalization.GetStringWithParameter("S.Main.SubPlateLabel", Idx + 1, false);
					}
					else
					{
						s = UILocalization.GetStringWithParameter("S.Main.CustomPlateLabel", Idx + 1, false);
					}
				}
				else
				{
					s = UILocalization.GetStringWithParameter("S.Main.PlateLabel", Idx + 1, false);
				}
				if (!string.IsNullOrEmpty(Name))
				{
					s = s + " – " + Name;
				}
				return s;
			}
		}

		public string RunLabel
		{
			get
			{
				return Label + (string.IsNullOrEmpty(RunID) ? "" : " (" + RunID + ")");
			}
		}

		public string LabelAndType
		{
			get
			{
				string s = Label;
				if (PlateType != null)
				{
					s = s + " (" + PlateTypeFullName + ")";
				}
				return s;
			}
		}

		public double AssayVolume
		{
			get
			{
				return _AssayVolume;
			}
			set
			{
				if (value == _AssayVolume)
				{
					return;
				}
				_AssayVolume = value;
				AssayVolumeChanged();
				OnPropertyChanged("AssayVolume");
				OnPropertyChanged("AssayVolumeString");
				OnPropertyChanged("InfoElement");
				Globals.SendGlobalEvent(GlobalEvents.CurrentPlateAttributeChange, null);
			}
		}

		public string AssayVolumeString
		{
			get
			{
				return Utils.Round(Units.FromDefaultUnits(AssayVolume, Units.LargeVolumeUnit), 13).ToString() + " " + Units.LargeVolumeUnit.Name;
			}
		}

		public double DMSOLimit
		{
			get
			{
				return _DMSOLimit;
			}
			set
			{
				if (value == _DMSOLimit)
				{
					return;
				}
				_DMSOLimit = value;
				DMSOLimitChanged();
				OnPropertyChanged("DMSOLimit");
				OnPropertyChanged("DMSOLimitString");
				OnPropertyChanged("InfoElement");
				Globals.SendGlobalEvent(GlobalEvents.CurrentPlateAttributeChange, null);
			}
		}

		public string DMSOLimitString
		{
			get
			{
				return Utils.Round(DMSOLimit * 100.0, 13).ToString() + "%";
			}
		}

		public double DMSOLimitForComparison
		{
			get
			{
				// Comparisons allow 0.1% above the limit, so rounding does not flag a well that is
				// exactly at the limit. For example, a limit of 0.01 compares against 0.01001.
				return _DMSOLimit * 1.001;
			}
		}

		public ObservableCollection<WellPlate> WellPlates { get; set; }

		public WellPlate PlateType
		{
			get
			{
				return _PlateType;
			}
			set
			{
				if (value == _PlateType)
				{
					return;
				}
				_PlateType = value;
				if (_PlateType == null)
				{
					return;
				}
				PlateTypeFullID = value.FullID;
				Rows = value.Rows;
				Cols = value.Cols;
				// Rows and Cols are already updated to the new type here. AdjustForPlateType
				// relies on that, and it runs only after initialization.
				if (!Initializing)
				{
					AdjustForPlateType();
				}
				OnPropertyChanged("PlateType");
				OnPropertyChanged("InfoElement");
			}
		}

		public ObservableCollection<WellPlate> PlateTypes
		{
			get
			{
				return WellPlate.RebuildValidWellPlates("All");
			}
		}

		public string PlateTypeFullName
		{
			get
			{
				if (PlateType != null)
				{
					return PlateType.FullName;
				}
				return "";
			}
		}

		public bool DontShake
		{
			get
			{
				return _DontShake;
			}
			set
			{
				if (value == _DontShake)
				{
					return;
				}
				_DontShake = value;
				OnPropertyChanged("DontShake");
				OnPropertyChanged("InfoElement");
			}
		}

		public bool Deionize
		{
			get
			{
				return _Deionize;
			}
			set
			{
				if (value == _Deionize)
				{
					return;
				}
				_Deionize = value;
				OnPropertyChanged("Deionize");
				OnPropertyChanged("InfoElement");
			}
		}

		public bool PromptPlateLoad
		{
			get
			{
				return _PromptPlateLoad;
			}
			set
			{
				if (value == _PromptPlateLoad)
				{
					return;
				}
				_PromptPlateLoad = value;
				OnPropertyChanged("PromptPlateLoad");
				OnPropertyChanged("InfoElement");
			}
		}

		public Plate ParentPlate { get; set; }

		public int Rows { get; set; }

		public int Cols { get; set; }

		public int WellQty
		{
			get
			{
				return Rows * Cols;
			}
		}

		public Well[,] Wells { get; set; }

		public bool DontDispense
		{
			get
			{
				return _DontDispense;
			}
			set
			{
				if (value == _DontDispense)
				{
					return;
				}
				if (!Initializing)
				{
					UndoRedo.CreatePlateDispenseFlagUndoPointAndClose("S.Undo.PlateDispense", this);
				}
				_DontDispense = value;
				OnPropertyChanged("DontDispense");
				OnPropertyChanged("InfoElement");
			}
		}

		public FrameworkElement InfoElement
		{
			get
			{
				return MakeInfoElement();
			}
		}

		public FrameworkElement DontDispenseTooltip
		{
			get
			{
				if (DontDispense)
				{
					return Utils.MakeTooltip("S.Main.DispensePlate", "S.Main.DispensePlate.Tip");
				}
				return Utils.MakeTooltip("S.Main.DontDispensePlate", "S.Main.DontDispensePlate.Tip");
			}
		}

		public FrameworkElement FixedDontDispenseTooltip(bool dispense = false)
		{
			if (dispense)
			{
				return Utils.MakeTooltip("S.Main.DispensePlate", "S.Main.DispensePlate.Tip");
			}
			return Utils.MakeTooltip("S.Main.DontDispensePlate", "S.Main.DontDispensePlate.Tip");
		}

		public FrameworkElement DontShakeTooltip
		{
			get
			{
				if (DontShake)
				{
					return Utils.MakeTooltip("S.Main.ShakePlate", "S.Main.ShakePlate.Tip");
				}
				return Utils.MakeTooltip("S.Main.DontShakePlate", "S.Main.DontShakePlate.Tip");
			}
		}

		public FrameworkElement FixedDontShakeTooltip(bool shake = false)
		{
			if (shake)
			{
				return Utils.MakeTooltip("S.Main.ShakePlate", "S.Main.ShakePlate.Tip");
			}
			return Utils.MakeTooltip("S.Main.DontShakePlate", "S.Main.DontShakePlate.Tip");
		}

		public bool IsEmpty
		{
			get
			{
				// The plate counts as empty when the fluid volume, class backfill volume and cell
				// count totals are all zero.
				return !(TotalVolumes.TotalValues > 0.0) && !(GetTotalBackfillVolumeForAllClasses() > 0.0) && !(TotalCellCounts.TotalValues > 0.0);
			}
		}

		public bool HasCountedCells
		{
			get
			{
				return total_desired_cells > 0 && TotalCellCounts.TotalValues > 0.0;
			}
		}

		public bool HasSingleCellsRequested
		{
			get
			{
				return total_single_desired_cell_wells > 0 && TotalCellCounts.TotalValues > 0.0;
			}
		}

		public bool HasOnlyNonSingleCellsRequested
		{
			get
			{
				return has_only_non_single_cells_requested;
			}
		}

		public bool HasBackfill
		{
			get
			{
				return BackfillWellCount.TotalValues > 0.0;
			}
		}

		public bool NotBackfilled
		{
			get
			{
				return !(BackfillWellCount.TotalValues > 0.0);
			}
		}

		public bool HasBackfillVolume
		{
			get
			{
				return GetTotalBackfillVolumeForAllClasses() > 0.0;
			}
		}

		public bool IsRandomized
		{
			get
			{
				return RandomizedWellCount > 0;
			}
		}

		public bool NotRandomized
		{
			get
			{
				return RandomizedWellCount <= 0;
			}
		}

		public int RandomizedCount
		{
			get
			{
				return RandomizedWellCount;
			}
		}

		public bool IsCompletelyEmpty
		{
			get
			{
				return IsEmpty && NotBackfilled && NotRandomized;
			}
		}

		public bool HasJunkWells
		{
			get
			{
				foreach (Well w in Wells)
				{
					if (w.JunkWell)
					{
						return true;
					}
				}
				return false;
			}
		}

		public bool HasLockedWells
		{
			get
			{
				foreach (Well w in Wells)
				{
					if (w.Locked)
					{
						return true;
					}
				}
				return false;
			}
		}

		public int total_desired_wells { get; set; }

		public int total_dispensed_wells { get; set; }

		public int total_desired_cells { get; set; }

		public int total_dispensed_cells { get; set; }

		public int total_desired_cell_wells { get; set; }

		public int total_dispensed_cell_wells { get; set; }

		public bool has_only_non_single_cells_requested { get; set; }

		/// <summary>
		/// Returns -1 when no cell wells were desired, to avoid dividing by zero. For example, 45
		/// of 50 gives 90, truncated.
		/// </summary>
		public int cell_well_success_percent
		{
			get
			{
				if (total_desired_cell_wells == 0)
				{
					return -1;
				}
				return (int)((double)total_dispensed_cell_wells / (double)total_desired_cell_wells * 100.0);
			}
		}

		public int total_single_desired_cell_wells { get; set; }

		public int total_single_dispensed_cell_wells { get; set; }

		public int single_cell_well_success_percent
		{
			get
			{
				if (total_single_desired_cell_wells == 0)
				{
					return -1;
				}
				return (int)((double)total_single_dispensed_cell_wells / (double)total_single_desired_cell_wells * 100.0);
			}
		}

		/*--------------------------------------------------------------------------------------------------
		--  Method:	Plate(ParentProtocol, Idx)
		--
		--  Purpose:	Constructor of a Plate during parsing
		Arguments:	parent protocol and Plate index
		---------------------------------------------------------------------------------------------------*/
		public Plate(Protocol ParentProtocol, int Idx)
		{
			Plate_initialize_common(ParentProtocol, Idx);
		}

		/*--------------------------------------------------------------------------------------------------
		--  Method:	Plate(ParentProtocol, Idx, PlateType)
		--
		--  Purpose:	THE Constructor of a Plate
		Arguments:	The plate index & physical attributes
					Creates the plate and its wells
		---------------------------------------------------------------------------------------------------*/
		public Plate(Protocol ParentProtocol, int Idx, WellPlate PlateType, string PlateTypeID, int Rows, int Cols)
		{
			Plate_initialize_common(ParentProtocol, Idx);
			this.PlateTypeFullID = PlateTypeID;
			// The ID is set before the PlateType setter. That setter replaces the ID when the type
			// is non-null, so a null type keeps the given ID.
			this.PlateType = PlateType;
			// BuildWells runs after PlateType is set. Initializing is still true, so
			// AdjustForPlateType does not run while Wells is null.
			BuildWells(Rows, Cols);
			if (PlateType != null)
			{
				AssayVolume = PlateType.DefaultAssayVolume;
			}
		}

		public Plate(Protocol ParentProtocol, int Idx, WellPlate PlateType)
		{
			Plate_initialize_common(ParentProtocol, Idx);
			this.PlateType = PlateType;
			DontShake = !Globals.DefaultShakePerWell;
			BuildWells(PlateType.Rows, PlateType.Cols);
			AssayVolume = PlateType.DefaultAssayVolume;
		}

		public Plate(Protocol ParentProtocol, Plate ParentPlate, int Idx, WellPlate PlateType)
		{
			Plate_initialize_common(ParentProtocol, Idx);
			this.PlateType = PlateType;
			this.ParentPlate = ParentPlate;
			// Name is still "" at this point from Plate_initialize_common, so a sub-plate is named
			// "<parent> > ".
			Name = ParentPlate.Name + " > " + Name;
			BuildWells(PlateType.Rows, PlateType.Cols);
			AssayVolume = PlateType.DefaultAssayVolume;
			DontShake = !PlateType.EnableShake;
		}

		private void BuildWells(int rows, int cols)
		{
			Rows = rows;
			Cols = cols;
			Wells = new Well[this.Rows, this.Cols];
			for (int r = 0; r < this.Rows; r++)
			{
				for (int c = 0; c < this.Cols; c++)
				{
					Wells[r, c] = new Well(this, r, c);	// each well has pointers to parentProtocol and it's parent plate
				}
			}
		}

		/*--------------------------------------------------------------------------------------------------
		--  Method:	Plate_initialize_common(ParentProtocol, Idx)
		--
		--  Purpose:	Common initialization of a plate. Called from constructors
		Arguments:	The plate index & physical attributes
		---------------------------------------------------------------------------------------------------*/
		private void Plate_initialize_common(Protocol ParentProtocol, int Idx)
		{
			Plate_initialize_pre(ParentProtocol, Idx);
			Plate_initialize_timer();
			// Name is assigned while Initializing is true, so no undo point is created.
			Name = "";
			// The value is stored in picoliters, so 99000 is 99 nanoliters. Constructors that
			// receive a plate type then replace it with the type's default.
			AssayVolume = 99000;  // picoliters = 99 nanoliters
			DMSOLimit = Globals.DefaultDMSOLimit;
			PromptPlateLoad = true;
            Deionize = true;

			WellPlate.RebuildValidWellPlates("All");
			WellPlates = WellPlate.WellPlates;
		}

		//Many objects refer to the plate (binding directly in XAML, etc.) We need to break those references as early as we can in app deletion.
		//Breaking the heavily used references like wells events etc in this routine speeds everything up.
		//We leave behind a few memory leaks. The vastly heavier leak is dereferencing plates still reserved by threads.
		//As of 2017-April-6 that leak persisted even with the helpful changes here.
		public void DereferenceAndDisconnect()
		{
			// The throttle is stopped first, so no pending DelayedCalculate runs against wells
			// that have been disconnected.
			CalculateDelay.DereferenceAndDisconnect();
			for (int r = 0; r < Rows; r++)
			{
				for (int c = 0; c < Cols; c++)
				{
					Wells[r, c].DereferenceAndDisconnect();
				}
			}
			// After this, methods that use ParentProtocol without a null check (AddNonFatalError,
			// MakeInfoElement, DelayedCalculate) will throw.
			ParentProtocol = null;
		}

		/*--------------------------------------------------------------------------------------------------
		--  Method:	ValidatePlateDimensions()
		--
		--  Purpose:	Validate the dimensions of the plate.
		--	Arguments:	none
		--	Returns:	void
		---------------------------------------------------------------------------------------------------*/
		public void ValidatePlateDimensions()
		{
			// Non-positive dimensions are forced to 1 so that BuildWells can still make an array.
			if (Rows < 1 || Cols < 1)
			{
				logger.Error("Invalid plate " + (Idx + 1) + " size: " + Utils.Coord(Rows, Cols));
				AddNonFatalError("Protocol.Warn.PlateSize");
				if (Rows < 1)
				{
					Rows = 1;
				}
				if (Cols < 1)
				{
					Cols = 1;
				}
			}
			// Oversize plates are reported but not shrunk.
			if (WellQty > MAX_WELLS)
			{
				logger.Error("Invalid plate " + (Idx + 1) + " size: " + Utils.Coord(Rows, Cols));
				AddNonFatalError("Protocol.Warn.PlateSize");
			}

			//Is this plate one that already has a plate type on it? If not, make it one.
			if (PlateType == null && PlateTypeFullID == null)
			{
				PlateType = WellPlate.FindWellPlateByRowsCols(Rows, Cols);
				if (PlateType == null)
				{
					// When we print, we want something that isn't otherwise in the list
					PlateTypeFullID = "__" + Rows.ToString() + "_" + Cols.ToString() + "__";
					// Since the ID isn't bad per se, issue a generic warning .
					logger.Warn("Classic plate " + (Idx + 1) + " is unmatched size: " + Utils.Coord(Rows, Cols));
					AddNonFatalError("Protocol.Warn.PlateSizeUnknown");
				}
			}
			else
			{
				//We have this info. Make sure the dimensions we have on the plate match the plate type.
				if (PlateType == null)
				{
					logger.Warn("Unrecognized ID " + PlateTypeFullID + " for plate " + (Idx + 1).ToString());
					AddNonFatalError("Protocol.Warn.PlateIDUnknown");
				}
				else
				{   // is this plate consistent with the XML?
					if (Rows != PlateType.Rows || Cols != PlateType.Cols)
					{
						logger.Warn("Plate " + (Idx + 1) + " size (" + Utils.Coord(Rows, Cols) + ") does not match plate type (" + Utils.Coord(PlateType.Rows, PlateType.Cols) + ")");
						AddNonFatalError("Protocol.Warn.PlateSizeMatch");
						// Setting the plate type to null through the setter would be ignored, so clear the backing field directly:
						_PlateType = null; // keep the plate type ID - we want wrong dimensions
					}
				}
			}
		}

		/*--------------------------------------------------------------------------------------------------
		--  Method:	AddNonFatalError()
		--
		--  Purpose:	Add a non-fatal error to the protocol parse
		Arguments:	string as key to UI translation
		---------------------------------------------------------------------------------------------------*/
		private void AddNonFatalError(string WarningKey)
		{
			ParentProtocol.NonFatalErrors.Add(UILocalization.GetString("S.Plate") + " " + (Idx + 1) + ": " + UILocalization.GetString(WarningKey));
		}

		/*--------------------------------------------------------------------------------------------------
		--  Method:	AssayVolumeChanged()
		--
		--  Purpose:	AssayVolume changed --> Update all wells
		Arguments:
		---------------------------------------------------------------------------------------------------*/
		void AssayVolumeChanged()
		{
			if (Wells == null)
			{
				return;
			}
			for (int r = 0; r < Rows; r++)
			{
				for (int c = 0; c < Cols; c++)
				{
					Wells[r, c].AssayVolumeChanged();
				}
			}
		} // AssayVolumeChanged

		/*--------------------------------------------------------------------------------------------------
		--  Method:	DMSOLimitChanged()
		--
		--  Purpose:	DMSOLimit changed --> Update all wells
		Arguments:
		---------------------------------------------------------------------------------------------------*/
		void DMSOLimitChanged()
		{
			if (Wells == null)
			{
				return;
			}
			for (int r = 0; r < Rows; r++)
			{
				for (int c = 0; c < Cols; c++)
				{
					Wells[r, c].DMSOLimitChanged();
				}
			}
		} // DMSOLimitChanged

		/*--------------------------------------------------------------------------------------------------
		--  Method:	AdjustForPlateType()
		--
		--  Purpose:	Adjust the count of rows and cols to match the PlateType.
		--				Create new wells. Preserve values in square intersecting region.
		---------------------------------------------------------------------------------------------------*/
		void AdjustForPlateType()
		{
			if (Wells == null)
			{
				return;
			}
			Mouse.OverrideCursor = Cursors.Wait;
			// The old dimensions are read from the array itself, because the PlateType setter has
			// already overwritten Rows and Cols.
			int OldRows = Wells.GetUpperBound(0) + 1;
			int OldCols = Wells.GetUpperBound(1) + 1;
			List<Well> ListOfOldWells = new List<Well>();
			Well[,] theWells = new Well[this.Rows, this.Cols];
			int theUsedRows = Math.Min(OldRows, this.Rows);
			int theUsedCols = Math.Min(OldCols, this.Cols);
			for (int r = 0; r < theUsedRows; r++)
			{
				// Array.Copy works on the flattened row-major layout. The offsets use each array's
				// own column count, so each copy moves one row's overlap. For example, a row of an
				// old 8×12 plate copied into a 16×24 plate goes from r*12 to r*24 and copies 12
				// wells.
				Array.Copy(this.Wells, r * OldCols, theWells, r*this.Cols, theUsedCols);
			}

			//Create the unused wells
			for (int r = 0; r < this.Rows; r++)
			{
				for (int c = 0; c < this.Cols; c++)
				{
					// Only cells outside the old bounds need new wells. Overlapping cells keep
					// their existing Well objects.
					if (r >= OldRows || c >= OldCols)
					{
						theWells[r, c] = new Well(this, r, c);
					}
				}
			}
			bool anyThatWereRandomized = false;
			for (int r = 0; r < OldRows; r++)
			{
				for (int c = 0; c < OldCols; c++)
				{
					//Test if any of the wells coordinates are in the old well map but NOT in the new wellmap.
					if (r >= this.Rows || c >= this.Cols)
					{
						Well theWell = Wells[r, c];
						if (theWell.IsRandomized)
						{
							anyThatWereRandomized = true;
						}
					}
				}
			}
			// If any well that is dropped was randomized, every randomization is cleared.
			// Permutation targets could point to wells that no longer exist.
			if (anyThatWereRandomized)
			{
				//Wells outside of the new well map which have been randomized still point to wells within the map,
				//so clear all randomizations in the old well map.
				for (int r = 0; r < OldRows; r++)
				{
					for (int c = 0; c < OldCols; c++)
					{
						Wells[r, c].RandomizedWellAtThisLocation = null;
					}
				}
			}

			// The new array must be in place before the visual plate is replaced and the totals
			// are recalculated, because both read Wells.
			this.Wells = theWells;
			Globals.MultiPlate.ReplaceVisualPlate(Idx);
			Globals.CurrentProtocol.ReCalculateAfterBulkWellChanges(Idx, false);
			foreach (Well w in ListOfOldWells)
			{
				w.DereferenceAndDisconnect();
			}
			Mouse.OverrideCursor = null;
		}	// AdjustForPlateType

		/*--------------------------------------------------------------------------------------------------
		--  Method:	MakeInfoElement()
		--
		--  Purpose:	Make an element to diaplay Plate attributes
		---------------------------------------------------------------------------------------------------*/
		public FrameworkElement MakeInfoElement()
		{
			TextBlock info = new TextBlock();

			string s = "";
			s += "    " + UILocalization.GetStringWithParameter("S.Main.InfoAssayVolume", AssayVolumeString, false);

			if (ParentProtocol.ShowDMSO)
			{
				s += "    " + UILocalization.GetStringWithParameter("S.Main.InfoDMSOLimit", DMSOLimitString, false);
			}

			info.Text = s;
			info.TextTrimming = TextTrimming.WordEllipsis;
			info.HorizontalAlignment = HorizontalAlignment.Left;
			return info;
		} // MakeInfoElement

		/*--------------------------------------------------------------------------------------------------
		--  Method:	VolumeOrValueChanged_bubble()
		--
		--  Queue up a call to DelayedCalculate and give the last one a delay so they can save up and be executed when quiet
		--  r and c are optional arguments that will only be used for debugging information.
		Arguments:
		---------------------------------------------------------------------------------------------------*/

		public void VolumeOrValueChanged_bubble(List<int> FluidIDs, int r = -1, int c = -1)   // buble up request to recalculate volume and value for this changed FluidID
		{
			lock (DirtyFluidVolOrValList)
			{
				foreach (int fid in FluidIDs)
				{
					Utils.EnsureInList(DirtyFluidVolOrValList, fid);
					if (Utils.SpecialDebug("b"))
					{
						Utils.WriteToConsole("Plate:VolumeOrValueChanged_bubble  " + Utils.DebugPlateWellCoord(Idx, r, c) + " FluidID=" + fid);
					}
				}
			}
			CalculateDelay.Trigger();
		} // VolumeOrValueChanged_bubble

		/*--------------------------------------------------------------------------------------------------
		--  Method:	BackfillVolumeChanged_bubble()
		--
		--  Queue up a recalculation of backfill volumes...but wait a while collecting other changes so we don't do the same work multiple times unncessarily
		--  r and c are optional arguments that will only be used for debugging information.
		Arguments:
		---------------------------------------------------------------------------------------------------*/
		public void BackfillVolumeChanged_bubble(List<int> BackfillIDs, int r = -1, int c = -1)   // buble up request to recalculate volume for this changed BackfillID
		{
			lock (DirtyBackfillVolumeList)
			{
				foreach (int bid in BackfillIDs)
				{
					Utils.EnsureInList(DirtyBackfillVolumeList, bid);
					if (Utils.SpecialDebug("b"))
					{
						Utils.WriteToConsole("Plate:BackfillVolumeChanged_bubble  " + Utils.DebugPlateWellCoord(Idx, r, c) + " BackfillID = " + bid);
					}
				}
			}
			CalculateDelay.Trigger();
		} // BackfillVolumeChanged_bubble

		/*--------------------------------------------------------------------------------------------------
		--  Method:	BackfillChanged_bubble()
		--
		--  Queue up a recalculation of backfill well counts...but wait a while collecting other changes so we don't do the same work multiple times unncessarily
		--  r and c are optional arguments that will only be used for debugging information.
		Arguments:
		---------------------------------------------------------------------------------------------------*/
		public void BackfillChanged_bubble(List<int> BackfillIDs, int r = -1, int c = -1)   // buble up request to recalculate well count for changed BackfillID
		{
			lock (DirtyBackfillList)
			{
				foreach (int bid in BackfillIDs)
				{
					Utils.EnsureInList(DirtyBackfillList, bid);
					if (Utils.SpecialDebug("b"))
					{
						Utils.WriteToConsole("Plate:BackfillChanged_bubble  " + Utils.DebugPlateWellCoord(Idx, r, c) + " BackfillID = " + bid);
					}
				}
			}
			CalculateDelay.Trigger();
		} // BackfillChanged_bubble

		/*--------------------------------------------------------------------------------------------------
		--  Method:	RandomizeChanged_bubble()
		--
		--  Queue up a recount of randomized wells...but wait a while collecting other changes so we don't do the same work multiple times unncessarily
		Arguments:
		---------------------------------------------------------------------------------------------------*/

		public void RandomizeChanged_bubble()
		{
			lock (DirtyRandomizeLock)
			{
				DirtyRandomize = true;
			}
			CalculateDelay.Trigger();
		}

		/*--------------------------------------------------------------------------------------------------
		--  Method:	DelayedCalculate()
		--
		--  Perform calculation requests that were queued up by the *_bubble calls above....throttled for time
		Arguments:
		---------------------------------------------------------------------------------------------------*/
		private void DelayedCalculate()
		{
			List<int> fidList = null;   // FluidID list
			List<int> bidList = null;   // BackfillID list
			List<int> bvList = null;    // BackfillVolumeID list
			List<int> cbvList = null;   // ClassBackfillVolumeID list
			bool theDirtyRandomize;

			// Always takes the five locks in this fixed order. Any other code that holds more than
			// one of them must nest them the same way to avoid deadlock.
			lock (DirtyFluidVolOrValList)       // copy the fluidID, backfillID, backfillvolumeID, and randomize ID lists
			{
				lock (DirtyBackfillVolumeList)
				{
					lock (DirtyClassBackfillVolumeList)
					{
						lock (DirtyBackfillList)
						{
							lock (DirtyRandomizeLock)
							{
								// Snapshots and clears each dirty list under its lock. Requests
								// bubbled in during the recalculation land in fresh lists and
								// start another throttled pass.
								fidList = new List<int>(DirtyFluidVolOrValList);
								DirtyFluidVolOrValList.Clear();
								bvList = new List<int>(DirtyBackfillVolumeList);
								DirtyBackfillVolumeList.Clear();
								cbvList = new List<int>(DirtyClassBackfillVolumeList);
								DirtyClassBackfillVolumeList.Clear();
								bidList = new List<int>(DirtyBackfillList);
								DirtyBackfillList.Clear();
								theDirtyRandomize = DirtyRandomize;
								DirtyRandomize = false;
							}
						}
					}
				}
			}

			//RE-CALCULATE ALL WELLS
			double[] TotalVolumeArray = new double[fidList.Count()];
			double[] TotalCellCountArray = new double[fidList.Count()];
			double[] MaxVolumeArray = new double[fidList.Count()];
			double[] MaxValueArray = new double[fidList.Count()];
			double[] TotalBackfillVolumeArray = new double[bvList.Count()];
			int[] TotalBackfillWellCountArray = new int[bidList.Count()];
			double[] TotalCalcAgainstVolumeArray = new double[bidList.Count()];

			int randomizedCount = 0;

			//Traverse the plate once and accumulate everything in the same pass
			for (int r_raster = 0; r_raster < Rows; r_raster++)
			{
				for (int c_raster = 0; c_raster < Cols; c_raster++)
				{
					Well theWell = Wells[r_raster, c_raster];
					for (int f_idx = 0; f_idx < fidList.Count(); f_idx++)
					{
						int theFluidIndex = fidList[f_idx];
						var (theValue, thePerFluidVolume, theCellCount) = theWell.GetValueAndVolumeForMode(theFluidIndex);
						TotalVolumeArray[f_idx] += thePerFluidVolume;
						TotalCellCountArray[f_idx] += theCellCount;

						// Maxima start at 0, so a fluid present nowhere (or only with negative
						// values) records a maximum of 0.
						if (thePerFluidVolume > MaxVolumeArray[f_idx])
						{
							MaxVolumeArray[f_idx] = thePerFluidVolume;
						}
						if (theValue > MaxValueArray[f_idx])
						{
							MaxValueArray[f_idx] = theValue;
						}
					}

					for (int BackfillIndex = 0; BackfillIndex < bvList.Count(); BackfillIndex++)
					{
						int BackfillIndexAsID = bvList[BackfillIndex];
						TotalBackfillVolumeArray[BackfillIndex] += theWell.GetBackfillVolumeForGroup(BackfillIndexAsID);
					}

					for (int BackfillIndex = 0; BackfillIndex < bidList.Count(); BackfillIndex++)
					{
						int BackfillIndexAsID = bidList[BackfillIndex];
						double? v = theWell.GetCalcAgainstVolumeForGroup(BackfillIndexAsID);
						// A null calc-against volume means the well is not in this backfill group.
						// Only wells returning a value are counted.
						if (v != null)
						{
							TotalBackfillWellCountArray[BackfillIndex]++;
							var temp = v;
							if (temp > TotalCalcAgainstVolumeArray[BackfillIndex])
							{
								TotalCalcAgainstVolumeArray[BackfillIndex] = (double)v;
							}
						}
					}
					if (theDirtyRandomize)
					{
						if (theWell.RandomizedWellAtThisLocation != null)
						{
							randomizedCount++;
						}
					}
				}//Col
			}//Row

			//Save the volumes and values for each fluid
			for (int f_idx = 0; f_idx < fidList.Count(); f_idx++)
			{
				int fid = fidList[f_idx];
				bool isNew = false;
				// A non-null result from SetValue is taken as a change and triggers one protocol
				// bubble for the fluid, even when several totals changed.
				if (TotalVolumes.SetValue(fid, TotalVolumeArray[f_idx]) != null)
				{
					isNew = true;
				}

				if (TotalCellCounts.SetValue(fid, TotalCellCountArray[f_idx]) != null)
				{
					isNew = true;
				}

				if (MaxWellVolumes.SetValue(fid, MaxVolumeArray[f_idx]) != null)
				{
					isNew = true;
				}

				if (MaxWellValues.SetValue(fid, MaxValueArray[f_idx]) != null)
				{
					isNew = true;
				}

				if (isNew)
				{
					ParentProtocol.VolumeOrValueChanged_bubble(fid);
				}
			}

			//Save the volumes for each Backfill and mark its class for recalculation
			for (int BackfillIndex = 0; BackfillIndex < bvList.Count(); BackfillIndex++)
			{
				int volumeBackfillID = bvList[BackfillIndex];
				BackfillVolumesForGroups.SetValue(volumeBackfillID, TotalBackfillVolumeArray[BackfillIndex]);
				// Each backfill group whose volume changed puts its class on the class list. This
				// loop must run before the class totals below are summed.
				var bg = ParentProtocol.GetGroup(volumeBackfillID);	//bg is nullable
				if (bg != null)
					Utils.EnsureInList(cbvList, bg.ClassID);
			}

			for (int bindex = 0; bindex < bidList.Count(); bindex++)
			{
				int theBackfillID = bidList[bindex];
				bool isNew = false;
				if (BackfillWellCount.SetValue(theBackfillID, TotalBackfillWellCountArray[bindex]) != null)
				{
					isNew = true;
				}

				if (MaxCalcAgainstVolumeForBackfill.SetValue(theBackfillID, TotalCalcAgainstVolumeArray[bindex]) != null)
				{
					isNew = true;
				}

				if (isNew)
				{
					ParentProtocol.BackfillChanged_bubble(theBackfillID);
				}
			}

			foreach (int cbid in cbvList)
			{
				double theClassBackfillVolume = 0.0;
				// add up all Backfill Volumes in this Class plate-wide
				foreach (KeyValuePair<int, BackfillGroup> kvp in ParentProtocol.BackfillGroups)
				{
					BackfillGroup eachBackFillGroup = kvp.Value;
					if (eachBackFillGroup.ClassID == cbid)
					{
						theClassBackfillVolume = theClassBackfillVolume + BackfillVolumesForGroups.GetValue(eachBackFillGroup.ID);
					}
				}

				BackfillVolumesForClasses.SetValue(cbid, theClassBackfillVolume);
				ParentProtocol.ClassBackfillVolumeChanged_bubble(cbid);
			}

			// The randomized count is stored only when a randomize recount was requested.
			// Otherwise the cached RandomizedWellCount is kept.
			if (theDirtyRandomize == false)
			{
				return;
			}

			RandomizedWellCount = randomizedCount;
			ParentProtocol.RandomizeChanged_bubble();
		} // DelayedCalculate

		/*--------------------------------------------------------------------------------------------------
        --  Method:	DoDelayedCalculateNow()
        --
        --  Allow the immediate call of the delayed calculation.
        Arguments:  void
        ---------------------------------------------------------------------------------------------------*/
		public void DoDelayedCalculateNow()
		{
			DelayedCalculate();
		} // DoDelayedCalculateNow

		/*--------------------------------------------------------------------------------------------------
		--  Method:	ReCalculateAfterBulkWellChanges()
		--
		--  An event occurred that COULD have affected every well on the plate.
		--  Send messages to the wells (this does validations and recalcuation)
		--  and then re-aggregation of the plate as a whole AFTER notifying observable wells.
		--
		--  If ForceWellRecalculate is set, the wells recalculate their volumes and recheck all their backfills
		--  before they are redrawn.
		Arguments:  void
		---------------------------------------------------------------------------------------------------*/
		public void ReCalculateAfterBulkWellChanges(bool ForceWellRecalculate = false)
		{
			// Notify observable wells that everything has changed

			VisualPlate vp = null;
			// vp stays null if no visual plate shows this plate, and the Redraw call below would
			// then fail.
			foreach (VisualPlate cmpare in VisualMultiPlate.VisualPlates)
			{
				if (cmpare.ThePlate == this)
				{
					vp = cmpare;
					break;
				};
			}
			for (int r = 0; r < Rows; r++)
			{
				for (int c = 0; c < Cols; c++)
				{
					Well w = Wells[r, c];
					if (ForceWellRecalculate)
					{
						w.ReCalculateAfterBulkWellChanges();
					}
					vp.VisualWells[r, c].Redraw(true);
				}
			}

			// Cause the Plate to recalculate aggregation of the wells (sums etc...for Plate and this is not expensive)
			// This is heavier weight than recalculating a fluid in a single well, so we're not going to do each fluid individually to be parsimonious
			lock (DirtyFluidVolOrValList)
			{
				foreach (Fluid f in ParentProtocol.Fluids)
				{
					Utils.EnsureInList(DirtyFluidVolOrValList, f.ID);
				}
			}
			// Same for Backfills which also recalculates Classes

			lock (DirtyBackfillVolumeList)
			{
				lock (DirtyBackfillList)
				{
					foreach (KeyValuePair<int, BackfillGroup> kvp in ParentProtocol.BackfillGroups)
					{
						int bid = kvp.Key;
						Utils.EnsureInList(DirtyBackfillList, bid);
						Utils.EnsureInList(DirtyBackfillVolumeList, bid);
					}
				}
			}
			lock (DirtyClassBackfillVolumeList)
			{
				foreach (FluidClass fc in FluidClass.ClassList)
				{
					Utils.EnsureInList(DirtyClassBackfillVolumeList, fc.ID);
				}
			}
			// This also triggers the throttle that runs DelayedCalculate for all the lists marked
			// above.
			RandomizeChanged_bubble();          // spin up delayed calculate (also forces recount of randomized wells)

		} // ReCalculateAfterBulkWellChanges

		/*--------------------------------------------------------------------------------------------------
		--  Method:	NewMaxCalcAgainstVolumeForBackfill()
		--
		--  Cause wells to recalculate their max calc against volume for a backfill.  This is customized because 
		--  it's rather expensive, and in the most common case, we are changing just a single backfill.
		Arguments:  WhichBackfillGroups    list of backfill groups we need to recalculate
		---------------------------------------------------------------------------------------------------*/
		public void NewMaxCalcAgainstVolumeForBackfill(List<int> WhichBackfillGroups)
		{
			if (WhichBackfillGroups == null || WhichBackfillGroups.Count < 1)
			{
				return;
			}
			if (Utils.SpecialDebug("b"))
			{
				string s = "Plate:NewMaxCalcAgainstVolumeForBackfill  plate = " + Idx + "  bids =";
				foreach (int i in WhichBackfillGroups)
				{
					s = s + " " + i;
				}
				Utils.WriteToConsole(s);
			}

			for (int r = 0; r < Rows; r++)
			{
				for (int c = 0; c < Cols; c++)
				{
					Wells[r, c].NewMaxCalcAgainstVolumeForBackfill(WhichBackfillGroups);
				}
			}
		} // NewMaxCalcAgainstVolumeForBackfill

		/*--------------------------------------------------------------------------------------------------
		--  Method:	NewFluidMaxWellValue()
		--
		--  Cause wells to recalculate their max well value for a fluid.  This is customized because 
		--  it's rather expensive, and in the most common case, we are changing just a single fluid.
		Arguments:  WhichFluids    list of fluids we need to recalculate
		---------------------------------------------------------------------------------------------------*/
		public void NewFluidMaxWellValue(List<int> WhichFluids)
		{
			if (WhichFluids == null || WhichFluids.Count < 1)
			{
				return;
			}
			if (Utils.SpecialDebug("f"))
			{
				string s = "Plate:NewFluidMaxWellValue  plate = " + Idx + "  fids =";
				foreach (int i in WhichFluids)
				{
					s = s + " " + i;
				}
				Utils.WriteToConsole(s);
			}

			for (int r = 0; r < Rows; r++)
			{
				for (int c = 0; c < Cols; c++)
				{
					Wells[r, c].NewFluidMaxWellValues(WhichFluids);
				}
			}
		} // NewFluidMaxWellValue


		/*--------------------------------------------------------------------------------------------------
		--  Method:	GetAndClearChangedFluidsList()
		--
		--
		Arguments:  retun a list of the changed fluidIDs and reset the list in this plate so we don't return them again. A thread safe list copy, basically.
		---------------------------------------------------------------------------------------------------*/
		public List<int> GetAndClearChangedFluidsList()
		{
			List<int> retList = null;
			lock (ChangedFluidsList)
			{
				retList = new List<int>(ChangedFluidsList);
				ChangedFluidsList.Clear();
			}
			return retList;
		} // GetAndClearChangedFluidsList

		/*--------------------------------------------------------------------------------------------------
		--  Method:	GetTotalBackfillVolumeForClass()
		--
		--  Purpose:	Get total Backfill volume for a single Class on this plate.  For all classes, use GetTotalBackfillVolumeForAllClasses()
		--
		--	Purpose:	Volumes that are calculated and maintained plate-wide
		--	These values are global to the entire plate.  They are the sum of the respective volumes in each well.
		---------------------------------------------------------------------------------------------------*/
		public double GetTotalBackfillVolumeForClass(int ClassID)
		{
			return BackfillVolumesForClasses.GetValue(ClassID);
		} // GetTotalBackfillVolumeForClass

		/*--------------------------------------------------------------------------------------------------
		--  Method:	GetTotalBackfillVolumeForAllClasses
		--
		--  Purpose:	Get total Backfill volume for ALL Classes on this plate.  For a single class, use GetTotalBackfillVolumeForClass(ClassID)
		--
		--	Purpose:	Volumes that are calculated and maintained plate-wide
		--	These values are global to the entire plate.  They are the sum of the respective volumes in each well.
		---------------------------------------------------------------------------------------------------*/
		public double GetTotalBackfillVolumeForAllClasses()
		{
			return BackfillVolumesForClasses.TotalValues;
		} // GetTotalBackfillVolumeForAllClasses

		/*--------------------------------------------------------------------------------------------------
		--  Method:	GetTotalVolume()
		--
		--  Purpose:	Get total volume for single fluid on this plate
		--
		--	Purpose:	Volumes that are calculated and maintained plate-wide
		--	These values are global to the entire plate.  They are the sum of the respective volumes in each well.
		---------------------------------------------------------------------------------------------------*/
		public double GetTotalVolume(int FluidID)
		{
			return TotalVolumes.GetValue(FluidID);
		} // GetTotalVolume

		/*--------------------------------------------------------------------------------------------------
		--  Method:	GetTotalCellCount()
		--
		--  Purpose:	Get total cell count for single fluid on this plate
		--
		--	Purpose:	Cell counts that are calculated and maintained plate-wide
		--	These values are global to the entire plate.  They are the sum of the respective cell count values in each well for a cell class.
		---------------------------------------------------------------------------------------------------*/
		public int GetTotalCellCount(int FluidID)
		{
			return (int)TotalCellCounts.GetValue(FluidID);
		} // GetTotalCellCount

		/*--------------------------------------------------------------------------------------------------
		--  Method:	GetMaxWellVolume()
		--
		--  Purpose:	Get max volume for single fluid on this plate
		--
		--	Purpose:	Max volumes that are calculated and maintained plate-wide
		--	These values are global to the entire plate.  They are the max of the respective volumes in each well.
		---------------------------------------------------------------------------------------------------*/
		public double GetMaxWellVolume(int FluidID)
		{
			return MaxWellVolumes.GetValue(FluidID);
		} // GetMaxWellVolume

		/*--------------------------------------------------------------------------------------------------
		--  Method:	GetMaxWellVolumesPerFluid()
		--
		--  Purpose:	Get the max well volumes per fluid for entire plate
		Arguments:
		---------------------------------------------------------------------------------------------------*/
		public Dictionary<int, double> GetMaxWellVolumesPerFluid()
		{
			return MaxWellVolumes.GetDoublesCopy();
		} // GetMaxWellVolumesPerFluid

		/*--------------------------------------------------------------------------------------------------
		--  Method:	GetMaxWellValue()
		--
		--  Purpose:	Get max value for single fluid on this plate
		--
		--	Purpose:	Max values that are calculated and maintained plate-wide
		--	These values are global to the entire plate.  They are the max of the respective values in each well.
		---------------------------------------------------------------------------------------------------*/
		public double GetMaxWellValue(int FluidID)
		{
			return MaxWellValues.GetValue(FluidID);
		} // GetMaxWellValue

		/*--------------------------------------------------------------------------------------------------
		--  Method:	GetMaxWellValuesPerFluid()
		--
		--  Purpose:	Get the max well values per fluid for entire plate
		Arguments:
		---------------------------------------------------------------------------------------------------*/
		public Dictionary<int, double> GetMaxWellValuesPerFluid()
		{
			return MaxWellValues.GetDoublesCopy();
		} // GetMaxWellValuesPerFluid

		/*--------------------------------------------------------------------------------------------------
		--  Method:	GetBackfillWellCount()
		--
		--  Purpose:	Get Backfill Well Count for single Backfill on this plate. 
		--
		--	Purpose:	Backfill Count that are calculated and maintained plate-wide
		--	These values are global to the entire plate.  They are the count of wells with this backfill.
		---------------------------------------------------------------------------------------------------*/
		public double GetBackfillWellCount(int BackfillID)
		{
			return BackfillWellCount.GetValue(BackfillID);
		} // GetBackfillWellCount

		/*--------------------------------------------------------------------------------------------------
		--  Method:	GetMaxCalcAgainstVolumeForBackfill()
		--
		--  Purpose:	Get MaxCalcAgainstVolumeForBackfill for single Backfill on this plate. 
		--
		--	Purpose:	Max values that are calculated and maintained plate-wide
		--	These values are global to the entire plate.  They are the max of the respective values in each well.
		---------------------------------------------------------------------------------------------------*/
		public double GetMaxCalcAgainstVolumeForBackfill(int BackfillID)
		{
			return MaxCalcAgainstVolumeForBackfill.GetValue(BackfillID);
		} // GetMaxCalcAgainstVolumeForBackfill

		// this is slow on a big plate... use cached value from DelayedCalculate when you can instead
		public int CountRandomizedNow()
		{
			int tmpWellRandomizedCount = 0;
			for (int r = 0; r < Rows; r++)
			{
				for (int c = 0; c < Cols; c++)
				{
					if (Wells[r, c].RandomizedWellAtThisLocation != null)
					{
						tmpWellRandomizedCount++;
					}
				}
			}
			RandomizedWellCount = tmpWellRandomizedCount;
			return tmpWellRandomizedCount;
		}

		/*--------------------------------------------------------------------------------------------------
		--  Method:	FluidsChange()
		--
		--  Purpose:	Respond to changes that affect all wells on the Plate
		---------------------------------------------------------------------------------------------------*/
		public void FluidsChange()
		{
			// rest of the UI
			OnPropertyChanged("InfoElement");

		} // FluidsChange

		/*--------------------------------------------------------------------------------------------------
		--  Method:	StockFluidChanged()
		--
		--  Purpose:	Call all wells to dump their chached values of stock fluid volumes and values - let those be recalculated
		---------------------------------------------------------------------------------------------------*/
		public void StockFluidChanged(Fluid ChangedFluid, Fluid.FluidChanges StockFluidChange)
		{
			if (Initializing)
			{
				return;
			}
			if (Wells == null)
			{
				return;
			}

			for (int Row = 0; Row < Rows; Row++)
			{
				for (int Col = 0; Col < Cols; Col++)
				{
					Wells[Row, Col].StockFluidChanged(ChangedFluid, StockFluidChange);		// just pass it on...
				}
			}
		} // StockFluidChanged

		/*--------------------------------------------------------------------------------------------------
		--  Method:	AccumulateWarnings()
		--
		--  Purpose:	Accumulate each type of warning
		Arguments:
		---------------------------------------------------------------------------------------------------*/
		public void AccumulateWarnings(ref int PlatesWithWarnings, ref int[] WellWarnings)
		{
			bool PlateWithWarnings = false;
			for (int i = 0; i < this.Rows; i++)
			{
				for (int j = 0; j < this.Cols; j++)
				{
					Well w = Wells[i, j];
					// Only the first nine warning kinds are counted, so WellWarnings needs at
					// least nine entries.
					for (int k = 0; k < 9; k++)
					{
						if (w.Warnings[k])
						{ // Warning this well
							WellWarnings[k]++;
							PlateWithWarnings = true;
						}
					}
				}
			}
			if (PlateWithWarnings)
			{
				PlatesWithWarnings++;
			}
		}	// AccumulateWarnings

		/*--------------------------------------------------------------------------------------------------
		--  Method:	RemoveFluid()
		--
		--  Purpose:	Remove a fluid from all wells on this plate.
		--  used when deleting a fluid.
		Arguments:  Fluid object
		---------------------------------------------------------------------------------------------------*/
		public void RemoveFluid(Fluid f)
		{
			for (int r = 0; r < Rows; r++)
			{
				for (int c = 0; c < Cols; c++)
				{
					Well w = Wells[r, c];
					// Sets the fluid's value to 0 in every well. For counted cell classes the junk
					// flag is cleared too.
					w.SetValue(f, 0, true, false);
					if (f.IsCountedCellClass)
					{
						w.JunkWell = false;
					}
				}
			}
		} // RemoveFluid

		/*--------------------------------------------------------------------------------------------------
		--  Method:	RemoveAllFluids()
		--
		--  Purpose:	Remove all fluids from this plate.
		Arguments:  none
		---------------------------------------------------------------------------------------------------*/
		public void RemoveAllFluids()
		{
			for (int r = 0; r < Rows; r++)
			{
				for (int c = 0; c < Cols; c++)
				{
					Wells[r, c].RemoveAllFluids();
				}
			}
		} // RemoveAllFluids

		/*--------------------------------------------------------------------------------------------------
		--  Method:	CreateSimilarPlate()
		--
		--  Purpose:	Create a new plate just like this one, except:
		--					1. No objects copied (this plate is current plate for Globals)
		--					2. PlateType is preserved
		--					3. Wells are all empty
		---------------------------------------------------------------------------------------------------*/
		public Plate CreateSimilarPlate()
		{
			Plate NewPlate = new Plate(Globals.CurrentProtocol, Globals.CurrentPlates.Count, PlateType, PlateTypeFullID, Rows, Cols);

			NewPlate.AssayVolume = AssayVolume;

			// The new plate's shake flag comes from the protocol setting, not from this plate.
			NewPlate.DontShake = !Globals.CurrentProtocol.ShakePerFluid;

			NewPlate.DMSOLimit = DMSOLimit;
			Plate.AddPlateToList(ref Globals.CurrentProtocol.PlateList, NewPlate);	// since we know the list should be this list at this point, we know we need to add this plate, not just replace it
			Globals.CurrentProtocol.CheckWellAndPlateCounts(0, 0, null);

			return NewPlate;
		} // CreateSimilarPlate

		/*--------------------------------------------------------------------------------------------------
		--  Method:	GetCopy()
		--
		--  Purpose:	Get a copy of this Plate
		Arguments:  none
		---------------------------------------------------------------------------------------------------*/
		public Plate GetCopy()
		{

			// ParentProtocol is null and Wells is the same array as this plate's, so any change to
			// the wells affects both plates.
			Plate NewP = new Plate(null, Idx)
			{
				Name = Name,
				PlateType = PlateType,
				AssayVolume = AssayVolume,
				DMSOLimit = DMSOLimit,
				DontShake = DontShake,
				DontDispense = DontDispense,
				Rows = Rows,
				Cols = Cols,
				Wells = Wells,
				Initializing = false
			};

			return NewP;
		} // GetCopy

		public static void AddPlateToList(ref List<Plate> TheList, Plate ThePlate)
		{
			TheList.Add(ThePlate);
			// A custom plate with sub-plates adds one child plate per sub-plate right after the
			// parent. Their Idx continues from the current plate count.
			if (ThePlate.PlateType != null && ThePlate.PlateType.IsCustomPlate() && ((CustomWellPlate)ThePlate.PlateType).HasCustomSubPlates())
			{
				int ctr = 0;
				foreach (CustomWellPlate cwp in ((CustomWellPlate)ThePlate.PlateType).CustomSubPlates)
				{
					Plate p = new Plate(Globals.CurrentProtocol, ThePlate, Globals.CurrentPlates.Count+ctr, cwp);
					TheList.Add(p);
					ctr++;
				}
			}
		}

		/*--------------------------------------------------------------------------------------------------
		--  Method:	GetBackfillWells()
		--
		--  Purpose:	Construct a list of well.locations into plate (from PRC macros) which have a given backfill
		Arguments:  backfillID, list to construct
		---------------------------------------------------------------------------------------------------*/
		public void GetBackfillWells(int BackfillID, List<int> WellList)
		{
			for (int Row = 0; Row < Rows; Row++)
			{
				for (int Col = 0; Col < Cols; Col++)
				{
					if (Wells[Row, Col].InBackfillGroup(BackfillID))
					{
						WellList.Add(Utils.MakePRC(Idx, Row, Col));
					}
				}
			}
		} // GetBackfillWells

		/*--------------------------------------------------------------------------------------------------
		--  Method:	RemoveAllWellLocks()
		--
		--  Purpose:	Remove all locks from all wells in this plate
		Arguments: None
		---------------------------------------------------------------------------------------------------*/
		public void RemoveAllWellLocks()
		{
			for (int Row = 0; Row < Rows; Row++)
			{
				for (int Col = 0; Col < Cols; Col++)
				{
					Wells[Row, Col].Locked = false;
				}
			}
		} // RemoveAllWellLocks

		/*--------------------------------------------------------------------------------------------------
		--  Method:	RemoveAllJunkWells()
		--
		--  Purpose:	Remove junk well IsJunkWell flag from all wells. Used for converting the type from single to Bulk.
		---------------------------------------------------------------------------------------------------*/
		public void RemoveAllJunkWells()
		{
			for (int Row = 0; Row < Rows; Row++)
			{
				for (int Col = 0; Col < Cols; Col++)
				{
					Wells[Row, Col].JunkWell = false;
				}
			}
		} // RemoveAllJunkWells

		/*--------------------------------------------------------------------------------------------------
		--  Method:	DispensedByVolume()
		--
		--  Purpose:	Return whether a FluidID is Dispensed By Volume (nl), not Particles (#)
		Arguments: fid
		---------------------------------------------------------------------------------------------------*/
		public bool DispensedByVolume(int FluidID)
		{
			if (ParentProtocol == null)
				return Fluid.DispensedByVolume(null);
			return ParentProtocol.DispensedByVolume(FluidID);
		} // DispensedByVolume

		/*--------------------------------------------------------------------------------------------------
		--  Method:	GetBackfillGroup()
		--
		--  Purpose:	Return BackfillGroup from BackfillID or if error, null
		Arguments: backfill id
		---------------------------------------------------------------------------------------------------*/
		public BackfillGroup GetBackfillGroup(int BackfillID)
		{
			if (ParentProtocol == null)
			{
				return null;
			}
			return ParentProtocol.GetGroup(BackfillID);
		} // GetBackfillGroup

		/*--------------------------------------------------------------------------------------------------
		--  Method:	RemoveAllOverrides()
		--
		--  Purpose:	Remove the per plate option overrides for each well.
		--  Warning does not recalculate.
		---------------------------------------------------------------------------------------------------*/
		public void RemoveAllOverrides()
		{ // removes the per-well option override flags as they are no needed.
			for (int Row = 0; Row < Rows; Row++)
			{
				for (int Col = 0; Col < Cols; Col++)
				{
					Wells[Row, Col].RemoveAllOverrides();
				}
			}
		} // RemoveAllOverrides

		/*--------------------------------------------------------------------------------------------------
		--  Method:	ParseWellRC()
		--
		--  Purpose:	Parse a well's row and column property
		Arguments:	nav element for well's row or column attribute
		---------------------------------------------------------------------------------------------------*/
		public void ParseWellRC(XPathNavigator nav)
		{
			if (string.IsNullOrWhiteSpace(nav.Value))
			{
				return;
			}
			try
			{
				switch (nav.Name.ToLowerInvariant())
				{
					case "row":
						ParsedWellRow = nav.ValueAsInt;
						// Out-of-range coordinates become -1 instead of being clamped, which makes
						// the later attributes of this well raise a ParseError rather than write
						// into an edge well.
						if (Utils.EnforceLimitRef(ref ParsedWellRow, 0, Rows - 1))
						{
							ParsedWellRow = -1;
						}
						break;
					case "col":
						ParsedWellCol = nav.ValueAsInt;
						if (Utils.EnforceLimitRef(ref ParsedWellCol, 0, Cols - 1))
						{
							ParsedWellCol = -1;
						}
						break;
					default:
						// Any attribute or child other than Row and Col is passed to the addressed
						// well. This depends on Row and Col being parsed before those entries.
						if (ParsedWellRow >= 0 && ParsedWellCol >= 0)
						{
							Wells[ParsedWellRow, ParsedWellCol].ParseAttributesAndElements(nav);
						}
						else
						{
							ParseError = true;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				ParseError = true;
				logger.Warn($"Exception parsing well {Utils.PRC(Idx, ParsedWellRow, ParsedWellCol)}:\n" + Utils.ExceptionString(ex, ""));
			}
		} // ParseWellRC

		/*--------------------------------------------------------------------------------------------------
		--  Method:	ParseWellRandom()
		--
		--  Purpose:	Parse a well for randomized well attributes
		Arguments:	nav element for a well's random target attributes
		---------------------------------------------------------------------------------------------------*/
		public void ParseWellRandom(XPathNavigator nav)
		{
			try
			{
				switch (nav.Name.ToLowerInvariant())
				{
					case "r":
						ParsedWellRow = nav.ValueAsInt;
						break;
					case "c":
						ParsedWellCol = nav.ValueAsInt;
						break;
					case "tor":
						ParsedRandomRow = nav.ValueAsInt;
						break;
					case "toc":
						ParsedRandomCol = nav.ValueAsInt;
						break;
				}
			}
			catch (Exception ex)
			{
				ParseError = true;
				logger.Warn("Exception parsing random well in Randomize:\n" + Utils.ExceptionString(ex, ""));
			}
		} // ParseWellRandom

		/*--------------------------------------------------------------------------------------------------
		--  Method:	ParseAttributesAndElements()
		--
		--  Purpose:	Load Plate values from XML
		Arguments:  Nav pointer to Pate element
		---------------------------------------------------------------------------------------------------*/
		public void ParseAttributesAndElements(XPathNavigator nav)
		{
			try
			{
				string s = nav.Name.ToLowerInvariant();
				switch (s)
				{
					case "platetype":
						PlateTypeFullID = nav.Value;
						// When the ID is unknown the type is null but the ID is kept.
						// ValidatePlateDimensions then warns about it.
						PlateType = WellPlate.FindWellPlateByFullID(nav.Value);
						break;
					case "rows":
						Rows = nav.ValueAsInt;
						break;
					case "cols":
						Cols = nav.ValueAsInt;
						break;
					case "name":
						Name = nav.Value;
						break;
					case "assayvolume":
						AssayVolume = nav.ValueAsDouble;
						break;
					case "dmsolimit":
						DMSOLimit = nav.ValueAsDouble;
						break;
					case "dontshake":
						DontShake = XML.ParseBooleanValue(nav);
						break;
					case "deionize":
						Deionize = XML.ParseBooleanValue(nav);
						break;
					case "promptplateload":
						PromptPlateLoad = XML.ParseBooleanValue(nav);
						break;
					case "wells":
						// The Wells element must come after Rows and Cols in the XML, or the wells
						// are skipped as a parse error.
						if (Rows > 0 && Cols > 0)
						{
							if (this.Wells == null)
								this.BuildWells(Rows , Cols);
							XML.ParseAttributesAndChildren(nav, ParseWells);
						}
						else
						{
							ParseError = true;
						}
						break;
					case "randomize":
						{
							bool randomizeValid = false;
							// Randomize needs the wells to exist, so it must follow the Wells
							// element.
							if (Wells != null)
							{
								ParsedRandomFrom.Clear();
								ParsedRandomTo.Clear();
								XML.ParseAttributesAndChildren(nav, ParseRandomize);
								// all "TO" targets must match the "FROM" wells, each one only once
								if (ParsedRandomFrom.Count == ParsedRandomTo.Count)
								{
									ParsedRandomFrom.Sort();
									ParsedRandomTo.Sort();
									int i = 0;
									// Accepts the map only when the sorted sources equal the
									// sorted targets element by element with no repeated source.
									// The result must be a permutation of one well set. For
									// example, sources {A,B} with targets {B,A} pass, but targets
									// {B,B} or a repeated source A fail.
									while (i < ParsedRandomFrom.Count && ParsedRandomFrom[i] == ParsedRandomTo[i] && !(i > 0 && ParsedRandomFrom[i] == ParsedRandomFrom[i - 1]))
									{
										i++;
									}
									// The map is valid only when the scan reached the end. An
									// empty Randomize element has zero counts on both sides and so
									// passes.
									randomizeValid = i >= ParsedRandomFrom.Count;
								}
							}
							if (randomizeValid)
							{
								break;
							}
							// On any mismatch every well's randomization is cleared rather than
							// kept in part, so a partly applied permutation never stays on the
							// plate.
							NonFatalErrors.Add(UILocalization.GetStringWithParameter("Protocol.Warn.Randomize", Idx+1));
							for (int r = 0; r < Rows; r++)  // clear all randomizations
							{
								for (int c = 0; c < Cols; c++)
								{
									Wells[r, c].RandomizedWellAtThisLocation = null;
								}
							}
							break;
						}
				}
			}
			catch (Exception ex)
			{
				ParseError = true;
				logger.Warn("Exception parsing plate " + Idx + "':\n" + Utils.ExceptionString(ex, ""));
			}
		} // ParseAttributesAndElements

		private void ParseWells(XPathNavigator nav)
		{
			string s = nav.Name.ToLowerInvariant();
			if (s == "well")
			{
				// Resets to -1 so that attributes other than Row and Col are applied only after a
				// valid Row and Col have been seen for this well.
				ParsedWellRow = ParsedWellCol = -1;
				XML.ParseAttributesAndChildren(nav, ParseWellRC);
			}
		}

		private void ParseRandomize(XPathNavigator nav)
		{
			string s = nav.Name.ToLowerInvariant();
			if (s == "well")
			{
				// Resets all four coordinates so values from the previous Well element cannot leak
				// into this one.
				ParsedWellRow = ParsedWellCol = ParsedRandomRow = ParsedRandomCol = -1;
				XML.ParseAttributesAndChildren(nav, ParseWellRandom);
				// A well missing any of R, C, ToR or ToC is skipped and flagged. The -1 values set
				// just above mark the coordinates that were not supplied.
				if (ParsedWellRow < 0 || ParsedWellCol < 0 || ParsedRandomRow < 0 || ParsedRandomCol < 0)
				{
					ParseError = true;
					return;
				}
				ParsedRandomFrom.Add(Utils.MakeRC(ParsedWellRow, ParsedWellCol));
				ParsedRandomTo.Add(Utils.MakeRC(ParsedRandomRow, ParsedRandomCol));
				// This pointer is set while the well is parsed, before the whole list is
				// validated. Any mismatch found later is undone by the clear-all loop in
				// ParseAttributesAndElements.
				Wells[ParsedWellRow, ParsedWellCol].RandomizedWellAtThisLocation = Wells[ParsedRandomRow, ParsedRandomCol];
			}
		}

		/*--------------------------------------------------------------------------------------------------
		--  Method:	ReadFromXML()
		--
		--  Purpose:	Read all plate-based values from XML
		Arguments:	XPath nav member pointing to the Plate element
		Returns:	bool=true if error
		---------------------------------------------------------------------------------------------------*/
		public bool ReadFromXML(XPathNavigator nav, List<string> ProtocolNonFatalErrors)
		{
			ParseError = false;
			// From here on, warnings go into the protocol's list that the caller passed in.
			NonFatalErrors = ProtocolNonFatalErrors;
			XML.ParseAttributesAndChildren(nav, ParseAttributesAndElements);
			// Validation runs after all elements are parsed, so it sees the final Rows, Cols and
			// type.
			ValidatePlateDimensions();
			if (Wells == null)
			{
				// Wells are built here when the XML had no Wells element or it was invalid.
				BuildWells(Rows, Cols);
			}
			return ParseError;
		} // ReadFromXML

		/*--------------------------------------------------------------------------------------------------
		--  Method:	ToDictionary()
		--
		--  Purpose:	Make a dictionary of all plate values
		Arguments:  None
		---------------------------------------------------------------------------------------------------*/
		public Dictionary<string, object> ToDictionary()
		{

			Dictionary<string, object> d = new Dictionary<string, object>
			{
				{ "PlateType", PlateType == null ? PlateTypeFullID : PlateType.FullID },
				{ "Rows", Rows.ToString(CultureInfo.InvariantCulture) },
				{ "Cols", Cols.ToString(CultureInfo.InvariantCulture) },
				{ "Name", Name },
				{ "AssayVolume",		AssayVolume.ToString(CultureInfo.InvariantCulture) },
				{ "DMSOLimit", DMSOLimit.ToString(CultureInfo.InvariantCulture) },
				{ "DontShake", DontShake.ToString(CultureInfo.InvariantCulture) }
			};
			// Deionize and PromptPlateLoad go into the dictionary only when their feature flags
			// are on, but WriteToXML always writes them.
			if (Globals.FeatureEnabled("DEIONIZE_OPTION_FOR_SUBPLATE"))
			{
				d.Add("Deionize", Deionize.ToString(CultureInfo.InvariantCulture));
			}
			if (Globals.FeatureEnabled("PLATE_CHANGE_OPTION_FOR_SUBPLATE"))
			{
				d.Add("PromptPlateLoad", PromptPlateLoad.ToString(CultureInfo.InvariantCulture));
			}

			List<Dictionary<string, object>> wd = new List<Dictionary<string, object>>();
			foreach (var w in Wells)
			{
				// Only wells with a fluid, a lock or the junk flag are written. All other wells
				// are rebuilt empty on load.
				if (w.HasAnyFluid || w.Locked || w.JunkWell)
				{
					wd.Add(w.ToDictionary());
				}
			}
			d.Add("WELL LIST", wd);
			d.Add("Randomization", RandomizationDictionary());
			return d;
		} // ToDictionary

		/*--------------------------------------------------------------------------------------------------
        --  Method:	WriteToXML()
        --
        --  Purpose:	Write a Drug Plate division
        Arguments:
        ---------------------------------------------------------------------------------------------------*/
		public void WriteToXML(XmlWriter writer)
		{
			writer.WriteStartElement("Plate");

			writer.WriteElementString("PlateType", PlateType == null ? PlateTypeFullID : PlateType.FullID);
			writer.WriteElementString("Rows", Rows.ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString("Cols", Cols.ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString("Name", Name);
			writer.WriteElementString("AssayVolume", AssayVolume.ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString("DMSOLimit", DMSOLimit.ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString("DontShake", DontShake.ToString(CultureInfo.InvariantCulture));
			// These two flags are always written here, whatever the feature flags are.
			writer.WriteElementString("Deionize", Deionize.ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString("PromptPlateLoad", PromptPlateLoad.ToString(CultureInfo.InvariantCulture));
			writer.WriteStartElement("Wells");
			for (int Row = 0; Row <= Wells.GetUpperBound(0); Row++)
			{
				for (int Col = 0; Col <= Wells.GetUpperBound(1); Col++)
				{
					Well w = Wells[Row, Col];
					if (w.HasAnyFluid || w.Locked || w.JunkWell)
					{
						w.WriteToXML(writer);
					}
				}
			}
			writer.WriteEndElement(); // Wells
			WriteRandomization(writer);

			writer.WriteEndElement(); // Plate
		} // WriteToXML

		private void WriteRandomization(XmlWriter writer)
		{
			writer.WriteStartElement("Randomize");
			for (int Row = 0; Row <= Wells.GetUpperBound(0); Row++)
			{
				for (int Col = 0; Col <= Wells.GetUpperBound(1); Col++)
				{
					Well w = Wells[Row, Col];
					if (w.IsRandomized)
					{
						writer.WriteStartElement("Well");
						writer.WriteAttributeString("R", w.Row.ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("C", w.Col.ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("ToR", w.RandomizedWellAtThisLocation.Row.ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("ToC", w.RandomizedWellAtThisLocation.Col.ToString(CultureInfo.InvariantCulture));
						writer.WriteEndElement();
					}
				}
			}
			writer.WriteEndElement(); // Randomize
		}

		private Dictionary<string, object> RandomizationDictionary()
		{
			Dictionary<string, object> d = new Dictionary<string, object>();
			List<Dictionary<string, object>> l = new List<Dictionary<string, object>>();
			for (int Row = 0; Row <= Wells.GetUpperBound(0); Row++)
			{
				for (int Col = 0; Col <= Wells.GetUpperBound(1); Col++)
				{
					Well w = Wells[Row, Col];
					if (w.IsRandomized)
					{
						Dictionary<string, object> dr = new Dictionary<string, object>();
						dr.Add("R", w.Row.ToString(CultureInfo.InvariantCulture));
						dr.Add("C", w.Col.ToString(CultureInfo.InvariantCulture));
						dr.Add("ToR", w.RandomizedWellAtThisLocation.Row.ToString(CultureInfo.InvariantCulture));
						dr.Add("ToC", w.RandomizedWellAtThisLocation.Col.ToString(CultureInfo.InvariantCulture));
						l.Add(dr);
					}
				}
			}
			d.Add("Wells", l);
			return d;
		}

		/*--------------------------------------------------------------------------------------------------
		--  Method:	ParentProtocol
		--  Purpose: The protocol that owns this plate
		---------------------------------------------------------------------------------------------------*/
		public Protocol ParentProtocol { get; private set; }

		public string RunID { get; set; }

		private void Plate_initialize_pre(Protocol ParentProtocol, int Idx)
		{
			// A new GUID for every plate, which is replaced when the plate is loaded from a file.
			GUID = System.Guid.NewGuid(); // will be overwritten during readfromXML if from file
			DebugID = Utils.NextDebugID();
			this.Idx = Idx;
			this.ParentProtocol = ParentProtocol;
		}

		private void Plate_initialize_timer()
		{
			// Requests are collected and run together after 250 ms of quiet, so repeated bubbles
			// lead to a single recalculation.
			CalculateDelay = new Throttle("Plate", new TimeSpan(0, 0, 0, 0, 250), DelayedCalculate);
		}

		~Plate()
		{
			logger.Debug("Destroying Plate debugID=" + DebugID);
		}

	} // Plate Class

} // Bridelor Namespace
