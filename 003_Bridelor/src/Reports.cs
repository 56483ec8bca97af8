/*
 * Gathers per-well report data for a dispense run and lays out the report's per-plate sheets.
 * BeginReportDataSpecific copies the current plates and protocol settings into static fields and
 * maps randomized wells to their other position. UpdateReportDataVolumesSpecific records per-fluid
 * and total volumes, and EndReportDataSpecific assigns plate run IDs, clears volumes of an aborted
 * run and sorts each well's dispense list. The counted-cell queries read the WellData dictionary,
 * keyed by plate-row-column codes from Utils.MakePRC, and PrintReportBody and WriteReportBody then
 * emit sheets in a fixed order gated by access level and settings.
 */
using static HPD.D100;
using hpdintf;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Serialization;


namespace Bridelor
{
	public static partial class Reports
	{
		#region Backfill

		/// <summary>
		/// Copied from the current protocol in BeginReportDataSpecific.
		/// </summary>
		private static BackfillOrders BackfillOrder;

		#endregion Backfill

		#region Shake

		/// <summary>
		/// Shake settings, copied from the current protocol in BeginReportDataSpecific.
		/// </summary>
		private static bool ShakePerFluid;
		private static int ShakeDuration;
		private static bool ShakePerWell;
		private static double ShakeThreshold;

		#endregion Shake

		#region Control Well

		/// <summary>
		/// Copied from the current protocol in BeginReportDataSpecific, like the field below.
		/// </summary>
		private static bool BlockFluidOnCellFail;
 
		#endregion Control Well

		#region Cells in Well Display

		private static bool ShowCellCountAsDispensed;

		#endregion Cells in Well Display

		#region Report Data
		
		//Making DataFileVersion a double to allow minor updates without potential conversion errors.
		//Any added report must get next whole number.
		//A change to if it already exists must get next decimal point.
		private const double DataFileVersion = 3.0;

		/// <summary>
		/// Consecutive column indices 2 through 12, one per named field.
		/// </summary>
		private const int QCOL_TASK = 2;
		private const int QCOL_SAMPLE = 3;
		private const int QCOL_SAMPLECOLOR = 4;
		private const int QCOL_BIOGROUP = 5;
		private const int QCOL_BIOGROUPCOLOR = 6;
		private const int QCOL_TARGET = 7;
		private const int QCOL_TARGETCOLOR = 8;
		private const int QCOL_REPORTER = 9;
		private const int QCOL_QUENCHER = 10;
		private const int QCOL_QUANTITY = 11;
		private const int QCOL_COMMENTS = 12;

		/// <summary>
		/// Replaced with a new empty list by each BeginReportDataSpecific call.
		/// </summary>
		public static System.Collections.Generic.List<Reports.ReportInfo> ReportList;
		private static Reports.ReportTypes RType;

		/// <summary>
		/// EXTRA_WIDE is the first (label) column of every standard sheet, WIDE the default grid
		/// column and NARROW the grid column of counted-only sheets.
		/// </summary>
		public const int EXTRA_WIDE_COLUMN_WIDTH = 120;
		public const int WIDE_COLUMN_WIDTH = 100;
		public const int NARROW_COLUMN_WIDTH = 40;
		
		public static bool IncludesDispenseNotes = false;

		/// <summary>
		/// Fluid and dispense counts, kept separately with and without backfill.
		/// </summary>
		private	static int FluidCountNoBackfill = 0;
		private static int FluidCountWithBackfill = 0;
		private static int DispensedCountNoBackfill = 0;
		private static int DispensedCountWithBackfill = 0;

		/// <summary>
		/// Bounds the plate loops in UpdateReportDataVolumesSpecific, GetCountedCellStats and
		/// WriteReportBody, while BeginReportDataSpecific and EndReportDataSpecific walk
		/// CurrentPlates and PlateInfo directly; at zero those loops run no iterations.
		/// </summary>
		private static int PlateQty = 0;

		private static System.Collections.Generic.List<Fluid> BackfillFluids;

		private static Unit VolumeUnit;

		private const int GetDispenseReportDataPlus = 10001;
		#endregion

		#region Report Styles

		/// <summary>
		/// Style identifiers: 1 to 9 are body cell styles and 10 to 16 header styles.
		/// </summary>
		const int CENTER_STYLE = 1;
		const int CENTER_TIMEWITHTENTHS_STYLE = 2;
		const int RIGHT_STYLE = 3;
		const int DATEONLY_STYLE = 4;
		const int TIMEONLY_STYLE = 5;
		const int LEFT_WRAPPED_STYLE = 6;
		const int PERCENT_STYLE = 7;
		const int LEFT_STYLE = 8;
		const int DATETIME_STYLE = 9;

		const int BOLD_LEFT_HEADER = 10;
		const int BOLD_CENTER_HEADER = 11;
		const int GREEN_BOLD_CENTER_HEADER = 12;
		const int RED_BOLD_CENTER_HEADER = 13;
		const int GOLD_BOLD_CENTER_HEADER = 14;
		const int BOLD_CENTERTOP_HEADER = 15;
		const int BLUE_BOLD_CENTER_HEADER = 16;

		/// <summary>
		/// Alias of LEFT_STYLE, so its value is 8.
		/// </summary>
		public const int DEFAULT_STYLE = LEFT_STYLE;

		// The styles above by the names the report code casts to int
		public enum Style
		{
			TimeWithMs = CENTER_TIMEWITHTENTHS_STYLE,
			DateOnly = DATEONLY_STYLE,
			TimeOnly = TIMEONLY_STYLE,
			DateAndTime = DATETIME_STYLE,
			WrapTop = LEFT_WRAPPED_STYLE,
			BoldCenter = BOLD_CENTER_HEADER,
			WarningRedder = RED_BOLD_CENTER_HEADER,
		}
		/// <summary>
		/// RedBold and RedBoldCenter share the value 13, so they compare equal and ToString on that
		/// value may give either name.
		/// </summary>
		public enum FontStyles
		{
			Bold = BOLD_LEFT_HEADER,
			BoldHeader = BOLD_CENTER_HEADER,
			RedBold = RED_BOLD_CENTER_HEADER,
			RedBoldCenter = RED_BOLD_CENTER_HEADER,
		}
		public enum ColorIndex
		{
			/// <summary>
			/// Equal to DEFAULT_STYLE, which is LEFT_STYLE (8).
			/// </summary>
			Normal = DEFAULT_STYLE,
		}

		/// <summary>
		/// Per-fluid styles are numbered from 100, above the fixed styles; the four start fields
		/// below are initialised to zero.
		/// </summary>
		const int FLUID_STYLE_START = 100;
		static int LeftFluidStyleStart = 0;
		static int CenterFluidStyleStart = 0;
		static int HeaderFluidStyleStart = 0;
		static int CenterFluidTimeWithTenthsStyleStart = 0;

		//Other color styles begin around 50

		const int EX_TAB_COLOR = 4;
		/// <summary>
		/// SERVICE_TAB_COLOR marks service-only sheets and BETA_TAB_COLOR the developer
		/// counted-cell sheets.
		/// </summary>
		const int BETA_TAB_COLOR = 50;
		const int SERVICE_TAB_COLOR = 51;
		const int HP_TAB_COLOR = 53;


		#endregion Report Styles

		
		#region File Stuff

		/// <summary>
		/// Shared static writers, so only one report can be written through them at a time.
		/// </summary>
		private static XmlWriter xwriter;
		private static StreamWriter swriter;
		#endregion File Stuff

		/************************/
		/******** INIT **********/
		/************************/
		public static void BeginReportDataSpecific()
		{
			Reports.ReportList = new System.Collections.Generic.List<Reports.ReportInfo>();

			// Cleared first so entries from an earlier run are not mixed with this one.
			OriginalRC.Clear();
			MetaIDs.Clear();

			// One entry per current plate in the same order, so PlateInfo[p] matches
			// Globals.CurrentPlates[p].
			PlateInfo.Clear();

			foreach (Plate Pl in Globals.CurrentPlates)
			{
				PlateInfo.Add(new ReportPlateInfo(Pl));
			}

			// Called before the protocol settings below are copied; it does not read them.
			UpdateReportDataVolumesSpecific();

			BackfillOrder = Globals.CurrentProtocol.BackfillOrder;

			ShakePerFluid = Globals.CurrentProtocol.ShakePerFluid; 
			ShakeDuration = Globals.CurrentProtocol.ShakeDuration; 
			ShakePerWell = Globals.CurrentProtocol.ShakePerWell; 
			ShakeThreshold = Globals.CurrentProtocol.ShakeThreshold;

			BlockFluidOnCellFail = Globals.CurrentProtocol.BlockFluidOnCellFail;
			ShowCellCountAsDispensed = Globals.CurrentProtocol.ShowCellCountAsDispensed;

			for (int p = 0; p < Globals.CurrentPlates.Count; p++)
			{
				Plate Pl = Globals.CurrentPlates[p];
				for (int r = 0; r < Pl.Rows; r++)
				{
					for (int c = 0; c < Pl.Cols; c++)
					{
						Well W = Pl.Wells[r, c];
						// Packs plate, row and column into one int key.
						int PRC = Utils.MakePRC(p, r, c);
						// For a randomized well the key becomes the PRC of
						// MyRandomizedLocationWell's row and column, and OriginalRC maps it to the
						// RC of W's own Row and Col. For example, a well at row 0, column 1 on
						// plate 0 whose MyRandomizedLocationWell is at row 2, column 3 adds
						// MakePRC(0,2,3) -> MakeRC(0,1).
						if (W.IsRandomized)
						{
							// Logs the coordinate and shows the corrupt-randomization error with
							// the plate label.
							if (W.MyRandomizedLocationWell == null)
							{
								logger.Error("MyRandomizedLocationWell is NULL for r,c=" + Utils.Coord(r, c));
								Message.ShowErrorWithParameter(Errors.RandCorrupt, Pl.Label);
							}
							
							//PRC of original well
							int MPRC = Utils.MakePRC(p, W.MyRandomizedLocationWell.Row, W.MyRandomizedLocationWell.Col);

							// RC of the original well where this fluid/well should have been
							int ORC = Utils.MakeRC(W.Row, W.Col);

							// PRC of where the well actually is
							OriginalRC.Add(MPRC, ORC);
							PRC = MPRC;
						} 

						// Only wells that carry metadata get an entry, stored under the possibly
						// substituted PRC.
						if (W.MetaDataIDs != null)
						{
							MetaIDs.Add(PRC, W.MetaDataIDs);
						}
					}
				}
			}
		}

		/// <summary>
		/// Records, for each well, the volume of every fluid present and the well total, at the
		/// well's MyRandomizedLocationWell position when it has one.
		/// </summary>
		public static void UpdateReportDataVolumesSpecific()
		{
			for (int p = 0; p < PlateQty; p++)
			{
				Plate Pl = Globals.CurrentPlates[p];
				for (int rr = 0; rr < Pl.Rows; rr++)
				{
					for (int cc = 0; cc < Pl.Cols; cc++)
					{
						Well W = Pl.Wells[rr, cc];
						int r = rr;
						int c = cc;


						// Tests MyRandomizedLocationWell directly rather than IsRandomized.
						if (W.MyRandomizedLocationWell != null)
						{
							r = W.MyRandomizedLocationWell.Row;
							c = W.MyRandomizedLocationWell.Col;
						}

						foreach (Fluid F in Reports.ReportFluidsByListOrder)
						{
							// Backfill and fake fluids are looked up by class ID, other fluids by
							// fluid ID.
							double V = F.IsBackfillOrFake ? W.GetBackfillVolumeForClass(F.ClassID) : W.GetVolume(F.ID);
							// Wells with zero or negative volume for a fluid get no entry;
							// NoDispense fluids keep their raw volume, others go through
							// Device.DispensedWellVolume for the plate type.
							if (V > 0)
							{
								// HERE's THE THING. Backfill fluids won't have a dispense index.
								SetAltVolumeDispenseLoc(p, r, c, F.DispenseIdx, F.NoDispense ? V : Device.DispensedWellVolume(V, F, Pl.PlateType));
							} 
						}

						// Add assay volume
						SetTotalVolumeDispenseLoc(p, r, c, W.TotalFluidsAndBackfillVolume + Pl.AssayVolume);
					}
				}
			}
		}

		/// <summary>
		/// Assigns run IDs to PlateInfo by index, which needs GetPlateRunIDs to return at least
		/// PlateInfo.Count entries.
		/// </summary>
		public static void EndReportDataSpecific(bool Aborted, RunUX.DispenseGroupInfo[] GroupedSplits)
		{
			var PlateIDs = RunUX.GetPlateRunIDs();
			for (int i = 0; i < PlateInfo.Count; i++)
				PlateInfo[i].ID = PlateIDs[i];
			// On abort, each well listed in every subsplit of every group has that fluid's volume
			// cleared; Coord.Y is passed as the row and Coord.X as the column.
			if (Aborted)
			{
				foreach (RunUX.DispenseGroupInfo GS in GroupedSplits)
				{
					foreach (Split Sp in GS.AllSplits)
					{
						foreach (PlateFluidDataSplit SpSp in Sp.SubSplits)
						{
							foreach (WellOrderData WOD in SpSp.WellsOrdered)
							{
                                ClearAltVolumeDispenseLoc(SpSp.PlateNumber, WOD.Coord.Y, WOD.Coord.X, SpSp.FluidNumber);
							}
						}
					}
				}
			}

			// Each well's Dispensed list is sorted with the element type's default comparer.
			foreach (var P in WellData)
			{
				P.Value.Dispensed.Sort();
			}
		}

		/// <summary>
		/// Get-or-create: repeated calls with the same plate, row and column return the same
		/// instance.
		/// </summary>
		public static WellReportData GetWRD(int p, int r, int c)
		{
			WellReportData  Ret;
			int PRC = Utils.MakePRC(p, r, c);
			if (!WellData.TryGetValue(PRC, out Ret))
			{
				Ret = new WellReportData();
				WellData.Add(PRC, Ret);
			}
			return Ret;
		}
		/***********************************
		*** FINAL PROCESSED DATA TO WRITE **
		***********************************/
		public static System.Collections.Generic.List<HeadReportData> GetHeadReportData()
		{
			// Returns the stored list itself, so callers share it with Reports.
			return Reports.DispensedHeads;
		}

		public static System.Collections.Generic.List<HeadReportDataEx> GetHeadReportDataEx()
		{
			// Returns HeadData, not the DispensedHeads list returned by GetHeadReportData.
			return Reports.HeadData;
		}

		public static bool GetHasCountedCells()
		{
			return Reports.IncludesCountedCells;
		}

		/// <summary>
		/// Returns false only when a counted-cell fluid with exactly one desired cell got a
		/// different count; desired 1, dispensed 0 fails, while desired 2, dispensed 1 passes, as
		/// do wells without data or dispenses.
		/// </summary>
		public static bool WellCellSuccess(int p, int r, int c)
		{
			int PRC = Utils.MakePRC(p, r, c);
			WellReportData WRD = null;

			WellData.TryGetValue(PRC, out WRD);

			if (WRD == null)
				return true;

			if (WRD.Dispensed.Count > 0)
			{
				List<WellDispense> CWDs = WRD.CopyAndCombineDispensed();
				foreach (WellDispense WD in CWDs)
				{
					// Fluids are found by dispense index, but cell totals are read by the fluid's
					// Idx.
					Fluid F = ReportFluidsByDispenseIdx[WD.FluidDispenseIdx];
					if (F.IsCountedCellClass)
					{
						// desired != dispensed so too many or too few dispensed
						int desired = (int)WRD.TotalCellsDesired(F.Idx);
						int dispensed = (int)WRD.TotalCellsDispensed(F.Idx);
						bool failed = desired != dispensed;
						if (failed && desired == 1) // fail on any failure of regular counted cells
							return false;
					}
				}
				return true;
			}
			else
				return true; // no wells counted
		}

		/// <summary>
		/// Passing the plate limits GetCountedCellStats to that plate; the results are copied onto
		/// it.
		/// </summary>
		public static void SetPlateCountedCellStats(Plate plate)
		{
			int total_desired_wells, total_dispensed_wells, total_desired_cells, total_dispensed_cells, total_desired_cell_wells, total_dispensed_cell_wells, total_single_desired_cell_wells, total_single_dispensed_cell_wells;
			bool has_only_non_single_cells_requested;
			Reports.GetCountedCellStats(out total_desired_wells, out total_dispensed_wells, out total_desired_cells, out total_dispensed_cells, out total_desired_cell_wells, out total_dispensed_cell_wells, out total_single_desired_cell_wells, out total_single_dispensed_cell_wells, out has_only_non_single_cells_requested, plate);

			plate.total_desired_wells = total_desired_wells;
			plate.total_dispensed_wells = total_dispensed_wells;
			plate.total_desired_cell_wells = total_desired_cell_wells;
			plate.total_dispensed_cell_wells = total_dispensed_cell_wells;
			plate.total_desired_cells = total_desired_cells;
			plate.total_dispensed_cells = total_dispensed_cells;
			plate.total_single_desired_cell_wells = total_single_desired_cell_wells;
			plate.total_single_dispensed_cell_wells = total_single_dispensed_cell_wells;
			plate.has_only_non_single_cells_requested = has_only_non_single_cells_requested;
		}

		/// <summary>
		/// Tallies wells and cells over all plates, or only the plate whose Idx matches when plate
		/// is given, skipping DontDispense plates.
		/// </summary>
		public static void GetCountedCellStats(out int total_desired_wells, out int total_dispensed_wells, out int total_desired_cells, out int total_dispensed_cells, out int total_desired_cell_wells, out int total_dispensed_cell_wells, out int total_single_desired_cell_wells, out int total_single_dispensed_cell_wells, out bool has_only_non_single_cells_requested, Plate plate = null)
		{
			total_desired_wells = 0;
			total_dispensed_wells = 0;
			total_desired_cells = 0;
			total_dispensed_cells = 0;
			total_desired_cell_wells = 0;
			total_dispensed_cell_wells = 0;
			total_single_desired_cell_wells = 0;
			total_single_dispensed_cell_wells = 0;
			has_only_non_single_cells_requested = false;

			for (int p = 0; p < PlateQty; p++)
			{
				if (plate == null || (plate != null && PlateInfo[p].Idx == plate.Idx))
				{
					if (!PlateInfo[p].DontDispense)
					{
						for (int r = 0; r < PlateInfo[p].Rows; r++)
						{
							for (int c = 0; c < PlateInfo[p].Cols; c++)
							{
								int PRC = Utils.MakePRC(p, r, c);
								WellReportData WRD;
								if (WellData.TryGetValue(PRC, out WRD))
								{
									// Only wells with at least one dispense count as desired
									// wells.
									if (WRD.Dispensed.Count > 0)
									{
										Well well = Globals.CurrentPlates[p].Wells[r, c];
										// For a randomized location, the junk-well check uses
										// RandomizedWellAtThisLocation.
										if (well.IsRandomized)
											well = well.RandomizedWellAtThisLocation;

										total_desired_wells++;

										// visible cells desired == dispensed on all counted cell fluids in a well

                                        List<WellDispense> CWDs = WRD.CopyAndCombineDispensed();
										bool well_qual_success = true;
										bool cell_well = false;
										bool is_single_cell_well = false;
										bool well_completed = true;
										foreach (WellDispense WD in CWDs)
										{
											Fluid F = ReportFluidsByDispenseIdx[WD.FluidDispenseIdx];
											// Junk wells never add to the cell counts.
											if (F.IsCountedCellClass && !well.JunkWell)
											{
												cell_well = true;
												// Desired cells are always added, dispensed cells
												// only on an exact match; desired 2, dispensed 1
												// adds 2 and 0 and fails the well.
												if (WD.CellsDispensed == WD.CellsDesired)
													total_dispensed_cells += WD.CellsDispensed;
												if (WD.CellsDesired == 1)
													is_single_cell_well = true;
												total_desired_cells += WD.CellsDesired;
												// A note other than None or CellQuestionable fails
												// the well, otherwise it fails only if some cells
												// went out but the count differs; desired 1,
												// dispensed 0 with Note None still passes.
												if (WD.Note != DISPENSE_NOTE.None && WD.Note != DISPENSE_NOTE.CellQuestionable)
												{
													well_qual_success = false;
													well_completed = false;
												}
												else if (WD.CellsDispensed > 0 && WD.CellsDispensed != WD.CellsDesired)
												{
													well_qual_success = false;
													well_completed = false;
												}
											}
										}
										//Something to counted
										if (cell_well)
										{
											total_desired_cell_wells++;
											if (well_completed)
												total_dispensed_cell_wells++;
										}
										if (is_single_cell_well)
										{
											total_single_desired_cell_wells++;
											if (well_completed)
												total_single_dispensed_cell_wells++;
										}
										// Set true as soon as one cell well has no fluid desiring
										// exactly one cell; single-cell wells elsewhere do not
										// reset it.
										if (cell_well && !is_single_cell_well)
										{
											has_only_non_single_cells_requested = true;
										}

										//Pass
										if (well_qual_success)
										{
											total_dispensed_wells++;
										}
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds one point per counted-cell dispense after combining, in row-major well order: the
		/// first PeaksPerBurst entry (0 when null) and the fluid's dispensed volume divided by
		/// 1000. Cumulative mode adds running sums, so peaks 3 then 5 give 3, 8. cell_fluid_id ends
		/// as the last counted fluid seen, or 0.
		/// </summary>
		public static void GetCountedCellPeakVolumeData(int PlateIdx, bool cumulative, out double[] peaks, out double[] volume, out int cell_fluid_id)
		{
			List<double> peak_list = new List<double>();
			List<double> volume_list = new List<double>();
			cell_fluid_id = 0;

			// A DontDispense plate yields empty arrays.
			if (!PlateInfo[PlateIdx].DontDispense)
			{
				double total_pulses = 0;
				double total_volume = 0;
				for (int r = 0; r < PlateInfo[PlateIdx].Rows; r++)
				{
					for (int c = 0; c < PlateInfo[PlateIdx].Cols; c++)
					{
						int PRC = Utils.MakePRC(PlateIdx, r, c);
						WellReportData WRD;
						if (WellData.TryGetValue(PRC, out WRD) && WRD.Dispensed.Count > 0)
						{
							List<WellDispense> CWDs = WRD.CopyAndCombineDispensed();
							foreach (WellDispense WD in CWDs)
							{
								Fluid F = ReportFluidsByDispenseIdx[WD.FluidDispenseIdx];
								if (F.IsCountedCellClass)
								{
									cell_fluid_id = F.ID;
									if (cumulative)
									{
										List<int> pbb = WRD.PeaksPerBurst(F.Idx);
										total_pulses += pbb?[0] ?? 0;
										peak_list.Add(total_pulses);
										total_volume += (WRD.TotalVolumeDispensed(F.Idx, false) / 1000.0);
										volume_list.Add(total_volume);
									}
									else
									{
										List<int> pbb = WRD.PeaksPerBurst(F.Idx);
                                        peak_list.Add(pbb?[0] ?? 0);
										volume_list.Add(WRD.TotalVolumeDispensed(F.Idx, false) / 1000.0);
									}
								}
							}
						}
					}
				}
			}
			peaks = peak_list.ToArray();
			volume = volume_list.ToArray();
		}

		/*****************************/
		/****** REPORT BODY **********/
		/*****************************/

		static void PrepForReportBody()
		{
			// Resets last_PRC and last_wmdi so neither carries over from an earlier report body.
			last_PRC = -1;
			last_wmdi = null;
		}

		/// <summary>
		/// Print/PDF body: no firing, nozzle, tabular, per-plate or events sheets; the result image
		/// needs both AttachResultImage and IsPrintOrPDF.
		/// </summary>
		static void PrintReportBody()
		{
			PrepForReportBody();

			WriteSummary();
			WriteFluidsSheet();
			WritePlatesSheet();
			WriteTabularDetailSheet();
			if (Globals.AttachResultImage && Reports.IsPrintOrPDF)
				WriteResultSummaryImage();
			if (Globals.ReportHistory)
				Reports.WriteRevisionsSheet();
		}

		/// <summary>
		/// Full report body: summary, fluids and plates, service sheets, tabular sheets, per-plate
		/// sheets, events and, when enabled, revisions.
		/// </summary>
		static void WriteReportBody()
		{
			PrepForReportBody();

			WriteSummary();
			WriteFluidsSheet();
			WritePlatesSheet();

			
			if (Utils.HasServiceAccess)
			{
				WriteFiringParamSheet(SERVICE_TAB_COLOR);
				WriteNozzleResistSheet(SERVICE_TAB_COLOR);
			}

			WriteTabularSheet();
			WriteTabularDetailSheet();

			// Per-plate sheets are written only for plates that dispense.
			for (int p = 0; p < PlateQty; p++)
			{
				if (!PlateInfo[p].DontDispense)
				{
					WritePlateSheets(p);
				}
			}
			
			WriteEventsSheet();

			if (Globals.ReportHistory)
				Reports.WriteRevisionsSheet();
		}

		static void WritePlateSheets(int PlateIdx)
		{
			// WideGrid:  140 wide. A few specific spots that need the extra room.
            // NarrowGrid:  40 wide. Values that use a lot of grid real estate and can easily be 40.
            // !WideGrid && !NarrowGrid:  100 wide, same as Conc/Vol

            WriteStandardSheet(PlateIdx, Reports.StandardSheets.Concentration);
			WriteStandardSheet(PlateIdx, Reports.StandardSheets.Volume);
			if (Utils.HasServiceAccess)
				WriteStandardSheet(PlateIdx, Reports.StandardSheets.TargetVol, TabColor: SERVICE_TAB_COLOR);

			WriteStandardSheet(PlateIdx, Reports.StandardSheets.Time);
			if (Globals.ReportInclNoDispense)
			{
				WriteStandardSheet(PlateIdx, Reports.StandardSheets.NoDispConcentration);
				WriteStandardSheet(PlateIdx, Reports.StandardSheets.NoDispVolume);
			} 

			// Compared as ints, so any access level at or above Developer gets these sheets.
			if ((int)Globals.AccessLevel >= (int)AccessLevels.Developer && IncludesCountedCells)
			{
				WriteStandardSheet(PlateIdx, Reports.StandardSheets.TotalCellsDesired, CountedOnly: true, TabColor: BETA_TAB_COLOR);
				WriteStandardSheet(PlateIdx, Reports.StandardSheets.TotalCellsDispensed, CountedOnly: true, TabColor: BETA_TAB_COLOR);
				WriteStandardSheet(PlateIdx, Reports.StandardSheets.TotalCellQuality, CountedOnly: true, TabColor: BETA_TAB_COLOR);
			}

			// Service Only
			if (Utils.HasServiceAccess)
			{
				WriteStandardSheet(PlateIdx, Reports.StandardSheets.DispTime, TabColor: SERVICE_TAB_COLOR);
				WriteStandardSheet(PlateIdx, Reports.StandardSheets.DispErr, TabColor: SERVICE_TAB_COLOR);
				WriteStandardSheet(PlateIdx, Reports.StandardSheets.MinTemp, TabColor: SERVICE_TAB_COLOR);
				WriteStandardSheet(PlateIdx, Reports.StandardSheets.MaxTemp, TabColor: SERVICE_TAB_COLOR);
				WriteStandardSheet(PlateIdx, Reports.StandardSheets.Pulses, TabColor: SERVICE_TAB_COLOR);
				WriteStandardSheet(PlateIdx, Reports.StandardSheets.Drops, TabColor: SERVICE_TAB_COLOR);
				WriteStandardSheet(PlateIdx, Reports.StandardSheets.Mask, WideGrid: true, TabColor: SERVICE_TAB_COLOR);
				if (IncludesCountedCells)
				{
					WriteStandardSheet(PlateIdx, Reports.StandardSheets.PulsesPerBurst, CountedOnly: true, TabColor: SERVICE_TAB_COLOR);
					WriteStandardSheet(PlateIdx, Reports.StandardSheets.PeaksPerBurst, CountedOnly: true, TabColor: SERVICE_TAB_COLOR);
					WriteStandardSheet(PlateIdx, Reports.StandardSheets.CellsPerBurst, CountedOnly: true, TabColor: SERVICE_TAB_COLOR);
					WriteStandardSheet(PlateIdx, Reports.StandardSheets.QualityPerBurst, CountedOnly: true, TabColor: SERVICE_TAB_COLOR);
					WriteStandardSheet(PlateIdx, Reports.StandardSheets.TotalPeaks, CountedOnly: true, TabColor: SERVICE_TAB_COLOR);
				}
			}
		}

		/// <summary>
		/// Writes one sheet per plate: a source-plate grid, then one grid per fluid that passes the
		/// filters, separated by empty rows.
		/// </summary>
		private static void WriteStandardSheet(int PlateIdx, Reports.StandardSheets SheetType, bool WideGrid = false, bool NarrowGrid = false, bool CountedOnly = false, int TabColor = -1)
		{
			bool first_fluid = false;

			// Column width follows CountedOnly; the NarrowGrid argument is replaced here.
			NarrowGrid = CountedOnly;

			bool NoDispenseSheetType = (SheetType == Reports.StandardSheets.NoDispConcentration) ||
									   (SheetType == Reports.StandardSheets.NoDispVolume);
			// No-dispense sheets are written only if some non-backfill fluid has NoDispense;
			// otherwise the method returns before any section begins.
			if (NoDispenseSheetType)
			{
				first_fluid = true; // so we don't put a seperator row before the first fluid in the list
				// Check first
				bool found = false;
				foreach (Fluid F in Reports.ReportFluidsByListOrder)
				{
					if (!F.IsBackfillOrFake)
					{
						if (F.NoDispense)
						{
							found = true;
							break;
						}
					}
				}
				if (!found)
					return; // Skip it.  Don't put it in the report.
			}

			string SheetName;

			// Plate number is shown 1-based, so PlateIdx 0 gives a name starting "1 ".
			SheetName = (PlateIdx + 1).ToString() + " ";

			switch (SheetType)
			{
				case Reports.StandardSheets.Concentration:
					SheetName += UILocalization.GetString(Reports.IncludesCounts ? "S.Report.ConcentrationOrCountsSheet" : "S.Report.ConcentrationSheet", false);
					break;
				case Reports.StandardSheets.NoDispConcentration:
					SheetName += UILocalization.GetString("S.Report.NoDispConcentrationSheet", false);
					break;
				case Reports.StandardSheets.Volume:
					SheetName += UILocalization.GetString("S.Report.VolumeSheet", false);
					break;
				case Reports.StandardSheets.NoDispVolume:
					SheetName += UILocalization.GetString("S.Report.NoDispVolumeSheet", false);
					break;
				case Reports.StandardSheets.Time:
					SheetName += UILocalization.GetString("S.Report.TimeSheet", false);
					break;
				default:
					// The localization key comes from the enum name, e.g. "S.Report.MaskSheet" for
					// Mask.
					SheetName += UILocalization.GetString("S.Report." + SheetType.ToString() + "Sheet", false);
					break;
			}
			BeginSection(SheetName, 0, TabColor);

			ColumnDefsBegin();
			// First column is the 120-wide label column, then one column per plate column.
			ColumnDef(EXTRA_WIDE_COLUMN_WIDTH);
			// 140 for wide grids, 40 for counted-only sheets, otherwise 100.
			int ColWidth = WideGrid ? 140 : NarrowGrid ? NARROW_COLUMN_WIDTH : WIDE_COLUMN_WIDTH;
			for (int c = 1; c <= PlateInfo[PlateIdx].Cols; c++)
			{
				ColumnDef(ColWidth);
			}
			ColumnDefsEnd();

			TableBegin();

			// First one will be source plate -- only for all but NoDispense types
			if (!NoDispenseSheetType && !CountedOnly)
			{
				WriteStandardGrid(PlateIdx, SheetType, null);
			}

			foreach (Fluid F in Reports.ReportFluidsByListOrder)
			{
				// No-dispense sheets take only NoDispense fluids and other sheets only dispensed
				// ones; concentration and no-dispense sheets also drop backfill and fake fluids.
				if (NoDispenseSheetType != F.NoDispense) // GO TO NEXT ONE!
					continue;
				if (CountedOnly && !F.IsCountedCellClass) // GO TO NEXT ONE!
					continue;
				if ((SheetType == Reports.StandardSheets.Concentration || NoDispenseSheetType) && F.IsBackfillOrFake) // GO TO NEXT ONE!
					continue;

				// first_fluid is true only for no-dispense sheets, so counted-only sheets, having
				// no source grid, still start with an empty row.
				if (first_fluid) // Don't add seperator before the first fluid in the list for NoDispense types
					first_fluid = false;
				else
				{
					RowBegin();
					RowEnd();
				}

				WriteStandardGrid(PlateIdx, SheetType, F); // the actual middle part
			}

			// Done for the sheet
			TableEnd();
			// Closes the section opened by BeginSection above.
			EndSection(); // End the page section
		}
	}
}
