using System.ComponentModel;

namespace K1W16Monitor.UI;

/// <summary>The chart's legend as a table: one row per listed channel with its line colour and the
/// current, min, max, mean and range of the loaded samples. Clicking a row hides or shows its line;
/// a row without a colour is not plotted. The header stays put while the rows scroll.</summary>
public sealed class LegendTable : ScrollableControl, IThemed
{
    public sealed record Row(int Channel, string Name, Color? Color, SeriesStats Stats);

    static int HeaderHeight => Ui.Px(28);
    static int RowHeight => Ui.Px(24);
    static int ValueWidth => Ui.Px(84);

    Theme _theme = Theme.Light;
    IReadOnlyList<Row> _rows = [];
    int _hover = -1;

    /// <summary>Name, current, min, max, mean, range.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<string> Headers { get; set; } = [];

    /// <summary>Raised with the channel number of the clicked row.</summary>
    public event EventHandler<int>? RowClicked;

    public LegendTable()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    public void ApplyTheme(Theme theme)
    {
        _theme = theme;
        BackColor = theme.Surface;
        Invalidate();
    }

    public void SetRows(IReadOnlyList<Row> rows)
    {
        _rows = rows;
        _hover = -1;
        AutoScrollMinSize = new Size(0, ContentHeight);
        Invalidate();
    }

    int ContentHeight => HeaderHeight + _rows.Count * RowHeight + Ui.Px(4);

    /// <summary>Tall enough for every row, but no taller than <paramref name="max"/>; beyond that
    /// the rows scroll.</summary>
    public int PreferredHeight(int max) => Math.Min(max, ContentHeight);

    /// <summary>The row under a client y, or -1 for the header or empty space.</summary>
    int RowAt(int y)
    {
        if (y < HeaderHeight) return -1;
        int i = (y - HeaderHeight - AutoScrollPosition.Y) / RowHeight;
        return i < _rows.Count ? i : -1;
    }

    /// <summary>Column <paramref name="col"/> of a line at <paramref name="y"/>: the name takes what
    /// the value columns leave.</summary>
    Rectangle Cell(int col, int y, int height)
    {
        int pad = Ui.Px(14);
        int nameW = Math.Max(Ui.Px(80), ClientSize.Width - 2 * pad - 5 * ValueWidth);
        return col == 0
            ? new Rectangle(pad, y, nameW, height)
            : new Rectangle(pad + nameW + (col - 1) * ValueWidth, y, ValueWidth, height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var font = Ui.Font("Segoe UI", 9);
        using var headerFont = Ui.Font("Segoe UI Semibold", 8.5f);
        const TextFormatFlags Flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;

        for (int i = 0; i < _rows.Count; i++)
        {
            int y = HeaderHeight + AutoScrollPosition.Y + i * RowHeight;
            if (y + RowHeight < HeaderHeight || y > ClientSize.Height) continue;
            var row = _rows[i];
            if (i == _hover)
                using (var hover = new SolidBrush(_theme.Page))
                    g.FillRectangle(hover, 0, y, ClientSize.Width, RowHeight);

            // Plotted: a dot in the line's colour. Not plotted: an empty ring and muted text.
            var name = Cell(0, y, RowHeight);
            int dot = Ui.Px(10);
            var dotRect = new Rectangle(name.X, y + (RowHeight - dot) / 2, dot, dot);
            if (row.Color is { } c)
                using (var brush = new SolidBrush(c)) g.FillEllipse(brush, dotRect);
            else
                using (var ring = new Pen(_theme.InkMuted)) g.DrawEllipse(ring, dotRect);
            Color ink = row.Color is null ? _theme.InkMuted : _theme.Ink;
            int indent = dot + Ui.Px(8);
            TextRenderer.DrawText(g, row.Name, font, new Rectangle(name.X + indent, y, name.Width - indent, RowHeight), ink, Flags);

            var s = row.Stats;
            float?[] values = [s.Current, s.Min, s.Max, s.Mean, s.Range];
            for (int col = 1; col <= values.Length; col++)
                TextRenderer.DrawText(g, values[col - 1] is { } v ? v.ToString("0.00") : "—", font,
                    Cell(col, y, RowHeight), ink, Flags | TextFormatFlags.Right);
        }

        // Header last, over any row scrolled beneath it.
        using (var fill = new SolidBrush(BackColor)) g.FillRectangle(fill, 0, 0, ClientSize.Width, HeaderHeight);
        for (int col = 0; col < Math.Min(6, Headers.Count); col++)
            TextRenderer.DrawText(g, Headers[col], headerFont, Cell(col, 0, HeaderHeight), _theme.InkSecondary,
                Flags | (col == 0 ? TextFormatFlags.Left : TextFormatFlags.Right));
        using (var line = new Pen(_theme.Grid))
            g.DrawLine(line, 0, HeaderHeight - 1, ClientSize.Width, HeaderHeight - 1);
    }

    // Scrolling moves the pixels, header included; repainting puts the header back in place.
    protected override void OnScroll(ScrollEventArgs se)
    {
        base.OnScroll(se);
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int i = RowAt(e.Y);
        Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
        if (i == _hover) return;
        _hover = i;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = -1;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button == MouseButtons.Left && RowAt(e.Y) is >= 0 and var i)
            RowClicked?.Invoke(this, _rows[i].Channel);
    }
}
