namespace K1W16Monitor;

/// <summary>Minimal persistent diagnostic log next to settings.json. Append-only, locked
/// on its own mutex because it is written from worker threads. Failures are swallowed:
/// logging must never take the app down.</summary>
public static class AppLog
{
    public const string FileName = "k1w16monitor.log";
    static readonly object Sync = new();

    public static void Write(string message)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(AppSettings.Folder);
                var path = Path.Combine(AppSettings.Folder, FileName);
                // Past about 1 MB the log is rotated to .old, replacing any earlier .old, so at
                // most two files exist.
                if (File.Exists(path) && new FileInfo(path).Length > 1_000_000)
                    File.Move(path, path + ".old", overwrite: true);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
            }
        }
        catch (Exception) { /* diagnostics only */ }
    }
}
