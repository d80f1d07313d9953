using System.Globalization;
using JalmeZa.Core.Live;
using JalmeZa.Core.Logic;

namespace JalmeZa.Core.Tests;

public sealed class UiTests
{
    [Fact]
    public void ThemedFormShowsBadgeAndTrendView()
    {
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        var n = 0;
        // "t" reads between 20 and 24 for its first 11 reads, then 1000, a spike.
        var definition = new LiveDefinition
        {
            Signals =
            [
                new TrendSignal { Key = "t", Name = () => "Temp", Unit = "°C", Group = "Analog", DefaultOn = true, Read = () => n++ < 11 ? 20 + n % 5 : 1000 },
                new TrendSignal { Key = "d", Name = () => "Relay", Kind = TrendKind.Digital, Group = "Digital", Read = () => 1 },
            ],
        };
        var recorder = new TrendRecorder();
        // 11 samples 10 s apart, oldest first, ending now; they use up the 11 normal reads.
        for (var i = 10; i >= 0; i--)
            recorder.Sample(definition.Signals, DateTime.Now.AddSeconds(-10 * i), live: true);
        var badge = new DeviceBadge { Dock = DockStyle.Top, Height = 44 };
        var view = new TrendView(definition, recorder);
        using var form = new Form { Width = 900, Height = 500 };
        form.Controls.Add(view);
        form.Controls.Add(badge);
        EvtenexTheme.Apply(form);

        form.Show();
        badge.SetDevice(true, 3, 0x1201, "Probe", "1.0");
        badge.SetBusy(true);
        // Lets the form lay out and paint before the controls are rendered.
        for (var i = 0; i < 10; i++)
            Application.DoEvents();
        using var badgeImage = Render(badge);
        var chart = view.Controls.OfType<TrendChart>().Single();
        using var chartImage = Render(chart);
        var list = view.Controls.OfType<ListView>().Single();

        Assert.Equal(EvtenexBrand.Accent.ToArgb(), badgeImage.GetPixel(badge.Width - 4, badge.Height / 2).ToArgb());
        // DefaultOn sets the check box, and the unit is appended in parentheses.
        Assert.Equal(new[] { ("Temp (°C)", true), ("Relay", false) }, list.Items.Cast<ListViewItem>().Select(item => (item.Text, item.Checked)));
        // The right half of the chart, less 20 px, must contain the series colour.
        Assert.Contains(Enumerable.Range(chart.Width / 2, chart.Width / 2 - 20).SelectMany(x => Enumerable.Range(0, chart.Height).Select(y => chartImage.GetPixel(x, y).ToArgb())),
            argb => argb == LiveColors.Series.ToArgb());

        // Paused before a spike: the lane scales to the samples it shows, not to the hidden spike.
        chart.FrozenEnd = DateTime.Now;
        // Dated after FrozenEnd, this sample carries the 1000 spike.
        recorder.Sample(definition.Signals, DateTime.Now.AddSeconds(5), live: true);
        using var frozenImage = Render(chart);
        var traceRows = Enumerable.Range(0, chart.Height).Where(y => Enumerable.Range(chart.Width / 2, chart.Width / 2 - 20)
            .Any(x => frozenImage.GetPixel(x, y).ToArgb() == LiveColors.Series.ToArgb())).ToList();
        // Scaled to the spike, the 20..24 trace would be almost flat; more than 60 rows shows the
        // lane uses only the visible samples.
        Assert.True(traceRows.Max() - traceRows.Min() > 60, $"trace spans rows {traceRows.Min()}..{traceRows.Max()}");
        form.Close();
    }

    private static Bitmap Render(Control control)
    {
        var image = new Bitmap(control.Width, control.Height);
        control.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
        return image;
    }
}
