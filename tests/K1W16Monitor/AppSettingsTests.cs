using System.Text.Json;

namespace K1W16Monitor.Tests;

public sealed class AppSettingsTests
{
    const string Long = "0123456789012345678901234567890 tail";   // space at index 31

    [Theory]
    [InlineData(nameof(AppSettings.PollIntervalSeconds), "0", "1")]
    [InlineData(nameof(AppSettings.LogIntervalSeconds), "-5", "1")]
    [InlineData(nameof(AppSettings.RetentionDays), "-1", "0")]
    [InlineData(nameof(AppSettings.LoggedChannels), "[16,0,3,3,17,1]", "1|3|16")]
    [InlineData(nameof(AppSettings.LoggedChannels), "null", "")]
    [InlineData(nameof(AppSettings.ChannelAliases), "[\" a \",null,\"" + Long + "\"]",
                "a||0123456789012345678901234567890|||||||||||||")]
    [InlineData(nameof(AppSettings.ChannelAliases), "null", "|||||||||||||||")]
    [InlineData(nameof(AppSettings.TcpBindAddress), "\" \"", "0.0.0.0")]
    [InlineData(nameof(AppSettings.WindowBounds), "[10,10,199,300]", "")]
    public void NormalizePullsValuesIntoRange(string property, string json, string expected)
    {
        var s = JsonSerializer.Deserialize<AppSettings>($"{{\"{property}\":{json}}}")!.Normalize();

        var value = typeof(AppSettings).GetProperty(property)!.GetValue(s);
        Assert.Equal(expected, value is System.Collections.IEnumerable list and not string
                                   ? string.Join("|", list.Cast<object>()) : $"{value}");
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        using var box = new Sandbox();
        var s = box.Settings();
        s.TcpMode = TcpMode.Gateway;
        s.ChannelAliases = ["Boiler"];
        s.Save();

        Assert.Contains("\"Gateway\"", File.ReadAllText(AppSettings.FilePath));
        var loaded = AppSettings.Load();
        Assert.Equal((TcpMode.Gateway, "Boiler", 16, s.LogDirectory),
                     (loaded.TcpMode, loaded.AliasOf(1), loaded.ChannelAliases.Count, loaded.LogDirectory));
    }

    [Fact]
    public void CorruptFileLoadsDefaultsAndIsKeptAsBad()
    {
        using var box = new Sandbox();
        Directory.CreateDirectory(AppSettings.Folder);
        File.WriteAllText(AppSettings.FilePath, "{\"TcpPort\": 1502, \"TcpMode\": \"Gate");

        var s = AppSettings.Load();

        Assert.Equal((502, TcpMode.Server), (s.TcpPort, s.TcpMode));
        Assert.Equal("{\"TcpPort\": 1502, \"TcpMode\": \"Gate", File.ReadAllText(AppSettings.FilePath + ".bad"));
    }
}
