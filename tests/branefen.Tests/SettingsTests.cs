using System.Globalization;
using branefen;
using Xunit;

/// <summary>
/// Start and close: Persist writes each option with ToString and reads it back through the
/// Globals parsers.
/// </summary>
public class SettingsTests
{
    [Fact]
    public void Parsers_ReadBackWhatPersistWrites()
    {
        foreach (LayoutOpts value in new[] { LayoutOpts.Grid, LayoutOpts.ByRows, LayoutOpts.ByCols })
            Assert.Equal(value, Globals.ParseLayoutOpt(value.ToString()));
        foreach (DelimOpts value in new[] { DelimOpts.Regional, DelimOpts.Comma, DelimOpts.Tab, DelimOpts.CustomChar, DelimOpts.CustomRegion })
            Assert.Equal(value, Globals.ParseDelimOpt(value.ToString()));
        foreach (FormatOpts value in new[] { FormatOpts.Regional, FormatOpts.Invariant, FormatOpts.CustomRegion })
            Assert.Equal(value, Globals.ParseFormatOpt(value.ToString()));
        Assert.Equal(OutFormatOpts.Grid, Globals.ParseOutFormatOpt(OutFormatOpts.Grid.ToString()));
        Assert.Equal(OutByRowsOrColsOpts.Cols, Globals.ParseOutByRowsOrColsOpt(OutByRowsOrColsOpts.Cols.ToString()));
        Assert.Equal("fr-FR", Globals.ParseCultureOpt(CultureInfo.GetCultureInfo("fr-FR").Name).Name);
        Assert.Equal(CultureInfo.InvariantCulture, Globals.ParseCultureOpt(CultureInfo.InvariantCulture.Name));
    }

    [Fact]
    public void Parsers_GiveTheDefaultForUnknownText()
    {
        Assert.Equal(LayoutOpts.Grid, Globals.ParseLayoutOpt("Diagonal"));
        Assert.Equal(DelimOpts.Regional, Globals.ParseDelimOpt(""));
        Assert.Equal(FormatOpts.Regional, Globals.ParseFormatOpt("Roman"));
        Assert.Equal(OutFormatOpts.Table, Globals.ParseOutFormatOpt("Pie"));
        Assert.Equal(OutByRowsOrColsOpts.Rows, Globals.ParseOutByRowsOrColsOpt("Spiral"));
        Assert.Same(CultureInfo.CurrentCulture, Globals.ParseCultureOpt("no culture!"));
    }
}
