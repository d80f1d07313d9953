using Microsoft.Win32;

namespace K1W16Monitor;

/// <summary>
/// "Start with Windows" via the per-user Run key (HKCU\Software\Microsoft\Windows\CurrentVersion\Run).
/// The value points at the running executable with --minimized, so the tray starts silently at logon.
/// </summary>
public static class Startup
{
    private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string ValueName = "Evtenex K1W16 Monitor";

    /// <summary>
    /// The value is quoted because the process path can contain spaces; Sync compares the stored
    /// value to this exact string.
    /// </summary>
    public static string Command => $"\"{Environment.ProcessPath}\" --minimized";

    public static void Apply(bool enabled)
    {
        // CreateSubKey also opens an existing key, so disabling works whether or not the key was
        // there before.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (enabled)
            key?.SetValue(ValueName, Command);
        else if (key?.GetValue(ValueName) is not null)
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts as enabled; a value of another type reads as off.
            return key?.GetValue(ValueName) is string;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Re-applies the entry on start while the setting is on, so a manual edit or
    /// deletion of the Run value doesn't silently disable the option.
    /// </summary>
    public static void Sync(bool enabled)
    {
        if (!enabled)
            return;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // An exact match means nothing to write; a moved executable gives a different path and
            // the entry is rewritten.
            if (key?.GetValue(ValueName) is string current && current == Command)
                return;
            Apply(true);
            AppLog.Write("Start with Windows: registry entry restored");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            AppLog.Write($"Start with Windows: {ex.Message}");
        }
    }
}
