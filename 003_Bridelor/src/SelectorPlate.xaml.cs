/*
 * SelectorPlate shows a well plate whose row and column labels toggle blocked flags when clicked,
 * and works out where rectangular dispense blocks fit among the unblocked rows and columns.
 * Blocked state lives in bool arrays sized from PlateType once ConstructSimpleWellGrid has run.
 * RowBlocked and ColBlocked follow the clicks, while the WithExtra copies are refilled by
 * ResetExtraBlocked and then grown by AddExtraBlocked, for CheckFit to use on request. FindRun is
 * the scanner beneath FindFits and FindRuns, which feed CheckFit, CalcRegions and FindMaxRowsCols.
 * On plates over 384 wells the mouse wheel zooms the grid, and the scroll-changed handler keeps
 * the point under the mouse in place.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Bridelor
{
    /// <summary quality = "Prototype">
    /// Derived from VisualPlate, this flavor permits selection of rows and columns by mouse click
    /// </summary>
    public partial class SelectorPlate : VisualPlateRoot
    {
        /// <summary>
        /// One flag per plate row or column, 0-based, true when blocked; the clickable labels sit
        /// one grid row or column further on.
        /// </summary>
        public bool[] RowBlocked;
        public bool[] ColBlocked;
        /// <summary>
        /// Working copies that ResetExtraBlocked fills and AddExtraBlocked extends; CheckFit reads
        /// them only when UseExtraBlocked is true.
        /// </summary>
        public bool[] WithExtraRowBlocked;
        public bool[] WithExtraColBlocked;
        /// <summary>
        /// Cumulative wheel zoom factor, which the wheel handler resets to 1 whenever it would fall
        /// below 1.
        /// </summary>
        private double zoomLevel = 1;
        private Point? lastCenterPositionOnTarget;
        private Point? lastMousePositionOnTarget;

        #region Blocking determiners
        /// <summary>
        /// Starts from the array length and subtracts one per blocked entry, so {false, true,
        /// false} gives 2; a null array counts as 0.
        /// </summary>
        private int Available(bool[] Blocked)
        {
            if (Blocked == null)
                return 0;
            int N = Blocked.GetUpperBound(0) + 1;
            int A = N;
            for (int i = 0; i < N; i++)
                if (Blocked[i]) A--;
            return A;
        }

        public int AvailableRows
        {
            get
            {
                return Available(RowBlocked);
            }
        }

        public int AvailableCols
        {
            get
            {
                return Available(ColBlocked);
            }
        }

        /// <summary>
        /// A well is usable only when neither its row nor its column is blocked, so 8 rows with 2
        /// blocked and 12 columns with 1 blocked gives 6 * 11 = 66.
        /// </summary>
        public int AvailableWells
        {
            get
            {
                return AvailableRows * AvailableCols;
            }
        }
        /// <summary>
        /// Returns the first unblocked index at or after from, with a negative from clamped to 0,
        /// or -1 when none remains.
        /// </summary>
        public int First(bool[] Blocked, int from)
        {
            if (from < 0)
                from = 0;
            for (int i = from; i <= Blocked.GetUpperBound(0); i++)
                if (!Blocked[i])
                    return i;
            return -1;
        }

        /// <summary>
        /// Backward mirror of First: from is clamped to the last index and the result is -1 when
        /// nothing at or before it is unblocked.
        /// </summary>
        public int Last(bool[] Blocked, int from)
        {
            if (from > Blocked.GetUpperBound(0))
                from = Blocked.GetUpperBound(0);
            for (int i = from; i >= 0; i--)
                if (!Blocked[i])
                    return i;
            return -1;
        }

        public int FirstRowFrom(int r)
        {
            return First(RowBlocked, r);
        }

        public int FirstColFrom(int c)
        {
            return First(ColBlocked, c);
        }

        public int FirstRow
        {
            get { return First(RowBlocked, 0); }
        }

        public int FirstCol
        {
            get { return First(ColBlocked, 0); }

        }

        public int FirstWithExtraRowFrom(int r)
        {
            return First(WithExtraRowBlocked, r);
        }

        public int FirstWithExtraColFrom(int c)
        {
            return First(WithExtraColBlocked, c);
        }

        /// <summary>
        /// Counts unblocked entries from the end and returns the index of the how_many-th one;
        /// {F,T,F,F} with how_many 2 returns 2. A how_many of 0 or less returns the last unblocked
        /// index, and -1 means too few are unblocked.
        /// </summary>
        public int FromLast(bool[] Blocked, int how_many)
        {
            if (Blocked == null)
                return -1;
            for (int i = Blocked.GetUpperBound(0); i >= 0; i--)
                if (!Blocked[i])
                {
                    how_many--;
                    if (how_many < 1)
                        return i;
                }
            return -1;
        }
        #endregion

        #region Fitting
        /// <summary>
        /// Set by CheckFit from the number of distinct fitting start rows and columns and the
        /// requested block size.
        /// </summary>
        public int FittedRegionRows { get; private set; }
        public int FittedRegionCols { get; private set; }
        public int FittedRegionQty { get { return FittedRegionRows * FittedRegionCols; } }
        public int FittingRows { get; private set; }
        public int FittingCols { get; private set; }

        /// <summary>
        /// Bubbling event raised after each label click has changed and redrawn the blocked state.
        /// </summary>
        public static readonly RoutedEvent SelectorChangedEvent =
             EventManager.RegisterRoutedEvent("SelectorChanged", RoutingStrategy.Bubble,
             typeof(RoutedEventHandler), typeof(SelectorPlate));

        /// <summary>
        /// A routed event for external notification of a selection change
        /// </summary>
        public event RoutedEventHandler SelectorChanged
        {
            add { AddHandler(SelectorChangedEvent, value); }
            remove { RemoveHandler(SelectorChangedEvent, value); }
        }
        #endregion

        private void Row_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Label clickedItem = sender as Label;
            if (clickedItem == null)
                return;

            // Row labels occupy grid rows 1..Rows because grid row 0 holds the column labels,
            // hence the index row - 1.
            int row = (int)clickedItem.GetValue(Grid.RowProperty);   // 1-based row for clickable labels

            RowBlocked[row - 1] = !RowBlocked[row - 1];   // toggle row blocked flag

            // But don't allow to block all rows

            int count = 0;
            for (int i = 0; i < RowBlocked.Length; i++)
                if (!RowBlocked[i])
                    count++;
            // The click is undone if it would leave no row unblocked, so a click can never block
            // every row.
            if (count < 1)
                RowBlocked[row - 1] = false;

            RefreshBlocked(RowBlocked, ColBlocked);

            this.RaiseRoutedEvent(SelectorChangedEvent);

            e.Handled = true;
        }

        private void Column_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Label clickedItem = sender as Label;
            if (clickedItem == null)
                return;

            // Column labels occupy grid columns 1..Cols because grid column 0 holds the row
            // labels.
            int column = (int)clickedItem.GetValue(Grid.ColumnProperty);   // 1-based column for clickable labels

            ColBlocked[column - 1] = !ColBlocked[column - 1];   // toggle column blocked flag

            // But don't allow to block all columns

            int count = 0;
            for (int i = 0; i < ColBlocked.Length; i++)
                if (!ColBlocked[i])
                    count++;
            // As with rows, a click that would block every column is reverted.
            if (count < 1)
                ColBlocked[column - 1] = false;

            RefreshBlocked(RowBlocked, ColBlocked);

            this.RaiseRoutedEvent(SelectorChangedEvent);

            e.Handled = true;
        }

        /// <summary>
        /// Counts unblocked entries from StartIdx until MaxRunLength is reached or the array ends.
        /// With DontCross a blocked entry stops the scan; otherwise blocked entries are skipped and
        /// counting continues. For {F,F,T,F} from 0 with DontCross it stops at 2 with RunLength 2;
        /// without DontCross it counts 3 and runs off the end.
        /// </summary>
        private int FindRun(bool[] Blocked, int StartIdx, out int RunLength, bool DontCross,
            int MaxRunLength = int.MaxValue)
        {
            RunLength = 0;
            if (Blocked == null)
                return -1;
            int N = Blocked.GetUpperBound(0) + 1;
            int i;
            for (i = StartIdx; i < N && RunLength < MaxRunLength; i++)
            {
                if (Blocked[i])
                {
                    if (DontCross)
                        break;
                }
                else
                    RunLength++;
            }
            // Running off the end returns -1, which ends the callers' loops even though RunLength
            // still holds a valid count.
            if (i >= N)
                return -1;

            return i;
        }

        /// <summary>
        /// Find the starting indices of Blocked where at least FitLen contiguous
        /// elements are non-blocked. Return a go of these starting indices
        /// </summary>

        public List<int> FindFits(bool[] Blocked, int FitLen, bool DontCross)
        {
            List<int> Starts = new List<int>();

            int i = 0;
            while (i >= 0)
            {
                i = First(Blocked, i);
                if (i < 0)   // nothing unblocked to check
                    break;

                int RunLength;
                int j = FindRun(Blocked, i, out RunLength, DontCross, FitLen);
                // A fit ending exactly at the array end is still recorded here, even though j is
                // -1 and the loop stops after it.
                if (RunLength == FitLen)
                    Starts.Add(i);
                i = j;
            }

            return Starts;
        }

        /// <summary>
        /// Find the starting indices of Blocked where at least one contiguous
        /// elements are non-blocked. Return a go of these starting indices
        /// </summary>

        private List<int> FindRuns(bool[] Blocked, out List<int> Lengths)
        {
            List<int> Starts = new List<int>();
            Lengths = new List<int>();
            int i = 0;
            while (i >= 0)
            {
                i = First(Blocked, i);
                if (i < 0)   // nothing unblocked to check
                    break;

                int RunLength;
                int j = FindRun(Blocked, i, out RunLength, true);
                if (RunLength > 0)
                {
                    Starts.Add(i);
                    Lengths.Add(RunLength);
                }
                i = j;
            }

            return Starts;
        }

        public List<Region> Regions = new List<Region>();

        /// <summary>
        /// Set up Regions with a list of allowable upper left corners
        /// </summary>

        public int CalcRegions(bool ByRows)
        {
            List<int> ColLengths;
            List<int> ColStarts = FindRuns(ColBlocked, out ColLengths);
            List<int> RowLengths;
            List<int> RowStarts = FindRuns(RowBlocked, out RowLengths);

            Regions.Clear();
            if (ByRows)
                for (int r = 0; r < RowStarts.Count; r++)
                    for (int c = 0; c < ColStarts.Count; c++)
                        Regions.Add(new Region(RowStarts[r], ColStarts[c], RowLengths[r], ColLengths[c]));
            else
                for (int c = 0; c < ColStarts.Count; c++)
                    for (int r = 0; r < RowStarts.Count; r++)
                        Regions.Add(new Region(RowStarts[r], ColStarts[c], RowLengths[r], ColLengths[c]));

            return Regions.Count;
        }

        /// <summary>
        /// Largest block dimensions that can be used, filled in by FindMaxRowsCols.
        /// </summary>
        public int MaxRowsUsingCB;
        public int MaxColsUsingCB;

        /// <summary>
        /// With DontCross the limit is the longest unbroken run, because a block may not span
        /// blocked lines; otherwise it is the total available count. Rows {F,F,T,F,F,F} give 3 and
        /// 5 respectively.
        /// </summary>
        public void FindMaxRowsCols(bool DontCross)
        {
            if (DontCross)
            {
                List<int> Used;
                List<int> Starts = FindRuns(RowBlocked, out Used);
                MaxRowsUsingCB = 0; ;
                foreach (var blocklen in Used)
                    if (blocklen > MaxRowsUsingCB)
                        MaxRowsUsingCB = blocklen;


                Starts = FindRuns(ColBlocked, out Used);
                MaxColsUsingCB = 0;
                foreach (var blocklen in Used)
                    if (blocklen > MaxColsUsingCB)
                        MaxColsUsingCB = blocklen;

            }
            else
            {
                MaxRowsUsingCB = AvailableRows;
                MaxColsUsingCB = AvailableCols;
            }
        }

        /// <summary>
        /// True when either the rows or the columns split into more than one unbroken run; rows are
        /// checked first.
        /// </summary>
        public bool HasMultipleRegions
        {
            get
            {
                List<int> Lens;
                List<int> Rstarts = FindRuns(RowBlocked, out Lens);
                if (Rstarts.Count > 1) return true;
                List<int> Cstarts = FindRuns(ColBlocked, out Lens);
                return Cstarts.Count > 1;
            }
        }

        /// <summary>
        /// Derived from VisualPlateRoot, this flavor permits row and column blocking
        /// </summary>

        public SelectorPlate(WellPlate plate)
        {
            InitializeComponent();

            PlateGrid = PlateGridSP;
            PlateGrid.DataContext = this;

            // The label click handlers are passed in here, and the PlateType it sets up is what
            // the blocking arrays below are sized from.
            ConstructSimpleWellGrid(plate, Brushes.WhiteSmoke, Column_MouseDown, Row_MouseDown);

            // Blocking
            RowBlocked = new bool[PlateType.Rows];
            ColBlocked = new bool[PlateType.Cols];
            WithExtraRowBlocked = new bool[PlateType.Rows];
            WithExtraColBlocked = new bool[PlateType.Cols];
            Resize();

        }

        /// <summary>
        /// Also gives PlateGridSP an explicit size, which the scroll-changed handler divides by
        /// when re-anchoring a zoom.
        /// </summary>
        public void SizeToThis(double width, double height)
        {
            Utils.WriteToConsole("SelectorPlate: SizeToThis(" + width.ToString() + ", " + height.ToString());
            PlateSpaceWidth = width;
            PlateSpaceHeight = height;
            AssignGridParameters(width, height);
            Resize();
        }

        private void AssignGridParameters(double width, double height)
        {
            PlateGridSP.Width = width;
            PlateGridSP.Height = height;
        }

        /// <summary>
        /// Discards any extra blocking by copying the user's flags, so AddExtraBlocked calls, which
        /// accumulate, start again from the clicked state.
        /// </summary>
        public void ResetExtraBlocked()
        {
            for (int i = 0; i < WithExtraRowBlocked.Length; i++)
                WithExtraRowBlocked[i] = RowBlocked[i];

            for (int i = 0; i < WithExtraColBlocked.Length; i++)
                WithExtraColBlocked[i] = ColBlocked[i];
        }

        /// <summary>
        /// Extend blocked regions from specified edge
        /// Return true if not enough room at that edge to cover
        /// </summary>

        public bool AddExtraBlocked(Dock Edge, int Qty)
        {
            bool Horiz = (Edge == Dock.Left) || (Edge == Dock.Right);
            bool First = (Edge == Dock.Left) || (Edge == Dock.Top);
            bool[] Blocked = Horiz ? WithExtraColBlocked : WithExtraRowBlocked;
            int i = First ? 0 : Blocked.Length - 1;
            int end = First ? Blocked.Length - 1 : 0;
            while (Qty > 0)
            {
                // Stops once the scan passes the far edge; any Qty left over is reported as a true
                // result.
                if (First && i > end || !First && i < end)
                    break;

                if (!Blocked[i])
                {
                    Blocked[i] = true;
                    Qty--;
                }
                i += First ? 1 : -1;
            }

            return Qty > 0;
        }

        /// <summary>
        /// Find number of regions where dispense can fit
        /// Delivers list of upper-left indices in FitCoords
        /// If ByRows, regions are ordered by row
        /// </summary>

        public int CheckFit(int rows, int cols, bool DontCross, bool ByRows, bool UseExtraBlocked = false)
        {
            this.FittingCols = cols;
            this.FittingRows = rows;

            List<int> StartCols = FindFits(UseExtraBlocked ? WithExtraColBlocked : ColBlocked, cols, DontCross);
            List<int> StartRows = FindFits(UseExtraBlocked ? WithExtraRowBlocked : RowBlocked, rows, DontCross);

            this.FittedRegionCols = StartCols.Count;
            this.FittedRegionRows = StartRows.Count;

            FitCoords.Clear();
            RegionCoords.Clear();

            if (ByRows)
            {
                for (int rRow = 0; rRow < StartRows.Count; rRow++)     // region row count
                {
                    int r = StartRows[rRow];
                    for (int rCol = 0; rCol < StartCols.Count; rCol++)     // region col count
                    {
                        int c = StartCols[rCol];
                        FitCoords.Add(new Coord(r, c));
                        RegionCoords.Add(new Coord(rRow, rCol));
                    }
                }
            }
            else
            {
                for (int rCol = 0; rCol < StartCols.Count; rCol++)     // region col count
                {
                    int c = StartCols[rCol];
                    for (int rRow = 0; rRow < StartRows.Count; rRow++)     // region row count
                    {
                        int r = StartRows[rRow];
                        FitCoords.Add(new Coord(r, c));
                        RegionCoords.Add(new Coord(rRow, rCol));
                    }
                }
            }
            // Equals FittedRegionQty, since every start row is paired with every start column.
            return FitCoords.Count;
        }

        public List<Coord> FitCoords = new List<Coord>();
        public List<Coord> RegionCoords = new List<Coord>();

        /// <summary>
        /// Return a go of all available wells on the plate, indices 0-based
        /// If ByRows, wells are ordered by row else by column
        /// </summary>
 
        public List<Coord> AllAvailableWells(bool ByRows)
        {
            List<Coord> Coords = new List<Coord>();

            // Find major/minor

            int bigNum, smallNum;
            bool[] BigBlocked;
            bool[] SmallBlocked;

            if (ByRows)
            {
                bigNum = PlateType.Cols;
                smallNum = PlateType.Rows;
                BigBlocked = ColBlocked;
                SmallBlocked = RowBlocked;
            }
            else
            {
                bigNum = PlateType.Rows;
                smallNum = PlateType.Cols;
                BigBlocked = RowBlocked;
                SmallBlocked = ColBlocked;
            }

            // Iterate

            for (int i = 0; i < smallNum; i++)
            {
                for (int j = 0; j < bigNum; j++)
                    if (!BigBlocked[j] && !SmallBlocked[i])
                        Coords.Add(ByRows ? new Coord(i, j) : new Coord(j, i));
            }
            return Coords;
        }

        /// <summary>
        /// Blocked rows and columns are listed by their 0-based indices, followed by the available
        /// dimensions.
        /// </summary>
        public string InfoString()
        {
            string S = this.PlateType.FullName + "  " + Utils.RC(PlateType.Rows, PlateType.Cols) + "\n";
            S += "Blocked  rows:";
            for (int row = 0; row <= RowBlocked.GetUpperBound(0); row++)
                if (RowBlocked[row]) S = S + " " + row.ToString();

            S += "  cols:";
            for (int col = 0; col <= ColBlocked.GetUpperBound(0); col++)
                if (ColBlocked[col]) S = S + " " + col.ToString();
            S += "  --> " + Utils.RC(AvailableRows, AvailableCols);

            return S;
        }

        private void PlateGridSP_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only plates above 384 wells zoom; each wheel notch multiplies or divides both the
            // transform scale and zoomLevel by 1.05.
            if (this.PlateType.WellQty > 384)
                {
                // Saved before the transform changes so that OnScrollViewerScrollChanged can keep
                // this grid point under the mouse.
                this.lastMousePositionOnTarget = Mouse.GetPosition(PlateGridSP);

                bool isZooming = false;
                Point p = e.GetPosition(this.PlateGridSV);

                if (e.Delta > 0)
                {
                    this.zoomLevel *= 1.05;
                    this.PlateGridSP.LayoutTransform = new ScaleTransform(this.PlateGridSP.LayoutTransform.Value.M11 * 1.05, this.PlateGridSP.LayoutTransform.Value.M22 * 1.05);
                    isZooming = true;
                }
                else
                {
                    this.zoomLevel /= 1.05;
                    if (this.zoomLevel >= 1.00)
                    {
                        this.PlateGridSP.LayoutTransform = new ScaleTransform(this.PlateGridSP.LayoutTransform.Value.M11 / 1.05, this.PlateGridSP.LayoutTransform.Value.M22 / 1.05);
                        isZooming = true;
                    }
                    else
                    {
                        // Zooming out past 1 clamps the level to 1, hides the scrollbars and
                        // scrolls back to the origin.
                        this.zoomLevel = 1.0;

                        this.PlateGridSV.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
                        this.PlateGridSV.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
                        this.PlateGridSV.ScrollToHorizontalOffset(0);
                        this.PlateGridSV.ScrollToVerticalOffset(0);

                        isZooming = false;
                    }
                }

                if (isZooming)
                {
                    this.PlateGridSV.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
                    this.PlateGridSV.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;

                    // Offset that keeps the point p in place at the new scale: with p.X of 100 and
                    // a zoomLevel of 1.1025 after two notches in, targetX is 10.25.
                    double targetX = p.X * this.zoomLevel - p.X;
                    double targetY = p.Y * this.zoomLevel - p.Y;

                    this.PlateGridSV.ScrollToHorizontalOffset(targetX);
                    this.PlateGridSV.ScrollToVerticalOffset(targetY);
                }
            }
                    // The wheel event is marked handled even for smaller plates, so it stops
                    // routing here.
                    e.Handled = true;
        }

        private void OnScrollViewerScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Acts only when the content extent changes, as it does after a zoom, and ignores
            // plain scrolling.
            if (e.ExtentHeightChange != 0 || e.ExtentWidthChange != 0)
            {
                Point? targetBefore = null;
                Point? targetNow = null;

                if (!this.lastMousePositionOnTarget.HasValue)
                {
                    if (this.lastCenterPositionOnTarget.HasValue)
                    {
                        var centerOfViewport = new Point(this.PlateGridSV.ViewportWidth / 2, this.PlateGridSV.ViewportHeight / 2);
                        Point centerOfTargetNow = this.PlateGridSV.TranslatePoint(centerOfViewport, this.PlateGridSP);

                        targetBefore = this.lastCenterPositionOnTarget;
                        targetNow = centerOfTargetNow;
                    }
                }
                else
                {
                    targetBefore = this.lastMousePositionOnTarget;
                    targetNow = Mouse.GetPosition(this.PlateGridSP);

                    // The mouse anchor is consumed so that it re-anchors only the first extent
                    // change after a wheel step.
                    this.lastMousePositionOnTarget = null;
                }

                if (targetBefore.HasValue)
                {
                    double dXInTargetPixels = targetNow.Value.X - targetBefore.Value.X;
                    double dYInTargetPixels = targetNow.Value.Y - targetBefore.Value.Y;

                    // Converts the anchor's drift in grid units into scroll-extent pixels; the
                    // offsets then move opposite to the drift to bring the anchor back.
                    double multiplicatorX = e.ExtentWidth / this.PlateGridSP.Width;
                    double multiplicatorY = e.ExtentHeight / this.PlateGridSP.Height;

                    double newOffsetX = this.PlateGridSV.HorizontalOffset - dXInTargetPixels * multiplicatorX;
                    double newOffsetY = this.PlateGridSV.VerticalOffset - dYInTargetPixels * multiplicatorY;

                    // If the grid has no explicit Width or Height, that value is NaN, so the ratio
                    // and new offset are NaN and no scroll is made.
                    if (double.IsNaN(newOffsetX) || double.IsNaN(newOffsetY))
                    {
                        return;
                    }

                    this.PlateGridSV.ScrollToHorizontalOffset(newOffsetX);
                    this.PlateGridSV.ScrollToVerticalOffset(newOffsetY);
                }
            }
        }
    }
}
