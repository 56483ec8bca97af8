using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Bridelor;
using Xunit;

// Units, XML's column index, CSV's column state and log4net's configuration are static: the tests
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Unit conversions. Units' lookups and linear/log conversions load under Mono; its Current*
/// members, logM checks and Utils' unit helpers (Vol2*, *2Vol) reach Globals or Utils and cannot.
/// </summary>
public class UnitsTests
{
    public UnitsTests()
    {
        Units.Initialize();
    }

    [Fact]
    public void UnitsWrittenByID_AreFoundAgain_InTheirOwnKind()
    {
        // Protocol and settings files store a unit as its ID and read it back by that string.
        Assert.Equal(UnitID.mg_mL, Units.FindConcentrationUnitByStringID("mg_mL").ID);
        Assert.Equal(UnitID.nL, Units.FindVolumeUnitByStringID("nL").ID);
        Assert.Null(Units.FindConcentrationUnitByStringID("nL"));
    }

    [Theory]
    [InlineData(5, "mM", "uM", 5000)]          // linear, through the default unit
    [InlineData(-3, "logM", "uM", 1000)]       // a logM source is made linear first
    [InlineData(1000, "uM", "logM", -3)]       // a logM destination takes log10 last
    [InlineData(7, "cells/uL", "cells/mL", 7)] // counts pass through unscaled
    public void ConvertBetweenUnits_LinearLogAndCountBranches(double value, string from, string to, double expected)
    {
        Assert.Equal(expected, Units.ConvertBetweenUnits(value, Units.FindUnitByName(from), Units.FindUnitByName(to)), 9);
    }

    [Theory]
    [InlineData(5, "mM", 5000)]
    [InlineData(-3, "logM", 1000)]
    [InlineData(9, "cells/mL", 9)]
    public void ToAndFromDefaultUnits_AreInverse(double value, string unit, double inDefault)
    {
        Unit u = Units.FindUnitByName(unit);
        Assert.Equal(inDefault, Units.ToDefaultUnits(value, u), 9);
        Assert.Equal(value, Units.FromDefaultUnits(inDefault, u), 9);
    }

    [Theory]
    [InlineData("ng/mL", UnitID.ng_mL)]
    [InlineData("cells/uL", UnitID.count_µL)]
    public void FindUnitByName_MatchesNameOrCleanName(string name, UnitID id)
    {
        Assert.Equal(id, Units.FindUnitByName(name).ID);
    }

    [Fact]
    public void FindConcentrationUnitByName_RefusesVolumesAndUnknownNames()
    {
        Assert.Null(Units.FindConcentrationUnitByName("nL"));
        Assert.Null(Units.FindConcentrationUnitByName("furlong"));
        Assert.Equal(UnitID.pM, Units.FindConcentrationUnitByName("PM").ID);
    }

    // Titration values: only this step loads (the rest goes through Fluid and Utils).
    [Theory]
    [InlineData(2, true, 100)]   // log titrations step in log10 space
    [InlineData(2, false, 2)]
    public void TitratingValue_LogLevelsBackToDefaultUnits(double value, bool isLog, double expected)
    {
        Assert.Equal(expected, Titration.ConvertTitratingValueToDefaultUnits(value, isLog), 9);
    }

    [Fact]
    public void CopiedRawFluid_WithNoUnitConcentrationOrFlags_ReadsBackEmpty()
    {
        // A copied plate region serializes its fluids this way for the clipboard.
        var info = new SerializationInfo(typeof(RawFluid), new FormatterConverter());
        ((ISerializable)new RawFluid { Name = "F" }).GetObjectData(info, new StreamingContext());
        var back = (RawFluid)Activator.CreateInstance(typeof(RawFluid), BindingFlags.NonPublic | BindingFlags.Instance,
            null, new object[] { info, new StreamingContext() }, null);
        Assert.Equal("F", back.Name);
        Assert.Null(back.StockConcentration);
        Assert.Null(back.StockConcentrationUnit);
        Assert.Null(back.NoDispense);
    }
}
