using System.Globalization;
using System.Resources;

namespace K1W16Monitor;

/// <summary>Thin wrapper over the embedded .resx. English is stored inside each key.</summary>
public static class L
{
    /// <summary>
    /// Captured once at type load, before SetLanguage changes CurrentUICulture, so "" can return to
    /// the Windows language later.
    /// </summary>
    static readonly CultureInfo WindowsCulture = CultureInfo.CurrentUICulture;
    static readonly ResourceManager Rm =
        new("K1W16Monitor.Strings", typeof(L).Assembly);

    /// <summary>
    /// A missing key returns the key itself, which holds the English text.
    /// </summary>
    public static string T(string key) =>
        Rm.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    public static string F(string key, params object[] args) =>
        string.Format(T(key), args);

    /// <summary>"" = follow Windows; otherwise a culture name such as "en-US".</summary>
    public static void SetLanguage(string language)
    {
        // An unknown culture name throws CultureNotFoundException here.
        var c = string.IsNullOrEmpty(language) ? WindowsCulture : new CultureInfo(language);
        CultureInfo.CurrentUICulture = c;
        // Default thread culture also covers pool threads created afterwards, such as timer and
        // task callbacks.
        CultureInfo.DefaultThreadCurrentUICulture = c;
        Thread.CurrentThread.CurrentUICulture = c;
    }
}
