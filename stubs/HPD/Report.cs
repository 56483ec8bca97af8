// Stand-in for the dispenser maker's device SDK (HPD.D100.HW): the record of a dispense that
// GetDispenseReportData returns, and the cell concentration the device works out from it. Not the
// SDK itself.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace HPD
{
    public partial class D100
    {
        public partial class HW
        {
            /// <summary>
            /// The wells a dispense reached, in order; the lists share one index. Volumes in nL.
            /// </summary>
            public class DispenseReportData
            {
                public List<Point> WellCoord { get; } = new List<Point>();
                public List<DateTime> StartTime { get; } = new List<DateTime>();
                public List<double> VolumeDesired { get; } = new List<double>();
                public List<double> VolumeDispensedNominal { get; } = new List<double>();
                public List<int> CCTotalCellsDesired { get; } = new List<int>();
                public List<int> CCTotalCellsDispensed { get; } = new List<int>();
                public List<int> CCTotalQuality { get; } = new List<int>();

                internal void Add(Point coord, DateTime start, double volumeDesired, double volumeDispensed, int cellsDesired, int cellsDispensed, int quality)
                {
                    WellCoord.Add(coord);
                    StartTime.Add(start);
                    VolumeDesired.Add(volumeDesired);
                    VolumeDispensedNominal.Add(volumeDispensed);
                    CCTotalCellsDesired.Add(cellsDesired);
                    CCTotalCellsDispensed.Add(cellsDispensed);
                    CCTotalQuality.Add(quality);
                }

                /// <summary>
                /// The cell concentration (cells/µL) of the fluid: a line through the origin fitted
                /// to the cells against the volume of each counted-cell well.
                /// </summary>
                public CCFluidCellConcReportData CCFluidCellConcentration
                {
                    get
                    {
                        var points = Enumerable.Range(0, WellCoord.Count)
                            .Where(i => CCTotalCellsDesired[i] > 0 && VolumeDispensedNominal[i] > 0)
                            .Select(i => (x: VolumeDispensedNominal[i] / 1000.0, y: (double)CCTotalCellsDispensed[i])).ToList();
                        var fit = new CCFluidCellConcReportData { NumFitPoints = points.Count };
                        if (points.Count == 0)
                            return fit;
                        fit.Slope = fit.Concentration = points.Sum(p => p.x * p.y) / points.Sum(p => p.x * p.x);
                        double mean = points.Average(p => p.y);
                        double total = points.Sum(p => (p.y - mean) * (p.y - mean));
                        double residual = points.Sum(p => (p.y - fit.Slope * p.x) * (p.y - fit.Slope * p.x));
                        fit.RSquared = total > 0 ? 1 - residual / total : (residual > 0 ? 0 : 1);
                        return fit;
                    }
                }
            }

            public class CCFluidCellConcReportData
            {
                public double Concentration { get; internal set; }
                public int NumFitPoints { get; internal set; }
                public double Slope { get; internal set; }
                public double Intercept { get; internal set; }
                public double RSquared { get; internal set; }
            }
        }
    }
}
