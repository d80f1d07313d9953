using System.ComponentModel;
using K1W16Monitor.Device;

namespace K1W16Monitor.UI;

/// <summary>Live reading tiles — one per enabled input, each with a severity glyph beside its status
/// text so state never depends on colour alone. A custom-painted Control: Label can't do the tile
/// shape, the wrapping status text, or the channel dot. Every size here is a `Ui.Px(…)` design value
/// times the effective scale.</summary>
public sealed class StatTilesPanel : Control, IThemed
{
    static int Gap => Ui.Px(10);
    static int MinTileWidth => Ui.Px(180);

    Theme _theme = Theme.Light;
    IReadOnlyList<ChannelState> _channels = [];
    Func<int, Color?> _colorOf = _ => null;
    bool _live;

    /// <summary>Drawn in place of the tiles when nothing is enabled.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string EmptyText { get; set; } = "";

    public StatTilesPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = 118; // re-fit to the grid in UpdateHeight
    }

    public void ApplyTheme(Theme theme)
    {
        _theme = theme;
        BackColor = theme.Page;
        Invalidate();
    }

    public void SetData(IReadOnlyList<ChannelState> channels, Func<int, Color?> colorOf, bool live)
    {
        bool countChanged = channels.Count != _channels.Count;
        _channels = channels;
        _colorOf = colorOf;
        _live = live;
        // Height depends only on the tile count and width, so the parent is re-laid out only when
        // the count changes; value-only updates just repaint.
        if (countChanged) UpdateHeight();
        Invalidate();
    }

    bool Compact => _channels.Count > 8;
    int TileHeight => Ui.Px(Compact ? 88 : 112);

    /// <summary>How many tiles fit per row at the given width: as many as a minimum tile width
    /// allows, but the rows balanced — 9 tiles that would fit 8 across become 5+4, not 8+1.</summary>
    int Columns(int width)
    {
        // No tiles: any non-zero count avoids dividing by zero in callers.
        if (_channels.Count == 0) return 1;
        // Tiles the width will take: w+Gap over min+Gap, so the last tile needs no trailing gap.
        // At least 1 even when narrower than one tile.
        int fit = Math.Max(1, (width + Gap) / (MinTileWidth + Gap));
        int max = Math.Min(_channels.Count, fit);
        // Rows that fit-wide packing would need, then spread the tiles evenly over those rows: 9
        // tiles, fit 8 → 2 rows → 5 columns.
        int rowsOfFit = (int)Math.Ceiling((double)_channels.Count / max);
        return (int)Math.Ceiling((double)_channels.Count / rowsOfFit);
    }

    /// <summary>The height of the whole grid at <paramref name="width"/> — tile height is fixed per
    /// layout, but the grid is as tall as its rows need, and a Control's height is its own.</summary>
    public int PreferredHeight(int width)
    {
        // Room for the empty text alone.
        if (_channels.Count == 0) return Ui.Px(40);
        int rows = (int)Math.Ceiling((double)_channels.Count / Columns(width));
        // Gaps only between rows: 3 rows of 112 with gap 10 give 356.
        return rows * TileHeight + (rows - 1) * Gap;
    }

    void UpdateHeight()
    {
        int want = PreferredHeight(Width);
        if (want != Height) Height = want;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        UpdateHeight();
    }

    IEnumerable<(Rectangle Bounds, ChannelState Channel, int Index)> Tiles()
    {
        int cols = Columns(Width);
        // Integer division may leave a few pixels unused at the right edge rather than let tiles
        // overflow.
        int w = (Width - (cols - 1) * Gap) / cols;
        for (int i = 0; i < _channels.Count; i++)
        {
            int row = i / cols, col = i % cols;
            yield return (new Rectangle(col * (w + Gap), row * (TileHeight + Gap), w, TileHeight), _channels[i], i);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        if (_channels.Count == 0)
        {
            TextRenderer.DrawText(g, EmptyText, Font, ClientRectangle, _theme.InkMuted, TextFormatFlags.VerticalCenter);
            return;
        }

        using var titleFont = Ui.Font("Segoe UI Semibold", Compact ? 9 : 10, FontStyle.Regular);
        using var valueFont = Ui.Font("Segoe UI", Compact ? 22 : 30);
        using var unitFont = Ui.Font("Segoe UI", Compact ? 13 : 17);
        using var statusFont = Ui.Font("Segoe UI", 8.5f);

        foreach (var (r, ch, _) in Tiles())
            DrawTile(g, r, ch, titleFont, valueFont, unitFont, statusFont);
    }

    void DrawTile(Graphics g, Rectangle r, ChannelState ch, Font titleFont, Font valueFont, Font unitFont, Font statusFont)
    {
        // Not live: severity is forced to Unknown so a stale alarm tint or glyph is never shown as
        // current.
        var sev = _live ? ch.Severity : ChannelSeverity.Unknown;
        Color tile = sev switch
        {
            ChannelSeverity.Alarm => _theme.CriticalTint,
            ChannelSeverity.Warning => _theme.WarningTint,
            _ => _theme.Surface
        };
        using (var path = Rounded(r, Ui.Px(6)))
        {
            using (var fill = new SolidBrush(tile)) g.FillPath(fill, path);
            using (var border = new Pen(_theme.Border)) g.DrawPath(border, path);
        }

        int pad = Ui.Px(14);
        int innerPad = Ui.Px(10);
        int x = r.X + pad;

        // Channel colour dot + name
        int titleH = titleFont.Height + Ui.Px(2);
        if (_colorOf(ch.Channel) is { } dotColor)
        {
            int dot = Ui.Px(8);
            using var dotBrush = new SolidBrush(dotColor);
            g.FillEllipse(dotBrush, x, r.Y + innerPad + (titleH - dot) / 2, dot, dot);
            x += Ui.Px(14);
        }
        TextRenderer.DrawText(g, ch.DisplayName, titleFont,
            new Rectangle(x, r.Y + innerPad, r.Right - x - innerPad, titleH),
            _theme.Ink, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        // Value + unit, taken together as one measured run and centred as a pair — the unit's bottom
        // then sits a fixed distance above the value's bottom, whatever the zoom does.
        string valueText = _live && ch.ValidValue is { } v ? v.ToString("0.00") : "—";
        var valueSize = TextRenderer.MeasureText(g, valueText, valueFont, Size.Empty, TextFormatFlags.NoPadding);
        // A dash has no unit, so the unit width is zero and the dash alone is centred.
        var unitSize = valueText == "—" ? Size.Empty : TextRenderer.MeasureText(g, " °C", unitFont, Size.Empty, TextFormatFlags.NoPadding);

        int statusH = statusFont.Height + Ui.Px(4);
        int area = r.Y + innerPad + titleH;
        int areaBottom = r.Bottom - statusH - Ui.Px(6);
        int groupX = r.X + (r.Width - valueSize.Width - unitSize.Width) / 2;
        int groupTop = area + (areaBottom - area - valueSize.Height) / 2; // value block: vertically centred
        TextRenderer.DrawText(g, valueText, valueFont, new Point(groupX, groupTop), valueText == "—" ? _theme.InkMuted : _theme.Ink, TextFormatFlags.NoPadding);
        if (unitSize.Width > 0)
        {
            // Divided by zoom so the offset follows the DPI scale rather than the user's zoom,
            // which already enlarges the font.
            int unitDrop = (int)(valueFont.Size * Ui.Scale / Ui.Zoom * 0.12f); // raises the unit a touch off the value's bottom edge
            TextRenderer.DrawText(g, " °C", unitFont, new Point(groupX + valueSize.Width, groupTop + valueSize.Height - unitSize.Height - unitDrop), _theme.InkSecondary, TextFormatFlags.NoPadding);
        }

        // Status: severity glyph · status text
        string statusText = _live ? ch.StatusText : L.T("NoData");
        string glyph = Theme.Glyph(sev);
        var statusRect = new Rectangle(r.X + pad, r.Bottom - statusH - Ui.Px(6), r.Width - pad - innerPad, statusH);
        // Measured so the status text starts just past the glyph, whatever width the glyph has in
        // this font.
        int glyphW = TextRenderer.MeasureText(g, glyph, statusFont, Size.Empty, TextFormatFlags.NoPadding).Width;
        TextRenderer.DrawText(g, glyph, statusFont,
            new Rectangle(statusRect.X, statusRect.Y, glyphW + 2, statusRect.Height),
            _theme.StatusColor(sev), TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, statusText, statusFont,
            new Rectangle(statusRect.X + glyphW + Ui.Px(5), statusRect.Y, statusRect.Width - glyphW - Ui.Px(5), statusRect.Height),
            _theme.InkSecondary, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    readonly ToolTip _tip = new();
    int _tipIndex = -1;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int idx = -1;
        ChannelState? hit = null;
        foreach (var (r, ch, i) in Tiles())
            if (r.Contains(e.Location)) { idx = i; hit = ch; break; }
        // Same tile (or still none) as last move: return early so the tooltip is not re-shown and
        // restarted on every pixel.
        if (idx == _tipIndex) return;
        _tipIndex = idx;
        if (hit is null) { _tip.Hide(this); return; }
        string tip = L.F("ChannelN", hit.Channel) + " · " + hit.DisplayName + "\n" + hit.StatusText;
        if (hit.Updated is { } u) tip += "\n" + L.F("LastReading", u.ToString("HH:mm:ss"));
        _tip.Show(tip, this, e.X + Ui.Px(12), e.Y + Ui.Px(16), 4000);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Reset so re-entering the same tile shows the tooltip again.
        _tipIndex = -1;
        _tip.Hide(this);
    }

    /// <summary>Rounded-rectangle outline of a tile.</summary>
    internal static System.Drawing.Drawing2D.GraphicsPath Rounded(Rectangle r, int radius)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        // Arcs are drawn in a box of twice the radius.
        int d = radius * 2;
        path.AddArc(r.X, r.Y, d, d, 180, 90);
        // Minus 1 keeps the right and bottom edges inside the rectangle, so the one-pixel pen is
        // not clipped.
        path.AddArc(r.Right - d - 1, r.Y, d, d, 270, 90);
        path.AddArc(r.Right - d - 1, r.Bottom - d - 1, d, d, 0, 90);
        path.AddArc(r.X, r.Bottom - d - 1, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip is owned here and not a child control, so it must be disposed explicitly.
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }
}
