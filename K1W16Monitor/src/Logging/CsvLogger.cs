using System.Globalization;
using System.Text;

namespace K1W16Monitor.Logging;

/// <summary>Writes samples to one CSV file per day (K1W16_yyyy-MM-dd.csv) in the log folder and
/// reads them back for the chart. The header row "Time;CH1 Name;CH3 Name..." lists the logged
/// channels; when the columns or the format change during a day a new file (_1, _2...) is started,
/// so each file has a single header, separator and decimal mark. Rows that could not be written
/// stay pending and are retried on the next append.</summary>
public sealed class CsvLogger
{
    const string Prefix = "K1W16_";
    const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
    /// <summary>Cleanup runs at most this often unless forced.</summary>
    static readonly TimeSpan CleanupEvery = TimeSpan.FromHours(1);

    readonly object _sync = new();
    readonly List<Sample> _pending = [];
    IReadOnlyList<string> _names = [];
    DateTime _lastCleanup = DateTime.MinValue;

    /// <summary>Message of the last failed write; null once a write succeeds.</summary>
    public string? LastError { get; private set; }

    /// <summary>Rows waiting for a successful write; kept outside the lock so the UI never waits
    /// on a slow share.</summary>
    public int PendingRows { get; private set; }

    /// <summary>names[n - 1] is the label of channel n, written into the header.</summary>
    public void Append(Sample sample, AppSettings s, IReadOnlyList<string> names)
    {
        lock (_sync)
        {
            _pending.Add(sample);
            _names = names;
            Flush(s);
        }
    }

    public void FlushPending(AppSettings s)
    {
        lock (_sync) Flush(s);
    }

    void Flush(AppSettings s)
    {
        try
        {
            var (sep, nf) = FormatOf(s.CsvFormat);
            var header = "Time" + string.Concat(s.LoggedChannels.Select(ch =>
                sep + Quote($"CH{ch} {(ch <= _names.Count ? _names[ch - 1] : "")}".TrimEnd(), sep)));
            Directory.CreateDirectory(s.LogDirectory);
            // One write per day file, so a backlog after an outage does not reopen the file per row.
            foreach (var day in _pending.GroupBy(p => p.Time.Date).ToList())
            {
                var rows = string.Concat(day.Select(p =>
                    p.Time.ToString(TimeFormat, CultureInfo.InvariantCulture)
                    + string.Concat(s.LoggedChannels.Select(ch =>
                        sep + (float.IsNaN(p.Values[ch - 1]) ? "" : p.Values[ch - 1].ToString("R", nf))))
                    + Environment.NewLine));
                var path = FileFor(s.LogDirectory, day.Key, header);
                if (File.Exists(path)) File.AppendAllText(path, rows);
                // BOM so Excel reads accented channel names as UTF-8.
                else File.WriteAllText(path, header + Environment.NewLine + rows, Encoding.UTF8);
                _pending.RemoveAll(p => p.Time.Date == day.Key);
            }
            LastError = null;
        }
        catch (Exception ex) { LastError = ex.Message; }
        PendingRows = _pending.Count;
    }

    /// <summary>The day's first file whose header matches, or the first free name.</summary>
    static string FileFor(string dir, DateTime day, string header)
    {
        for (int n = 0; ; n++)
        {
            var path = Path.Combine(dir, $"{Prefix}{day:yyyy-MM-dd}{(n == 0 ? "" : "_" + n)}.csv");
            if (!File.Exists(path) || File.ReadLines(path).FirstOrDefault() == header) return path;
        }
    }

    /// <summary>Regional: the culture's list separator and decimal mark (';' when the two would
    /// clash); Standard: comma and decimal point.</summary>
    static (char sep, NumberFormatInfo nf) FormatOf(CsvFormat format)
    {
        if (format == CsvFormat.Standard) return (',', NumberFormatInfo.InvariantInfo);
        var c = CultureInfo.CurrentCulture;
        var dec = c.NumberFormat.NumberDecimalSeparator;
        var sep = c.TextInfo.ListSeparator is { Length: 1 } l && l != dec ? l[0] : ';';
        return (sep, new NumberFormatInfo { NumberDecimalSeparator = dec });
    }

    static string Quote(string cell, char sep) =>
        cell.IndexOf(sep) < 0 && cell.IndexOf('"') < 0 ? cell : "\"" + cell.Replace("\"", "\"\"") + "\"";

    /// <summary>Deletes day files older than RetentionDays (0 keeps all); at most once an hour
    /// unless forced. A file that cannot be deleted (open in Excel) is tried again next time.</summary>
    public void CleanupIfDue(AppSettings s, bool force = false)
    {
        lock (_sync)
        {
            if (!force && DateTime.Now - _lastCleanup < CleanupEvery) return;
            _lastCleanup = DateTime.Now;
            if (s.RetentionDays == 0 || !Directory.Exists(s.LogDirectory)) return;
            var oldest = DateTime.Today.AddDays(-s.RetentionDays);
            foreach (var path in Directory.GetFiles(s.LogDirectory, Prefix + "*.csv"))
            {
                if (DayOf(path) is { } day && day < oldest)
                {
                    try { File.Delete(path); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { AppLog.Write("CSV cleanup: " + ex.Message); }
                }
            }
        }
    }

    static DateTime? DayOf(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        return name.Length >= Prefix.Length + 10
               && DateTime.TryParseExact(name.Substring(Prefix.Length, 10), "yyyy-MM-dd",
                      CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null;
    }

    /// <summary>Reads the samples at or after since from the day files in dir, in either format:
    /// the separator is the character after "Time" in each file's header, a decimal comma is
    /// accepted wherever the separator is not a comma, and columns map back to channels by
    /// their CHn prefix. Rows come back in file order, not sorted.</summary>
    public static List<Sample> ReadHistory(string dir, DateTime since)
    {
        var result = new List<Sample>();
        if (!Directory.Exists(dir)) return result;
        foreach (var path in Directory.GetFiles(dir, Prefix + "*.csv"))
        {
            if (DayOf(path) is not { } day || day < since.Date) continue;
            using var lines = File.ReadLines(path).GetEnumerator();
            if (!lines.MoveNext() || !lines.Current.StartsWith("Time") || lines.Current.Length < 5) continue;
            var sep = lines.Current[4];
            var channels = Split(lines.Current, sep).Skip(1).Select(cell =>
                cell.StartsWith("CH") && int.TryParse(new string(cell.Skip(2).TakeWhile(char.IsDigit).ToArray()),
                    out var ch) && ch is >= 1 and <= 16 ? ch : 0).ToArray();
            while (lines.MoveNext())
            {
                var cells = lines.Current.Split(sep);
                if (!DateTime.TryParseExact(cells[0], TimeFormat, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var time) || time < since) continue;
                var values = new float[16];
                for (int i = 0; i < 16; i++) values[i] = float.NaN;
                for (int i = 0; i < channels.Length && i + 1 < cells.Length; i++)
                {
                    if (channels[i] > 0 && float.TryParse(cells[i + 1].Replace(',', '.'), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var v))
                        values[channels[i] - 1] = v;
                }
                result.Add(new Sample(time, values));
            }
        }
        return result;
    }

    /// <summary>Splits a header line, honouring "quoted" cells with "" for a quote.</summary>
    static List<string> Split(string line, char sep)
    {
        var cells = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append(c); i++; }
            else if (c == '"') quoted = !quoted;
            else if (c == sep && !quoted) { cells.Add(cell.ToString()); cell.Clear(); }
            else cell.Append(c);
        }
        cells.Add(cell.ToString());
        return cells;
    }
}
