using System.Globalization;

namespace JalmeZa.Core.Live;

/// <summary>
/// One signal the trends can plot. Read and Name are functions, so each poll reads the current
/// value and the caption follows a language switch.
/// </summary>
public sealed class TrendSignal
{
    /// <summary>Unique key; the recorder stores the signal's values under it.</summary>
    public string Key { get; init; } = "";
    /// <summary>Current value, or null when there is none (recorded as a gap).</summary>
    public Func<double?> Read { get; init; } = () => null;
    public Func<string> Name { get; init; } = () => "";
    public string Unit { get; init; } = "";
    public TrendKind Kind { get; init; } = TrendKind.Analog;
    public int Decimals { get; init; }
    /// <summary>Caption of the group the signal is listed under.</summary>
    public string Group { get; init; } = "";
    /// <summary>Checked when the trend view opens.</summary>
    public bool DefaultOn { get; init; }

    /// <summary>The value with the signal's decimals and unit; a gap (NaN) shows as a dash.</summary>
    public string Format(double value)
    {
        if (double.IsNaN(value)) return "—";
        var text = value.ToString("F" + Decimals, CultureInfo.CurrentCulture);
        return string.IsNullOrEmpty(Unit) ? text : text + " " + Unit;
    }
}

/// <summary>
/// Chart colours, read from the active palette on every access so a theme switch repaints right.
/// </summary>
public static class LiveColors
{
    public static Color Grid => EvtenexTheme.Palette.Grid;
    public static Color Axis => EvtenexTheme.Palette.Axis;
    public static Color Ink => EvtenexTheme.Palette.Text;
    public static Color InkSecondary => EvtenexTheme.Palette.Muted;
    public static Color InkMuted => EvtenexTheme.Palette.Disabled;
    public static Color Series => EvtenexTheme.Palette.Accent;
    public static Color SeriesFill => EvtenexTheme.Palette.SeriesFill;
}
