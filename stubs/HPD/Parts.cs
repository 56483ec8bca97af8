// Stand-in for the dispenser maker's device SDK (HPD.D100): the parts of the hardware - stage,
// firing system and the ROM tables. Not the SDK itself. The stage and firing system answer as an
// idle, connected device (commands need an open connection); the ROM keeps what is written to it,
// in memory.
using System;
using System.Collections.Generic;
using System.Linq;

namespace HPD
{
    public partial class D100
    {
        public class StageControl
        {
            private readonly HW hw;
            private bool homed;

            internal StageControl(HW hw)
            {
                this.hw = hw;
            }

            public bool Bypass { get; set; }

            /// <summary>
            /// The A1 position (mm) to fall back on: that of a standard 384-well plate.
            /// </summary>
            public double FailSafeA1PosX { get; } = RomControl.CenteredA1(RomControl.PlateLength, 24, 4.5);

            public double FailSafeA1PosY { get; } = RomControl.CenteredA1(RomControl.PlateWidth, 16, 4.5);

            /// <summary>
            /// The axes (by number) whose stage stands at its plus limit switch.
            /// </summary>
            public HashSet<int> AxesAtLimitPlus { get; } = new HashSet<int>();

            /// <summary>
            /// Whether the stage of the given axis stands at its plus limit. The query needs an
            /// open connection to the device.
            /// </summary>
            public int IsAtLimitPlus(int axis, out bool isAtLimit)
            {
                isAtLimit = AxesAtLimitPlus.Contains(axis);
                return hw.Status();
            }

            public int HomeAll()
            {
                homed |= hw.IsOpen;
                return hw.Status();
            }

            /// <summary>
            /// Whether the given axes have been homed; all axes home together.
            /// </summary>
            public int HasBeenHomed(int axes, out bool isHomed)
            {
                isHomed = homed;
                return hw.Status();
            }

            public int MoveToPlateLoad()
            {
                return hw.Status();
            }

            public int MoveToCassetteLoad()
            {
                return hw.Status();
            }

            public int MoveToPlateHeight()
            {
                return hw.Status();
            }

            public int MoveToPark()
            {
                return hw.Status();
            }
        }

        public class FirSysControl
        {
            private readonly HW hw;
            private bool used;

            internal FirSysControl(HW hw)
            {
                this.hw = hw;
            }

            public bool Bypass { get; set; }

            /// <summary>
            /// The type of the dispensehead in the device: the user loads the one that the
            /// program's latest plan needs first.
            /// </summary>
            public DHType DispenseheadType
            {
                get { return hw.HeadNeededFirst(); }
            }

            /// <summary>
            /// A dispensehead is always in the device: the stand-in's head is never taken out.
            /// </summary>
            public int IsDispenseheadConnected(out bool isConnected)
            {
                isConnected = true;
                return hw.Status();
            }

            /// <summary>
            /// Whether the dispensehead was taken out since the last time this was asked: never.
            /// </summary>
            public int IsDispenseheadDisconnectedRecently(out bool wasDisconnected)
            {
                wasDisconnected = false;
                return hw.Status();
            }

            public int GetDispenseheadUsed(out bool isUsed)
            {
                isUsed = used;
                return hw.Status();
            }

            public int SetDispenseheadUsed()
            {
                used |= hw.IsOpen;
                return hw.Status();
            }

            public int SetToSafeState()
            {
                return hw.Status();
            }

            public int SetToDefaultFireParams()
            {
                return hw.Status();
            }

            /// <summary>
            /// Sets an LED's state or intensity; the stand-in has no LED to show it.
            /// </summary>
            public int SetLEDState(int led, int state)
            {
                return hw.Status();
            }

            public int SetLEDIntensity(int led, int intensity)
            {
                return hw.Status();
            }
        }

        /// <summary>
        /// The device's ROM: its identity and its plate table. RAM and ROM copies are one table
        /// here, as nothing outlives the process. The reserved plates are the standard formats,
        /// their wells centred on a standard plate footprint.
        /// </summary>
        public class RomControl
        {
            internal const double PlateLength = 127.76, PlateWidth = 85.48;
            private const string Reference384 = "384 Default";
            private const int PlateCapacity = 32;

            private class PlateEntry
            {
                public double A1PosX, A1PosY, WellSpacingX, WellSpacingY, A1X384Offset, A1Y384Offset, JitterAmpl;
                public int JitterDelay, NPIndex, MPIndex;
                public bool Use384Offsets;
            }

            private readonly Dictionary<string, PlateEntry> plates = new Dictionary<string, PlateEntry>(StringComparer.OrdinalIgnoreCase);
            private readonly List<string> reserved = new List<string>();

            internal RomControl()
            {
                AddReserved("12 Default", 3, 4, 26);
                AddReserved("24 Default", 4, 6, 19);
                AddReserved("48 Default", 6, 8, 13);
                AddReserved("96 Default", 8, 12, 9);
                AddReserved(Reference384, 16, 24, 4.5);
                AddReserved("1536 Default", 32, 48, 2.25);
                AutoAdjustAllPlatesA1(false);
            }

            /// <summary>
            /// The OEM code of the device; 2 is the vendor this program is built for.
            /// </summary>
            private const int OEMCode = 2;

            /// <summary>
            /// The device's name; a new device holds the placeholder 1234567890.
            /// </summary>
            private string mcid = "1234567890";

            internal static double CenteredA1(double length, int wells, double pitch)
            {
                return (length - (wells - 1) * pitch) / 2;
            }

            private void AddReserved(string name, int rows, int cols, double pitch)
            {
                reserved.Add(name);
                plates[name] = new PlateEntry
                {
                    WellSpacingX = pitch,
                    WellSpacingY = pitch,
                    A1X384Offset = CenteredA1(PlateLength, cols, pitch) - CenteredA1(PlateLength, 24, 4.5),
                    A1Y384Offset = CenteredA1(PlateWidth, rows, pitch) - CenteredA1(PlateWidth, 16, 4.5),
                    Use384Offsets = name != Reference384,
                    A1PosX = CenteredA1(PlateLength, cols, pitch),
                    A1PosY = CenteredA1(PlateWidth, rows, pitch)
                };
            }

            internal bool HasPlate(string name)
            {
                return name != null && plates.ContainsKey(name);
            }

            private int Read<T>(string name, Func<PlateEntry, T> get, out T value)
            {
                value = default(T);
                if (!HasPlate(name))
                    return (int)DeviceErrorCodes.HW_ERROR_BADPLATENAME;
                value = get(plates[name]);
                return HW_OK;
            }

            private int Write(string name, Action<PlateEntry> set)
            {
                if (!HasPlate(name))
                    return (int)DeviceErrorCodes.HW_ERROR_BADPLATENAME;
                set(plates[name]);
                return HW_OK;
            }

            public int GetOEMCode(bool fromRam, out int code) { code = OEMCode; return HW_OK; }
            /// <summary>
            /// The stand-in has no serial number, and no fluid class whose reduction plan uses
            /// thresholds.
            /// </summary>
            public int GetSerialNumber(bool fromRam, out string serial) { serial = ""; return HW_OK; }
            public int GetMCID(bool fromRam, out string id) { id = mcid; return HW_OK; }
            public int SetMCID(bool ramOnly, string id) { mcid = id; return HW_OK; }
            public bool GetRPUseThresholds(int romClass) { return false; }

            public int GetPlateExists(bool fromRam, string name, out bool exists) { exists = HasPlate(name); return HW_OK; }
            public int GetPlateNames(bool fromRam, out string[] names) { names = plates.Keys.ToArray(); return HW_OK; }
            public int GetReservedPlateNames(out string[] names) { names = reserved.ToArray(); return HW_OK; }

            public int AddPlate(bool ramOnly, string name)
            {
                if (HasPlate(name))
                    return HW_OK;
                if (plates.Count >= PlateCapacity)
                    return (int)DeviceErrorCodes.HW_ERROR_ROMFULL;
                plates[name] = new PlateEntry();
                return HW_OK;
            }

            public int RemovePlate(bool ramOnly, string name)
            {
                if (reserved.Contains(name, StringComparer.OrdinalIgnoreCase) || !plates.Remove(name))
                    return (int)DeviceErrorCodes.HW_ERROR_BADPLATENAME;
                return HW_OK;
            }

            /// <summary>
            /// Moves the A1 of every plate that follows the 384-well plate to that plate's A1
            /// plus its own offsets.
            /// </summary>
            public int AutoAdjustAllPlatesA1(bool ramOnly)
            {
                PlateEntry reference = plates[Reference384];
                foreach (PlateEntry plate in plates.Values.Where(p => p.Use384Offsets && p != reference))
                {
                    plate.A1PosX = reference.A1PosX + plate.A1X384Offset;
                    plate.A1PosY = reference.A1PosY + plate.A1Y384Offset;
                }
                return HW_OK;
            }

            public int GetPlateA1PosX(bool fromRam, string name, out double value) => Read(name, p => p.A1PosX, out value);
            public int GetPlateA1PosY(bool fromRam, string name, out double value) => Read(name, p => p.A1PosY, out value);
            public int GetPlateA1X384Offset(bool fromRam, string name, out double value) => Read(name, p => p.A1X384Offset, out value);
            public int GetPlateA1Y384Offset(bool fromRam, string name, out double value) => Read(name, p => p.A1Y384Offset, out value);
            public int GetPlateUse384Offsets(bool fromRam, string name, out bool value) => Read(name, p => p.Use384Offsets, out value);
            public int GetPlateWellSpacingX(string name, out double value) => Read(name, p => p.WellSpacingX, out value);
            public int GetPlateWellSpacingY(string name, out double value) => Read(name, p => p.WellSpacingY, out value);
            public int GetPlateJitterAmpl(string name, out double value) => Read(name, p => p.JitterAmpl, out value);
            public int GetPlateJitterDelay(string name, out int value) => Read(name, p => p.JitterDelay, out value);
            public int GetPlateNPIndex(string name, out int value) => Read(name, p => p.NPIndex, out value);
            public int GetPlateMPIndex(string name, out int value) => Read(name, p => p.MPIndex, out value);

            public int SetPlateA1PosX(bool ramOnly, string name, double value) => Write(name, p => p.A1PosX = value);
            public int SetPlateA1PosY(bool ramOnly, string name, double value) => Write(name, p => p.A1PosY = value);
            public int SetPlateA1X384Offset(bool ramOnly, string name, double value) => Write(name, p => p.A1X384Offset = value);
            public int SetPlateA1Y384Offset(bool ramOnly, string name, double value) => Write(name, p => p.A1Y384Offset = value);
            public int SetPlateUse384Offsets(bool ramOnly, string name, bool value) => Write(name, p => p.Use384Offsets = value);
            public int SetPlateWellSpacingX(string name, double value) => Write(name, p => p.WellSpacingX = value);
            public int SetPlateWellSpacingY(string name, double value) => Write(name, p => p.WellSpacingY = value);
            public int SetPlateJitterAmpl(string name, double value) => Write(name, p => p.JitterAmpl = value);
            public int SetPlateJitterDelay(string name, int value) => Write(name, p => p.JitterDelay = value);
            public int SetPlateNPIndex(string name, int value) => Write(name, p => p.NPIndex = value);
            public int SetPlateMPIndex(string name, int value) => Write(name, p => p.MPIndex = value);
        }
    }
}
