using System;
using System.Globalization;

namespace Bridelor
{
	/// <summary>
	/// Amounts in a well: volume (nL), concentration (default units) or count, and their text.
	/// Values "in current units" are in the unit the protocol shows for the fluid (Units.CurrentDispenseUnit).
	/// </summary>
	public static partial class Utils
	{
		#region Conversions

		/// <summary>
		/// Concentration (default units) that Volume of the fluid gives in TotalVolume,
		/// or the cell count in Volume for a count stock.
		/// </summary>
		public static double Vol2ConcOrCount(double Volume, Fluid Fluid, double TotalVolume)
		{
			if (Fluid == null || Fluid.StockConcentrationUnit == null)
			{
				return 0.0;
			}
			if (Fluid.StockConcentrationUnit.IsCount)
			{
				// cells/µL times nL: the unit's multiplier takes nL to its volume.
				return Volume * Fluid.StockConcentration * Fluid.StockConcentrationUnit.Multiplier;
			}
			if (TotalVolume <= 0)
			{
				return 0.0;
			}
			return Fluid.StockConcentration * Volume / TotalVolume;
		}

		/// <summary>
		/// Volume (nL) of the fluid that gives ConcOrCount in TotalVolume (not used for a count stock).
		/// </summary>
		public static double ConcOrCount2Vol(double ConcOrCount, Fluid Fluid, double TotalVolume)
		{
			if (Fluid == null || Fluid.StockConcentrationUnit == null)
			{
				return 0.0;
			}

			double stock = Fluid.StockConcentration;

			if (Fluid.StockConcentrationUnit.IsCount)
			{
				stock *= Fluid.StockConcentrationUnit.Multiplier;
				return stock <= 0 ? 0.0 : ConcOrCount / stock;
			}
			return stock <= 0 ? 0.0 : ConcOrCount * TotalVolume / stock;
		}

		/// <summary>
		/// The unit the fluid's amounts are shown in.
		/// </summary>
		public static Unit CurrentUnit(Fluid Fluid)
		{
			return Units.CurrentDispenseUnit(Fluid);
		}

		public static Unit CurrentUnit(RawFluid RawFluid)
		{
			if (RawFluid != null && RawFluid.ByVol == true)
			{
				return Units.CurrentVolumeUnit;
			}
			return Units.CurrentConcentrationOrCountUnit(RawFluid);
		}

		public static double CurrentUnits2DefaultUnits(double Value, Fluid Fluid)
		{
			return Units.ToDefaultUnits(Value, CurrentUnit(Fluid));
		}

		public static double DefaultUnits2CurrentUnits(double Value, Fluid Fluid)
		{
			return Units.FromDefaultUnits(Value, CurrentUnit(Fluid));
		}

		/// <summary>
		/// A well value (volume or concentration/count in default units, as the fluid is dispensed) in current units.
		/// </summary>
		public static double Value2CurrentUnits(double Value, Fluid Fluid)
		{
			return DefaultUnits2CurrentUnits(Value, Fluid);
		}

		/// <summary>
		/// Volume (nL) for a well value (default units) in a well of AssayVolume.
		/// </summary>
		public static double Value2Vol(double Value, Fluid Fluid, double AssayVolume)
		{
			return Fluid.IsDispensedByVolume ? Value : ConcOrCount2Vol(Value, Fluid, AssayVolume);
		}

		public static double CurrentUnits2Vol(double Value, Fluid Fluid, double AssayVolume)
		{
			return Value2Vol(CurrentUnits2DefaultUnits(Value, Fluid), Fluid, AssayVolume);
		}

		/// <summary>
		/// Concentration or count (default units) for a value in current units.
		/// </summary>
		public static double CurrentUnits2ConcOrCount(double Value, Fluid Fluid, double AssayVolume)
		{
			double value = CurrentUnits2DefaultUnits(Value, Fluid);

			return Fluid.IsDispensedByVolume ? Vol2ConcOrCount(value, Fluid, AssayVolume) : value;
		}

		/// <summary>
		/// A volume (nL) as the fluid's value in current units.
		/// </summary>
		public static double Vol2CurrentUnits(double Volume, Fluid Fluid, double AssayVolume)
		{
			double value = Fluid.IsDispensedByVolume ? Volume : Vol2ConcOrCount(Volume, Fluid, AssayVolume);

			return DefaultUnits2CurrentUnits(value, Fluid);
		}

		#endregion

		#region Text

		public static string UnitString(Fluid Fluid)
		{
			return CurrentUnit(Fluid).Name;
		}

		public static string WellCurrentUnitsString(Fluid Fluid)
		{
			return UnitString(Fluid);
		}

		/// <summary>
		/// Raw gives the invariant culture (for files); otherwise the user's culture.
		/// </summary>
		private static CultureInfo FormatCulture(bool Raw)
		{
			return Raw ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;
		}

		private static string SignificantString(double Value, int Digits, bool Raw)
		{
			return Round(Value, Digits).ToString("0.###############", FormatCulture(Raw));
		}

		/// <summary>
		/// Value with at most Decimals decimals, trailing zeros dropped.
		/// </summary>
		private static string DecimalsString(double Value, int Decimals, bool Raw)
		{
			Decimals = EnforceLimit(Decimals, 0, 15);

			string format = Decimals > 0 ? "0." + new string('#', Decimals) : "0";

			return Math.Round(Value, Decimals).ToString(format, FormatCulture(Raw));
		}

		private static string WithUnit(string Text, Unit Unit, bool ShowUnits, bool NoBreak = false)
		{
			if (!ShowUnits || Unit == null)
			{
				return Text;
			}
			return Text + (NoBreak ? "\u00A0" : " ") + Unit.Name;
		}

		/// <summary>
		/// A value in the current volume unit, with Globals.VolSignificant digits
		/// (NoBreak: a no-break space before the unit).
		/// </summary>
		public static string VolFormat(double Value, bool ShowUnits = false, bool Raw = false, bool NoBreak = false)
		{
			return WithUnit(SignificantString(Value, Globals.VolSignificant, Raw), Units.CurrentVolumeUnit, ShowUnits, NoBreak);
		}

		/// <summary>
		/// A well volume (nL) in the current volume unit.
		/// </summary>
		public static string WellVol2VolString(double Volume, bool ShowUnits = false, bool Raw = false, bool NoBreak = false)
		{
			return VolFormat(Units.FromDefaultUnits(Volume, Units.CurrentVolumeUnit), ShowUnits, Raw, NoBreak);
		}

		/// <summary>
		/// A concentration or count in the fluid's current unit, with Globals.ConcSignificant digits (counts to 2 decimals).
		/// </summary>
		public static string ConcOrCountFormat(double Value, Fluid Fluid, bool ShowUnits = false, bool Raw = false)
		{
			Unit unit = Units.CurrentConcentrationOrCountUnit(Fluid);
			string text = unit.IsCount ? DecimalsString(Value, 2, Raw) : SignificantString(Value, Globals.ConcSignificant, Raw);

			return WithUnit(text, unit, ShowUnits);
		}

		/// <summary>
		/// A well value in current units, as volume or as concentration/count.
		/// </summary>
		public static string WellFormat(double Value, Fluid Fluid, bool ShowUnits = false, bool Raw = false)
		{
			return Fluid.IsDispensedByVolume ? VolFormat(Value, ShowUnits, Raw) : ConcOrCountFormat(Value, Fluid, ShowUnits, Raw);
		}

		/// <summary>
		/// A stock concentration given in Unit, with Globals.LgConcDecimals decimals: "50 µM".
		/// </summary>
		public static string LgConcFormat(double Value, Unit Unit, bool ShowUnits = true, bool Raw = false)
		{
			return WithUnit(DecimalsString(Value, Globals.LgConcDecimals, Raw), Unit, ShowUnits);
		}

		/// <summary>
		/// A concentration in default units, shown in Unit.
		/// </summary>
		public static string Concl2LgConcString(double Value, Unit Unit)
		{
			return LgConcFormat(Units.FromDefaultUnits(Value, Unit), Unit);
		}

		/// <summary>
		/// A volume (nL) in the large volume unit (µL) with Globals.LgVolDecimals decimals.
		/// </summary>
		public static string Vol2LgVolString(double Volume, bool ShowUnits = false, bool Raw = false)
		{
			return WithUnit(DecimalsString(Units.FromDefaultUnits(Volume, Units.LargeVolumeUnit), Globals.LgVolDecimals, Raw),
							Units.LargeVolumeUnit, ShowUnits);
		}

		/// <summary>
		/// As Vol2LgVolString with at most MaxDecimals decimals.
		/// </summary>
		public static string Vol2LgVolStringVariable(double Volume, int MaxDecimals)
		{
			return DecimalsString(Units.FromDefaultUnits(Volume, Units.LargeVolumeUnit), MaxDecimals, false);
		}

		/// <summary>
		/// A fill volume of a high-volume cassette (nL) in µL, one decimal fewer than Vol2LgVolString.
		/// </summary>
		public static string Vol2VeryLgFillVolString(double Volume, bool ShowUnits = false, bool Raw = false)
		{
			return WithUnit(DecimalsString(Units.FromDefaultUnits(Volume, Units.LargeVolumeUnit), Globals.LgVolDecimals - 1, Raw),
							Units.LargeVolumeUnit, ShowUnits);
		}

		/// <summary>
		/// A load volume (nL) in µL as the cassette takes it (high-volume cassettes as very large fills).
		/// </summary>
		public static string FormatLoadVolume(Cassette Cassette, double Volume, bool ShowUnits = false)
		{
			if (Cassette != null && Cassette.IsHighVolType)
			{
				return Vol2VeryLgFillVolString(Volume, ShowUnits);
			}
			return Vol2LgVolString(Volume, ShowUnits);
		}

		#endregion
	}
}
