using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using branefen;
using Xunit;

// Globals is shared static state: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Opening the dispenser's report: the rows of its Fluids, Plates and Tabular detail sections as
/// MainWindow hands them over (tokens of one row), read with the report's culture.
/// </summary>
public class ReportTests
{
    public ReportTests()
    {
        Globals.ParseCulture = CultureInfo.InvariantCulture;
        Globals.Fluids.Clear();
    }

    // Fluids row as the report writes it: index, name, stock conc, units, class, source plate,
    // source well, no-dispense, by-volume, small molecule, heads, loaded, dispensed.
    private static List<string> FluidRow(string Number, string Name, string Conc, string ByVol)
    {
        return new List<string> { Number, Name, Conc, "mM", "SM", "Source", "A1", "", ByVol, "", "1", "5", "4" };
    }

    // Tabular detail row: plate id, plate, well, row, col, orig well/row/col, fluid, name,
    // cassette, head, time, conc, units, volume, units, total volume.
    private static List<string> DetailRow(string Fluid, string Conc, string Vol)
    {
        return new List<string> { "", "1", "B3", "2", "3", "B3", "2", "3", Fluid, "F", "C1", "1", "12:00", Conc, "uM", Vol, "nL", "100" };
    }

    // A string of 003's dictionary (Strings.xaml, copied beside the tests).
    private static string DispenserString(string Key)
    {
        var strings = new XmlDocument();
        strings.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Strings.xaml"));
        var ns = new XmlNamespaceManager(strings.NameTable);
        ns.AddNamespace("x", "http://schemas.microsoft.com/winfx/2006/xaml");
        return strings.SelectSingleNode("//*[@x:Key='" + Key + "']", ns).InnerText;
    }

    [Fact]
    public void Fluid_BlankConcentrationAndNormalizationName_AndShortRowsAreRefused()
    {
        var backfill = new Fluid(FluidRow("4", "DMSO Normalization", "", ""));
        Assert.False(backfill.HasConc);
        Assert.False(backfill.ByVol);
        Assert.True(backfill.IsBackfill);
        // The dispenser names a run's backfill fluids with S.Run.BackfillFluidName and the class.
        Assert.True(new Fluid(FluidRow("8", string.Format(DispenserString("S.Run.BackfillFluidName"), "DMSO"), "", "X")).IsBackfill);

        // Ten tokens: no units column and no by-volume column.
        Assert.False(new Fluid(FluidRow("5", "B", "1", "X").GetRange(0, 10)).ByVol);
        Assert.Throws<ApplicationException>(() => new Fluid(FluidRow("6", "C", "1", "").GetRange(0, 9)));
        Assert.Throws<ApplicationException>(() => new Fluid(FluidRow("x", "C", "1", "")));
        Assert.Throws<ApplicationException>(() => new Fluid(FluidRow("7", " ", "1", "")));
    }

    [Fact]
    public void Plate_IsNumberedFromZero_AndBadRowsAreRefused()
    {
        Assert.Equal(1, new Plate(new List<string> { "2", "Assay", "BC17", "96 well", "8", "12", "0" }).Number);
        Assert.Throws<ApplicationException>(() => new Plate(new List<string> { "1", "A", "", "96", "eight", "12", "0" }));
        Assert.Throws<ApplicationException>(() => new Plate(new List<string> { "1", "A", "", "96", "8", "12" }));
    }

    [Fact]
    public void Detail_SavesVolumeAndConcentrationPerFluid()
    {
        Globals.Fluids.Add(1, new Fluid(FluidRow("1", "A", "10", "")));
        Globals.Fluids.Add(2, new Fluid(FluidRow("2", "B", "", "")));
        var detail = new Detail(0, 1, 2, 1, 2);

        detail.SaveFluid(DetailRow("1", "2.5", "25"));
        // A fluid without concentration records 0, whatever the row says.
        detail.SaveFluid(DetailRow("2", "n/a", "40"));

        Assert.Equal(2.5, detail.FluidConc.GetValue(1));
        Assert.Equal(25, detail.FluidVol.GetValue(1));
        Assert.Equal(0, detail.FluidConc.GetValue(2));
        Assert.Equal(40, detail.FluidVol.GetValue(2));
    }

    [Fact]
    public void Detail_RefusesBadNumbersAndASecondValue_LeavingTheWellAsItWas()
    {
        Globals.Fluids.Add(1, new Fluid(FluidRow("1", "A", "10", "")));
        var detail = new Detail(0, 0, 0, 0, 0);

        Assert.Throws<ApplicationException>(() => detail.SaveFluid(DetailRow("1", "2", "lots")));
        Assert.Throws<ApplicationException>(() => detail.SaveFluid(DetailRow("1", "much", "2")));
        Assert.Throws<ApplicationException>(() => detail.SaveFluid(DetailRow("one", "2", "2")));
        Assert.False(detail.FluidVol.ContainsKey(1));
        Assert.False(detail.FluidConc.ContainsKey(1));

        detail.SaveFluid(DetailRow("1", "2", "20"));
        Assert.Throws<ApplicationException>(() => detail.SaveFluid(DetailRow("1", "3", "30")));
        Assert.Equal(20, detail.FluidVol.GetValue(1));
    }

    [Fact]
    public void OutputTextCell_KeepsALineBreakAndEscapesPlainText()
    {
        var text = new StringWriter();
        using (XmlWriter w = XmlWriter.Create(text, XML.GetWriterSettings()))
        {
            w.WriteStartElement("Row");
            XML.ExcelStringCell(w, -1, "a\nb & c");
            w.WriteEndElement();
        }
        var doc = new XmlDocument();
        doc.LoadXml(text.ToString());
        Assert.Equal("a\nb & c", doc.DocumentElement.InnerText);
    }
}
