// Stand-in for the dispenser maker's device class HPD.D100 (device SDK): not the SDK itself. A plain
// stand-in of an idle, connected dispenser: it opens and closes, its stage is never at a limit, and
// it keeps its device properties in memory. This file holds the device object, its enums and its
// dispensehead table; the hardware (HW), its parts and the dispense planner are in the other files.
using System;
using System.Collections.Generic;

namespace HPD
{
    public partial class D100
    {
        private const int HW_OK = (int)DeviceErrorCodes.HW_OK;

        private const int HW_ERROR_COMMS = (int)DeviceErrorCodes.HW_ERROR_COMMS;

        /// <summary>
        /// Fluid classes held in the device's tables: ROM classes 0 to 33, the ids the program
        /// maps its fluid classes to.
        /// </summary>
        private const int FluidClassCount = 34;

        /// <summary>
        /// The SDK's folder for its own files; the stand-in keeps nothing on disk.
        /// </summary>
        public D100(string path)
        {
            Hw = new HW();
            Ram = new RamControl();
        }

        public HW Hw { get; }

        public RamControl Ram { get; }

        /// <summary>
        /// Device properties by id, with the defaults of a new device. A property the device does
        /// not have is absent.
        /// </summary>
        public Dictionary<int, object> Properties { get; } = new Dictionary<int, object>
        {
            { 220039, 1.0 },
            { 220041, 1.0 }
        };

        /// <summary>
        /// Reads a device property: its boxed value, or null when the device does not have it.
        /// </summary>
        public object nh(int id, bool fromDevice)
        {
            return Properties.TryGetValue(id, out object value) ? value : null;
        }

        /// <summary>
        /// The smallest drop (nL) of a head type. The stand-in has one drop table for every fluid
        /// class.
        /// </summary>
        public double DropVolumeUltraLow(DHType type, int romClass)
        {
            return Heads[type].SmallDrop;
        }

        /// <summary>
        /// The drop (nL) of a head type's large nozzles.
        /// </summary>
        public double DropVolumeHigh(DHType type, int romClass)
        {
            return Heads[type].LargeDrop;
        }

        /// <summary>
        /// Milliseconds the hardware waits at each well while dispensing.
        /// </summary>
        public void SetSimulationDelay(int milliseconds)
        {
            Hw.SimulationDelay = milliseconds;
        }

        /// <summary>
        /// Numbered as the program's own cassette families, so a cast between the two keeps the
        /// family.
        /// </summary>
        public enum CassetteFamily
        {
            CasPrim = 1,
            CCCF_PLUS = 2,
            CCCF_CELLS_BULK = 3,
            CCCF_CELLS_COUNTED_1 = 4,
            CCCF_CELLS_COUNTED_2 = 5,
            CCCF_CELLS_COUNTED_3 = 6,
            CCCF_SURFACTANT_FREE = 7
        }

        public enum DHType
        {
            DHTYPE_STANDARDVOL,
            DHTYPE_STANDARDVOL_SF,
            DHTYPE_HIGHVOL,
            DHTYPE_HIGHVOL_SF,
            DHTYPE_CELLBULK_STDVOL,
            DHTYPE_CELLBULK_HIGHVOL,
            DHTYPE_CELLCOUNTED_1
        }

        /// <summary>
        /// Which head kind's fills come first in a plan. InOrder and OK keep the order of the
        /// data given.
        /// </summary>
        public enum DHPriority
        {
            LowVolDH,
            HighVolDH,
            InOrder,
            OK,
            DHPriorityLowVolFirst = LowVolDH,
            DHPriorityHighVolFirst = HighVolDH,
            High = HighVolDH
        }

        /// <summary>
        /// Which fluids come first in a plan: backfill (normalization) fluids first or last, or
        /// the order of the data given.
        /// </summary>
        public enum FluidPriority
        {
            Manual,
            NoDataChange,
            ReduceSplitData,
            Backfill,
            NonBackfill
        }

        public enum DHReductionType
        {
            DHReductionTypeBulk,
            DHReductionTypeNonBulk,
            ReducedByT8,
            ReducedByDeltaT8
        }

        public enum FlConcUnits
        {
            Molarity,
            Mass_gramPerLiter
        }

        /// <summary>
        /// Status codes of the dispense status events.
        /// </summary>
        public enum DispenseState
        {
            DispensingFluid = 156,
            AwaitingJunkWell = 157
        }

        /// <summary>
        /// A dispensehead type: its drops (nL), how much it holds (nL) and how much of that it
        /// cannot dispense (nL). The figures are this stand-in's own.
        /// </summary>
        private class HeadSpec
        {
            public double SmallDrop, LargeDrop, Capacity, DeadVolume;
            public bool IsHighVolume;

            public HeadSpec(double smallDrop, double largeDrop, double capacity, double deadVolume, bool isHighVolume)
            {
                SmallDrop = smallDrop;
                LargeDrop = largeDrop;
                Capacity = capacity;
                DeadVolume = deadVolume;
                IsHighVolume = isHighVolume;
            }
        }

        private static readonly HeadSpec StandardHead = new HeadSpec(0.01, 1.0, 50000, 10000, false);
        private static readonly HeadSpec HighVolumeHead = new HeadSpec(1.0, 10.0, 200000, 20000, true);

        private static readonly Dictionary<DHType, HeadSpec> Heads = new Dictionary<DHType, HeadSpec>
        {
            { DHType.DHTYPE_STANDARDVOL, StandardHead },
            { DHType.DHTYPE_STANDARDVOL_SF, StandardHead },
            { DHType.DHTYPE_CELLBULK_STDVOL, StandardHead },
            { DHType.DHTYPE_CELLCOUNTED_1, StandardHead },
            { DHType.DHTYPE_HIGHVOL, HighVolumeHead },
            { DHType.DHTYPE_HIGHVOL_SF, HighVolumeHead },
            { DHType.DHTYPE_CELLBULK_HIGHVOL, HighVolumeHead }
        };

        /// <summary>
        /// A volume (nL) as a head dispenses it: a whole number of its smallest drops.
        /// </summary>
        private static double WholeDrops(double volume, DHType type)
        {
            double drop = Heads[type].SmallDrop;
            return Math.Round(volume / drop) * drop;
        }

        public class RamControl
        {
            internal RamControl()
            {
            }

            public int GetFluidClassCount()
            {
                return FluidClassCount;
            }
        }
    }
}
