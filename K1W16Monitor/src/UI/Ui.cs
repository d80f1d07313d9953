using System.Drawing.Text;
using Microsoft.Win32;

namespace K1W16Monitor.UI;

/// <summary>Fonts and sizes for the custom-painted controls. Sizes are design values at 96 DPI and
/// 100 % text size; <see cref="Px"/> turns them into pixels for this screen.</summary>
public static class Ui
{
    static HashSet<string> _families = new(StringComparer.OrdinalIgnoreCase);
    static string _fallback = "";

    /// <summary>The user's Windows text size (Accessibility → Text size), 1 at 100 %. Fonts from
    /// <see cref="Font"/> already include it.</summary>
    public static float Zoom { get; private set; } = 1f;

    /// <summary>Effective scale: screen DPI over 96, times <see cref="Zoom"/>.</summary>
    public static float Scale { get; private set; } = 1f;

    /// <summary>Call once before any control exists.</summary>
    public static void Init()
    {
        using (var installed = new InstalledFontCollection())
            _families = new(installed.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
        _fallback = FontFamily.GenericSansSerif.Name;
        Zoom = TextScaleFactor() / 100f;
        using var screen = Graphics.FromHwnd(IntPtr.Zero);
        Scale = screen.DpiX / 96f * Zoom;
    }

    /// <summary>Percent, 100–225; 100 where the setting does not exist (older Windows, Mono).</summary>
    static int TextScaleFactor()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Accessibility");
            return key?.GetValue("TextScaleFactor") is int v ? Math.Clamp(v, 100, 225) : 100;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return 100;
        }
    }

    /// <summary>A new font the caller disposes; a family that is not installed falls back to the
    /// system sans-serif, in bold where a semibold was asked for.</summary>
    public static Font Font(string family, float size, FontStyle style = FontStyle.Regular)
    {
        if (!_families.Contains(family))
        {
            if (family.EndsWith("Semibold", StringComparison.OrdinalIgnoreCase)) style |= FontStyle.Bold;
            family = _fallback;
        }
        return new Font(family, size * Zoom, style);
    }

    /// <summary>A design size in pixels at the effective scale.</summary>
    public static int Px(int design) => (int)Math.Round(design * Scale);
}
