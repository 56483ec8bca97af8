/*
 * Works out the values a titration panel dispenses for one fluid, the volume limits they must
 * respect, and whether a more dilute fluid should replace the whole series ("Shift") or take over
 * its low end ("Extension"). CheckForShiftOrExtension_Pre and _Post fill a ShiftExtensionResult
 * with volumes, a dilution factor range, a chosen existing or new dilution and a recommendation.
 * ProcessShiftExtension then copies that choice into the panel results as ShiftFluid or
 * ExtendFluid, along with the dilution factor and transition volumes. CalculateTitrationValues
 * reads those fields back through AccumTitrationValues and HandleExtension to tag each level with
 * the fluid that dispenses it. An optional MaxValues dictionary can be shared across calls to keep
 * the largest value seen per fluid ID. The remaining methods turn dispense limits into current
 * units and build label and message text from localization keys.
 */
using System;
using System.Collections.Generic;

namespace Bridelor
{
  public static class Titration
  {
    /// <summary>
    /// Both fluid fields are cleared first, so a null result or a recommendation other than Shift
    /// or Extension leaves the panel with neither. When the result names no existing fluid, the
    /// wizard fluids are searched for one with the same root ID and dilution factor, and a new
    /// diluted fluid is created only if none matches. The chosen fluid goes into exactly one of
    /// ShiftFluid or ExtendFluid.
    /// </summary>
    public static void ProcessShiftExtension(TitrationPanelResults r, 
                                      ShiftExtensionResult ser, bool UseWizard = false)
    {
      r.ShiftFluid = null;
      r.ExtendFluid = null;

      if (ser == null) return;
      if (ser.Recommend != Titration.Recommendation.Shift  &&  
          ser.Recommend != Titration.Recommendation.Extension)
      {
        return;
      }

      Fluid shex = null;
      if (ser.ExistingShiftExtensionFluid == null)
      {
        // Search for existing.
        foreach (KeyValuePair<int, Fluid> pair in Globals.CurrentProtocol.WizardFluids)
        {
          Fluid f = pair.Value;
          if (ser.RootFluid.ID == f.RootFluidID &&
            ser.DilutionFactorFromRoot == f.DilutionFactorFromRoot)
          {
            shex = f;
            break;
          }
        }
        if (shex == null)
        {
          // ser.Name is filled by SetDilutionValues when no existing fluid was chosen, so the new
          // fluid gets the name derived there.
          shex = Fluid.CreateDilutedFluid(ser.RootFluid,
            ser.DilutionFactorFromRoot, ser.Name, UseWizard);
        }
      }
      else
      {
        shex = ser.ExistingShiftExtensionFluid;
      }

      // AccumTitrationValues reads the co-titrator factor to scale shifted values, and
      // HandleExtension reads the three RndExt volumes to find the transition point.
      r.DilutionFactorFromCoTitrator = ser.DilutionFactorFromMainTitrator;
      r.RndExtPreferredTransitionVolume = ser.RndExtPreferredTransitionVolume;
      r.RndExtMustTransitionBelowVolume = ser.RndExtMustTransitionBelowVolume;
      r.RndExtCannotTransitionAboveVolume = ser.RndExtCannotTransitionAboveVolume;

      if (ser.Recommend == Titration.Recommendation.Shift) r.ShiftFluid = shex;
      else r.ExtendFluid = shex;
    }



    /// <summary>
    /// CheckForShiftOrExtension_Post accepts the titration undiluted only while the low volume is
    /// above this fraction of the minimum dispense volume, for example above 1.25 when the minimum
    /// is 2.5.
    /// </summary>
    public const double MinVolumeFudgeFactor = 0.5;
    /// <summary>
    /// Upper dispense volume for fluids that are not DMSO class, used by CountTitrationValues, the
    /// Pre check and DispenseVolumeLimits.
    /// </summary>
    public const int AQ_MAX_RECOMMENDED_NL = 1000;
    /// <summary>
    /// A minimum dilution factor at or above this makes the Post check return NoSolution.
    /// </summary>
    private const double DILUTION_LIMIT = 10000;
    /// <summary>
    /// Divided by the factor from the main titrator to give the preferred transition volume, for
    /// example 100 / 10 = 10.
    /// </summary>
    private const double PREFERRED_TRANSITION = 100;

    private static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");

    /// <summary>
    /// ProcessShiftExtension acts only on Shift and Extension; EvaluateDilution produces Shift,
    /// Extension or NoSolution.
    /// </summary>
    public enum Recommendation { OK, NoSolution, Extension, Shift, MultiAccept, SingleAccept };

    // ------------------
    // Dilution Value Calculations
    // ------------------

    // Used by Titration Screen and Well Detail Message
    public static List<IDAndValue> CalculateTitrationValues(TitrationPanelResults r, double AssayVolume,
                   bool IgnoreReplicates = false, Dictionary<int, double> MaxValues = null)
    {
      // The list is built in page order, high to low. A zero level for the main fluid is then
      // appended, the list is reversed for LowToHigh, and each entry is repeated Replicates times
      // in a row. Example: [100, 10] with IncludeZero, LowToHigh and 2 replicates gives [100, 10,
      // 0], then [0, 10, 100], then [0, 0, 10, 10, 100, 100].
      List<IDAndValue> IDValues = new List<IDAndValue>();
      switch (r.Page)
      {
        case 0:
          VolConcPageResults t = r as VolConcPageResults;
          if (t == null) return IDValues;
          // A fixed value is tagged with the shift fluid's ID when one is set, but it is still
          // converted using the main fluid's units.
          int ID = t.ShiftFluid == null ? t.Fluid.ID : t.ShiftFluid.ID;
          double Value = Utils.CurrentUnits2DefaultUnits(t.HighValue, t.Fluid);
          if (t.Fluid.IsCountedCellClass) Value = Math.Round(Value);
          RememberMax(MaxValues, ID, Value);
          IDValues.Add(new IDAndValue(ID, Value));
          break;

        case 1:  // Titration
          TitrationPageResults u = r as TitrationPageResults;
          if (u == null) return IDValues;
          // One series covers all non-zero levels. HandleExtension may then retag its low tail
          // with the extend fluid.
          AccumTitrationValues(IDValues, u.LevelsWithoutZero, u, u.Type, u.HighValue, u.LowValue, u.Spacing, u.N_or_Incr, false, MaxValues);
          HandleExtension(IDValues, u, MaxValues, AssayVolume);
          break;

        case 2:  // Targeted Titration
          TargetedTitrationPageResults v = r as TargetedTitrationPageResults;
          if (v == null) return IDValues;
          // Up to three linear segments are appended high to low: HighCount levels from HighValue
          // to LowestHigh, DenseLevels from DenseHigh to DenseLow, and LowCount from HighestLow to
          // LowValue. Spacing -1 and N 2 do not affect HighLow series.
          if (v.HighCount > 0) AccumTitrationValues(IDValues, v.HighCount, v, TitrationPanel.TitrationTypes.HighLow,
              v.HighValue, v.LowestHigh, -1, 2, false, MaxValues);
          AccumTitrationValues(IDValues, v.DenseLevels, v, TitrationPanel.TitrationTypes.HighLow,
              v.DenseHigh, v.DenseLow, -1, 2, false, MaxValues);
          if (v.LowCount > 0) AccumTitrationValues(IDValues, v.LowCount, v, TitrationPanel.TitrationTypes.HighLow,
              v.HighestLow, v.LowValue, -1, 2, false, MaxValues);
          HandleExtension(IDValues, v, MaxValues, AssayVolume);
          break;
      }
      // The zero level always carries the main fluid's ID, even when a shift or extend fluid tags
      // the other entries.
      if (r.IncludeZero) IDValues.Add(new IDAndValue(r.Fluid.ID, 0));
      if (r.LowToHigh) IDValues.Reverse();

      // With fewer than two replicates, or when replicates are ignored, the list is returned
      // without duplication.
      if (IgnoreReplicates || r.Replicates < 2) return IDValues;

      List<IDAndValue> DupedIDValues = new List<IDAndValue>();
      foreach (IDAndValue idv in IDValues)
      {
        for (int k = 0; k < r.Replicates; k++) DupedIDValues.Add(idv);
      }
      return DupedIDValues;
    }


    /// <summary>
    /// Matches the page 0 branch of CalculateTitrationValues except that counted-cell values are
    /// not rounded here. A null r gives an empty list.
    /// </summary>
    public static List<IDAndValue> CalculateFixedValue(VolConcPageResults r, 
                   Dictionary<int, double> MaxValues = null)
    {
      List<IDAndValue> IDValues = new List<IDAndValue>();
      if (r != null)
      {
        int ID = r.ShiftFluid == null ? r.Fluid.ID : r.ShiftFluid.ID;
        double Value = Utils.CurrentUnits2DefaultUnits(r.HighValue, r.Fluid);
        RememberMax(MaxValues, ID, Value);
        IDValues.Add(new IDAndValue(ID, Value));
      }
      return IDValues;
    }


    // Used entirely by Titration Screen
    public static void CalculateTitrationLimits(TitrationPanelResults r, double AssayVolume,
                      out double LowVol, out double HighVol, out double LowConc, out double HighConc)
    {
      // Every output stays 0 when the page's results cast fails. Low and High are gathered in
      // current units, then mapped to volume and to concentration or count.
      LowVol = HighVol = LowConc = HighConc = 0;
      double Low = 0; double High = 0;

      switch (r.Page)
      {
        case 0:  // VolConc
          VolConcPageResults t = r as VolConcPageResults;
          if (t == null) return;
          Low = High = t.HighValue;
          break;

        case 1:  // Titration
          TitrationPageResults u = r as TitrationPageResults;
          if (u == null) return;
          switch (u.Type)
          {
            case TitrationPanel.TitrationTypes.HighLow:
              Low = u.LowValue;
              High = u.HighValue;
              break;
            default:
              // Non-HighLow series are regenerated with JustLimits, leaving only the first and
              // last level in default units with index 0 as the highest. Example, with default
              // units: a High series from 100 with multiplier 2, inverted to 0.5, over 4 levels
              // gives 100, 50, 25, 12.5, so High is 100 and Low is 12.5.
              List<IDAndValue> AllIDValues = new List<IDAndValue>();
              AccumTitrationValues(AllIDValues, u.LevelsWithoutZero, u, u.Type, u.HighValue, u.LowValue, u.Spacing, u.N_or_Incr, true);
              High = Utils.DefaultUnits2CurrentUnits(AllIDValues[0].Value, r.Fluid);
              Low = Utils.DefaultUnits2CurrentUnits(AllIDValues[1].Value, r.Fluid);
              break;
          }
          break;

        case 2:  // Targeted Titration
          TargetedTitrationPageResults v = r as TargetedTitrationPageResults;
          if (v == null) return;
          Low = v.LowValue;
          High = v.HighValue;
          break;
      }
      LowVol = Utils.CurrentUnits2Vol(Low, r.Fluid, AssayVolume);
      HighVol = Utils.CurrentUnits2Vol(High, r.Fluid, AssayVolume);
      LowConc = Utils.CurrentUnits2ConcOrCount(Low, r.Fluid, AssayVolume);
      HighConc = Utils.CurrentUnits2ConcOrCount(High, r.Fluid, AssayVolume);
    }


    // High and Low are in the base Protocol Volume/Concentration units
    // This version is used internally and not directly accessible to the Titration Screen
    private static void AccumTitrationValues(List<IDAndValue> IDValues, int Levels, TitrationPanelResults r,
      TitrationPanel.TitrationTypes Type, double High = 0, double Low = 0, 
      int Spacing = -1, double N_or_Incr = 2,
      bool JustLimits = false, Dictionary<int, double> MaxValues = null)
    {
      // HighLow series interpolate evenly between Low and High, in log10 space when IsLog. Other
      // types start from one end and step geometrically by CalcMultiplier or, for Spacing 7,
      // arithmetically by N_or_Incr converted to default units. Every value is appended with the
      // shift fluid's ID when one is set, otherwise the main fluid's ID.
      if (Levels < 1) return;
      List<double> ResultList = new List<double>();

      bool IsLow = Type == TitrationPanel.TitrationTypes.Low;
      // CalcMultiplier returns 1 for Spacing 7, so only the increment b moves an arithmetic
      // series.
      bool IsArith = Spacing == 7;  // arithmetic spacing

      double bv = 0;
      double multiplier = 1;
      double b = 0;
      // Endpoints are taken to log10 when IsLog, so interpolation is even on a log scale. Example:
      // Low 1, High 100 and 3 levels give logs 2, 1, 0, which become 100, 10, 1.
      if (Type == TitrationPanel.TitrationTypes.HighLow)
      {
        // Values are "converted", but not units---we are still in the default units
        // All titration calculations are done in the default volume/concentration units
        High = ConvertUserValueToTitratingValue(High, r.Fluid, r.IsLog);
        Low = ConvertUserValueToTitratingValue(Low, r.Fluid, r.IsLog);
      }
      else  // Everything else is handled the same
      {
        // Low series start at Low, all other types at High. The start value is never
        // log-converted.
        bv = IsLow ? Low : High;
        // Before we ever do anything with the starting base value (we're going to use it),
        // convert it to defaut volume/concentration units because that's what we are using here.
        bv = ConvertUserValueToTitratingValue(bv, r.Fluid, false);

        multiplier = CalcMultiplier(Spacing, N_or_Incr);
        
        if (IsArith) b = ConvertUserValueToTitratingValue(N_or_Incr, r.Fluid, false);
        // High series move downward, so the increment is negated or the multiplier inverted.
        // Example: High 1000 with Spacing 0 gives 1000, about 316.2, 100, and so on.
        if (IsArith) // Highs step downwards, so change sign
        {
          if (Type == TitrationPanel.TitrationTypes.High) b = -b;
        }
        else if (Type == TitrationPanel.TitrationTypes.High) multiplier = 1 / multiplier;  // for Log Highs
      }

      double levelValue = 0;
      for (int i = 0; i < Levels; i++)
      {
        if (Type == TitrationPanel.TitrationTypes.HighLow)  // levelValue is already in protocol units
        {
          if (i >= 0 && i < Levels)
          {
            // i = 0 gives High and i = Levels-1 gives Low; a single level gives Low. Example: Low
            // 10, High 50 and 5 levels give 50, 40, 30, 20, 10.
            levelValue = Levels > 1 ? (Low + (High - Low) * ((Levels - i - 1) / (double)(Levels - 1)))
                                  : Low;
            levelValue = ConvertTitratingValueToDefaultUnits(levelValue, r.IsLog);
          }
        }
        else  // levelValue (which is 0) will be replaced with the calculated base value
        {
          levelValue = bv;
          // The step is applied after taking the current value, so the first level equals the
          // start value.
          if (IsArith) bv = levelValue + b; else bv = levelValue * multiplier;
        }

        // Rounding to whole counts happens after the log is undone, so interpolated counts end up
        // integral.
        if (r.Fluid.IsCountedCellClass) levelValue = Math.Round(levelValue);
        // With JustLimits only the first and last levels are kept. A single level is added twice
        // so callers can always read indices 0 and 1.
        if (!JustLimits || i == 0 || i == (Levels - 1))  // High or Low
        {
          // The titration values are still in the same units, just converted
          // if they have to be, below.
          if (r.ShiftFluid != null && r.ShiftFluid.IsDispensedByVolume)
            levelValue = levelValue * r.DilutionFactorFromCoTitrator;

          ResultList.Add(levelValue);
          if (JustLimits && i == 0 && Levels == 1) ResultList.Add(levelValue);
        }
      }
      // Low series are generated ascending, so they are reversed to run high to low like every
      // other type.
      if (IsLow) ResultList.Reverse();

      int tubeFluidID = r.ShiftFluid != null ? r.ShiftFluid.ID : r.Fluid.ID;
      // After the reversal, index 0 holds the first value of the high-to-low list, which is
      // recorded as the tube fluid's maximum.
      if (ResultList.Count > 0) RememberMax(MaxValues, tubeFluidID, ResultList[0]);
      foreach (double val in ResultList) IDValues.Add(new IDAndValue(tubeFluidID, val));
    }


    private static void HandleExtension(List<IDAndValue> IDValues, TitrationPanelResults r,
      Dictionary<int, double> MaxValues, double AssayVolume)
    {
      // Walks the high-to-low list to find the transition point. That point is the first entry
      // whose next entry's volume is below the preferred volume while its own volume is not above
      // the cannot-above limit, or whose own volume is below the must-below limit. That entry and
      // every later one get the extend fluid's ID. Example: with preferred 10, must-below 2 and
      // cannot-above 100, volumes 500, 50, 5, 0.5 switch starting at 50.
      if (IDValues.Count < 1) return;  // indexing will fail
      if (r.ExtendFluid == null) return;

      bool AlreadyExtended = false;
      for (int i = 0; i < IDValues.Count; i++)
      {
        IDAndValue idv = IDValues[i];
        // The last entry has no successor, so it is compared against a freshly constructed
        // IDAndValue.
        IDAndValue NextIDValue = (i + 1 < IDValues.Count) ? IDValues[i + 1] : new IDAndValue();
        // converting to currents because they were already converted to defaults
        double ThisVol = Utils.Round(Utils.Value2Vol(idv.Value, r.Fluid, AssayVolume), 13);
        double NextVol = Utils.Round(Utils.Value2Vol(NextIDValue.Value, r.Fluid, AssayVolume), 13);
        double ExtendedValue = idv.Value;
        // The value used for the extend fluid is scaled by the co-titrator factor only when that
        // fluid is dispensed by volume.
        if (r.ExtendFluid.IsDispensedByVolume)
          ExtendedValue *= r.DilutionFactorFromCoTitrator;

        if (!AlreadyExtended)
        {
          if ((NextVol < r.RndExtPreferredTransitionVolume &&
               ThisVol <= r.RndExtCannotTransitionAboveVolume) ||
              ThisVol < r.RndExtMustTransitionBelowVolume)
          {
            // Only the first extended entry is recorded, and in a high-to-low list it is the
            // extend fluid's largest value.
            RememberMax(MaxValues, r.ExtendFluid.ID, ExtendedValue);
            AlreadyExtended = true;
          }
        }

        if (AlreadyExtended) IDValues[i] = new IDAndValue(r.ExtendFluid.ID, ExtendedValue);
      }
    }


    /// <summary>
    /// A null dictionary turns tracking off. Otherwise the first value for an ID is stored and
    /// later values replace it only when larger.
    /// </summary>
    private static void RememberMax(Dictionary<int, double> MaxValues, int ID, double Value)
    {
      if (MaxValues == null) return;
      if (!MaxValues.ContainsKey(ID)) MaxValues.Add(ID, Value);
      else if (MaxValues[ID] < Value) MaxValues[ID] = Value;
    }



    // Returns the number of levels in the titration that stay within the dispense limits.

    public static int CountTitrationValues(TitrationPanelResults r, double AssayVolume,
      double DMSOLimit, TitrationPanel.TitrationTypes Type, double High = 0, double Low = 0,
      int Spacing = -1, double N_or_Incr = 2)
    {
      // Only High and Low types are counted. Starting from the start value in default units and
      // using the same stepping as AccumTitrationValues, levels are counted until a High series
      // falls below the fluid's minimum dispense volume or a Low series rises above maxav.
      // Counting stops at 10000 levels at most.
      if (Type != TitrationPanel.TitrationTypes.High && Type != TitrationPanel.TitrationTypes.Low)
      {
        return 0;
      }

      // A fluid that uses the total volume cannot be converted to a volume when the assay volume
      // is zero, so no levels are counted.
      if (AssayVolume == 0 && r.Fluid.Calc_UsesTotalVol) return 0;

      bool IsHigh = Type == TitrationPanel.TitrationTypes.High;
      bool IsArith = Spacing == 7;  // arithmetic spacing

      double b = 0;
      // Example: a DMSO-class fluid with AssayVolume 50000 and DMSOLimit 0.01 gets maxav 500;
      // other fluids get AQ_MAX_RECOMMENDED_NL.
      double maxav = Utils.Round(r.Fluid.IsDMSOClass ? AssayVolume * DMSOLimit : AQ_MAX_RECOMMENDED_NL, 13);
      double bv = IsHigh ? High : Low;
      // Convert it to default protocol units for these internal calculation, then back
      bv = ConvertUserValueToTitratingValue(bv, r.Fluid, false);

      double multiplier = CalcMultiplier(Spacing, N_or_Incr);
      // A multiplier of 1 or less would never move a geometric series past its limit. This
      // includes the default case of CalcMultiplier, which returns 1. Arithmetic series are
      // bounded only by the level cap below.
      if (multiplier <= 1 && !IsArith) return 0;  // Makes an infinite loop
      if (IsArith) b = ConvertUserValueToTitratingValue(N_or_Incr, r.Fluid, false);
      if (IsArith)
      {
        if (IsHigh) b = -b;
      }
      else if (IsHigh) multiplier = 1 / multiplier;  // for Log Highs

      int Levels = 0;
      while (true)
      {
        // The limit is checked before counting, so the start value itself counts only if it is
        // within the limit.
        double ThisVol = Utils.Round(Utils.Value2Vol(bv, r.Fluid, AssayVolume), 13);
        if ((IsHigh && ThisVol < r.Fluid.MinDispenseVolume) ||
            (!IsHigh && ThisVol > maxav))
        {
          break;
        }

        Levels++;
        if (Levels > 9999) break;
        if (IsArith) bv += b;
        else bv *= multiplier;
      }
      return Levels;
    }


    /// <summary>
    /// Spacings 0 to 2 give half-, third- and quarter-decade steps (about 3.162, 2.154 and 1.778);
    /// 3 to 5 give fixed factors of 2, 3 and 4; 6 uses N. Any other spacing, including 7 and -1,
    /// gives 1.
    /// </summary>
    private static double CalcMultiplier(int Spacing, double N)
    {
      switch (Spacing)
      {
        case 0: return Math.Pow(10, .5);
        case 1: return Math.Pow(10, 1.0 / 3);
        case 2: return Math.Pow(10, .25);
        case 3: return 2;
        case 4: return 3;
        case 5: return 4;
        case 6: return N;
        default: return 1;
      }
    }

    // The AssayVolume is a "PreNew" Assay Volume.  So it won't include the volume of
    // the set-by-concentration fluids we are creating.  Add it with the multiple fluid class.
    public static double CalcTotalVolume(double AssayVol, List<TitrationPanelResults> TPRList = null,
      int MultiFluidIdx = -1, int MultiFluidCount = 0)
    {
      // Adds each panel's non-varying volume in default units to the given volume, counting the
      // entry at MultiFluidIdx MultiFluidCount times. Example: AssayVol 1000, volumes [10, 20],
      // index 0 and count 3 give 1000 + 30 + 20 = 1050.
      double AssayVolume = AssayVol;
      // In the multi-fluid processing, we use MultiFluidIdx == 0 if there are multiple fluids
      // being used in multiple-fluid mode, to process the multiple fluid class.  In
      // this processing, we don't know how many multiple fluid dispensers there will be, so
      // just use a count.
      if (MultiFluidCount < 1) MultiFluidIdx = -1;
      if (TPRList != null)
      {
        for (int i = 0; i < TPRList.Count; i++)
        {
          double v = TPRList[i].GetNonVaryVolumeInDefaultUnits();
          if (i == MultiFluidIdx) v *= MultiFluidCount;
          AssayVolume += v;
        }
      }
      return AssayVolume;
    }

    // This function is called whenever the Titration Panel Screen changes
    public static (ShiftExtensionResult sr, bool ReturnNow) CheckForShiftOrExtension_Pre(
                                    TitrationPanelResults tpr, double AssayVolume, double DMSOLimit)
    {
      // Fills the result with dispense limits and the high and low volumes. ReturnNow is true when
      // no dilution check applies: a fixed value dispensed by volume, a total-volume fluid with no
      // positive assay volume, or a counted-cell fluid.
      ShiftExtensionResult r = new ShiftExtensionResult();
      r.MaxDispenseVol = tpr.Fluid.IsDMSOClass ? AssayVolume * DMSOLimit : AQ_MAX_RECOMMENDED_NL;
      // Adding fluid ID to the returned structure
      r.MainTitrator = tpr.Fluid;

      // Deal with set by conc fluids
      if (tpr.Page == 0)
      {
        r.SingleValue = true;
        // A fixed value set by concentration continues, so its value is checked like an
        // unspecified volume.
        if (tpr.Fluid.IsDispensedByVolume) return (r, true);
        // if SetByConc, continue as if volume unspecified.
      }
      if (AssayVolume <= 0)
      {
        if (r.MainTitrator.Calc_UsesTotalVol) return (r, true);  // These are Aqueous
      }
      // For total-volume fluids, the maximum dispense volume is passed with the assay volume to
      // Utils.EnforceMaximumRef.
      if (r.MainTitrator.Calc_UsesTotalVol) Utils.EnforceMaximumRef(ref r.MaxDispenseVol, AssayVolume);

      if (tpr.Fluid.IsCountedCellClass)  return (r, true);  // Concentration only

      r.HighVolume = Utils.CurrentUnits2Vol(tpr.HighValue, r.MainTitrator, AssayVolume);
      r.LowVolume = Utils.CurrentUnits2Vol(tpr.LowValue, r.MainTitrator, AssayVolume);
      r.MinDispenseVol = r.MainTitrator.MinDispenseVolume;
      // Attempt to handle that they entered only the
      // High value, so we can figure out Low dispense volume below.
      if (!tpr.IsLog && r.LowVolume == 0)
        r.LowVolume = r.HighVolume / (tpr.LevelsWithoutZero - 1);
      return (r, false);
    }

    /// <summary>
    /// Returns the result unchanged when the low volume is large enough. Otherwise it derives the
    /// allowed dilution factor range, rebases that range onto the root fluid, and prefers the
    /// smallest existing sibling dilution within the range over a new nice factor. It then sets
    /// Recommend and the dilution values.
    /// </summary>
    public static ShiftExtensionResult CheckForShiftOrExtension_Post(ShiftExtensionResult ser)
    {
      // Check to see if we have too small a volume, i.e. outside accuracy
      if (Utils.Round(ser.LowVolume, 13) > Utils.Round(ser.MinDispenseVol * MinVolumeFudgeFactor, 13)) return ser;

      // If we've gotten here, we need to dilute to protect accuracy and precission
      int MinFactorFromRoot = (int)Math.Ceiling(Utils.Round(ser.MinDispenseVol / ser.LowVolume, 13));
      // Example: MinDispenseVol 2.5 and LowVolume 0.5 give a minimum factor of 5; MaxDispenseVol
      // 1000 gives a maximum of 400.
      int MaxFactorFromRoot = (int)Math.Floor(Utils.Round(ser.MaxDispenseVol / ser.MinDispenseVol, 13));
      if (MinFactorFromRoot >= DILUTION_LIMIT || MinFactorFromRoot > MaxFactorFromRoot)
      {
        ser.Recommend = Titration.Recommendation.NoSolution;
        return ser;
      }
      ser.RootFluid = ser.MainTitrator;
      // When the main titrator is itself a dilution, both factors are multiplied by its factor so
      // they count from the root fluid.
      if (ser.MainTitrator.RootFluidID >= 0)
      {
        ser.RootFluid = Globals.CurrentProtocol.FindFluid(ser.MainTitrator.RootFluidID);
        MinFactorFromRoot *= ser.MainTitrator.DilutionFactorFromRoot;
        MaxFactorFromRoot *= ser.MainTitrator.DilutionFactorFromRoot;
      }
      else ser.MainTitrator.DilutionFactorFromRoot = 1;
      ser.MinFactorFromRoot = MinFactorFromRoot;
      ser.MaxFactorFromRoot = MaxFactorFromRoot;
      List<Fluid> ExistingFluids = FindExistingDilutions(ser.RootFluid.ID);
      // Trim list of fluids from ExistingFluids that we don't want---unless they're a winner,
      // then leave them.
      TrimExistingDilutions(ExistingFluids, ser.MinFactorFromRoot, ser.MaxFactorFromRoot);

      // The list is sorted ascending, so index 0 is the smallest in-range factor.
      if (ExistingFluids.Count > 0)
        UseExistingDilutedFluid(ser, ExistingFluids[0]);
      else
        UseNewDilutedFluid(ser, -1);

      EvaluateDilution(ser, true);  // Sets DilutionFactorFromMainTitrator and Recommend

      SetDilutionValues(ser);  // Sets Conc, RndExt's, and Name
      return ser;
    }


    // This function is only called if the Titration Panel Screen doesn't call Pre and Post
    public static ShiftExtensionResult CheckForShiftOrExtension(TitrationPanelResults tpr, 
                                      double AssayVolume, double DMSOLimit)
    {
      // Runs the Pre check and continues to the Post check only when Pre does not ask to stop.
      var (sr, ReturnNow) = CheckForShiftOrExtension_Pre(tpr, AssayVolume, DMSOLimit);

      if (ReturnNow) return sr;

      return CheckForShiftOrExtension_Post(sr);
    }




    // In the sort, make sure diluted fluids with the same parent are sorted
    // by ascending dilution factor.

    public static List<Fluid> FindExistingDilutions(int FindRootFluidID)
    {
      // Collects every protocol fluid with the given root ID, sorted by ascending dilution factor.
      List<Fluid> ExistingFluids = new List<Fluid>();
      foreach (Fluid f in Globals.CurrentProtocol.Fluids)
      {
        if (f.RootFluidID == FindRootFluidID)
          ExistingFluids.Add(f);
      }
      ExistingFluids.Sort(_OrderSiblings);
      return ExistingFluids;
    }

    private static int _OrderSiblings(Fluid f1, Fluid f2)
    {
      return f1.DilutionFactorFromRoot.CompareTo(f2.DilutionFactorFromRoot);
    }

    // Remove fluids from the list if the dilution factor doesn't meet range criteria
    // The list is sorted by the dilution factors.	
    public static void TrimExistingDilutions(List<Fluid> Dilutions, int MinFactor, int MaxFactor)
    {
      // Walking backward keeps RemoveAt from skipping entries. Both bounds are inclusive, so
      // factors equal to Min or Max are kept.
      for (int i = Dilutions.Count - 1; i >= 0; i--)
      {
        if (Dilutions[i].DilutionFactorFromRoot > MaxFactor || Dilutions[i].DilutionFactorFromRoot < MinFactor)
          Dilutions.RemoveAt(i);
      }
    }




    // if (DilutionFactorFromRoot > 1) it is set explicitly by the caller
    public static void UseExistingDilutedFluid(ShiftExtensionResult ser, Fluid f)
    {
      // Reuses the given fluid and takes its factor from the root.
      ser.ExistingShiftExtensionFluid = f;  // Whether it's shift or extend.
      ser.DilutionFactorFromRoot = ser.ExistingShiftExtensionFluid.DilutionFactorFromRoot;
    }

    public static void UseNewDilutedFluid(ShiftExtensionResult ser, int DilutionFactorFromRoot = -1)
    {
      // Pick a nearest nice number of the range allowed (MinFactorFromRoot->MaxFactorFromRoot)
      // which has already been calculated to be in the range we need to use and have room to shift/extend into.
      ser.ExistingShiftExtensionFluid = null;   // Don't re-use it.
      // An explicit factor above 1 is used as given; the default -1 picks a nice factor from the
      // allowed range.
      if (DilutionFactorFromRoot > 1)
      {
        ser.DilutionFactorFromRoot = DilutionFactorFromRoot;
        return;
      }
      ser.DilutionFactorFromRoot = MakeNiceDilutionFactor(ser.MinFactorFromRoot, ser.MaxFactorFromRoot);
    }



    public static int MakeNiceDilutionFactor(int MinFactor, int MaxFactor)
    {
      // Rounds MinFactor up to a multiple of its leading power of ten, falling back to MinFactor
      // if that exceeds MaxFactor. Example: 37 uses 10 and becomes 40; 230 uses 100 and becomes
      // 300, or stays 230 when MaxFactor is 250.
      int smag = (int)Math.Floor(Math.Log10(MinFactor));
      int mag = (int)Utils.Round(Math.Pow(10, smag), 13);
      // round it to the next greater multiple of 10^mag
      int i = (int)Math.Ceiling(MinFactor / (double)mag) * mag;
      if (i > MaxFactor) return MinFactor;
      return i;
    }



    /// <summary>
    /// Shift is chosen when the high volume times the factor from the main titrator still fits the
    /// maximum dispense volume. Otherwise Extension is chosen when the maximum divided by that
    /// factor is at least the minimum dispense volume; if neither holds, the result is NoSolution.
    /// Example: factor 10 and maximum 1000 shift a high of 20 (giving 200), but extend a high of
    /// 200 because 1000 / 10 = 100 ≥ 2.5.
    /// </summary>
    public static Recommendation EvaluateDilution(ShiftExtensionResult ser, bool SetRecommendAndDilution)
    {
      Recommendation Target = Recommendation.NoSolution;
      if (SetRecommendAndDilution)  // During pre/post, we're not ready to reject it as NoSolution
        ser.DilutionFactorFromMainTitrator = ser.DilutionFactorFromRoot /
                                             ser.MainTitrator.DilutionFactorFromRoot;

      if (Utils.Round(ser.HighVolume * ser.DilutionFactorFromMainTitrator, 13) <= Utils.Round(ser.MaxDispenseVol, 13)) 
        Target = Recommendation.Shift;
      else if (Utils.Round(ser.MaxDispenseVol / ser.DilutionFactorFromMainTitrator, 13) >= ser.MinDispenseVol) 
        Target = Recommendation.Extension;
      if (SetRecommendAndDilution) ser.Recommend = Target;
      return Target;
    }

    /// <summary>
    /// Sets the diluted concentration as the root stock divided by the factor from the root. For
    /// Extension it also sets the thresholds HandleExtension reads. Example: factor 10, maximum
    /// 1000 and minimum 2.5 give preferred 10, must-below 2.5 and cannot-above 100. A name is
    /// derived only when a new fluid will be created.
    /// </summary>
    public static void SetDilutionValues(ShiftExtensionResult ser)
    {
      if (!ser.IsShiftOrExtend) return;
      ser.Concentration = ser.RootFluid.StockConcentration / ser.DilutionFactorFromRoot;
      if (ser.Recommend == Titration.Recommendation.Extension)
      {
        ser.RndExtPreferredTransitionVolume = Utils.Round(PREFERRED_TRANSITION / ser.DilutionFactorFromMainTitrator, 13);
        ser.RndExtMustTransitionBelowVolume = Utils.Round(ser.MinDispenseVol, 13);
        ser.RndExtCannotTransitionAboveVolume = Utils.Round(ser.MaxDispenseVol / ser.DilutionFactorFromMainTitrator, 13);
      }
      if (ser.ExistingShiftExtensionFluid == null)
      {
        ser.Name = Fluid.DeriveAName(ser.RootFluid, ser.DilutionFactorFromRoot);
      }
    }

    /// <summary>
    /// Two results match when both reference the same existing fluid, or when they share the root
    /// fluid and the factor from the root.
    /// </summary>
    public static bool IsSameDilutionFluid(ShiftExtensionResult ser1, ShiftExtensionResult ser2)
    {
      if (!ser1.IsShiftOrExtend || !ser2.IsShiftOrExtend) return false;  // no throw.
      if (ser1.ExistingShiftExtensionFluid != null &&
        ser1.ExistingShiftExtensionFluid == ser2.ExistingShiftExtensionFluid)
        return true;
      if (ser1.RootFluid == ser2.RootFluid &&
          ser1.DilutionFactorFromRoot == ser2.DilutionFactorFromRoot)
          return true;
      return false;
    }

    /// <summary>
    /// Converts current units to default units, rounds counted cells, and then applies log10 when
    /// IsLog, so the rounding happens before the log.
    /// </summary>
    public static double ConvertUserValueToTitratingValue(double Value, Fluid SelectedFluid, bool IsLog)
    {
      Value = Utils.CurrentUnits2DefaultUnits(Value, SelectedFluid);
      if (SelectedFluid.IsCountedCellClass) Value = Math.Round(Value);
      if (IsLog) Value = Math.Log10(Value);
      return Value;
    }

    // Given an value in the default units, convert it to the current units
    public static double ConvertTitratingValueToDefaultUnits(double Value, bool IsLog)
    {
      // Only undoes the log10 step; the units are left as they are.
      if (IsLog) Value = Math.Pow(10, Value);
      return Value;
    }

    /// <summary>
    /// Builds a readable summary of the panel results. The page name is prepended after the common
    /// part is built, and the page-specific fields are appended after it.
    /// </summary>
    public static string ResultsString(TitrationPanelResults r)
    {
      VolConcPageResults vcr = null;
      TitrationPageResults tr = null;
      TargetedTitrationPageResults ttr = null;

      string str = "";
      str += "  " + (r.Valid ? "Valid" : "NOTValid");
      str += "  ByVol=" + Fluid.DispensedByVolume(r.Fluid) + "  Units:" + Utils.WellCurrentUnitsString(r.Fluid);
      str += "  LevelsWithZero=" + r.LevelsWithZero + (r.IncludeZero ? "  ZeroIncluded" : "") +
        "  LevelsWithoutZero=" + r.LevelsWithoutZero + "\n";
      str += "Fluid Idx=" + r.Fluid.Idx + "  Name='" + r.Fluid.Name + "'  Conc=" + r.Fluid.ConcentrationString + "\n";
      switch (r.Page)
      {
        case 0:  // VolConc
          vcr = r as VolConcPageResults;
          str = "SetVolConc" + str;
          str += "Value=" + vcr.HighValue;
          break;

        case 1:  // Titration
          tr = r as TitrationPageResults;
          str = "Titration" + str;
          str += tr.Type.ToString() + "  High=" + tr.HighValue + "  Low=" + tr.LowValue + "  " + (tr.IsLog ? "Logarithmic" : "Linear") + "\n";
          str += Utils.StringFromValue(Globals.SpacingList, tr.Spacing) + "  N=" + tr.N_or_Incr + "  Replicates=" + tr.Replicates + "\n";
          str += Utils.StringFromValue(Globals.FlowPatterns, tr.Flow) + " OR " + (tr.LowToHigh ? "LowToHigh" : "HighToLow");
          break;

        case 2:  // Targeted Titration
          ttr = r as TargetedTitrationPageResults;
          str = "TargetedTitration" + str;
          str += "High=" + ttr.HighValue + "  Low=" + ttr.LowValue + "  " + (ttr.IsLog ? "Logarithmic" : "Linear") + "\n";
          str += "Target=" + ttr.Target + "  DenseLevels=" + ttr.DenseLevels +
            "  LowCount=" + ttr.LowCount + "  HighCount=" + ttr.HighCount + "\n";
          str += "HighestLow=" + ttr.HighestLow + "  DenseLow=" + ttr.DenseLow +
            "  DenseHigh=" + ttr.DenseHigh + "  LowestHigh=" + ttr.LowestHigh + "\n";
          str += Utils.StringFromValue(Globals.FlowPatterns, ttr.Flow) + " OR " + (ttr.LowToHigh ? "LowToHigh" : "HighToLow");
          break;
      }
      return str;
    }


    /// <summary>
    /// The low limit is the fluid's minimum dispense volume, or 0.01 for an SEFV fluid when the
    /// DISABLE_SEFV_1_NL_DISPENSING feature is on. The high limit is a DMSO fraction of the assay
    /// volume or AQ_MAX_RECOMMENDED_NL. It is 0 for aqueous fluids that don't use the total volume,
    /// and otherwise capped against a positive assay volume when the fluid uses the total volume.
    /// </summary>
    public static void DispenseVolumeLimits(Fluid f, double DMSOLimit, double AssayVolume,
                                            out double LowLimitVol, out double HighLimitVol)
    {
      LowLimitVol = f.FluidIsSEFV && Globals.FeatureEnabled("DISABLE_SEFV_1_NL_DISPENSING") ?
                    0.01 : f.MinDispenseVolume;
      HighLimitVol = f.IsDMSOClass ? AssayVolume * DMSOLimit : AQ_MAX_RECOMMENDED_NL;
      if (!f.Calc_UsesTotalVol && f.IsAqueousClass) HighLimitVol = 0;
      if (f.Calc_UsesTotalVol && AssayVolume > 0)
        Utils.EnforceMaximumRef(ref HighLimitVol, AssayVolume);
    }

    public static void LimitVols2CurrentUnits(double LowLimitVol, double HighLimitVol, Fluid f,
                          double AssayVolume, out double LowLimit, out double HighLimit)
    {
      LowLimit = Utils.Vol2CurrentUnits(LowLimitVol, f, AssayVolume);
      HighLimit = Utils.Vol2CurrentUnits(HighLimitVol, f, AssayVolume);
    }

    public static void LimitValues2CurrentUnits(double LowLimitVol, double HighLimitVol, 
                        double LowLimitConc, double HighLimitConc, Fluid f,
                        out double LowLimit, out double HighLimit)
    {
      // Takes the volume limits for fluids dispensed by volume and the concentration limits
      // otherwise.
      LowLimit  = Utils.Value2CurrentUnits(f.IsDispensedByVolume ? LowLimitVol : LowLimitConc, f);
      HighLimit = Utils.Value2CurrentUnits(f.IsDispensedByVolume ? HighLimitVol : HighLimitConc, f);
    }


    public static void DispenseLimitsCurrentUnits(Fluid f, double DMSOLimit, double AssayVolume, 
                                                  out double LowLimit, out double HighLimit)
    {
      DispenseVolumeLimits(f, DMSOLimit, AssayVolume, out double LowLimitVol, out double HighLimitVol);
      LimitVols2CurrentUnits(LowLimitVol, HighLimitVol, f, AssayVolume, out LowLimit, out HighLimit);
    }
    public static void AccumulateDispenseLimitsCurrentUnits(Fluid f, double DMSOLimit, double AssayVolume,
                                                  ref double AccumLowLimit, ref double AccumHighLimit)
    {
      DispenseLimitsCurrentUnits(f, DMSOLimit, AssayVolume, out double LowLimit, out double HighLimit);
      // Narrows a running range across fluids by keeping the largest low and the smallest positive
      // high; a running value of 0 or less counts as unset. Example: a running (1, 500) with (2.5,
      // 300) becomes (2.5, 300), and a new high of 0 is ignored.
      if (LowLimit > AccumLowLimit || AccumLowLimit <= 0) AccumLowLimit = LowLimit;
      if (HighLimit > 0 && (HighLimit < AccumHighLimit || AccumHighLimit <= 0)) AccumHighLimit = HighLimit;
    }

    public static (double low, double high) DispenseLimitsWithOverrideCurrentUnits(Fluid f,
               double DMSOLimit, double AssayVolume, double MinDispense = -1, double MaxDispense = -1)
    {
      double LowLimit, HighLimit;
      // If either override is 0 or more, both overrides are returned as given, so the other may
      // still be -1.
      if (MinDispense >= 0 || MaxDispense >= 0)
      { LowLimit = MinDispense; HighLimit = MaxDispense; }
      else
        DispenseLimitsCurrentUnits(f, DMSOLimit, AssayVolume, out LowLimit, out HighLimit);
      return (LowLimit, HighLimit);
    }

    public static string DispenseRangeString(Fluid f, double LowLimit, double HighLimit, bool SimpleMessage=false)
    {
      // A low limit of 0 produces no message.
      if (LowLimit == 0) return "";
      string LowString = Utils.WellFormat(LowLimit, f, false, false);
      string HighString = Utils.WellFormat(HighLimit, f, false, false);
      string msg;
      if (HighLimit == 0)
      {
        if (f.FluidIsSEFV && Globals.FeatureEnabled("DISABLE_SEFV_1_NL_DISPENSING"))
          LowString = (double.Parse(LowString) / 10).ToString();
        // A high limit of 0 selects the minimum-only message keys.
        msg = SimpleMessage ? "S.Titration.SimpleMin" : "S.Titration.MinValue";
        return UILocalization.GetStringWithParameters(msg, new object[] { LowString, HighString, Utils.UnitString(f) }, false);
      }
      else
      {
        // The PasteRange is for aqueous classes.
        if (SimpleMessage) msg = "S.Titration.SimpleRange";
        else msg = f.IsAqueousClass ? "S.Titration.PasteRange" : "S.Titration.ValidRange";
        return UILocalization.GetStringWithParameters(msg, new object[] { LowString, HighString, Utils.UnitString(f) }, false);
      }
    }



    /// <summary>
    /// The key combines the type tag with a suffix, taken from Fluid.ModeSuffix when no suffix is
    /// passed and a fluid is given. A type outside the three cases leaves the tag empty.
    /// </summary>
    public static string TypeLabel(TitrationPanel.TitrationTypes type, Fluid fluid = null, string suffix = null)
    {
      string tag = "";
      switch (type)
      {
        case TitrationPanel.TitrationTypes.HighLow:  tag = "S.Titration.TypeHiLo";  break;
        case TitrationPanel.TitrationTypes.High:     tag = "S.Titration.TypeHi";  break;
        case TitrationPanel.TitrationTypes.Low:      tag = "S.Titration.TypeLo";  break;
      }
      if (suffix == null && fluid != null) suffix = Fluid.ModeSuffix(fluid);
      return UILocalization.GetString(tag + suffix, false);
    }

    public static string HighLabel(Fluid fluid = null, string suffix = null)
    {
      // The suffix follows the same rule as TypeLabel.
      if (suffix == null && fluid != null) suffix = Fluid.ModeSuffix(fluid);
      return UILocalization.GetString("S.Titration.HiValue" + suffix, false);
    }

    public static string LowLabel(Fluid fluid = null, string suffix = null)
    {
      // The suffix follows the same rule as TypeLabel.
      if (suffix == null && fluid != null) suffix = Fluid.ModeSuffix(fluid);
      return UILocalization.GetString("S.Titration.LoValue" + suffix, false);
    }
  }
}
