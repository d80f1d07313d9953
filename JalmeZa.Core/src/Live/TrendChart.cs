using System.Globalization;

namespace JalmeZa.Core.Live;

/// <summary>
/// Live oscilloscope trace: one trace per signal, drawn from <see cref="TrendRecorder"/> inside a
/// time window ending at "now" (sliding) or at <see cref="FrozenEnd"/>. Analog traces are stacked
/// in their own autoscaled lanes. Digital signals get fixed 0..1 lanes; state signals get fixed lanes too.
/// </summary>
public sealed class TrendChart : Control
{
    /// <summary>
    /// Null until SetData runs; OnPaint then shows only EmptyHint, and DrawTooltip is reached only
    /// after that check.
    /// </summary>
    private TrendRecorder? _recorder;
    private IReadOnlyList<TrendSignal> _signals = [];

    /// <summary>Width of the axis column. Fixed so that lane plot areas align bottom-to-bottom.</summary>
    private const int GutterLeft = 168, RightPad = 16, TopPad = 8, AxisHeight = 26;
    private const int DigitalLane = 30, StateLane = 46, MinAnalogLane = 54, MaxAnalogLane = 170;

    /// <summary>The time window shown.</summary>
    public TimeSpan Window { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>End of the window. No value slides with the clock; a value freezes the view.</summary>
    public DateTime? FrozenEnd { get; set; }

    /// <summary>Shown when there is nothing to plot (not connected, or no signals configured).</summary>
    public string EmptyHint { get; set; } = "";

    private int? _hoverX; // plot pixel of the cursor, for the value readout

    public TrendChart()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
        BackColor = EvtenexBrand.Card;
        Font = new Font("Segoe UI", 8.5f);
    }

    public void SetData(TrendRecorder recorder, IReadOnlyList<TrendSignal> signals)
    {
        _recorder = recorder;
        _signals = signals;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Over the axis gutter or the right padding there is no plot time, so the readout is
        // cleared.
        _hoverX = e.X < GutterLeft || e.X > Width - RightPad ? null : e.X;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hoverX = null;
        Invalidate();
    }

    /// <summary>
    /// Local time, so it is compared with recorder timestamps on the same clock; a frozen end
    /// ignores the clock entirely.
    /// </summary>
    private DateTime End() => FrozenEnd ?? DateTime.Now;

    /// <summary>The lanes in vertical order as (signal, bounds), stacked top-down.</summary>
    private List<(TrendSignal Signal, Rectangle Lane)> Lanes()
    {
        var list = new List<(TrendSignal, Rectangle)>();
        int usable = Width - GutterLeft - RightPad;
        int usableH = Height - TopPad - AxisHeight;

        // Digital and state lanes take their fixed heights first; analog lanes share what is left.
        int fixedH = _signals.Sum(s => s.Kind == TrendKind.Digital ? DigitalLane
                                     : s.Kind == TrendKind.State ? StateLane : 0);
        int analogs = _signals.Count(s => s.Kind == TrendKind.Analog);
        // Clamping can push the stack past the control: with 200 px free and five analogs, 40
        // clamps up to 54, giving 270 px. Too much free space is capped at 170 px per lane,
        // leaving blank space below.
        int each = analogs == 0 ? 0
            : Math.Clamp((usableH - fixedH) / analogs, MinAnalogLane, MaxAnalogLane);

        int y = TopPad;
        foreach (var s in _signals)
        {
            int h = s.Kind == TrendKind.Digital ? DigitalLane
                  : s.Kind == TrendKind.State ? StateLane : each;
            list.Add((s, new Rectangle(GutterLeft, y, usable, h)));
            y += h;
        }
        return list;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        if (_recorder is null || _signals.Count == 0)
        {
            Centered(g, EmptyHint);
            return;
        }

        var end = End();
        var start = end - Window;

        // Only the visible slice: binary-search the index, draw from there.
        int from = Math.Max(0, _recorder.IndexAtOrAfter(start) - 1);
        int count = _recorder.Count;
        var times = _recorder.Times;

        float plotLeft = GutterLeft, plotRight = Width - RightPad;
        // Linear map of the window onto the plot: with a 5 minute window, a time 150 s after start
        // lands halfway between plotLeft and plotRight.
        float Xof(DateTime t) => plotLeft + (float)((t - start).TotalMilliseconds / Window.TotalMilliseconds) * (plotRight - plotLeft);

        var lanes = Lanes();
        var bottom = lanes.Count > 0 ? lanes[^1].Lane.Bottom : TopPad;

        using var grid = new Pen(LiveColors.Grid);
        using var axis = new Pen(LiveColors.Axis);

        // ── Time axis: a readable round interval, labelled every `step`. ──
        var step = NiceStep(Window);
        // First multiple of step strictly after start. Ticks are rounded on the raw tick count, so
        // 30 s steps fall on :00 and :30.
        for (var t = new DateTime(start.Ticks / step.Ticks * step.Ticks + step.Ticks); t <= end; t += step)
        {
            float x = Xof(t);
            g.DrawLine(grid, x, TopPad, x, bottom);
            var label = t.ToString(step.TotalSeconds < 60 ? "HH:mm:ss" : "HH:mm", CultureInfo.CurrentCulture);
            var size = TextRenderer.MeasureText(label, Font);
            TextRenderer.DrawText(g, label, Font, new Point((int)x - size.Width / 2, bottom + 6), LiveColors.InkMuted);
        }
        g.DrawLine(axis, plotLeft, bottom, plotRight, bottom);

        // ── Each signal. ──
        using var labelFont = new Font("Segoe UI Semibold", 9f);
        int? cursor = null;
        if (_hoverX is not null && count > 0)
        {
            var hoverTime = start + TimeSpan.FromMilliseconds((_hoverX.Value - plotLeft) /
                                                               (plotRight - plotLeft) * Window.TotalMilliseconds);
            int i = _recorder.IndexAtOrAfter(hoverTime);
            if (i >= count) i = count - 1;
            // Moves the pick back one sample when the earlier sample is closer to the cursor, so
            // the nearest sample wins, not the next one.
            if (i > 0 && (hoverTime - times[i - 1]).Duration() < (times[i] - hoverTime).Duration()) i--;
            // A sample up to 2 s before the window start is still accepted, which covers the extra
            // sample drawn at the left edge.
            if (i >= 0 && times[i] >= start - TimeSpan.FromSeconds(2) && times[i] <= end) cursor = i;
        }

        foreach (var (signal, lane) in lanes)
        {
            var values = _recorder.Values(signal.Key);

            // Range: fixed for digital, else the visible data padded for headroom.
            double min = double.MaxValue, max = double.MinValue;
            // Both counts are checked because a signal's list can be shorter than the timeline,
            // for example an empty array for an unknown key; samples after a frozen end are not
            // visible and do not scale the lane.
            for (int i = from; i < Math.Min(count, values.Count) && times[i] <= end; i++)
            {
                double v = values[i];
                if (double.IsNaN(v)) continue;
                if (v < min) min = v;
                if (v > max) max = v;
            }
            // False when every visible sample is NaN, because min and max keep their starting
            // values.
            bool hasData = min <= max;

            if (signal.Kind == TrendKind.Digital)
            {
                min = 0;
                max = 1;
            }
            else if (!hasData)
            {
                min = 0;
                max = 1;
            }
            else if (max - min < 1e-9)
            {
                min -= 1; max += 1; // a flat signal still gets a visible band
            }
            else if (signal.Kind == TrendKind.Analog)
            {
                double pad = (max - min) * 0.1;
                min -= pad;
                max += pad;
            }
            else // State
            {
                // Half a unit of headroom each side.
                min -= 0.5;
                max += 0.5;
            }

            // Ticks and labels land on round rungs of the display precision.
            if (signal.Kind == TrendKind.Analog)
            {
                // Decimals 2 gives a rung of 0.01; a range of 3.14..3.27 rounds outward to 13
                // rungs and is then widened to 14, ending at 3.28.
                double rung = Math.Pow(10, -signal.Decimals);
                min = Math.Floor(min / rung) * rung;
                max = Math.Ceiling(max / rung) * rung;

                // …then make the rung count even by widening the top rung, so the middle label
                // lands on a rung too.
                long steps = (long)Math.Round((max - min) / rung);
                // At least two rungs, so the middle label never matches an end label.
                if (steps < 2) steps = 2;
                if (steps % 2 == 1) steps += 1;
                max = min + steps * rung;
            }

            // The plot area and its labels are inset from the lane bounds.
            int inset = signal.Kind == TrendKind.Digital ? 6 : 8;
            // With a flat range, max - min would be zero here; the earlier branches always widen
            // it first.
            float Y(double v) => lane.Bottom - inset - (float)((v - min) / (max - min)) * (lane.Height - inset * 2);

            g.DrawLine(grid, 0, lane.Bottom, Width, lane.Bottom);

            if (signal.Kind == TrendKind.Analog)
            {
                foreach (double v in new[] { min, (min + max) / 2, max })
                {
                    float y = Y(v);
                    g.DrawLine(grid, plotLeft, y, plotRight, y);
                    string s = v.ToString("F" + signal.Decimals, CultureInfo.CurrentCulture);
                    var sz = TextRenderer.MeasureText(s, Font);
                    TextRenderer.DrawText(g, s, Font, new Point((int)plotLeft - sz.Width - 4, (int)y - sz.Height / 2),
                        LiveColors.InkMuted);
                }
            }

            // Readout: name + unit, and the current value beneath it (the last non-gap sample,
            // so the readout doesn't blank across a gap).
            double current = double.NaN;
            // Scans the whole history, not only the visible slice, so the value still shows when
            // the window has no data.
            for (int i = Math.Min(count, values.Count) - 1; i >= 0; i--)
                if (!double.IsNaN(values[i])) { current = values[i]; break; }
            int labelW = signal.Kind == TrendKind.Analog ? GutterLeft - 10 : GutterLeft + 20;
            // Two-line name where there's room, so long names wrap rather than truncate.
            var nameText = signal.Name();
            int nameH = 18;
            // Only lanes of 60 px or more have room for a second name line above the value line.
            if (lane.Height >= 60)
            {
                var nameSize = TextRenderer.MeasureText(g, nameText, labelFont);
                if (nameSize.Width > labelW) nameH = 34;
            }
            TextRenderer.DrawText(g, nameText, labelFont,
                new Rectangle(8, lane.Y + 4, labelW, nameH),
                LiveColors.Ink, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
            // Only short digital lanes omit the value line; every other lane has room for it.
            if (lane.Height >= 40 || signal.Kind != TrendKind.Digital)
                TextRenderer.DrawText(g, signal.Format(current), Font,
                    new Rectangle(8, lane.Y + 4 + nameH, labelW, 16),
                    LiveColors.InkSecondary, TextFormatFlags.Left | TextFormatFlags.EndEllipsis);

            // Trace: a stroked line, filled beneath for digital signals. Contiguous runs of data;
            // a gap (NaN) breaks the line instead of drawing a ruler across it.
            using var line = new Pen(LiveColors.Series, 2f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
                StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
            using var fill = new SolidBrush(LiveColors.SeriesFill);

            g.SetClip(new RectangleF(plotLeft, lane.Y, plotRight - plotLeft, lane.Height));
            var pts = new List<PointF>();
            void Flush()
            {
                if (pts.Count >= 2)
                {
                    // Digital: hold each level horizontally (a step), which is how a binary
                    // signal should read, rather than smearing a diagonal between samples.
                    if (signal.Kind == TrendKind.Digital)
                    {
                        // Closes the step outline down to the zero level so the filled area covers
                        // the time the signal is high.
                        var area = new List<PointF>(pts) { new(pts[^1].X, Y(0)), new(pts[0].X, Y(0)) };
                        g.FillPolygon(fill, area.ToArray());
                    }
                    g.DrawLines(line, pts.ToArray());
                }
                else if (pts.Count == 1)
                {
                    using var single = new SolidBrush(LiveColors.Series);
                    g.FillEllipse(single, pts[0].X - 2, pts[0].Y - 2, 4, 4);
                }
                pts.Clear();
            }

            bool stepped = signal.Kind == TrendKind.Digital;
            for (int i = from; i < Math.Min(count, values.Count); i++)
            {
                double v = values[i];
                // A gap ends the current run; a run of one point becomes a dot in Flush.
                if (double.IsNaN(v)) { Flush(); continue; }
                var p = new PointF(Xof(times[i]), Y(v));
                // Adds a point at the new time and the old level, so each level is held flat until
                // the next sample.
                if (stepped && pts.Count > 0) pts.Add(new PointF(p.X, pts[^1].Y)); // vertical edge
                pts.Add(p);
            }
            // When sliding, a digital level is drawn one pixel past the newest sample, but only if
            // that sample is not a gap; a frozen view stops exactly at its data.
            if (stepped && pts.Count > 0 && FrozenEnd is null && count > 0 && count - 1 < values.Count &&
                !double.IsNaN(values[count - 1]))
                pts.Add(new PointF(Math.Min(plotRight, Xof(times[count - 1]) + 1), pts[^1].Y));
            Flush();
            g.ResetClip();

            // Digital lanes get no cursor dot; their value appears only in the tooltip.
            if (cursor is int ci && ci < values.Count && !double.IsNaN(values[ci]) && signal.Kind != TrendKind.Digital)
            {
                var p = new PointF(Xof(times[ci]), Y(values[ci]));
                using var ring = new SolidBrush(Color.White);
                using var dot = new SolidBrush(LiveColors.Series);
                g.FillEllipse(ring, p.X - 6, p.Y - 6, 12, 12);
                g.FillEllipse(dot, p.X - 4, p.Y - 4, 8, 8);
            }
        }

        // Drawn after the lanes so the hint sits over the empty grid instead of under it.
        if (count == 0)
            Centered(g, ChromeText.Get("TrendNoData"),
                new Rectangle(GutterLeft, TopPad, (int)(plotRight - plotLeft), bottom - TopPad));

        // ── Value readout at the cursor ──
        if (cursor is int cur)
            DrawTooltip(g, cur, Xof(times[cur]), lanes, bottom);
    }

    private void DrawTooltip(Graphics g, int index, float x, List<(TrendSignal, Rectangle)> lanes, int plotBottom)
    {
        using var rule = new Pen(LiveColors.InkMuted);
        g.DrawLine(rule, x, TopPad, x, plotBottom);

        var rows = new List<(string, string)> { (ChromeText.Get("TrendTime"), _recorder!.Times[index].ToString("HH:mm:ss", CultureInfo.CurrentCulture)) };
        foreach (var (signal, _) in lanes)
        {
            var values = _recorder.Values(signal.Key);
            rows.Add((signal.Name(), index < values.Count ? signal.Format(values[index]) : "—"));
        }

        using var bold = new Font("Segoe UI Semibold", 8.5f);
        int nameW = rows.Max(r => TextRenderer.MeasureText(r.Item1, Font).Width);
        int valueW = rows.Max(r => TextRenderer.MeasureText(r.Item2, bold).Width);
        int width = nameW + valueW + 28, rowH = 18, height = rows.Count * rowH + 12;

        int bx = (int)x + 14;
        // Flips to the left of the rule when the box would run past the right edge.
        if (bx + width > Width - 4) bx = (int)x - 14 - width;
        // Kept near the top, at 16 px when there is room, and pulled up to 4 px on short controls.
        int by = Math.Min(16, Math.Max(4, Height - height - 4));

        var box = new Rectangle(bx, by, width, height);
        using (var back = new SolidBrush(Color.FromArgb(250, 255, 255, 255))) g.FillRectangle(back, box);
        using (var border = new Pen(EvtenexBrand.Border)) g.DrawRectangle(border, box);

        int y = by + 6;
        foreach (var (name, value) in rows)
        {
            TextRenderer.DrawText(g, name, Font, new Point(bx + 8, y), LiveColors.InkSecondary);
            // NoPrefix keeps an '&' in a formatted value from being read as a mnemonic.
            TextRenderer.DrawText(g, value, bold, new Rectangle(bx + 8 + nameW + 12, y, valueW + 4, rowH),
                LiveColors.Ink, TextFormatFlags.NoPrefix);
            y += rowH;
        }
    }

    private void Centered(Graphics g, string text, Rectangle? area = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        TextRenderer.DrawText(g, text, Font, area ?? ClientRectangle, LiveColors.InkMuted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }

    private static TimeSpan NiceStep(TimeSpan window)
    {
        // The smallest round step giving at most seven intervals across the window.
        foreach (int s in new[] { 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600 })
            if (window.TotalSeconds / s <= 7) return TimeSpan.FromSeconds(s);
        // Windows longer than seven hours all use two-hour steps, so the intervals can go past
        // seven.
        return TimeSpan.FromHours(2);
    }
}
