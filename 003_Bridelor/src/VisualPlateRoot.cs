/*
 * Base user control for well-plate displays: it fills a Grid with header labels and wells, then
 * sizes that grid to fit a given space while keeping the plate type's aspect ratio. The
 * constructor records which derived kind the instance is, and Resize uses that to choose between
 * the VisualWells array and the plain Wells rectangles. ConstructSimpleWellGrid puts the column
 * labels, row labels and one white rectangle per well into PlateGrid. Resize then works out a
 * scale from PlateSpaceWidth and PlateSpaceHeight and rebuilds every row and column definition and
 * well size. PlateGrid must be assigned before either method runs, and PlateType and the matching
 * well array must be set before Resize.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System;

using log4net;
using log4net.Repository.Hierarchy;
using log4net.Core;
using Microsoft.Win32;
using log4net.Util;
using System.Windows.Automation.Text;
using System.Windows.Threading;
using System.Diagnostics.Eventing.Reader;

namespace Bridelor
{
    public class VisualPlateRoot : UserControl
    {
        protected static ILog logger = LogManager.GetLogger("Debug");

        /// <summary>
        /// These flags are set once in the constructor from the runtime type. IsVisualPlate decides
        /// which well array Resize reads.
        /// </summary>
        protected bool IsSelectorPlate = false;
        protected bool IsLayoutPlate = false;
        protected bool IsDispensePlate = false;
        protected bool IsVisualPlate = false;

        public WellPlate PlateType = null;

        public const double WidthHeightRatio = 450.0 / 300.0;

        /// <summary>
        /// Height of one title or action bar strip. Resize subtracts one InfoHeight from the
        /// available height before fitting, then adds one InfoHeight per visible bar to the
        /// control's Height.
        /// </summary>
        public double InfoHeight = 32;
        /// <summary>
        /// Space offered by the caller. Resize does nothing while either value is below 1.
        /// </summary>
        public double PlateSpaceWidth = 0;
        public double PlateSpaceHeight = 0;

        public Grid PlateGrid = null;
        protected Grid TitleBar = null;         // only for selector and layout plates
        protected DockPanel ActionBar = null;   // only for selector plate
        protected FrameworkElement Shadow = null;
        protected FrameworkElement ButtonBar = null;

        public VisualWell[,] VisualWells = null;   // Used only by visual plates
        public Rectangle[,] Wells = null;   // Used only by simple plates (Selector, Layout)

        public VisualPlate[] SubPlates = null;

        public static readonly DependencyProperty WellMarginProperty = DependencyProperty.Register(
            "WellMargin", typeof(Thickness), typeof(VisualPlateRoot), null);
        public Thickness WellMargin
        {
            get { return (Thickness)GetValue(WellMarginProperty); }
            set { SetValue(WellMarginProperty, value); }
        }

        public static readonly DependencyProperty OutlineThicknessProperty = DependencyProperty.Register(
            "OutlineThickness", typeof(double), typeof(VisualPlateRoot), null);
        public double OutlineThickness
        {
            get { return (double)GetValue(OutlineThicknessProperty); }
            set { SetValue(OutlineThicknessProperty, value); }
        }

        public static readonly DependencyProperty OutlineMarginProperty = DependencyProperty.Register(
            "OutlineMargin", typeof(Thickness), typeof(VisualPlateRoot), null);
        public Thickness OutlineMargin
        {
            get { return (Thickness)GetValue(OutlineMarginProperty); }
            set { SetValue(OutlineMarginProperty, value); }
        }

        /// <summary>
        /// These are filled by Resize from PlateType dimensions times PlateScale, and they stay
        /// zero until the first Resize that gets past the size guard.
        /// </summary>
        public double WellWidth_Scaled = 0;
        public double WellHeight_Scaled = 0;
        public double RowPitch_Scaled = 0;
        public double ColPitch_Scaled = 0;
        public double RowLabelWidth = 0;
        public double ColumnLabelHeight = 0;
        protected double OffLabelSize = 0;
        protected double LeftPad = 0;
        /// <summary>
        /// Pixels per plate-type length unit, computed as newWidth / PlateType.PlateWidth.
        /// </summary>
        protected double PlateScale = 0;

        /// <summary>
        /// Looked up in application resources when the type is initialized. The "as" cast leaves
        /// the field null if a resource is missing or is not a SolidColorBrush.
        /// </summary>
        public static SolidColorBrush PlateNormalBG = Globals.ThisApp.FindResource("NotGrayPlateNormalBGBrush") as SolidColorBrush;
        public static SolidColorBrush NormalBG = Globals.ThisApp.FindResource("PlateNormalBGBrush") as SolidColorBrush;
        public static SolidColorBrush SelectedBG = Globals.ThisApp.FindResource("PlateSelectedBGBrush") as SolidColorBrush;
        protected static SolidColorBrush NormalShadow = Globals.ThisApp.FindResource("PlateNormalShadowBrush") as SolidColorBrush; 
        protected static SolidColorBrush SelectedShadow = Globals.ThisApp.FindResource("PlateSelectedShadowBrush") as SolidColorBrush;
        protected static SolidColorBrush PlateNumberBrush = Brushes.Black;

        /// <summary>
        /// Static initializers run in textual order, so PlateNormalBG is already loaded when it
        /// becomes this property's default. The owner type registered here is VisualPlate.
        /// </summary>
        public static readonly DependencyProperty PlateBackgroundBrushProperty = DependencyProperty.Register("PlateBackgroundBrush", 
            typeof(Brush), typeof(VisualPlate), new PropertyMetadata(PlateNormalBG));
        public Brush PlateBackgroundBrush
        {
            get { return (Brush)GetValue(PlateBackgroundBrushProperty); }
            set { SetValue(PlateBackgroundBrushProperty, value); }
        }

        public VisualPlateRoot()
        {
            // "is" tests the runtime type, so an instance of a class derived from one of these
            // types also sets that type's flag.
            IsSelectorPlate = (this is SelectorPlate);
            IsLayoutPlate = (this is LayoutPlate);
            IsDispensePlate = (this is DispensePlate);
            IsVisualPlate = (this is VisualPlate);
        }

        /// <summary>
        /// Simple Wellgrid (no visual wells created yet) is constructed here. 
        /// </summary>
        public void ConstructSimpleWellGrid(WellPlate PlateType, Brush BackgroundBrush, MouseButtonEventHandler ColumnEventHandler = null,
            MouseButtonEventHandler RowEventHandler = null, int PlateIdx = -1)
        {
            // The parameter shadows the field, hence "this". Resize and RefreshBlocked later read
            // the stored plate type.
            this.PlateType = PlateType;

            // Column headers go in grid row 0 at columns 1..Cols, leaving cell (0,0) as the
            // corner. Their text is 1-based, so i = 0 shows "1".
            for (int i = 0; i < PlateType.Cols; i++)
            {
                Label Column = VisualPlate.CreateHeaderLBL("Col_", (i + 1).ToString(), false, true);
                Column.SetValue(Grid.RowProperty, 0);
                Column.SetValue(Grid.ColumnProperty, i + 1);

                if (ColumnEventHandler != null) 
                {
                    Column.MouseDown += new MouseButtonEventHandler(ColumnEventHandler);
                }
                PlateGrid.Children.Add(Column);
            }

            for (int i = 0; i < PlateType.Rows; i++)
            {
                // Row headers go in column 0 at rows 1..Rows, with their text taken from
                // Utils.RowLetters(i).
                Label Row = VisualPlate.CreateHeaderLBL("Row_", Utils.RowLetters(i), true, false);
                Row.SetValue(Grid.RowProperty, i + 1);
                Row.SetValue(Grid.ColumnProperty, 0);

                if (RowEventHandler != null)
                {
                    Row.MouseDown += new MouseButtonEventHandler(RowEventHandler);
                }
                PlateGrid.Children.Add(Row);
            }

            // The default PlateIdx of -1 shows no number. An index of 0 shows "1" in the corner
            // cell. _MakeWellGrid has already added the grid to PlateGrid, so no Add is needed
            // here.
            if (PlateIdx >= 0)
            {
                Grid NumberGrid = _MakeWellGrid((PlateIdx + 1).ToString(), true);
                NumberGrid.SetValue(Grid.RowProperty, 0);
                NumberGrid.SetValue(Grid.ColumnProperty, 0);
            }

            // Each well sits one row and one column past the headers, so Wells[Row, Col] occupies
            // grid cell (Row + 1, Col + 1).
            Wells = new Rectangle[PlateType.Rows, PlateType.Cols];
            for (int Row = 0; Row < PlateType.Rows; Row++)
            {
                for (int Col = 0; Col < PlateType.Cols; Col++)
                {
                    Rectangle rect;
                    Wells[Row, Col] = rect = new Rectangle();
                    rect.Fill = Brushes.White;
                    rect.SetValue(Grid.RowProperty, Row + 1);
                    rect.SetValue(Grid.ColumnProperty, Col + 1);
                    PlateGrid.Children.Add(rect);
                }
            }
        }

        // _MakeWellGrid
        // MouseHandler may be null
        private Grid _MakeWellGrid(string Text, bool IsPlateNumber = false, MouseButtonEventHandler MouseHandler = null, bool IsRowLabel = false, bool IsColumnLabel = false)
        {
            // A Transparent background, unlike a null one, lets the whole cell receive hit tests,
            // so MouseDown fires anywhere in it and not only on the text.
            Grid wg = new Grid();
            wg.Background = Brushes.Transparent;

            if (MouseHandler != null)
            {
                wg.MouseDown += new MouseButtonEventHandler(MouseHandler);
            }

            // The Viewbox scales the TextBlock to whatever size the grid cell gives it.
            Viewbox viewbox = new Viewbox();

            TextBlock text = new TextBlock();
            text.Text = Text;

            // If both label flags are passed, the row-label layout wins.
            if (IsRowLabel)
            {
                text.VerticalAlignment = VerticalAlignment.Center;
                text.Name = "RowLabel";
                text.HorizontalAlignment = HorizontalAlignment.Right;
                wg.VerticalAlignment = VerticalAlignment.Top;
            }
            else if (IsColumnLabel)
            {
                text.VerticalAlignment = VerticalAlignment.Bottom;
                text.Name = "ColLabel";
                text.HorizontalAlignment = HorizontalAlignment.Center;
                wg.HorizontalAlignment = HorizontalAlignment.Left;
            }
            else
            {
                text.VerticalAlignment = VerticalAlignment.Center;
            }

            // A plate number gets tighter margins and PlateNumberBrush. Other text gets a wider
            // 6/4 padding.
            if (IsPlateNumber)
            {
                viewbox.Margin = new Thickness(2.0);
                text.Margin = new Thickness(2.0);
                text.Foreground = PlateNumberBrush;
            }
            else
            {
                text.Margin = new Thickness(6, 4, 6, 4);

            }

            viewbox.Child = text;
            wg.Children.Add(viewbox);

            // The element is added to PlateGrid here, so callers only need to set its grid row and
            // column.
            PlateGrid.Children.Add(wg);

            return wg;
        }

        public void Resize()
        {
            double w = PlateSpaceWidth;
            double h = PlateSpaceHeight;

            // Skips layout while no usable space has been given, for example before the first
            // measurement.
            if (w < 1.0 || h < 1.0)
            {
                return;
            }

            // Each plate kind fills only one of the two well arrays, so the choice must match
            // IsVisualPlate.
            int rowCount = 0;
            int colCount = 0;
            if (IsVisualPlate)
            {
                rowCount = VisualWells.GetLength(0);
                colCount = VisualWells.GetLength(1);
            }
            else
            {
                rowCount = Wells.GetLength(0);
                colCount = Wells.GetLength(1);
            }

            bool hasTitleBar = (TitleBar != null && TitleBar.Visibility == Visibility.Visible);
            bool hasActionBar = (ActionBar != null && ActionBar.Visibility == Visibility.Visible);

            // Extra height for visible bars, truncated to int. With InfoHeight 32 and both bars
            // visible this gives 64.
            int x = ((hasTitleBar ? (int)InfoHeight : 0) + (hasActionBar ? (int)InfoHeight : 0));

            double newWidth, newHeight;
            // Fits the ratio into the space. Example: w = 600, h = 432, ratio 1.5 gives candHeight
            // 400; 600/400 is not above 1.5, so the result is width-limited at 600 × 400. With w =
            // 900, 900/400 = 2.25 exceeds the ratio, so it becomes height-limited at 400 high and
            // 600 wide.
            double candWidth = w;
            double candHeight = h - InfoHeight;
            if (candWidth / candHeight > PlateType.WidthHeightRatio)
            {
                newHeight = candHeight;
                newWidth = newHeight * PlateType.WidthHeightRatio;
            }
            else
            {
                newWidth = candWidth;
                newHeight = newWidth / PlateType.WidthHeightRatio;
            }
            Width = newWidth;
            Height = newHeight + x;

            // For example, newWidth 600 with a PlateWidth of 120 gives a scale of 5.
            PlateScale = newWidth / PlateType.PlateWidth;

            // The label bands span from the plate edge to A1's near edge: A1's center offset minus
            // half a well, then scaled.
            ColumnLabelHeight = (PlateType.Abs_A1OffsetY - PlateType.WellHeight / 2) * PlateScale;
            RowLabelWidth = (PlateType.Abs_A1OffsetX - PlateType.WellWidth / 2) * PlateScale;

            WellWidth_Scaled = (PlateType.WellWidth * PlateScale);
            WellHeight_Scaled = (PlateType.WellHeight * PlateScale);
            ColPitch_Scaled = (PlateType.ColPitch * PlateScale);
            RowPitch_Scaled = (PlateType.RowPitch * PlateScale);

            PlateGrid.Margin = new Thickness(PlateType.ExtraOffsetX, PlateType.ExtraOffsetY, 0, 0);

            // Row defs
            PlateGrid.RowDefinitions.Clear();

            double used_height = 0.0;

            AddRowDef(ColumnLabelHeight);
            used_height += ColumnLabelHeight;

            double menu_height = 0.0;
            double max_actual_width = 0.0;

            // Each font size is half the row pitch, capped at 90% of its label band. Both sizes
            // then take the smaller of the two, so row and column labels match.
            double col_font = Math.Min(RowPitch_Scaled / 2.0, ColumnLabelHeight * 0.9);
            double row_font = Math.Min(RowPitch_Scaled / 2.0, RowLabelWidth * 0.9);
            col_font = row_font = Math.Min(row_font, col_font);

            // Header labels are found by their grid position and type name. Wells sit at row ≥ 1
            // and column ≥ 1, so they match neither branch. The corner number is a Grid, not a
            // Label, so it is skipped too.
            foreach (UIElement ui in PlateGrid.Children)
            {
                if (Grid.GetRow(ui) == 0 && Grid.GetColumn(ui) > 0)
                {
                    string str = ui.ToString();
                    if (str.StartsWith("System.Windows.Controls.Label"))
                    {
                        Label label = ui as Label;
                        menu_height = Math.Max(label.ActualHeight, menu_height);
                        label.Width = ColPitch_Scaled;
                        label.Height = ColumnLabelHeight;
                        label.FontSize = col_font;
                    }
                }
                else if (Grid.GetColumn(ui) == 0 && Grid.GetRow(ui) > 0)
                {
                    string str = ui.ToString();
                    if (str.StartsWith("System.Windows.Controls.Label"))
                    {
                        Label treatmentLabel = ui as Label;
                        max_actual_width = Math.Max(treatmentLabel.ActualWidth, max_actual_width);
                        treatmentLabel.Width = RowLabelWidth;
                        treatmentLabel.Height = RowPitch_Scaled;
                        treatmentLabel.FontSize = row_font;
                    }
                }
            }//  end foreach
            // One row is added per well row. A final filler row then takes the rest, so the row
            // heights sum to newHeight.
            for (int row = 0; row < rowCount; row++)
            {
                AddRowDef(RowPitch_Scaled);
                used_height += RowPitch_Scaled;
            }

            AddRowDef(newHeight - used_height);   // End of Rows

            // Col defs
            PlateGrid.ColumnDefinitions.Clear();

            double used_width = 0.0;
            AddColDef(RowLabelWidth);
            used_width += RowLabelWidth;

            // Columns are built the same way: a label column, one column per well pitch, then a
            // filler column.
            for (int col = 0; col < colCount; col++)
            {
                AddColDef(ColPitch_Scaled);
                used_width += ColPitch_Scaled;
            }

            AddColDef(newWidth - used_width);     // End of Cols

            Utils.AdjustShadow(Shadow, newHeight);

            // Example: a 0.75 margin gives an outline thickness of 3.75 and a margin of -1.875 on
            // each side, which centers the outline on the well edge.
            double wt = 0.75;
            WellMargin = new Thickness(wt, wt, wt, wt);
            OutlineThickness = wt * 5.0;
            double margoff = OutlineThickness / 2.0;
            OutlineMargin = new Thickness(-margoff, -margoff, -margoff, -margoff);

            // Visual wells size themselves through UpdateDimensions. Simple rectangles are pinned
            // to the top-left of their cell so that WellMargin places them.
            if (IsVisualPlate)
            {
                foreach (VisualWell well in VisualWells)
                {
                    well.UpdateDimensions(WellWidth_Scaled, WellHeight_Scaled, ColPitch_Scaled, RowPitch_Scaled, WellMargin, OutlineThickness, OutlineMargin);
                }
            }
            else
            {
                foreach (Rectangle well in Wells)
                {
                    well.Margin = WellMargin;
                    well.Width = WellWidth_Scaled;
                    well.Height = WellHeight_Scaled;
                    well.VerticalAlignment = VerticalAlignment.Top;
                    well.HorizontalAlignment = HorizontalAlignment.Left;
                }
            }
        }

        private void AddRowDef(double h)
        {
            RowDefinition rd = new RowDefinition();
            rd.Height = new GridLength(h);
            PlateGrid.RowDefinitions.Add(rd);
        }

        private void AddColDef(double w)
        {
            ColumnDefinition cd = new ColumnDefinition();
            cd.Width = new GridLength(w);
            PlateGrid.ColumnDefinitions.Add(cd);
        }

        public void RefreshBlocked(bool[] RowBlocked, bool[] ColBlocked)
        {
            // Works only on the simple Wells array, and both flag arrays must be at least Rows and
            // Cols long. A well turns black if its row or its column is blocked, and WhiteSmoke
            // otherwise, replacing the initial white fill.
            for (int rw = 0; rw < PlateType.Rows; rw++)
            {
                for (int cl = 0; cl < PlateType.Cols; cl++)
                {
                    Wells[rw, cl].Fill = ((RowBlocked[rw] || ColBlocked[cl]) ? Brushes.Black : Brushes.WhiteSmoke);
                }
            }

        }

        public bool IsCustomPlate()
        {
            // True for CustomWellPlate and any type derived from it. False when PlateType is null,
            // because "is" on null yields false.
            if (PlateType is CustomWellPlate)
            {
                return true;
            }
            return false;
        }

        public bool IsSubPlate()
        {
            // Short-circuiting means PlateType.IsSubPlate is read only for custom plates, so a
            // null PlateType is never dereferenced here.
            if (IsCustomPlate() && PlateType.IsSubPlate)
            {
                return true;
            }
            return false;
        }

    }//   VisualPlateRoot
}
