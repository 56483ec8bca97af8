// Stand-in for the dispenser maker's device SDK (HPD.D100.HW): the hardware of the dispenser. Not
// the SDK itself. It opens and initializes as a connected, idle device whose firmware is up to date,
// and dispenses a plan's wells one by one, raising a status event per well and keeping a record of
// what it dispensed. Its loaded dispensehead is the one the latest plan still needs first. With
// BypassAll set (the program's simulation) it answers as connected unopened.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace HPD
{
    public partial class D100
    {
        public partial class HW
        {
            private const int SOURCE_USER = 103;
            private const int STATUS_CELLS_COUNTED = 159;

            public delegate void DispenseStatusChangedEventHandler(DispenseStatusChangedEventArgs e);
            public delegate void DispenseSuspendedEventHandler(DispenseSuspendedEventArgs e);

            public event DispenseStatusChangedEventHandler DispenseStatusChanged;
            public event DispenseSuspendedEventHandler DispenseSuspended;

            private readonly object gate = new object();
            private bool suspendRequested, abortRequested;
            private DispenseReportData report = new DispenseReportData();
            private DHDispenseData[] plan = new DHDispenseData[0];
            private readonly HashSet<PlateFluidDataSplit> dispensed = new HashSet<PlateFluidDataSplit>();
            private string firmwareStatus = "";

            public bool IsOpen { get; private set; }

            public HW()
            {
                Stage = new StageControl(this);
                FirSys = new FirSysControl(this);
                Rom = new RomControl();
            }

            public StageControl Stage { get; }

            public FirSysControl FirSys { get; }

            public RomControl Rom { get; }

            public bool BypassAll { get; set; }

            public string CountedCellSamplesFileName { get; set; }

            public DispenseOptionSet DispenseOptions { get; } = new DispenseOptionSet();

            public bool IsDispensing { get; private set; }

            internal int SimulationDelay { get; set; }

            /// <summary>
            /// Keeps the program's latest plan, none of it dispensed yet.
            /// </summary>
            internal void Planned(DHDispenseData[] fills)
            {
                lock (gate)
                {
                    plan = fills;
                    dispensed.Clear();
                }
            }

            /// <summary>
            /// The head type that the latest plan needs first: that of its first fill with a split
            /// not yet dispensed, or a standard head when none is left.
            /// </summary>
            internal DHType HeadNeededFirst()
            {
                lock (gate)
                {
                    DHDispenseData fill = plan.FirstOrDefault(f => f.SplitData.Any(s => !dispensed.Contains(s)));
                    return fill == null ? DHType.DHTYPE_STANDARDVOL : fill.DhType;
                }
            }

            internal int Status()
            {
                return IsOpen || BypassAll ? HW_OK : HW_ERROR_COMMS;
            }

            public int Open(bool checkFirmware)
            {
                IsOpen = true;
                return HW_OK;
            }

            public int Close()
            {
                IsOpen = false;
                return (int)DeviceErrorCodes.DEVICE_OK;
            }

            /// <summary>
            /// Initializes stage, firing system and pogos: one result each.
            /// </summary>
            public int[] InitHW(bool home)
            {
                return new[] { Status(), Status(), Status() };
            }

            public int InitPlate(bool deionize, string plateName = null)
            {
                if (Status() != HW_OK)
                    return HW_ERROR_COMMS;
                return plateName == null || Rom.HasPlate(plateName) ? HW_OK : (int)DeviceErrorCodes.HW_ERROR_BADPLATENAME;
            }

            /// <summary>
            /// Reads the loaded dispensehead: its type and its status (201 OK, -201 not read: no
            /// connection).
            /// </summary>
            public int InitDispensehead(out DHType type, out int dhStatus)
            {
                type = FirSys.DispenseheadType;
                dhStatus = -201;
                if (Status() != HW_OK)
                    return HW_ERROR_COMMS;
                dhStatus = 201;
                return HW_OK;
            }

            /// <summary>
            /// Reads the prime sensor for a fluid class: the loaded head is primed once the device is
            /// open. The stand-in has no sensor readings, so the figures are zero.
            /// </summary>
            public int PrimeDetect(int romClass, out bool primed, out int sensor, out double value1, out double value2, out double value3,
                out double value4, out double value5, out double value6, out double value7, out double value8, out double value9)
            {
                primed = IsOpen;
                sensor = 0;
                value1 = value2 = value3 = value4 = value5 = value6 = value7 = value8 = value9 = 0;
                return Status();
            }

            public int FW_UpdateRequired(out bool required)
            {
                required = false;
                return Status();
            }

            public int FW_UpdateAll(out string status)
            {
                status = firmwareStatus = "Firmware is up to date";
                return Status();
            }

            public int FW_ProgramStatus(out string status)
            {
                status = firmwareStatus;
                return HW_OK;
            }

            public int MoveAbort()
            {
                return Status();
            }

            /// <summary>
            /// The volume (nL) a well receives for a wanted volume: whole drops of the head.
            /// </summary>
            public double DispensedWellVolume(double volume, DHType type, int romClass, string plateName)
            {
                return WholeDrops(volume, type);
            }

            /// <summary>
            /// Whether a backfill well volume (nL) is below what a large nozzle drop delivers.
            /// </summary>
            public bool IsNormalizationWellVolumeBelowBulkThreshold(double volume)
            {
                return volume < StandardHead.LargeDrop;
            }

            /// <summary>
            /// Firing-system diagnostics of the last dispense. The stand-in has no firing-system
            /// sensors, so it has none to give.
            /// </summary>
            public object SubLevel(int level, DiagInfoRtnTypes type)
            {
                throw new NotSupportedException("The device stand-in records no firing-system diagnostics (" + type + ").");
            }

            public int Dispense(PlateFluidDataSplit split, string plateName, out string message)
            {
                return Dispense(split, DateTime.Now, plateName, out message);
            }

            /// <summary>
            /// Dispenses the split's wells in order on the named plate. Each well raises a
            /// DispensingFluid status as it starts and as it ends (a counted-cell well also its
            /// count), and goes into the record that GetDispenseReportData returns. A suspend
            /// holds it before the next well (or before it ends) until resumed; an abort ends it.
            /// </summary>
            public int Dispense(PlateFluidDataSplit split, DateTime loadTime, string plateName, out string message)
            {
                message = "";
                lock (gate)
                {
                    if (Status() != HW_OK)
                        return HW_ERROR_COMMS;
                    if (IsDispensing)
                        return (int)DeviceErrorCodes.HW_ERROR_BUSY;
                    if (!Rom.HasPlate(plateName))
                    {
                        message = "Unknown plate '" + plateName + "'";
                        return (int)DeviceErrorCodes.HW_ERROR_BADPLATENAME;
                    }
                    IsDispensing = true;
                    suspendRequested = abortRequested = false;
                    report = new DispenseReportData();
                }
                try
                {
                    foreach (WellOrderData well in split.WellsOrdered)
                    {
                        if (WaitWhileSuspended())
                            break;
                        Raise(new DispenseStatusChangedEventArgs((int)DispenseState.DispensingFluid, true, well.Coord, split.FluidNumber, 0, 0));
                        Thread.Sleep(SimulationDelay);
                        double volume = WholeDrops(well.Volume, split.DhType);
                        int cells = split.IsCountedCellDispense ? well.CellCount : 0;
                        report.Add(well.Coord, DateTime.Now, well.Volume, volume, well.CellCount, cells, (int)Pump.AbortTypes.Ready);
                        double countedVolume = split.IsCountedCellDispense ? volume : 0;
                        Raise(new DispenseStatusChangedEventArgs((int)DispenseState.DispensingFluid, false, well.Coord, split.FluidNumber, cells, countedVolume));
                        if (split.IsCountedCellDispense)
                            Raise(new DispenseStatusChangedEventArgs(STATUS_CELLS_COUNTED, false, well.Coord, split.FluidNumber, cells, countedVolume));
                    }
                    if (WaitWhileSuspended())
                    {
                        message = "Dispense aborted";
                        return (int)DeviceErrorCodes.HW_ERROR_USERABORT;
                    }
                    lock (gate)
                        dispensed.Add(split);
                    return HW_OK;
                }
                finally
                {
                    lock (gate)
                        IsDispensing = false;
                }
            }

            private void Raise(DispenseStatusChangedEventArgs e)
            {
                DispenseStatusChanged?.Invoke(e);
            }

            /// <summary>
            /// Holds the dispense while a suspend stands, telling the program once. True when the
            /// dispense is to end.
            /// </summary>
            private bool WaitWhileSuspended()
            {
                bool suspended;
                lock (gate)
                    suspended = suspendRequested && !abortRequested;
                if (suspended)
                    DispenseSuspended?.Invoke(new DispenseSuspendedEventArgs(SOURCE_USER, HW_OK, "Dispense suspended by the user"));
                lock (gate)
                {
                    while (suspendRequested && !abortRequested)
                        Monitor.Wait(gate);
                    return abortRequested;
                }
            }

            /// <summary>
            /// Asks a running dispense to stop before its next well; false when none is running.
            /// </summary>
            public bool DispenseSuspend()
            {
                lock (gate)
                {
                    suspendRequested = IsDispensing;
                    return IsDispensing;
                }
            }

            public void DispenseResume(bool retry)
            {
                lock (gate)
                {
                    suspendRequested = false;
                    Monitor.PulseAll(gate);
                }
            }

            /// <summary>
            /// Ends a running dispense before its next well; false when none is running.
            /// </summary>
            public bool DispenseAbort()
            {
                lock (gate)
                {
                    abortRequested = IsDispensing;
                    Monitor.PulseAll(gate);
                    return IsDispensing;
                }
            }

            /// <summary>
            /// What the last dispense dispensed, well by well.
            /// </summary>
            public DispenseReportData GetDispenseReportData()
            {
                return report;
            }

            public class DispenseOptionSet
            {
                public JitterOptions Jitter { get; } = new JitterOptions();
            }

            /// <summary>
            /// Plate shaking after dispensing: for how long, and from which well volume (nL) on.
            /// </summary>
            public class JitterOptions
            {
                public int AfterDispensingDuration { get; set; }
                public double ThresholdVolume { get; set; }
            }

            public class DispenseStatusChangedEventArgs : EventArgs
            {
                internal DispenseStatusChangedEventArgs(int statusCode, bool isStartAction, Point wellCoord, int fluidNumber, int cells, double countedVolume)
                {
                    StatusCode = statusCode;
                    IsStartAction = isStartAction;
                    WellCoord = wellCoord;
                    FluidNumber = fluidNumber;
                    CCTotalCells = cells;
                    CCTotalVolume = countedVolume;
                    Message = "";
                }

                public int StatusCode { get; }
                public bool IsStartAction { get; }
                public Point WellCoord { get; }
                public int FluidNumber { get; }
                public int CCTotalCells { get; }
                public int CCTotalQuality { get; } = (int)Pump.AbortTypes.Ready;
                public double CCTotalVolume { get; }
                /// <summary>Seconds the device waits before the action.</summary>
                public double DelayTime { get; }
                public string Message { get; }
            }

            /// <summary>
            /// Why a dispense stopped: Source 101 stage, 102 firing system, 103 user.
            /// </summary>
            public class DispenseSuspendedEventArgs : EventArgs
            {
                internal DispenseSuspendedEventArgs(int source, int errorCode, string message)
                {
                    Source = source;
                    ErrorCode = errorCode;
                    Message = message;
                }

                public int Source { get; }
                public int ErrorCode { get; }
                public string Message { get; }
            }

            public enum DiagInfoRtnTypes
            {
                ResistPre_Reports, PercentDifference, SpecResult, EVDTStatus, ULDWFlag, WellTemp, ULDWTxt,
                TFIArray, TEIArray, FDPArray, SolventID, EstimatedInitialVolume, V, LDW_PCP, LDW_FP, HDW_PCP,
                Pre_DT, HDW_FP, Freq, HeatTemp, ResistPre, ResistPost, LimitTemp, ULDW_PCP, ULDW_FP, ULDW_DW,
                LDW_DW, HDW_DW, HDW_DWFactor, PenId, Mask
            }
        }
    }
}
