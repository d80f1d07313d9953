using System.Globalization;
using JalmeZa.Core.Firmware;
using JalmeZa.Core.Firmware.Engine;

namespace JalmeZa.Core.Tests;

/// <summary>
/// The release repository on a folder (the example's published one, copied beside the tests) and
/// the image check the update dialog runs before it asks anything.
/// </summary>
public sealed class FirmwareTests : IDisposable
{
    private static readonly string Published = Path.Combine(AppContext.BaseDirectory, "firmware");
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "fwrepo-" + Guid.NewGuid().ToString("N"));

    public FirmwareTests()
    {
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        Directory.CreateDirectory(_dir);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private string Cache => Path.Combine(_dir, "cache");

    [Fact]
    public async Task AFolderSourceListsTheBoardsReleasesAndEachImageMatchesItsHash()
    {
        var repository = new FirmwareRepository(Published, Cache);

        var result = await repository.GetIndexAsync();

        Assert.Equal((false, null), (result.FromCache, result.Error));
        Assert.Equal(new[] { "1.3", "1.2" }, result.Index!.ForDevice([0x0431], false).Select(r => r.Label));
        foreach (var release in result.Index.Releases)
            Assert.Equal(release.Sha256, IntelHexParser.ParseFile(await repository.GetImageAsync(release)).Sha256);
    }

    [Fact]
    public async Task AnUnreachableSourceFallsBackToTheCachedIndex()
    {
        var missing = new FirmwareRepository(Path.Combine(_dir, "missing"), Cache);
        Assert.Null((await missing.GetIndexAsync()).Index);
        await new FirmwareRepository(Published, Cache).GetIndexAsync();

        var result = await missing.GetIndexAsync();

        Assert.True(result.FromCache);
        Assert.NotNull(result.Error);
        Assert.Equal(3, result.Index!.Releases.Count);
    }

    [Fact]
    public async Task AnImageThatDoesNotMatchItsHashIsRefusedAndNotCached()
    {
        var source = Path.Combine(_dir, "source");
        Directory.CreateDirectory(source);
        foreach (var file in Directory.GetFiles(Published)) File.Copy(file, Path.Combine(source, Path.GetFileName(file)));
        File.AppendAllText(Path.Combine(source, "board-1.3.hex"), "\r\n"); // still a valid HEX
        var repository = new FirmwareRepository(source, Cache);
        var release = (await repository.GetIndexAsync()).Index!.Releases.Single(r => r.File == "board-1.3.hex");

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => repository.GetImageAsync(release));

        Assert.Equal(ChromeText.Get("Fw_HashMismatch"), error.Message);
        Assert.Empty(Directory.GetFiles(Cache, "*.hex"));
    }

    [Theory]
    [InlineData(":020000040000FA\n:0410000020EF08F0E5\n:00000001FF", "PIC18F46K22", null)]
    [InlineData(":020000040000FA\n:0410000020EF08F0E6\n:00000001FF", "PIC18F46K22", "IntelHexChecksumMismatch")]
    [InlineData(":020000040001F9\n:06000000010203040506E5\n:00000001FF", "PIC18F46K22", "HexAddressOutsideWritableRegion")]
    [InlineData(":020000040030CA\n:0100000011EE\n:00000001FF", "PIC18F46K22", "HexContainsNoApplicationFlash")]
    [InlineData(":00000001FF", "PIC18F66K80", "Fw_UnknownMcu")]
    public void CheckImageGivesTheMessagesThatStopAnUpdate(string hex, string mcu, string? problem)
    {
        var path = Path.Combine(_dir, "image.hex");
        File.WriteAllText(path, hex);

        var messages = FirmwareUpdater.CheckImage(path, new FirmwareUpdateTarget { Mcu = mcu }, out var image);

        Assert.Equal(problem switch
        {
            null => [],
            "HexAddressOutsideWritableRegion" => Enumerable.Range(0x10000, 5).Select(a => Strings.Format(problem, a, "PIC18F46K22")).ToArray(),
            "Fw_UnknownMcu" => [string.Format(ChromeText.Get(problem), mcu)],
            "IntelHexChecksumMismatch" => [string.Format(ChromeText.Get("Fw_HexLine"), 2, Strings.Get(problem))],
            _ => new[] { Strings.Get(problem) },
        }, messages);
        Assert.Equal(problem is "IntelHexChecksumMismatch" or "Fw_UnknownMcu", image is null);
    }
}
