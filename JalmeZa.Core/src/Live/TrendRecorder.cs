using System.Globalization;
using System.Text;

namespace JalmeZa.Core.Live;

/// <summary>
/// Rolling capture of the live signals, one sample per Reader poll.
///
/// Time-based, never sample-stacking: if a poll takes longer than its interval the chart must
/// stretch, not lie about speed. A gap — disconnected, or the reader stopped — is recorded as NaN
/// so the trace breaks instead of drawing a straight line across time that was never observed.
/// </summary>
public sealed class TrendRecorder
{
    private readonly List<DateTime> _times = new();
    private readonly Dictionary<string, List<double>> _values = new();
    /// <summary>
    /// Starts true so a disconnected start records nothing at all, not a leading gap.
    /// </summary>
    private bool _lastWasGap = true;

    /// <summary>How much history to keep.</summary>
    public TimeSpan Retention { get; set; } = TimeSpan.FromHours(2);

    public IReadOnlyList<DateTime> Times => _times;

    /// <summary>Samples currently held (the same count for every signal).</summary>
    public int Count => _times.Count;

    public IReadOnlyList<double> Values(string key) =>
        _values.TryGetValue(key, out var list) ? list : Array.Empty<double>();

    public void Sample(IReadOnlyList<TrendSignal> signals, DateTime now, bool live)
    {
        if (!live)
        {
            if (_lastWasGap) return; // one gap marker per outage, not one per poll
            Append(signals, now, _ => double.NaN);
            _lastWasGap = true;
            return;
        }

        Append(signals, now, s =>
        {
            // A null read becomes a gap, like an exception does.
            try { return s.Read() ?? double.NaN; }
            catch { return double.NaN; } // a stale module must not break the whole poll
        });
        _lastWasGap = false;
        // Trimmed only on live samples; during an outage nothing is added, so nothing has to go.
        Trim(now);
    }

    private void Append(IReadOnlyList<TrendSignal> signals, DateTime now, Func<TrendSignal, double> value)
    {
        _times.Add(now);
        foreach (var signal in signals)
        {
            if (!_values.TryGetValue(signal.Key, out var list))
            {
                // A signal that appeared mid-recording starts with gaps up to now.
                list = Enumerable.Repeat(double.NaN, _times.Count - 1).ToList();
                _values[signal.Key] = list;
            }
            list.Add(value(signal));
        }
        // Keep the per-signal lists the same length as the timeline; any missing become gaps.
        foreach (var (_, list) in _values)
            if (list.Count < _times.Count) list.Add(double.NaN);
    }

    private void Trim(DateTime now)
    {
        var cutoff = now - Retention;
        int drop = 0;
        while (drop < _times.Count && _times[drop] < cutoff) drop++;
        // Old samples are dropped only once there are 64 of them or a tenth of the history, so a
        // few samples past retention can stay.
        if (drop < 64 && drop < _times.Count / 10) return; // batch the O(n) shift

        if (drop == 0) return;
        _times.RemoveRange(0, drop);
        foreach (var (_, list) in _values)
            list.RemoveRange(0, Math.Min(drop, list.Count));
    }

    public void Clear()
    {
        _times.Clear();
        // The keys stay, so a signal that returns is not padded again; its empty list grows with
        // the timeline.
        foreach (var (_, list) in _values) list.Clear();
        _lastWasGap = true;
    }

    /// <summary>First index whose time is at or after <paramref name="t"/>. Binary search — the
    /// chart asks this with the window start.</summary>
    public int IndexAtOrAfter(DateTime t)
    {
        // hi starts at Count, so a time after every sample returns Count and callers must bound
        // it.
        int lo = 0, hi = _times.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (_times[mid] < t) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    /// <summary>
    /// Numeric CSV of the plotted channels (semicolon-separated).
    /// </summary>
    public void ExportCsv(string path, IReadOnlyList<TrendSignal> signals)
    {
        var culture = CultureInfo.CurrentCulture;
        var csv = new StringBuilder();

        csv.Append(ChromeText.Get("TrendTime"));
        foreach (var s in signals)
            csv.Append(';').Append(CsvField(string.IsNullOrEmpty(s.Unit) ? s.Name() : s.Name() + " (" + s.Unit + ")"));
        csv.AppendLine();

        for (int i = 0; i < _times.Count; i++)
        {
            // Invariant timestamps keep the column parseable, while values use the current
            // culture, whose decimal separator may be a comma; this is why the separator is ';'.
            csv.Append(_times[i].ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            foreach (var s in signals)
            {
                csv.Append(';');
                var values = Values(s.Key);
                if (i < values.Count && !double.IsNaN(values[i]))
                    csv.Append(values[i].ToString("0.###", culture)); // gaps (NaN) stay empty
            }
            csv.AppendLine();
        }

        // The UTF-8 byte order mark lets spreadsheet programs detect the encoding of non-ASCII
        // names and units.
        File.WriteAllText(path, csv.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    private static string CsvField(string text) =>
        text.IndexOfAny(new[] { ';', '"', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
}
