/*
 * Wraps one HPD.D100 hardware object behind static members. Initialize creates it and wires its
 * dispense events, and most other members reach the hardware through Singleton.Hw, so Initialize
 * must run first. Operations bracket hardware work with Open and Close. Firmware checks and the
 * init and home routines report a DeviceErrors value, which SetStateAndReturnValue folds into
 * State unless the forced-offline flag freezes it. Slow operations run on named worker threads and
 * post their results or Continue callbacks back to the WPF dispatcher, so callers resume on the UI
 * thread. Hardware dispense-status and suspend events are also re-posted to the dispatcher, where
 * dialogs resolve suspends by way of the DispenseState value that the abort helpers share.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using HPD;
using log4net;
using Microsoft.Win32;

namespace Bridelor
{
    public static class Device
    {
        private static ILog logger = LogManager.GetLogger("Debug"); // For figuring out bugs
        private static ILog user_logger = LogManager.GetLogger("User"); // Logs actions user took to help diagnose user error

        /// <summary>
        /// Null until Initialize assigns it. Every member that goes through Singleton.Hw depends on
        /// Initialize having run first, including the BypassAll and IsAnyBypassSet properties and
        /// FWUpdateNeeded (through IsAnyBypassSet).
        /// </summary>
        public static HPD.D100 Singleton
        {
            get
            {
                return _Singleton;
            }
        }
        private static HPD.D100 _Singleton = null;

        /// <summary>
        /// Written by SetStateAndReturnValue, GoOffline and the forced-offline branches of
        /// CheckForFirmwareUpdate. UpdateNeeded still maps to OK, so OK does not mean the firmware
        /// is current.
        /// </summary>
        public static DeviceStates State
        {
            get
            {
                return _State;
            }
        }

        /// <summary>
        /// Cleared whenever Open succeeds. It is set true only by CheckDriverInstalled after a
        /// failed Open, when neither registry view holds a matching driver entry.
        /// InitializeHWOnlyWithUI uses it to pick the dialog title.
        /// </summary>
        public static bool NoDriver
        {
            get
            {
                return _NoDriver;
            }
        }

        /// <summary>
        /// Reads false whenever any bypass flag is set, whatever _FWUpdateNeeded holds. Otherwise
        /// it returns the value last stored by UpdateFirmware(bool): read from the hardware, or
        /// cleared after a successful FW_UpdateAll.
        /// </summary>
        public static bool FWUpdateNeeded
        {
            get
            {
                return !IsAnyBypassSet && _FWUpdateNeeded;
            }
        }

        public static bool UserOffline
        {
            get
            {
                return _UserOffline;
            }
        }

        /// <summary>
        /// True after a user without service access skips or fails a required update. While it is
        /// true, SetStateAndReturnValue leaves _State alone. It is cleared by a successful
        /// background update, or when UpdateAccessLevel finds the HP or Service tier.
        /// </summary>
        public static bool ForcedOffline
        {
            get
            {
                return _ForcedOfflineUpdateNeeded;
            }
        }

        public static bool BypassAll
        {
            get
            {
                return Device.Singleton.Hw.BypassAll;
            }
            set
            {
                Device.Singleton.Hw.BypassAll = value;
            }
        }

        /// <summary>
        /// True if the global bypass, the firing-system bypass or the stage bypass is set.
        /// UpdateFirmware(bool) uses it to skip both the update-required query and FW_UpdateAll.
        /// </summary>
        public static bool IsAnyBypassSet
        {
            get
            {
                return Device.Singleton.Hw.BypassAll || Device.Singleton.Hw.FirSys.Bypass || Device.Singleton.Hw.Stage.Bypass;
            }
        }

        /// <summary>
        /// Reset to Null at the start of every Open and by ClearDeviceInfo. Only Open sets it to
        /// D100, and only when the open succeeds, so it records whether the last Open reached the
        /// hardware.
        /// </summary>
        public static Dispensers Dispenser
        {
            get;
            private set;
        }

        /// <summary>
        /// GetDeviceInfo reads the OEM code and serial number only when this is true, which holds
        /// after any successful Open because Open sets D100.
        /// </summary>
        public static bool IsGen1Dispenser
        {
            get
            {
                return Dispenser == Dispensers.D300e || Dispenser == Dispensers.D100;
            }
        }

        public static Dispensers SimulatingDispenser
        {
            get
            {
                return Dispensers.D100;
            }
        }

        /// <summary>
        /// Falls back to SimulatingDispenser, which is always D100, when no device has been opened.
        /// With no hardware attached, the D100 rules such as MaxPlateWells therefore still apply.
        /// </summary>
        public static Dispensers EffectiveDispenser
        {
            get {
                if (Dispenser == Dispensers.Null)
                {
                    return SimulatingDispenser;
                }
                return Dispenser;
            }
        }

        /// <summary>
        /// Example: with no device (EffectiveDispenser is D100) and the D100_WELL_LIMIT_OVERRIDE
        /// switch off, this returns 400. With the switch on, or for any other dispenser, it returns
        /// int.MaxValue, so no well count is refused.
        /// </summary>
        public static int MaxPlateWells
        {
            get
            {
                if (EffectiveDispenser == Dispensers.D100 && !Globals.FeatureEnabled("D100_WELL_LIMIT_OVERRIDE"))
                {
                    return 400;
                }
                return int.MaxValue;
            }
        }

        /// <summary>
        /// OEMID, SerialNumber and ID are reset by ClearDeviceInfo at the start of each
        /// UpdateFirmware(bool), refilled by GetDeviceInfo, and then written to the trace log.
        /// </summary>
        public static int OEMID { get; private set; }
        public static string SerialNumber { get; private set; }
        public static string ID { get; private set; }
        public static bool HasPlateLoader { get; private set; }
        /// <summary>
        /// Constant true, so InitPlate_thread deionizes exactly when the Deion flag passed from
        /// InitPlate is true.
        /// </summary>
        public static bool HasStaticBar
        { 
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Coarse result of the firmware and init routines. SetStateAndReturnValue maps NoError and
        /// UpdateNeeded to OK, NoDevice to NoDevice and Error to Error.
        /// </summary>
        public enum DeviceErrors
        {
            NoError,
            NoDevice,
            UpdateNeeded,
            Error
        }

        /// <summary>
        /// Codes that worker threads hand to completion callbacks: THREAD_ERROR when a worker could
        /// not be started, UNEXPECTED_ERROR when the hardware call on the worker threw. Both also
        /// appear in DLLDeviceErrors, so ErrorOrStatusCodeString can name them.
        /// </summary>
        public const int THREAD_ERROR = -9000;
        public const int UNEXPECTED_ERROR = -9001;

        /// <summary>
        /// Default for MoveToCompletionStates, meaning no loader plate; it skips the unload branch.
        /// </summary>
        public const int LOADER_NO_PLATE = -1;
        private const int D100_LED = 1;

        public enum DHType
        {
            Undefined,
            LegacyT8,
            LegacyD4,
            StandardVol,
            StandardVolSF,
            HighVol,
            HighVolSF,
            CellBulkStdVol,
            CellBulkHighVol,
            CellCounted1,
            CellCounted2,
            CellCounted3
        };

        /// <summary>
        /// Re-exports the HPD priority and reduction enum values so that callers can refer to them
        /// through Device.
        /// </summary>
        public const HPD.D100.DHPriority DHPriorityLowVolFirst = HPD.D100.DHPriority.DHPriorityLowVolFirst;
        public const HPD.D100.DHPriority DHPriorityHighVolFirst = HPD.D100.DHPriority.DHPriorityHighVolFirst;

        public const HPD.D100.DHReductionType DHReductionTypeBulk = HPD.D100.DHReductionType.DHReductionTypeBulk;
        public const HPD.D100.DHReductionType DHReductionTypeNonBulk = HPD.D100.DHReductionType.DHReductionTypeNonBulk;

        public enum CassetteFamily
        {
            Undefined = 0,
            Legacy = 1,
            Plus = 2,
            CellsBulk = 3,
            CellsCounted1 = 4,
            CellsCounted2 = 5,
            CellsCounted3 = 6,
            SurfactantFree = 7,
            SurfactantFreeLegacy = 8
        }

        /// <summary>
        /// Only the cell and surfactant-free families have their own case. Every other HPD family,
        /// CCCF_PLUS included, becomes Plus, so this overload never returns Legacy, Undefined or
        /// SurfactantFreeLegacy.
        /// </summary>
        public static CassetteFamily Map(HPD.D100.CassetteFamily cassettefamily)
        {
            switch (cassettefamily) {
                case HPD.D100.CassetteFamily.CCCF_CELLS_BULK:
                    return CassetteFamily.CellsBulk;
                case HPD.D100.CassetteFamily.CCCF_CELLS_COUNTED_1:
                    return CassetteFamily.CellsCounted1;
                case HPD.D100.CassetteFamily.CCCF_CELLS_COUNTED_2:
                    return CassetteFamily.CellsCounted2;
                case HPD.D100.CassetteFamily.CCCF_CELLS_COUNTED_3:
                    return CassetteFamily.CellsCounted3;
                case HPD.D100.CassetteFamily.CCCF_SURFACTANT_FREE:
                    return CassetteFamily.SurfactantFree;
                default:
                    return CassetteFamily.Plus;
            }
        }

        /// <summary>
        /// Reverse mapping. CellsCounted2, CellsCounted3, Legacy, Undefined and
        /// SurfactantFreeLegacy all give CCCF_PLUS. A round trip through both Map overloads
        /// therefore keeps only CellsBulk, CellsCounted1, SurfactantFree and Plus as they were.
        /// </summary>
        public static HPD.D100.CassetteFamily Map(CassetteFamily cassettefamily)
        {
            switch (cassettefamily)
            {
                case CassetteFamily.CellsBulk:
                    return HPD.D100.CassetteFamily.CCCF_CELLS_BULK;
                case CassetteFamily.CellsCounted1:
                    return HPD.D100.CassetteFamily.CCCF_CELLS_COUNTED_1;
                case CassetteFamily.SurfactantFree:
                    return HPD.D100.CassetteFamily.CCCF_SURFACTANT_FREE;
                case CassetteFamily.SurfactantFreeLegacy:
                    return HPD.D100.CassetteFamily.CCCF_PLUS;
                default:
                    return HPD.D100.CassetteFamily.CCCF_PLUS;
            }
        }

        /// <summary>
        /// Any HPD head type without a case maps to StandardVol. This overload never returns
        /// LegacyT8, LegacyD4, Undefined, CellCounted2 or CellCounted3, whatever DontMapLegacy is.
        /// </summary>
        public static DHType Map(HPD.D100.DHType dhtype, bool DontMapLegacy = false)
        {
            switch(dhtype)
            {
                case HPD.D100.DHType.DHTYPE_STANDARDVOL:
                    return DHType.StandardVol;
                case HPD.D100.DHType.DHTYPE_STANDARDVOL_SF:
                    return DHType.StandardVolSF;
                case HPD.D100.DHType.DHTYPE_HIGHVOL:
                    return DHType.HighVol;
                case HPD.D100.DHType.DHTYPE_HIGHVOL_SF:
                    return DHType.HighVolSF;
                case HPD.D100.DHType.DHTYPE_CELLBULK_STDVOL:
                    return DHType.CellBulkStdVol;
                case HPD.D100.DHType.DHTYPE_CELLBULK_HIGHVOL:
                    return DHType.CellBulkHighVol;
                case HPD.D100.DHType.DHTYPE_CELLCOUNTED_1:
                    return DHType.CellCounted1;
                default:
                    return DHType.StandardVol;
            }
        }

        /// <summary>
        /// Any DHType without a case becomes DHTYPE_STANDARDVOL: the legacy types, Undefined,
        /// CellCounted2 and CellCounted3.
        /// </summary>
        public static HPD.D100.DHType Map(DHType dhtype)
        {
            switch (dhtype)
            {
                case DHType.StandardVol:
                    return HPD.D100.DHType.DHTYPE_STANDARDVOL;
                case DHType.StandardVolSF:
                    return HPD.D100.DHType.DHTYPE_STANDARDVOL_SF;
                case DHType.HighVol:
                    return HPD.D100.DHType.DHTYPE_HIGHVOL;
                case DHType.HighVolSF:
                    return HPD.D100.DHType.DHTYPE_HIGHVOL_SF;
                case DHType.CellBulkStdVol:
                    return HPD.D100.DHType.DHTYPE_CELLBULK_STDVOL;
                case DHType.CellBulkHighVol:
                    return HPD.D100.DHType.DHTYPE_CELLBULK_HIGHVOL;
                case DHType.CellCounted1:
                    return HPD.D100.DHType.DHTYPE_CELLCOUNTED_1;
                default:
                    return HPD.D100.DHType.DHTYPE_STANDARDVOL;
            }
        }

        /// <summary>
        /// Wraps the single status code from InitDispensehead in a one-element list, the shape
        /// InitDispenseheadsDelegate expects. The head type does not change the result.
        /// </summary>
        private static List<int> MapDHStatus (DHType type, int DHStatusIn)
        {
            List<int> result = new List<int>();

            result.Add(DHStatusIn);

            return result;
        }

        private static Dictionary<int,int> CellClassTypeMap = new Dictionary<int, int>()  
            {
                {6401, 12 },
                {6402, 13 },
                {6403, 14 },
                {6404, 15 },
                {6657, 16 },
                {6658, 17 },
                {6659, 18 },
                {6660, 19 },
                {6913, 20 },
                {6914, 21 },
                {6915, 22 },
                {6916, 23 }
            };

        public static int ROMClassIDFromCellClass(int ClassID)
        {
            return FluidClass.ROMClassIDFromClass(ClassID);
        }

        /// <summary>
        /// Every ROM class ID listed here resolves to CellsCounted1. CassetteFamilyFromROMClass
        /// returns Plus for any ID that is not a key.
        /// </summary>
        private static Dictionary<int, Device.CassetteFamily> ROMCellClassMap = new Dictionary<int, Device.CassetteFamily>()
            {
                { 12, Device.CassetteFamily.CellsCounted1 },
                { 13, Device.CassetteFamily.CellsCounted1 },
                { 14, Device.CassetteFamily.CellsCounted1 },
                { 15, Device.CassetteFamily.CellsCounted1 },
                { 16, Device.CassetteFamily.CellsCounted1 },
                { 17, Device.CassetteFamily.CellsCounted1 },
                { 18, Device.CassetteFamily.CellsCounted1 },
                { 19, Device.CassetteFamily.CellsCounted1 },
                { 20, Device.CassetteFamily.CellsCounted1 },
                { 21, Device.CassetteFamily.CellsCounted1 },
                { 22, Device.CassetteFamily.CellsCounted1 },
                { 23, Device.CassetteFamily.CellsCounted1 },
                { 25, Device.CassetteFamily.CellsCounted1 }
            };

        /// <summary>
        /// Example: ROM class ID 14 gives CellsCounted1. ID 24 is not a key (the table skips from
        /// 23 to 25), so it gives Plus.
        /// </summary>
        public static CassetteFamily CassetteFamilyFromROMClass(int ROMClassID)
        {
            if (ROMCellClassMap.ContainsKey(ROMClassID))
            {
                return ROMCellClassMap[ROMClassID];
            }
            else
            {
                return CassetteFamily.Plus;
            }
        }

        /// <summary>
        /// Converts the fluid class ID to its ROM class ID through FluidClass first, then looks the
        /// family up in ROMCellClassMap.
        /// </summary>
        public static CassetteFamily CassetteFamilyFromCellClass(int ClassID)
        {
            return CassetteFamilyFromROMClass(Device.ROMClassIDFromCellClass(ClassID));
        }

        /// <summary>
        /// Raised on the UI dispatcher by _SendDispenseEvent, once for each DispenseStatusChanged
        /// event from the hardware.
        /// </summary>
        public delegate void DispenseEventHandler(HPD.D100.HW.DispenseStatusChangedEventArgs e);
        public static event DispenseEventHandler DispenseEventHandlers;

        /// <summary>
        /// Normal means no suspend or abort is being handled. DispenseSuspendEventHelper moves
        /// Normal to Suspended and back, the abort helpers set Aborted, and ClearDispenseState
        /// returns to Normal.
        /// </summary>
        public enum DispenseStates
        {
            Normal,
            Suspended,
            Aborted
        }

        public static DispenseStates DispenseState
        {
            get;
            private set;
        }

        public enum DeviceSources { Unknown, Stage, FiringSystem, User }

        public enum MessageCategories { Null, Stall }

        public delegate void DispenseSuspendEventHandler(DeviceSources MessageSource, MessageCategories MessageCategory, string MessageDetail);
        /// <summary>
        /// Raised on the UI dispatcher with the source and category that DispenseSuspendedHandler
        /// derived from the hardware event.
        /// </summary>
        public static event DispenseSuspendEventHandler DispenseSuspendEventHandlers;

        private static DeviceStates _State;

        private static bool _NoDriver;
        private static bool _FWUpdateNeeded;
        private static bool _UserOffline;
        private static bool _ForcedOfflineUpdateNeeded;

        public enum DeviceStates
        {
            NoDevice,
            Error,
            OK
        }

        /// <summary>
        /// Holds the caller's continuation between AbortDispenseHelperEnd and
        /// AbortDispenseHelperEnd_continue. The field has a single slot, so a second
        /// AbortDispenseHelperEnd before the first completes replaces the stored handler.
        /// </summary>
        private static Action AbortContinueHandler = null;

        /// <summary>
        /// One row of the code table: the numeric code from the hardware library, its symbolic
        /// name, and an optional localization key for a user-facing detail (null when there is
        /// none).
        /// </summary>
        private class DeviceErrorOrStatus
        {
            public int Code { get; set; }
            public string Name { get; set; }
            public string DetailKey { get; set; }

            public DeviceErrorOrStatus(int code, string name, string detailkey)
            {
                Code = code;
                Name = name;
                DetailKey = detailkey;
            }
        }

        /// <summary>
        /// Searched linearly by ErrorOrStatusCodeString and ErrorOrStatusDetailKey, and the first
        /// match wins, so codes should stay unique. Both 1000 (DEVICE_OK) and 0 (HW_OK) are success
        /// codes, matching IsNotError.
        /// </summary>
        private static DeviceErrorOrStatus[] DLLDeviceErrors = new DeviceErrorOrStatus[]
        {
            new DeviceErrorOrStatus(1000, "DEVICE_OK", null),
            new DeviceErrorOrStatus(-1000, "DEVICE_ERROR", null),

            new DeviceErrorOrStatus(0, "HW_OK", null),

            new DeviceErrorOrStatus(-1, "HW_ERROR_COMMS", "S.Device.COMMS"),
            new DeviceErrorOrStatus(-2, "HW_ERROR_NOTOE", null),
            new DeviceErrorOrStatus(-3, "HW_ERROR_MOVEFAIL", null),
            new DeviceErrorOrStatus(-4, "HW_ERROR_SWTIMEOUT", null),

            new DeviceErrorOrStatus(-5, "HW_ERROR_NOPLATE", "S.Device.NOPLATE"),
            new DeviceErrorOrStatus(-6, "HW_ERROR_BIGPLATE", "S.Device.BIGPLATE"),
            new DeviceErrorOrStatus(-7, "HW_ERROR_BIGVAL", null),
            new DeviceErrorOrStatus(-8, "HW_ERROR_BUSY", null),
            new DeviceErrorOrStatus(-9, "HW_ERROR_INITSTAGE", null),
            new DeviceErrorOrStatus(-10, "HW_ERROR_INITFIRSYS", null),
            new DeviceErrorOrStatus(-11, "HW_ERROR_INITPOGO", null),
            new DeviceErrorOrStatus(-12, "HW_ERROR_BADRESPONSE", null),
            new DeviceErrorOrStatus(-13, "HW_ERROR_FILEACCESS", null),
            new DeviceErrorOrStatus(-14, "HW_ERROR_ROMEMPTY", null),
            new DeviceErrorOrStatus(-15, "HW_ERROR_FWPROGFAIL", null),
            new DeviceErrorOrStatus(-16, "HW_ERROR_TILT", "S.Device.TILT"),
            new DeviceErrorOrStatus(-17, "HW_ERROR_ROMFULL", null),
            new DeviceErrorOrStatus(-18, "HW_ERROR_BADDEVICEGEN", null),
            new DeviceErrorOrStatus(-19, "HW_ERROR_BADCASSETTE", "S.Device.BADCASSETTE"),
            new DeviceErrorOrStatus(-20, "HW_ERROR_BADROMDATA", null),
            new DeviceErrorOrStatus(-21, "HW_ERROR_BADRAMDATA", null),

            new DeviceErrorOrStatus(-101, "HW_ERROR_BADPLATENAME", null),
            new DeviceErrorOrStatus(-102, "HW_ERROR_BADDHPOSIDX", null),
            new DeviceErrorOrStatus(-103, "HW_ERROR_DEVICEFAIL", null),
            new DeviceErrorOrStatus(-104, "HW_ERROR_USERABORT", null),
            new DeviceErrorOrStatus(-105, "HW_ERROR_MOVEABORT", null),
            new DeviceErrorOrStatus(-106, "HW_ERROR_HOME", null),
            new DeviceErrorOrStatus(-107, "HW_ERROR_HOMEABORT", null),
            new DeviceErrorOrStatus(-110, "HW_ERROR_CLOG", null),

            new DeviceErrorOrStatus(THREAD_ERROR, "THREAD_ERROR", null),
            new DeviceErrorOrStatus(UNEXPECTED_ERROR, "UNEXPECTED_ERROR", null)
        };

        /// <summary>
        /// Builds the hardware object and subscribes its two dispense events. It configures the
        /// polling timer but does not start it (UpdateFirmware() does that), refreshes the access
        /// level, and then only checks whether firmware needs updating; that check's result sets
        /// State and is returned.
        /// </summary>
        public static DeviceErrors Initialize()
        {
            _UserOffline = false;

            _Singleton = new HPD.D100(Utils.AppDataPath);
            Device.Singleton.Hw.DispenseStatusChanged += new HPD.D100.HW.DispenseStatusChangedEventHandler(DispenseStatusChangedHandler);
            Device.Singleton.Hw.DispenseSuspended += new HPD.D100.HW.DispenseSuspendedEventHandler(DispenseSuspendedHandler);

            // The timer runs only while a background firmware update is in progress. Each tick
            // reads the programming status text for the notification.
            PollingTimer.Interval = TimeSpan.FromMilliseconds(222);
            PollingTimer.Tick += new EventHandler(PollingTimerTick);

            UpdateAccessLevel();

            return SetStateAndReturnValue(UpdateFirmware(true));
        }

        /// <summary>
        /// Success is either DEVICE_OK or HW_OK, because device-level and hardware-level calls use
        /// different OK codes in the table. Every other value counts as an error, positive codes
        /// included.
        /// </summary>
        public static bool IsNotError (int ErrorCode)
        { 
            return ErrorCode == (int)DeviceErrorCodes.DEVICE_OK || ErrorCode == (int)DeviceErrorCodes.HW_OK;
        }

        public static bool IsError (int ErrorCode)
        {
            return !IsNotError(ErrorCode);
        }

        /// <summary>
        /// Asks the hardware library for the ultra-low drop volume, using the head type estimated
        /// for this fluid's class and the fluid's ROM class ID. ThisFluid must not be null, because
        /// its ClassID is read.
        /// </summary>
        public static double MinDispenseVolume(Fluid ThisFluid)
        {
            return Singleton.DropVolumeUltraLow(Cassette.VolumeEstimateDHTypeForClass(ThisFluid), FluidClass.ROMClassIDFromClass(ThisFluid.ClassID));
        }

        /// <summary>
        /// Same lookup as MinDispenseVolume, but asks for the high drop volume.
        /// </summary>
        public static double MinDispenseVolumeLargeNozzle(Fluid ThisFluid)
        {
            return Singleton.DropVolumeHigh(Cassette.VolumeEstimateDHTypeForClass(ThisFluid), FluidClass.ROMClassIDFromClass(ThisFluid.ClassID));
        }

        /// <summary>
        /// Converts a requested volume into what the hardware library computes for the well. It
        /// uses the same head-type estimate and ROM class ID as the drop-volume calls, plus the
        /// plate's hardware name.
        /// </summary>
        public static double DispensedWellVolume(double Volume, Fluid ThisFluid, WellPlate PlateType)
        {
            return Singleton.Hw.DispensedWellVolume(Volume, Cassette.VolumeEstimateDHTypeForClass(ThisFluid), FluidClass.ROMClassIDFromClass(ThisFluid.ClassID), PlateType.DLLName);
        }

        /// <summary>
        /// True when the hardware library reports this normalization volume below its bulk
        /// threshold.
        /// </summary>
        public static bool BackfillWillBeTruncated(double Volume)
        {
            return Singleton.Hw.IsNormalizationWellVolumeBelowBulkThreshold(Volume);
        }

        /// <summary>
        /// The answer depends only on the ROM class ID derived from FluidClassID; it comes from the
        /// ROM's use-thresholds flag for that class.
        /// </summary>
        public static bool ReductionEnabledMassUnits(int FluidClassID, int CellTypeID = 1)
        {
            return Singleton.Hw.Rom.GetRPUseThresholds(FluidClass.ROMClassIDFromClass(FluidClassID));
        }

        /// <summary>
        /// A null class returns false without touching the hardware.
        /// </summary>
        public static bool ReductionEnabledMassUnits(FluidClass fc)
        {
            if (fc == null)
            {
                return false;
            }
            return ReductionEnabledMassUnits(fc.ID);
        }

        /// <summary>
        /// Marks the user as offline and sets State to NoDevice without closing anything.
        /// Initialize clears _UserOffline again.
        /// </summary>
        public static void GoOffline()
        {
            logger.Debug("Going Offline.");
            _UserOffline = true;
            _State = DeviceStates.NoDevice;
        }

        /// <summary>
        /// Derives Globals.AccessLevel from the tier reported by HPD.Common.GetTier, with any
        /// unlisted tier treated as Normal. The HP and Service tiers also clear the forced-offline
        /// flag; Beta and Normal leave it as it was. The global event fires only when the level
        /// actually changed.
        /// </summary>
        public static void UpdateAccessLevel()
        {
            AccessLevels PrevAccessLevel = Globals.AccessLevel;
            switch (HPD.Common.GetTier())
            {
                case HPD.Common.Tier.TIER_HP:
                    Globals.AccessLevel = AccessLevels.HP;
                    _ForcedOfflineUpdateNeeded = false;
                    break;
                case HPD.Common.Tier.TIER_SERVICE:
                    Globals.AccessLevel = AccessLevels.Service;
                    _ForcedOfflineUpdateNeeded = false;
                    break;
                case HPD.Common.Tier.TIER_BETA:
                    Globals.AccessLevel = AccessLevels.Beta;
                    break;
                default:
                    Globals.AccessLevel = AccessLevels.Normal;
                    break;
            }

            // Must do this before sending global event
            Globals.InitializeFeatures();
            
            // Let any interested parties know.
            if (Globals.AccessLevel != PrevAccessLevel)
            {
                Globals.SendGlobalEvent(GlobalEvents.AccessLevelChange, null);
            }
        }

        /// <summary>
        /// A negative Index switches the LED off (state 0) and any other value switches it on
        /// (state 1). CassetteType does not affect the call, and the hardware return code is
        /// discarded.
        /// </summary>
        public static void LEDSet(int Index, Cassette CassetteType) // Index is essentially in 1..samples per cycle
        {
            int ReturnValue = Singleton.Hw.FirSys.SetLEDState(D100_LED, (Index < 0) ? 0 : 1);
        }

        public static void LEDOff()
        {
            LEDSet(-1, null);
        }

        /// <summary>
        /// Called on the UI thread. It rechecks the tier and the firmware, and when an update is
        /// needed it prompts the user. Non-service users are prompted on every call. A service user
        /// who skipped once is not asked again while UpdateWasRefused stays set.
        /// </summary>
        public static void CheckForFirmwareUpdate()
        {
            Event.LogTrace("DEVICE", "UPD", "FIRMWARE", "CHECK");

            UpdateAccessLevel();

            // JustCheck true opens the device, reads its info and whether an update is required,
            // closes it, and updates State. No firmware is written.
            DeviceErrors ErrReturn = SetStateAndReturnValue(UpdateFirmware(true));

            if (ErrReturn == DeviceErrors.UpdateNeeded)
            {

                // Normally only ask once, but service can override the UpdateWasRefused value
                if (Utils.HasServiceAccess && UpdateWasRefused)
                {
                    return;
                }
                UpdateWasRefused = false;
                // Update maps to Results.Yes. Any other result, including closing the dialog,
                // takes the skip branch.
                Results result = Message.Show(
                        "S.UpdateNeeded",
                        new List<string> { "S.Update", "S.Skip" },
                        new List<Results> { Results.Yes, Results.No },
                        new List<ButtonStyle> { ButtonStyle.Primary, ButtonStyle.Secondary },
                        null, null, null, null, null, true);

                if (result == Results.Yes)
                {
                    Event.LogTrace("DEVICE", "UPD", "FIRMWARE", "YES");

                    // The update runs on a background thread. UpdateFirmware returns when its
                    // blocking notification is closed at the end of the update, so FWUpdateNeeded
                    // is read after it.
                    UpdateFirmware();
                    // Don't continue unless successful. Setting offline gate lets init devldgall stuff (which normally calls this function on mainwin activation) 
                    // allow tabs for estimating, precoding, scenario management, but not cassettedefs, certain feature switches, general settings.
                    if (FWUpdateNeeded)
                    {
                        // Reached when the background update left _FWUpdateNeeded set, because
                        // FW_UpdateAll failed or threw before clearing it. Service users only see
                        // the error and stay online; all others are forced offline with State
                        // NoDevice.
                        Event.LogTrace("DEVICE", "UPD", "FIRMWARE", "FAIL");

                        logger.Error("FWUpdateFailed");
                        Message.ShowError(Errors.FWUpdateFailed, null, null);
                        if (Utils.NoServiceAccess)
                        {
                            _ForcedOfflineUpdateNeeded = true;
                            _State = DeviceStates.NoDevice;
                            return;
                        }
                    }
                }
                else
                {
                    Event.LogTrace("DEVICE", "UPD", "FIRMWARE", "SKIPPED");

                    // Without service access, a skipped update takes the device offline, and
                    // SetStateAndReturnValue then stops changing State. Service users carry on,
                    // and UpdateWasRefused suppresses the next prompt.
                    if (Utils.NoServiceAccess)
                    {
                        _ForcedOfflineUpdateNeeded = true;
                        _State = DeviceStates.NoDevice;
                        return;
                    }
                    UpdateWasRefused = true;
                }
            }
            else
            {
                Event.LogTrace("DEVICE", "UPD", "FIRMWARE", "GOOD");
            }
        }

        /// <summary>
        /// Set only when a user with service access skips the update. It is reset to false before
        /// each prompt.
        /// </summary>
        private static bool UpdateWasRefused = false;

        /// <summary>
        /// Performs no hardware action and always returns 0.
        /// </summary>
        public static int PogoHome()
        {
            return 0;
        }

        //
        // Event-driven firmware update support
        //

        private static DispatcherTimer PollingTimer = new DispatcherTimer();

        /// <summary>
        /// Starts UpdateFirmware_thread and enables the polling timer before showing the blocking
        /// UpdatingFW notification, so status ticks begin while the notification is up. If the
        /// thread cannot be created or started, the timer is stopped and the notification closed so
        /// that nothing is left waiting.
        /// </summary>
        public static void UpdateFirmware()
        {
            try
            {
                Event.LogTrace("DEVICE", "UPD", "FIRMWARE", "START");

                Thread UpdateThread = new Thread(UpdateFirmware_thread);
                UpdateThread.Name = "UpdateFirmware";
                UpdateThread.Start();
                PollingTimer.IsEnabled = true;
                Message.ShowNotification(Notifications.UpdatingFW, true, null, true, -1, false, false, true, null, true);
            }
            catch (Exception ex)
            {
                PollingTimer.IsEnabled = false;
                Message.CloseNotification(Notifications.UpdatingFW);
                logger.Error("Exception starting UpdateFirmware_thread:\n" + Utils.ExceptionString(ex, ""));
            }
        }

        /// <summary>
        /// Runs the full update (JustCheck false) off the UI thread, and a success also clears the
        /// forced-offline flag. Exceptions are swallowed. The finally always posts
        /// UpdateFirmware_complete to the dispatcher, and that post is what closes the blocking
        /// notification; without it the caller of UpdateFirmware() would not return.
        /// </summary>
        private static void UpdateFirmware_thread()
        {
            try
            {
                DeviceErrors ErrReturn = UpdateFirmware(false);
                if (ErrReturn == DeviceErrors.NoError)
                {
                    _ForcedOfflineUpdateNeeded = false;
                }
                SetStateAndReturnValue(ErrReturn);
            }
            catch
            {
                // swallow it. Rethrow here if we want to do some local logging
            }
            finally
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(UpdateFirmware_complete));
            }
        }

        /// <summary>
        /// Runs on the UI thread once the worker finishes, whatever the outcome. It stops the
        /// status polling and closes the notification that UpdateFirmware() is blocked on.
        /// </summary>
        public static void UpdateFirmware_complete()
        {
            Event.LogTrace("DEVICE", "UPD", "FIRMWARE", "END");
            PollingTimer.IsEnabled = false;
            Message.CloseNotification(Notifications.UpdatingFW);
        }

        private static string LastStatus = "";

        /// <summary>
        /// Runs on the UI thread on every tick while the worker is inside FW_UpdateAll, querying
        /// the status on the same hardware object. Each status is written to the console, but the
        /// notification is updated only when the text differs from LastStatus. The query's return
        /// code is not checked.
        /// </summary>
        private static void PollingTimerTick(object sender, EventArgs e)
        {
            string firmwareStatus;
            int ReturnValue;
             
            ReturnValue = Device.Singleton.Hw.FW_ProgramStatus(out firmwareStatus);
            
            Utils.WriteToConsole("Status:" + firmwareStatus);
            if (firmwareStatus != LastStatus)
            {
                Message.UpdateExtendedNotification(firmwareStatus);
                LastStatus = firmwareStatus;
            }
        }


        /// <summary>
        /// Opens the device, runs InitHW and closes it without homing (JustInit true). State
        /// follows the result.
        /// </summary>
        public static DeviceErrors InitializeHWOnly()
        {
            return SetStateAndReturnValue(InitAndHomeHardware(true));
        }

        /// <summary>
        /// Repeats the firmware check and a Retry/Cancel prompt until State is OK. It returns true
        /// when the user cancels and false once InitializeHWOnly has run; the result of that call
        /// is reported only through State. A forced-offline user stays at NoDevice, so each Retry
        /// offers the update again, and only a successful update or Cancel ends the loop.
        /// </summary>
        public static bool InitializeHWOnlyWithUI()
        {
            do
            {
                CheckForFirmwareUpdate();
                if (State != DeviceStates.OK)
                {
                    if (Message.Show(
                            NoDriver ? "S.Device.NoDriver.Title" : "S.Device.NoDev.Title",
                            "S.Device.NoDev.Message", 
                            new List<string> { "S.Retry", "S.Cancel" },
                            new List<Results> { Results.Retry, Results.Cancel },
                            new List<ButtonStyle> { ButtonStyle.Warning , ButtonStyle.Secondary },
                            new List<DefaultCancel> {DefaultCancel.Default,DefaultCancel.Cancel},
                            null, null, null, null, false) == Results.Cancel)
                    {
                        return true;
                    }
                }
            } while (Device.State != DeviceStates.OK);
            Device.InitializeHWOnly();
            return false;
        }

        /// <summary>
        /// Runs the full init and home on a worker while the Homing notification stays up; Continue
        /// is posted to the dispatcher after that notification closes. If the worker cannot be
        /// started, the notification is closed and the error logged, but Continue is not called on
        /// that path.
        /// </summary>
        public static void InitializeAndHomeHW(Action Continue)
        {
            try
            {
                Thread InitHomeThread = new Thread(new ParameterizedThreadStart(InitializeAndHomeHW_thread));
                InitHomeThread.Name = "InitializeAndHomeHW";
                InitHomeThread.Start(Continue);
                Message.ShowNotificationDontClose(Notifications.Homing, -1, true, false, false, null);
            }
            catch (Exception ex)
            {
                Message.CloseNotification(Notifications.Homing);
                logger.Error("Exception starting InitializeAndHomeHW_thread:\n" + Utils.ExceptionString(ex, ""));
            }
        }

        /// <summary>
        /// Exceptions are swallowed. The finally always routes Continue through
        /// InitializeAndHomeHW_complete on the UI thread, so callers learn the outcome only from
        /// State.
        /// </summary>
        private static void InitializeAndHomeHW_thread(object o)
        {
            try
            {
                logger.Debug("Intializing and homing...");
                Device.SetStateAndReturnValue(Device.InitAndHomeHardware());
            }
            catch
            {
                // swallow it. Rethrow here if we want to do some local logging
            }
            finally
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new OneParamDelegate(Device.InitializeAndHomeHW_complete), o);
            }
        }

        /// <summary>
        /// Closes the Homing notification first, then queues Continue as a separate dispatcher
        /// item, so Continue runs after the notification is gone.
        /// </summary>
        private static void InitializeAndHomeHW_complete(object o)
        {
            Message.CloseNotification(Notifications.Homing);

            Action Continue = (Action)o;
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(Continue));
        }

        /// <summary>
        /// Homes only the stage, on a worker, with no notification and no Open or Close of its own.
        /// Continue is posted whether homing worked or not, so callers read the result from State.
        /// </summary>
        public static void HomeStage(Action Continue)
        {
            try
            {
                Thread HomeStageThread = new Thread(new ParameterizedThreadStart(HomeStage_thread));
                HomeStageThread.Name = "HomeStage";
                HomeStageThread.Start(Continue);
            }
            catch (Exception ex)
            {
                logger.Error("Exception starting HomeStage_thread:\n" + Utils.ExceptionString(ex, ""));
            }
        }

        private static void HomeStage_thread(object o)
        {
            try
            {
                logger.Debug("Homing...");
                Device.SetStateAndReturnValue(Device.HomeStageOnly());
            }
            catch
            {
                // swallow it. Rethrow here if we want to do some local logging
            }
            finally
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new OneParamDelegate(Device.HomeStage_complete), o);
            }
        }

        /// <summary>
        /// Posts Continue as its own dispatcher item rather than calling it directly, the same
        /// pattern as the other completion methods.
        /// </summary>
        private static void HomeStage_complete(object o)
        {
            Action Continue = (Action)o;
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(Continue));
        }

        /// <summary>
        /// A worker polls IsDispensing every 200 ms and posts Continue once it reads false or the
        /// poll throws. A thread-start failure is only logged, and Continue is not called then.
        /// </summary>
        public static void WaitForDispenseStop(Action Continue)
        {
            try
            {
                Thread WaitDispenseThread = new Thread(new ParameterizedThreadStart(WaitForDispenseStop_thread));
                WaitDispenseThread.Name = "WaitForDispenseStop";
                WaitDispenseThread.Start(Continue);
            }
            catch (Exception ex)
            {
                logger.Error("Exception starting WaitForDispenseStop_thread:\n" + Utils.ExceptionString(ex, ""));
            }
        }

        private static void WaitForDispenseStop_thread(object o)
        {
            try
            {
                logger.Debug("Waiting for dispense to stop...");
                while (Device.Singleton.Hw.IsDispensing)
                {
                    // Looking back at the HPD code from the past, I don't know if this is merited.
                    // While it is sleeping, I think it just blocks. It doesn't spin cycles.
                    Thread.Sleep(200);
                }
            }
            catch
            {
                // swallow it. Rethrow here if we want to do some local logging
            }
            finally
            {
                logger.Debug("Dispense stopped (or exception)");
                (System.Windows.Application.Current.Dispatcher).BeginInvoke(DispatcherPriority.Normal, new OneParamDelegate(Device.WaitForDispenseStop_complete), o);
            }
        }

        private static void WaitForDispenseStop_complete(object o)
        {
            Action Continue = (Action)o;
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(Continue));
        }

        /// <summary>
        /// These stage moves assume the device is already open and return the hardware code
        /// unchanged, so IsNotError can test them.
        /// </summary>
        public static int GotoPlateLoadPosition()
        {
            logger.Debug("Moving to plate load position");
            return Singleton.Hw.Stage.MoveToPlateLoad();
        }

        /// <summary>
        /// Issues the same move as GotoPlateLoadPosition.
        /// </summary>
        public static int GotoPlateLoadPositionInXYOnly()
        {
            return GotoPlateLoadPosition();
        }

        public static int MoveStageForCassetteLoad()
        {
            logger.Debug("Moving stage for cassette load");
            return Singleton.Hw.Stage.MoveToCassetteLoad();
        }

        public static int GotoPlateHeightPosition()
        {
            logger.Debug("Moving stage for plate height adjust");
            return Singleton.Hw.Stage.MoveToPlateHeight();
        }

        public static int MoveStageToPark()
        {
            logger.Debug("Moving stage to park position");
            return Singleton.Hw.Stage.MoveToPark();
        }

        /// <summary>
        /// Opens the device, optionally homes the stage, then parks. Once Open has returned
        /// DEVICE_OK, Close always runs. A failed Open returns with no move and no error to the
        /// caller, and a failed home skips the park move.
        /// </summary>
        public static void ParkPlate(bool HomeBeforePark = false)
        {
            int ReturnValue = Open();
            if (ReturnValue != (int)hpdintf.Defines.DEVICEERROR.DEVICE_OK)
            {
                return;
            }
            try
            {
                if (HomeBeforePark && HomeStageOnly() != DeviceErrors.NoError)
                {
                    return;
                }
                MoveStageToPark();
            }
            finally
            {
                Device.Close();
            }
        }

        /// <summary>
        /// Returns true on failure. A failed home, a non-zero InitPlate(false) or any exception
        /// gives true; only a successful home followed by a successful plate init gives false.
        /// DispenseSuspendEventHelper relies on this polarity when retrying after a stall.
        /// </summary>
        public static bool HomeStageAfterStall()
        {
            logger.Debug("Homing stage after stall...");
            try
            {
                if (Device.HomeStageOnly() != DeviceErrors.NoError)
                {
                    return true;
                }
                if (Device.Singleton.Hw.InitPlate(false) != 0)
                {
                    return true;
                }
                return false;
            }
            catch
            {
            }
            return true;
        }

        // This is what's polled by UI
        public static bool D100_IsCassetteLoaded()
        {
            // A non-zero return from the connection query counts as not loaded.
            bool IsConnected = false;
            if (Device.Singleton.Hw.FirSys.IsDispenseheadConnected(out IsConnected) == 0)
            {
                return IsConnected;
            }
            return false;
        }

        // This is what's polled by dispense script processing in rununx.
        public static bool D100_WasCassetteUnloaded()
        {
            // A failed query counts as not recently unloaded.
            bool WasDisconnected = false;
            if (Device.Singleton.Hw.FirSys.IsDispenseheadDisconnectedRecently(out WasDisconnected) == 0)
            {
                return WasDisconnected;
            }
            return false;
        }

        /// <summary>
        /// Split supplies the load time and PlateType the hardware plate name. The hardware code
        /// and ErrorMessage pass straight back to the caller.
        /// </summary>
        public static int Dispense (Split Split, HPD.D100.PlateFluidDataSplit SubSplit, WellPlate PlateType, out string ErrorMessage)
        {
            int Err = Device.Singleton.Hw.Dispense(SubSplit, Split.LoadTime, PlateType.DLLName, out ErrorMessage);
            return Err;
        }

        // SCR3979 - Get dispensehead usage from firing system.
        public static bool GetDispenseheadUsed(Cassette CassetteType, int HeadIndex)
        {
            // If the firing-system query fails, the head is reported as used. CassetteType and
            // HeadIndex only feed the console line.
            bool Used = false;
            if (Device.Singleton.Hw.FirSys.GetDispenseheadUsed(out Used) == 0)
            {
                Utils.WriteToConsole(CassetteType.Name + " head " + HeadIndex.ToString() + " is " + (Used ? "Used" : "notUsed"));
                return Used;

            }
            return true;
        }

        /// <summary>
        /// The hardware call takes no head argument; the cassette name and index appear only in the
        /// console and debug log.
        /// </summary>
        public static void SetDispenseheadUsed(Cassette CassetteType, int HeadIndex)
        {
            Device.Singleton.Hw.FirSys.SetDispenseheadUsed();
            string Msg = CassetteType.Name + " head " + HeadIndex.ToString() + " marked Used.";
            Utils.WriteToConsole(Msg);
            logger.Debug(Msg);
        }

        /// <summary>
        /// Reuses a connection that is already open. On success it clears NoDriver and sets
        /// Dispenser to D100. Unless DontCheckOEM is set, an OEM mismatch turns the result into
        /// DEVICE_ERROR without closing the connection. On failure Dispenser stays Null and the
        /// registry is searched to set NoDriver.
        /// </summary>
        public static int Open(bool DontCheckOEM = false)
        {
            Dispenser = Dispensers.Null;

            int ReturnValue;
            if (Device.Singleton.Hw.IsOpen)
            {
                ReturnValue = (int)hpdintf.Defines.DEVICEERROR.DEVICE_OK;
            }
            else
            {
                ReturnValue = Device.Singleton.Hw.Open(true);
            }
            // A raw 0 (HW_OK) is converted to DEVICE_OK, so callers compare against DEVICE_OK
            // only.
            if (ReturnValue == 0) ReturnValue = (int)hpdintf.Defines.DEVICEERROR.DEVICE_OK;
            if (ReturnValue == (int)hpdintf.Defines.DEVICEERROR.DEVICE_OK)
            {
                _NoDriver = false;
                Dispenser = Dispensers.D100;

                if (!DontCheckOEM)
                {
                    if (InvalidDeviceOEM())
                    {
                        return (int)hpdintf.Defines.DEVICEERROR.DEVICE_ERROR;
                    }
                }
            }
            else
            {
                CheckDriverInstalled();
            }
            return ReturnValue;
        }

        public static void Close()
        {
            Singleton.Hw.Close();
        }

        /// <summary>
        /// Null means no device has been opened; Open only ever sets D100.
        /// </summary>
        public enum Dispensers
        {
            Null,
            D300,
            D300e,
            D100
        }

        /// <summary>
        /// Unknown, and any other source without a case, falls back to the generic device string.
        /// </summary>
        public static string SourceStringLC(DeviceSources Source)
        {
            string SourceKey = "S.Device_lc";
            switch (Source)
            {
                case DeviceSources.User:
                    SourceKey = "S.User_lc";
                    break;
                case DeviceSources.Stage:
                    SourceKey = "S.Stage_lc";
                    break;
                case DeviceSources.FiringSystem:
                    SourceKey = "S.FiringSystem_lc";
                    break;
            }
            return UILocalization.GetString(SourceKey);
        }

        /// <summary>
        /// Example: 201 gives OK, -202 gives USED, and an unlisted code such as 7 gives (7).
        /// </summary>
        public static string DHStatusString(int DHStatus)
        {
            switch (DHStatus)
            {
                case 201:
                    return "OK";
                case -200:
                    return "FAIL";
                case -201:
                    return "NOID";
                case -202:
                    return "USED";
                // added but DLL isn't recalulating smaller bit packets (assumes ALL most be there first time)
                case -203:
                    return "NOSUPPORT";
                // new D300e/D100 specific errors start here
                case -204:
                    return "RSCANFAIL";
                case -205:
                    return "VDDFAIL";
                default:
                    return "(" + DHStatus.ToString() + ")";
            }
        }

        /// <summary>
        /// Searches the 64-bit registry view first, then the 32-bit view. Any exception while
        /// reading leaves NoDriver false, so NoDriver becomes true only when both views were read
        /// without error and neither had a match.
        /// </summary>
        public static void CheckDriverInstalled()
        {
            try
            {
                using (RegistryKey LocalMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    if (DriverInstalled(LocalMachineKey))
                    {
                        _NoDriver = false;
                        return;
                    }
                }
                using (RegistryKey LocalMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    if (DriverInstalled(LocalMachineKey))
                    {
                        _NoDriver = false;
                        return;
                    }
                }
            }
            catch
            {
                _NoDriver = false;
                return;
            }
            _NoDriver = true;
        }

        /// <summary>
        /// Matches an Uninstall entry whose DisplayName starts with "Windows Driver Package" and
        /// contains "Digital Dispenser". A missing Uninstall key or subkey makes OpenSubKey return
        /// null and the next call throw, which CheckDriverInstalled catches.
        /// </summary>
        private static bool DriverInstalled(RegistryKey BaseKey)
        {
            using (RegistryKey UninstallKey = BaseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false))
            {
                string[] AppKeyNames = UninstallKey.GetSubKeyNames();
                foreach (String KeyName in AppKeyNames)
                {
                    string DisplayName = UninstallKey.OpenSubKey(KeyName ).GetValue("DisplayName") as string;
                    if (DisplayName != null && DisplayName.StartsWith("Windows Driver Package") && DisplayName.Contains("Digital Dispenser"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Opens with the OEM check off, then runs the check explicitly so that a mismatch can be
        /// reported with the expected device name. It returns true only for a mismatch, and the
        /// finally closes the hardware even if Open failed.
        /// </summary>
        public static bool CheckDeviceOEMWithMessage()
        {
            bool Error = false;
            try
            {
                // Don't check OEM as this method checks MCID that way.
                if (Open(true) == (int)hpdintf.Defines.DEVICEERROR.DEVICE_OK)
                {
                    // Are we supposed to be on a different device?
                    if (Device.InvalidDeviceOEM())
                    {
                        Error = true;
                        String WhichDevice = Utils.OEMDeviceName(2);
                        logger.Error("Invalid device. Expected " + WhichDevice);
                        Message.ShowErrorWithParameter(Errors.UnsupportedDevice, WhichDevice);
                    }
                }
            }
            finally
            {
                Device.Singleton.Hw.Close();
            }


            return Error;
        }

        /// <summary>
        /// No opened device, a D300 or an empty compatible-ID list all count as valid. Otherwise
        /// the ROM OEM code must be in Branding.CompatibleDeviceOEMIDs, and any exception counts as
        /// invalid.
        /// </summary>
        public static bool InvalidDeviceOEM()
        {
            try
            {
                if (Dispenser == Dispensers.Null || Dispenser == Dispensers.D300)
                {
                    return false;
                }
                int DLLType;
                if (Branding.CompatibleDeviceOEMIDs.Count < 1)
                {
                    return false;
                }

                Singleton.Hw.Rom.GetOEMCode(false, out DLLType);
                return !Branding.CompatibleDeviceOEMIDs.Contains(DLLType);
            }
            catch
            {
            }
            return true;
        }

        public static void ClearDeviceInfo()
        {
            Dispenser = Dispensers.Null;
            OEMID = -1;
            SerialNumber = "";
            ID = "";
            HasPlateLoader = false;
        }

        /// <summary>
        /// Needs an open device. UpdateFirmware(bool) calls it inside its own try, so a throw here
        /// only leaves the fields at the defaults that ClearDeviceInfo set.
        /// </summary>
        public static void GetDeviceInfo()
        {
            string DLLids;
            if (IsGen1Dispenser)
            {
                int DLLOEMCode;
                // Ignore errors here, these fields are for reporting. Worst case they get set to default values.
                Singleton.Hw.Rom.GetOEMCode(false, out DLLOEMCode);
                OEMID = DLLOEMCode;

                string DLLSerial;
                Singleton.Hw.Rom.GetSerialNumber(false, out DLLSerial);
                SerialNumber = DLLSerial;
            }

            // Turn the LED down to mitigate flicker while the dispense script is initializing and fiddling with the
            // photodiode and adds jumps, etc.  When user start/end of eequence, flicker isn't as annoying.
            Singleton.Hw.FirSys.SetLEDIntensity(D100_LED, 30);

            Singleton.Hw.Rom.GetMCID(false, out DLLids);
            // An MCID reading exactly 1234567890 is stored as an empty ID.
            if (DLLids == "1234567890")
            {
                DLLids = "";
            }
            ID = DLLids;
        }

        public delegate void InitDispenseheadsDelegate(int Error, Device.DHType CassetteType, List<int> DHStatus);

        /// <summary>
        /// If the worker cannot start, the callback is posted with THREAD_ERROR, LegacyT8 and a
        /// null status list. The worker path always supplies a non-null list and a mapped type, so
        /// callbacks must handle both shapes.
        /// </summary>
        public static void InitDispenseheads(InitDispenseheadsDelegate CompleteDelegate)
        {
            try
            {
                Thread InitDispenseheadsThread = new Thread( new ParameterizedThreadStart (InitDispenseheads_thread));
                InitDispenseheadsThread.Name = "InitDispenseheads";
                InitDispenseheadsThread.Start(CompleteDelegate);
            }
            catch (Exception ex)
            {
                logger.Error("Exception starting InitDispenseheads_thread:\n" + Utils.ExceptionString(ex, ""));
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, 
                                                            new InitDispenseheadsDelegate(CompleteDelegate), 
                                                            Device.THREAD_ERROR,
                                                            Device.DHType.LegacyT8, 
                                                            null);

            }
        }

        /// <summary>
        /// If the hardware call throws, the callback receives UNEXPECTED_ERROR with the defaults
        /// (StandardVol, empty status list).
        /// </summary>
        private static void InitDispenseheads_thread(object o)
        {
            int Ret = 0;

            Device.DHType CassetteReturned = Device.DHType.StandardVol;
            
            List<int> DHStatusReturned = new List<int>();

            try
            {
                HPD.D100.DHType TypeReturned;
                int DHStatus;
                Ret = Device.Singleton.Hw.InitDispensehead(out TypeReturned, out DHStatus);
                // The type and status are mapped even when Ret reports an error; the callback
                // receives all three values together and must check Ret first.
                CassetteReturned = Device.Map(TypeReturned);
                DHStatusReturned = MapDHStatus(CassetteReturned, DHStatus);
            }
            catch
            {
                // swallow it. Rethrow here if we want to do some local logging
                Ret = Device.UNEXPECTED_ERROR;
            }
            finally
            {
                InitDispenseheadsDelegate theDelegate = (InitDispenseheadsDelegate) o;
                // Channel this back to caller on user interface thread's dispatcher
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, 
                                                            new InitDispenseheadsDelegate(theDelegate), 
                                                            Ret, CassetteReturned, DHStatusReturned);
            }
        }

        /// <summary>
        /// Deionization defaults to on when plate is null, is turned off by the plate's Deionize
        /// flag, and is always off in demo mode. The three values reach the worker as an object
        /// array in the order name, flag, callback, which InitPlate_thread unpacks by index.
        /// </summary>
        public static void InitPlate(string DLLName, Plate plate, OneParamDelegate CompleteDelegate)
        {
            Utils.WriteToConsole("InitPlate");
            bool Deion = true;

            if (plate != null)
            {
                Deion = plate.Deionize;
            }
            if (!Deion)
            {
                logger.Info("InitPlate:  Will not deionize as user has set no deionize option for plate");
            }
            if (Globals.DemoMode)
            {
                logger.Info("InitPlate:  Will not deionize as in demo mode");
                Deion = false;
            }

            try
            {
                Thread InitPThread = new Thread(new ParameterizedThreadStart(InitPlate_thread));
                InitPThread.Name = "InitPlate";
                object o = new object[] { DLLName, Deion, CompleteDelegate };
                InitPThread.Start(o);
            }
            catch (Exception ex)
            {
                logger.Error("Exception starting InitPlate_thread:\n" + Utils.ExceptionString(ex, ""));
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                                            new OneParamDelegate(CompleteDelegate),
                                                            Device.THREAD_ERROR);
            }
        }

        /// <summary>
        /// The stage moves for cassette load only if the plate init returned 0. The callback
        /// receives the first non-zero code, or UNEXPECTED_ERROR if either call threw.
        /// </summary>
        private static void InitPlate_thread(object o)
        {
            int Error = 0;
            object[] ia = (object[])o;
            string DLLName = (string)ia[0];
            bool Deion = (bool)ia[1];
            OneParamDelegate CompleteDelegate = (OneParamDelegate)ia[2];

            Utils.WriteToConsole("InitPlate_thread: deionize = " + Deion.ToString() + ", HasStaticBar = " + HasStaticBar.ToString());
            try
            {
                Utils.WriteToConsole("Start HW init call");
                Error = Device.Singleton.Hw.InitPlate(HasStaticBar && Deion, DLLName);

                Utils.WriteToConsole("After HW init call");

                if (Error == 0)
                {
                    Error = Device.MoveStageForCassetteLoad();
                }
            }
            catch
            {
                // swallow it. Rethrow here if we want to do some local logging
                Error = Device.UNEXPECTED_ERROR;
            }
            finally
            {
                Utils.WriteToConsole("Finally HW init call");
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                                            new OneParamDelegate(CompleteDelegate),
                                                            Error);
            }
        }

        /// <summary>
        /// Moves to plate load, then puts the firing system in its safe state. Each step swallows
        /// its own exceptions, so the safe-state call always runs and CompleteDelegate is always
        /// posted once the worker has started.
        /// </summary>
        public static void MoveToCompletionStates(Action CompleteDelegate, int LoaderPlate = Device.LOADER_NO_PLATE)
        {
            try
            {
                Thread LoadThread = new Thread(new ParameterizedThreadStart(MoveToCompletionStates_thread));
                LoadThread.Name = "MoveToCompletionStates";
                object o = new object[] { LoaderPlate, CompleteDelegate };
                LoadThread.Start(o);
            }
            catch (Exception ex)
            {
                logger.Error("Exception starting MoveToCompletionStates_thread:\n" + Utils.ExceptionString(ex, ""));
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(CompleteDelegate));
            }
        }

        private static void MoveToCompletionStates_thread(object o)
        {
            object[] ia = (object[])o;
            int LoaderPlate = (int)ia[0];
            Action CompleteDelegate = (Action)ia[1];

            try
            {
                if (IsNotError(Device.GotoPlateLoadPosition()) && LoaderPlate != Device.LOADER_NO_PLATE)
                {
                    Utils.WriteToConsole("UnloadPlate " + LoaderPlate.ToString() + " BEGIN");
                    Thread.Sleep(5000);
                    Utils.WriteToConsole("UnloadPlate END (ignore errors)");
                }
            }
            catch
            {
                // swallow it. Rethrow here if we want to do some local logging
            }

            try
            {
                Device.Singleton.Hw.FirSys.SetToSafeState();
            }
            catch
            {
            }

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(CompleteDelegate));
        }

        /// <summary>
        /// CompleteDelegate is always invoked on the UI thread: with THREAD_ERROR if the worker
        /// could not start, otherwise with the worker's code.
        /// </summary>
        public static void Loader_LoadPlate(int PlateNumber, OneParamDelegate CompleteDelegate)
        {
            try
            {
                Thread LoadThread = new Thread(new ParameterizedThreadStart(LoadPlate_thread));
                LoadThread.Name = "LoadPlate";
                object o = new object[] { PlateNumber, CompleteDelegate };
                LoadThread.Start(o);
            }
            catch (Exception ex)
            {
                logger.Error("Exception starting LoadPlate_thread:\n" + Utils.ExceptionString(ex, ""));
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                                            new OneParamDelegate(CompleteDelegate),
                                                            Device.THREAD_ERROR);
            }
        }

        private static void LoadPlate_thread(object o)
        {
            int Err = 0;
            object[] ia = (object[])o;
            int PlateNumber = (int)ia[0];
            OneParamDelegate CompleteDelegate = (OneParamDelegate)ia[1];
            try
            {
                Utils.WriteToConsole("LoadPlate " + PlateNumber.ToString() + " BEGIN");
                Thread.Sleep(5000);
                Utils.WriteToConsole("LoadPlate END");
            }
            catch
            {
                // swallow it. Rethrow here if we want to do some local logging
            }
            finally
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                                        new OneParamDelegate(CompleteDelegate),
                                                        Err);
            }
        }

        /// <summary>
        /// Same callback contract as Loader_LoadPlate.
        /// </summary>
        public static void Loader_UnloadPlate(int PlateNumber, OneParamDelegate CompleteDelegate)
        {
            try
            {
                Thread LoadThread = new Thread(new ParameterizedThreadStart(UnloadPlate_thread));
                LoadThread.Name = "UnloadPlate";
                object o = new object[] { PlateNumber, CompleteDelegate };
                LoadThread.Start(o);
            }
            catch (Exception ex)
            {
                logger.Error("Exception starting UnloadPlate_thread:\n" + Utils.ExceptionString(ex, ""));
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                                            new OneParamDelegate(CompleteDelegate),
                                                            Device.THREAD_ERROR);
            }
        }

        private static void UnloadPlate_thread(object o)
        {
            int Err = 0;
            object[] ia = (object[])o;
            int PlateNumber = (int)ia[0];
            OneParamDelegate CompleteDelegate = (OneParamDelegate)ia[1];
            try
            {
                Utils.WriteToConsole("UnloadPlate " + PlateNumber.ToString() + " BEGIN");
                Thread.Sleep(5000);
                Utils.WriteToConsole("UnloadPlate END");
            }
            catch
            {
                // swallow it. Rethrow here if we want to do some local logging
            }
            finally
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                                        new OneParamDelegate(CompleteDelegate),
                                                        Err);
            }
        }

        /// <summary>
        /// Logs the status name only at debug level 2, then hands the event to the UI thread.
        /// </summary>
        private static void DispenseStatusChangedHandler(HPD.D100.HW.DispenseStatusChangedEventArgs e)
        {
            if (Utils.AtDebugLevel2)
            {
                logger.Debug("Received Dispense Status Message:\n\"" + ErrorOrStatusCodeString(e.StatusCode)); 
            }
            SendDispenseEvent(e);
        }

        /// <summary>
        /// BeginInvoke queues the event instead of waiting, so the raising thread does not block on
        /// subscribers, and equal-priority items reach them in the order they were queued.
        /// </summary>
        private static void SendDispenseEvent(HPD.D100.HW.DispenseStatusChangedEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                                        new DispenseEventHandler(_SendDispenseEvent),
                                                        e);
        }

        /// <summary>
        /// With no subscribers the event is dropped.
        /// </summary>
        private static void _SendDispenseEvent(HPD.D100.HW.DispenseStatusChangedEventArgs e)
        {
            if (DispenseEventHandlers != null)
            {
                DispenseEventHandlers(e);
            }
        }

        /// <summary>
        /// Source 101 is the stage, 102 the firing system and 103 the user. Any other value stays
        /// Unknown and is not logged. Only a stage suspend carrying HW_ERROR_MOVEFAIL is classed as
        /// Stall, which later removes the Ignore button.
        /// </summary>
        private static void DispenseSuspendedHandler(HPD.D100.HW.DispenseSuspendedEventArgs e)
        {
            DeviceSources MessageSource = DeviceSources.Unknown;
            MessageCategories MessageCategory = MessageCategories.Null;
            switch(e.Source)
            {
                case 101:
                    logger.Error("Received Stage Dispense Suspended Message:\n\"" + e.Message + "\"");
                    MessageSource = DeviceSources.Stage;
                    if (e.ErrorCode == (int)DeviceErrorCodes.HW_ERROR_MOVEFAIL) MessageCategory = MessageCategories.Stall;
                    break;
                case 102:
                    logger.Error("Received Firing System Dispense Suspended Message:\n\"" + e.Message + "\"");
                    MessageSource = DeviceSources.FiringSystem;
                    break;
                case 103:
                    logger.Info("Received User Dispense Suspended Message:\n\"" + e.Message + "\"");
                    MessageSource = DeviceSources.User;
                    break;
            }
            SendDispenseSuspendEvent(MessageSource, MessageCategory, e.Message);
        }


        private static void SendDispenseSuspendEvent(DeviceSources MessageSource, MessageCategories MessageCategory, string MessageDetail)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                                        new DispenseSuspendEventHandler(_SendDispenseSuspendEvent),
                                                        MessageSource, MessageCategory, MessageDetail);
        }
        
        private static void _SendDispenseSuspendEvent(DeviceSources MessageSource, MessageCategories MessageCategory, string MessageDetail)
        {
            if (DispenseSuspendEventHandlers != null)
            {
                DispenseSuspendEventHandlers(MessageSource, MessageCategory, MessageDetail);
            }
        }

        public static void ClearDispenseState()
        {
            DispenseState = DispenseStates.Normal;
        }

        public static void SuspendDispense()
        {
            DispenseState = DispenseStates.Suspended;
        }

        public enum HandlerResults
        {
            OK,
            DontHandle,
            AbortDispense
        }

        /// <summary>
        /// Runs on the UI thread and blocks on dialogs until the user decides. It does nothing when
        /// the run is aborted or DispenseState is not Normal, so repeated suspends do not stack
        /// dialogs. Cancel returns AbortDispense with DispenseState still Suspended. Ignore, or
        /// Retry without a failed re-home, resets it to Normal and resumes the hardware without or
        /// with retry. Any exception aborts.
        /// </summary>
        public static HandlerResults DispenseSuspendEventHelper(DeviceSources MessageSource, MessageCategories MessageCategory, string MessageDetail)
        {
            if (RunUX.RunAborted)
            {
                return HandlerResults.DontHandle;
            }

            if (DispenseState != DispenseStates.Normal)
            {
                return HandlerResults.DontHandle;
            }

            DispenseState = DispenseStates.Suspended;
            Event.LogTrace("RUN", "PSE", "START", "");
            try
            {
                bool Done;
                do
                {
                    Done = true;
                    bool ResumeMessage = false;
                    Results ResumeError = Results.Continue;
                    // Example: a detail of X becomes a new line followed by "X" in quotes; a null
                    // or blank detail adds nothing.
                    string Detail = string.IsNullOrWhiteSpace(MessageDetail)? "" : "\n\"" + MessageDetail + "\"";
                    string Msg =
                        UILocalization.GetStringWithParameters("S.Run.DeviceResumeAbort.Message", 
                            new object[] { SourceStringLC(MessageSource), Detail });
                    // Firing-system suspends use the longer message that carries the
                    // close-cassette-and-retry hint.
                    if (MessageSource == DeviceSources.FiringSystem)
                    {
                        Msg =
                        UILocalization.GetStringWithParameters("S.Run.DeviceResumeAbort.MessageWithHint",
                            new object[] { SourceStringLC(MessageSource), Detail,
                                UILocalization.GetString("S.Run.DevError.D100CloseCassetteAndRetry")});
                    }

                    string MsgIcon = "Icon_Alert";
                    List<string> MessageButtons = new List<string>() { "S.Ignore", "S.Retry", "S.Abort" };
                    List<Results> MessageResults = new List<Results>() { Results.Continue, Results.Retry, Results.Cancel };
                    List<ButtonStyle> MessageStyles = new List<ButtonStyle>() { ButtonStyle.Secondary, ButtonStyle.Secondary, ButtonStyle.Secondary };
                    List<DefaultCancel> MessageCancelDefault = new List<DefaultCancel>() { DefaultCancel.Neither, 
                        DefaultCancel.Neither, DefaultCancel.Neither};
                    bool StallDetected = false;
                    // A user suspend skips the generic dialog: RunPauseWindow supplies the result
                    // directly, after the current notification is closed.
                    if (MessageSource == DeviceSources.User)
                    {
                        ResumeMessage = true;
                        Reports.AddEvent(EventTypes.UserSuspended, UILocalization.GetString("S.Run.UserSuspendedError"));

                        // User might already be diddling with dispensehead
                        Message.CloseCurrentNotificationNow();
                        ResumeError = RunPauseWindow.ShowBlocking();

                    }
                    else if (MessageSource == DeviceSources.Stage && MessageCategory == MessageCategories.Stall)
                    {
                        // Removing index 0 from all four lists drops Ignore together with its
                        // result, style and default entry. The lists must stay parallel, so any
                        // change to the button set has to touch all four.
                        Msg = UILocalization.GetString("S.Run.StallResumeAbort.Message");
                        // Stalled stage, isn't OK to continue run.
                        MessageButtons.RemoveAt(0);
                        MessageResults.RemoveAt(0);
                        MessageStyles.RemoveAt(0);
                        MessageCancelDefault.RemoveAt(0);
                        // For reset after retry.
                        StallDetected = true;
                        Reports.AddEvent(EventTypes.DeviceError, UILocalization.GetString("S.Run.DeviceStall"));
                    }
                    else
                    {
                        Reports.AddEvent(EventTypes.DeviceError, UILocalization.GetString("S.Run.DeviceError"));

                    }
                    if (!ResumeMessage)
                    {
                        ResumeError = Message.Show("S.Run.ResumeAbort",
                            UILocalization.GetString("S.Run.ResumeAbort.Title"),
                            Msg,
                            MessageButtons, MessageResults, MessageStyles, MessageCancelDefault,
                            null, null, MsgIcon, null, false);
                    }
                    // A result with no case here leaves Done true, ends the loop and returns OK
                    // with DispenseState still Suspended.
                    switch (ResumeError)
                    {
                        case Results.Cancel:
                            Event.LogTrace("RUN", "PSE", "ABORT", "");
                            user_logger.Debug("Aborting dispense/run...");
                            return HandlerResults.AbortDispense;
                        case Results.Continue:
                            user_logger.Debug("Ignore or Resume dispense/run...");
                            Reports.AddEvent(EventTypes.RunResumed, UILocalization.GetString("S.Run.Resumed"));
                            Device.DispenseState = Device.DispenseStates.Normal;
                            Device.Singleton.Hw.DispenseResume(false);
                            Event.LogTrace("RUN", "PSE", "END", "");
                            break;
                        case Results.Retry:
                        // Shares the Retry path; only plain Retry writes the user log line.
                        case Results.ReloadCassetteRetry:
                            if (ResumeError == Results.Retry)
                            {
                                user_logger.Debug("Retry run...");
                            }
                            // HomeStageAfterStall returns true on failure, so a failed re-home
                            // shows an error, keeps Done false and offers Retry/Abort again.
                            // Without a stall, or after a good home, the hardware resumes with
                            // retry.
                            if (StallDetected && HomeStageAfterStall())
                            {
                                logger.Error("Errors.HomeStage");
                                Message.ShowError(Errors.HomeStage);
                                Done = false;
                            }
                            else
                            {
                                Reports.AddEvent(EventTypes.RunResumed, UILocalization.GetString("S.Run.ResumedRetry"));
                                Device.DispenseState = Device.DispenseStates.Normal;
                                Device.Singleton.Hw.DispenseResume(true);
                                Event.LogTrace("RUN", "PSE", "END", "");
                            }
                            break;
                    }
                } while (!Done);

            }
            catch (Exception ex)
            {
                Event.LogTrace("RUN", "PSE", "ABORT", "");
                logger.Error("Unexpected exception during run suspend:\n" + Utils.ExceptionString(ex, ""));
                Message.ShowError(Errors.UnexpectedRunError);
                Globals.Report_Exception(ex, Errors.UnexpectedRunError);
                return HandlerResults.AbortDispense;
            }
            return HandlerResults.OK;
        }

        /// <summary>
        /// Skipped when the run is aborted or DispenseState is already Aborted. The state is set
        /// before DispenseAbort is called, so a repeat call returns early.
        /// </summary>
        public static void AbortDispenseOnly()
        {
            if (RunUX.RunAborted)
            {
                return;
            }
            // No point in trying if we've already sent firing system and dispenseheads back to waiting safe state.
            if (DispenseState == DispenseStates.Aborted)
            {
                return;
            }
            logger.Debug("Aborting dispense (but not run)...");
            DispenseState = DispenseStates.Aborted;
            Device.Singleton.Hw.DispenseAbort();
        }

        // Device-side handling of a user abort of a precode dispense or a run.
        public static HandlerResults AbortDispenseHelperStart(Action Continue)
        {

            // An abort while already Aborted returns DontHandle without showing the Aborting
            // notification or calling Continue.
            if (DispenseState == DispenseStates.Aborted)
            {
                // Don't need to post UI if we're already aborted and waiting to go back to safe state. Just leave it
                // go back to initial dispense state screen and drive on home.
                return HandlerResults.DontHandle;
            }
            logger.Debug("Aborting dispense...");
            DispenseState = DispenseStates.Aborted;
            Message.ShowNotificationDontClose(Notifications.Aborting, -1, true, true, false, null);

            // Usually more restrictive to turn LED off when dispenseheads not moving.
            Device.LEDOff();

            // DispenseAbort returning false means nothing was dispensing, so a move abort is sent
            // and Continue is posted at once. Otherwise Continue runs only after
            // WaitForDispenseStop sees IsDispensing go false. Either way the Aborting notification
            // stays up until AbortDispenseHelperEnd_continue closes it.
            if (!Device.Singleton.Hw.DispenseAbort())
            {
              // Not dispensing (eg dispense was done).
              // Doing a Move Abort and notifying.

              //In case it is stuck at pogo home and not accepting its normal state
              logger.Debug("Not dispensing, aborting movement...");
              Device.Singleton.Hw.MoveAbort();
              Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(Continue));
              return HandlerResults.OK;
            }
            WaitForDispenseStop(Continue);
            return HandlerResults.OK; 
        }

        /// <summary>
        /// Stores Continue first, because InitializeAndHomeHW takes a callback with no arguments
        /// and AbortDispenseHelperEnd_continue reads the field later. With SkipInitHome the
        /// continuation runs straight away on the caller's thread, and Continue is still posted to
        /// the dispatcher.
        /// </summary>
        public static void AbortDispenseHelperEnd(Action Continue, bool SkipInitHome = false)
        {
            AbortContinueHandler = Continue;
            if (SkipInitHome)
            {
                logger.Debug("(Skipping InitializeAndHomeHW)");
                AbortDispenseHelperEnd_continue();
            }
            else
            {
                Device.InitializeAndHomeHW(AbortDispenseHelperEnd_continue);
            }
            
        }

        /// <summary>
        /// Posts the stored handler and then clears the field. BeginInvoke has already taken the
        /// delegate value, so clearing the field does not cancel the queued call.
        /// </summary>
        private static void AbortDispenseHelperEnd_continue()
        {
            Message.CloseNotification(Notifications.Aborting);
            logger.Debug("Dispense stopped and hardware homed");
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, AbortContinueHandler);
            AbortContinueHandler = null;
        }

        /// <summary>
        /// Keeps the most recent code that is not HW_OK. Example: starting from 0, calls returning
        /// 0, -3, 0, -5 leave ChainedError at -5, and a later 0 does not reset it.
        /// </summary>
        public static int ChainErr(ref int ChainedError, int ErrRet)
        {
            if (ErrRet != (int)hpdintf.Defines.DEVICEERROR.HW_OK)
            {
                ChainedError = ErrRet;
            }
            return ChainedError;
        }

        /// <summary>
        /// Example: -16 gives HW_ERROR_TILT, -9000 gives THREAD_ERROR, and 42 gives "UNKNOWN device
        /// error code: 42".
        /// </summary>
        public static string ErrorOrStatusCodeString(int Code)
        {
            foreach (DeviceErrorOrStatus des in DLLDeviceErrors)
            {
                if (des.Code == Code)
                {
                    return des.Name;
                }
            }

            return "UNKNOWN device error code: " + Code;
        }

        /// <summary>
        /// Returns null both for unknown codes and for known codes without a detail key, such as
        /// -2.
        /// </summary>
        public static string ErrorOrStatusDetailKey(int Code)
        {
            foreach (DeviceErrorOrStatus des in DLLDeviceErrors)
            {
                if (des.Code == Code)
                {
                    return des.DetailKey;
                }
            }
            return null;
        }

        /// <summary>
        /// Always returns ErrReturn unchanged. While ForcedOffline is true it also leaves _State
        /// alone, so the NoDevice set by the forced-offline path sticks. UpdateNeeded counts as OK
        /// so that the app can still run.
        /// </summary>
        private static DeviceErrors SetStateAndReturnValue(DeviceErrors ErrReturn)
        {
            if (ForcedOffline)
            {
                return ErrReturn;
            }

            switch (ErrReturn)
            {
                case DeviceErrors.NoError:
                    _State = DeviceStates.OK;
                    break;
                case DeviceErrors.NoDevice:
                    _State = DeviceStates.NoDevice;
                    break;
                case DeviceErrors.UpdateNeeded:
                    _State = DeviceStates.OK; // Cannot open to update, but app should run
                    break;
                default:
                    _State = DeviceStates.Error;
                    break;
            }
            return ErrReturn;
        }

        /// <summary>
        /// Opens at the start and always closes in finally. It clears device info, then opens:
        /// DEVICE_ERROR or HW_ERROR_COMMS gives NoDevice. Otherwise it reads device info and turns
        /// the LED off, ignoring failures, logs the info, and reads whether an update is required
        /// unless a bypass is set. With JustCheck it only reports; otherwise FW_UpdateAll runs. Any
        /// exception gives Error.
        /// </summary>
        private static DeviceErrors UpdateFirmware(bool JustCheck)
        {
            Event.LogTrace("DEVICE", "UPD", "FIRMWARE", "CHECK");

            int ReturnValue = 0;

            try
            {
                ClearDeviceInfo();
                ReturnValue = Open();
                if (ReturnValue == (int)hpdintf.Defines.DEVICEERROR.DEVICE_ERROR || ReturnValue == (int)hpdintf.Defines.DEVICEERROR.HW_ERROR_COMMS)
                {
                    return DeviceErrors.NoDevice;
                }
                else
                {
                    try
                    {
                        GetDeviceInfo();
                        LEDOff();
                    }
                    catch
                    {
                    }
                }
                Event.LogTrace("DEVICE", "INFO", "OEM", Utils.OEMDeviceName(OEMID));
                Event.LogTrace("DEVICE", "INFO", "SERIAL_NUMBER", SerialNumber);
                Event.LogTrace("DEVICE", "INFO", "ID", ID);

                if (IsAnyBypassSet)
                {
                    // Lie, and send device to pretend OK state
                    _FWUpdateNeeded = false;
                }
                else
                {
                    Singleton.Hw.FW_UpdateRequired(out _FWUpdateNeeded);
                }
                if (JustCheck || !FWUpdateNeeded)
                {
                    if (FWUpdateNeeded)
                    {
                        Event.LogTrace("DEVICE", "UPD", "FIRMWARE", "NEEDED");
                        return DeviceErrors.UpdateNeeded;
                    }
                    else
                    {
                        // Other failed Open results, such as HW_ERROR_BUSY, reach this point. They
                        // give NoDevice when no update is required, but UpdateNeeded takes
                        // precedence above.
                        if (ReturnValue != (int)hpdintf.Defines.DEVICEERROR.DEVICE_OK)
                        { 
                            Event.LogTrace("DEVICE", "UPD", "FIRMWARE", "NO_DEVICE");
                            return DeviceErrors.NoDevice;
                        }
                        Event.LogTrace("DEVICE", "UPD", "FIRMWARE", "NO");
                        return DeviceErrors.NoError;
                    }
                }
                else
                {
                    string Status = "";
                    // When FW_UpdateAll fails, _FWUpdateNeeded keeps the true value read above,
                    // and CheckForFirmwareUpdate tests that value afterwards.
                    if (!IsAnyBypassSet && Singleton.Hw.FW_UpdateAll(out Status) != 0)
                    {
                        Event.LogTrace("DEVICE", "UPD", "FIRMWARE", "NEEDED");
                        return DeviceErrors.UpdateNeeded;
                    }
                    else
                    {
                        _FWUpdateNeeded = false;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception during firmware update:\n" + Utils.ExceptionString(ex, ""));
                Event.LogTrace("DEVICE", "UPD", "FIRMWARE", "ERR");
                return DeviceErrors.Error;
            }
            finally
            {
                Device.Singleton.Hw.Close();
            }
            Event.LogTrace("DEVICE", "UPD", "FIRMWARE", "END");
            return DeviceErrors.NoError;
        }

        /// <summary>
        /// Opens the device, runs InitHW, records per-subsystem init failures, and returns at that
        /// point when JustInit is set. Otherwise it homes the stage unless stage init failed, and
        /// sets default fire parameters unless firing-system init failed. Any recorded failure,
        /// pogo included, gives Error. The finally always closes the device, even after a failed
        /// Open.
        /// </summary>
        private static DeviceErrors InitAndHomeHardware(bool JustInit = false)
        {
            bool HomeStageFailed = false;
            bool HomeFailed = false;
            bool PogoFailed = false;

            Event.LogTrace("DEVICE", "DETECTION", "START", "");
            try
            {
                if (Open() != (int)hpdintf.Defines.DEVICEERROR.DEVICE_OK)
                {
                    Event.LogTrace("DEVICE", "DETECTION", "NO_DEVICE", "");
                    return DeviceErrors.NoDevice;
                }
                int[] InitResults;
                InitResults = Singleton.Hw.InitHW(true);
                // Failures are recorded only when no result is 0. Example: {0, -9} records nothing
                // and proceeds, while {-9, -10} marks both stage and firing system failed and,
                // with JustInit, returns Error at once.
                if (!InitResults.Contains(0))
                {
                    if (InitResults.Contains((int)DeviceErrorCodes.HW_ERROR_INITSTAGE))
                    {
                        logger.Debug("Could not initialize Stage");
                        HomeStageFailed = true;
                        Event.LogTrace("DEVICE", "DETECTION", "ERR", "STAGE");
                    }
                    if (InitResults.Contains((int)DeviceErrorCodes.HW_ERROR_INITFIRSYS))
                    {
                        logger.Debug("Could not initialize Firing System");
                        HomeFailed = true;
                        Event.LogTrace("DEVICE", "DETECTION", "ERR", "FIRING");
                    }

                    if (InitResults.Contains((int)DeviceErrorCodes.HW_ERROR_INITPOGO))
                    {
                        logger.Debug("Could not initialize Pogos");
                        PogoFailed = true;
                        Event.LogTrace("DEVICE", "DETECTION", "ERR", "POGO");
                    }
                    if (JustInit)
                    {
                        return DeviceErrors.Error;
                    }
                }

                if (JustInit)
                {
                    Event.LogTrace("DEVICE", "DETECTION", "END", "");
                    return DeviceErrors.NoError;
                }

                if (!HomeStageFailed)
                {
                    int StageErr = Singleton.Hw.Stage.HomeAll();

                    bool IsHomed;
                    // The homed flag decides. A failing HomeAll code counts only when the stage
                    // also reports not homed; -1 and other non-zero codes are logged differently,
                    // but both mark the stage failed.
                    Singleton.Hw.Stage.HasBeenHomed(3, out IsHomed);
                    if (!IsHomed)
                    {
                        if (StageErr == -1)
                        {
                            logger.Debug("Lost communication while homing Stage");
                            HomeStageFailed = true;
                        }
                        else if (StageErr != 0)
                        {
                            logger.Debug("Could not home Stage");
                            HomeStageFailed = true;
                        }
                    }
                }

                // Exceptions from the fire-parameter call are caught here and only mark
                // HomeFailed, so the outer catch does not replace the stage result with a generic
                // Error.
                if (!HomeFailed)
                {
                    try
                    {
                        Singleton.Hw.FirSys.SetToDefaultFireParams();
                        Device.LEDOff();
                    }
                    catch
                    {
                        logger.Debug("Exception calibrating firing system");
                        HomeFailed = true;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception during initialize and home:\n" + Utils.ExceptionString(ex, ""));
                return DeviceErrors.Error;
            }
            finally
            {
                Event.LogTrace("DEVICE", "UPD", "FIRMWARE", "END");
                Device.Singleton.Hw.Close();
            }
            if (HomeStageFailed || HomeFailed || PogoFailed)
            {
                return DeviceErrors.Error;
            }
            return DeviceErrors.NoError;
        }

        /// <summary>
        /// Does not open or close the device. HasBeenHomed writes its result into HomeStageFailed.
        /// A false value, or an exception before it is written, returns Error; a true value returns
        /// NoError.
        /// </summary>
        static DeviceErrors HomeStageOnly()
        {
            logger.Debug("HomeStage");
            bool HomeStageFailed = false;
            try
            {
                int StageErr = Singleton.Hw.Stage.HomeAll();
                Singleton.Hw.Stage.HasBeenHomed(3, out HomeStageFailed);
            }
            catch (Exception ex)
            {
                logger.Error("Exception during stage home:\n" + Utils.ExceptionString(ex, ""));
            }

            if (!HomeStageFailed)
            {
                return DeviceErrors.Error;
            }
            return DeviceErrors.NoError;
        }
    }
}
