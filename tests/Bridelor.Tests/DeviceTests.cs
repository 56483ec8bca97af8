using Bridelor;
using Xunit;
using Family = Bridelor.Device.CassetteFamily;
using HpdFamily = HPD.D100.CassetteFamily;
using HpdType = HPD.D100.DHType;
using Type = Bridelor.Device.DHType;

/// <summary>
/// What the device reports, in the program's terms: error and head status codes, cassette families
/// and head types. Device.Initialize (Utils.AppDataPath, Globals) does not load under Mono, so the
/// device stand-in is never opened here and the instrument utilities cannot run.
/// </summary>
public class DeviceTests
{
    [Fact]
    public void DeviceCodes_NameTheErrorAndChainTheLastFailure()
    {
        Assert.Equal("HW_ERROR_NOPLATE", Device.ErrorOrStatusCodeString(-5));
        Assert.Equal("S.Device.NOPLATE", Device.ErrorOrStatusDetailKey(-5));
        Assert.Null(Device.ErrorOrStatusDetailKey(-3));
        Assert.Equal("UNKNOWN device error code: 42", Device.ErrorOrStatusCodeString(42));
        Assert.Null(Device.ErrorOrStatusDetailKey(42));

        Assert.False(Device.IsError((int)hpdintf.Defines.DEVICEERROR.HW_OK));
        Assert.False(Device.IsError((int)hpdintf.Defines.DEVICEERROR.DEVICE_OK));
        Assert.True(Device.IsError(-1));

        int chained = 0;
        Assert.Equal(0, Device.ChainErr(ref chained, 0));
        Assert.Equal(-3, Device.ChainErr(ref chained, -3));
        Assert.Equal(-3, Device.ChainErr(ref chained, 0));   // a later success keeps the failure
    }

    [Theory]
    [InlineData(201, "OK")]
    [InlineData(-202, "USED")]
    [InlineData(-205, "VDDFAIL")]
    [InlineData(7, "(7)")]
    public void HeadStatus_NamedOrShownAsNumber(int status, string name)
    {
        Assert.Equal(name, Device.DHStatusString(status));
    }

    [Theory]
    [InlineData(HpdFamily.CCCF_CELLS_BULK, Family.CellsBulk, HpdFamily.CCCF_CELLS_BULK)]
    [InlineData(HpdFamily.CCCF_CELLS_COUNTED_1, Family.CellsCounted1, HpdFamily.CCCF_CELLS_COUNTED_1)]
    [InlineData(HpdFamily.CCCF_CELLS_COUNTED_3, Family.CellsCounted3, HpdFamily.CCCF_PLUS)]   // no way back
    [InlineData(HpdFamily.CCCF_SURFACTANT_FREE, Family.SurfactantFree, HpdFamily.CCCF_SURFACTANT_FREE)]
    [InlineData(HpdFamily.CasPrim, Family.Plus, HpdFamily.CCCF_PLUS)]                        // unlisted: Plus
    public void CassetteFamily_MapsFromTheDeviceAndBack(HpdFamily reported, Family family, HpdFamily back)
    {
        Assert.Equal(family, Device.Map(reported));
        Assert.Equal(back, Device.Map(family));
    }

    [Theory]
    [InlineData(HpdType.DHTYPE_STANDARDVOL, Type.StandardVol)]
    [InlineData(HpdType.DHTYPE_HIGHVOL_SF, Type.HighVolSF)]
    [InlineData(HpdType.DHTYPE_CELLBULK_HIGHVOL, Type.CellBulkHighVol)]
    [InlineData(HpdType.DHTYPE_CELLCOUNTED_1, Type.CellCounted1)]
    public void HeadType_MapsBothWays(HpdType reported, Type type)
    {
        Assert.Equal(type, Device.Map(reported));
        Assert.Equal(reported, Device.Map(type));
    }

    [Fact]
    public void HeadTypesTheDeviceDoesNotKnow_AreStandardVolume()
    {
        Assert.Equal(HpdType.DHTYPE_STANDARDVOL, Device.Map(Type.CellCounted2));
        Assert.Equal(HpdType.DHTYPE_STANDARDVOL, Device.Map(Type.LegacyT8));
        Assert.Equal(Type.StandardVol, Device.Map((HpdType)99));
    }

    [Theory]
    [InlineData(12, Family.CellsCounted1, true, false)]
    [InlineData(25, Family.CellsCounted1, true, false)]
    [InlineData(24, Family.Plus, false, false)]   // unlisted ROM classes: Plus
    public void RomClass_GivesTheCassetteFamily(int romClass, Family family, bool counted, bool bulk)
    {
        Assert.Equal(family, Device.CassetteFamilyFromROMClass(romClass));
        Assert.Equal(counted, Cassette.IsCountedCellFamily(family));
        Assert.Equal(bulk, Cassette.IsBulkCellFamily(family));
        Assert.Equal(counted || bulk, Cassette.IsCellFamily(family));
        Assert.True(Cassette.IsCellFamily(Family.CellsBulk));
    }
}
