// Stand-in for the dispenser maker's device SDK (HPD.D100): the dispense data classes and the
// planner FormatDispenseData. Not the SDK itself. The planner takes the wells the program gives per
// plate and fluid, picks a dispensehead type for each well and fills heads up to what they hold,
// one DHDispenseData per head fill, each with a PlateFluidDataSplit per plate.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace HPD
{
    public partial class D100
    {
        /// <summary>
        /// The wells of one fluid on one plate, indexed [column, row]: volumes (nL), cell counts
        /// and junk wells.
        /// </summary>
        public class PlateFluidData
        {
            public PlateFluidData(int columns, int rows)
            {
                WellVolume = new double[columns, rows];
                WellCellCount = new int[columns, rows];
                WellIsJunk = new bool[columns, rows];
            }

            public double[,] WellVolume { get; }
            public int[,] WellCellCount { get; }
            public bool[,] WellIsJunk { get; }
            public int PlateNumber { get; set; }
            public int LayerNumber { get; set; }
            public int FluidNumber { get; set; }
            public int FluidClassIndex { get; set; }
            public CassetteFamily CasFamily { get; set; }
            /// <summary>Whether the high-volume head may be used.</summary>
            public bool AllowD1 { get; set; }
            public bool AllowReduction { get; set; }
            public bool IsBelowBulkThreshold { get; set; }
            public double FluidConcentration { get; set; }
            public FlConcUnits FluidConcUnits { get; set; }
            public bool IsNormalizationFluid { get; set; }
            public bool IsFluidCountedCellJunkable { get; set; }
            public bool UseCustomDispensePoints { get; set; }
            public DispensePoint[] CustomDispensePoints { get; set; }
        }

        /// <summary>
        /// A dispense location off the well grid. The program only passes these through, so the
        /// stand-in carries them without looking inside.
        /// </summary>
        public class DispensePoint
        {
        }

        public struct WellOrderData
        {
            public Point Coord { get; set; }
            public double Volume { get; set; }
            public int CellCount { get; set; }
        }

        /// <summary>
        /// The wells one head fill dispenses on one plate, in dispense order.
        /// </summary>
        public class PlateFluidDataSplit
        {
            public int PlateNumber { get; set; }
            public int LayerNumber { get; set; }
            public int FluidNumber { get; set; }
            public int FluidClassIndex { get; set; }
            public DHType DhType { get; set; }
            public bool IsNormalizationFluid { get; set; }
            public bool IsCountedCellDispense { get; set; }
            public bool UseCustomDispensePoints { get; set; }
            public DispensePoint[] CustomDispensePointsOrdered { get; set; }
            public WellOrderData[] WellsOrdered { get; set; } = new WellOrderData[0];
            public Point[] WellsJunk { get; set; } = new Point[0];

            public double TotalVolumeDispense
            {
                get { return WellsOrdered.Sum(w => w.Volume); }
            }
        }

        /// <summary>
        /// One fill of one dispensehead: the volume to load and the plate splits it dispenses.
        /// </summary>
        public class DHDispenseData
        {
            public int FluidNumber { get; set; }
            public DHType DhType { get; set; }
            public double TotalVolumeLoad { get; set; }
            public PlateFluidDataSplit[] SplitData { get; set; }
        }

        public class DHReductionData
        {
            public DHReductionType DhReductionType { get; set; }
        }

        public DHDispenseData[] FormatDispenseData(PlateFluidData[] plateFluidData, FluidPriority fluidPriority, DHPriority dhPriority, int startPlate = 0)
        {
            return FormatDispenseData(plateFluidData, fluidPriority, dhPriority, startPlate, out _);
        }

        /// <summary>
        /// Plans the dispense: fluids in the order fluidPriority asks, plates from startPlate on
        /// (wrapping round), wells row by row. A well goes to the family's high-volume head when
        /// that head is allowed and the well holds at least one of its large drops; counted cells
        /// go to the counted-cell head; the rest to the family's standard head. Each head is filled
        /// up to what it can dispense; the part of a well beyond the room left goes in the next fill.
        /// This planner never reduces a fill, so it reports no reductions. The hardware keeps the
        /// plan: its loaded head is the one the plan still needs first.
        /// </summary>
        public DHDispenseData[] FormatDispenseData(PlateFluidData[] plateFluidData, FluidPriority fluidPriority, DHPriority dhPriority, int startPlate, out DHReductionData[] reductionData)
        {
            reductionData = new DHReductionData[0];
            IEnumerable<PlateFluidData> ordered = plateFluidData;
            if (fluidPriority == FluidPriority.Backfill)
                ordered = ordered.OrderBy(p => p.IsNormalizationFluid ? 0 : 1);
            else if (fluidPriority == FluidPriority.NonBackfill)
                ordered = ordered.OrderBy(p => p.IsNormalizationFluid ? 1 : 0);

            var fills = new List<HeadFill>();
            foreach (var fluid in ordered.GroupBy(p => p.FluidNumber))
            {
                var byHead = new Dictionary<DHType, HeadFill>();
                foreach (PlateFluidData pfd in fluid.OrderBy(p => p.PlateNumber < startPlate).ThenBy(p => p.PlateNumber))
                {
                    bool counted = IsCountedCellFamily(pfd.CasFamily) || pfd.WellCellCount.Cast<int>().Any(c => c > 0);
                    if (pfd.UseCustomDispensePoints)
                    {
                        FillFor(byHead, fills, pfd, HeadFor(pfd, 0, counted)).Split(pfd, counted).Points = pfd.CustomDispensePoints;
                        continue;
                    }
                    for (int row = 0; row < pfd.WellVolume.GetLength(1); row++)
                    {
                        for (int col = 0; col < pfd.WellVolume.GetLength(0); col++)
                        {
                            double volume = pfd.WellVolume[col, row];
                            int cells = pfd.WellCellCount[col, row];
                            if (volume <= 0 && cells <= 0)
                                continue;
                            DHType type = HeadFor(pfd, volume, counted);
                            HeadFill fill = FillFor(byHead, fills, pfd, type);
                            do
                            {
                                if (fill.Room <= 0 && volume > 0)
                                    fill = byHead[type] = NewFill(fills, pfd.FluidNumber, type);
                                double part = Math.Min(volume, fill.Room);
                                fill.Split(pfd, counted).Wells.Add(new WellOrderData { Coord = new Point(col, row), Volume = part, CellCount = cells });
                                fill.Room -= part;
                                volume -= part;
                                cells = 0;
                            } while (volume > 0);
                        }
                    }
                }
            }

            IEnumerable<HeadFill> result = fills;
            if (dhPriority == DHPriority.HighVolDH)
                result = fills.OrderBy(f => Heads[f.Data.DhType].IsHighVolume ? 0 : 1);
            else if (dhPriority == DHPriority.LowVolDH)
                result = fills.OrderBy(f => Heads[f.Data.DhType].IsHighVolume ? 1 : 0);
            DHDispenseData[] plan = result.Select(f => f.Finish()).ToArray();
            Hw.Planned(plan);
            return plan;
        }

        private static bool IsCountedCellFamily(CassetteFamily family)
        {
            return family == CassetteFamily.CCCF_CELLS_COUNTED_1 || family == CassetteFamily.CCCF_CELLS_COUNTED_2 || family == CassetteFamily.CCCF_CELLS_COUNTED_3;
        }

        private static DHType HeadFor(PlateFluidData pfd, double volume, bool counted)
        {
            if (counted)
                return DHType.DHTYPE_CELLCOUNTED_1;
            bool high = pfd.AllowD1 && volume >= HighVolumeHead.LargeDrop;
            switch (pfd.CasFamily)
            {
                case CassetteFamily.CCCF_CELLS_BULK:
                    return high ? DHType.DHTYPE_CELLBULK_HIGHVOL : DHType.DHTYPE_CELLBULK_STDVOL;
                case CassetteFamily.CCCF_SURFACTANT_FREE:
                    return high ? DHType.DHTYPE_HIGHVOL_SF : DHType.DHTYPE_STANDARDVOL_SF;
                default:
                    return high ? DHType.DHTYPE_HIGHVOL : DHType.DHTYPE_STANDARDVOL;
            }
        }

        private static HeadFill FillFor(Dictionary<DHType, HeadFill> byHead, List<HeadFill> fills, PlateFluidData pfd, DHType type)
        {
            if (!byHead.TryGetValue(type, out HeadFill fill))
                fill = byHead[type] = NewFill(fills, pfd.FluidNumber, type);
            return fill;
        }

        private static HeadFill NewFill(List<HeadFill> fills, int fluidNumber, DHType type)
        {
            var fill = new HeadFill(fluidNumber, type);
            fills.Add(fill);
            return fill;
        }

        /// <summary>
        /// A head fill while it is planned: the room (nL) left in it and its plate splits.
        /// </summary>
        private class HeadFill
        {
            public readonly DHDispenseData Data;
            public double Room;
            private readonly List<SplitWells> splits = new List<SplitWells>();

            public HeadFill(int fluidNumber, DHType type)
            {
                Data = new DHDispenseData { FluidNumber = fluidNumber, DhType = type };
                Room = Heads[type].Capacity - Heads[type].DeadVolume;
            }

            public SplitWells Split(PlateFluidData pfd, bool counted)
            {
                SplitWells found = splits.FirstOrDefault(s => s.Data.PlateNumber == pfd.PlateNumber && s.Data.LayerNumber == pfd.LayerNumber);
                if (found != null)
                    return found;
                var junk = new List<Point>();
                for (int row = 0; row < pfd.WellIsJunk.GetLength(1); row++)
                    for (int col = 0; col < pfd.WellIsJunk.GetLength(0); col++)
                        if (pfd.WellIsJunk[col, row])
                            junk.Add(new Point(col, row));
                found = new SplitWells(new PlateFluidDataSplit
                {
                    PlateNumber = pfd.PlateNumber,
                    LayerNumber = pfd.LayerNumber,
                    FluidNumber = pfd.FluidNumber,
                    FluidClassIndex = pfd.FluidClassIndex,
                    DhType = Data.DhType,
                    IsNormalizationFluid = pfd.IsNormalizationFluid,
                    IsCountedCellDispense = counted,
                    WellsJunk = junk.ToArray()
                });
                splits.Add(found);
                return found;
            }

            public DHDispenseData Finish()
            {
                foreach (SplitWells s in splits)
                {
                    s.Data.WellsOrdered = s.Wells.ToArray();
                    s.Data.UseCustomDispensePoints = s.Points != null;
                    s.Data.CustomDispensePointsOrdered = s.Points;
                }
                Data.SplitData = splits.Select(s => s.Data).ToArray();
                Data.TotalVolumeLoad = Data.SplitData.Sum(s => s.TotalVolumeDispense) + Heads[Data.DhType].DeadVolume;
                return Data;
            }
        }

        private class SplitWells
        {
            public readonly PlateFluidDataSplit Data;
            public readonly List<WellOrderData> Wells = new List<WellOrderData>();
            public DispensePoint[] Points;

            public SplitWells(PlateFluidDataSplit data)
            {
                Data = data;
            }
        }
    }
}
