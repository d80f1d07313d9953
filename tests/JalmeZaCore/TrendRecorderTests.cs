using System.Globalization;
using JalmeZa.Core.Live;

namespace JalmeZa.Core.Tests;

public sealed class TrendRecorderTests
{
    /// <summary>
    /// A fixed timestamp keeps the CSV time column predictable.
    /// </summary>
    private static readonly DateTime T0 = new(2024, 1, 2, 3, 4, 5);

    /// <summary>
    /// Invariant culture makes the CSV use "." as decimal point (21.5).
    /// </summary>
    public TrendRecorderTests() => CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;

    private static TrendSignal Signal(string key, Func<double?> read, string unit = "")
        => new() { Key = key, Read = read, Name = () => key, Unit = unit };

    [Fact]
    public void OutagesAndNullReadsAreRecordedAsOneGap()
    {
        double next = 0;
        var signals = new[] { Signal("a", () => ++next), Signal("b", () => null) };
        var recorder = new TrendRecorder();

        // A non-live first sample records nothing. The two non-live samples at 2 s and 3 s
        // collapse into one gap row at 2 s. Read runs only on live samples, so "a" goes 1, NaN, 2.
        recorder.Sample(signals, T0, live: false);
        recorder.Sample(signals, T0.AddSeconds(1), live: true);
        recorder.Sample(signals, T0.AddSeconds(2), live: false);
        recorder.Sample(signals, T0.AddSeconds(3), live: false);
        recorder.Sample(signals, T0.AddSeconds(4), live: true);

        Assert.Equal(new[] { T0.AddSeconds(1), T0.AddSeconds(2), T0.AddSeconds(4) }, recorder.Times);
        Assert.Equal(new[] { 1, double.NaN, 2 }, recorder.Values("a"));
        Assert.All(recorder.Values("b"), value => Assert.True(double.IsNaN(value)));
    }

    [Fact]
    public void SamplesOlderThanRetentionAreTrimmed()
    {
        var signals = new[] { Signal("a", () => 1) };
        var recorder = new TrendRecorder { Retention = TimeSpan.FromSeconds(10) };

        // Samples run 0..19 s with 10 s retention, so the first one kept is at 9 s (19 − 10).
        for (var second = 0; second < 20; second++)
            recorder.Sample(signals, T0.AddSeconds(second), live: true);

        Assert.Equal(T0.AddSeconds(9), recorder.Times[0]);
        Assert.Equal(recorder.Count, recorder.Values("a").Count);
    }

    [Fact]
    public void ExportCsvWritesHeaderAndRowsWithEmptyGaps()
    {
        // "A;B" contains the separator and must be quoted in the header.
        var signals = new[] { Signal("Temp", () => 21.5, "°C"), Signal("A;B", () => null) };
        var recorder = new TrendRecorder();
        recorder.Sample(signals, T0, live: true);
        recorder.Sample(signals, T0.AddSeconds(1), live: false);
        var path = Path.GetTempFileName();
        try
        {
            recorder.ExportCsv(path, signals);

            // The file must start with the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(path).Take(3));
            // Null reads and gap rows are written as empty fields.
            Assert.Equal(new[] { "Time;Temp (°C);\"A;B\"", "2024-01-02 03:04:05;21.5;", "2024-01-02 03:04:06;;" }, File.ReadAllLines(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
