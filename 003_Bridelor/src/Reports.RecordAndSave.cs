/*
 * Collects the data for a run report while the run executes, then writes that report to one or
 * more files. BeginReportData resets the shared static state and takes in the protocol's fluids,
 * metadata and device identity. During the run, the Add, Set and Update methods and
 * AccumulateCurrentSplitData fill in per-well, per-head and per-cassette records. EndReportData
 * stamps the end time and marks the data valid, and both output paths wait for that flag. The save
 * dialog or the auto-report settings build ReportList, which WriteFormattedReports hands to a
 * background thread that writes each entry and posts the result back to the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Xml;

using Humanizer;

using Microsoft.Win32;

using static HPD.D100;
using static HPD.D100.HW;  // CCFluidCellConcReportData

namespace Bridelor {
    public static partial class Reports
    {
        #region Input
        /// <summary>
        /// Resets all report state and takes in the current protocol for a new run. It must run
        /// before any of the Add, Set or Update methods, because they write into the collections
        /// and the array it rebuilds. A null BackfillFluidList is treated as empty.
        /// </summary>
        public static void BeginReportData(bool SimulatedRun, List<Fluid> BackfillFluidList)
        {
            FluidDataByDispenseIdx = null;
            // Every per-run collection is emptied so that data from the previous run cannot appear
            // in this report.
            WellData.Clear();
            Events.Clear();
            DispensedHeads.Clear();
            HeadData.Clear();
            CassetteData.Clear();
            Revisions.Clear();
            MetaData.Clear();

            IncludesDispenseNotes = false;

            IncludesBulkCells = false;
            IncludesCountedCells = false;
            IncludesCounts = false;

            Simulated = SimulatedRun;
            // For a simulated run the device fields stay empty strings and no device is queried.
            DeviceID = DeviceSN = DeviceType = "";
            if (!Simulated)
            {
                DeviceType = Utils.OEMDeviceName(Device.OEMID);
                DeviceSN = Device.SerialNumber;
                DeviceID = Device.ID;
            }

            // A loop run gets a generated note with the loop counter, such as "Loop 3", plus a
            // bypass marker when that is set. Otherwise the trimmed notes entered before the run
            // are used.
            if (Globals.LoopRun)
            {
                Notes = "Loop " + RunUX.LoopRunCount.ToString();
                if (Globals.LoopBypassFirSys)
                    Notes += " (Firing System BYPASSED)";
            }
            else
                Notes = Globals.RunEx.PreEx.ReportNotes.Text.Trim();

            // The report stays invalid until EndReportData, so the save and auto-report paths
            // return early while a run is in progress. The ribbon is refreshed to match.
            IsValid = false;
            BridelorRibbon.UpdateLastRun();
            AutoReportsWritten = false;

            ProtocolPath = Globals.CurrentProtocol.FilePath;
            ModifiedProtocol = Globals.CurrentProtocol.IsDirty;
            Label = Globals.CurrentProtocol.Label;

            // Backfill fluids are appended after the protocol's own fluids, and their dispense
            // indexes are also kept in BackfillDispenseIdxList.
            ReportFluidsByListOrder = Globals.CurrentProtocol.GetFluidsCopy();
            BackfillDispenseIdxList = new List<int>();
            BackfillFluids = BackfillFluidList;
            if (BackfillFluids == null)
                BackfillFluids = new List<Fluid>();
            foreach (Fluid f in BackfillFluids)
            {
                ReportFluidsByListOrder.Add(f);
                BackfillDispenseIdxList.Add(f.DispenseIdx);
            }

            ReportFluidsByDispenseIdx = new List<Fluid>();
            // Example: three protocol fluids, one marked NoDispense, plus one dispensing backfill
            // fluid that reports IsBackfillOrFake. That gives FluidCountWithBackfill 4,
            // FluidCountNoBackfill 3, DispensedCountWithBackfill 3 and DispensedCountNoBackfill 2.
            // Each Includes flag turns on if any single fluid has that class.
            DispensedCountWithBackfill = DispensedCountNoBackfill = FluidCountWithBackfill = FluidCountNoBackfill = 0;
            foreach (Fluid f in ReportFluidsByListOrder)
            {
                ReportFluidsByDispenseIdx.Add(f);
                ++FluidCountWithBackfill;
                if (!f.IsBackfillOrFake)
                    ++FluidCountNoBackfill;
                if (!f.NoDispense)
                {
                    ++DispensedCountWithBackfill;
                    if (!f.IsBackfillOrFake)
                        ++DispensedCountNoBackfill;
                }

                if (f.IsBulkCellClass)
                    IncludesBulkCells = true;
                if (f.IsCountedCellClass)
                    IncludesCountedCells = true;
                if (f.IsDispensedByCount)
                    IncludesCounts = true;
            }
            // After sorting, FluidDataByDispenseIdx[i] describes the fluid at sorted position i.
            // AccumulateCurrentSplitData indexes that array by a fluid's DispenseIdx, which
            // assumes the dispense indexes run 0, 1, 2 and so on without gaps.
            ReportFluidsByDispenseIdx.Sort(CompareFluidsByDispenseIdx);

            VolumeUnit = Units.CurrentVolumeUnit;
            FluidDataByDispenseIdx = new FluidReportData[ReportFluidsByDispenseIdx.Count];
            for (int i = 0; i < ReportFluidsByDispenseIdx.Count; ++i)
                FluidDataByDispenseIdx[i] = new FluidReportData(ReportFluidsByDispenseIdx[i]);

            // Revisions and metadata are placed in the report's own collections, so later
            // additions to the protocol's lists do not show up in this run's report.
            Revisions = new List<Revision>(Globals.CurrentProtocol.Revisions);
            foreach (var kvp in Globals.CurrentProtocol.MetaData)
                MetaData.Add(kvp.Key, kvp.Value);

            PlateQty = Globals.CurrentPlates.Count;

            // The format-specific setup runs before StartTime is set. The RunStart event is logged
            // last, so its timestamp falls after all setup.
            BeginReportDataSpecific();

            StartTime = DateTime.Now;
            AddEvent(EventTypes.RunStart, UILocalization.GetString("S.Report.Started"));
        }

        /// <summary>
        /// Orders fluids by ascending DispenseIdx with nulls first; for example, indexes 2, null, 0
        /// sort to null, 0, 2. Equal indexes compare as 0, and List.Sort is not stable, so their
        /// relative order is not fixed.
        /// </summary>
        private static int CompareFluidsByDispenseIdx(Fluid f1, Fluid f2)
        {
            if ((f1 == null) && (f2 == null)) return 0;
            if (f1 == null) return -1;
            if (f2 == null) return 1;

            if (f2.DispenseIdx > f1.DispenseIdx) return -1;
            if (f1.DispenseIdx > f2.DispenseIdx) return 1;
            return 0;
        }

        /// <summary>
        /// Closes the run's data in this order: log the completion or abort event, stamp EndTime,
        /// copy the cassette run IDs, let the format-specific code finish, and only then set
        /// IsValid so the output methods accept the data.
        /// </summary>
        public static void EndReportData(bool Aborted, RunUX.DispenseGroupInfo[] GroupedSplits)
        {
            AddEvent(EventTypes.RunStart, UILocalization.GetString(Aborted ? "S.Report.Aborted" : "S.Report.Completed"));

            EndTime = DateTime.Now;

            // Run IDs are matched to cassette indexes by position, and an ID whose index has no
            // CassetteData entry is skipped. For example, IDs for 0, 1 and 2 with data only for 0
            // and 2 leave cassette 1 without an ID.
            List<string> RunIDs = RunUX.GetCassetteRunIDs();
            for (int i = 0; i < RunIDs.Count; ++i)
                if (CassetteData.ContainsKey(i))
                    CassetteData[i].ID = RunIDs[i];

            EndReportDataSpecific(Aborted, GroupedSplits);

            RunWasAborted = Aborted;
            IsValid = true;

            BridelorRibbon.UpdateLastRun();
            // Makes WPF re-query every command's CanExecute now, so commands that depend on the
            // new report state refresh without waiting for the next input event.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Pairs each fluid with the note at the same position and keys the note by the fluid's
        /// DispenseIdx. Fluids with no note at their position are skipped, as are blank or
        /// whitespace notes, and notes beyond the fluid count are ignored.
        /// </summary>
        public static void SetFluidNotes(List<Fluid> FluidsForNotes, List<string> FluidNotes)
        {
            FluidNotesByDispenseIdx.Clear();
            for (int i = 0; i < FluidsForNotes.Count; ++i)
            {
                if (FluidNotes.Count > i)
                {
                    string note = FluidNotes[i];
                    if (!string.IsNullOrWhiteSpace(note))
                        FluidNotesByDispenseIdx.Add(FluidsForNotes[i].DispenseIdx, note);
                }
            }
        }

        /// <summary>
        /// Returns the End time that the new ReportEvent holds.
        /// </summary>
        public static DateTime AddEvent(EventTypes Type, string Text)
        {
            ReportEvent e = new ReportEvent(Type, Text);
            Events.Add(e);
            return e.End;
        }

        public static DateTime AddEvent(EventTypes Type, string Text, DateTime Start)
        {
            ReportEvent e = new ReportEvent(Type, Text, Start);
            Events.Add(e);
            return e.End;
        }

        /// <summary>
        /// PlateInfo must already hold an entry for PlateIdx; this only sets that entry's ID.
        /// </summary>
        public static void RememberPlateID(int PlateIdx, string ID)
        {
            PlateInfo[PlateIdx].ID = ID;
        }

        /// <summary>
        /// The cassette index must already be present, added by AddCassetteData or AddHeadData.
        /// </summary>
        public static void UpdateCassetteCellConcentration(int Idx, CCFluidCellConcReportData conc_data)
        {
            CassetteData[Idx].CellConc = conc_data;
        }

        /// <summary>
        /// Rebuilds the cassette's head list with one entry per input head, in input order. Heads
        /// with a split and a state other than Skipped, Bad or Unknown carry their fluid's label
        /// and color. All others get an empty label and a transparent brush, so positions still
        /// match the input list.
        /// </summary>
        public static void UpdateCassetteHeadStates(int Idx, List<RunUX.CassetteHeadInfo> chil)
        {
            CassetteData[Idx].CassetteHeadInfo.Clear();
            foreach (RunUX.CassetteHeadInfo info in chil)
            {
                // States are compared by their text names, so renaming one of those three states
                // changes which heads are shown with a fluid.
                if ((info.Split != null)
                    && (info.HeadState.ToString() != "Skipped") && (info.HeadState.ToString() != "Bad") && (info.HeadState.ToString() != "Unknown"))
                {
                    CassetteData[Idx].CassetteHeadInfo.Add(new RunUX.CassetteHeadStatus(info.HeadState, info.Split.Fluid.Label, info.Split.Fluid.Color.Brush, Idx));
                }
                else
                {
                    CassetteData[Idx].CassetteHeadInfo.Add(new RunUX.CassetteHeadStatus(info.HeadState, "", System.Windows.Media.Brushes.Transparent, Idx));
                }
            }
        }

        /// <summary>
        /// Registers a cassette only the first time its index is seen; a later call with a
        /// different type keeps the first type.
        /// </summary>
        public static void AddCassetteData(Cassette CassetteType, int CassetteIdx)
        {
            if (!CassetteData.ContainsKey(CassetteIdx))
                CassetteData.Add(CassetteIdx, new CassetteReportData(CassetteType));
        }

        /// <summary>
        /// Every call adds a head record. For an existing cassette, only a surfactant-free fill
        /// replaces the recorded cassette type, with a warning logged when the type actually
        /// changes; in all other cases the first type stays.
        /// </summary>
        public static void AddHeadData(Cassette CassetteType, int CassetteIdx, Split FillSplit, bool IsSurfactantFree)
        {
            DispensedHeads.Add(new HeadReportData(CassetteType, CassetteIdx, FillSplit));
            if (CassetteData.ContainsKey(CassetteIdx))
            {
                if (IsSurfactantFree)
                {
                    if (CassetteData[CassetteIdx].CassetteType != CassetteType)
                        logger.Warn("Changing CassetteData[" + CassetteIdx.ToString() + "] from type " + CassetteData[CassetteIdx].CassetteType.Name
                            + " to " + CassetteType.Name);
                    CassetteData[CassetteIdx].CassetteType = CassetteType;
                }
            }
            else
                CassetteData.Add(CassetteIdx, new CassetteReportData(CassetteType));
        }

        /// <summary>
        /// GetWRD resolves the well record for plate p, row r, column c, and this overwrites any
        /// earlier total for that well.
        /// </summary>
        public static void SetTotalVolumeDispenseLoc(int p, int r, int c, double Volume)
        {
            WellReportData wrd = GetWRD(p, r, c);
            wrd.TotalVolumeIncludingAssay = Volume;
        }

        public static void SetAltVolumeDispenseLoc(int p, int r, int c, int FluidDispenseIdx, double Volume)
        {
            WellReportData wrd = GetWRD(p, r, c);
            wrd.AltVolumeDispenseLoc.SetValue(FluidDispenseIdx, Volume);
        }

        /// <summary>
        /// Clearing stores 0.0 for the fluid instead of removing its entry.
        /// </summary>
        public static void ClearAltVolumeDispenseLoc(int p, int r, int c, int FluidDispenseIdx)
        {
            WellReportData wrd = GetWRD(p, r, c);
            wrd.AltVolumeDispenseLoc.SetValue(FluidDispenseIdx, 0.0);
        }

        /// <summary>
        /// Turns one split's dispense results into report records. It adds a WellDispense per well
        /// on the sub-split's plate, adds to the head's total dispensed volume, and, when service
        /// access is allowed, adds per-well and per-head diagnostics read from the hardware. The
        /// first two returned values are the earliest and latest well start times in whole seconds
        /// after the split's LoadTime; both stay 0 when drd has no wells.
        /// </summary>
        public static (ulong, ulong, double) AccumulateCurrentSplitData(DispenseReportData drd, Split CurrentSplit, PlateFluidDataSplit CurrentSubSplit, int CassetteIdx, bool IsNewPlate, bool WasUserCancelled)
        {
            ulong StartOffset = 0;
            ulong EndOffset = 0;
            double SplitVolumeDispensed = 0.0;
            // Any real well time is below MaxValue and above MinValue, so the loop narrows these
            // two values to the earliest and latest start times.
            DateTime FluidStartTime = DateTime.MaxValue;
            DateTime FluidEndTime = DateTime.MinValue;

            // With no well coordinates nothing is recorded, not even the head volume.
            if (drd.WellCoord == null) return (StartOffset, EndOffset, SplitVolumeDispensed);

            int FluidDispenseIdx = CurrentSplit.Fluid.DispenseIdx;

            int tPlateIdxForReport = CurrentSubSplit.PlateNumber;
            int PlateIdxForReport = tPlateIdxForReport;

            double VolumeDispensed = 0.0;
            for (int i = 0; i < drd.WellCoord.Count; ++i)
            {
                DateTime WellStartTime = drd.StartTime[i];

                int TotalCellsDesired = 0;
                int TotalCellsDispensed = 0;
                int QualityResult = 0;
                // Cell totals and quality are read only for counted-cell fluids. Other fluids
                // record zeros and keep quality 0, which adds no note.
                if (CurrentSplit.Fluid.IsCountedCellClass)
                {
                    TotalCellsDesired = drd.CCTotalCellsDesired[i];
                    TotalCellsDispensed = drd.CCTotalCellsDispensed[i];
                    QualityResult = drd.CCTotalQuality[i];
                }
                WellDispense wd = new WellDispense(FluidDispenseIdx, CassetteIdx, CurrentSplit.FillHeadIdx, 
                    WellStartTime, 
                    drd.VolumeDesired[i], drd.VolumeDispensedNominal[i], 
                    TotalCellsDesired, TotalCellsDispensed, QualityResult);
                switch (QualityResult)
                {
                case 0: // 0=None, 1=Debris, 2=Clumps, 3=NoPeaks, 10=Questionable
                    break;
                case 1: // debris
                    wd.Note = DISPENSE_NOTE.CellsDebris;
                    break;
                case 2: // clumps
                    wd.Note = DISPENSE_NOTE.CellsClumps;
                    break;
                case 3: // no peaks
                    wd.Note = DISPENSE_NOTE.CellNoPeaks;
                    break;
                case 10: // questionable
                    wd.Note = DISPENSE_NOTE.CellQuestionable;
                    break;
                }
                // A user cancel replaces any quality note set by the switch.
                if (WasUserCancelled)
                    wd.Note = DISPENSE_NOTE.UserCancelled;
                // Sums the nominal volume over the wells, for example three wells at 2.5 give 7.5;
                // that sum is added to the head's total further down.
                VolumeDispensed += drd.VolumeDispensedNominal[i];
                int Y = drd.WellCoord[i].Y;
                int X = drd.WellCoord[i].X;
                // WellCoord holds the column as X and the row as Y, so GetWRD receives plate, row,
                // column in that order.
                GetWRD(tPlateIdxForReport, Y, X).Dispensed.Add(wd);
                if (WellStartTime < FluidStartTime)
                    FluidStartTime = WellStartTime;
                if (WellStartTime > FluidEndTime)
                    FluidEndTime = WellStartTime;
            }
            // Example: with LoadTime 10:00:00 and wells starting at 10:00:42.6 and 10:01:05.2,
            // StartOffset is 43 and EndOffset is 65, each rounded to the nearest second.
            if (FluidStartTime < DateTime.MaxValue)
                StartOffset = (ulong)Math.Round(FluidStartTime.Subtract(CurrentSplit.LoadTime).TotalSeconds,0);
            if (FluidEndTime > DateTime.MinValue)
                EndOffset = (ulong)Math.Round(FluidEndTime.Subtract(CurrentSplit.LoadTime).TotalSeconds,0);

            // Head totals are keyed by cassette index times ten plus fill head index, so cassette
            // 2, head 3 gives 23; keys stay distinct only while FillHeadIdx is 0 to 9. The first
            // split for a key creates its entry with that split's load volume, and the second
            // lookup fetches the entry so every split adds its volume.
            Dictionary<int, HeadData> hd = FluidDataByDispenseIdx[FluidDispenseIdx].Loaded;
            int Key = CassetteIdx * 10 + CurrentSplit.FillHeadIdx;
            if (!hd.TryGetValue(Key, out HeadData h))
                hd.Add(Key, new HeadData(CurrentSplit.TotalLoadVolume));
            if (hd.TryGetValue(Key, out h))
                h.VolumeDispensed += VolumeDispensed;

            // Marks the fluid as having used a high-volume cassette.
            if (CurrentSplit.Cassette.IsHighVolType)
                FluidDataByDispenseIdx[FluidDispenseIdx].UsedD4 = true;
            // Without service access, the extended diagnostics are skipped entirely.
            if (Utils.NoServiceAccess) return (StartOffset, EndOffset, SplitVolumeDispensed);

            try
            {
                List<double> diagnostics_list;

                // Each SubLevel call returns one diagnostic set for the current dispense, cast to
                // that set's expected shape. A failed cast, or a list shorter than WellCoord,
                // throws into the catch.
                diagnostics_list = (List<double>)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.ResistPre_Reports);

                List<int> PercentDiff = (List<int>)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.PercentDifference);
                List<int> PenOutOfSpec = (List<int>)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.SpecResult);
                List<int> EVDTStatus = (List<int>)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.EVDTStatus);
                List<int> ULDWFlag = (List<int>)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.ULDWFlag);
                List<double> WellTemp = (List<double>)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.WellTemp);
                List<string> ULDWTxt = (List<string>)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.ULDWTxt);
                List<List<int>> TFIArray = (List<List<int>>)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.TFIArray);
                List<List<int>> TEIArray = (List<List<int>>)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.TEIArray);
                List<List<int>> FDPArray = (List<List<int>>)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.FDPArray);
                List<List<int>> SolventID = (List<List<int>>)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.SolventID);
                List<int> EstimatedInitialVolume = (List<int>)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.EstimatedInitialVolume);

                // Index i of every diagnostic list belongs to well i of WellCoord. If an exception
                // occurs partway through, wells that already got an extended record keep it, and
                // the head record below is not added.
                for (int i=0 ; i<drd.WellCoord.Count; ++i)
                {
                    int Y = drd.WellCoord[i].Y;
                    int X = drd.WellCoord[i].X;
                    WellReportData wrd = GetWRD(PlateIdxForReport, Y, X);

                    WellDispenseEx hw;
                    // IncludesCountedCells is the run-wide flag set in BeginReportData, not a
                    // property of this fluid. So in any run that has counted cells, every fluid
                    // reads the four array sets and the initial-volume estimate.
                    if (IncludesCountedCells)
                        hw = new WellDispenseEx(FluidDispenseIdx, diagnostics_list[i]
                                                , PercentDiff[i]
                                                , PenOutOfSpec[i]
                                                , EVDTStatus[i]
                                                , ULDWFlag[i]
                                                , WellTemp[i]
                                                , ULDWTxt[i]
                                                , TFIArray[i]
                                                , TEIArray[i]
                                                , FDPArray[i]
                                                , SolventID[i]
                                                , EstimatedInitialVolume[i]
                                                );
                    else
                        hw = new WellDispenseEx(FluidDispenseIdx, diagnostics_list[i]
                                                , PercentDiff[i]
                                                , PenOutOfSpec[i]
                                                , EVDTStatus[i]
                                                , ULDWFlag[i]
                                                , WellTemp[i]
                                                , ULDWTxt[i]
                                                , null
                                                , null
                                                , null
                                                , null
                                                , 0
                                                );
                    wrd.DispensedEx.Add(hw);
                }

                // One extended head record per split, identified by fluid, cassette and fill head.
                // It is added to HeadData only after every field has been read successfully.
                HeadReportDataEx h2 = new HeadReportDataEx(FluidDispenseIdx, CassetteIdx, CurrentSplit.FillHeadIdx);

                h2.V = (double)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.V);
                h2.LDW_PCP = (double)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.LDW_PCP);
                h2.LDW_FP = (double)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.LDW_FP);
                h2.HDW_PCP = (double)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.HDW_PCP);
                h2.Pre_DT = (double)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.Pre_DT);
                h2.HDW_FP = (double)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.HDW_FP);

                h2.Freq = (double)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.Freq);
                h2.HeatTemp = (int)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.HeatTemp);
                h2.ResistPre = (double[])Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.ResistPre);
                h2.ResistPost = (double[])Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.ResistPost);
                h2.LimitTemp = (int)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.LimitTemp);

                h2.ULDW_PCP = (double)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.ULDW_PCP);
                h2.ULDW_FP = (double)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.ULDW_FP);
                h2.ULDW_DW = (double)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.ULDW_DW);
                h2.LDW_DW = (double)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.LDW_DW);
                h2.HDW_DW = (double)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.HDW_DW);
                h2.HDW_DWFactor = (double)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.HDW_DWFactor);
                h2.PenID = (int)Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.PenId);
                h2.Masks = (string[,])Device.Singleton.Hw.SubLevel(GetDispenseReportDataPlus, DiagInfoRtnTypes.Mask);

                HeadData.Add(h2);
            }
            catch (Exception e)
            {
                // Diagnostic failures are logged and not rethrown, so the basic well and head data
                // recorded earlier still stand.
                logger.Warn("Exception getting extended report data:\n" + Utils.ExceptionString(e));
            }
            return (StartOffset, EndOffset, SplitVolumeDispensed);
        }
        #endregion

        #region Output
        /// <summary>
        /// Lets the user save the last valid run's report in the format chosen by the file filter.
        /// Does nothing while IsValid is false.
        /// </summary>
        public static void PromptAndSaveReport()
        {
            if (!IsValid)
                return;

            Globals.MainWindow.Activate();

            SaveFileDialog sfd = new SaveFileDialog();
            Utils.VetReportFolder(sfd);
            sfd.FileName = FullReportFileName("", "");
            sfd.DefaultExt = ".xml";
            sfd.Filter = UILocalization.GetString("S.Report.ReportFileFilters");

            Nullable<bool> result = sfd.ShowDialog();
            if (result == true)
            {
                // FilterIndex is 1-based, so the first filter maps to FilterTypes[0]. FilterTypes
                // must list its types in the same order as the localized filter string.
                Reports.ReportTypes RType = FilterTypes[sfd.FilterIndex - 1];

                // A PDF save stops here when PrepForSigning(true) returns true.
                if (RType == ReportTypes.PDF)
                    if (PDF.PrepForSigning(true))
                        return;

                // QuantStudio output needs PCR metadata, asks the user to confirm, and then writes
                // one file per plate.
                if (RType == Reports.ReportTypes.QUANT)
                {
                    if (!HasPCRMetaData)
                    {
                        logger.Error("NoPCRReportData");
                        Message.ShowError(Errors.NoPCRReportData);
                        return;
                    }
                    if (Message.Show(
                            "S.Report.QuantWriteWarn"
                        , UILocalization.GetString("S.Report.QuantWriteWarn.Title")
                        , UILocalization.GetStringWithParameter("S.Report.QuantWriteWarn.Message", Path.GetFileNameWithoutExtension(sfd.FileName))
                        , Message.ButtonSet.ContinueCancel
                        ) != Results.Continue)
                        return;

                    // Each plate's file name inserts the localized plate suffix before the
                    // extension; for plate 1, "Run.csv" becomes "Run" plus the suffix for 1 plus
                    // ".csv". The plate index travels in ReportInfo's Extra for the writer thread.
                    ReportList = new List<ReportInfo>();
                    for (int i = 0; i < PlateQty; ++i)
                    {
                        string Suffix = UILocalization.GetStringWithParameter("S.Report.QuantReportSuffix", i + 1);
                        string PlateFilePath = Path.GetDirectoryName(sfd.FileName) + "\\" + Path.GetFileNameWithoutExtension(sfd.FileName)
                            + Suffix + Path.GetExtension(sfd.FileName);
                        ReportList.Add(new ReportInfo(RType, PlateFilePath, i));
                    }
                    WriteFormattedReports(false);
                }
                else
                    WriteReport(RType, sfd.FileName);

                // The folder is remembered once the write has been started on its thread, not
                // after the write finishes.
                Globals.SessionReportFolder = Path.GetDirectoryName(sfd.FileName);

                Dictionary<string, object> d = new Dictionary<string, object>();
                d.Add("format", RType.ToString());
                d.Add("path", sfd.FileName);
                Event.LogGxP("FILE", "SAVE", "REPORT", "User manually saved report file for previous run in Excel XML format to " + sfd.FileName
                    , Event.GxPTypeData("REPORT", d));
            }
        }

        /// <summary>
        /// Replaces ReportList with a single entry and starts the background write.
        /// </summary>
        static private void WriteReport(Reports.ReportTypes RType, string ReportPath, object Extra = null)
        {
            ReportList = new List<ReportInfo>();
            ReportList.Add(new ReportInfo(RType, ReportPath, Extra));
            WriteFormattedReports(false);
        }

        /// <summary>
        /// After a run, writes every report format enabled in the settings, provided the data are
        /// valid. For an aborted run, nothing is written when ReportNoSaveFail is set or during a
        /// loop run.
        /// </summary>
        public static void WriteAndPrintAutoReports()
        {
            if (!IsValid)
                return;
            if (RunWasAborted)
                if (Globals.ReportNoSaveFail || Globals.LoopRun)
                    return;

            // PDF signing prep runs whenever PDF reports are enabled, even when auto-save is off.
            if (Globals.ReportPDF)
                PDF.PrepForSigning(false);

            // start to accumulate list for a/m write
            if (Globals.ReportAutoSave)
            {
                ReportList = new List<ReportInfo>();
                try
                {
                    // Each format gets its own extension from FullReportFileName; DATA_XML uses
                    // ".DATA.xml", so its name differs from the Excel XML file.
                    if (Globals.ReportExcelXML)
                        ReportList.Add(new ReportInfo(Reports.ReportTypes.EXCEL_XML, FullReportFileName(".xml")));
                    if (Globals.ReportCSV)
                        ReportList.Add(new ReportInfo(Reports.ReportTypes.CSV, FullReportFileName(".csv")));
                    if (Globals.ReportPDF)
                        ReportList.Add(new ReportInfo(Reports.ReportTypes.PDF, FullReportFileName(".pdf")));
                    // Quant reports are added only when PCR metadata exist, one per plate, each
                    // carrying its plate index.
                    if (Globals.ReportQuant && HasPCRMetaData)
                        for (int i = 0; i < PlateQty; ++i)
                        {
                            string Suffix = UILocalization.GetStringWithParameter("S.Report.QuantReportSuffix", i + 1);
                            ReportList.Add(new ReportInfo(Reports.ReportTypes.QUANT, FullReportFileName(".csv", Suffix), i));
                        }
                    if (Globals.ReportDataXML)
                        ReportList.Add(new ReportInfo(Reports.ReportTypes.DATA_XML, FullReportFileName(".DATA.xml")));
                
                    // and just a/m write
                    WriteFormattedReports(true);
                    // Set once the write thread has been launched. The files are written later,
                    // and a write failure is reported by the thread instead.
                    AutoReportsWritten = true;
                }
                catch (Exception e)
                {
                    // Failures while building file names, such as creating the report folder, land
                    // here.
                    Console.WriteLine(e.ToString());
                    logger.Warn("Cannot prep for report files in  " + Globals.ReportFolder + ":\n" + Utils.ExceptionString(e));
                    Message.ShowError(Errors.AutoReportFail);
                }
            }
        }

        /// <summary>
        /// Builds a report file name without folder or extension. Loop runs always get
        /// "LoopReport". Otherwise the name is the fixed name when that is enabled and non-empty,
        /// else the protocol's file name, else a localized default for an unsaved protocol; then
        /// Suffix is appended and the overwrite mode is applied.
        /// </summary>
        public static string BaseReportFileName(string Suffix = "", string Extension = "", string BasePath = "")
        {
            // LastUsedUnique is reset on every call and set only when a date-time suffix is added,
            // so it shows which suffix the most recent name received.
            Globals.LastUsedUnique = "";
            if (Globals.LoopRun)
                return "LoopReport";

            string FName;
            if (Globals.ReportUseFixedName && !string.IsNullOrEmpty(Globals.ReportFixedName))
                FName = Globals.ReportFixedName;
            else
            {
                FName = Path.GetFileNameWithoutExtension(Globals.CurrentProtocol.FilePath);
                if (FName.Length < 1)
                    FName = UILocalization.GetString("S.Report.NewFilename");
                Globals.LastUsedUnique = "";
            }
            FName += Suffix;

            // In MakeUnique mode, Utils produces a free name in BasePath and only its base name is
            // kept. In AppendDateTime mode, a sortable timestamp is added only when the plain name
            // already exists.
            if (Globals.ReportOverwriteMode == ReportOverwriteModes.MakeUnique)
            {
                FName = Utils.MakeUniqueFileName(BasePath + "\\" + FName, Extension);
                FName = Path.GetFileNameWithoutExtension(FName);
            }
            else if ((Globals.ReportOverwriteMode == ReportOverwriteModes.AppendDateTime)
                    && File.Exists(BasePath + "\\" + FName + Extension))
            {
                // Year 1 is the year of DateTime's default value, meaning EndTime has not been
                // stamped yet, so StartTime is used instead.
                if (EndTime.Year == 1)
                    Globals.LastUsedUnique = " " + Utils.FormatSortableDateAndTime(StartTime);
                else
                    Globals.LastUsedUnique = " " + Utils.FormatSortableDateAndTime(EndTime);
                FName += Globals.LastUsedUnique;
            }
            return FName;
        }

        /// <summary>
        /// Creates the report folder first, because the name check looks for existing files there.
        /// Example: folder "Out", protocol file "Assay.xml", extension ".csv" and no existing file
        /// give "Out\Assay.csv".
        /// </summary>
        public static string FullReportFileName(string Extension, string NameSuffix = "")
        {
            Directory.CreateDirectory(Globals.ReportFolder);
            string ReportName = Globals.ReportFolder + "\\" + BaseReportFileName(NameSuffix, Extension, Globals.ReportFolder);
            return ReportName + Extension;
        }

        /// <summary>
        /// Linear search over this run's fluids, backfill fluids included. Returns the first match,
        /// or null when no fluid has that ID.
        /// </summary>
        public static Fluid FindReportFluidByID(int FluidID)
        {
            foreach (Fluid f in ReportFluidsByListOrder)
                if (f.ID == FluidID)
                    return f;
            return null;
        }

        /// <summary>
        /// Starts a background thread for ReportList and shows a persistent writing notification;
        /// the thread posts its completion to the UI dispatcher. If the thread cannot start, the
        /// notification is closed and the error is only logged.
        /// </summary>
        static private void WriteFormattedReports(bool IsAutoReports)
        {
            try
            {
                // IsBackground lets the application exit without waiting for an unfinished write.
                Thread WriteThread = new Thread(WriteFormattedReport_thread)
                {
                    Name = "WriteFormattedReport",
                    IsBackground = true
                };
                WriteThread.Start(IsAutoReports);
                Message.ShowNotificationDontClose(Notifications.WritingReport, -1, true);
            }
            catch (Exception e)
            {
                Message.CloseNotification(Notifications.WritingReport);
                logger.Error("Exception starting WriteFormattedReport_thread:\n" + Utils.ExceptionString(e));
            }
        }

        /// <summary>
        /// Writes each ReportList entry in turn on the worker thread. The static RType, xwriter and
        /// swriter are set for each entry because WriteReportBody and the other body writers take
        /// no target arguments. The first exception stops the remaining entries and sets the result
        /// to AutoReportFail or ReportFail.
        /// </summary>
        static private void WriteFormattedReport_thread(object o)
        {
            bool IsAutoReports = (bool)o;
            Errors Result = Errors.NO_ERROR;

            string ReportPath = "";
            try
            {
                foreach (ReportInfo ri in ReportList)
                {
                    RType = ri.RType;
                    ReportPath = ri.ReportPath;
                    switch (RType)
                    {
                        case Reports.ReportTypes.EXCEL_XML:
                            // The using block disposes xwriter, which flushes the file, even when
                            // a body writer throws.
                            using (xwriter = XmlWriter.Create(ReportPath, XML.GetWriterSettings()))
                            {
                                XML.StartExcelDocument(xwriter);
                                DefineColorsAndStyles();
                                WriteReportBody();
                                EmbedSupportData(xwriter);
                                XML.EndExcelDocument(xwriter);

                                Dictionary<string, object> d = new Dictionary<string, object>();
                                d.Add("format", "EXCEL_XML");
                                d.Add("path", ReportPath);
                                Event.LogGxP("FILE", "SAVE", "REPORT", "Automatically generate report file for previous run in Excel XML format to " + ReportPath
                                    , Event.GxPTypeData("REPORT", d));
                            }
                            break;
                        case Reports.ReportTypes.CSV:
                            using (swriter = new StreamWriter(ReportPath))
                            {
                                // The CSV file starts with the current culture name on its own
                                // line, ahead of the report body.
                                swriter.WriteLine(System.Globalization.CultureInfo.CurrentCulture.Name);
                                WriteReportBody();
                            
                                Dictionary<string, object> d = new Dictionary<string, object>();
                                d.Add("format", "CSV");
                                d.Add("path", ReportPath);
                                Event.LogGxP("FILE", "SAVE", "REPORT", "Automatically generate report file for previous run in CVS format to " + ReportPath
                                    , Event.GxPTypeData("REPORT", d));
                            }
                            break;
                        case Reports.ReportTypes.PDF:
                            // PDF output builds a print document and saves it, instead of going
                            // through xwriter or swriter.
                            StartPrintReport();
                            DefineColorsAndStyles();
                            PrintReportBody();
                            PDF.SaveReport(ReportPath);

                            Dictionary<string, object> d2 = new Dictionary<string, object>();
                            d2.Add("format", "PDF");
                            d2.Add("path", ReportPath);
                            Event.LogGxP("FILE", "SAVE", "REPORT", "Automatically generate report file for previous run in PDF format to " + ReportPath
                                , Event.GxPTypeData("REPORT", d2));
                            break;
                        case Reports.ReportTypes.QUANT:
                            // An entry without an int plate index ends the whole thread here, so
                            // later entries are not written; the finally block still posts the
                            // result.
                            if (!(ri.Extra is int))
                                return;
                            int PlateIdxForReport = (int)ri.Extra;
                            using (swriter = new StreamWriter(ReportPath))
                            {
                                // WriteQuantStudioReport's own result code becomes the outcome
                                // unless a later exception replaces it.
                                Result = WriteQuantStudioReport(PlateIdxForReport);

                                Dictionary<string, object> d3 = new Dictionary<string, object>();
                                d3.Add("format", "QUANT_STUDIO");
                                d3.Add("path", ReportPath);
                                Event.LogGxP("FILE", "SAVE", "REPORT", "Automatically generate report file for previous run in Quant Studio format to " + ReportPath
                                    , Event.GxPTypeData("REPORT", d3));
                            }
                            break;
                        case Reports.ReportTypes.DATA_XML:
                            using (xwriter = XmlWriter.Create(ReportPath, XML.GetWriterSettings()))
                            {
                                // The data report writes through its own writer, without the Excel
                                // start and end wrappers.
                                WriteDataReport(xwriter);

                                Dictionary<string, object> d4 = new Dictionary<string, object>();
                                d4.Add("format", "DATA_XML");
                                d4.Add("path", ReportPath);
                                Event.LogGxP("FILE", "SAVE", "REPORT", "Report file in XML format written to " + ReportPath
                                    , Event.GxPTypeData("REPORT", d4));
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                logger.Warn("Cannot write report file " + ReportPath + ":\n" + Utils.ExceptionString(e));
                Event.LogGxP("FILE", "ERR", "REPORT", "Error writing report file " + ReportPath + "\n" + Utils.ExceptionString(e));
                // A failed auto-report and a failed manual save report different errors to the UI.
                Result = IsAutoReports ? Errors.AutoReportFail : Errors.ReportFail;
            }
            finally
            {
                // Runs on every exit, including the early return for a missing plate index, so
                // WriteFormattedReport_complete always receives the result on the UI thread.
                App.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (OneParamDelegate)WriteFormattedReport_complete, Result);
            }
        }
        #endregion
    }
}
