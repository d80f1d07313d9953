/*
 * Tests the update client from JalmeZa.Core.Updates directly, plus the installed-copy gate of
 * UpdateService. Publish writes a package into a folder, together with an update.json naming it
 * with its upper-case hex SHA-256. UpdateClient reads that folder as its source. The cases cover
 * version comparison, refusal to check from an uninstalled copy, and the lenient version parser.
 */
using System.Security.Cryptography;
using JalmeZa.Core.Updates;

namespace K1W16Monitor.Tests;

public sealed class UpdateTests
{
    /// <summary>A folder source holding update.json and the package it names.</summary>
    static UpdateManifest Publish(string dir, string version, byte[] package)
    {
        var file = $"K1W16Monitor-{Guid.NewGuid():N}-setup.exe";
        var sha = BitConverter.ToString(SHA256.Create().ComputeHash(package)).Replace("-", "");
        File.WriteAllBytes(Path.Combine(dir, file), package);
        File.WriteAllText(Path.Combine(dir, "update.json"),
                          $"{{\"version\":\"{version}\",\"file\":\"{file}\",\"sha256\":\"{sha}\"}}");
        return new UpdateManifest { Version = version, File = file, Sha256 = sha };
    }

    /// <summary>
    /// v1.2.0 is newer than 1.1 despite its prefix. 1.1 published against a current 1.1.0 counts as
    /// the same version, so no update is returned.
    /// </summary>
    [Theory]
    [InlineData("v1.2.0", "1.1", true)]
    [InlineData("1.1", "1.1.0", false)]
    public async Task CheckFindsOnlyANewerVersion(string published, string current, bool newer)
    {
        using var box = new Sandbox();
        Publish(box.Dir, published, [1, 2, 3]);

        var update = await new UpdateClient(box.Dir).CheckAsync(new Version(current));

        Assert.Equal(newer ? published : null, update?.Version);
    }

    [Fact]
    public async Task ACopyNotInstalledByTheInstallerNeverChecks()
    {
        using var box = new Sandbox();
        Publish(box.Dir, "99.0", [1]);
        var settings = box.Settings();
        settings.UpdateSource = box.Dir;
        using var updates = new UpdateService(() => settings);

        Assert.Equal(UpdateState.NotInstalled, await updates.CheckAsync(manual: true));
        // A null LastCheck shows that NotInstalled is returned without any check being recorded.
        Assert.Null(updates.LastCheck);
    }

    /// <summary>
    /// Results are always padded to four parts. A leading v or V and surrounding spaces are
    /// dropped, and text after a hyphen or plus is ignored. Unparsable or null text gives null.
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.2.0.0")]
    [InlineData(" v1.2.3 ", "1.2.3.0")]
    [InlineData("V2-beta", "2.0.0.0")]
    [InlineData("1.2.3+sha.1", "1.2.3.0")]
    [InlineData("1.2.3.4", "1.2.3.4")]
    [InlineData("abc", null)]
    [InlineData(null, null)]
    public void ParseVersionAcceptsPrefixesAndSuffixes(string? text, string? expected)
        => Assert.Equal(expected, UpdateClient.ParseVersion(text)?.ToString());
}
