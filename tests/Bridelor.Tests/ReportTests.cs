/*
 * Checks pieces of report output on their own: the spreadsheet XML writer, the CSV section header,
 * per-well dispense totals on WellReportData, QUANT reporter names and PDF page sizes. Excel
 * places a test body between the start-document and end-document calls on an in-memory writer,
 * then reloads the text as an XmlDocument. Ns registers the spreadsheet and excel namespaces so
 * that XPath can reach their nodes. In the well figure tests, -1 as the fluid argument means all
 * fluids and any other value selects one fluid ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Bridelor;
using Xunit;

/// <summary>
/// Reports. Reports itself (Fluid fields) and the row writers of CSV and PDF (Utils, Globals) do
/// not load under Mono; the Excel XML writer, CSV's sections, the per-well dispense figures, the
/// QUANT strings and the PDF page sizes do.
/// </summary>
public class ReportTests
{
    private static XmlDocument Excel(Action<XmlWriter> body)
    {
        // The document is built in memory, and its text is read only after the using block has
        // closed the writer, so every pending end tag has been written by then.
        var text = new StringWriter();
        using (XmlWriter writer = XmlWriter.Create(text, XML.GetWriterSettings()))
        {
            // The body must sit between StartExcelDocument and EndExcelDocument, or the Workbook
            // element around it is never opened or closed.
            XML.StartExcelDocument(writer);
            body(writer);
            XML.EndExcelDocument(writer);
        }
        var doc = new XmlDocument();
        doc.LoadXml(text.ToString());
        return doc;
    }

    private static XmlNamespaceManager Ns(XmlDocument doc)
    {
        var ns = new XmlNamespaceManager(doc.NameTable);
        // XPath cannot match elements in a default namespace without a prefix, so both namespaces
        // are mapped to prefixes here.
        ns.AddNamespace("ss", XML.NS_SPREADSHEET);
        ns.AddNamespace("x", XML.NS_EXCEL);
        return ns;
    }

    [Fact]
    public void ExcelSheet_AsTheReportWritesIt_IsASpreadsheetWithColumnsRowsAndCells()
    {
        XmlDocument doc = Excel(w =>
        {
            XML.StartExcelWorksheet(w, "Fluids", 1);
            // ExcelColumnDefsBegin takes no writer, and the two columns after it are expected to
            // get indices 1 and 2.
            XML.ExcelColumnDefsBegin();
            XML.ExcelColumn(w, 80);
            XML.ExcelColumn(w, 40);
            XML.ExcelRowBegin(w);
            // An index of -1 writes no ss:Index, and style 3 appears as StyleID "s3".
            XML.ExcelStringCell(w, -1, "DMSO <stock>", 3);
            // The zero-based index 4 is written as ss:Index "5".
            XML.ExcelNumberCell(w, 4, "12.5");
            XML.ExcelDateTimeCell(w, -1, "2024-01-02T03:04:05");
            XML.ExcelRowEnd(w);
            // The break is expected to write two empty rows, giving four rows in all: the cell
            // row, two blanks and the link row.
            XML.ExcelBreak(w);
            XML.ExcelRowBegin(w);
            // The link points at cell A1 of the named sheet, written as "#Plates!A1".
            XML.ExcelSheetLinkCell(w, "Plates");
            XML.ExcelRowEnd(w);
            XML.EndExcelWorksheet(w);
        });
        XmlNamespaceManager ns = Ns(doc);

        Assert.Equal("Workbook", doc.DocumentElement.LocalName);
        Assert.Equal(XML.NS_SPREADSHEET, doc.DocumentElement.NamespaceURI);
        XmlNode table = doc.SelectSingleNode("/ss:Workbook/ss:Worksheet[@ss:Name='Fluids']/ss:Table", ns);
        Assert.Equal(new[] { "1", "2" }, new[] { table.ChildNodes[0].Attributes["ss:Index"].Value, table.ChildNodes[1].Attributes["ss:Index"].Value });
        XmlNodeList rows = table.SelectNodes("ss:Row", ns);
        Assert.Equal(4, rows.Count);
        XmlNodeList cells = rows[0].SelectNodes("ss:Cell", ns);
        Assert.Equal("s3", cells[0].Attributes["ss:StyleID"].Value);
        Assert.Equal("DMSO <stock>", cells[0].InnerText);
        Assert.Equal("5", cells[1].Attributes["ss:Index"].Value);
        Assert.Equal("Number", cells[1].SelectSingleNode("ss:Data/@ss:Type", ns).Value);
        Assert.Equal("DateTime", cells[2].SelectSingleNode("ss:Data/@ss:Type", ns).Value);
        Assert.Equal(0, rows[1].ChildNodes.Count + rows[2].ChildNodes.Count);
        Assert.Equal("#Plates!A1", rows[3].FirstChild.Attributes["ss:HRef"].Value);
        // The freeze argument of 1 comes back as SplitHorizontal 1 in the worksheet options.
        Assert.Equal("1", doc.SelectSingleNode("//x:WorksheetOptions/x:SplitHorizontal", ns).InnerText);
    }

    [Theory]
    [InlineData(0, -1, null, null)]   // no options at all
    [InlineData(2, -1, "2", null)]    // frozen header rows only
    [InlineData(0, 5, null, "5")]     // tab colour only
    public void ExcelWorksheetOptions_OnlyForFrozenRowsOrTabColour(int freeze, int tab, string split, string colour)
    {
        // A freeze of 0 with a tab of -1 means neither option is set, and the whole
        // WorksheetOptions element is then left out.
        XmlDocument doc = Excel(w => { XML.StartExcelWorksheet(w, "S", freeze, tab); XML.EndExcelWorksheet(w); });
        XmlNamespaceManager ns = Ns(doc);
        Assert.Equal(split != null || colour != null, doc.SelectSingleNode("//x:WorksheetOptions", ns) != null);
        Assert.Equal(split, doc.SelectSingleNode("//x:SplitHorizontal", ns)?.InnerText);
        Assert.Equal(colour, doc.SelectSingleNode("//x:TabColorIndex", ns)?.InnerText);
    }

    [Fact]
    public void ExcelCells_NonNumbersEmptyTheData_NullKeepsTheCell_LineBreaksStayBreaks()
    {
        XmlDocument doc = Excel(w =>
        {
            XML.StartExcelWorksheet(w, "S");
            XML.ExcelRowBegin(w);
            // NaN and Infinity still produce a cell, but its data text is empty.
            XML.ExcelNumberCell(w, -1, "NaN");
            XML.ExcelNumberCell(w, -1, "Infinity");
            // A null string still writes the cell with its style, but the cell has no child nodes.
            XML.ExcelStringCell(w, -1, null, 2);
            // The two-character sequence backslash-n becomes a real line break, and the trailing
            // carriage return does not appear in the text.
            XML.ExcelStringCell(w, -1, "line 1\\nline 2\nline 3\r");
            // With the last flag set, the string is written as markup, so B becomes an element
            // inside the cell's data node.
            XML.ExcelStringCell(w, -1, "<B>raw</B>", -1, true);
            XML.ExcelRowEnd(w);
            XML.EndExcelWorksheet(w);
        });
        XmlNodeList cells = doc.SelectNodes("//ss:Cell", Ns(doc));
        Assert.Equal("", cells[0].InnerText);
        Assert.Equal("", cells[1].InnerText);
        Assert.Equal("s2", cells[2].Attributes["ss:StyleID"].Value);
        Assert.False(cells[2].HasChildNodes);
        Assert.Equal("line 1\nline 2\nline 3", cells[3].InnerText);
        Assert.Equal("B", cells[4].FirstChild.FirstChild.Name);
    }

    [Theory]
    [InlineData(false, "\n\n\n\"Plate 1, Fluids\"\n")]
    [InlineData(true, "\"Plate 1, Fluids\"\n")]
    public void CsvSection_QuotedLabelAfterThreeBlankLines(bool suppressSpace, string expected)
    {
        // The line ending is fixed to "\n" so the expected strings are the same on every platform.
        var writer = new StringWriter { NewLine = "\n" };
        CSV.BeginSection(writer, "Plate 1, Fluids", suppressSpace);
        Assert.Equal(expected, writer.ToString());
    }

    [Fact]
    public void WellFigures_SumPerFluidOrOverAll_FromTheDispensesTheDeviceReported()
    {
        var start = new DateTime(2024, 5, 6, 7, 8, 9);
        var well = new WellReportData();
        // The fifth argument is the desired volume: over all fluids 10 + 5 = 15, and fluid 2 alone
        // gives 5.
        well.Dispensed.Add(new WellDispense(1, 0, 2, start, 10, 9.5));
        well.Dispensed.Add(new WellDispense(2, 0, 3, start.AddSeconds(4), 5, 5));
        // Over all records the pulses are 40 + 20 + 2 = 62. For fluid 1 the drops are 38 + 1 = 39,
        // the times 0.5 + 0.75 = 1.25, the minimum and maximum temperatures 21 and 27, and the
        // masks "A, C". The target volumes over all records are 10 + 5 + 1 = 16.
        well.DispensedEx.Add(new WellDispenseEx(1, 0.5, 21, 25, 40, 38, 10, "A", new List<int> { 3, 4 }, null, null, null, 9));
        well.DispensedEx.Add(new WellDispenseEx(2, 0.25, 19, 23, 20, 20, 5, "B"));
        well.DispensedEx.Add(new WellDispenseEx(1, 0.75, 22, 27, 2, 1, 1, "C"));

        Assert.Equal(15, well.TotalVolumeDesired(-1));
        Assert.Equal(5, well.TotalVolumeDesired(2));
        Assert.Equal(start, well.FirstStartTime(-1));
        // For fluid 2 the first start time is that of its only dispense, four seconds after the
        // first.
        Assert.Equal(start.AddSeconds(4), well.FirstStartTime(2));
        Assert.Equal(62, well.TotalPulses(-1));
        Assert.Equal(39, well.TotalDrops(1));
        Assert.Equal(1.25, well.TotalDispenseTime(1));
        Assert.Equal(16, well.TotalTargetVol(-1));
        Assert.Equal(19, well.MinTemp(-1));
        Assert.Equal(27, well.MaxTemp(1));
        Assert.Equal("A, C", well.Masks(1));
        // Only the first record of fluid 1 has pulses per burst and peaks, so those are the values
        // returned.
        Assert.Equal(new List<int> { 3, 4 }, well.PulsesPerBurst(1));
        Assert.Equal(9, well.TotalPeaks(1));
        Assert.Equal(DISPENSE_NOTE.None, well.CellDispenseNote(1));
    }

    [Fact]
    public void WellFigures_WithoutAMatch_GiveTheirNoDataValues()
    {
        var well = new WellReportData();
        // With no dispenses, the start time is DateTime.MinValue, while temperatures and peaks use
        // -1 to mean no data.
        Assert.Equal(DateTime.MinValue, well.FirstStartTime(-1));
        Assert.Equal(-1, well.MinTemp(3));
        Assert.Equal(-1, well.MaxTemp(3));
        Assert.Equal(-1, well.TotalPeaks(3));
        well.DispensedEx.Add(new WellDispenseEx(1, 0, 0, 0, 0, 0, 0, "A"));
        Assert.Equal("A", well.Masks(-1));        // one record: its mask
        well.DispensedEx.Add(new WellDispenseEx(2, 0, 0, 0, 0, 0, 0, "B"));
        Assert.Equal("", well.Masks(-1));         // several fluids' masks are not joined
        // When no record carries pulses per burst the result is null, and peaks stay at -1.
        Assert.Null(well.PulsesPerBurst(-1));
        Assert.Equal(-1, well.TotalPeaks(-1));
    }

    [Theory]
    [InlineData(PCRReporters.MustangPurple, "Mustang Purple", "MUSTANG PURPLE")]
    [InlineData(PCRReporters.Undefined, "", "")]
    public void QuantReporter_DisplayAndExportNames(PCRReporters reporter, string display, string export)
    {
        // The display name is in title case with a space and the export name is upper case.
        // Undefined gives empty strings and a null value-and-string result.
        Assert.Equal(display, Quant.ReporterDisplayString(reporter));
        Assert.Equal(export, Quant.ReporterExportString(reporter));
        Assert.Equal(reporter == PCRReporters.Undefined, Quant.ReporterValueAndString(reporter) == null);
    }

    [Theory]
    [InlineData(0, PDF.PageSize.Letter, 612, 792)]
    [InlineData(1, PDF.PageSize.A4, 595, 842)]
    [InlineData(7, PDF.PageSize.Letter, 612, 792)]   // any other choice is Letter
    public void PdfPageSizeSetting_ChoiceToStoredSizeToPoints(int choice, PDF.PageSize size, int width, int height)
    {
        // The choice index is mapped to a stored integer and back. Only choice 1 gives A4; every
        // other choice gives Letter, at 612 x 792 points, while A4 is 595 x 842.
        int stored = PDF.IndexToIntPageSize(choice);
        Assert.Equal(size, PDF.RealPageSize(stored));
        Assert.Equal(size == PDF.PageSize.A4 ? 1 : 0, PDF.IntPageSizeToIndex(stored));
        Assert.Equal(width, PDF.PageWidthInPoints(size));
        Assert.Equal(height, PDF.PageHeightInPoints(size));
    }
}
