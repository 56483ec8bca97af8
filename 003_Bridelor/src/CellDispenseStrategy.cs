/*
 * Keeps the fixed cell dispense strategies for protocols (three) and fluids (two) and resolves
 * them by ID or abbreviation. The two ObservableCollections are the source. LoadStrategies copies
 * them into ID-keyed dictionaries, and every ID lookup reads those dictionaries, so LoadStrategies
 * must run once before any lookup. Unknown IDs either yield null or fall back to ID 1. The
 * COUNTED_CELL feature flag controls presentation: when it is off, names become a generic
 * localized label with the ID, descriptions are empty, and abbreviations are blanked during
 * loading.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace Bridelor {
	[DebuggerDisplay("{ID}  {Name}")]
	public class CellDispenseStrategy {
		/// <summary>
		/// Position here is the display order that DisplayOrderFromStrategyID reports. The fluid
		/// list reuses IDs 1 and 2 with its own resource keys.
		/// </summary>
		public static ObservableCollection<CellDispenseStrategy> ProtocolStrategyList = new ObservableCollection<CellDispenseStrategy> {
			new CellDispenseStrategy(1, "Occupancy", "S.CellDispenseStrategy.ProtocolOccupancy.Name", "S.CellDispenseStrategy.ProtocolOccupancy.Desc"),
			new CellDispenseStrategy(2, "Speed", "S.CellDispenseStrategy.ProtocolSpeed.Name", "S.CellDispenseStrategy.ProtocolSpeed.Desc"),
			new CellDispenseStrategy(3, "Selective", "S.CellDispenseStrategy.Selective.Name", "S.CellDispenseStrategy.Selective.Desc"),
		};
		public static ObservableCollection<CellDispenseStrategy> FluidStrategyList = new ObservableCollection<CellDispenseStrategy> {
			new CellDispenseStrategy(1, "Occupancy", "S.CellDispenseStrategy.Occupancy.Name", "S.CellDispenseStrategy.Occupancy.Desc"),
			new CellDispenseStrategy(2, "Speed", "S.CellDispenseStrategy.Speed.Name", "S.CellDispenseStrategy.Speed.Desc"),
		};
		/// <summary>
		/// Filled only by LoadStrategies. Until then, ID lookups return null, or in GetValidType
		/// fail on the missing key 1.
		/// </summary>
		public static Dictionary<int, CellDispenseStrategy> ProtocolStrategies = new Dictionary<int, CellDispenseStrategy>(); 
		public static Dictionary<int, CellDispenseStrategy> FluidStrategies = new Dictionary<int, CellDispenseStrategy>();
		static bool StrategiesAreLoaded = false;

		public int ID { get; private set; }
		public string Abbr { get; private set; }
        public string NameKey { get; private set; }
        /// <summary>
        /// Resolved on every read; with COUNTED_CELL off, the resource key is ignored and
        /// DefaultName builds the label from the ID.
        /// </summary>
        public string Name {
            get {
                if (!Globals.FeatureEnabled("COUNTED_CELL")) return DefaultName(ID);
                return UILocalization.GetString(NameKey, false);
            }
        }

        public static string DefaultName(int ID) {
            return UILocalization.GetString("S.CellDispenseStrategy", false) + $" {ID}";
        }

		public string DescriptionKey { get; private set; }
		public string Description {
			get {
                if (!Globals.FeatureEnabled("COUNTED_CELL")) return "";
                return UILocalization.GetString(DescriptionKey, true);
            }
		}

		public CellDispenseStrategy(int ID, string Abbr, string NameKey, string DescriptionKey) {
			this.ID = ID;
			this.Abbr = Abbr;
			this.NameKey = NameKey;
			this.DescriptionKey = DescriptionKey;
		}
		public static string TypeAbbr(int StrategyID, bool IncludeParen = false, bool AddSpace = false) {
            CellDispenseStrategy strategy = GetStrategy(StrategyID);
            string abbr = strategy == null ? "" : strategy.Abbr;
            if (IncludeParen) abbr = $"[{abbr}]";
            // Example: ID 2 with both options gives "[Speed] ". An unknown ID with IncludeParen
            // gives "[]", and since that has length 2, AddSpace still appends a space.
            if (AddSpace && abbr.Length > 0) abbr += " ";
			return abbr;
		}

		/// <summary>
		/// Uses the protocol list only and falls back to strategy 1 for unknown IDs.
		/// </summary>
		public static string TypeName(int StrategyID) {
			CellDispenseStrategy strategy = GetValidType(StrategyID);
			return strategy.Name;
		}
		public static string TypeDescription(int StrategyID, bool IncludeName=false) {
			CellDispenseStrategy strategy = GetValidType(StrategyID);
			string description = strategy.Description;
            // Only a null description drops the newline; an empty one still gives the name
            // followed by a newline.
            if (IncludeName) description = description == null ? strategy.Name : $"{strategy.Name}\n{description}";
			return description;
        }

		public static CellDispenseStrategy GetStrategy(int StrategyID, bool fluid_list = false) {
			if (fluid_list) {
				if (FluidStrategies.ContainsKey(StrategyID)) return FluidStrategies[StrategyID];
				return null;
			}
			if (ProtocolStrategies.ContainsKey(StrategyID)) return ProtocolStrategies[StrategyID];
			return null;
		}
		public static bool TypeIsValid(int StrategyID, bool fluid_list = false) {
			if (fluid_list) return FluidStrategies.ContainsKey(StrategyID);
			return ProtocolStrategies.ContainsKey(StrategyID);
        }
		/// <summary>
		/// Returns true when the ID was unknown and has been reset to 1, and false when it was left
		/// as is.
		/// </summary>
		public static bool Validate(ref int StrategyID, bool fluid_list = false) {
            if (fluid_list) {
                if (FluidStrategies.ContainsKey(StrategyID)) return false;
            } else {
                if (ProtocolStrategies.ContainsKey(StrategyID)) return false;
            }
			StrategyID = 1;
			return true;
        }
		public static int GetValidStrategyID(int StrategyID, bool fluid_list = false) {
			if (fluid_list) {
				if (FluidStrategies.ContainsKey(StrategyID)) return StrategyID;
			} else {
				if (ProtocolStrategies.ContainsKey(StrategyID)) return StrategyID;
			}
			return 1;
		}
		public static CellDispenseStrategy GetValidType(int StrategyID, bool fluid_list = false) {
			if (fluid_list) {
				if (FluidStrategies.ContainsKey(StrategyID)) return FluidStrategies[StrategyID];
				return FluidStrategies[1];
			}
			if (ProtocolStrategies.ContainsKey(StrategyID)) return ProtocolStrategies[StrategyID];
			return ProtocolStrategies[1];
		}

		/// <summary>
		/// Searches the lists rather than the dictionaries, so it works before LoadStrategies;
		/// matching ignores case.
		/// </summary>
		public static CellDispenseStrategy GetStrategy(string TypeAbbr, bool fluid_list = false) {
			if (fluid_list) {
				return FluidStrategyList.FirstOrDefault(StrategyType => string.Equals(StrategyType.Abbr, TypeAbbr, StringComparison.InvariantCultureIgnoreCase));
			}
			return ProtocolStrategyList.FirstOrDefault(StrategyType => string.Equals(StrategyType.Abbr, TypeAbbr, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Returns the position in the chosen list, e.g. protocol ID 3 gives 2; unknown IDs give
        /// int.MaxValue so they sort after every known strategy.
        /// </summary>
        public static int DisplayOrderFromStrategyID(int StrategyID, bool fluid_list = false) {
            if (fluid_list) {
                for (int i =0; i < FluidStrategyList.Count; i++) { if (FluidStrategyList[i].ID == StrategyID) { return i; } }
            } else {
                for (int i =0; i < ProtocolStrategyList.Count; i++) { if (ProtocolStrategyList[i].ID == StrategyID) { return i; } }
            }
            return int.MaxValue;
        }

        /// <summary>
        /// Returns a new list, so callers can reorder or trim it without touching the static
        /// collections.
        /// </summary>
        public static List<CellDispenseStrategy> GetAllStrategies(bool fluid_list = false) {
			if (fluid_list) return new List<CellDispenseStrategy>(FluidStrategyList);
			return new List<CellDispenseStrategy>(ProtocolStrategyList);
        }

        /// <summary>
        /// A second call throws, because Dictionary.Add rejects the repeated IDs. Blanking Abbr
        /// changes the shared objects, so TypeAbbr and the abbreviation search see empty strings
        /// afterwards.
        /// </summary>
        public static void LoadStrategies() {
            foreach (CellDispenseStrategy strategy in ProtocolStrategyList) {
                ProtocolStrategies.Add(strategy.ID, strategy);
                if (!Globals.FeatureEnabled("COUNTED_CELL")) strategy.Abbr = "";
            }
            foreach (CellDispenseStrategy strategy in FluidStrategyList) {
                FluidStrategies.Add(strategy.ID, strategy);
                if (!Globals.FeatureEnabled("COUNTED_CELL")) strategy.Abbr = "";
            }
            StrategiesAreLoaded = true;
        }
	}
}
