using JalmeZa.Core.Firmware;

namespace JalmeZa.Core.Tests;

public sealed class FirmwareCatalogTests
{
    private static readonly FirmwareMapCatalog Maps = new(typeof(FirmwareCatalogTests).Assembly, "K-Test", ".JalmeZaCoreMaps.");

    [Theory]
    [InlineData(false, "b,a,old")]
    [InlineData(true, "beta,other,b,a,old")]
    public void ForDeviceListsTheBidsReleasesNewestSidThenNewestDate(bool includeNonStable, string labels)
    {
        FirmwareRelease Release(string label, ushort bid, ushort sid, string channel, string published)
            => new() { Label = label, Bid = bid, Sid = sid, Channel = channel, Published = published };
        var index = new FirmwareIndex
        {
            Releases =
            {
                Release("old", 0x1201, 5, "stable", "2024-01-01T00:00:00Z"),
                Release("a", 0x1201, 7, "STABLE", "2023-05-01T00:00:00Z"),
                Release("beta", 0x1201, 9, "beta", "2024-02-01T00:00:00Z"),
                Release("b", 0x1201, 7, "stable", "2024-06-01T00:00:00Z"),
                Release("other", 0x0400, 8, "stable", "2024-03-01T00:00:00Z"),
                Release("foreign", 0x0500, 9, "stable", "2024-03-01T00:00:00Z"),
            },
        };
        var bids = includeNonStable ? new ushort[] { 0x1201, 0x0400 } : new ushort[] { 0x1201 };

        Assert.Equal(labels, string.Join(",", index.ForDevice(bids, includeNonStable).Select(r => r.Label)));
    }

    [Theory]
    [InlineData(32, "1.0")]
    [InlineData(16, "2.0")]
    [InlineData(64, "2.0")]
    [InlineData(112, "3.0[x]")]
    [InlineData(8, "1.0")]
    [InlineData(0, "1.0")]
    public void ResolvePicksTheRevisionForASid(int sid, string id)
        => Assert.Equal(id, Maps.Resolve((ushort)sid).Id);

    [Fact]
    public void CreateModelConvertsTheMapParameters()
    {
        var model = Maps.CreateModel(32);

        Assert.Equal(("K-Test", "1.0"), (model.DeviceModel, model.Version));
        Assert.Equal(new object?[] { true, (byte)3, (short)-2, 1.5f, "abc", null }, model.Parameters.Select(p => p.Value));
        var tag = model.Parameters[4];
        Assert.Equal(("Info", "Tag", (ushort)5, "string", (int?)8, "Label"), (tag.Category, tag.Name, tag.ModbusHoldingRegisterAddress, tag.DataType, tag.MaxLength, tag.Description));
        Assert.True(model.Parameters[3].IsReadOnly);
        Assert.Equal("L2.0", Maps.CreateModel("2.0").Version);
    }
}
