namespace K1W16Monitor.Logging;

/// <summary>The samples behind the chart, kept in time order in memory for <see cref="Retention"/>.
/// Written from the sampling timer and the history loader, read from the UI, so every access
/// is locked.</summary>
public sealed class SampleStore
{
    readonly object _sync = new();
    readonly List<Sample> _samples = [];
    long _version;

    /// <summary>The longest chart window (7 days); older samples are dropped.</summary>
    public TimeSpan Retention { get; } = TimeSpan.FromDays(7);

    /// <summary>Changes on every Add and Load, so readers can tell when to query again.</summary>
    public long Version => Interlocked.Read(ref _version);

    public void Add(Sample sample)
    {
        lock (_sync)
        {
            // Normally lands at the end; a clock set back inserts it in order.
            _samples.Insert(IndexOf(sample.Time.AddTicks(1)), sample);
            Trim();
        }
        Interlocked.Increment(ref _version);
    }

    /// <summary>Merges history read from the CSV files; a sample already in memory wins over a
    /// file row with the same time (the loader runs while live samples arrive).</summary>
    public void Load(IEnumerable<Sample> history)
    {
        lock (_sync)
        {
            var times = new HashSet<DateTime>(_samples.Select(x => x.Time));
            _samples.AddRange(history.Where(h => times.Add(h.Time)));
            _samples.Sort((a, b) => a.Time.CompareTo(b.Time));
            Trim();
        }
        Interlocked.Increment(ref _version);
    }

    /// <summary>Samples with from &lt;= Time &lt;= to, ascending, as a copy.</summary>
    public IReadOnlyList<Sample> Range(DateTime from, DateTime to)
    {
        lock (_sync)
        {
            int i = IndexOf(from);
            return _samples.GetRange(i, Math.Max(0, IndexOf(to.AddTicks(1)) - i));
        }
    }

    void Trim() => _samples.RemoveRange(0, IndexOf(DateTime.Now - Retention));

    /// <summary>First index whose time is at or after t (binary search).</summary>
    int IndexOf(DateTime t)
    {
        int lo = 0, hi = _samples.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (_samples[mid].Time < t) lo = mid + 1; else hi = mid;
        }
        return lo;
    }
}
