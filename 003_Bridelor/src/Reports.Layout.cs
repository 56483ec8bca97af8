/*
 * Sends every layout call (sections, column widths, tables, rows, cells, styles) to the writer for
 * the active report type in RType. Excel XML goes through xwriter, CSV and QUANT through swriter,
 * and PDF and print go to the static PDF and XPS helpers, while DATA_XML ignores these calls. The
 * sheet writers here build each table in a fixed order: BeginSection, the ColumnDef block,
 * TableBegin, RowBegin with cells and RowEnd for each row, then TableEnd and EndSection.
 * DefineColorsAndStyles must run before any cell refers to a fluid style, because it sets the
 * per-fluid style bases that the sheets add a DispenseIdx to. EmbedSupportData adds protocol,
 * settings and log text to an XML report as marked CDATA blocks.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.XPath;
using log4net;
using System.IO;
using Humanizer;
using System.Windows.Forms;
using System.Data.SQLite;
using System.Globalization;
using Xfinium.Pdf;
using Xfinium.Pdf.Graphics;

namespace Bridelor
{
    public static partial class Reports
    {
        #region Reporting off dispensed fluids

        /// <summary>
        /// Writes up to three CDATA blocks to xwriter, each wrapped between the same marker word on
        /// both ends (PROTOCOL, SETTINGS, LOG) so the pieces can be split out of the text later.
        /// Each block has its own try/catch that logs and prints the exception and then moves on. A
        /// failure in one block does not stop the others, so a report may carry any subset of the
        /// three.
        /// </summary>
        private static void EmbedSupportData(XmlWriter xwriter)
        {
            try
            {
                using (var sw = new StringWriter())
                {
                    // The inner XmlWriter is disposed before sw.ToString() is read, which flushes
                    // its buffered output into the StringWriter; reading inside this using could
                    // see incomplete XML.
                    using (XmlWriter writer = XmlWriter.Create(sw))
                    {
                        Globals.CurrentProtocol.WriteProtocol(writer);
                    }
                    // The whole serialized protocol, including the XML declaration the writer
                    // emits, becomes a single CDATA section framed by the marker text.
                    xwriter.WriteCData("PROTOCOL" + sw.ToString() + "PROTOCOL");
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to embed protocol in report");
                logger.Error(e.ToString());
                Console.WriteLine("protocol embed exception");
                Console.WriteLine(e.ToString());
            }
            try
            {
                using (var sw = new StringWriter())
                {
                    using (XmlWriter writer = XmlWriter.Create(sw))
                    {
                        SettingsWindow.WriteToXML(writer);
                    }
                    xwriter.WriteCData("SETTINGS" + sw.ToString() + "SETTINGS");
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to embed settings in report");
                logger.Error(e.ToString());
                Console.WriteLine("settings embed exception");
                Console.WriteLine(e.ToString());
            }

            try
            {
                // FileShare.ReadWrite lets this read open the log file while the logger still has
                // it open for writing; without it the open could fail and the LOG block would be
                // skipped.
                string filename = Utils.GetLogFileFolder() + "\\" + Globals.ThisAppAbbreviation + ".log4net.out.xml";
                string log = "";
                FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                StreamReader textReader = new StreamReader(fileStream);

                // discard lines before marker for a new instance of the application
                String pline = "";
                // Each time a line containing "Culture:" appears, log is reset to start from the
                // line just before it. Only the text from the last such marker to the end of the
                // file survives. If the marker never appears, the whole file is kept.
                while (!textReader.EndOfStream)
                {
                    String line = textReader.ReadLine();
                    if (line.Contains("Culture:"))
                    {
                        log = pline;
                    }
                    log += line + "\n";
                    pline = line;
                }

                using (var sw = new StringWriter())
                {
                    using (XmlWriter writer = XmlWriter.Create(sw))
                    {
                        SettingsWindow.WriteToXML(writer);
                    }
                    // The log text is wrapped between LOG markers in the same way as the protocol
                    // and settings blocks.
                    xwriter.WriteCData("LOG" + log + "LOG");
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to embed log file in report");
                logger.Error(e.ToString());
                Console.WriteLine("log embed exception");
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Runs when report writing finishes, with o carrying the Errors result. The counted-cell
        /// zip is built first when the CELL_DISPENSE feature is enabled. The writing-report
        /// notification is closed before any error is logged or shown, so it disappears whether or
        /// not the report succeeded.
        /// </summary>
        private static void WriteFormattedReport_complete(object o)
        {
            if (Globals.FeatureEnabled("CELL_DISPENSE"))
            {
                GenerateCountedCellSamplesZip();
            }

            Message.CloseNotification(Notifications.WritingReport);

            Errors e = (Errors)(o);
            if (e != Errors.NO_ERROR)
            {
                logger.Error("Error " + e.ToString());

                Message.ShowError(e);
            }
        }
        #endregion

        /// <summary>
        /// Emits a table of fluid notes with one row per fluid that has an entry in
        /// FluidNotesByDispenseIdx. When there are no notes, nothing is written at all: no header
        /// and no trailing break. Print and PDF omit the leading fluid-index column that the other
        /// formats show.
        /// </summary>
        private static void WriteFluidsSheet_notes()
        {
            if (FluidNotesByDispenseIdx.Count < 1)
            {
                return;
            }

            // Only print and PDF set column widths here; the other formats start this table
            // without a column definition block.
            if (IsPrintOrPDF)
            {
                ColumnDefsBegin();
                ColumnDef(EXTRA_WIDE_COLUMN_WIDTH);
                ColumnDef(EXTRA_WIDE_COLUMN_WIDTH);
                ColumnDef(420);
                ColumnDefsEnd();
            }
            TableBegin();

            // Header row
            RowBegin();
            // Row index col
            if (NotPrintOrPDF)
            {
                StringRowCell(-1, UILocalization.GetString("S.Report.Fluid"), 11);
            }
            StringRowCell(-1, UILocalization.GetString("S.Report.FluidName"), 10);
            StringRowCell(-1, UILocalization.GetString("S.Note"), 10);
            RowEnd();

            // Go in order of row idx so order is consistent with fluids sheet
            foreach (Fluid fluid in ReportFluidsByListOrder)
            {
                if (FluidNotesByDispenseIdx.ContainsKey(fluid.DispenseIdx))
                {
                    RowBegin();
                    // Row index col
                    if (NotPrintOrPDF)
                    {
                        // CenterFluidStyleStart plus DispenseIdx selects this fluid's centered,
                        // colored style from the blocks laid out in DefineColorsAndStyles.
                        NumberRowCell(-1, FluidTableIndexAsString(fluid), CenterFluidStyleStart + fluid.DispenseIdx);
                    }
                    StringRowCell(-1, fluid.Name, LeftFluidStyleStart + fluid.DispenseIdx);
                    StringRowCell(-1, FluidNotesByDispenseIdx[fluid.DispenseIdx], LeftFluidStyleStart + fluid.DispenseIdx);
                    RowEnd();
                }
            }
            TableEnd();
            Break();
        }

        /// <summary>
        /// A non-negative Idx is returned unchanged. A negative Idx means none was given, so the
        /// well data is asked for its own fluid index, with IgnoreBackfill passed through.
        /// </summary>
        private static int CheckForSingleFluid(WellReportData wrd, int Idx, bool IgnoreBackfill = false)
        {
            if (Idx >= 0)
            {
                return Idx;
            }
            return wrd.FluidDispenseIdx(IgnoreBackfill);
        }

        /// <summary>
        /// Maps a fluid index to its centered colored style, or to plain centered style 1 when Idx
        /// is negative. Example: with three fluids, LeftFluidStyleStart 100 gives
        /// CenterFluidStyleStart 103, so Idx 2 maps to 105.
        /// </summary>
        private static int CenterFluidStyle(int Idx)
        {
            return Idx < 0 ? 1 : CenterFluidStyleStart + Idx;
        }

        /// <summary>
        /// Same mapping for the time-with-tenths styles, falling back to invariant style 2, which
        /// has the same number format but no fluid colors. With three fluids this base is 106, so
        /// Idx 0 maps to 106.
        /// </summary>
        private static int CenterFluidTimeWithTenthsStyle(int Idx)
        {
            return Idx < 0 ? 2 : CenterFluidTimeWithTenthsStyleStart + Idx;
        }

        private static void WriteRevisionsSheet()
        {
            /* Format */
            if (IsPrintOrPDF)
            {
                // Print and PDF start the revisions on a fresh page.
                TopOfPage();
            }
            // A tab color of -1 is passed, which asks the Excel writer for its automatic tab
            // color.
            BeginSection(UILocalization.GetString("S.Report.RevisionsSheet"), 0, -1, false);

            ColumnDefsBegin();
            ColumnDef(EXTRA_WIDE_COLUMN_WIDTH);
            ColumnDef(180);
            if (IsPrintOrPDF)
            {
                ColumnDef(200);
            }
            ColumnDefsEnd();

            TableBegin();

            // Header
            RowBegin();
            StringRowCell(-1, UILocalization.GetString("S.Report.DateTime"), 10);
            StringRowCell(-1, UILocalization.GetString("S.Report.DomainUser"), 10);
            RowEnd();

            // Walks Revisions backward, so the last entry in the list is printed first; an empty
            // list leaves only the header row.
            for (int i = Revisions.Count - 1; i >= 0; i--)
            {
                RowBegin();
                DateTimeRowCell(-1, Revisions[i].Time, DateTimeFormat.DateAndTime);
                StringRowCell(-1, Revisions[i].User);
                RowEnd();
            }
            TableEnd();

            EndSection();
        }

        private static void WriteEventsSheet()
        {
            // Writes one row per event in list order. Dispense events fill start time, end time
            // and text. Every other type passes column 1 for its end time instead of -1 and writes
            // no start time.
            BeginSection(UILocalization.GetString("S.Report.EventsSheet"));

            ColumnDefsBegin();
            ColumnDef(80);
            ColumnDef(80);
            ColumnDef(300);
            ColumnDefsEnd();

            TableBegin();
            foreach (ReportEvent evt in Events)
            {
                RowBegin();
                EventTypes eventType = evt.Type;
                switch (eventType)
                {
                    case EventTypes.Dispense:
                        DateTimeRowCell(-1, evt.Start, DateTimeFormat.TimeOnly);
                        DateTimeRowCell(-1, evt.End, DateTimeFormat.TimeOnly);
                        StringRowCell(-1, evt.Text);
                        break;
                    default:
                        // Non-dispense events pass an explicit column 1 here rather than -1, which
                        // the writers receive as the col argument.
                        DateTimeRowCell(1, evt.End, DateTimeFormat.TimeOnly);
                        StringRowCell(-1, evt.Text);
                        break;
                }
                RowEnd();
            }
            TableEnd();

            EndSection();
        }
        
        /// <summary>
        /// Writes one row per HeadData entry, looking up each head's fluid by FluidDispenseIdx in
        /// ReportFluidsByDispenseIdx. Every head's fluid index must therefore be present there, or
        /// the lookup fails before the row is written.
        /// </summary>
        private static void WriteFiringParamSheet(int tab_color = 4)
        {
            BeginSection("Firing Parameters", 0, tab_color);

            // The widths line up with the 24 header cells below: fluid, name, twelve 60-wide
            // columns from cassette through ULDW FP, one 380-wide column for the HDWall mask, then
            // nine 60-wide columns. Adding a header means adding a ColumnDef at the same position.
            ColumnDefsBegin();
            ColumnDef(NARROW_COLUMN_WIDTH);
            ColumnDef(100);
            for (int i = 0; i < 12; i++) ColumnDef(60);
            ColumnDef(380);
            for (int i = 0; i < 9; i++) ColumnDef(60);
            ColumnDefsEnd();

            TableBegin();

            RowBegin();
            StringRowCell(-1, UILocalization.GetString("S.Report.Fluid"), 11);
            StringRowCell(-1, UILocalization.GetString("S.Report.FluidName"), 10);
            StringRowCell(-1, UILocalization.GetString("S.Cassette"), 11);
            // The raw flag reaches only the Excel writer; every other format ignores it.
            StringRowCell(-1, UILocalization.GetString("S.Report.DispenseHead"), 11, true);
            StringRowCell(-1, "Pen ID", 11);
            StringRowCell(-1, "Voltage (V)", 11);
            StringRowCell(-1, "Frequency (kHz)", 11);
            StringRowCell(-1, "HDW PCP (µs)", 11);
            StringRowCell(-1, "Precursor DT (µs)", 11);
            StringRowCell(-1, "HDW FP (µs)", 11);
            StringRowCell(-1, "LDW PCP (µs)", 11);
            StringRowCell(-1, "LDW FP (µs)", 11);
            StringRowCell(-1, "ULDW PCP (µs)", 11);
            StringRowCell(-1, "ULDW FP (µs)", 11);
            StringRowCell(-1, "HDWall Mask Default / A / B", 11);
            StringRowCell(-1, "LDW Mask Default / A / B", 11);
            StringRowCell(-1, "ULDW Mask Default / A / B", 11);
            StringRowCell(-1, "HDW Mask Default / A / B", 11);
            StringRowCell(-1, "HDW DW Factor", 11);
            StringRowCell(-1, "HDW Nominal DW (nL)", 11);
            StringRowCell(-1, "LDW Nominal DW (nL)", 11);
            StringRowCell(-1, "ULDW Nominal DW (nL)", 11);
            StringRowCell(-1, "Heat Temp (°C)", 11);
            StringRowCell(-1, "Limit Temp (°C)", 11);
            
            RowEnd();

            foreach (HeadReportDataEx data in HeadData)
            {
                Fluid fluid = ReportFluidsByDispenseIdx[data.FluidDispenseIdx];
                RowBegin();
                NumberRowCell(-1, FluidTableIndexAsString(fluid), CenterFluidStyleStart + fluid.DispenseIdx);
                StringRowCell(-1, fluid.Name, LeftFluidStyleStart + data.FluidDispenseIdx);
                NumberRowCell(-1, data.CassetteIdx + 1, CenterFluidStyleStart + data.FluidDispenseIdx); // use 1-based indexing
                NumberRowCell(-1, data.HeadIdx + 1, CenterFluidStyleStart + data.FluidDispenseIdx);
                NumberRowCell(-1, data.PenID, CenterFluidStyleStart + data.FluidDispenseIdx);
                // From here on, firing values use invariant style 1, which is centered and
                // uncolored. Only the identifying columns to the left carry the fluid's color.
                NumberRowCell(-1, data.V, 1);
                NumberRowCell(-1, data.Freq, 1);
                NumberRowCell(-1, data.HDW_PCP, 1);
                NumberRowCell(-1, data.Pre_DT, 1);
                NumberRowCell(-1, data.HDW_FP, 1);
                NumberRowCell(-1, data.LDW_PCP, 1);
                NumberRowCell(-1, data.LDW_FP, 1);
                NumberRowCell(-1, data.ULDW_PCP, 1);
                NumberRowCell(-1, data.ULDW_FP, 1);
                // The mask columns go through StringRowCell rather than NumberRowCell, so they
                // skip the numeric formatting in NumberAsString.
                StringRowCell(-1, data.HDWALL, 1);
                StringRowCell(-1, data.LDW, 1);
                StringRowCell(-1, data.ULDW, 1);
                StringRowCell(-1, data.HDW, 1);
                NumberRowCell(-1, data.HDW_DWFactor, 1);
                NumberRowCell(-1, data.HDW_DW, 1);
                NumberRowCell(-1, data.LDW_DW, 1);
                NumberRowCell(-1, data.ULDW_DW, 1);
                NumberRowCell(-1, data.HeatTemp, 1);
                NumberRowCell(-1, data.LimitTemp, 1);
                RowEnd();
            }

            TableEnd();

            EndSection();
        }

        private static void WriteNozzleResistSheet(int tab_color = 4)
        {
            // Each head writes two rows, Pre and Post, each with 24 values. The widths add up to
            // 29 columns: fluid, name, three 60-wide columns for cassette, head and the Pre/Post
            // label, then 24 narrow value columns.
            BeginSection("Nozzle Resistance", 0, tab_color);

            ColumnDefsBegin();
            ColumnDef(NARROW_COLUMN_WIDTH);
            ColumnDef(100);
            for (int i = 0; i < 3; i++) ColumnDef(60);
            for (int i = 0; i < 24; i++) ColumnDef(NARROW_COLUMN_WIDTH);
            ColumnDefsEnd();

            TableBegin();

            RowBegin();
            StringRowCell(-1, UILocalization.GetString("S.Report.Fluid"), 11);
            StringRowCell(-1, UILocalization.GetString("S.Report.FluidName"), 10);
            StringRowCell(-1, UILocalization.GetString("S.Cassette"), 11);
            StringRowCell(-1, UILocalization.GetString("S.Report.DispenseHead"), 11, true);
            StringRowCell(-1, "Pre Post", 11);
            // The 24 value columns are labelled 1 to 24 in header style 11; NumberRowCell is used
            // so the labels follow the numeric path.
            for (int i = 0; i < 24; i++)
                NumberRowCell(-1, i + 1, 11);
            RowEnd();

            foreach (HeadReportDataEx data in HeadData)
            {
                Fluid fluid = ReportFluidsByDispenseIdx[data.FluidDispenseIdx];

                // j selects the pass: 0 writes the Pre row and 1 writes the Post row.
                for (int j = 0; j < 2; j++)
                {
                    RowBegin();
                    NumberRowCell(-1, FluidTableIndexAsString(fluid), CenterFluidStyleStart + fluid.DispenseIdx);
                    StringRowCell(-1, fluid.Name, LeftFluidStyleStart + data.FluidDispenseIdx);
                    NumberRowCell(-1, data.CassetteIdx + 1, CenterFluidStyleStart + data.FluidDispenseIdx); // use 1-based indexing
                    NumberRowCell(-1, data.HeadIdx + 1, CenterFluidStyleStart + data.FluidDispenseIdx);
                    StringRowCell(-1, j == 0 ? "Pre" : "Post", CenterFluidStyleStart + data.FluidDispenseIdx);

                    // The array is chosen by the same j as the label in the previous cell.
                    // ResistPre and ResistPost each need at least 24 entries, or y[i] throws
                    // IndexOutOfRangeException.
                    double[] y = j == 0 ? data.ResistPre : data.ResistPost;
                    for (int i = 0; i < 24; ++i)
                        NumberRowCell(-1, y[i], 1);

                    RowEnd();
                }
            }

            TableEnd();

            EndSection();
        }

        /*
          Report rendering. Here we encapsulate either generation of an Excel report or a CSV report.
        */

        /* Format-specific rendering functions. */

        /* Functions implemented for each report type. */
        private static void BlankLine()
        {
           // QUANT shares the CSV writer. DATA_XML has no layout, so this call is a no-op for it,
           // as it is in the other dispatchers.
           switch (RType)
            {
                case ReportTypes.EXCEL_XML:
                    XML.ExcelBlankLine(xwriter);
                    break;
                case ReportTypes.QUANT:
                case ReportTypes.CSV:
                    CSV.BlankLine(swriter);
                    break;
                case ReportTypes.PDF:
                    PDF.BlankLine();
                    break;
                case ReportTypes.PRINT:
                    XPS.BlankLine();
                    break;
                case ReportTypes.DATA_XML:
                    break;
            }
        }

        private static void Break()
        {
            // Break differs from BlankLine only for Excel and CSV/QUANT; PDF and print render a
            // break as an ordinary blank line.
            switch (RType)
            {
                case ReportTypes.EXCEL_XML:
                    XML.ExcelBreak(xwriter);
                    break;
                case ReportTypes.QUANT:
                case ReportTypes.CSV:
                    CSV.Break(swriter);
                    break;
                case ReportTypes.PDF:
                    PDF.BlankLine();
                    break;
                case ReportTypes.PRINT:
                    XPS.BlankLine();
                    break;
                case ReportTypes.DATA_XML:
                    break;
            }
        }

        private static void TopOfPage()
        {
            // Only the paged formats, PDF and print, start a new page. Every other type has no
            // page concept and ignores this call.
            switch (RType)
            {
                case ReportTypes.PDF:
                    PDF.TopOfPage();
                    break;
                case ReportTypes.PRINT:
                    XPS.TopOfPage();
                    break;
            }
        }

        private static void DefineColorsAndStyles()
        {
            // CSV returns at once. QUANT and DATA_XML continue, but DefineStyle has no branch for
            // them, so their style calls do nothing.
            if (RType == ReportTypes.CSV) /* CSVs have no styles. */
            {
                return;
            }

            switch (RType)
            {
                case ReportTypes.EXCEL_XML:
                    XML.ExcelStylesBegin(xwriter);
                    break;
                case ReportTypes.PDF:
                    PDF.StartColorsAndStyles();
                    break;
                case ReportTypes.PRINT:
                    XPS.StartColorsAndStyles();
                    break;
            }

            /* Define invariant cell styles */
            DefineStyle(1, StyleHAlign.Center, StyleVAlign.Bottom, Colors.Transparent, Colors.Transparent);
            // The format strings reach only the Excel writer, since the PDF and XPS DefineStyle
            // calls take no format. These number and date formats therefore affect Excel output
            // only.
            DefineStyle(2, StyleHAlign.Center, StyleVAlign.Bottom, Colors.Transparent, Colors.Transparent, false, false, Globals.ExcelTimeWithTenthsFormat);
            DefineStyle(3, StyleHAlign.Right, StyleVAlign.Bottom, Colors.Transparent, Colors.Transparent);
            DefineStyle(4, StyleHAlign.Left, StyleVAlign.Bottom, Colors.Transparent, Colors.Black, false, false, @"[$-F800]dddd\,\ mmmm\ dd\,\ yyyy");
            DefineStyle(5, StyleHAlign.Center, StyleVAlign.Bottom, Colors.Transparent, Colors.Black, false, false, @"[$-F400]h:mm:ss\ AM/PM");
            DefineStyle(6, StyleHAlign.Left, StyleVAlign.Bottom, Colors.Transparent, Colors.Black, false, true);
            DefineStyle(7, StyleHAlign.Center, StyleVAlign.Bottom, Colors.Transparent, Colors.Black, false, false, @"0.00%");
            DefineStyle(8, StyleHAlign.Left, StyleVAlign.Bottom, Colors.Transparent, Colors.Transparent);
            DefineStyle(9, StyleHAlign.Left, StyleVAlign.Bottom, Colors.Transparent, Colors.Black, false, false, @"yyyy\-mm\-dd\ h:mm:ss");

            // Styles 10 and 11 are the black header styles used for table headers throughout; 11
            // is centered and wrapped, while 10 is left-aligned and does not wrap.
            DefineStyle(10, StyleHAlign.Left, StyleVAlign.Bottom, Colors.Black, Colors.White, true);
            DefineStyle(11, StyleHAlign.Center, StyleVAlign.Bottom, Colors.Black, Colors.White, true, true);
            DefineStyle(12, StyleHAlign.Center, StyleVAlign.Bottom, Colors.LimeGreen, Colors.White, true, true);
            
            DefineStyle(RED_BOLD_CENTER_HEADER, StyleHAlign.Center, StyleVAlign.Bottom, Colors.Crimson, Colors.White, true, true);     // RED_BOLD_CENTER_HEADER
            DefineStyle(GOLD_BOLD_CENTER_HEADER, StyleHAlign.Center, StyleVAlign.Bottom, Colors.Gold, Colors.Black, true, true);     // GOLD_BOLD_CENTER_HEADER
            DefineStyle(BLUE_BOLD_CENTER_HEADER, StyleHAlign.Center, StyleVAlign.Bottom, Colors.Blue, Colors.White, true, true);     // BLUE_BOLD_CENTER_HEADER
            DefineStyle(BOLD_CENTERTOP_HEADER, StyleHAlign.Center, StyleVAlign.Top, Colors.Black, Colors.White, true);     // BOLD_CENTERTOP_HEADER


            /* Define styles for dispensed fluids */
            LeftFluidStyleStart = 100;
            // The fluid styles are four consecutive blocks, each as long as the fluid count. With
            // 5 fluids: left 100–104, center 105–109, time with tenths 110–114, header 115–119.
            // Sheets add DispenseIdx to a block start, so these bases must be set before any sheet
            // is written.
            CenterFluidStyleStart = LeftFluidStyleStart + ReportFluidsByDispenseIdx.Count;
            CenterFluidTimeWithTenthsStyleStart = CenterFluidStyleStart + ReportFluidsByDispenseIdx.Count;
            HeaderFluidStyleStart = CenterFluidTimeWithTenthsStyleStart + ReportFluidsByDispenseIdx.Count;

            // Entries 0 through Count-1 are read by position, so dispense indexes are expected to
            // run from 0 without gaps; otherwise the style lookups by base plus DispenseIdx would
            // point at the wrong fluid.
            for (int i = 0; i < ReportFluidsByDispenseIdx.Count; i++)
            {
                Fluid fluid = ReportFluidsByDispenseIdx[i];
                DefineStyle(LeftFluidStyleStart + i, StyleHAlign.Left, StyleVAlign.Bottom, fluid.Color.Color, fluid.Color.TextColor);
                DefineStyle(CenterFluidStyleStart + i, StyleHAlign.Center, StyleVAlign.Bottom, fluid.Color.Color, fluid.Color.TextColor, false, true);
                DefineStyle(CenterFluidTimeWithTenthsStyleStart + i, StyleHAlign.Center, StyleVAlign.Bottom, fluid.Color.Color, fluid.Color.TextColor, false, false, Globals.ExcelTimeWithTenthsFormat);
                DefineStyle(HeaderFluidStyleStart + i, StyleHAlign.Center, StyleVAlign.Bottom, fluid.Color.Color, fluid.Color.TextColor, true, true);
            }

            // Only Excel needs a closing call for its style block; PDF and print need no end step.
            switch (RType)
            {
                case ReportTypes.EXCEL_XML:
                    XML.ExcelStylesEnd(xwriter);
                    break;
            }
        }

        private static void DefineStyle(int Index, StyleHAlign HAlignment, StyleVAlign VAlignment, Color Background, Color Foreground, bool Bold = false, bool Wrap = false, string Format = null)
        {
            // Excel receives every property including Format. PDF and print get alignment, colors,
            // bold and wrap only. CSV, QUANT and DATA_XML write nothing.
            switch (RType)
            {
                case ReportTypes.EXCEL_XML:
                    XML.WriteStyle(xwriter, Index, HAlignment, VAlignment, Background, Foreground, Bold, Wrap, Format);
                    break;
                case ReportTypes.PDF:
                    PDF.DefineStyle(Index, HAlignment, VAlignment, Background, Foreground, Bold, Wrap);
                    break;
                case ReportTypes.PRINT:
                    XPS.DefineStyle(Index, HAlignment, VAlignment, Background, Foreground, Bold, Wrap);
                    break;
            }
        }

        /* TabColor is palette index from 0-56. -1 is auto color. */
        private static void BeginSection(string Heading, int FreezeTopRows = 0, int TabColor = -1, bool SpaceBefore = false, bool SuppressNewPage = false, bool SuppressAllSpace = false)
        {
            // A null heading opens no section at all.
            if (Heading == null)
            {
                return;
            }

            // The heading is cut to 31 characters for every format, which is Excel's limit on
            // worksheet names. FreezeTopRows and TabColor reach only the Excel writer, and
            // SuppressAllSpace reaches only the CSV writer.
            if (Heading.Length > 31)
            {
                Heading = Heading.Substring(0, 31);
            }
            switch (RType)
            {
                case ReportTypes.EXCEL_XML:
                    XML.StartExcelWorksheet(xwriter, Heading, FreezeTopRows, TabColor);
                    break;
                case ReportTypes.QUANT:
                case ReportTypes.CSV:
                    CSV.BeginSection(swriter, Heading, SuppressAllSpace);
                    break;
                case ReportTypes.PDF:
                    PDF.BeginSection(Heading);
                    break;
                case ReportTypes.PRINT:
                    XPS.BeginSection(Heading);
                    break;
                case ReportTypes.DATA_XML:
                    break;
            }
        }

        private static void EndSection()
        {
            // Only Excel closes anything here, ending its worksheet; the other formats have no
            // section end.
            switch (RType)
            {
                case ReportTypes.EXCEL_XML:
                    XML.EndExcelWorksheet(xwriter);
                    break;
                case ReportTypes.CSV:
                case ReportTypes.PDF:
                case ReportTypes.QUANT:
                case ReportTypes.DATA_XML:
                case ReportTypes.PRINT:
                    // Do nothing
                    break;
            }
        }

        private static void TableBegin()
        {
            // A table is opened only for PDF and print.
            switch (RType)
            {
                case ReportTypes.PDF:
                    PDF.TableBegin();
                    break;
                case ReportTypes.PRINT:
                    XPS.TableBegin();
                    break;
                case ReportTypes.EXCEL_XML:
                case ReportTypes.CSV:
                case ReportTypes.QUANT:
                case ReportTypes.DATA_XML:
                    break;
            }
        }

        private static void TableEnd()
        {
            // Only print closes its table; PDF has a begin step but no end step here.
            switch (RType)
            {
                case ReportTypes.PRINT:
                    XPS.TableEnd();
                    break;
                case ReportTypes.EXCEL_XML:
                case ReportTypes.CSV:
                case ReportTypes.PDF:
                case ReportTypes.QUANT:
                case ReportTypes.DATA_XML:
                    break;
            }
        }

        private static void ColumnDefsBegin()
        {
            // Each format starts its column block here; DATA_XML does nothing.
            switch (RType)
            {
                case ReportTypes.EXCEL_XML:
                    XML.ExcelColumnDefsBegin();
                    break;
                case ReportTypes.CSV:
                case ReportTypes.QUANT:
                    CSV.ColumnDefsBegin();
                    break;
                case ReportTypes.PDF:
                    PDF.ColumnDefsBegin();
                    break;
                case ReportTypes.PRINT:
                    XPS.ColumnDefsBegin();
                    break;
                case ReportTypes.DATA_XML:
                    break;
            }
        }

        private static void ColumnDef(Int32 Width)
        {
            // Width reaches Excel, PDF and print. CSV and QUANT are only told that a column
            // exists.
            switch (RType)
            {
                case ReportTypes.EXCEL_XML:
                    XML.ExcelColumn(xwriter, Width);
                    break;
                case ReportTypes.CSV:
                case ReportTypes.QUANT:
                    CSV.ColumnDef();
                    break;
                case ReportTypes.PDF:
                    PDF.ColumnDef(Width);
                    break;
                case ReportTypes.PRINT:
                    XPS.ColumnDef(Width);
                    break;
                case ReportTypes.DATA_XML:
                    break;
            }
        }

        private static void ColumnDefsEnd()
        {
            // CSV/QUANT and PDF finish their column block here. Excel and print need no end step.
            switch (RType)
            {
                case ReportTypes.CSV:
                case ReportTypes.QUANT:
                    CSV.ColumnDefsEnd();
                    break;
                case ReportTypes.PDF:
                    PDF.ColumnDefsEnd();
                    break;
                case ReportTypes.EXCEL_XML:
                case ReportTypes.DATA_XML:
                case ReportTypes.PRINT:
                    break;
            }
        }

        private static void RowBegin()
        {
            // Print passes false to XPS.RowBegin; the other formats take no argument.
            switch (RType)
            {
                case ReportTypes.EXCEL_XML:
                    XML.ExcelRowBegin(xwriter);
                    break;
                case ReportTypes.CSV:
                case ReportTypes.QUANT:
                    CSV.RowBegin();
                    break;
                case ReportTypes.PDF:
                    PDF.RowBegin();
                    break;
                case ReportTypes.PRINT:
                    XPS.RowBegin(false);
                    break;
                case ReportTypes.DATA_XML:
                    break;
            }
        }

        private static void StringRowCell(int col, string data, int style = -1, bool raw = false)
        {
            // raw is used only for Excel. PDF substitutes plain left style 8 when no style is
            // given, while print receives -1 unchanged.
            switch (RType)
            {
                case ReportTypes.EXCEL_XML:
                    XML.ExcelStringCell(xwriter, col, data, style, raw);
                    break;
                case ReportTypes.CSV:
                    CSV.AddStringRowData(swriter, data, col, RType == ReportTypes.QUANT);
                    break;
                case ReportTypes.QUANT:
                    // `data is string` is false for null, so a null value writes no cell for
                    // QUANT, while the CSV branch passes null on to the writer.
                    if (data is string)
                    {
                        CSV.AddStringRowData(swriter, data, col, RType == ReportTypes.QUANT);
                    }
                    break;
                case ReportTypes.PDF:
                    if (style < 0) style = 8;
                    PDF.AddStringRowData(col, data, style);
                    break;
                case ReportTypes.PRINT:
                    XPS.AddStringRowData(col, data, style);
                    break;
                case ReportTypes.DATA_XML:
                    break;
            }
        }

        private static string NumberAsString(object o, bool round = false)
        {
            // o.ToString() is called before any type check, so o must not be null.
            string OLDRaw = o.ToString();
            string Raw = OLDRaw;

#pragma warning disable IDE0019 // Use pattern matching
            // Strings skip the conversion and keep their ToString text. Int and double get two
            // renderings: OLDRaw in the current culture and Raw in invariant culture. Any other
            // type keeps its ToString text and is logged as a warning at debug level 1.
            if (!(o is string))
            {
                if (o is int)
                {
                    int i = (int)o;
                    // Rounding happens only when the caller asks for it and the global
                    // ReportRoundData setting is on. It uses ReportRoundSigDig as the digit count.
                    if (round && Globals.ReportRoundData)
                    {
                        i = Utils.Round(i, Globals.ReportRoundSigDig);
                    }
                    OLDRaw = i.ToString();
                    Raw = i.ToString(CultureInfo.InvariantCulture);
                }
                else if (o is double)
                {
                    double d = (double)o;
                    if (round && Globals.ReportRoundData)
                    {
                        d = Utils.Round(d, Globals.ReportRoundSigDig);
                    }
                    OLDRaw = d.ToString();
                    Raw = d.ToString(CultureInfo.InvariantCulture);
                }
                else if (Utils.AtDebugLevel1)
                {
                    logger.Warn("Unexpected object type " + o.GetType()?.ToString() + " value " + o?.ToString());
                }
            }
#pragma warning restore IDE0019

            // Excel and QUANT get the invariant text and the other formats get the current-culture
            // text. Example: 1.5 under a culture whose decimal separator is a comma gives "1.5"
            // for Excel and "1,5" for CSV.
            return RType == ReportTypes.EXCEL_XML || RType == ReportTypes.QUANT ? Raw : OLDRaw;
        }

        private static void NumberRowCell(int col, object o, int style = -1, bool round = false, string units = null)
        {
            {
                // The string from NumberAsString is already culture-chosen for the active format.
                // units reach only PDF and print, and PDF falls back to style 8 like
                // StringRowCell.
                string OLDRaw = NumberAsString(o, round);

                switch (RType)
                {
                    case ReportTypes.EXCEL_XML:
                        XML.ExcelNumberCell(xwriter, col, OLDRaw, style);
                        break;
                    case ReportTypes.CSV:
                    case ReportTypes.QUANT:
                        CSV.AddNumberRowData(swriter, OLDRaw, col);
                        break;
                    case ReportTypes.PDF:
                        if (style < 0) style = 8;
                        PDF.AddNumberRowData(col, OLDRaw, style, units);
                        break;
                    case ReportTypes.PRINT:
                        XPS.AddNumberRowData(col, OLDRaw, style, units);
                        break;
                    case ReportTypes.DATA_XML:
                        break;
                }
            }
        }

        private static void SheetLinkCell(string sheet)
        {
            // Writes to xwriter whatever RType is, so it is only meaningful while an Excel report
            // is being built.
            XML.ExcelSheetLinkCell(xwriter, sheet);
        }

        private static void LargeVolumeNumberRowCell(int col, double d, int style = -1, bool UseVeryLgFillFormat = false, string units = null)
        {
            // Two renderings are built. OLDRaw uses the formatter's defaults and Raw passes false
            // and true as the extra arguments. UseVeryLgFillFormat picks which volume formatter
            // produces both.
            string OLDRaw = UseVeryLgFillFormat ? Utils.Vol2VeryLgFillVolString(d) : Utils.Vol2LgVolString(d);
            string Raw = UseVeryLgFillFormat ? Utils.Vol2VeryLgFillVolString(d, false, true) : Utils.Vol2LgVolString(d, false, true);

            // Excel and QUANT get Raw, while CSV, PDF and print get OLDRaw. Unlike NumberRowCell,
            // a negative style is passed to PDF unchanged instead of falling back to 8.
            switch (RType)
            {
                case ReportTypes.EXCEL_XML:
                    XML.ExcelNumberCell(xwriter, col, Raw, style);
                    break;
                case ReportTypes.CSV:
                    CSV.AddNumberRowData(swriter, OLDRaw, col);
                    break;
                case ReportTypes.QUANT:
                    CSV.AddNumberRowData(swriter, Raw, col);
                    break;
                case ReportTypes.PDF:
                    PDF.AddNumberRowData(col, OLDRaw, style, units);
                    break;
                case ReportTypes.PRINT:
                    XPS.AddNumberRowData(col, OLDRaw, style, units);
                    break;
                case ReportTypes.DATA_XML:
                    break;
            }
        }
    }
}
