/*
 * Builds a paginated WPF fixed document for a report and hands it to an XPS document writer.
 * PromptAndInitializeReport gets the writer and page size, and SetHeaderInfo starts the first
 * page. The text, gap and table methods then stack elements down the current page's canvas. Each
 * element is measured by forcing layout and is moved to a fresh page when it no longer fits.
 * Tables follow a fixed call order: column and style definitions, TableBegin, then RowBegin, cells
 * and RowEnd for each row, then TableEnd. All state is static, so one report is built at a time,
 * and PrintDocument writes the pages at the end.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Printing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using log4net.Appender;

using log4net;

namespace Bridelor
{
    public static class XPS
    {
        private static log4net.ILog logger = LogManager.GetLogger("Debug");
        /// <summary>
        /// Resource-key suffixes indexed by the integer value of a FontSizes member. The key is
        /// "S.FontSize" plus the suffix, so the enum order must match this array.
        /// </summary>
        private static string[] FontSizeStrings = new string[] { "", "Small", "Large", "XL", "2XL", "3XL" };

        // Private items

        private static PrintDocumentImageableArea pdia;
        /// <summary>
        /// Obtained in PromptAndInitializeReport and used only by PrintDocument. pdia receives the
        /// page's imageable area from the same call.
        /// </summary>
        private static XpsDocumentWriter xdw;

        /// <summary>
        /// WPF device-independent units, 96 per inch. Every inch value here is multiplied by this.
        /// </summary>
        public const double UNITS_PER_INCH = 96.0; // see https://docs.microsoft.com/en-us/dotnet/framework/wpf/graphics-multimedia/wpf-units

        private const double HEADER_GAP_INCHES = 0.2;
        private const double TABLE_GAP_INCHES = 0.5;

        private const double HEADER_LINE_THICKNESS = 0.02;

        private const double TABLE_DIVIDER_THICKNESS = 0.01;

        /// <summary>
        /// Scale for a bitmap's width and height in AddGraphicRowData, drawing images at 70% of
        /// their size.
        /// </summary>
        private const double UNITS_PER_GRAPHIC_UNIT = 0.7;

        private static string HeaderName = "";
        private static string HeaderDateTime = "";

        public static double PageHeight;
        public static double PageWidth;

        /// <summary>
        /// Pages in order. PageCanvas holds each page's canvas at the same index.
        /// </summary>
        public static List<FixedPage> Pages = new List<FixedPage>();
        private static List<Canvas> PageCanvas = new List<Canvas>();
        public static int PageCount { get { return Pages.Count; } }

        // Style indices the report code names; the styles are defined by Reports
        public enum Style
        {
            Percent = 7,        // Reports' PERCENT_STYLE
        }


        /// <summary>
        /// Resolved form of a DefineStyle entry. Background and Foreground stay null for colors
        /// that need no brush, and the cell code tests for null to skip them.
        /// </summary>
        private class TableStyle
        {
            public System.Windows.TextAlignment HAlignment;
            public Reports.StyleVAlign VAlignment;
            public SolidColorBrush Background;
            public SolidColorBrush Foreground;

            public bool Bold;
            public bool Wrap;

            public TableStyle(Reports.StyleHAlign HAlignment, Reports.StyleVAlign VAlignment,
                System.Windows.Media.Color Background, System.Windows.Media.Color Foreground,
                bool Bold, bool Wrap)
            {
                this.HAlignment = Convert(HAlignment);
                this.VAlignment = VAlignment;
                // Transparent and white backgrounds get no brush, so no background rectangle is
                // drawn for those cells.
                if (Background != Colors.Transparent && Background != Colors.White)
                    this.Background = new System.Windows.Media.SolidColorBrush(Background);
                if (Foreground != Colors.Transparent)
                    this.Foreground = new System.Windows.Media.SolidColorBrush(Foreground);
                this.Bold = Bold;
                this.Wrap = Wrap;
            }
        }

        /// <summary>
        /// Any value other than Left or Right becomes Center.
        /// </summary>
        private static TextAlignment Convert(Reports.StyleHAlign HAlignment)
        {
            switch (HAlignment)
            {
                case Reports.StyleHAlign.Left:
                    return TextAlignment.Left;
                case Reports.StyleHAlign.Right:
                    return TextAlignment.Right;
                default:
                    return TextAlignment.Center;
            }
        }


        // Method that initializes the printing system
        public static bool PromptAndInitializeReport(string ReportName)
        {
            // CreateXpsDocumentWriter shows the print dialog and fills pdia. A null writer means
            // no printer was chosen, and this is reported by returning true.
            pdia = null;
            ReportName += ".xps";
            xdw = PrintQueue.CreateXpsDocumentWriter(ReportName, ref pdia);
            if (xdw == null)
                return true;

            PageHeight = pdia.MediaSizeHeight;
            PageWidth = pdia.MediaSizeWidth;

            // The layout is inset half an inch (48 units) on every side. For example, a Letter
            // page of 816 x 1056 units leaves 720 x 960.
            LayoutTopOffset = LayoutLeftOffset = 48.0; // usable starts 1/2" in
            LayoutHeight = PageHeight - UNITS_PER_INCH; // 1/2" less top, down 48 - bottom, 0.5 inch
            LayoutWidth = PageWidth - UNITS_PER_INCH;

            Pages.Clear();
            PageCanvas.Clear();

            return false;
        }

        public static void SetHeaderInfo(string ProtocolName, string DateTime)
        {
            HeaderName = ProtocolName;
            HeaderDateTime = DateTime;

            // Content is placed on CurrentPage and CurrentCanvas, which stay null until a page
            // exists. Later calls only change the header text that new pages use.
            if (PageCount < 1)
                NewPage();
        }

        private static double LayoutTopOffset;
        private static double LayoutLeftOffset;
        private static double LayoutHeight;
        private static double LayoutWidth;

        /// <summary>
        /// Places the header at the layout origin, lays out the page to learn the header's height,
        /// and starts the body 0.2 inch (19.2 units) below it.
        /// </summary>
        private static void NewPage(int PageNumberAsDisplayed, out FixedPage NewPage, out Canvas NewCanvas)
        {
            NewPage = new FixedPage();
            NewPage.Width = PageWidth;
            NewPage.Height = PageHeight;
            // PageSize and PageRect are shared with every later Arrange call on the current page.
            PageSize = new Size(PageWidth, PageHeight);
            PageRect = new Rect(PageSize);
            NewPage.Measure(PageSize);

            NewCanvas = new Canvas();
            NewPage.Children.Add(NewCanvas);
            FrameworkElement fe = MakeHeader(PageNumberAsDisplayed);
            fe.Width = LayoutWidth;
            Canvas.SetLeft(fe, LayoutLeftOffset);
            Canvas.SetTop(fe, LayoutTopOffset);
            NewCanvas.Children.Add(fe);
            // Layout is forced because the header's ActualHeight is zero until layout has run.
            NewPage.Arrange(PageRect);
            NewPage.UpdateLayout();

            BodyLeftOffset = LayoutLeftOffset;
            BodyWidth = LayoutWidth;
            // For example, a 60-unit header gives h = 79.2, so the body starts at 127.2 and is
            // 79.2 units shorter than the layout.
            double h = fe.ActualHeight + HEADER_GAP_INCHES * UNITS_PER_INCH;
            BodyTopOffset = LayoutTopOffset + h;
            BodyHeight = LayoutHeight - h;
        }



        private static FrameworkElement MakeHeader(int PageNumberAsDisplayed)
        {
            // The bold name and the right-aligned page number share row 0 and the date sits in row
            // 1. A thin gray rule, with a top margin equal to its thickness, is added after them.
            AutoGrid ag = new AutoGrid();
            ag.Rows = 3;
            TextBlock tb = MakeTextBlock(HeaderName, FontSizes.Large, true, true);
            ag.Children.Add(tb);
            tb = MakeTextBlock(HeaderDateTime, FontSizes.Normal, false, true);
            Grid.SetRow(tb, 1);
            ag.Children.Add(tb);
            tb = MakeTextBlock(UILocalization.GetStringWithParameter("S.Report.PageN", PageNumberAsDisplayed), FontSizes.Normal, false, true);
            tb.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            ag.Children.Add(tb);
            System.Windows.Shapes.Rectangle r = new System.Windows.Shapes.Rectangle();
            double tt = HEADER_LINE_THICKNESS * UNITS_PER_INCH;
            r.Height = tt;
            r.Margin = new Thickness(0, tt, 0, 0);
            r.Fill = System.Windows.Media.Brushes.Gray;
            Grid.SetRow(r, 3);
            ag.Children.Add(r);
            return ag;
        }


        private static TextBlock MakeTextBlock(string Text, FontSizes Size = FontSizes.Normal, bool Bold = false, bool Dim = false)
        {
            TextBlock tb = new TextBlock();
            tb.Text = Text;
            // Font family and size are dynamic resource references, resolved from application
            // resources when the page is laid out.
            tb.SetResourceReference(TextBlock.FontFamilyProperty, "S.FontFamily");
            tb.SetResourceReference(TextBlock.FontSizeProperty, "S.FontSize" + XPS.FontSizeStrings[(int)Size]);
            tb.TextWrapping = TextWrapping.Wrap;
            if (Bold)
                tb.FontWeight = FontWeights.Bold;
            if (Dim)
                tb.Foreground = System.Windows.Media.Brushes.Gray;
            return tb;
        }

        private static Size PageSize;
        private static Rect PageRect;
        private static FixedPage CurrentPage;


        private static double BodyTopOffset;
        private static double BodyLeftOffset;


        private static double BodyHeight;
        private static double BodyWidth;

        private static double LineOffset;
        private static Canvas CurrentCanvas;
        private static double BodyHeightRemaining;

        private static void AddToReportBody(FrameworkElement fe, double LeftInches = 0, bool NoRecurse = false)
        {
            // Places the element at the current line, with LeftInches indenting from the body's
            // left edge.
            Canvas.SetLeft(fe, BodyLeftOffset + LeftInches * UNITS_PER_INCH);
            Canvas.SetTop(fe, BodyTopOffset + LineOffset);
            CurrentCanvas.Children.Add(fe);

            // Layout is forced so that ActualHeight is real before deciding whether the element
            // fits.
            CurrentPage.Arrange(PageRect);
            CurrentPage.UpdateLayout();

            double h = fe.ActualHeight;
            // On overflow the element is taken off this page and retried once on a fresh page. If
            // it still does not fit, a warning is logged and the element is left out.
            if (IncrementLineOffset(h))
            {
                CurrentCanvas.Children.Remove(fe);
                if (NoRecurse)
                {
                    logger.Warn("Content does not fit on report page");
                    return;
                }

                NewPage();

                AddToReportBody(fe, LeftInches, true);
            }
        }

        /// <summary>
        /// Returns true when Adjust exceeds the remaining body height and leaves the offsets
        /// untouched. For example, with 100 units left, asking for 120 gives true, while asking for
        /// 80 moves the line down by 80 and leaves 20.
        /// </summary>
        private static bool IncrementLineOffset(double Adjust)
        {
            if (Adjust > BodyHeightRemaining)
            {
                return true;
            }

            LineOffset += Adjust;
            BodyHeightRemaining -= Adjust;

            return false;

        }

        private static void SkipSpaceInInches(double SkipInches)
        {
            // Space that does not fit starts a new page instead. The skipped space is not carried
            // over, so the new page begins at its body top.
            if (IncrementLineOffset(SkipInches * UNITS_PER_INCH))
                NewPage();
        }

        private static void NewPage()
        {
            FixedPage fixedPage;
            Canvas canvas;
            NewPage(Pages.Count + 1, out fixedPage, out canvas);
            Pages.Add(fixedPage);
            CurrentPage = fixedPage;

            PageCanvas.Add(canvas);
            CurrentCanvas = canvas;

            LineOffset = 0;

            // Each page starts at the top of its body with the full body height available.
            BodyHeightRemaining = BodyHeight;
        }






        /// <summary>
        /// A WPF element can have only one parent, so saved heading items are copied rather than
        /// reused in a new grid. This copies the properties that the cell code sets, and a null
        /// input yields an empty block.
        /// </summary>
        private static TextBlock Duplicate(TextBlock tb_in)
        {
            TextBlock tb = new TextBlock();
            if (tb_in == null)
                return tb;

            tb.Background = tb_in.Background;
            tb.HorizontalAlignment = tb_in.HorizontalAlignment;
            tb.VerticalAlignment = tb_in.VerticalAlignment;
            tb.Text = tb_in.Text;
            tb.TextAlignment = tb_in.TextAlignment;
            tb.TextWrapping = tb_in.TextWrapping;
            tb.Margin = tb_in.Margin;
            tb.Foreground = tb_in.Foreground;
            return tb;
        }
        /// <summary>
        /// Copies a cell background or divider, keeping only Fill, Width and horizontal alignment.
        /// </summary>
        private static System.Windows.Shapes.Rectangle Duplicate(System.Windows.Shapes.Rectangle r_in)
        {
            System.Windows.Shapes.Rectangle r = new System.Windows.Shapes.Rectangle();
            if (r_in == null)
                return r;

            r.Fill = r_in.Fill;
            r.Width = r_in.Width;
            r.HorizontalAlignment = r_in.HorizontalAlignment;
            return r;
        }
        /// <summary>
        /// Copies of the saved heading go into row 0 of the new table at their original columns.
        /// DontSave keeps them out of CurrentRowItems, which still holds the row being moved.
        /// </summary>
        private static void ReWriteHeading()
        {
            foreach (FrameworkElement fe in HeadingItems)
            {
                int col = 0;
                object o = fe.GetValue(System.Windows.Controls.Grid.ColumnProperty);
                if (o is int)
                    col = (int)o;
                // Only text blocks and rectangles are copied. Images and any other element are
                // logged and left out.
                if (fe is TextBlock)
                    AddToRowAndTable(Duplicate(fe as TextBlock), 0, col, true);
                else if (fe is System.Windows.Shapes.Rectangle)
                    AddToRowAndTable(Duplicate(fe as System.Windows.Shapes.Rectangle), 0, col, true);
                else
                    logger.Warn("Unexpected element in table heading: " + fe.GetType().ToString());
            }
        }





        #region Table stuff

        private static List<double> ColumnWidths = new List<double>();
        private static int ColumnCount { get { return ColumnWidths.Count; } }

        /// <summary>
        /// Styles are keyed by index from DefineStyle. An undefined index falls back to default
        /// left alignment.
        /// </summary>
        private static Dictionary<int, TableStyle> Styles = new Dictionary<int, TableStyle>();
        private static Grid CurrentTableGrid;
        private static int ColumnIdx;
        private static int RowIdx;

        // So we can repeat in case of page break
        private static List<FrameworkElement> CurrentRowItems = new List<FrameworkElement>();
        /// <summary>
        /// Items of the table's first row, repeated on each new page that the table continues onto.
        /// </summary>
        private static List<FrameworkElement> HeadingItems;

        /// <summary>
        /// A negative column means the next one after the previous cell. For example, -1, -1, 5, -1
        /// give columns 0, 1, 5 and 6.
        /// </summary>
        private static int GetColumn(int column)
        {
            // Support auto-select
            int c = (column >= 0) ? column : ColumnIdx;
            ColumnIdx = c + 1;
            return c;
        }

        /// <summary>
        /// The rectangle has no size, so it stretches to fill its grid cell, and the text added
        /// after it draws on top.
        /// </summary>
        private static FrameworkElement MakeCellBackground(SolidColorBrush brush)
        {
            System.Windows.Shapes.Rectangle r = new System.Windows.Shapes.Rectangle();
            r.Fill = brush;

            return r;
        }
        private static FrameworkElement MakeCellDivider(SolidColorBrush brush)
        {
            System.Windows.Shapes.Rectangle r = new System.Windows.Shapes.Rectangle();
            r.Fill = brush;
            // A left-aligned strip 0.96 units wide, placed inside a cell's left edge as a column
            // separator.
            r.Width = TABLE_DIVIDER_THICKNESS * UNITS_PER_INCH;
            r.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

            return r;
        }

        private static void AddToRowAndTable(FrameworkElement fe, int row, int col, bool DontSave = false)
        {
            System.Windows.Controls.Grid.SetRow(fe, row);
            System.Windows.Controls.Grid.SetColumn(fe, col);
            // Saved items form the current row, which RowEnd can lift out and re-add on a new
            // page.
            if (!DontSave)
                CurrentRowItems.Add(fe);
            CurrentTableGrid.Children.Add(fe);
        }

        #endregion

        #region Functions called from somewhere

        static int TableFontSizeIdx;
        static System.Windows.Thickness TableCellMargin;

        public static void BeginSection(string Label)
        {
            // A break is inserted only when the page already holds content, so a section at the
            // top of a page starts flush.
            if (LineOffset > 0)
                Break();

            WriteText(Label, FontSizes.XL, true);
            SmallGap();
        }

        public static void TopOfPage()
        {
            // A new page is started only when the current one has content, which avoids an empty
            // page.
            if(LineOffset > 0)
            NewPage();
        }

        public static void SmallGap()
        {
            SkipSpaceInInches(0.075);
        }

        public static void BlankLine()
        {
            SkipSpaceInInches(0.15);
        }

        public static void Break()
        {
            SkipSpaceInInches(0.3);
        }

        public static void ColumnDefsBegin()
        {
            ColumnWidths.Clear();
        }

        public static void ColumnDef(int width)
        {
            // Widths are relative weights. TableBegin turns them into star-sized columns.
            ColumnWidths.Add(width);
        }

        public static void StartColorsAndStyles()
        {
            Styles.Clear();
        }

        public static void DefineStyle(
            int Index, Reports.StyleHAlign HAlignment, Reports.StyleVAlign VAlignment,
            System.Windows.Media.Color Background, System.Windows.Media.Color Foreground,
            bool Bold, bool Wrap)
        {
            // Dictionary.Add throws on an index that is already defined, so StartColorsAndStyles
            // must clear the styles first.
            Styles.Add(Index, new TableStyle(HAlignment, VAlignment,
                                             Background, Foreground,
                                             Bold, Wrap));
        }


        public static void TableBegin()
        {
            RowIdx = 0;
            CurrentTableGrid = new System.Windows.Controls.Grid();
            CurrentTableGrid.Width = BodyWidth;
            foreach (double col in ColumnWidths)
            {
                ColumnDefinition cd = new ColumnDefinition();
                // For example, widths 1, 2 and 1 give a quarter, a half and a quarter of the body
                // width.
                cd.Width = new System.Windows.GridLength(col, GridUnitType.Star);
                CurrentTableGrid.ColumnDefinitions.Add(cd);
            }

            // The grid is placed at the current line now, and TableEnd adds its final height to
            // the line offset.
            AddToReportBody(CurrentTableGrid);

            // Bodies narrower than 9 inches (864 units) use the small font, so a 720-unit Letter
            // portrait body gets Small.
            TableFontSizeIdx = BodyWidth < 9 * UNITS_PER_INCH ? (int)FontSizes.Small : (int)FontSizes.Normal;

            CurrentTableGrid.SetResourceReference(TextBlock.FontFamilyProperty, "S.FontFamily");
            CurrentTableGrid.SetResourceReference(TextBlock.FontSizeProperty, "S.FontSize" + XPS.FontSizeStrings[TableFontSizeIdx]);

            double t = TABLE_DIVIDER_THICKNESS * UNITS_PER_INCH;
            // The margin is one divider thickness (0.96 units), doubled on the left to keep text
            // clear of the divider.
            TableCellMargin = new Thickness(2 * t, t, t, t);
        }

        public static void RowBegin(bool Continuation = false)
        {
            if (CurrentTableGrid == null)
                return;

            RowDefinition rd = new RowDefinition();
            rd.Height = new System.Windows.GridLength(1, GridUnitType.Auto);
            CurrentTableGrid.RowDefinitions.Add(rd);

            // Continuation keeps CurrentRowItems, which RowEnd is re-adding after a page break.
            if (!Continuation)
                CurrentRowItems.Clear();

            ColumnIdx = 0;
        }
        public static void RowEnd(bool Continuation = false)
        {
            if (CurrentTableGrid == null)
                return;
            bool IsHeadingRow = RowIdx == 0;
            if (IsHeadingRow && !Continuation)
                HeadingItems = new List<FrameworkElement>(CurrentRowItems);
            CurrentPage.Arrange(PageRect);
            CurrentPage.UpdateLayout();
            // The whole table is measured against the room left on the page. Continuation rows
            // skip this check, so a moved row is placed even when it is taller than the page.
            if (!Continuation && CurrentTableGrid.ActualHeight > BodyHeightRemaining)
            {
                foreach (FrameworkElement fe in CurrentRowItems)
                    CurrentTableGrid.Children.Remove(fe);

                TableEnd();
                NewPage();
                TableBegin();
                // Unless the moved row is the heading itself, a heading copy goes first. Its
                // RowEnd leaves RowIdx at 1, so the moved row lands in row 1 and RowIdx ends at 2.
                if (!IsHeadingRow)
                {
                    RowBegin(Continuation: true);
                    ReWriteHeading();
                    RowEnd(Continuation: true);
                }

                RowBegin(Continuation: true);
                foreach (FrameworkElement fe in CurrentRowItems)
                {
                    // The moved items keep their columns but take the new table's current row.
                    Grid.SetRow(fe, RowIdx);
                    CurrentTableGrid.Children.Add(fe);
                }
                RowEnd(Continuation: true);
            }

            else
                RowIdx++;
        }
        public static void TableEnd()
        {
            if (CurrentTableGrid == null)
                return;

            double tot_h = CurrentTableGrid.ActualHeight;
            // After this, CurrentTableGrid is null, so further row and cell calls return at once
            // until the next TableBegin.
            IncrementLineOffset(tot_h);
            CurrentTableGrid = null;
        }

        public static void AddStringRowData(int column, string data, int style = -1)
        {
            if (CurrentTableGrid == null)
                return;

            int col = GetColumn(column);

            TableStyle ts = null;
            // A negative or undefined style leaves ts null, giving left alignment, default colors
            // and no background.
            if (style >= 0 && Styles.ContainsKey(style))
                ts = Styles[style];

            // The background is added before the text so that the text draws over it.
            if (ts != null && ts.Background != null)
                AddToRowAndTable(MakeCellBackground(ts.Background), RowIdx, col, false);

            TextBlock tb = new TextBlock();
            tb.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            tb.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            // A literal backslash followed by n in the data becomes a real line break.
            if (data != null)
                data = data.Replace(@"\n", "\n");
            tb.Text = data;
            tb.TextAlignment = ts == null ? TextAlignment.Left : ts.HAlignment;
            tb.TextWrapping = TextWrapping.Wrap;
            tb.Margin = TableCellMargin;
            if (ts != null && ts.Foreground != null)
                tb.Foreground = ts.Foreground;
            AddToRowAndTable(tb, RowIdx, col, false);

            // Every column except the first gets a divider at its left edge.
            if (col > 0)
                AddToRowAndTable(MakeCellDivider(System.Windows.Media.Brushes.LightGray), RowIdx, col, false);

        }

        public static void AddNumberRowData(int column, string data, int style = -1, string units = null)
        {
            if (CurrentTableGrid == null)
                return;

            // Units follow the value after a space, so "5" with "mL" becomes "5 mL", which is then
            // laid out like any string cell.
            if (units != null)
                data += " " + units;

            AddStringRowData(column, data, style);
        }

        public static void AddGraphicRowData(int column, System.Windows.Media.Imaging.BitmapImage bitmapimage, int style = -1)
        {
            if (CurrentTableGrid == null)
                return;

            int col = GetColumn(column);

            TableStyle ts = null;
            if (style >= 0 && Styles.ContainsKey(style))
                ts = Styles[style];

            if (ts != null && ts.Background != null)
                AddToRowAndTable(MakeCellBackground(ts.Background), RowIdx, col, false);

            Image im = new Image();
            im.Source = bitmapimage;


            im.Stretch = System.Windows.Media.Stretch.Uniform;
            // Width and height are scaled to 70% of the bitmap's size, and the image is aligned
            // left in its cell.
            im.Width = bitmapimage.Width * UNITS_PER_GRAPHIC_UNIT;
            im.Height = bitmapimage.Height * UNITS_PER_GRAPHIC_UNIT;
            im.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            im.Margin = new Thickness(2, 0, 0, 0);
            AddToRowAndTable(im, RowIdx, col, false);

            if (col > 0)
                AddToRowAndTable(MakeCellDivider(System.Windows.Media.Brushes.LightGray), RowIdx, col, false);

        }

        public static void PrintDocument()
        {
            if (PageCount < 1)
                return;

            // Each FixedPage is wrapped in a PageContent, and the whole document is sent to the
            // writer in a single Write call.
            FixedDocument doc = new FixedDocument();
            foreach (FixedPage fp in Pages)
            {
                PageContent pageContent = new PageContent();
                ((System.Windows.Markup.IAddChild)pageContent).AddChild(fp);
                doc.Pages.Add(pageContent);
            }

            xdw.Write(doc);
        }
        #endregion
        #region Functions corresponding to Report functions

        public static void WriteText(string Text, FontSizes Size = FontSizes.Normal, bool Bold = false)
        {
            TextBlock tb = MakeTextBlock(Text, Size, Bold);
            // Fixing the width to the body width makes long text wrap within it.
            tb.Width = BodyWidth;
            AddToReportBody(tb);
        }

        public static void WriteLabeledText(string Label, string Text, string PreLabel = null,
            FontSizes Size = FontSizes.Normal, bool Highlight = false)
        {
            // For example, PreLabel "Plate" with Label "Volume" builds "Plate – Volume: ", and
            // without a PreLabel it is just "Volume: ".
            Label = (PreLabel != null ? PreLabel + " – " : "") + Label + ": ";
            TextBlock tb = Utils.BuildLabeledText(Label, Text, Highlight ? Globals.TextErrorBrush : null, null, true);
            tb.Width = BodyWidth;
            tb.SetResourceReference(TextBlock.FontFamilyProperty, "S.FontFamily");
            tb.SetResourceReference(TextBlock.FontSizeProperty, "S.FontSize" + XPS.FontSizeStrings[(int)Size]);
            tb.TextWrapping = TextWrapping.Wrap;

            AddToReportBody(tb);
        }

        /// <summary>
        ///     Prints fixed text to print the signature line.
        /// </summary>
        public static void WriteSignatureLine(FontSizes Size = FontSizes.Small)
        {
            // Columns of 3, 0.5 and 2 inches hold the signature line, a gap and the date line.
            // Both lines sit at the bottom of a 0.3-inch first row, with their captions in the row
            // below.
            Grid ag = new Grid();
            ag.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(3 * UNITS_PER_INCH) });
            ag.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(0.5 * UNITS_PER_INCH) });
            ag.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(2 * UNITS_PER_INCH) });
            ag.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(0.3 * UNITS_PER_INCH) });
            ag.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });

            System.Windows.Shapes.Rectangle r_sig = new System.Windows.Shapes.Rectangle();
            // Line thickness works out to 0.96 units.
            double rh = 0.5 * 2 * 96.0 / 100;
            r_sig.Height = rh;
            r_sig.Fill = System.Windows.Media.Brushes.Black;
            r_sig.VerticalAlignment = VerticalAlignment.Bottom;
            ag.Children.Add(r_sig);

            System.Windows.Shapes.Rectangle r_date = new System.Windows.Shapes.Rectangle();
            r_date.Height = rh;
            r_date.Fill = System.Windows.Media.Brushes.Black;
            r_date.VerticalAlignment = VerticalAlignment.Bottom;
            Grid.SetColumn(r_date, 2);
            ag.Children.Add(r_date);


            TextBlock tb = MakeTextBlock(UILocalization.GetString("S.Name"), Size, false, true);
            Grid.SetRow(tb, 1);
            ag.Children.Add(tb);
            tb = MakeTextBlock(UILocalization.GetString("S.Date"), Size, false, true);
            Grid.SetRow(tb, 1);
            Grid.SetColumn(tb, 2);
            ag.Children.Add(tb);
            AddToReportBody(ag);
        }
        #endregion
    }
}
