using System.ComponentModel;
using System.Drawing.Drawing2D;
using K1W16Monitor.Logging;

namespace K1W16Monitor.UI;

/// <summary>Temperature over the chosen time span, one line per plotted channel. A line breaks where
/// a reading is missing or the log paused, so a gap is never drawn as a straight run of made-up
/// values. Every size is a `Ui.Px(…)` design value times the effective scale.</summary>
public sealed class TemperatureChart : Control, IThemed
{
    /// <summary>Time-axis steps to choose from; each divides a day, so ticks land on round clock times.</summary>
    static readonly TimeSpan[] TimeSteps =
    [
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10),
        TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30), TimeSpan.FromHours(1), TimeSpan.FromHours(2),
        TimeSpan.FromHours(3), TimeSpan.FromHours(6), TimeSpan.FromHours(12), TimeSpan.FromDays(1),
    ];

    Theme _theme = Theme.Light;
    IReadOnlyList<Sample> _samples = [];
    IReadOnlyList<ChartSeries> _series = [];
    DateTime _from, _to;
    TimeSpan _gap;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Title { get; set; } = "";

    /// <summary>Drawn in place of the plot when no plotted channel has a reading in the span.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string EmptyText { get; set; } = "";

    public TemperatureChart()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    public void ApplyTheme(Theme theme)
    {
        _theme = theme;
        BackColor = theme.Surface;
        Invalidate();
    }

    /// <summary>Samples in time order; consecutive samples more than <paramref name="gap"/> apart are
    /// not joined.</summary>
    public void SetData(IReadOnlyList<Sample> samples, IReadOnlyList<ChartSeries> series, DateTime from, DateTime to, TimeSpan gap)
    {
        (_samples, _series, _from, _to, _gap) = (samples, series, from, to, gap);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        using var titleFont = Ui.Font("Segoe UI Semibold", 10);
        using var axisFont = Ui.Font("Segoe UI", 8.5f);
        int pad = Ui.Px(14);
        TextRenderer.DrawText(g, Title, titleFont, new Point(pad, pad), _theme.Ink, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);

        int top = pad + titleFont.Height + Ui.Px(12);
        int bottom = Height - pad - axisFont.Height - Ui.Px(6);
        int right = Width - pad;

        // Value range over the plotted channels only; NaN is a missing reading.
        float lo = float.MaxValue, hi = float.MinValue;
        foreach (var s in _samples)
            foreach (var series in _series)
            {
                float v = s.Values[series.Channel - 1];
                if (float.IsNaN(v)) continue;
                lo = Math.Min(lo, v);
                hi = Math.Max(hi, v);
            }
        if (lo > hi || _to <= _from || bottom - top < Ui.Px(20))
        {
            TextRenderer.DrawText(g, EmptyText, axisFont, new Rectangle(0, top, Width, Math.Max(0, Height - top - pad)),
                _theme.InkMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }

        // Value axis: about one tick per 40 px of height, on a 1-2-2.5-5 step.
        var (yLo, yHi, yStep) = NiceScale(lo, hi, Math.Max(2, (bottom - top) / Ui.Px(40)));
        int ticks = (int)Math.Round((yHi - yLo) / yStep);
        int decimals = Decimals(yStep);
        string format = decimals == 0 ? "0" : "0." + new string('0', decimals);
        var labels = Enumerable.Range(0, ticks + 1).Select(i => (yLo + i * yStep).ToString(format)).ToList();
        int labelW = labels.Max(l => TextRenderer.MeasureText(g, l, axisFont).Width);
        int left = pad + labelW + Ui.Px(4);
        if (right - left < Ui.Px(20)) return;

        var plot = Rectangle.FromLTRB(left, top, right, bottom);
        float X(DateTime t) => plot.Left + (float)((t - _from).Ticks / (double)(_to - _from).Ticks * plot.Width);
        float Y(double v) => plot.Bottom - (float)((v - yLo) / (yHi - yLo) * plot.Height);

        using (var gridPen = new Pen(_theme.Grid))
        {
            for (int i = 0; i <= ticks; i++)
            {
                int y = (int)Math.Round(Y(yLo + i * yStep));
                g.DrawLine(gridPen, plot.Left, y, plot.Right, y);
                TextRenderer.DrawText(g, labels[i], axisFont, new Rectangle(pad - Ui.Px(4), y - axisFont.Height / 2, labelW, axisFont.Height),
                    _theme.InkMuted, TextFormatFlags.Right | TextFormatFlags.NoPadding);
            }

            // Time axis: as many ticks as fit about 90 px apart, on round clock times.
            var span = _to - _from;
            int maxTicks = Math.Max(1, plot.Width / Ui.Px(90));
            var step = TimeSteps.FirstOrDefault(s => span.Ticks / s.Ticks <= maxTicks);
            if (step == default) step = TimeSpan.FromDays(Math.Ceiling(span.TotalDays / maxTicks));
            string timeFormat = step >= TimeSpan.FromDays(1) ? "ddd d" : span > TimeSpan.FromDays(1) ? "ddd HH:mm" : "HH:mm";
            var t = _from.Date.AddTicks(((_from - _from.Date).Ticks + step.Ticks - 1) / step.Ticks * step.Ticks);
            for (; t <= _to; t += step)
            {
                int x = (int)Math.Round(X(t));
                g.DrawLine(gridPen, x, plot.Top, x, plot.Bottom);
                string label = t.ToString(timeFormat);
                int w = TextRenderer.MeasureText(g, label, axisFont).Width;
                // Kept inside the control at either end rather than cut off.
                int lx = Math.Max(0, Math.Min(x - w / 2, Width - w));
                TextRenderer.DrawText(g, label, axisFont, new Point(lx, plot.Bottom + Ui.Px(6)), _theme.InkMuted);
            }
        }
        using (var axisPen = new Pen(_theme.Border))
            g.DrawLine(axisPen, plot.Left, plot.Bottom, plot.Right, plot.Bottom);

        g.SmoothingMode = SmoothingMode.AntiAlias;
        var clip = plot;
        clip.Inflate(Ui.Px(3), Ui.Px(3));
        g.SetClip(clip);
        foreach (var series in _series)
            DrawSeries(g, series, X, Y);
        g.ResetClip();
    }

    void DrawSeries(Graphics g, ChartSeries series, Func<DateTime, float> x, Func<double, float> y)
    {
        using var pen = new Pen(series.Color, Math.Max(1.5f, 1.5f * Ui.Scale)) { LineJoin = LineJoin.Round };
        using var dot = new SolidBrush(series.Color);
        var run = new List<PointF>();
        DateTime prev = default;

        void Flush()
        {
            // A lone reading between gaps has no line to be part of, so it is drawn as a dot.
            if (run.Count == 1)
                g.FillEllipse(dot, run[0].X - pen.Width, run[0].Y - pen.Width, 2 * pen.Width, 2 * pen.Width);
            else if (run.Count > 1)
                g.DrawLines(pen, run.ToArray());
            run.Clear();
        }

        foreach (var s in _samples)
        {
            float v = s.Values[series.Channel - 1];
            if (float.IsNaN(v)) { Flush(); continue; }
            if (run.Count > 0 && s.Time - prev > _gap) Flush();
            prev = s.Time;
            var p = new PointF(x(s.Time), y(v));
            // Readings that fall in one pixel column collapse to that column's lowest and highest,
            // so a week of 5-second samples draws as quickly as an hour and looks the same.
            if (run.Count >= 2 && (int)run[^1].X == (int)p.X && (int)run[^2].X == (int)p.X)
            {
                float low = Math.Min(p.Y, Math.Min(run[^1].Y, run[^2].Y));
                float high = Math.Max(p.Y, Math.Max(run[^1].Y, run[^2].Y));
                run[^2] = new PointF(run[^2].X, low);
                run[^1] = new PointF(run[^2].X, high);
            }
            else run.Add(p);
        }
        Flush();
    }

    /// <summary>Axis bounds that enclose <paramref name="lo"/>..<paramref name="hi"/> on a round
    /// step giving about <paramref name="ticks"/> intervals. A flat line gets one degree around it.</summary>
    static (double Lo, double Hi, double Step) NiceScale(double lo, double hi, int ticks)
    {
        if (hi - lo < 1) { double mid = (lo + hi) / 2; lo = mid - 0.5; hi = mid + 0.5; }
        double raw = (hi - lo) / ticks;
        double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double step = new[] { 1, 2, 2.5, 5, 10 }.Select(m => m * mag).First(s => s >= raw * 0.999);
        return (Math.Floor(lo / step) * step, Math.Ceiling(hi / step) * step, step);
    }

    /// <summary>Decimals the step needs: 2.5 → 1, 0.2 → 1, 5 → 0.</summary>
    static int Decimals(double step)
    {
        int d = 0;
        while (d < 3 && Math.Abs(step * Math.Pow(10, d) - Math.Round(step * Math.Pow(10, d))) > 1e-6) d++;
        return d;
    }
}
