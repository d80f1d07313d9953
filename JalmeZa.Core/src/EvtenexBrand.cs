/*
 * Supplies the product's brand assets: fixed brand colors, theme color tokens that look up
 * EvtenexTheme.Palette on every read, the logo, mark and icon loaded lazily from embedded
 * resources, the entry assembly's version, and a check for a Spanish UI. Each image is loaded
 * once, on first access, and then kept.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace JalmeZa.Core;

/// <summary>
/// Marca Evtenex Soluciones Técnicas: nombre, versión y los tokens de color, que remiten a
/// la paleta semántica (<see cref="EvtenexTheme.Palette"/>) para reflejar el modo claro/oscuro
/// activo.
/// </summary>
public static class EvtenexBrand
{
    public const string ProductName = "JalmeZa";

    /// <summary>Blue #004A97 — marca fija.</summary>
    public static readonly Color Blue = Color.FromArgb(0x00, 0x4A, 0x97);
    /// <summary>Dark Blue #002F66 — marca fija (logos comerciales, splash, mark).</summary>
    public static readonly Color DarkBlue = Color.FromArgb(0x00, 0x2F, 0x66);
    /// <summary>Green #00A77F — marca fija.</summary>
    public static readonly Color Green = Color.FromArgb(0x00, 0xA7, 0x7F);

    /// <summary>
    /// Read these tokens when painting, because a Color stored earlier keeps the old mode's value
    /// after the theme switches.
    /// </summary>
    public static Color Surface => EvtenexTheme.Palette.Surface;
    public static Color Card => EvtenexTheme.Palette.Card;
    public static Color Input => EvtenexTheme.Palette.Input;
    public static Color Border => EvtenexTheme.Palette.Border;
    public static Color Hover => EvtenexTheme.Palette.Hover;
    public static Color Pressed => EvtenexTheme.Palette.Pressed;
    public static Color Text => EvtenexTheme.Palette.Text;
    public static Color Muted => EvtenexTheme.Palette.Muted;
    public static Color Disabled => EvtenexTheme.Palette.Disabled;
    public static Color Highlight => EvtenexTheme.Palette.Highlight;
    public static Color Accent => EvtenexTheme.Palette.Accent;

    // Recursos embebidos (JalmeZa.Core.Brand.*) y su versión.
    private static readonly Lazy<Image> _logo = new(() => LoadImage("evtenex_logo.png"));
    private static readonly Lazy<Image> _mark = new(() => LoadImage("evtenex_mark.png"));
    /// <summary>
    /// Lazy's default mode builds each value once across threads, and a load that throws is cached
    /// and rethrown on later accesses.
    /// </summary>
    private static readonly Lazy<Icon> _icon = new(LoadIcon);

    public static Image Logo => _logo.Value;
    public static Image Mark => _mark.Value;
    public static Icon AppIcon => _icon.Value;

    public static string Version
    {
        get
        {
            var v = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            return v is null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public static bool IsSpanish =>
        System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es";

    /// <summary>
    /// The resource name is the fixed prefix plus the file name, so "evtenex.ico" becomes
    /// "JalmeZa.Core.Brand.evtenex.ico".
    /// </summary>
    private static Stream Open(string file) =>
        typeof(EvtenexBrand).Assembly.GetManifestResourceStream("JalmeZa.Core.Brand." + file)
        ?? throw new FileNotFoundException("Recurso de marca no encontrado: " + file);

    private static Image LoadImage(string file)
    {
        using var stream = Open(file);
        using var raw = Image.FromStream(stream);
        // Image.FromStream needs its stream open for the image's lifetime, so the Bitmap copy lets
        // both the stream and the raw image be disposed here.
        return new Bitmap(raw);
    }

    private static Icon LoadIcon()
    {
        using var stream = Open("evtenex.ico");
        return new Icon(stream);
    }
}
