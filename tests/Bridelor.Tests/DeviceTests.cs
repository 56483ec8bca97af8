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
    [InlineData(7, "(7)")]
    public void HeadStatus_NamedOrShownAsNumber(int status, string name)
    {
        Assert.Equal(name, Device.DHStatusString(status));
    }

    [Theory]
    [InlineData(HpdFamily.CCCF_CELLS_BULK, Family.CellsBulk, HpdFamily.CCCF_CELLS_BULK)]
    [InlineData(HpdFamily.CCCF_CELLS_COUNTED_3, Family.CellsCounted3, HpdFamily.CCCF_PLUS)]   // no way back
    [InlineData(HpdFamily.CasPrim, Family.Plus, HpdFamily.CCCF_PLUS)]                        // unlisted: Plus
    public void CassetteFamily_MapsFromTheDeviceAndBack(HpdFamily reported, Family family, HpdFamily back)
    {
        Assert.Equal(family, Device.Map(reported));
        Assert.Equal(back, Device.Map(family));
    }

    [Fact]
    public void HeadType_MapsBothWays_AndTypesTheDeviceDoesNotKnowAreStandardVolume()
    {
        Assert.Equal(Type.HighVolSF, Device.Map(HpdType.DHTYPE_HIGHVOL_SF));
        Assert.Equal(HpdType.DHTYPE_HIGHVOL_SF, Device.Map(Type.HighVolSF));
        Assert.Equal(HpdType.DHTYPE_STANDARDVOL, Device.Map(Type.LegacyT8));
        Assert.Equal(Type.StandardVol, Device.Map((HpdType)99));
    }

    [Fact]
    public void RomClass_GivesTheCassetteFamily()
    {
        Assert.Equal(Family.CellsCounted1, Device.CassetteFamilyFromROMClass(12));
        Assert.Equal(Family.Plus, Device.CassetteFamilyFromROMClass(24));   // unlisted ROM classes: Plus
        Assert.True(Cassette.IsCellFamily(Family.CellsCounted1));
        Assert.True(Cassette.IsCellFamily(Family.CellsBulk));
        Assert.False(Cassette.IsCellFamily(Family.Plus));
    }
}
