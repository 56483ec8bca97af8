/*
 * Stores what was dispensed into one well and answers report queries about it, keyed by fluid
 * dispense index. WellReportData keeps two parallel lists: Dispensed holds volume, cell and note
 * records, and DispensedEx holds timing, temperature, pulse, mask and per-burst records. Most
 * queries filter one list by index, and a negative index means every record. Volume and cell
 * totals first merge copies of same-index records through CopyAndCombineDispensed, which may also
 * swap in an alternate volume. WellDispense's Note setter pushes the first note up to the matching
 * head record in Reports, and HeadReportDataEx formats head mask settings as "default / A / B"
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bridelor
{
    public class WellReportData
    {
        /// <summary>
        /// One entry per dispense, so a fluid index may appear several times here; the combine step
        /// below merges those repeats.
        /// </summary>
        public List<WellDispense> Dispensed = new List<WellDispense>();

        public List<WellDispenseEx> DispensedEx = new List<WellDispenseEx>();

        /// <summary>
        /// Total Volume including assay fluid
        /// </summary>
        public double TotalVolumeIncludingAssay;

        /// <summary>
        /// Alt Volume when no dispense happens - For Arrow Head
        /// </summary>
        public PositiveDoubleDictionary AltVolumeDispenseLoc = new PositiveDoubleDictionary();

        static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");

        /// <summary>
        /// If an IgnoreBackfill flag is set, multiple dispenses of the same fluid idx will return -1.
        /// </summary>
        /// <returns></returns>
        public int FluidDispenseIdx(bool IgnoreBackfill = false)
        {
            List<int> FluidDispenseIdxList = this.FluidDispenseIdxList(IgnoreBackfill);
            // Only a single distinct fluid yields an index. For example, indices {3, 3} give 3,
            // while {3, 5} or an empty list both give -1.
            if (FluidDispenseIdxList.Count == 1) return FluidDispenseIdxList[0];

            return -1;
        }

        public int FluidQty(bool IgnoreBackfill = false)
        {
            // Counts distinct fluid indices, so repeated dispenses of one fluid count once.
            return FluidDispenseIdxList(IgnoreBackfill).Count;
        }

        private List<int> FluidDispenseIdxList(bool IgnoreBackfill = false)
        {
            // Collects distinct indices in first-seen order; with IgnoreBackfill, any index listed
            // in Reports.BackfillDispenseIdxList is left out entirely.
            List<int> AllFluidDispIdx = new List<int>();
            foreach (WellDispense wd in Dispensed)
                if (!IgnoreBackfill || !Reports.BackfillDispenseIdxList.Contains(wd.FluidDispenseIdx))
                    if (!AllFluidDispIdx.Contains(wd.FluidDispenseIdx))
                        AllFluidDispIdx.Add(wd.FluidDispenseIdx);

            return AllFluidDispIdx;
        }

        public double TotalVolumeDesired(int FluidDispIdx)
        {
            // Sums the raw records, since merging would give the same desired total anyway.
            double VolumeDesired = 0.0;
            foreach (WellDispense wd in Dispensed)
                if (wd.FluidDispenseIdx == FluidDispIdx || FluidDispIdx < 0) VolumeDesired += wd.VolumeDesired;
            return VolumeDesired;
        }

        public double TotalVolumeDispensed(int FluidDispIdx, bool NoDispense = false, bool OnlyDMSOFluids = false)
        {
            // With NoDispense, the alternate volume is returned without looking at any dispense
            // record.
            if (NoDispense)
                return AltVolumeDispenseLoc.GetValue(FluidDispIdx);

            // Summing the merged copies means a fluid with several dispenses and an alternate
            // volume above zero reports that alternate volume in place of its summed dispensed
            // volume.
            List<WellDispense> CombinedDispensed = CopyAndCombineDispensed();

            double VolumeDispensed = 0.0;
            foreach (WellDispense wd in CombinedDispensed)
                if (wd.FluidDispenseIdx == FluidDispIdx || FluidDispIdx < 0)
                    if (!OnlyDMSOFluids || Reports.ReportFluidsByDispenseIdx[wd.FluidDispenseIdx].IsDMSOClass)
                        VolumeDispensed += wd.VolumeDispensed;

            return VolumeDispensed;

        }

        public double TotalCellsDesired(int FluidDispIdx)
        {
            double CellsDesired = 0.0;

            Fluid f = Reports.ReportFluidsByDispenseIdx[FluidDispIdx];

            // Fluids not dispensed by count report zero cells desired, whatever the records hold.
            if (!f.IsDispensedByCount) return 0.0;

            foreach (WellDispense wd in Dispensed)
                if (wd.FluidDispenseIdx == FluidDispIdx || FluidDispIdx < 0) CellsDesired += wd.CellsDesired;
            return CellsDesired;
        }

        public DISPENSE_NOTE CellDispenseNote(int FluidDispIdx)
        {
            return FirstNote(this, FluidDispIdx);
        }

        public double TotalCellsDispensed(int FluidDispIdx)
        {
            // For cell counts the merge only adds values, so this sum equals the sum over the raw
            // records.
            List<WellDispense> CombinedDispensed = CopyAndCombineDispensed();

            double CellsDispensed = 0.0;
            foreach (WellDispense wd in CombinedDispensed)
                if (wd.FluidDispenseIdx == FluidDispIdx || FluidDispIdx < 0) CellsDispensed += wd.CellsDispensed;
            return CellsDispensed;

        }

        public double TotalCellsQuality(int FluidDispIdx)
        {
            // Merging does not add quality values, so per fluid this yields one merged value
            // rather than a sum. For example, qualities 0, 2, 3 for one fluid give 2.
            List<WellDispense> CombinedDispensed = CopyAndCombineDispensed();

            double CellsQuality = 0.0;
            foreach (WellDispense wd in CombinedDispensed)
                if (wd.FluidDispenseIdx == FluidDispIdx || FluidDispIdx < 0) CellsQuality += wd.CellsQuality;
            return CellsQuality;
        }

        /// <summary>
        /// Works on copies so that Dispensed itself is never changed. Each later record with the
        /// same non-negative index is folded into the earliest one. For example, indices [2, 5, 2]
        /// become [2, 5], and the first entry holds the summed volumes and cells of both index-2
        /// records.
        /// </summary>
        public List<WellDispense> CopyAndCombineDispensed()
        {
            var combined = new List<WellDispense>();
            foreach (var wd in Dispensed) combined.Add(new WellDispense(wd));

            var RemovedDispense = new List<int>();
            for (int idx = 0; idx < combined.Count; idx++)
            {
                int MatchesFound = 0;
                for (int i2 = idx + 1; i2 < combined.Count; i2++)
                {
                    // The check that the index is non-negative skips records that were already
                    // merged away (now -1), along with any record that had a negative index to
                    // begin with.
                    if (combined[idx].FluidDispenseIdx >= 0 && combined[i2].FluidDispenseIdx == combined[idx].FluidDispenseIdx)
                    {
                        MatchesFound++;
                        combined[idx].VolumeDesired += combined[i2].VolumeDesired;
                        combined[idx].VolumeDispensed += combined[i2].VolumeDispensed;

                        combined[idx].CellsDesired += combined[i2].CellsDesired;
                        combined[idx].CellsDispensed += combined[i2].CellsDispensed;

                        // Keeps the first quality of at least 1; while the value is still below 1,
                        // each later record's value replaces it.
                        if (combined[idx].CellsQuality < 1)
                            combined[idx].CellsQuality = combined[i2].CellsQuality;

                        // Set to invalid Idx values, since this is a combined dispense.
                        combined[idx].CassetteIdx = combined[idx].HeadIdx = -1;
                        
                        // So later passes don't pick this up.
                        combined[i2].FluidDispenseIdx = -1;

                        // Each position is recorded once, because after it is marked -1 no later
                        // outer record can match it.
                        RemovedDispense.Add(i2);
                    }

                }

                // The alternate volume is only applied when a fluid had more than one dispense; a
                // single dispense keeps its own dispensed volume.
                if (MatchesFound > 0)
                {
                    double AltVol = AltVolumeDispenseLoc.GetValue(combined[idx].FluidDispenseIdx);

                    // If we're displaying an alt volume, replace the dispensed volume overall
                    if (AltVol > 0)
                    {
                        combined[idx].VolumeDispensed = AltVol;
                    }

                }
            }
            // Removal runs from the highest position down, so each RemoveAt leaves the positions
            // still waiting to be removed unshifted.
            RemovedDispense.Sort();
            RemovedDispense.Reverse();
            foreach (int i2 in RemovedDispense)
                combined.RemoveAt(i2);

            return combined;
        }


        public DISPENSE_NOTE FirstNote(WellReportData well, int FluidDispIdx)
        {
            // Scans the given well's raw records in list order and returns the first non-None note
            // for an exact index match. A negative index is not treated as a wildcard here.
            foreach (WellDispense wd in well.Dispensed)
            {
                if (wd.FluidDispenseIdx == FluidDispIdx)
                    if (wd.Note != DISPENSE_NOTE.None)
                        return wd.Note;

            }
            return DISPENSE_NOTE.None;
        }

        /// <summary>
        /// Get the start time for the first dispense in the list (or any given dispense in the list). DateTime.MinValue will be returned if there are no dispenses.
        /// </summary>
        /// <param name="FluidDispIdx">If called with a negative index, the first dispense will be returned. Otherwise, the first dispense of fluid index will be returned.</param>
        /// <returns></returns>
        public DateTime FirstStartTime(int FluidDispIdx)
        {
            // "First" means first in Dispensed list order; StartTime values are not compared.
            WellDispense wd = null;
            if (FluidDispIdx < 0)
            {
                // Only returns null for an empty list
                wd = Dispensed.Count > 0 ? Dispensed[0] : null;
            }
            else
            {
                wd = Dispensed.FirstOrDefault(d => d.FluidDispenseIdx == FluidDispIdx);
            }
            if (wd == null) return DateTime.MinValue;
            return wd.StartTime;
        }

        public double TotalDispenseTime(int FluidDispIdx)
        {
            double DispenseTime = 0.0;
            // Reads the extended records, not the merged dispense list.
            foreach (var wd in DispensedEx)
                if (wd.FluidDispenseIdx == FluidDispIdx || FluidDispIdx < 0) DispenseTime += wd.DispenseTime;
            return DispenseTime;
        }


        public int MinTemp(int FluidDispIdx)
        {
            // int.MaxValue acts as a marker for no match, which is reported as -1.
            int mintemp = int.MaxValue;
            foreach (var wd in DispensedEx)
                if (wd.FluidDispenseIdx == FluidDispIdx || FluidDispIdx < 0) mintemp = Math.Min(mintemp, wd.MinTemp);

            return mintemp == int.MaxValue ? -1 : mintemp;
        }

        public int MaxTemp(int FluidDispIdx)
        {
            // Starting at -1 means no match also gives -1.
            int maxtemp = -1;
            foreach (var wd in DispensedEx)
                if (wd.FluidDispenseIdx == FluidDispIdx || FluidDispIdx < 0) maxtemp = Math.Max(maxtemp, wd.MaxTemp);

            return maxtemp;
        }

        public int TotalPulses(int FluidDispIdx)
        {
            int pulses = 0;
            foreach (var wd in DispensedEx)
                if (wd.FluidDispenseIdx == FluidDispIdx || FluidDispIdx < 0) pulses += wd.Pulses;
            return pulses;
        }


        public int TotalDrops(int FluidDispIdx)
        {
            int drops = 0;
            foreach (var wd in DispensedEx)
                if (wd.FluidDispenseIdx == FluidDispIdx || FluidDispIdx < 0) drops += wd.Drops;
            return drops;
        }

        public double TotalTargetVol(int FluidDispIdx)
        {
            double targetVol = 0;
            foreach (var wd in DispensedEx)
                if (wd.FluidDispenseIdx == FluidDispIdx || FluidDispIdx < 0) targetVol += wd.TargetVol;
            return targetVol;
        }

        public string Masks(int FluidDispIdx)
        {
            if (FluidDispIdx < 0)
            {
                // With a negative index a mask is returned only when the well has exactly one
                // extended record; otherwise the result is empty.
                if (DispensedEx.Count == 1) return DispensedEx[0].Mask;
                return "";
            }

            string mask = "";
            foreach (var wd in DispensedEx)
                if (wd.FluidDispenseIdx == FluidDispIdx)
                {
                    // Joins the masks for one fluid with ", ". For example, "A" then "B" gives "A,
                    // B", and an empty first mask adds no leading separator.
                    if (!String.IsNullOrWhiteSpace(mask)) mask += ", ";
                    mask += wd.Mask;
                }
            return mask;
        }

        public List<int> PulsesPerBurst(int FluidDispIdx)
        {
            // Returns the list held by the first matching record itself, not a copy. The result is
            // null for a negative index, for no match, or when that record had no list. The three
            // methods below follow the same pattern.
            if (FluidDispIdx >= 0) foreach (var wd in DispensedEx)
                    if (wd.FluidDispenseIdx == FluidDispIdx) return wd.PulsesPerBurst;
            return null;
        }

        public List<int> PeaksPerBurst(int FluidDispIdx)
        {
            if (FluidDispIdx >= 0) foreach (var wd in DispensedEx)
                    if (wd.FluidDispenseIdx == FluidDispIdx) return wd.PeaksPerBurst;
            return null;
        }

        public List<int> CellsPerBurst(int FluidDispIdx)
        {
            if (FluidDispIdx >= 0) foreach (var wd in DispensedEx)
                    if (wd.FluidDispenseIdx == FluidDispIdx) return wd.CellsPerBurst;
            return null;
        }

        public List<int> QualityPerBurst(int FluidDispIdx)
        {
            if (FluidDispIdx >= 0) foreach (var wd in DispensedEx)
                    if (wd.FluidDispenseIdx == FluidDispIdx) return wd.QualityPerBurst;
            return null;
        }

        public int TotalPeaks(int FluidDispIdx)
        {
            // Takes the value from the first matching record only, without summing, and gives -1
            // for a negative index or no match.
            if (FluidDispIdx >= 0)
                foreach (var wd in DispensedEx)
                    if (wd.FluidDispenseIdx == FluidDispIdx) return wd.TotalPeaks;
            return -1;
        }

    }

    /// <summary>
    /// CompareTo orders records by fluid index and then by start time; a null other makes this
    /// instance sort after it.
    /// </summary>
    public class WellDispense : IComparable<WellDispense>
    {
        public int FluidDispenseIdx;

        public int CassetteIdx;
        public int HeadIdx;

        public DateTime StartTime;

        public double VolumeDesired;
        public double VolumeDispensed;

        public int CellsDesired;
        public int CellsDispensed;
        public int CellsQuality;

        private DISPENSE_NOTE _Note;
        public DISPENSE_NOTE Note
        {
            get { return _Note; }
            set
            {
                // The note is stored before the head lookup, so a dispense keeps its note even
                // when no head record is found.
                _Note = value;
                if (value == DISPENSE_NOTE.None) return;

                // A head keeps the first note it receives, because it only takes a note while its
                // own is still None; any note it takes also sets Reports.IncludesDispenseNotes.
                HeadReportData h = Reports.FindHeadReportData(CassetteIdx, HeadIdx);
                if (h != null && h.Note == DISPENSE_NOTE.None)
                {
                    h.Note = value;
                    Reports.IncludesDispenseNotes = true;
                }
            }
        }

        /// <summary>
        /// The note is not assigned here, so it stays at its default and construction never
        /// triggers the head update.
        /// </summary>
        public WellDispense(int FluidDispenseIdx, int CassetteIdx, int HeadIdx, DateTime StartTime, double VolumeDesired, double VolumeDispensed, int CellsDesired = 0, int CellsDispensed = 0, int CellsQuality = 0)
        {
            this.FluidDispenseIdx = FluidDispenseIdx;
            this.CassetteIdx = CassetteIdx;
            this.HeadIdx = HeadIdx;
            this.StartTime = StartTime;

            this.VolumeDesired = VolumeDesired;
            this.VolumeDispensed = VolumeDispensed;

            this.CellsDesired = CellsDesired;
            this.CellsDispensed = CellsDispensed;
            this.CellsQuality = CellsQuality;
        }

        public WellDispense(WellDispense wd)
        {
            FluidDispenseIdx = wd.FluidDispenseIdx;
            // Cassette and head are copied before Note because the Note setter uses them to find
            // the head record.
            CassetteIdx = wd.CassetteIdx;
            HeadIdx = wd.HeadIdx;
            StartTime = wd.StartTime;
            VolumeDesired = wd.VolumeDesired;
            VolumeDispensed = wd.VolumeDispensed;
            CellsDesired = wd.CellsDesired;
            CellsDispensed = wd.CellsDispensed;
            CellsQuality = wd.CellsQuality;
            // Assigning through the property runs the setter again, but a head that already holds
            // a note stays unchanged.
            Note = wd.Note;
        }
        public int CompareTo(WellDispense other)
        {
            if (other == null) return 1;

            if (this.FluidDispenseIdx != other.FluidDispenseIdx) return FluidDispenseIdx.CompareTo(other.FluidDispenseIdx);
            return this.StartTime.CompareTo(other.StartTime);
        }

    }

    /// <summary>
    /// Extended metrics for one dispense, matched to WellDispense records only through
    /// FluidDispenseIdx; the per-burst lists stay null unless they are passed in.
    /// </summary>
    public class WellDispenseEx
    {
        public int FluidDispenseIdx;

        public double DispenseTime;
        public int MinTemp;
        public int MaxTemp;
        public int Pulses;
        public int Drops;

        public double TargetVol;

        public string Mask;

        public List<Int32> PulsesPerBurst;

        public List<Int32> PeaksPerBurst;
        public List<Int32> CellsPerBurst;
        public List<Int32> QualityPerBurst;

        public Int32 TotalPeaks;

        public WellDispenseEx(int FluidDispenseIdx, double DispenseTime, int MinTemp, int MaxTemp, int Pulses, int Drops, double TargetVol, string Mask, List<Int32> PulsesPerBurst = null, List<Int32> PeaksPerBurst = null, List<Int32> CellsPerBurst = null, List<Int32> QualityPerBurst = null, Int32 TotalPeaks = 0)
        {
            this.FluidDispenseIdx = FluidDispenseIdx;

            this.DispenseTime = DispenseTime;
            this.MinTemp = MinTemp;
            this.MaxTemp = MaxTemp;

            this.Pulses = Pulses;
            this.Drops = Drops;
            this.TargetVol = TargetVol;
            this.Mask = Mask;

            this.PulsesPerBurst = PulsesPerBurst;
            this.PeaksPerBurst = PeaksPerBurst;
            this.CellsPerBurst = CellsPerBurst;
            this.QualityPerBurst = QualityPerBurst;

            this.TotalPeaks = TotalPeaks;
        }
    }
  
    public class HeadReportDataEx
    {
        //
        // MaskSet values from FluidHead database
        //

        // FP adders, puncture
        public const int MASKSET_DEFAULT = 0;

        // Density 5
        public const int MASKSET_A = 1;

        // Density 10
        public const int MASKSET_B = 2;

        //
        // MaskTypes which match MT definitions in SljFileMgr.h
        //
        public const int MASKTYPE_LDW1 = 0;
        /// <summary>
        /// The mask type constants index the second dimension of Masks, and the mask set constants
        /// index the first.
        /// </summary>
        public const int MASKTYPE_HDW1 = 1;
        public const int MASKTYPE_HDWALL = 2;
        public const int MASKTYPE_ULDW1 = 3;

        public int FluidDispenseIdx;
        public int CassetteIdx;
        public int HeadIdx;

        public double V;

        public double LDW_PCP;
        public double LDW_FP;

        public double HDW_PCP;
        public double Pre_DT;
        public double HDW_FP;

        public double Freq;
        public int HeatTemp;


        public double[] ResistPre;
        public double[] ResistPost;

        public int LimitTemp;

        public double ULDW_PCP;
        public double ULDW_FP;

        public double ULDW_DW;
        public double LDW_DW;
        public double HDW_DW;
        public double HDW_DWFactor;

        public int PenID;

        /// <summary>
        /// Indexed as [set, type], so it needs rows 0 to 2 and columns 0 to 3; it must be assigned
        /// before any mask property is read.
        /// </summary>
        public string[,] Masks;


        public HeadReportDataEx(int FluidDispenseIdx, int CassetteIdx, int HeadIdx)
        {
            // Only the identifiers are set; every other field keeps its default until it is
            // assigned.
            this.FluidDispenseIdx = FluidDispenseIdx;
            this.CassetteIdx = CassetteIdx;
            this.HeadIdx = HeadIdx;
        }

        private string Mask(int Type, int Set)
        {
            string mask = Masks[Set, Type];
            // A missing or blank mask shows as "--".
            return String.IsNullOrWhiteSpace(mask) ? "--" : mask;
        }

        private string MasksDefaultAB(int Type)
        {
            // For example, sets holding "M1", "" and "M3" give "M1 / -- / M3".
            return Mask(Type, MASKSET_DEFAULT) + " / " + Mask(Type, MASKSET_A) + " / " + Mask(Type, MASKSET_B);

        }


        /// <summary>
        /// Each of the four properties below formats the three sets of one mask type.
        /// </summary>
        public string HDWALL
        {
            get
            {
                return MasksDefaultAB(MASKTYPE_HDWALL);
            }
        }

        public string LDW
        {
            get
            {
                return MasksDefaultAB(MASKTYPE_LDW1);
            }
        }

        public string ULDW
        {
            get
            {
                return MasksDefaultAB(MASKTYPE_ULDW1);
            }

        }

        public string HDW
        {
            get
            {
                return MasksDefaultAB(MASKTYPE_HDW1);
            }

        }

    }
    
}
