/*
 * Drives the real WinForms windows of the monitor against the demo board, with each test inside a
 * Sandbox and a UiPump. Private state kept in form fields is read by reflection through Field.
 * Controls and menu items are found by name, and the menu search walks drop-downs itself. Modal
 * dialogs block the test thread, so WhileModal answers them from a WinForms timer that keeps
 * ticking inside the modal loop. The tests cover the chart's eight-channel limit, port validation
 * in the settings dialog, the Modbus map listing and copy, and dark theme colours.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using K1W16Monitor.UI;

namespace K1W16Monitor.Tests;

public sealed class WindowTests
{
    /// <summary>
    /// Looks up a non-public instance field by exact name on the object's runtime type.
    /// </summary>
    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>
    /// Searches all descendants and demands exactly one match, so a missing or duplicated name
    /// throws.
    /// </summary>
    private static Control Find(Control form, string name) => form.Controls.Find(name, true).Single();

    // Mono's ToolStripItemCollection.Find does not look into drop-downs.
    private static ToolStripItem Menu(Form form, string name) => Items(form.MainMenuStrip!.Items).Single(i => i.Name == name);

    /// <summary>
    /// Flattens the menu tree recursively, placing each drop-down item before its children, so Menu
    /// can match items at any depth.
    /// </summary>
    private static IEnumerable<ToolStripItem> Items(ToolStripItemCollection items) => items.Cast<ToolStripItem>()
        .SelectMany(i => i is ToolStripDropDownItem d ? Items(d.DropDownItems).Prepend(i) : [i]);

    /// <summary>Runs open, which shows a modal window, and answers it from a UI timer: each step
    /// gets the newest open form until it returns true. Past the time limit, or when a step throws,
    /// the modal windows are closed so the test cannot hang. True when every step ran.</summary>
    private static bool WhileModal(Action open, params Func<Form, bool>[] steps)
    {
        // next only advances when a step returns true. A step returning false is retried on the
        // next tick, against whatever form is on top by then.
        int next = 0;
        Exception? error = null;
        var end = DateTime.UtcNow.AddSeconds(20);
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // The last entry in OpenForms is taken as the newest form, which for a modal dialog is
            // the one running the current modal loop.
            var top = Application.OpenForms.Cast<Form>().LastOrDefault();
            try
            {
                if (next < steps.Length && top is { Modal: true } && steps[next](top)) next++;
            }
            catch (Exception ex) { error ??= ex; end = DateTime.MinValue; }
            // After a step throws, end is MinValue, so every later tick closes the topmost modal
            // form until open returns. Only the first exception is kept.
            if (DateTime.UtcNow > end && top is { Modal: true }) top.Close();
        };
        timer.Start();
        // open blocks in its modal loop. Timer ticks are dispatched inside that loop, which is how
        // the steps run before this call returns.
        open();
        timer.Stop();
        // Rethrowing through ExceptionDispatchInfo keeps the failing step's original stack trace.
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        return next == steps.Length;
    }

    [Fact]
    public void RefreshPlotsTheFirstEightLoggedChannelsAndHidesTheRest()
    {
        using var box = new Sandbox();
        using var ui = new UiPump();
        var settings = box.Settings();
        // Ten channels are logged, but only channels 1 to 8 get chart series with eight distinct
        // colours. Channels 9 and 10 stay in the legend without a colour and are recorded as
        // hidden.
        settings.LoggedChannels = [.. Enumerable.Range(1, 10)];   // all enabled on the demo board
        using var svc = new MonitorService(settings, demo: true);
        svc.Start();
        Ui.Init();

        using var form = new MainForm(svc);   // the constructor refreshes; ShowMain refreshes again after Show

        var plotted = Field<IReadOnlyList<ChartSeries>>(Find(form, "chart"), "_series");
        var rows = Field<IReadOnlyList<LegendTable.Row>>(Find(form, "legend"), "_rows");
        Assert.Equal(Enumerable.Range(1, 8), plotted.Select(s => s.Channel));
        Assert.Equal(8, plotted.Select(s => s.Color).Distinct().Count());
        Assert.Equal(Enumerable.Range(1, 10), rows.Select(r => r.Channel));
        Assert.Equal([9, 10], rows.Where(r => r.Color is null).Select(r => r.Channel));
        Assert.Equal([9, 10], svc.Settings.HiddenInChart);
        // Load reads the settings back from disk, showing the hidden list was saved and not only
        // changed in memory.
        Assert.Equal([9, 10], AppSettings.Load().HiddenInChart);
    }

    [Fact]
    public void SettingsDialogRefusesAnEmptyPortAndAppliesAValidOne()
    {
        using var box = new Sandbox();
        using var ui = new UiPump();
        Ui.Init();
        using var svc = new MonitorService(box.Settings(), demo: true);
        svc.Start();
        var port = svc.Settings.PortName;
        using var form = new MainForm(svc);
        form.Show();
        string? refusal = null, portAfterRefusal = null;
        // The OK click is queued with BeginInvoke, so it runs after the step returns rather than
        // inside the timer tick.
        bool Accept(Form dialog, string typed)
        {
            Find(dialog, "cmbPort").Text = typed;
            dialog.BeginInvoke(new Action(((Button)Find(dialog, "btnOk")).PerformClick));
            return true;
        }

        // A blank port is submitted first. Then the refusal message box is read and closed.
        // Finally, with the settings dialog still open, the port is recorded and COM7 is
        // submitted.
        Assert.True(WhileModal(() => form.ShowSettings(),
            top => top is SettingsForm dialog && Accept(dialog, "  "),
            top =>
            {
                // TryAccept reports through a modal MessageBox; Mono's box keeps its text in msgbox_text.
                if (top is SettingsForm) return false;
                refusal = Field<string>(top, "msgbox_text");
                top.Close();
                return true;
            },
            top =>
            {
                portAfterRefusal = svc.Settings.PortName;
                return top is SettingsForm dialog && Accept(dialog, "COM7");
            }));

        Assert.Equal(L.T("ValidPort"), refusal);
        // The refused blank entry must leave the previous port untouched.
        Assert.Equal(port, portAfterRefusal);
        Assert.Equal("COM7", svc.Settings.PortName);
        Assert.Equal("COM7", AppSettings.Load().PortName);
    }

    [Fact]
    public void ModbusMapListsAndCopiesTheK1W16AndMonitorBlocks()
    {
        using var box = new Sandbox();
        using var ui = new UiPump();
        Ui.Init();
        using var svc = new MonitorService(box.Settings(), demo: true);
        svc.Start();
        using var form = new MainForm(svc);
        form.Show();
        // Seeding the clipboard with a dash keeps text left by an earlier copy from satisfying the
        // assertions.
        Clipboard.SetText("-");
        List<(string Address, string Type)> listed = [];
        string copied = "";

        Assert.True(WhileModal(Menu(form, "mnuModbusMap").PerformClick, top =>
        {
            if (top is not ModbusMapForm map) return false;
            listed = [.. ((ListView)Find(map, "lvMap")).Items.Cast<ListViewItem>().Select(i => (i.Text, i.SubItems[1].Text))];
            ((Button)Find(map, "btnCopy")).PerformClick();
            copied = Clipboard.GetText();
            map.Close();
            return true;
        }));

        // Expands each range such as 1000-1017 into its registers. A single address has one part,
        // so r[^1] equals r[0] and yields just that register.
        static IEnumerable<int> Registers(IEnumerable<string> addresses) => addresses
            .Select(a => a.Split('-').Select(int.Parse).ToArray())
            .SelectMany(r => Enumerable.Range(r[0], r[^1] - r[0] + 1));
        // 66 registers 0 to 65 for the K1W16 block, then 18 registers 1000 to 1017 for the monitor
        // block.
        int[] expected = [.. Enumerable.Range(0, 66), .. Enumerable.Range(1000, 18)];
        // Rows with an empty type are block headers. All other rows together must cover each
        // register once, in order.
        Assert.Equal(["0-65", "1000-1017"], listed.Where(r => r.Type == "").Select(r => r.Address));
        Assert.Equal(expected, Registers(listed.Where(r => r.Type != "").Select(r => r.Address)));
        var lines = copied.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
        Assert.Contains("0-65  " + L.T("MapK1W16Block"), lines);
        Assert.Contains("1000-1017  " + L.T("MapMonitorBlock"), lines);
        // In the copied text, header lines separate address and name with two spaces, while
        // register lines are tab-separated with the address first.
        Assert.Equal(expected, Registers(lines.Where(l => l.Contains('\t')).Select(l => l.Split('\t')[0])));
    }

    [Fact]
    public void ChoosingDarkRecoloursTheMainWindowFromTheDarkPalette()
    {
        using var box = new Sandbox();
        using var ui = new UiPump();
        Ui.Init();
        var settings = box.Settings();
        settings.Theme = ThemeMode.Light;
        using var svc = new MonitorService(settings, demo: true);
        svc.Start();
        using var updates = new UpdateService(() => svc.Settings);
        using var tray = new TrayContext(svc, updates, showWindow: true);
        // TrayContext owns the main window, which is read from its private _main field.
        var main = Field<MainForm>(tray, "_main");
        try
        {
            Assert.Equal(Theme.Light.Page, main.BackColor);

            Menu(main, "mnuThemeDark").PerformClick();

            Assert.Equal((ThemeMode.Dark, true), (svc.Settings.Theme, ((ToolStripMenuItem)Menu(main, "mnuThemeDark")).Checked));
            // Page colours both the window and its menu strip, Border the chart card, and Surface
            // the chart itself.
            Assert.Equal((Theme.Dark.Page, Theme.Dark.Ink, Theme.Dark.Border, Theme.Dark.Page),
                         (main.BackColor, main.ForeColor, Find(main, "pnlChartCard").BackColor, main.MainMenuStrip!.BackColor));
            Assert.Equal(Theme.Dark.Surface, Find(main, "chart").BackColor);
        }
        finally
        {
            // ExitApplication runs even when an assertion fails, so the tray and its window do not
            // outlive the test.
            tray.ExitApplication();
        }
    }
}
