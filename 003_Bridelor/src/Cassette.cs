/*
 * Describes the dispenser cassettes the program knows, picks which catalogue is active, and checks
 * a loaded cassette against head status codes and the desired type. The Cassettes property is the
 * hub. It yields All_Cassettes_From_Database when Encryption.ReadEncryptedZipAndSetCassettes
 * returns true, and the built-in All_Cassettes otherwise. In both cases it drops StandardVolSF and
 * HighVolSF entries unless the YUKON_SF_CASSETTES feature is on. Every static lookup (by DHType,
 * by name, by family and volume, by fluid class) goes through that property, so each call repeats
 * the read. AnalyzeCassetteState combines such a lookup with per-head status codes and
 * ValidForDesiredTypeAndFluid to produce a NewCassetteStates value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Controls;
using log4net;
using static Bridelor.Device;
using static Bridelor.Fluid;
using HPD;

namespace Bridelor {
	[DebuggerDisplay("{Name,nq}")]
	public class Cassette {
		static ILog logger = LogManager.GetLogger("Debug");

		/// <summary>
		/// Nothing in this class adds to it; Cassettes returns it only when
		/// ReadEncryptedZipAndSetCassettes returns true.
		/// </summary>
		public static ObservableCollection<Cassette> All_Cassettes_From_Database = new ObservableCollection<Cassette>();

		/// <summary>
		/// Built-in catalogue used when that read fails. Lookups take the first match, so order
		/// matters where DHType values repeat: T1 and T1sf share StandardVol, and L1 and M1 share
		/// CellBulkStdVol. None of the seven entries is StandardVolSF or HighVolSF, so the SF
		/// filter in Cassettes keeps all of them.
		/// </summary>
		public static ObservableCollection<Cassette> All_Cassettes = new ObservableCollection<Cassette>() {
			new Cassette(DHType.CellCounted1, "C1a", 1, CassetteFamily.CellsCounted1, "Cassettes/Full_C1.png", 0, 0, 1.0, 1.05, 0.22, 30, "Blocked.png", 4, "", false, new List<CassetteCapabilities>{ CassetteCapabilities.CountedCell, CassetteCapabilities.LowVolume }),
			new Cassette(DHType.StandardVol, "T1", 1, CassetteFamily.Plus, "Cassettes/Full_T1.png", 0, 0, 1.0, 1.05, 0.32, 30, "Blocked.png", 0, "", false, new List<CassetteCapabilities>{ CassetteCapabilities.Standard, CassetteCapabilities.LowVolume}),
			new Cassette(DHType.StandardVol, "T1sf", 1, CassetteFamily.SurfactantFreeLegacy, "Cassettes/Full_T1.png", 0, 0, 1.0, 1.05, 0.32, 30, "Blocked.png", 0, "Cassettes/T1_SurfactantFree_Hint.png", true, new List<CassetteCapabilities>{ CassetteCapabilities.SurfactantFreeLegacy, CassetteCapabilities.LowVolume}),
			new Cassette(DHType.HighVol, "D1sf", 1, CassetteFamily.SurfactantFreeLegacy, "Cassettes/Full_D1.png", 0, 0, 1.0, 1.05, 0.40, 30, "Blocked.png", 0, "Cassettes/D1_SurfactantFree_Hint.png", true, new List<CassetteCapabilities>{ CassetteCapabilities.SurfactantFreeLegacy, CassetteCapabilities.HighVolume}),
			new Cassette(DHType.HighVol, "D1", 1, CassetteFamily.Plus, "Cassettes/Full_D1.png", 0, 0, 1.0, 1.05, 0.40, 30, "Blocked.png", 0, "", false, new List<CassetteCapabilities>{ CassetteCapabilities.Standard, CassetteCapabilities.HighVolume}),

			new Cassette(DHType.CellBulkStdVol, "L1", 1, CassetteFamily.CellsBulk, "Cassettes/Full_T1.png", 0, 0, 1.0, 1.05, 0.32, 30, "Blocked.png", 0, "", false, new List<CassetteCapabilities>{ CassetteCapabilities.BulkCell, CassetteCapabilities.LowVolume}),
			new Cassette(DHType.CellBulkStdVol, "M1", 1, CassetteFamily.CellsBulk, "Cassettes/Full_D1.png", 0, 0, 1.0, 1.05, 0.32, 30, "Blocked.png", 0, "", false, new List<CassetteCapabilities>{ CassetteCapabilities.BulkCell, CassetteCapabilities.HighVolume}),
		};

		public string Name { get; set; }        // Name of cassette.
		public int Heads { get; set; }          // Number of heads (2 for TF3).
		public DHType DHType;                   // Dispenser head type (from Device.cs).
		public DHType RootType;                 // Base root type (for SurfactantFree)
		public CassetteFamily Family;           // Cassette family (may generate warning when differ with fluid).
		public List<CassetteCapabilities> Capabilities;	// Cassette capabilities (may generate errors when differ with fluid).
		/// <summary>
		/// Volume class is read from Capabilities alone, not from DHType or Family; an entry with
		/// neither volume capability counts as not high volume.
		/// </summary>
		public bool IsHighVolType { get { return this.Capabilities.Contains(CassetteCapabilities.HighVolume); } }
		/// <summary>
		/// True for either the current or the legacy surfactant-free capability;
		/// IsLegacySurfactantFree narrows it to the legacy one.
		/// </summary>
		public bool IsSurfactantFree { get { return this.Capabilities.Contains(CassetteCapabilities.SurfactantFree) || this.Capabilities.Contains(CassetteCapabilities.SurfactantFreeLegacy); } }
		public bool IsLegacySurfactantFree { get { return this.Capabilities.Contains(CassetteCapabilities.SurfactantFreeLegacy); } }
		public bool IsStandard { get { return this.Capabilities.Contains(CassetteCapabilities.Standard); } }
		public bool IsAlias;

		public string ImageName;				// Name of main image.
		public double LeftOffset;               // Horizontal offset (for bitmap alignment).
        public double TopOffset;                // Vertical offset (in fraction of pitch).
		public double HPitch;                   // Pitch in mm (fraction?).
		public double Height;                   // Height (above cassette top) in mm.
		public string BlockImageName;           // Name of blocking image.
		public double BlockTopOffset;			// Vertical offset (for blocking image).
		public double FontSize;                 // Font size (maybe obsolete).
		public int PinchpointCount;             // Number of pinchpoints (maybe obsolete).
		public string HintImageName;            // Image for hints.

		public Cassette(DHType DHType, string Name, int Heads, CassetteFamily Family, string ImageName,
						double LeftOffset, double TopOffset, double HPitch, double Height,
						double BlockTopOffset, double FontSize, string BlockImageName = "Blocked.png",
						int PinchpointCount = 0, string HintImageName = "", bool IsAlias = false, List<CassetteCapabilities> Capabilities = null) {
			this.DHType = DHType;
			this.Name = Name;
			this.Heads = Heads;
			this.Family = Family;
			this.ImageName = ImageName;
			this.LeftOffset = LeftOffset;
			this.TopOffset = TopOffset;
			this.HPitch = HPitch;
			this.Height = Height;
			this.BlockImageName = BlockImageName;
			this.BlockTopOffset = BlockTopOffset;
			this.FontSize = FontSize;
			this.PinchpointCount = PinchpointCount;
			this.HintImageName = HintImageName;
			this.IsAlias = IsAlias;
			// A null capability list becomes an empty one so the Is* properties can call Contains
			// without throwing; a non-null list is stored as given, so later changes by the caller
			// show up here.
			if (Capabilities == null) {
				this.Capabilities = new List<CassetteCapabilities>();
			} else {
				this.Capabilities = Capabilities;
			}
		}

		// This method determines if a loaded cassette type is valid for a desired (or configured) cassette type
		public bool ValidForDesiredTypeAndFluid(Cassette desired_cassette, Fluid fluid) {
			// An exact DHType match is accepted whatever the fluid. Otherwise only a
			// surfactant-free desired type can be met, by the plain type of the same volume when
			// the fluid reports IsSurfactantFreeStarCompatible or IsOptionalSurfactantFree. For
			// example, desired HighVolSF with loaded HighVol and such a fluid gives true, while
			// loaded StandardVol gives false.
			if (desired_cassette.DHType == this.DHType) {
				return true;
			}

			switch (desired_cassette.DHType) {
				case DHType.StandardVolSF:
					if (this.DHType == DHType.StandardVol && fluid.IsSurfactantFreeStarCompatible) {
						return true;
					}
					if (this.DHType == DHType.StandardVol && fluid.IsOptionalSurfactantFree) {
						return true;
					}
					return false;
				case DHType.HighVolSF:
					if (this.DHType == DHType.HighVol && fluid.IsSurfactantFreeStarCompatible) {
						return true;
					}
					if (this.DHType == DHType.HighVol && fluid.IsOptionalSurfactantFree) {
						return true;
					}
					return false;
				default:
					return false;
			}
		}


		/// <summary>
		/// Cell checks go by Family, unlike the volume checks above, which go by Capabilities.
		/// </summary>
		public bool IsBulkCellCassette { get { return IsBulkCellFamily(this.Family); } }
		public bool IsCountedCellCassette { get { return IsCountedCellFamily(this.Family); } }
		public bool IsCellCassette { get { return IsCellFamily(this.Family); } }
		/// <summary>
		/// Pack URI into the application's embedded resources under Resources/Bitmaps, rebuilt from
		/// ImageName on each read.
		/// </summary>
		public Uri FullImagePath { get { return new Uri($"pack://application:,,,/Resources/Bitmaps/{ImageName}"); } }
		public Uri FullHintImagePath { get { return new Uri($"pack://application:,,,/Resources/Bitmaps/{HintImageName}"); } }

		/// <summary>
		/// SF_Cassettes filters the active catalogue, so it is empty whenever YUKON_SF_CASSETTES is
		/// off; All_SF_Cassettes filters the built-in list regardless of the flag.
		/// </summary>
		public static ObservableCollection<Cassette> SF_Cassettes { get { return new ObservableCollection<Cassette>(Cassettes.Where(c => ((c.DHType == DHType.StandardVolSF) || (c.DHType == DHType.HighVolSF)))); } }
		public static ObservableCollection<Cassette> All_SF_Cassettes { get { return new ObservableCollection<Cassette>(All_Cassettes.Where(c => ((c.DHType == DHType.StandardVolSF) || (c.DHType == DHType.HighVolSF)))); } }

		/// <summary>
		/// Each read calls ReadEncryptedZipAndSetCassettes again. With the feature on, the shared
		/// static collection itself is returned, so edits to the result change the catalogue; with
		/// it off, a new filtered collection is returned and edits do not reach the source.
		/// </summary>
		public static ObservableCollection<Cassette> Cassettes {
			get { 
				string file_name = "View_Cassettes.zip";
				string file_name_capabilities = "View_Cassette_Capabilities.zip";
				string file_password = "<zip-password>";

				if (Encryption.ReadEncryptedZipAndSetCassettes(file_name, file_name_capabilities, file_password)) {
					if (Globals.FeatureEnabled("YUKON_SF_CASSETTES")) {
						return All_Cassettes_From_Database;
					} else {
						return new ObservableCollection<Cassette>(All_Cassettes_From_Database.Where(c => !((c.DHType == DHType.StandardVolSF) || (c.DHType == DHType.HighVolSF))));
					}
				} else { 
					if (Globals.FeatureEnabled("YUKON_SF_CASSETTES")) { 
						return All_Cassettes;
					} else {
						return new ObservableCollection<Cassette>(All_Cassettes.Where(c => !((c.DHType == DHType.StandardVolSF) || (c.DHType == DHType.HighVolSF))));
					}
				}
			} 
		}

		/// <summary>
		/// Returns the first match or null. Legacy surfactant-free entries are found only with
		/// force_sf_star, and then only they are found. For example, StandardVol gives T1 normally
		/// and T1sf when forced, and CellBulkStdVol gives L1 because it precedes M1.
		/// </summary>
		public static Cassette FindCassetteByDHType(DHType FindDHType, bool force_sf_star = false) {
			if (force_sf_star) {
				return Cassettes.FirstOrDefault(cassette => {
					return (cassette.DHType == FindDHType) && (cassette.Family == CassetteFamily.SurfactantFreeLegacy);
				});
			}

			return Cassettes.FirstOrDefault(cassette => {
				return (cassette.DHType == FindDHType) && (cassette.Family != CassetteFamily.SurfactantFreeLegacy);
			});
		}

		public static Cassette FindCassetteByName(string CassetteName) {
			return Cassettes.FirstOrDefault(cassette => {
				return cassette.Name == CassetteName;
			});
		}

		/// <summary>
		/// Returns the first entry of the same Family whose IsHighVolType differs, or null. With
		/// the built-in list, T1 gives D1, T1sf gives D1sf, L1 gives M1, and C1a gives null since
		/// no other CellsCounted1 entry exists.
		/// </summary>
		public static Cassette SameFamilyOtherVolume(Cassette cassette) {
			foreach (Cassette test_cassette in Cassettes) {
				if (test_cassette.Family == cassette.Family && test_cassette.IsHighVolType != cassette.IsHighVolType){
					return test_cassette;
				}
			}
			return null;
		}

		// This method uses the loaded fluid class type to determine the "correct" cassette type
		// and returns its volume estimation DH type.
		public static HPD.D100.DHType VolumeEstimateDHTypeForClass(Fluid ThisFluid) {
			// Decides by fluid class alone, then converts the local DHType to the HPD.D100 type
			// through Device.Map.
			if (ThisFluid.IsCellClass) {
				return Device.Map(DHType.CellBulkStdVol);
			} else {
				return Device.Map(DHType.StandardVol);
			}
		}

		public static bool IsBulkCellFamily(CassetteFamily Family) { return Family == CassetteFamily.CellsBulk; }
		public static bool IsCountedCellFamily(CassetteFamily Family) { return (Family == CassetteFamily.CellsCounted1 || Family == CassetteFamily.CellsCounted2 || Family == CassetteFamily.CellsCounted3); }
		public static bool IsCellFamily(CassetteFamily Family) { return IsBulkCellFamily(Family) || IsCountedCellFamily(Family); }


		/// <summary>
		/// Runs its checks in a fixed order, each returning early: no die ID, unsupported code,
		/// unknown type, wrong type, then per-head state. LoadedCassette is set before any return
		/// and may be null; HeadStateList stays empty on every early return.
		/// </summary>
		public static NewCassetteStates AnalyzeCassetteState(DHType LoadedCassetteType, out Cassette LoadedCassette, List<int> DHStatus, out List<HeadStates> HeadStateList, CassetteVisual Visual, List<bool> sim_dh_status = null, Cassette DesiredCassette = null, bool Simulating = false) {
			HeadStateList = new List<HeadStates>();

			string dh_status_string = "";
			bool die_id_read = false;
			bool unsupported_cassette = false;
			sim_dh_status = sim_dh_status ?? new List<bool>();

			LoadedCassette = FindCassetteByDHType(LoadedCassetteType);

			// In simulation or loop runs the caller's DHStatus list is overwritten in place. Every
			// head becomes 201 unless sim_dh_status has entries, in which case a true entry makes
			// that head -202; the die ID always counts as read here.
			if (Simulating || Globals.LoopRun) {
				die_id_read = true;
				for (int index = 0; index < DHStatus.Count(); index++) {
					if (sim_dh_status.Count() > 0) {
						DHStatus[index] = sim_dh_status[index] ? -202 : 201;
					} else {
						DHStatus[index] = 201;
					}
					dh_status_string += $" {Device.DHStatusString(DHStatus[index])}";
				}
			} else {
				for (int index = 0; index < DHStatus.Count(); index++) {

					dh_status_string += " " + Device.DHStatusString(DHStatus[index]);
					// The die ID counts as read if any head reports something other than -201, so
					// only all heads at -201, or an empty list, leads to NoIDRead.
					if (DHStatus[index] != -201) {
						die_id_read = true;
					}

					// One head at -203 rejects the whole cassette, but only after the die ID check
					// has passed.
					if (DHStatus[index] == -203) {
						unsupported_cassette = true;
					}
				}
			}

			if (!die_id_read) {
				logger.Debug("NoIDRead: No die ID read on cassette ... likely missing");
				return NewCassetteStates.NoIDRead;
			}

			if (unsupported_cassette) {
				logger.Debug("UnsupportedType: Die ID not supported ... likely wrong OEM");
				return NewCassetteStates.UnsupportedType;
			}

			// FindCassetteByDHType found nothing; the two legacy types only change the log text.
			if (LoadedCassette == null) {
				if (LoadedCassetteType == DHType.LegacyT8 || LoadedCassetteType == DHType.LegacyD4) {
					logger.Warn("UnsupportedType: Unsupported legacy cassette type " + LoadedCassetteType.ToString());
				} else {
					logger.Warn("UnsupportedType: Unknown cassette type " + LoadedCassetteType.ToString());
				}
				return NewCassetteStates.UnsupportedType;
			}

			// The fluid checked is RunUX.CurrentSplitFluid, not a parameter; without a desired
			// cassette, any known type passes.
			if (DesiredCassette != null && !LoadedCassette.ValidForDesiredTypeAndFluid(DesiredCassette, RunUX.CurrentSplitFluid)) {
				logger.Debug("WrongType: Wanted " + DesiredCassette.DHType.ToString() + " cassette, but found " + LoadedCassette.DHType.ToString());
				return NewCassetteStates.WrongType;
			}

			// The visual is updated only once the cassette is known and accepted; a null Visual is
			// skipped.
			Visual?.SetCassetteType(LoadedCassette);


			bool atLeastOneGood = false;
			bool atLeastOneBad = false;
			string state_string = "";
			// Only status 201 counts as Good, and any other value is Bad. The loop stops at the
			// shorter of Heads and DHStatus. Example: Heads 2 with 201 and -202 gives ".X" and
			// PartiallyUsed, two 201s give OK, and zero heads give AllUsedOrBad.
			for (int index = 0; index < LoadedCassette.Heads; index++) {
				if (index >= DHStatus.Count)
					break;
				HeadStates state = DHStatus[index] == 201 ? HeadStates.Good : HeadStates.Bad;
				HeadStateList.Add(state);

				if (state == HeadStates.Good)
					atLeastOneGood = true;
				if (state == HeadStates.Bad)
					atLeastOneBad = true;

				state_string += state == HeadStates.Good ? "." : "X";
			}
			logger.Debug("Head state: " + LoadedCassette.DHType.ToString() + "  " + state_string + "   " + dh_status_string);

			if (atLeastOneGood) {
				return atLeastOneBad ? NewCassetteStates.PartiallyUsed : NewCassetteStates.OK;
			}
			return NewCassetteStates.AllUsedOrBad;
		}

		/// <summary>
		/// Exports identity and layout values only; DHType, Capabilities, FontSize, PinchpointCount
		/// and HintImageName are left out, and IsHighVolType is written as its computed value.
		/// </summary>
		public Dictionary<string, Object> ToDictionary(bool UseFluidUnits = false) {
			Dictionary<string, Object> CassetteAsDictionary = new Dictionary<string, object>();

			CassetteAsDictionary.Add("Name", Name);
			CassetteAsDictionary.Add("Heads", Heads);
			CassetteAsDictionary.Add("IsHighVolType", IsHighVolType);
			CassetteAsDictionary.Add("Family", Family.ToString());
			CassetteAsDictionary.Add("ImageName", ImageName);
			CassetteAsDictionary.Add("LeftOffset", LeftOffset);
			CassetteAsDictionary.Add("TopOffset", TopOffset);
			CassetteAsDictionary.Add("HPitch", HPitch);
			CassetteAsDictionary.Add("Height", Height);
			CassetteAsDictionary.Add("BlockImageName", BlockImageName);
			CassetteAsDictionary.Add("BlockTopOffset", BlockTopOffset);

			return CassetteAsDictionary;
		}

		public static List<Cassette> CassettesForFluidClass(FluidClass fluidClass) {
			// Works on a copy from ToList, so RemoveAll never changes the shared catalogue.
			var cassettes = Cassettes.ToList();

			// low volume & high volume
			if (fluidClass.SupportedCassetteCapabilities.Contains(CassetteCapabilities.LowVolume) && !fluidClass.SupportedCassetteCapabilities.Contains(CassetteCapabilities.HighVolume)) {
				// Volume filtering applies only when the class supports exactly one of the two
				// volumes; with both or neither, every volume stays.
				cassettes.RemoveAll(cassette => { return cassette.Capabilities.Contains(CassetteCapabilities.HighVolume); });
			}
			if (!fluidClass.SupportedCassetteCapabilities.Contains(CassetteCapabilities.LowVolume) && fluidClass.SupportedCassetteCapabilities.Contains(CassetteCapabilities.HighVolume)) {
				cassettes.RemoveAll(cassette => { return cassette.Capabilities.Contains(CassetteCapabilities.LowVolume); });
			}

			// counted cell
			if (fluidClass.SupportedCassetteCapabilities.Contains(CassetteCapabilities.CountedCell)) {
				// Counted-cell and bulk-cell act as exact requirements: if present, only cassettes
				// having the capability are kept; if absent, all that have it are dropped.
				cassettes.RemoveAll(cassette => { return !cassette.Capabilities.Contains(CassetteCapabilities.CountedCell); });
			} else {
				cassettes.RemoveAll(cassette => { return cassette.Capabilities.Contains(CassetteCapabilities.CountedCell); });
			}

			// bulk cell
			if (fluidClass.SupportedCassetteCapabilities.Contains(CassetteCapabilities.BulkCell)) {
				cassettes.RemoveAll(cassette => { return !cassette.Capabilities.Contains(CassetteCapabilities.BulkCell); });
			} else {
				cassettes.RemoveAll(cassette => { return cassette.Capabilities.Contains(CassetteCapabilities.BulkCell); });
			}

			// standard
			if (!fluidClass.SupportedCassetteCapabilities.Contains(CassetteCapabilities.Standard)) {
				// The remaining capabilities only exclude: a cassette carrying Standard or a
				// surfactant-free capability survives only if the class lists that capability too.
				cassettes.RemoveAll(cassette => { return cassette.Capabilities.Contains(CassetteCapabilities.Standard); });
			}

			// surfactant free
			if (!fluidClass.SupportedCassetteCapabilities.Contains(CassetteCapabilities.SurfactantFree)) {
				cassettes.RemoveAll(cassette => { return cassette.Capabilities.Contains(CassetteCapabilities.SurfactantFree); });
			}

			if (!fluidClass.SupportedCassetteCapabilities.Contains(CassetteCapabilities.SurfactantFreeLegacy)) {
				cassettes.RemoveAll(cassette => { return cassette.Capabilities.Contains(CassetteCapabilities.SurfactantFreeLegacy); });
			}

			// Example with the built-in list and a class supporting Standard, LowVolume and
			// HighVolume: C1a, L1, M1, T1sf and D1sf are removed, leaving T1 and D1.
			return cassettes;
		}
	}
}
