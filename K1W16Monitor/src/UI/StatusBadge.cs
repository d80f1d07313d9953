namespace K1W16Monitor.UI;

/// <summary>The link state in the toolbar: a right-aligned pill with the port, a coloured glyph and
/// the state text. The glyph carries the state too, so it never depends on colour alone.</summary>
public sealed class StatusBadge : Control, IThemed
{
    Theme _theme = Theme.Light;
    string _port = "", _glyph = "", _text = "";
    Color _color;

    public StatusBadge()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    public void ApplyTheme(Theme theme)
    {
        _theme = theme;
        BackColor = theme.Page;
        Invalidate();
    }

    public void SetStatus(string port, string glyph, Color color, string text)
    {
        // Called on every refresh tick; repaint only on a change.
        if (port == _port && glyph == _glyph && color == _color && text == _text) return;
        (_port, _glyph, _color, _text) = (port, glyph, color, text);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        if (_text.Length == 0) return;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        const TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
        int pad = Ui.Px(10), gap = Ui.Px(8);
        int portW = TextRenderer.MeasureText(g, _port, Font, Size.Empty, Flags).Width;
        int glyphW = TextRenderer.MeasureText(g, _glyph, Font, Size.Empty, Flags).Width;
        int textW = TextRenderer.MeasureText(g, _text, Font, Size.Empty, Flags).Width;
        // Port | glyph text, right-aligned; a text too long for the width is cut with an ellipsis.
        int width = Math.Min(Width, pad + portW + 2 * gap + 1 + glyphW + Ui.Px(5) + textW + pad);
        var pill = new Rectangle(Width - width, 0, width, Height);
        using (var path = StatTilesPanel.Rounded(pill, Height / 2))
        {
            using (var fill = new SolidBrush(_theme.Surface)) g.FillPath(fill, path);
            using (var border = new Pen(_theme.Border)) g.DrawPath(border, path);
        }

        int x = pill.X + pad;
        TextRenderer.DrawText(g, _port, Font, new Rectangle(x, 0, portW, Height), _theme.InkSecondary, Flags);
        x += portW + gap;
        using (var sep = new Pen(_theme.Border)) g.DrawLine(sep, x, Height / 4, x, Height - Height / 4);
        x += 1 + gap;
        TextRenderer.DrawText(g, _glyph, Font, new Rectangle(x, 0, glyphW, Height), _color, Flags);
        x += glyphW + Ui.Px(5);
        TextRenderer.DrawText(g, _text, Font, new Rectangle(x, 0, Math.Max(0, pill.Right - pad - x), Height),
            _theme.Ink, Flags | TextFormatFlags.EndEllipsis);
    }
}
