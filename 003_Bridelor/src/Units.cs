using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

namespace Bridelor
{
    // this class holds all of the data needed for concentration unit conversion
    public static class Units
    {
        /// <summary>
        /// Each collection's default unit has Multiplier 1: nL for volume, µM for molarity and
        /// ng/mL for mass.
        /// </summary>
        public static ObservableCollection<Unit> VolumeUnits = new ObservableCollection<Unit>
        {
            new Unit(UnitID.µL,     "µL",   "uL",   0.001,  UnitType.Volume),
            new Unit(UnitID.nL,     "nL",   "nL",   1,      UnitType.Volume),
            new Unit(UnitID.pL,     "pL",   "pL",   1000,   UnitType.Volume)
        };
        /// <summary>
        /// logM shares M's multiplier. The log step is applied separately wherever IsLogM is
        /// checked.
        /// </summary>
        public static ObservableCollection<Unit> MolarityConcentrationUnits = new ObservableCollection<Unit>
        {
            new Unit(UnitID.M,      "M",    "M",    0.000001,   UnitType.Molarity),
            new Unit(UnitID.mM,     "mM",   "mM",   0.001,      UnitType.Molarity),
            new Unit(UnitID.µM,     "µM",   "uM",   1,          UnitType.Molarity),
            new Unit(UnitID.nM,     "nM",   "nM",   1000,       UnitType.Molarity),
            new Unit(UnitID.pM,     "pM",   "pM",   1000000,    UnitType.Molarity),
            new Unit(UnitID.logM,   "logM", "logM", 0.000001,   UnitType.Molarity)
        };
        public static ObservableCollection<Unit> MassConcentrationUnits = new ObservableCollection<Unit>
        {
            new Unit(UnitID.mg_mL,      "mg/mL",    "mg/mL",    0.000001,   UnitType.Mass),
            new Unit(UnitID.µg_mL,      "µg/mL",    "ug/mL",    0.001,      UnitType.Mass),
            new Unit(UnitID.ng_mL,      "ng/mL",    "ng/mL",    1,          UnitType.Mass),
            new Unit(UnitID.pg_mL,      "pg/mL",    "pg/mL",    1000,       UnitType.Mass)
        };
        /// <summary>
        /// The count multipliers are not applied by the conversion methods below, because they
        /// return count values unchanged.
        /// </summary>
        public static ObservableCollection<Unit> CountConcentrationUnits = new ObservableCollection<Unit>
        {
            new Unit(UnitID.count,      "cell(s)",      "cell(s)",          1,          UnitType.CountByVol),
            new Unit(UnitID.count_µL,   "cells/µL",     "cells/uL",         0.001,      UnitType.CountByVol),
            new Unit(UnitID.count_mL,   "cells/mL",     "cells/mL",         0.000001,   UnitType.CountByVol)
        };
        /// <summary>
        /// These stay null until Initialize runs. D300ConcUnit and the count lookups return null
        /// before then.
        /// </summary>
        public static Unit D300MolarityConcentrationUnit;
        public static Unit D300MassConcentrationUnit;
        public static Unit DefaultAndLegacyStockConcentrationUnit;
        public static Unit DefaultCellStockConcentrationUnit;
        public static Unit LargeVolumeUnit;
        public static Unit CountUnit;
        public static ObservableCollection<Unit> SelectableStockConcentrationUnits;                    // the molarity and mass stock concentration units for the protocol editor stock concentrations
        public static ObservableCollection<Unit> SelectableCountStockConcentrationUnits;                // the cells/uL and cells/mL stock concentration units for the protocol editor stock concentrations

        // this is an alternative to FindUnitByName that is faster to run, but is much less flexible and user friendly
        // each Unit has an ID, and string ID, and there are functions that look for either
        public static Unit FindUnitByID(Collection<Unit> InCollection, UnitID ID)
        {
            return InCollection.FirstOrDefault(unit => unit.ID == ID);
        }
        public static Unit FindUnitByStringID(Collection<Unit> InCollection, String FindStringID)
        {
            // This matches the enum member name, not the display name, so "µL" must be spelled
            // exactly as the UnitID member is, with the µ character.
            return InCollection.FirstOrDefault(unit => unit.ID.ToString() == FindStringID);
        }

        // search by name: this checks all of the different possible names for a unit, making it flexible and friendly
        // units are found by looking at their Name and CleanName (e.g. the Name is µL while the CleanName is uL)
        public static Unit FindUnitByName(Collection<Unit> InCollection, String FindName)
        {
            // Matching ignores case, so "ul", "UL" and "µL" all find µL. A null FindName throws
            // here.
            string Search = FindName.ToLowerInvariant();

            foreach (Unit Unit in InCollection)
                if (Search == Unit.Name.ToLowerInvariant() || Search == Unit.CleanName.ToLowerInvariant())
                    return Unit;

            return null;
        }
        /// <summary>
        /// Collections are searched in order volume, molarity, mass, count, and the first match
        /// wins.
        /// </summary>
        public static Unit FindUnitByName(String FindName)
        {
            Unit VUnit = FindUnitByName(Units.VolumeUnits, FindName);
            if (VUnit != null) return VUnit;

            Unit cUnit = FindUnitByName(Units.MolarityConcentrationUnits, FindName);
            if (cUnit != null) return cUnit;

            Unit mUnit = FindUnitByName(Units.MassConcentrationUnits, FindName);
            if (mUnit != null) return mUnit;

            Unit CUnit = FindUnitByName(Units.CountConcentrationUnits, FindName);
            return CUnit;
        }

        // specific volume/concentration search functions: these are simply limiting searches for volume or concentrations
        // concentration searches also make sure that the units are molarity/mass/count
        public static Unit FindVolumeUnitByStringID(String FindStringID)
        {
            return FindUnitByStringID(Units.VolumeUnits, FindStringID);
        }
        public static Unit FindConcentrationUnitByStringID(String FindStringID)
        {
            Unit VUnit = FindUnitByStringID(Units.MolarityConcentrationUnits, FindStringID);
            if (VUnit != null) return VUnit;
            VUnit = FindUnitByStringID(Units.MassConcentrationUnits, FindStringID);
            if (VUnit != null) return VUnit;
            VUnit = FindUnitByStringID(Units.CountConcentrationUnits, FindStringID);
            return VUnit;
        }
        public static Unit FindConcentrationUnitByName(String FindName)
        {
            Unit CUnit = FindUnitByName(FindName);
            // Volume units are found by name but rejected here, so a volume name returns null.
            if (CUnit != null && (CUnit.Type == UnitType.Molarity || CUnit.Type == UnitType.Mass || CUnit.Type == UnitType.CountByVol))
                return CUnit;
            return null;
        }



        // These are currentUnit-related functions that take into account the concentration/count units.
        public static Unit CurrentVolumeUnit
        {
            get
            {
                if (Globals.CurrentProtocol != null)
                    return Globals.CurrentProtocol.VolumeUnit;
                return Globals.DefaultVolumeUnit;
            }
        }
        /// <summary>
        /// The first step sets PascalStyleProtocol to true when there is no current protocol, and
        /// that case uses the global defaults.
        /// </summary>
        public static Unit CurrentConcentrationOrCountUnit(UnitType Type)
        {
            // first check if this is an actual protocol, as opposed to an independent dispense or unit value
            bool PascalStyleProtocol = Globals.CurrentProtocol == null;
            // The count unit is the same with or without a protocol.
            if (Type == UnitType.CountByVol) return CountUnit;
            // Any type that is not Count or Mass, including Volume, falls through to a molarity
            // unit.
            if (Type == UnitType.Mass) return (PascalStyleProtocol ? Globals.DefaultMassConcentrationUnit : Globals.CurrentProtocol.MassConcentrationUnit);
            else return (PascalStyleProtocol ? Globals.DefaultMolarityConcentrationUnit : Globals.CurrentProtocol.MolarityConcentrationUnit);
        }
        /// <summary>
        /// A null unit gives the default molarity unit directly and is not resolved through the
        /// protocol.
        /// </summary>
        public static Unit CurrentConcentrationOrCountUnit(Unit UnitType)
        {
            if (UnitType == null)
                return Globals.DefaultMolarityConcentrationUnit;
            return CurrentConcentrationOrCountUnit(UnitType.Type);
        }
        public static Unit CurrentConcentrationOrCountUnit(Fluid FluidUnitType)
        {
            if (FluidUnitType == null)
                return Globals.DefaultMolarityConcentrationUnit;
            return CurrentConcentrationOrCountUnit(FluidUnitType.StockConcentrationUnit.Type);
        }
        public static Unit CurrentConcentrationOrCountUnit(RawFluid RawFluidUnitType)
        {
            // A missing fluid or stock unit is resolved by the default stock unit's type, so with
            // a protocol it still follows the protocol's unit.
            if (RawFluidUnitType == null || RawFluidUnitType.StockConcentrationUnit == null)
                return CurrentConcentrationOrCountUnit(Globals.DefaultStockConcentrationUnit.Type);
            return CurrentConcentrationOrCountUnit(RawFluidUnitType.StockConcentrationUnit.Type);
        }
        public static Unit CurrentDispenseUnit(Fluid FluidUnitType)
        {
            // A volume-dispensed fluid always uses the volume unit, whatever its stock
            // concentration type is.
            if (FluidUnitType.IsDispensedByVolume)
                return CurrentVolumeUnit;
            return CurrentConcentrationOrCountUnit(FluidUnitType);
        }


        // Uses the linear converter to convert to the default units from the source units.
        public static double ToDefaultUnits(double SourceValue, Unit SourceUnits)
        {
            // Count-type values pass through unchanged, so cells/µL and cells/mL are never scaled
            // by their Multiplier here.
            if (SourceUnits.IsCount)
                return SourceValue;
            // logM values arrive as exponents and must be made linear before dividing. -3 logM
            // becomes 0.001 M, and 0.001 / 0.000001 gives 1000 µM.
            if (SourceUnits.IsLogM)
                SourceValue = Math.Pow(10, SourceValue);
            // Multiplier is the number of this unit in one default unit, so dividing gives default
            // units. 5 mM / 0.001 gives 5000 µM.
            return SourceValue / SourceUnits.Multiplier;
        }

        // Uses the linear converter to convert from the default units to destination units.
        public static double FromDefaultUnits(double Value, Unit DestinationUnits)
        {
            if (DestinationUnits.IsCount)
                return Value;
            // Multiplying by the multiplier turns default units into destination units. 1000 µM *
            // 0.000001 gives 0.001 M.
            var ConvertedValue = Value * DestinationUnits.Multiplier;
            // Log10 of zero gives negative infinity and of a negative value gives NaN, so a logM
            // destination needs a positive value.
            if (DestinationUnits.IsLogM)
                ConvertedValue = Math.Log10(ConvertedValue);
            return ConvertedValue;
        }

        // Uses the linear converter to convert the source value and units to destination units.
        public static double ConvertBetweenUnits(double SourceValue, Unit SourceUnits, Unit DestinationUnits)
        {
            // Only the source type is checked. A count source comes back unchanged whatever the
            // destination is.
            if (SourceUnits.IsCount)
                return SourceValue;
            if (SourceUnits.IsLogM)
                SourceValue = Math.Pow(10, SourceValue);
            // Dividing and then multiplying goes through the default unit. 2 mg/mL / 0.000001 *
            // 0.001 gives 2000 µg/mL.
            var ConvertedValue = (SourceValue / SourceUnits.Multiplier * DestinationUnits.Multiplier);
            if (DestinationUnits.IsLogM)
                ConvertedValue = Math.Log10(ConvertedValue);
            return ConvertedValue;
        }

        // Is the log(M) concentration conversion active for the specificied ThisFluid?
        public static bool logMUnitsActive(Fluid ThisFluid)
        {
            // logM only applies inside a protocol and only to fluids dispensed by concentration.
            if (Globals.CurrentProtocol == null || ThisFluid == null || ThisFluid.IsDispensedByVolume) return false;
            return CurrentConcentrationOrCountUnit(ThisFluid).IsLogM;
        }

        // Is the log(M) concentration conversion active for the specificied ThisRawFluid?
        public static bool logMUnitsActive(RawFluid ThisRawFluid)
        {
            // The stock unit may be null here. The RawFluid overload then follows the protocol's
            // unit for the default stock unit's type.
            if (Globals.CurrentProtocol == null || ThisRawFluid == null || ThisRawFluid.ByVol == true) return false;
            return CurrentConcentrationOrCountUnit(ThisRawFluid).IsLogM;
        }

        // convert from the specified linear units to the log units
        public static double ToLog(Fluid ThisFluid, double Value)
        {
            // When logM is active the value is already a log and is returned as is. Otherwise
            // 0.001 becomes -3.
            return (logMUnitsActive(ThisFluid) ? Value : Math.Log10(Value));
        }

        // convert from the specified log units to the linear units
        public static double ToLinear(Fluid ThisFluid, double Value)
        {
            // When logM is active, -3 becomes 0.001. Otherwise the value is already linear.
            return (logMUnitsActive(ThisFluid) ? Math.Pow(10, Value) : Value);
        }

        // convert from display units to log units
        public static double FromLog(Fluid ThisFluid, double Value)
        {
            // When logM is inactive, the value is treated as a log and raised to a power of 10.
            return (logMUnitsActive(ThisFluid) ? Value : Math.Pow(10, Value));
        }

        // convert from display units to linear units
        public static double FromLinear(Fluid ThisFluid, double Value)
        {
            // When logM is active, the linear value is turned into a log, so it must be positive.
            return (logMUnitsActive(ThisFluid) ? Math.Log10(Value) : Value);
        }

        // assigns the commonly used units and the selectable stock concentration units from the unit collections
        public static void Initialize()
        {
            // Each lookup uses a UnitID member name. A name with no match leaves the field null
            // and gives no error.
            LargeVolumeUnit = FindUnitByStringID(Units.VolumeUnits,                "µL");
            CountUnit = FindUnitByStringID(Units.CountConcentrationUnits,          "count");
            DefaultAndLegacyStockConcentrationUnit = FindUnitByStringID(Units.MolarityConcentrationUnits,     "mM");
            DefaultCellStockConcentrationUnit = FindUnitByStringID(Units.CountConcentrationUnits,   "count_µL");
            D300MolarityConcentrationUnit = FindUnitByStringID(Units.MolarityConcentrationUnits,     "mM");
            D300MassConcentrationUnit = FindUnitByStringID(Units.MassConcentrationUnits,           "µg_mL");

            // The selectable lists hold the same instances as the main collections, so comparing
            // by reference against them works.
            SelectableStockConcentrationUnits = new ObservableCollection<Unit>()
            {
                FindUnitByStringID(Units.MolarityConcentrationUnits, "mM"),
                FindUnitByStringID(Units.MolarityConcentrationUnits, "µM"),
                FindUnitByStringID(Units.MassConcentrationUnits, "mg_mL"),
                FindUnitByStringID(Units.MassConcentrationUnits, "µg_mL"),
            };
            SelectableCountStockConcentrationUnits = new ObservableCollection<Unit>()
            {
                FindUnitByStringID(Units.CountConcentrationUnits, "count_µL"),
                FindUnitByStringID(Units.CountConcentrationUnits, "count_mL"),
            };
        }
    }

    // a class that represents a volume or concentration (molarity, mass, count) unit, like nL, M, or ng/mL
    [DebuggerDisplay("{Name,nq}")]
    public class Unit
    {
        public UnitID ID { get; set; }
        public String Name { get; set; }
        public String CleanName { get; set; }
        public double Multiplier { get; set; }
        public UnitType Type { get; set; }
        public bool IsLogM { get { return ID == UnitID.logM; } }
        public bool IsCount { get { return Type == UnitType.CountByVol; } }
        public bool IsConcentrationType { get { return Type == UnitType.Mass || Type == UnitType.Molarity; } }

        // Convert the concentration unit here to the appropriate concentration unit, and return it.  This stops having to do lots of annoying special-cases,
        // (like units that don't exist in d300 .rxf) and the code is simplified, because we can just call this instead of another whole CurrentD300Unit function.
        // If this function gets a D300 unit, it just returns that same unit.
        public Unit D300ConcUnit
        {
            get
            {
                // Every non-mass type, including count and volume, maps to the molarity unit.
                if (Type == UnitType.Mass) return Units.D300MassConcentrationUnit;
                return Units.D300MolarityConcentrationUnit;
            }
        }
        public HPD.D100.FlConcUnits D300FlConcUnit
        {
            get
            {
                // Only mass maps to the gram-per-liter code. Every other type is sent as molarity.
                if (Type == UnitType.Mass) return HPD.D100.FlConcUnits.Mass_gramPerLiter;
                return HPD.D100.FlConcUnits.Molarity;
            }
        }

        public Unit(UnitID ID, String Name, String CleanName, double Multiplier, UnitType Type)
        {
            this.ID = ID;
            this.Name = Name;
            this.CleanName = CleanName;
            this.Multiplier = Multiplier;
            this.Type = Type;
        }
    }
}
