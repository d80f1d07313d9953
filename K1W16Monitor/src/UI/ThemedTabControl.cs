namespace K1W16Monitor.UI;

/// <summary>A TabControl whose tab strip and frame are painted in theme colours; the stock one
/// stays light grey in the dark theme. The pages themselves are coloured by <see cref="Theme.Apply"/>.</summary>
public sealed class ThemedTabControl : TabControl, IThemed
{
    Theme _theme = Theme.Light;

    public ThemedTabControl()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    public void ApplyTheme(Theme theme)
    {
        _theme = theme;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(_theme.Page);
        int stripBottom = TabCount > 0 ? GetTabRect(0).Bottom : 0;

        // The frame around the pages, in the page colour.
        var body = new Rectangle(0, stripBottom, Width - 1, Height - stripBottom - 1);
        using (var fill = new SolidBrush(_theme.Surface)) g.FillRectangle(fill, body);
        using var border = new Pen(_theme.Border);
        g.DrawRectangle(border, body);

        for (int i = 0; i < TabCount; i++)
        {
            var r = GetTabRect(i);
            bool selected = i == SelectedIndex;
            if (selected)
            {
                // The selected tab joins the page: same fill, no line between them.
                using (var fill = new SolidBrush(_theme.Surface)) g.FillRectangle(fill, r.X, r.Y, r.Width, r.Height + 1);
                g.DrawLines(border, [new Point(r.Left, r.Bottom), new Point(r.Left, r.Top), new Point(r.Right, r.Top), new Point(r.Right, r.Bottom)]);
            }
            TextRenderer.DrawText(g, TabPages[i].Text, Font, r, selected ? _theme.Ink : _theme.InkSecondary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
