/*
 * Holds titration panel page settings after parsing: an abstract results type with three
 * page-specific subclasses, each setting its Page number (0, 1 or 2) in its constructor, plus a
 * raw holder for unparsed input. Clone uses MemberwiseClone, so the copy shares the Fluid,
 * ShiftFluid and ExtendFluid references with the original rather than duplicating them. Only the
 * volume/concentration page reports a non-varying volume; the other two pages always return 0.
 */
using System;
using System.Diagnostics;

namespace Bridelor
{
	[DebuggerDisplay("{Fluid.Name}  Filled={Filled}  Valid={Valid}  High={HighValue}")]
	public abstract class TitrationPanelResults
	{
		public int Page;

		public bool Filled = false;
		public bool Valid = false;
		public int LevelsWithoutZero = 0;
		public bool IncludeZero = false;
		public int LevelsWithZero = 0;
		public int Replicates = 0;
		public Fluid Fluid = null;
		public double HighValue = 0.0;
		public double LowValue = 0.0;
		public bool IsLog;
		public int Flow;
		public bool LowToHigh = true;
		public Fluid ShiftFluid = null;
		public Fluid ExtendFluid = null;
		public int DilutionFactorFromCoTitrator = 0;
		/// <summary>
		/// These three start as NaN rather than zero, so code can test double.IsNaN to tell an
		/// unset limit from a real zero volume.
		/// </summary>
		public double RndExtPreferredTransitionVolume = double.NaN;
		public double RndExtMustTransitionBelowVolume = double.NaN;
		public double RndExtCannotTransitionAboveVolume = double.NaN;

		public abstract TitrationPanelResults Clone();
		public abstract double GetNonVaryVolumeInDefaultUnits();

	}

	public class VolConcPageResults : TitrationPanelResults
	{
		public VolConcPageResults() : base() {Page = 0;}

		public override TitrationPanelResults Clone()
		{
			return (VolConcPageResults)this.MemberwiseClone();
		}

		/// <summary>
		/// Returns 0 unless the page is Valid and its fluid is not calculated from total volume;
		/// otherwise it converts HighValue with Utils.CurrentUnits2Vol. Fluid must be set whenever
		/// Valid is true, because it is dereferenced here.
		/// </summary>
		public override double GetNonVaryVolumeInDefaultUnits()
		{
			if (!Valid)
				return 0.0;
			if (Fluid.Calc_UsesTotalVol)
				return 0.0;

			return Utils.CurrentUnits2Vol(HighValue, Fluid, 0.0);
		}
	}

	public class TitrationPageResults : TitrationPanelResults
	{
		public TitrationPanel.TitrationTypes Type = TitrationPanel.TitrationTypes.VolLevel;
		public int Spacing = 0;
		public double N_or_Incr = 0.0;
		public TitrationPageResults() : base() {Page = 1;}

		public override TitrationPanelResults Clone()
		{
			return (TitrationPageResults) this.MemberwiseClone();
		}
		public override double GetNonVaryVolumeInDefaultUnits()
		{
			return 0.0;
		}
	}

	public class TargetedTitrationPageResults : TitrationPanelResults
	{
		public double Target = 0.0;
		public int DenseLevels = 0;
		public int LowCount = 0;
		public int HighCount = 0;
		public double HighestLow = 0.0;
		public double DenseLow = 0.0;
		public double DenseHigh = 0.0;
		public double LowestHigh = 0.0;
		public TargetedTitrationPageResults() : base() { Page = 2;  }

		public override TitrationPanelResults Clone()
		{
			return (TargetedTitrationPageResults) this.MemberwiseClone();
		}
		public override double GetNonVaryVolumeInDefaultUnits()
		{
			return 0.0;
		}
	}

	/// <summary>
	/// Keeps page inputs as entered: numbers stay strings, and radio-button and list choices stay
	/// as flags and indices rather than parsed values.
	/// </summary>
	public class TitrationPageRaw
	{

		public int Page;
		public Fluid Fluid = null;
		public string Count;

		public bool HiLoRBSet;
		public bool HiRBSet;
		public bool LoRBSet;

		public string Value;
		public string HiValue;
		public string LoValue;

		public string Target;
		public string DenseCount;


		public string LinRange;
		public string LogRange;
		public bool IncludeZero;
		public int LogLinIdx;

		public int SpacingIdx;
		public string N;
		public string Incr;

		public string Replicates;
		public int FlowIdx;
		public int DirectionIdx;
	}

}
