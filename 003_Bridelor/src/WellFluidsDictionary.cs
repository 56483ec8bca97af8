using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.XPath;

using Humanizer;


namespace Bridelor
{
    /// <summary>
    /// This class is a data structure used by the Well object to track which fluids
    /// are dispensed into that specific well.  Its mutable as dispenses in wells
    /// can change as the result of changing stock concentrations, number of cells
    /// dispensed for cell lines, backfill requirements, etc.
    /// 
    /// It maintains two sets of data:
    /// 
    ///   1. A list of all fluids being dispensed into the well, 
    ///      either as concentrations
    ///      OR volumes OR counts, as well as other information.
    ///      
    ///   2. A list of all the fluids grouped by class (and within
    ///      a class, by dispense group), and of how much volume is
    ///      being dispensed as each group. In combination with the
    ///      total volume, this tracks how much volume is available
    ///      for backfill for each class/dispense group.
    /// 
    /// All iteration between volume, concentration, and count happens
    /// globally across all wells to avoid threaded deadlocks.
    /// </summary>
    public class WellFluidsDictionary
    {
        // Handling iteration
        public const double ITERATE_CHG_THRESHOLD = 0.001; // if change in a dispense is less than this amount, don't count that it changed
        public const double BACKFILL_CHECK_NL = 2.0; // don't allow a change of less volume than this to affect the iteration loop.
        public const double PCT_BACKFILL_VOL_LIMIT = 1.5; // Don't let % backfills exceed this percent of the max volume in these wells.
        public const double MAX_VOL_NL = 10000; // enforce that volume should never exceed this amount in a single well. 

        // Keeps track of which fluids or backfills are being dispensed in this well. 
        // Also, anything that has changed about this well (through either a concentration,
        // count, or well volume change).  This is meant to reduce the time when
        // calculating a new dispense method after a change.
        // Backfills are keyed off of the ClassData object (in which they are a field).
        private List<FluidData> FluidDataList = new List<FluidData>();
        private List<ClassData> ClassDataList = new List<ClassData>();

        // When these changes are read out of the dictionary object (or, in the case of
        // the fluids and volumes, when the fluid or class is deleted), they are cleared immediately
        // so that they aren't updated multiple times.
        private List<int> ChangedFluidVolumeOrValue = new List<int>(); // by ID
        private List<int> ChangedBackfillVolume = new List<int>(); // by ID
        private List<int> ChangedBackfill = new List<int>(); // by ID
        private int TotalVolumeBackfillIdx = -1;

        public int CellFluidCount => FluidDataList.Where(fd =>
        {
            Fluid f = Globals.CurrentProtocol.FindFluid(fd.FluidID);
            return f.IsCountedCellClass;
        }).Count();
        public int FluidCount => FluidDataList.Count;
        public int ClassCount => ClassDataList.Count;
        public double TotalFluidsVolume { get; private set; }
        public double TotalBackfillVolume { get; private set; }
        public double TotalFluidsAndBackfillVolume => TotalFluidsVolume + TotalBackfillVolume;

        public bool HasDMSOFluidOrBackfill { get; private set; } // must be aqueous to turn this to false
        public double TotalDMSOVolume { get; private set; }
        public bool HasAqueousFluidOrBackfill { get; private set; } // must be DMSO to turn this to false
        public double TotalAqueousVolume { get; private set; }

        double CalcAgainstVolForTotalVolBackfill = 0;

        // Calculates the full dispense dictionary based on the nature of the fluids,
        // including iterations over multiple levels of backfill
        public void CalcAndIterate(Well ParentWell)
        {
            Well w = ParentWell;
            Protocol p = w.ParentPlate.ParentProtocol;
            double base_volume = w.ParentPlate.AssayVolume;

            // If we're moving between protocols or replacing cell data, don't try to recalc
            if (p.IsLoading || UndoRedo.Undoing)
            {
                return;
            }

            Fluid[] fluids = null;
            int[] FluidIdx2ClassIdx = null;
            BackfillGroup[] backfills = null;
            bool[] classIsDMSO = null;
            double[] AddedClassVol = null;
            double[] ClassBackfillVol = null;

            // begin iteration
            int loop = 0;
            bool no_change = true;
            fluids = new Fluid[FluidDataList.Count];
            FluidIdx2ClassIdx = new int[FluidDataList.Count];
            for (int i = 0; i < FluidDataList.Count; i++) // create a temp holder for the fluids
            {
                fluids[i] = p.FindFluid(FluidDataList[i].FluidID); // cache for later
                FluidIdx2ClassIdx[i] = GetOrCreateClassDataIdxForClass(fluids[i].ClassID); //cache
            }

            backfills = new BackfillGroup[ClassDataList.Count];
            classIsDMSO = new bool[ClassDataList.Count];
            AddedClassVol = new double[ClassDataList.Count];
            ClassBackfillVol = new double[ClassDataList.Count];
            TotalVolumeBackfillIdx = -1;
            for (int i = 0; i < ClassDataList.Count; i++) // create a temp holder for commonly used class data info
            {
                classIsDMSO[i] = FluidClass.ClassIsDMSO(ClassDataList[i].ClassID);
                backfills[i] = p.GetGroup(ClassDataList[i].BackfillID); // cache for later
                ClassBackfillVol[i] = ClassDataList[i].BackfillVolume; // cache value
                if (backfills[i] != null && backfills[i].IsTotalVolBackfill)
                {
                    TotalVolumeBackfillIdx = i;
                }
            }

            double FluidVolSum = 0;
            double BackfillVolSum = 0;
            double PrevFluidVolSum = 0;
            double PrevPrevFluidVolSum = 0;
            double NewCalcAgainstVol = 0;
            bool VolLimited = false;
            bool HasSomething = false;
            bool MaxConcLimited = false;
            bool NoVolLimited = false;
            bool CannotIterate = false;
            bool PctBackfillLimited = false;

            do
            {
                // reset
                no_change = true;
                // Volumes for this pass are computed against the assay volume plus the fluid and
                // backfill totals from the previous pass, so each pass feeds the next until no
                // dispense moves by more than ITERATE_CHG_THRESHOLD.
                double totalPlusBackfillVol = base_volume + FluidVolSum + BackfillVolSum;
                PrevPrevFluidVolSum = PrevFluidVolSum;
                // Rebuilt below from the assay volume plus every count, volume and backfill
                // dispense in this pass; two passes later it decides whether concentration fluids
                // may still get a volume.
                PrevFluidVolSum = base_volume;
                FluidVolSum = 0;
                BackfillVolSum = 0;
                PctBackfillLimited = false;

                for (int i = 0; i < ClassDataList.Count; i++) // compute vol of each class
                {
                    AddedClassVol[i] = 0;
                }

                for (int i = 0; i < FluidDataList.Count; i++)  // updates amounts (conc, count, vol) for each fluid, if needed
                {
                    FluidData fd = FluidDataList[i];
                    Fluid f = fluids[i]; // cached

                    switch (f.DispenseBy) // see if any updates are needed based on what is by concentration or CV
                    {
                        case Fluid.DispenseType.Concentration:
                            double NewVol;
                            // If our concentration is at least what this fluid has as its stock, don't
                            // even try to dispense it, because it makes no sense.
                            if (fd.ConcentrationOrCount >= f.StockConcentration && !f.IsCellClass)
                            {
                                NewVol = 0;
                                MaxConcLimited = true;
                            }
                            else
                            {
                                // On the first loop every fluid gets a volume; on later loops a
                                // volume is computed only while the fluid total from two loops
                                // back is positive, otherwise it is forced to zero and the well is
                                // flagged NoVolForConc.
                                if (loop == 0 || PrevPrevFluidVolSum > 0) // first time through, prevent break after 1st iteration.
                                {
                                    NewVol = Utils.ConcOrCount2Vol(fd.ConcentrationOrCount, f, totalPlusBackfillVol);
                                    if (NewVol > MAX_VOL_NL) // enforce Max volume
                                    {
                                        NewVol = MAX_VOL_NL;
                                        VolLimited = true;
                                    }
                                }
                                else
                                {
                                    // Having nothing dispensed is acceptable in this specific on the first iteration
                                    // to avoid incorrectly limiting volume above.
                                    NewVol = 0;
                                    NoVolLimited = true;
                                }
                            }

                            // A relative change of at most 0.001 (0.1%) is treated as no change,
                            // so a 100 nL dispense must move by more than 0.1 nL to keep the loop
                            // running.
                            double ChgPctAbs = Utils.ChangePctAbs(fd.Volume, NewVol);
                            if (ChgPctAbs > ITERATE_CHG_THRESHOLD) // don't create too many loops for tiny differences
                            {
                                no_change = false; // if a volume changes for a fluid dispensed by concentration
                                fd.Volume = NewVol; // save to var
                                Utils.EnsureInList(ChangedFluidVolumeOrValue, fd.FluidID); // mark that this fluid's vol has officially changed
                            }
                            break;

                        case Fluid.DispenseType.CountVolume:
                        // Count fluids get their volume computed against 0 instead of the well
                        // volume, so the well volume never feeds back into them; an overridden
                        // volume is left as is.
                        case Fluid.DispenseType.CountSingle: // NOTE: in here, if the user overrides the volume, we end up changing the count!
                            if (!fd.VolumeIsOverriden)
                            {
                                // Only skipped when overridden, and the overridden value still
                                // flows into the class and well totals below.
                                fd.Volume = Utils.ConcOrCount2Vol(fd.ConcentrationOrCount, f, 0); // cv fluids don't play into total vol
                            }
                            PrevFluidVolSum += fd.Volume; // fluids that aren't dispensed by Volume add their volume to the starting total vol
                            break;

                        case Fluid.DispenseType.Volume:
                            // Volume fluids keep their volume fixed and only their concentration
                            // or count is recomputed against the current well volume.
                            fd.ConcentrationOrCount = Utils.Vol2ConcOrCount(fd.Volume, f, totalPlusBackfillVol);
                            PrevFluidVolSum += fd.Volume;  // fluids that are dispensed by vol add their volume to the starting total vol
                            break;
                    }

                    // FluidData is a struct, so the edited copy has to be written back into the
                    // list or the change is lost.
                    FluidDataList[i] = fd;  // store the updated fluid data

                    int c = FluidIdx2ClassIdx[i]; // cached
                    AddedClassVol[c] += fd.Volume; // add up how much volume we're adding for this class + dispense std  
                    FluidVolSum += fd.Volume; // update temp var for next loop
                    HasSomething = true;
                }

                for (int i = 0; i < ClassDataList.Count; i++) // fill backfills
                {
                    BackfillGroup bg = backfills[i]; // cached
                    if (bg == null) // skip any backfills with invalid backfill IDs
                    {
                        ClassBackfillVol[i] = 0;
                        continue;
                    }

                    double bgVolumeNeeded = 0;

                    switch (bg.Type) // calc the total volume for each backfill group *with fluids in it*
                    {
                        case BackfillTypes.ToMaxVolume:
                        case BackfillTypes.ToVolume:
                        case BackfillTypes.ToMaxTotalVolume:
                        case BackfillTypes.ToTotalVolume:
                            bgVolumeNeeded = bg.Param; // 'set to' volumes are constants
                            break;
                        case BackfillTypes.ToAssayVolumePct:
                            // A percent backfill takes a fraction of the whole well volume
                            // including backfills, e.g. Param 0.1 with 500 nL gives 50 nL.
                            bgVolumeNeeded = totalPlusBackfillVol * bg.Param; // percents are always of the total well vol
                            // Caps the percent backfill at 1.5 times the well volume without this
                            // backfill's own share, e.g. (500 - 50) * 1.5 = 675 nL; the first loop
                            // is never capped so the requested percent is tried once.
                            double vol_limit = (totalPlusBackfillVol - ClassBackfillVol[i]) * PCT_BACKFILL_VOL_LIMIT;
                            if (loop > 0 && bgVolumeNeeded > vol_limit) // don't allow at least the first loop to be limited (so user knows desired % going in)
                            {
                                Utils.WriteToConsole("Limiting " + (bg.Param * 100).ToString() + "% backfill to " + vol_limit.ToString() + " on loop " + loop.ToString());
                                bgVolumeNeeded = vol_limit;
                                PctBackfillLimited = true;
                            }
                            break;
                    }

                    // get amount needed to reach max in each group
                    // unless the required backfill is the total vol, then non-backfill volume is needed
                    // for determination above about the 2nd loop.
                    double classVolume;
                    // The total-volume backfill measures itself against everything in the well
                    // except its own previous backfill, not just its own class, so it fills the
                    // whole well up to Param.
                    if (i == TotalVolumeBackfillIdx) // this is the total well vol backfill group, always starts with total vol and subtracts backfill contribution
                    {
                        NewCalcAgainstVol = totalPlusBackfillVol - ClassBackfillVol[i];
                        classVolume = NewCalcAgainstVol;
                    }
                    else
                    {
                        classVolume = AddedClassVol[i];
                    }
                    // Backfill is the shortfall to the target, never negative: target 300 nL with
                    // 250 nL of class volume gives 50 nL, and 350 nL gives 0.
                    double NewBackfillVol = Utils.EnforceMinimum(bgVolumeNeeded - Utils.Round(classVolume, 13 /* big number to allow for no loss */), 0.0);
                    PrevFluidVolSum += NewBackfillVol; // backfill volume also adds to the starting total vol
                    double ChgPctAbs = Utils.ChangePctAbs(ClassBackfillVol[i], NewBackfillVol);
                    if (ChgPctAbs > ITERATE_CHG_THRESHOLD) // don't create too many loops for tiny differences
                    {
                        no_change = false;
                        ClassBackfillVol[i] = NewBackfillVol;
                        Utils.EnsureInList(ChangedBackfillVolume, bg.ID); // mark that this backfill vol has officially changed
                    }

                    BackfillVolSum += ClassBackfillVol[i]; // used only for rewinding iteration history (see below)
                    HasSomething = true;

                } // foreach grouping
            } while (((loop == 0 && HasSomething) || !no_change) && ++loop < 50); // while (not yet off the first iteration and we actually have fluids) or (not converged on volumes)

            // Reaching 50 passes means no convergence; the last computed values are kept and the
            // well is flagged CannotIterate.
            if (loop >= 50)
            {
                CannotIterate = true; // should probably never happen
            }

            // difference in calculated and starting volume
            TotalFluidsVolume = 0;
            TotalBackfillVolume = 0;
            TotalDMSOVolume = 0;
            TotalAqueousVolume = 0;
            HasDMSOFluidOrBackfill = HasAqueousFluidOrBackfill = false;

            // update the dispense class list object for the final values
            for (int i = ClassDataList.Count - 1; i >= 0; i--)
            {
                ClassData a = ClassDataList[i];

                if (backfills[i] != null && backfills[i].IsMaxVolBackfill)
                {
                    double AddedClassVolumeForThisClass = i == TotalVolumeBackfillIdx ? NewCalcAgainstVol : AddedClassVol[i];
                    double ShouldBeCalculatedAgainstVolume = i == TotalVolumeBackfillIdx ? CalcAgainstVolForTotalVolBackfill : a.ClassVolume;
                    // Compares after rounding to 13 places so float noise does not flag the
                    // backfill as changed; the total-volume backfill is compared against the
                    // volume it was measured against last time, not its class volume.
                    if (Utils.Round(ShouldBeCalculatedAgainstVolume, 13) != Utils.Round(AddedClassVolumeForThisClass, 13)) // calc based on new/old class vol
                    {
                        Utils.EnsureInList(ChangedBackfill, backfills[i].ID); //  mark that this backfill group has technically changed, b/c its max vol is different
                    }
                }

                a.ClassVolume = AddedClassVol[i];
                a.BackfillVolume = ClassBackfillVol[i];

                if (i == TotalVolumeBackfillIdx)
                {
                    // Kept across calls so the next calculation can tell whether the total-volume
                    // backfill's base volume moved.
                    CalcAgainstVolForTotalVolBackfill = NewCalcAgainstVol;
                }               

                double ClassVol2Add = a.ClassVolume + a.BackfillVolume;
                if (classIsDMSO[i]) // we want to know if we have DMSO in this well
                {
                    TotalDMSOVolume += ClassVol2Add;
                }
                else
                {
                    TotalAqueousVolume += ClassVol2Add;
                }

                // A class is dropped only when it has no volume and no backfill assigned; a class
                // that still has a backfill stays even with zero volume.
                if (a.ClassVolume == 0 && a.BackfillID < 0) // if the class dispense and the backfill are 0, remove this class
                {
                    ClassDataList.RemoveAt(i);
                    if (i < TotalVolumeBackfillIdx)
                    {
                        TotalVolumeBackfillIdx--;
                    }
                }
                else
                {
                    ClassDataList[i] = a;
                    TotalFluidsVolume += a.ClassVolume;
                    TotalBackfillVolume += a.BackfillVolume;

                    // must be either/or
                    if (classIsDMSO[i])
                    {
                        HasDMSOFluidOrBackfill = true;
                    }
                    else
                    {
                        HasAqueousFluidOrBackfill = true;
                    }
                }
            }

            // last, but extremely important, set the below-min-vol alert on the well
            bool isBelowMin = false;
            for (int i = 0; i < FluidDataList.Count; i++)
            {
                Fluid f = fluids[i];
                if (!f.NoDispense && FluidDataList[i].Volume > 0)
                {
                    if (FluidDataList[i].Volume < f.MinDispenseVolumeForComparison)
                    {
                        isBelowMin = true;
                    }
                }
            }
            ParentWell.BelowMinVol = isBelowMin;
            // DMSOLimitCheck runs after the DMSO and aqueous totals above have been rebuilt.
            ParentWell.DMSOLimitCheck();
			ParentWell.AboveStockConc = MaxConcLimited; // also used for no fluids allowed in cond
            ParentWell.NoVolForConc = NoVolLimited; // conc > 0 but limited to 0 vol 
            ParentWell.VolLimited = VolLimited;
            ParentWell.PctBackfillLimited = PctBackfillLimited;
            ParentWell.CannotIterate = CannotIterate;
        }

        // This is called when we need to do things to the UI to show that these values need updating.
        // The lists are reset when this is read out.
        public void GetChangeListsAndClear(out List<int> ChangedFluidVolumeOrValue, out List<int> ChangedBackfillVolume, out List<int> ChangedBackfill)
        {
            // Locks are always taken in this same order; any other code that takes more than one
            // of these locks must use the same order or the two can deadlock.
            lock (this.ChangedFluidVolumeOrValue) // just lock all 3 to make it easy -- we use at different times
            {
                lock (this.ChangedBackfillVolume)
                {
                    lock (this.ChangedBackfill)
                    {
                        // The caller gets the filled lists and this object starts over with empty
                        // ones, so each change is reported only once.
                        ChangedFluidVolumeOrValue = this.ChangedFluidVolumeOrValue;
                        this.ChangedFluidVolumeOrValue = new List<int>();
                        ChangedBackfillVolume = this.ChangedBackfillVolume;
                        this.ChangedBackfillVolume = new List<int>();
                        ChangedBackfill = this.ChangedBackfill;
                        this.ChangedBackfill = new List<int>();
                    }
                }
            }
        }

        
        // Internal getters -- returns the index in the dictionary that the information can be found

        private int GetFluidDataIdx(int FluidID)
        {
            for (int i = 0; i < FluidDataList.Count; i++) { if (FluidDataList[i].FluidID == FluidID) { return i; } } return -1;
        }
        /// <summary>
        /// An unknown ID returns a new empty FluidData rather than failing, so callers must use
        /// HasFluid or TryGetFluidData to tell the cases apart.
        /// </summary>
        public FluidData GetFluidData(int FluidID) { int i = GetFluidDataIdx(FluidID); return i >= 0 ? FluidDataList[i] : new FluidData(FluidID); }
        public bool TryGetFluidData(int FluidID, out FluidData Data) { int i = GetFluidDataIdx(FluidID); Data = i >= 0 ? FluidDataList[i] : new FluidData(FluidID); return i >= 0; }
        private (FluidData, int) GetFluidDataAndIdx(int FluidID) { int i = GetFluidDataIdx(FluidID); return (i >= 0 ? FluidDataList[i] : new FluidData(FluidID), i); }
        private void SetFluidData(int Idx, FluidData NewFluidData, bool IsJunkWell = false)
        {
            // A fluid with zero volume and zero concentration or count is dropped from the list;
            // junk wells are allowed to keep zero entries.
            if (NewFluidData.Volume == 0 && NewFluidData.ConcentrationOrCount == 0 && !IsJunkWell) // ok to find zero volumes at this point for junk wells
            {
                if (Idx >= 0) // necessary?  should be.
                {
                    FluidDataList.RemoveAt(Idx);
                }
            }
            else
            {
                if (Idx >= 0)
                {
                    FluidDataList[Idx] = NewFluidData;
                }
                else
                {
                    FluidDataList.Add(NewFluidData);
                }
            }
        }


        private int GetClassDataIdxForClass(int ClassID)
        {
            for (int i = 0; i < ClassDataList.Count; i++) { if (ClassDataList[i].ClassID == ClassID) { return i; } } return -1;
        }
        private int GetClassDataIdxForBackfill(int BackfillID)
        {
            for (int i = 0; i < ClassDataList.Count; i++) { if (ClassDataList[i].BackfillID == BackfillID) { return i; } } return -1;
        }
        private int GetClassDataIdxForTotalVolumeBackfill(Protocol ParentProtocol)
        {
            for (int i = 0; i < ClassDataList.Count; i++)
            {
                BackfillGroup bg = ParentProtocol.GetGroup(ClassDataList[i].BackfillID);
                if (bg != null && bg.IsTotalVolBackfill)
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Called while caching fluids in CalcAndIterate, so a fluid whose class has no entry adds
        /// one with no backfill; that entry is then removed again if it stays at zero volume.
        /// </summary>
        private int GetOrCreateClassDataIdxForClass(int ClassID)
        {
            for (int i = 0; i < ClassDataList.Count; i++)
            {
                if (ClassDataList[i].ClassID == ClassID)
                {
                    return i;
                }
            }
            ClassDataList.Add(new ClassData(ClassID));
            return ClassDataList.Count - 1;
        }

        public ClassData GetClassDataForClass(int ClassID) { int i = GetClassDataIdxForClass(ClassID); return i >= 0 ? ClassDataList[i] : new ClassData(ClassID); }
        /// <summary>
        /// When no class uses this backfill, returns a placeholder with class -1 and the given
        /// backfill ID.
        /// </summary>
        public ClassData GetClassDataForBackfill(int BackfillID) { int i = GetClassDataIdxForBackfill(BackfillID); return i >= 0 ? ClassDataList[i] : new ClassData(-1, 0, BackfillID); }
        public double? GetCalcAgainstVolumeForBackfill(int BackfillID) // Note that our internal use does not use this -- it uses the temp var CalcAgainstVolForTotalVolBackfill instead -- so don't change this without careful thought
        {
            int i = GetClassDataIdxForBackfill(BackfillID);
            // Returns null when no class is in this backfill; for the total-volume backfill it
            // returns the base volume it was measured against rather than its class volume.
            return i >= 0 ? i == TotalVolumeBackfillIdx ? CalcAgainstVolForTotalVolBackfill : ClassDataList[i].ClassVolume : (double?)null;
        }
        private int GetClassDataAndIdxForClass(int ClassID, out ClassData Data) { int i = GetClassDataIdxForClass(ClassID); Data = i >= 0 ? ClassDataList[i] : new ClassData(ClassID); return i; }
        private int GetClassDataAndIdxForTotalVolumeBackfill(Protocol ParentProtocol, out ClassData Data) { int i = GetClassDataIdxForTotalVolumeBackfill(ParentProtocol); Data = i >= 0 ? ClassDataList[i] : new ClassData(-1); return i; }
        private void SetClassData(int Idx, ClassData NewClassData)
        {
            if (Idx >= 0)
            {
                ClassDataList[Idx] = NewClassData;
            }
            else
            {
                ClassDataList.Add(NewClassData);
            }
        }
        private void SetClassData(ClassData NewClassData) { SetClassData(GetClassDataIdxForClass(NewClassData.ClassID), NewClassData); }

        public bool HasFluid(int FluidID) { return GetFluidDataIdx(FluidID) >= 0; }
        public List<int> GetFluidIDs() { List<int> keys = new List<int>(); foreach (FluidData fd in FluidDataList) { keys.Add(fd.FluidID); } return keys; }

        public List<FluidData> GetFluidDataCopy() { return new List<FluidData>(FluidDataList); } // always use this for enumerating outside
        public List<ClassData> GetClassDataCopy() { return new List<ClassData>(ClassDataList); } // always use this for enumerating outside

        // backfill
        public bool HasBackfill()
        {
            for (int i = 0; i < ClassDataList.Count; i++)
            {
                if (ClassDataList[i].BackfillID >= 0) { return true; }
            }
            return false;
        }
        public bool InBackfillGroup(int BackfillID) { return GetClassDataIdxForBackfill(BackfillID) >= 0; }

        // get sorted list of backfills in this well
        public List<int> GetSortedBackfillIDs()
        {
            var cd_list = new List<ClassData>();
            for (int i = 0; i < ClassDataList.Count; i++)
            {
                if (ClassDataList[i].BackfillID >= 0)
                {
                    cd_list.Add(ClassDataList[i]);
                }
            }
            // Sorted by the class display order, not by backfill ID.
            cd_list.Sort(OrderClassData);
            List<int> return_list = new List<int>();
            foreach (ClassData cd in cd_list)
            {
                return_list.Add(cd.BackfillID);
            }
            return return_list;
        }
        private int OrderClassData(ClassData cd1, ClassData cd2)
        {
            int one = FluidClass.DisplayOrderFromClassID(cd1.ClassID);
            int two = FluidClass.DisplayOrderFromClassID(cd2.ClassID);

            return one.CompareTo(two);
        }

        // Fluid Settor Methods
        public void SetNewFluidValueAndIterate(Well ParentWell, int FluidID, double NewValue, bool ByVol, bool IsJunkWell = false)
        {
            var (fd, i) = GetFluidDataAndIdx(FluidID);

            if (ByVol)
            {
                // Exact equality is enough here: the same value set again skips a recalculation.
                if (fd.Volume == NewValue)
                {
                    return; // no need to re-iterate 
                }
                fd.Volume = NewValue;
            }
            else
            {
                // Junk wells always recalculate, even when the value is unchanged.
                if (fd.ConcentrationOrCount == NewValue && !IsJunkWell)
                {
                    return; // no need to re-iterate
                }
                fd.ConcentrationOrCount = NewValue;
            }
            
            // Zero in either mode clears both fields so SetFluidData removes the fluid.
            if (NewValue == 0)
            {
                fd.Volume = fd.ConcentrationOrCount = 0;
            }

            SetFluidData(i, fd, IsJunkWell);
            Utils.EnsureInList(ChangedFluidVolumeOrValue, FluidID); // mark changed

            // iterate
            CalcAndIterate(ParentWell);
        }
        /// <summary>
        /// Clears the fluid and marks it changed but does not recalculate; the caller must run
        /// CalcAndIterate afterwards.
        /// </summary>
        public void RemoveFluidValueONLY(Well ParentWell, int FluidID)
        {
            var (fd, i) = GetFluidDataAndIdx(FluidID);

            if (i < 0) // not found
            {
                return;
            }

            fd.Volume = fd.ConcentrationOrCount = 0;

            SetFluidData(i, fd);

            Utils.EnsureInList(ChangedFluidVolumeOrValue, FluidID); // mark changed
        }
        public void RemoveAllFluidsAndIterate(Well ParentWell)
        {
            if (FluidDataList.Count < 1)
            {
                return;
            }
            // mark all as changed
            List<int> FluidIDs = GetFluidIDs();
            FluidDataList.Clear();
            foreach (int FluidID in FluidIDs)
            {
                Utils.EnsureInList(ChangedFluidVolumeOrValue, FluidID); // mark changed
            }

            // iterate
            CalcAndIterate(ParentWell);
        }
        public void RemoveAllCellsAndIterate(Well ParentWell)
        {
            if (FluidDataList.Count < 1)
            {
                return;
            }
            // Collects the IDs first so the list is not changed while it is being searched.
            List<int> FluidIDs = GetFluidIDs().FindAll(fid => Globals.CurrentProtocol.FindFluid(fid).IsCountedCellClass);
            foreach (int fid in FluidIDs)
            {
                FluidDataList.RemoveAll(f => f.FluidID == fid);
            }
            foreach (int FluidID in FluidIDs)
            {
                Utils.EnsureInList(ChangedFluidVolumeOrValue, FluidID);
            }
            CalcAndIterate(ParentWell);
        }

        // backfill
        public bool AddBackfillAndIterate(Well ParentWell, BackfillGroup bg, bool JustCheck)
        {
            bool WasInBackfill = false;

            int TotalBackfillClassIdx = -1;
            ClassData TotalBackfillClassData = new ClassData(-1);

            ClassData dispense_class_data;
            int DispenseClassIdx = GetClassDataAndIdxForClass(bg.ClassID, out dispense_class_data);

            // If this is already a part of this backfill, there's nothing to do, don't re-iterate
            if (dispense_class_data.BackfillID == bg.ID)
            {
                return false;
            }

            if (dispense_class_data.IsValid)
            {
                WasInBackfill = true;
            }

            // If the class dispense for this group has a backfill, we may have to un-assign it, but must do it carefully
            // because the un-assignment affects the calculation of the volume.
            if (bg.IsTotalVolBackfill)
            {
                TotalBackfillClassIdx = GetClassDataAndIdxForTotalVolumeBackfill(ParentWell.ParentProtocol, out TotalBackfillClassData);               
                if (TotalBackfillClassData.IsValid)
                {
                    WasInBackfill = true;
                    // When the total-volume backfill is the same one this class already holds, it
                    // is released only once below.
                    if (TotalBackfillClassData.BackfillID == dispense_class_data.BackfillID)
                    {
                        TotalBackfillClassIdx = -1; // don't double-remove
                        TotalBackfillClassData = new ClassData(-1);
                    }
                }
            }

            // if we're only asking if this WILL happen, return without recalculating the well
            if (JustCheck)
            {
                // JustCheck reports whether an existing backfill would be replaced, without
                // changing anything.
                return WasInBackfill;
            }

            // First, if the other class group has a backfill, remove that backfill assignment
            if (TotalBackfillClassData.IsValid)
            {
                _EnsureInBackfillLists(TotalBackfillClassData.BackfillID);
                TotalBackfillClassData.BackfillID = -1;
                ClassDataList[TotalBackfillClassIdx] = TotalBackfillClassData;
            }

            // Now, remove this class group (i.e. the regular dispense class group) from its backfill if needed
            if (dispense_class_data.IsValid)
            {
                _EnsureInBackfillLists(dispense_class_data.BackfillID);
            }

            // Finally, add this class group (the regular dispense class group) to the backfill
            _EnsureInBackfillLists(bg.ID);
            dispense_class_data.BackfillID = bg.ID;

            // Set the well dispense type
            SetClassData(DispenseClassIdx, dispense_class_data);

            CalcAndIterate(ParentWell);

            return WasInBackfill;
        }

        public void ClearAllBackfillAndIterate(Well ParentWell)
        {
            bool HadBackfill = false;
            for (int i = 0; i < ClassDataList.Count; i++)
            {
                if (ClassDataList[i].BackfillID >= 0)
                {
                    ClassData cd = ClassDataList[i];
                    _EnsureInBackfillLists(ClassDataList[i].BackfillID);
                    cd.BackfillID = -1;
                    ClassDataList[i] = cd;
                    HadBackfill = true;
                }
            }
            if (HadBackfill)
            {
                CalcAndIterate(ParentWell);
            }
        }

        private void _EnsureInBackfillLists(int ID)
        {
            Utils.EnsureInList(ChangedBackfillVolume, ID);
            Utils.EnsureInList(ChangedBackfill, ID);
        }

        // overrides and padding
        public void OverrideFluidVolumeAndIterate(Well ParentWell, int FluidID, double OverrideVol)
        {
            Protocol p = ParentWell.ParentPlate.ParentProtocol;
            var (fd, i) = GetFluidDataAndIdx(FluidID);
            Fluid f = p.FindFluid(fd.FluidID);

            // An override on top of an existing override adds to it, e.g. 20 nL overridden then +5
            // gives 25 nL.
            if (fd.VolumeIsOverriden) // can't cancel out
            {
                OverrideVol += fd.Volume;  // if fluid has an overriden volume, override again on top
            }
            fd.OverrideVolume = OverrideVol;
            SetFluidData(i, fd);

            Utils.EnsureInList(ChangedFluidVolumeOrValue, FluidID); // mark changed

            // iterate
            CalcAndIterate(ParentWell);
        }

        public void RemoveAllOverridesAndIterate(Well ParentWell)
        {
            bool FixedOne = false;
            for (int i = 0; i < FluidDataList.Count; i++)
            {
                FluidData fd = FluidDataList[i];
                if (fd.VolumeIsOverriden)
                {
                    // Setting a non-negative volume clears the override flag, and the next
                    // calculation recomputes the volume.
                    fd.Volume = 0;  // reset so that the volume is recalculated
                    FluidDataList[i] = fd;
                    FixedOne = true;
                }
            }
            if (FixedOne)
            {
                CalcAndIterate(ParentWell);
            }
        }

        public void ReplaceDataLists(Well ParentWell, List<FluidData> ReplacementFluidData, List<ClassData> ReplacementClassData)
        {
            // Old IDs are marked as changed before the lists are swapped, so the UI also refreshes
            // fluids and backfills that are not in the new data.
            List<int> ids = GetFluidIDs();
            Utils.EnsureInList(ChangedFluidVolumeOrValue, ids);
            List<int> bf_ids = GetSortedBackfillIDs();
            Utils.EnsureInList(ChangedBackfillVolume, bf_ids);
            Utils.EnsureInList(ChangedBackfill, bf_ids);
            // The given lists are kept as they are, not copied, so the caller must not change them
            // afterwards.
            FluidDataList = ReplacementFluidData;
            ClassDataList = ReplacementClassData;

            CalcAndIterate(ParentWell);
        }

        public void WriteFluidsToXML(XmlWriter writer, Plate plate)
        {
            if (plate == null) { return; }

            foreach (FluidData fd in FluidDataList)
            {
                if (fd.Volume > 0 || fd.ConcentrationOrCount > 0)
                {
                    writer.WriteStartElement("Fluid");
                    writer.WriteAttributeString("ID", fd.FluidID.ToString(CultureInfo.InvariantCulture));
                    // The saved value follows how the plate dispenses the fluid: volume for
                    // by-volume fluids, otherwise concentration or count.
                    double chemValue = plate.DispensedByVolume(fd.FluidID) ? fd.Volume : fd.ConcentrationOrCount;
                    // Rounding to 13 places removes float noise from the saved text, and the
                    // invariant culture keeps '.' as the decimal separator.
                    writer.WriteString((Utils.Round(chemValue, 13)).ToString(CultureInfo.InvariantCulture));
                    writer.WriteEndElement(); //Fluid
                }
            }

        }

        public void ToDictionary(ref Dictionary<string, object> parent, Plate plate)
        {
            if (plate == null) { return; }

            List<Dictionary<string,object>> fluids = new List<Dictionary<string, object>>();
            foreach (FluidData fd in FluidDataList)
            {
                if (fd.Volume > 0 || fd.ConcentrationOrCount > 0)
                {
                    Dictionary<string, object> fluid = new Dictionary<string, object>();
                    fluid.Add("ID", fd.FluidID.ToString(CultureInfo.InvariantCulture));                   
                    double chemValue = plate.DispensedByVolume(fd.FluidID) ? fd.Volume : fd.ConcentrationOrCount;
                    fluid.Add("value", (Utils.Round(chemValue, 13)).ToString(CultureInfo.InvariantCulture));
                    fluids.Add(fluid);
                }
            }
            parent.Add("Fluids",fluids);
        }
    }

    // The basic, immutable storage bucket object for fluids (and the well-specific amounts of each fluid and in each group)
    public struct FluidData
    {
        public int FluidID;
        public double ConcentrationOrCount;

        // a negative value marks an overridden volume
        double _Volume;
        public double Volume
        {
            get { return _Volume >= 0 ? _Volume : -_Volume; }
            set { _Volume = value; }
        }
        public double OverrideVolume
        {
            // Negating is how an override is marked; this means an override of 0 cannot be told
            // apart from no override.
            set { _Volume = -value; }
        }
        public bool VolumeIsOverriden
        {
            get { return _Volume < 0; }
        }

        public FluidData(int FluidID = -1, double Volume = 0, double ConcentrationOrCount = 0)
        {
            this.FluidID = FluidID;
            _Volume = Volume;
            this.ConcentrationOrCount = ConcentrationOrCount;
        }

        public double GetValueForMode(bool ByVolume) { return ByVolume ? Volume : ConcentrationOrCount; }
    }

    public struct ClassData
    {
        public int ClassID;
        public double ClassVolume;
        public int BackfillID;
        public double BackfillVolume;

        public ClassData(int ClassID = -1, double ClassVolume = 0, int BackfillID = -1, double BackfillVolume = 0)
        {
            this.ClassID = ClassID;
            this.ClassVolume = ClassVolume;
            this.BackfillID = BackfillID;
            this.BackfillVolume = BackfillVolume;
        }

        /// <summary>
        /// Valid only when the class exists and has a backfill, so a class with no backfill counts
        /// as invalid here.
        /// </summary>
        public bool IsValid { get { return ClassID >= 0 && BackfillID >= 0; } }
    }
}
