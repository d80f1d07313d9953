using System.Globalization;
using K1W16Monitor.Logging;

namespace K1W16Monitor.Tests;

public sealed class CsvLoggerTests
{
    static readonly DateTime T0 = DateTime.Today.AddHours(9);

    static Sample At(DateTime time, float ch1, float ch3)
    {
        var values = Enumerable.Repeat(float.NaN, 16).ToArray();
        values[0] = ch1;
        values[2] = ch3;
        return new Sample(time, values);
    }

    static readonly string[] Names = ["Tank, top; \"A\"", "Unused", "Pipe"];

    [Theory]
    [InlineData(CsvFormat.Regional, "Time;\"CH1 Tank, top; \"\"A\"\"\";CH3 Pipe", ";21,5;-3,25")]
    [InlineData(CsvFormat.Standard, "Time,\"CH1 Tank, top; \"\"A\"\"\",CH3 Pipe", ",21.5,-3.25")]
    public void AppendedRowsReadBackInEitherFormat(CsvFormat format, string header, string cells)
    {
        using var box = new Sandbox();
        var s = box.Settings();
        s.CsvFormat = format;
        s.LoggedChannels = [1, 3];
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var logger = new CsvLogger();
            logger.Append(At(T0, 21.5f, -3.25f), s, Names);
            logger.Append(At(T0.AddSeconds(10), float.NaN, 7f), s, Names);

            var lines = File.ReadAllLines(Assert.Single(Directory.GetFiles(s.LogDirectory)));
            Assert.Equal(header, lines[0]);
            Assert.EndsWith(cells, lines[1]);

            var rows = CsvLogger.ReadHistory(s.LogDirectory, T0);
            Assert.Equal(new[] { T0, T0.AddSeconds(10) }, rows.Select(r => r.Time));
            Assert.Equal(new[] { 21.5f, float.NaN, -3.25f }, rows[0].Values.Take(3));
            Assert.Equal(new[] { float.NaN, 7f }, new[] { rows[1].Values[0], rows[1].Values[2] });
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void ChangedColumnsStartANewFileOfTheSameDay()
    {
        using var box = new Sandbox();
        var s = box.Settings();
        var logger = new CsvLogger();
        s.LoggedChannels = [1];
        logger.Append(At(T0, 1f, 3f), s, Names);
        s.LoggedChannels = [3];
        logger.Append(At(T0.AddSeconds(1), 1f, 3f), s, Names);
        s.LoggedChannels = [1];
        logger.Append(At(T0.AddSeconds(2), 1f, 3f), s, Names);

        Assert.Equal(new[] { $"K1W16_{T0:yyyy-MM-dd}.csv", $"K1W16_{T0:yyyy-MM-dd}_1.csv" },
                     Directory.GetFiles(s.LogDirectory).Select(Path.GetFileName).OrderBy(n => n));
        var rows = CsvLogger.ReadHistory(s.LogDirectory, T0).OrderBy(r => r.Time).ToList();
        Assert.Equal(new[] { 1f, float.NaN, 1f }, rows.Select(r => r.Values[0]));
        Assert.Equal(new[] { float.NaN, 3f, float.NaN }, rows.Select(r => r.Values[2]));
    }

    [Fact]
    public void RowsFromAFailedWriteStayPendingAndAreWrittenLater()
    {
        using var box = new Sandbox();
        var s = box.Settings();
        var logs = s.LogDirectory;
        s.LogDirectory = Path.Combine(box.Dir, "a-file");
        File.WriteAllText(s.LogDirectory, "");
        var logger = new CsvLogger();

        logger.Append(At(T0, 1f, 2f), s, Names);
        Assert.Equal(1, logger.PendingRows);
        Assert.NotNull(logger.LastError);

        s.LogDirectory = logs;
        logger.Append(At(T0.AddSeconds(1), 3f, 4f), s, Names);
        Assert.Equal(0, logger.PendingRows);
        Assert.Null(logger.LastError);
        Assert.Equal(new[] { 1f, 3f }, CsvLogger.ReadHistory(logs, T0).Select(r => r.Values[0]));
    }

    [Theory]
    [InlineData(0, "K1W16_{old}.csv K1W16_{old}_1.csv K1W16_{new}.csv K1W16_backup-2000.csv")]
    [InlineData(30, "K1W16_{new}.csv K1W16_backup-2000.csv")]
    public void CleanupDeletesDayFilesPastRetention(int days, string kept)
    {
        using var box = new Sandbox();
        var s = box.Settings();
        s.RetentionDays = days;
        Directory.CreateDirectory(s.LogDirectory);
        string Expand(string name) => name.Replace("{old}", $"{DateTime.Today.AddDays(-31):yyyy-MM-dd}")
                                          .Replace("{new}", $"{DateTime.Today.AddDays(-30):yyyy-MM-dd}");
        foreach (var name in "K1W16_{old}.csv K1W16_{old}_1.csv K1W16_{new}.csv K1W16_backup-2000.csv".Split(' '))
            File.WriteAllText(Path.Combine(s.LogDirectory, Expand(name)), "Time");

        new CsvLogger().CleanupIfDue(s, force: true);

        Assert.Equal(kept.Split(' ').Select(Expand).OrderBy(n => n),
                     Directory.GetFiles(s.LogDirectory).Select(Path.GetFileName).OrderBy(n => n));
    }
}
