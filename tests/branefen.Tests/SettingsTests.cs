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
        Assert.Equal(DelimOpts.CustomRegion, Globals.ParseDelimOpt(DelimOpts.CustomRegion.ToString()));
        Assert.Equal("fr-FR", Globals.ParseCultureOpt(CultureInfo.GetCultureInfo("fr-FR").Name).Name);
    }

    [Fact]
    public void Parsers_GiveTheDefaultForUnknownText()
    {
        Assert.Equal(LayoutOpts.Grid, Globals.ParseLayoutOpt("Diagonal"));
        Assert.Same(CultureInfo.CurrentCulture, Globals.ParseCultureOpt("no culture!"));
    }
}
