using K1W16Monitor.Device;
using K1W16Monitor.Logging;

namespace K1W16Monitor.Tests;

public sealed class MonitorServiceTests
{
    [Fact]
    public void DemoBoardPollReachesTheSnapshotWithNamesValuesAndAliases()
    {
        using var box = new Sandbox();
        var settings = box.Settings();
        settings.ChannelAliases = ["", "Boiler"];
        using var svc = new MonitorService(settings, demo: true);
        svc.Start();

        Assert.True(Sandbox.Until(() => svc.Snapshot is { Link: LinkStatus.Connected } s
                                        && s.Channels[0].ValidValue is not null), "never connected");

        var snap = svc.Snapshot;
        Assert.Equal((849, 0x1201), (snap.Sid, snap.Bid));
        Assert.Equal("Linea Detectora", snap.Channels[0].LabelName);
        Assert.Equal(("Interna", "Boiler"), (snap.Channels[1].Name, snap.Channels[1].LabelName));
        Assert.InRange(snap.Channels[0].ValidValue!.Value, 31.5f, 33.5f);
        Assert.InRange(snap.Channels[9].ValidValue!.Value, 23f, 25f);
        Assert.False(snap.Channels[10].Enabled);
        Assert.Null(snap.Channels[10].ValidValue);
    }

    [Fact]
    public void LoggingWritesPolledValuesIntoTheLogDirectory()
    {
        using var box = new Sandbox();
        var settings = box.Settings();
        settings.LogEnabled = true;
        settings.LogIntervalSeconds = 1;
        settings.LoggedChannels = [1, 11];
        using (var svc = new MonitorService(settings, demo: true))
        {
            svc.Start();
            Assert.True(Sandbox.Until(() => Directory.Exists(settings.LogDirectory)
                                            && Directory.GetFiles(settings.LogDirectory, "K1W16_*.csv").Length > 0,
                                      10), "no CSV written");
        }

        var path = Assert.Single(Directory.GetFiles(settings.LogDirectory));
        Assert.StartsWith("Time", File.ReadLines(path).First());
        Assert.Contains("CH1 Linea Detectora", File.ReadLines(path).First());
        var rows = CsvLogger.ReadHistory(settings.LogDirectory, DateTime.Today);
        Assert.NotEmpty(rows);
        Assert.All(rows, r => Assert.InRange(r.Values[0], 31.5f, 33.5f));
        Assert.All(rows, r => Assert.True(float.IsNaN(r.Values[10])));
    }
}
