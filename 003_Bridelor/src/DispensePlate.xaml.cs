/*
 * Draws one plate in a dispense view: a grid of well rectangles is built through the
 * VisualPlateRoot base, and wells are then colored from data gathered beforehand. AddToDispense
 * sums dispense volumes per well and AddToOther flags wells that hold some other fluid of
 * interest. PaintWells turns both into fills, and SetDispensed paints already dispensed wells
 * black. HighlightWell keeps at most one outlined well, and SizeToThis rescales the grid and
 * redraws the plate outline.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;


namespace Bridelor
{
    public partial class DispensePlate : VisualPlateRoot
    {
        public int Idx { get; private set; }
        /// <summary>
        /// Summed dispense volume per well, indexed [row, col]. It only grows through
        /// AddToDispense, so repeated calls add up.
        /// </summary>
        private double[,] Volumes;
        private int[] CellPeaks;

        /// <summary>
        /// True for wells holding another fluid of interest. These are painted light gray only when
        /// they have no dispense volume.
        /// </summary>
        bool[,] Other;

        /// <summary>
        /// The one outlined well, or null. It is kept so that the next highlight can clear its
        /// stroke.
        /// </summary>
        private Rectangle HighlightedWell;

        public DispensePlate(WellPlate plate, int Idx)
        {
            InitializeComponent();
            LayoutRoot.DataContext = this;

            this.Idx = Idx;
            PlateGrid = PlateGridDP;
            PlateGrid.DataContext = this;
            Shadow = ShadowDP;

            ConstructSimpleWellGrid(plate, VisualPlateRoot.PlateNormalBG, null, null, Idx);

            PlateBackgroundBrush = VisualPlateRoot.PlateNormalBG;
            Volumes = new double[PlateType.Rows, PlateType.Cols];
            Other = new bool[PlateType.Rows, PlateType.Cols];
            CellPeaks = new int[PlateType.Rows * PlateType.Cols];

        }

        public void SizeToThis(double width, double height)
        {
            PlateSpaceWidth = width;
            PlateSpaceHeight = height;
            // Resize runs first so that the boundary polygon is built from the size it leaves
            // behind.
            Resize();
            ResizePlateBoundary();
        }
        
        public void ResizePlateBoundary()
        {
            PointCollection pc = new PointCollection();
            // With the notch feature on, the top-left corner is cut from (7·scale, 0) to (0,
            // 7·scale). Otherwise both ends sit at (0, 0), closing a plain rectangle.
            if(Globals.FeatureEnabled("VISUAL_PLATE_NOTCH"))
                pc.Add(new System.Windows.Point(7.0 * PlateScale, 0));
            else
                pc.Add(new System.Windows.Point(0, 0));
            pc.Add(new System.Windows.Point(Width, 0));
            pc.Add(new System.Windows.Point(Width, Height));
            pc.Add(new System.Windows.Point(0, Height));
            if(Globals.FeatureEnabled("VISUAL_PLATE_NOTCH"))
                pc.Add(new System.Windows.Point(0, 7.0 * PlateScale));
            else
                pc.Add(new System.Windows.Point(0, 0));
            PlateBoundary.Points = pc;

        }

        public void HighlightWell(int Row, int Col)
        {
            // The old outline is cleared first, so an out-of-range call such as (-1, -1) just
            // removes any highlight.
            if (HighlightedWell != null)
                HighlightedWell.StrokeThickness = 0;
            HighlightedWell = null;

            if (Row < 0 || Row >= PlateType.Rows || Col < 0 || Col >= PlateType.Cols)
                return;

            HighlightedWell = Wells[Row,Col];
            HighlightedWell.Stroke = VisualWell.SelectedBorderBrush;
            HighlightedWell.StrokeThickness = OutlineThickness;
        }

        public void SetDispensed(VisualPlate FromVP, int DispenseIdx)
        {
            for (int r = 0; r < PlateType.Rows; r++)
            {
                for (int c = 0; c < PlateType.Cols; c++)
                {
                    // Wells that were not dispensed at this index keep their current fill.
                    if (FromVP.VisualWells[r, c].IsDispensed(DispenseIdx))
                        SetDispensed(r, c);
                }
            }
        }

        public void SetDispensed(int r, int c)
        {
            this.Wells[r, c].Fill = System.Windows.Media.Brushes.Black;
        }

        public void AddToDispense(HPD.D100.PlateFluidDataSplit SubSplit)
        {
            foreach (var w in SubSplit.WellsOrdered)
            {
                // Coord.X is the column and Coord.Y the row. Coordinates at or past the grid size
                // are skipped.
                int r = w.Coord.Y;
                int c = w.Coord.X;
                if (r < PlateType.Rows && c < PlateType.Cols)
                    Volumes[r, c] += w.Volume;
            }
        }

        public void AddToOther(Plate plate, Fluid f)
        {
            for (int r = 0; r < PlateType.Rows; r++)
            {
                for (int c = 0; c < PlateType.Cols; c++)
                {
                    Well w = plate.Wells[r, c];
                    if (w.HasFluid(f.ID))
                    {
                        // A randomized well is flagged at the location it was moved to, not at its
                        // nominal [r, c].
                        if (w.IsRandomized)
                            Other[w.MyRandomizedLocationWell.Row, w.MyRandomizedLocationWell.Col] = true;
                        else
                            Other[r, c] = true;
                    }
                }
            }
        }

        public void PaintWells(Fluid f)
        {
            // A non-positive maximum triggers the protocol's pending calculation now, before any
            // color is scaled against it.
            if (f.MaxWellVolume <= 0)
                Globals.CurrentProtocol.DoDelayedCalculateNow();

            for (int r = 0; r < PlateType.Rows; r++)
            {
                for (int c = 0; c < PlateType.Cols; c++)
                {
                    System.Windows.Media.Color color;
                    if (Volumes[r, c] > 0)
                    {
                        if (f.IsBackfillOrFake)
                            color = Globals.BackfillColor.Color;
                        else
                        {
                            double maxWellVolume = f.MaxWellVolume;
                            // The scale is raised to this well's volume when that exceeds the
                            // fluid's maximum. For example, with a maximum of 50 a well holding 80
                            // fades against 80.
                            if (f.MaxWellVolume < Volumes[r, c])
                                maxWellVolume = Volumes[r, c];
                            color = f.FadedBridelorColor(Volumes[r, c], maxWellVolume);
                        }
                    }
                    else if (Other[r, c])
                    {
                        // This plate and well are of interest because of a fluid that is not being dispensed
                        // paint the well light gray if it has some other fluid interest.
                        color = System.Windows.Media.Colors.LightGray;
                    }
                    else
                        continue;
                    // Wells with neither volume nor other interest were skipped above and keep
                    // whatever fill they had.
                    Wells[r, c].Fill = new SolidColorBrush(color);
                }
            }
        }
    }
}
