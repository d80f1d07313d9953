using System.Drawing;

namespace JalmeZa.Core;

/// <summary>
/// Paleta semántica de la UI. Expone solo roles — ningún componente escribe literales de
/// color —. Cada color tiene un valor para el modo claro y otro para el oscuro.
/// </summary>
public sealed class EvtenexPalette
{
    /// <summary>
    /// True only for the Dark instance, letting callers branch on the mode without comparing
    /// colors.
    /// </summary>
    public bool IsDark { get; private init; }

    /// <summary>
    /// Background roles, back to front: window surface, cards and input fields, then hover and
    /// pressed states for interactive controls.
    /// </summary>
    public Color Surface { get; private init; }
    public Color Card { get; private init; }
    public Color Input { get; private init; }
    public Color Border { get; private init; }
    public Color Hover { get; private init; }
    public Color Pressed { get; private init; }

    /// <summary>
    /// Text roles in decreasing emphasis; Muted is for secondary labels, Disabled for inactive
    /// controls.
    /// </summary>
    public Color Text { get; private init; }
    public Color Muted { get; private init; }
    public Color Disabled { get; private init; }

    public Color Highlight { get; private init; }

    /// <summary>Acento de marca (links, máximos, foco): Blue en claro, Blue Neutral en oscuro.</summary>
    public Color Accent { get; private init; }

    /// <summary>
    /// Chart roles: gridlines, axes and the fill under a data series.
    /// </summary>
    public Color Grid { get; private init; }
    public Color Axis { get; private init; }
    public Color SeriesFill { get; private init; }

    /// <summary>
    /// Background tints for warning and critical rows or banners, kept pale in light mode and dark
    /// in dark mode so Text stays readable.
    /// </summary>
    public Color WarningTint { get; private init; }
    public Color CriticalTint { get; private init; }

    /// <summary>
    /// Light Accent equals EvtenexBrand.Blue (0x004A97), so brand-blue elements match in light
    /// mode.
    /// </summary>
    public static readonly EvtenexPalette Light = new()
    {
        IsDark = false,
        Surface = Color.FromArgb(0xF3, 0xF5, 0xF8),
        Card = Color.White,
        Input = Color.White,
        Border = Color.FromArgb(0xC9, 0xD1, 0xDC),
        Hover = Color.FromArgb(0xE3, 0xEF, 0xFA),
        Pressed = Color.FromArgb(0xC9, 0xDF, 0xF5),
        Text = Color.FromArgb(0x1F, 0x29, 0x37),
        Muted = Color.FromArgb(0x6B, 0x72, 0x80),
        Disabled = Color.FromArgb(0x9A, 0xA1, 0xAC),
        Highlight = Color.FromArgb(0xD5, 0xF3, 0xE9),
        Accent = Color.FromArgb(0x00, 0x4A, 0x97),
        Grid = Color.FromArgb(0xE1, 0xE0, 0xD9),
        Axis = Color.FromArgb(0xC3, 0xC2, 0xB7),
        SeriesFill = Color.FromArgb(0xCD, 0xE2, 0xFB),
        WarningTint = Color.FromArgb(0xFF, 0xF7, 0xE6),
        CriticalTint = Color.FromArgb(0xFD, 0xEC, 0xEC),
    };

    /// <summary>
    /// Every role set here must also be set in Light: private init allows assignment only inside
    /// these initializers, and an omitted role silently stays Color.Empty.
    /// </summary>
    public static readonly EvtenexPalette Dark = new()
    {
        IsDark = true,
        Surface = Color.FromArgb(0x1B, 0x1D, 0x21),
        Card = Color.FromArgb(0x25, 0x28, 0x2E),
        Input = Color.FromArgb(0x30, 0x34, 0x3C),
        Border = Color.FromArgb(0x50, 0x57, 0x63),
        Hover = Color.FromArgb(0x33, 0x42, 0x54),
        Pressed = Color.FromArgb(0x2A, 0x4C, 0x70),
        Text = Color.FromArgb(0xF0, 0xF2, 0xF5),
        Muted = Color.FromArgb(0xB0, 0xB7, 0xC2),
        Disabled = Color.FromArgb(0x84, 0x8B, 0x97),
        Highlight = Color.FromArgb(0x1B, 0x4A, 0x3D),
        Accent = Color.FromArgb(0x6C, 0xB0, 0xF7), // Blue Neutral.
        Grid = Color.FromArgb(0x38, 0x3C, 0x44),
        Axis = Color.FromArgb(0x58, 0x5F, 0x6B),
        SeriesFill = Color.FromArgb(0x24, 0x3D, 0x5C),
        WarningTint = Color.FromArgb(0x47, 0x39, 0x16),
        CriticalTint = Color.FromArgb(0x4A, 0x22, 0x22),
    };
}
