/*
 * The main window shows the monitored channels as tiles, a time chart and a legend table, and
 * fills the status strip from the MonitorService snapshot and counters. A one-second timer drives
 * Refresh, which re-queries the sample store only when its version or the window and channel key
 * changed, or when the refresh step elapsed, and rebuilds chart and legend only when data or the
 * series key changed. Menu and control handlers change _svc.Settings, save them and either refresh
 * directly or raise events for the owner to act on. Window bounds are restored in the constructor
 * and saved on closing, and an ordinary close hides the form instead of closing it.
 */
using System.Diagnostics;
using K1W16Monitor.Device;
using K1W16Monitor.Logging;
using JalmeZa.Core;

namespace K1W16Monitor.UI;

public partial class MainForm : Form
{
    /// <summary>
    /// Cap on plotted series and size of the color-slot pool; slots run 0..MaxPlotted-1 and index
    /// _theme.Series, so every palette needs at least this many colors.
    /// </summary>
    public const int MaxPlotted = 8;
    private readonly MonitorService _svc;
    private readonly UpdateService? _updates;
    /// <summary>
    /// Set only by AllowClose; while false, MainForm_FormClosing cancels user closes and hides the
    /// form.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Makes HiddenToTray fire only on the first hide of this form's lifetime.
    /// </summary>
    private bool _closeHintShown;
    private Theme _theme = Theme.Light;
    /// <summary>
    /// A channel keeps its slot, and so its color, across refreshes for as long as it stays
    /// plot-eligible; the slot is freed when it leaves.
    /// </summary>
    private readonly Dictionary<int, int> _slotOf = [];   // csv channel → theme slot color
    /// <summary>
    /// Channel list from the last Refresh; legend_RowClicked counts plotted rows from it before
    /// allowing an unhide.
    /// </summary>
    private List<int> _shown = [];

    public event EventHandler? ExitRequested;
    public event EventHandler? SettingsApplied;
    public event EventHandler? InstallUpdateRequested;

    /// <summary>
    /// Order matters: controls exist only after InitializeComponent, bounds are set before the form
    /// is shown, and ApplyTexts fills cmbRange, whose selection change already saves settings and
    /// refreshes before ApplyTheme replaces the default light palette.
    /// </summary>
    public MainForm(MonitorService svc, UpdateService? updates = null)
    {
        _svc = svc;
        _updates = updates;
        InitializeComponent();
        Icon = EvtenexBrand.AppIcon;
        RestoreWindowBounds();
        ApplyTexts();
        ApplyTheme();
        refreshTimer.Start();
        RefreshAll();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs once the native handle exists, and again if the handle is re-created.
        _theme.ApplyTitleBar(this);
    }

    // ---- Texts / theme ----
    public void ApplyTexts()
    {
        Text = _svc.IsDemo ? "Evtenex K1W16 Monitor — DEMO" : "Evtenex K1W16 Monitor";
        mnuFile.Text = L.T("MenuFile");
        mnuConnect.Text = L.T("MenuConnect");
        mnuDisconnect.Text = L.T("MenuDisconnect");
        mnuOpenLogs.Text = L.T("MenuOpenLogs");
        mnuExit.Text = L.T("MenuExit");
        mnuView.Text = L.T("MenuView");
        mnuThemeSystem.Text = L.T("ThemeSystem");
        mnuThemeLight.Text = L.T("ThemeLight");
        mnuThemeDark.Text = L.T("ThemeDark");
        mnuTools.Text = L.T("MenuTools");
        mnuSettings.Text = L.T("MenuSettings");
        mnuHelp.Text = L.T("MenuHelp");
        mnuManual.Text = L.T("MenuManual");
        mnuModbusMap.Text = L.T("MenuModbusMap");
        mnuCheckUpdates.Text = L.T("MenuCheckUpdates");
        mnuAbout.Text = L.T("MenuAbout");
        lblRange.Text = L.T("TimeSpan");
        chart.Title = L.T("ChartTitle");
        chart.EmptyText = L.T("ChartEmpty");
        tiles.EmptyText = L.T("TilesEmpty");
        legend.Headers =
        [
            L.T("ColName"), L.T("ColCurrent"), L.T("ColMin"), L.T("ColMax"), L.T("ColMean"), L.T("ColRange"),
        ];
        // Read before the combo is rebuilt, because selecting an item below writes its preset back
        // into ChartWindowMinutes.
        int keep = _svc.Settings.ChartWindowMinutes;
        cmbRange.Items.Clear();
        foreach (int m in RangeMinutes)
        {
            // Labels by size: 15 gives the minutes form, 60 the single-hour text, 360 and 720 the
            // hours form with 6 and 12, 1440 and 10080 the days form with 1 and 7.
            cmbRange.Items.Add(m < 60 ? L.F("RangeMinutes", m)
                : m == 60 ? L.T("RangeHour")
                : m < 1440 ? L.F("RangeHours", m / 60)
                : L.F("RangeDays", m / 1440));
        }
        int idx = Array.IndexOf(RangeMinutes, keep);
        // Setting the index raises SelectedIndexChanged, which saves the chosen preset; a stored
        // value outside the list, such as 30, is replaced by 720.
        cmbRange.SelectedIndex = idx >= 0 ? idx : 3;   // fallback: 12 h
    }

    public void ApplyTheme()
    {
        // Replaced before the RefreshAll below, since chart series and SlotColor read their colors
        // from _theme.Series.
        _theme = Theme.Resolve(_svc.Settings.Theme);
        _theme.Apply(this);
        // With the card's 1 px padding, its back color shows as a one-pixel border around chart
        // and legend.
        pnlChartCard.BackColor = _theme.Border;
        legendSeparator.BackColor = _theme.Grid;
        pnlToolbar.BackColor = _theme.Page;
        mnuThemeSystem.Checked = _svc.Settings.Theme == ThemeMode.System;
        mnuThemeLight.Checked = _svc.Settings.Theme == ThemeMode.Light;
        mnuThemeDark.Checked = _svc.Settings.Theme == ThemeMode.Dark;
        RefreshAll();   // chart/tiles/legend repaint with the new palette
    }

    // ---- Refresh ----
    // Re-query and rebuild only when the data or its inputs changed.
    private DateTime _from;
    /// <summary>
    /// _from.._to is the window last queried; chart.SetData receives the same bounds.
    /// </summary>
    private DateTime _to;
    private IReadOnlyList<Sample> _samples = Array.Empty<Sample>();
    private Dictionary<int, SeriesStats> _stats = [];
    /// <summary>
    /// -1 never matches a store version; the first refresh is forced anyway.
    /// </summary>
    private long _dataVersion = -1;
    private DateTime _dataTime;
    /// <summary>
    /// Window minutes plus logged channel list at the last query; a change forces a re-query.
    /// </summary>
    private string _dataKey = "";
    /// <summary>
    /// Series identity of the last chart and legend rebuild; see seriesKey in Refresh.
    /// </summary>
    private string _chartKey = "";

    private void refreshTimer_Tick(object? sender, EventArgs e)
    {
        // Nothing is refreshed while the form is hidden or minimized; the next tick after it is
        // shown again catches up.
        if (Visible && WindowState != FormWindowState.Minimized)
            Refresh(false);
    }

    public void RefreshAll() => Refresh(force: true);

    /// <summary>Re-queries the store only when it changed or the refresh step
    /// elapsed. Returns false when nothing changed.</summary>
    private bool UpdateData(AppSettings s, bool force)
    {
        DateTime now = DateTime.Now;
        // Example key: a 720-minute window logging channels 1, 2 and 5 gives "720|1,2,5".
        string key = s.ChartWindowMinutes + "|" + string.Join(',', s.LoggedChannels);
        // About 1500 re-queries per window span, clamped to 1..60 s: 15 min gives 900/1500 = 0.6,
        // so 1 s; 12 h gives 28.8 s; 7 d gives 403.2, so 60 s.
        double step = Math.Clamp(s.ChartWindowMinutes * 60 / 1500.0, 1, 60);
        long ver = _svc.Store.Version;
        // Any store version change re-queries at once; an unchanged store is re-queried once per
        // step so the window keeps sliding.
        if (!force && ver == _dataVersion && key == _dataKey
            && (now - _dataTime).TotalSeconds < step)
            return false;
        _dataVersion = ver; _dataKey = key; _dataTime = now;
        _to = now;
        _from = now.AddMinutes(-s.ChartWindowMinutes);
        _samples = _svc.Store.Range(_from, _to);
        // Keyed by every logged channel, so the stats[n] lookups in Refresh hold for any logged n;
        // a duplicate channel number would make ToDictionary throw.
        _stats = s.LoggedChannels.ToDictionary(n => n, n => SeriesStats.Compute(_samples, n));
        return true;
    }

    private void Refresh(bool force)
    {
        AppSettings s = _svc.Settings;
        DeviceSnapshot snap = _svc.Snapshot;
        bool live = snap.Link == LinkStatus.Connected;
        bool dataChanged = UpdateData(s, force);

        // Channels shown: every logged channel. While connected, a channel that is
        // disabled on the device is listed only while it still has data in the window.
        // Offline there is no live reading, so fall back to the log.
        var stats = _stats;
        // Channel numbers are 1-based, hence index n - 1. Offline every logged channel passes;
        // live, a disabled channel passes only while its stats have a Current value.
        var channels = s.LoggedChannels
            .Where(n => !live || snap.Channels[n - 1].Enabled || stats[n].Current != null)
            .ToList();
        // Same order as channels, so tiles line up with legend rows.
        var liveStates = channels.Select(n => snap.Channels[n - 1]).ToList();

        // Plot/tile/legend eligibility — independent of the slot assignment below.
        var unhidden = channels.Where(n => !_svc.Settings.HiddenInChart.Contains(n)).ToList();
        // Unhidden channels beyond the first MaxPlotted in list order are hidden; with 10
        // unhidden, the last 2 are added to HiddenInChart.
        var overflow = unhidden.Skip(MaxPlotted).ToList();
        if (overflow.Count > 0)
        {
            s.HiddenInChart.AddRange(overflow);   // persist so the cap sticks across restarts
            SaveSettingsQuietly();
        }
        // At most MaxPlotted entries after the overflow step.
        var plotEligible = channels.Where(n => !s.HiddenInChart.Contains(n)).ToList();

        // Rows shown: each stays in its assigned color slot; new rows take the first
        // free slot. Unplotted rows are listed without a color.
        _shown = channels;
        // ToList takes a snapshot of the keys, since removing from the dictionary while
        // enumerating it would throw.
        foreach (int n in _slotOf.Keys.Except(plotEligible).ToList())
            _slotOf.Remove(n);
        // Slots in use never exceed MaxPlotted, so First always finds a free one; with slots 0 and
        // 2 taken, the new channel gets 1.
        foreach (int n in plotEligible)
            if (!_slotOf.ContainsKey(n))
                _slotOf[n] = Enumerable.Range(0, MaxPlotted).First(slot => !_slotOf.ContainsValue(slot));

        // Rebuild the chart and legend only when the data or the plotted set
        // actually changed; keep each series' fixed theme slot so colors never shift.
        var seriesKey = string.Join(";", channels.Select(n => $"{n}:{Name(n)}:{SlotColor(n)?.ToArgb()}"));
        if (dataChanged || seriesKey != _chartKey)
        {
            _chartKey = seriesKey;
            var plotted = plotEligible
                .Select(n => new ChartSeries(n, Name(n), _theme.Series[_slotOf[n]])).ToList();
            // Three log intervals, at least 30 s: 5 s logging gives 30 s, 20 s gives 60 s.
            TimeSpan gap = TimeSpan.FromSeconds(Math.Max(30, s.LogIntervalSeconds * 3));
            chart.SetData(_samples, plotted, _from, _to, gap);
            legend.SetRows(channels.Select(n =>
                new LegendTable.Row(n, Name(n), SlotColor(n), stats[n])).ToList());
        }

        // Legend height: its preferred size, bounded by a third of the card (at least 120 px).
        int target = legend.PreferredHeight(Math.Max(Ui.Px(120), pnlChartCard.Height / 3));
        // Set only on change, avoiding a relayout every tick.
        if (legend.Height != target) legend.Height = target;

        // Tiles update every tick, whether or not the data changed, because they show live
        // snapshot readings.
        tiles.SetData(liveStates, SlotColor, live);
        UpdateStatus(snap);

        // Local functions read snap and _slotOf when called, so they see the slot assignments made
        // above.
        string Name(int n) => snap.Channels[n - 1].DisplayName;
        Color? SlotColor(int n) => _slotOf.TryGetValue(n, out int slot) ? _theme.Series[slot] : null;
    }

    private void UpdateStatus(DeviceSnapshot snap)
    {
        AppSettings s = _svc.Settings;
        string port = _svc.IsDemo ? "DEMO" : $"{s.PortName} @ {s.BaudRate}";
        (string glyph, Color color, string text) = snap.Link switch
        {
            LinkStatus.Connected when snap.LastCycleHadErrors => ("▲", Theme.Warning, L.T("LinkErrors")),
            LinkStatus.Connected => ("●", Theme.Good, L.F("LinkConnected", K1W16Map.FirmwareLabel(snap.Sid))),
            LinkStatus.Connecting => ("○", _theme.InkMuted, L.T("LinkConnecting")),
            LinkStatus.Error => ("✖", Theme.Critical, snap.LastError ?? L.T("LinkError")),
            _ => ("○", _theme.InkMuted, L.T("LinkStopped")),
        };
        // The firmware warning is appended only while connected, naming both the device's firmware
        // and the last verified one.
        if (snap.Link == LinkStatus.Connected && !K1W16Map.IsVerifiedFirmware(snap.Sid))
            text += "   " + L.F("FirmwareNotVerified", K1W16Map.FirmwareLabel(snap.Sid), K1W16Map.FirmwareLabel(K1W16Map.LastVerifiedSid));
        lblLink.SetStatus(port, glyph, color, text);

        (long ok, long fail) = _svc.Counters;
        // Cycle time shows one decimal, e.g. 1.25 s as "1.3"; the ok and fail counters appear in
        // both forms.
        lblStatusLink.Text = snap.Link == LinkStatus.Connected
            ? L.F("StatusRs485", port, snap.CycleTime.TotalSeconds.ToString("0.0"), ok, fail)
            : L.F("StatusRs485Off", port, ok, fail);

        var server = _svc.Server;
        // Priority: TCP off, then server missing or not running (its error, or the stopped text),
        // then mode with port and client count.
        lblStatusTcp.Text = !s.TcpEnabled ? L.T("TcpDisabled")
            : server == null || !server.IsRunning ? "✖ " + L.F("TcpRetrying", server?.Error ?? L.T("TcpStopped"))
            : L.F(s.TcpMode == TcpMode.Gateway ? "TcpGateway" : "TcpServer", s.TcpPort, server.ClientCount);

        var logger = _svc.Logger;
        // Priority: logging off, then the logger's last error, then pending rows, then the target
        // directory.
        lblStatusLog.Text = !s.LogEnabled ? L.T("LogDisabled")
            : logger.LastError != null ? "✖ " + L.F("LogError", logger.LastError)
            : logger.PendingRows > 0 ? L.F("LogPending", logger.PendingRows)
            : L.F("LogTo", s.LogDirectory);

        // Exactly one of Connect and Disconnect is enabled, following whether the service runs.
        mnuConnect.Enabled = !_svc.IsRunning;
        mnuDisconnect.Enabled = _svc.IsRunning;
    }

    // ---- Menu / controls ----
    private void cmbRange_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // -1 occurs while ApplyTexts rebuilds the items.
        if (cmbRange.SelectedIndex < 0) return;
        // Combo items are built from RangeMinutes in the same order, so the index maps straight to
        // a preset.
        _svc.Settings.ChartWindowMinutes = RangeMinutes[cmbRange.SelectedIndex];
        SaveSettingsQuietly();
        RefreshAll();
    }

    private void legend_RowClicked(object? sender, int channel)
    {
        AppSettings s = _svc.Settings;
        if (s.HiddenInChart.Contains(channel))
        {
            // Unhiding is refused once MaxPlotted rows of the last shown list are already plotted;
            // hiding is always allowed.
            if (_shown.Count(n => !s.HiddenInChart.Contains(n)) >= MaxPlotted)
            {
                MessageBox.Show(this, L.F("MaxPlotted", MaxPlotted), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            s.HiddenInChart.Remove(channel);
        }
        else
        {
            s.HiddenInChart.Add(channel);
        }
        SaveSettingsQuietly();
        RefreshAll();
    }

    private void mnuTheme_Click(object? sender, EventArgs e)
    {
        // Any sender other than the light and dark items selects System. The theme is not applied
        // here; only SettingsApplied is raised.
        _svc.Settings.Theme = sender == mnuThemeLight ? ThemeMode.Light
            : sender == mnuThemeDark ? ThemeMode.Dark : ThemeMode.System;
        SaveSettingsQuietly();
        SettingsApplied?.Invoke(this, EventArgs.Empty);
    }

    private void mnuSettings_Click(object? sender, EventArgs e) => ShowSettings();

    /// <summary>Opens the settings dialog. <paramref name="firstRun"/>: on cancel
    /// the current settings are saved as they are.</summary>
    public void ShowSettings(bool firstRun = false)
    {
        // The dialog edits a clone, so cancelling leaves the live settings untouched.
        using var dlg = new SettingsForm(_svc.Settings.Clone(), _svc.Snapshot, _theme, firstRun);
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            // On first run a cancel still writes the current settings to disk.
            if (firstRun) SaveSettingsQuietly();
            return;
        }
        AppSettings s = dlg.Result;
        // Overwrites whatever the dialog returned for these two; HiddenInChart then shares the
        // live list instance.
        s.ChartWindowMinutes = _svc.Settings.ChartWindowMinutes;   // UI state, not dialog content
        s.HiddenInChart = _svc.Settings.HiddenInChart;
        // Compared before ApplySettings, against the language in effect before the dialog.
        bool langChanged = s.Language != _svc.Settings.Language;
        _svc.ApplySettings(s);
        try
        {
            _svc.Settings.Save();
            // Windows startup registration is not touched in demo mode.
            if (!_svc.IsDemo) Startup.Apply(s.StartWithWindows);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Settings already apply for this session; persisting them failed (disk/
            // policy). Say so, or the "change" silently vanishes on next launch.
            MessageBox.Show(this, L.F("ErrorSaveSettings", ex.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // Switched before SettingsApplied, so its handlers see the new language.
        if (langChanged) L.SetLanguage(s.Language);
        SettingsApplied?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Refreshes at once so status texts and menu states follow without waiting for the timer.
    /// </summary>
    private void mnuConnect_Click(object? sender, EventArgs e) { _svc.StartLink(); RefreshAll(); }
    private void mnuDisconnect_Click(object? sender, EventArgs e) { _svc.StopLink(); RefreshAll(); }
    private void mnuOpenLogs_Click(object? sender, EventArgs e) => OpenLogFolder(this, _svc.Settings.LogDirectory);

    private void mnuModbusMap_Click(object? sender, EventArgs e)
    {
        using var dlg = new ModbusMapForm(_theme);
        dlg.ShowDialog(this);
    }

    private void mnuAbout_Click(object? sender, EventArgs e)
    {
        MessageBox.Show(this,
            L.F("AboutText", UpdateService.CurrentVersion, AppSettings.FilePath, Path.Combine(AppSettings.Folder, "k1w16monitor.log")),
            L.T("MenuAbout"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void mnuExit_Click(object? sender, EventArgs e) => ExitRequested?.Invoke(this, EventArgs.Empty);

    // Help → Manual (F1): PDF preferred, HTML fallback, both in Docs/ next to the executable.
    private void mnuManual_Click(object? sender, EventArgs e)
    {
        string docs = Path.Combine(AppContext.BaseDirectory, "Docs");
        // The PDF is checked first; the HTML is used only when no PDF exists.
        string? manual = new[] { "Manual_K1W16Monitor.pdf", "Manual_K1W16Monitor.html" }
            .Select(f => Path.Combine(docs, f))
            .FirstOrDefault(File.Exists);
        if (manual == null)
        {
            MessageBox.Show(this, L.F("ManualMissing", docs), Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Mono's shell open of a document stops before it reaches xdg-open, so there it is asked
        // directly.
        var start = Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open", "\"" + manual + "\"")
            : new ProcessStartInfo(manual) { UseShellExecute = true };
        // A failed launch is shown to the user instead of propagating.
        try { Process.Start(start); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ---- Updates ----
    private async void mnuCheckUpdates_Click(object? sender, EventArgs e)
    {
        // Without an UpdateService the menu item does nothing.
        if (_updates == null) return;
        mnuCheckUpdates.Enabled = false;
        UseWaitCursor = true;
        UpdateState state;
        // The finally block restores cursor and menu item even when CheckAsync throws.
        try { state = await _updates.CheckAsync(manual: true); }
        finally { UseWaitCursor = false; mnuCheckUpdates.Enabled = true; }

        string caption = L.T("MenuCheckUpdates");
        switch (state)
        {
            case UpdateState.Ready:
                // Installation is only requested, through InstallUpdateRequested, after the user
                // answers Yes.
                if (MessageBox.Show(this, L.F("UpdateAskInstall", _updates.ReadyVersion, UpdateService.CurrentVersion),
                        caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    InstallUpdateRequested?.Invoke(this, EventArgs.Empty);
                break;
            case UpdateState.UpToDate:
                MessageBox.Show(this, L.F("UpdateUpToDate", UpdateService.CurrentVersion), caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                break;
            case UpdateState.NotInstalled:
                MessageBox.Show(this, L.T("UpdateNotInstalled"), caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                break;
            case UpdateState.NoSource:
                MessageBox.Show(this, L.T("UpdateNoSource"), caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                break;
            default:
                // Any other state, such as a failed check, shows the service's last error, or an
                // empty one.
                MessageBox.Show(this, L.F("UpdateFailed", _updates.LastError ?? ""), caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                break;
        }
    }

    public static void OpenLogFolder(IWin32Window owner, string dir)
    {
        try
        {
            // Creates the folder first so explorer always opens an existing path; an existing
            // folder is no error.
            Directory.CreateDirectory(dir);
            // Embedded quotes are stripped and the path is wrapped in quotes, so a path with
            // spaces stays one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir.Replace("\"", "") + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(owner, ex.Message, "Evtenex K1W16 Monitor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void SaveSettingsQuietly()
    {
        // Only I/O and access errors are caught and logged; any other exception propagates to the
        // caller.
        try { _svc.Settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLog.Write("Settings save failed: " + ex.Message); }
    }

    // ---- Window position ----
    private void RestoreWindowBounds()
    {
        AppSettings s = _svc.Settings;
        Rectangle? saved = null;
        // Saved bounds count only with four values and when a 30 px strip along the top, inset 40
        // px per side, meets some screen's work area; a window saved at x = 5000 on a single 1920
        // px screen is dropped and centered instead.
        if (s.WindowBounds is { Count: 4 } b
            && new Rectangle(b[0], b[1], b[2], b[3]) is var r
            && Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(new Rectangle(r.X + 40, r.Y, Math.Max(1, r.Width - 80), 30))))
            saved = r;
        Screen screen = saved is { } sr ? Screen.FromRectangle(sr) : Screen.FromPoint(Cursor.Position);
        Rectangle wa = screen.WorkingArea;
        // Clamp minimum size to what this desktop can actually fit: on a low-res
        // panel (e.g. 800x600) the default 760x560 may not fit the work area.
        MinimumSize = new Size(Math.Min(MinimumSize.Width, wa.Width), Math.Min(MinimumSize.Height, wa.Height));
        Size size = saved is { } sr2 ? sr2.Size : Size;
        // Width and height are clamped between the minimum size and the work area.
        size = new Size(Math.Clamp(size.Width, MinimumSize.Width, wa.Width), Math.Clamp(size.Height, MinimumSize.Height, wa.Height));
        // Without saved bounds the window is centered in the work area of the screen under the
        // cursor.
        Point at = saved is { } sr3 ? sr3.Location
            : new Point(wa.X + (wa.Width - size.Width) / 2, wa.Y + (wa.Height - size.Height) / 2);
        // Keep the title bar grabbable so a stale position is never unrecoverable.
        at = new Point(Math.Clamp(at.X, wa.X - 16, wa.Right - size.Width + 16), Math.Clamp(at.Y, wa.Y, wa.Bottom - size.Height + 16));
        // Manual start position, or the designer's CenterScreen would override these bounds.
        StartPosition = FormStartPosition.Manual;
        Bounds = new Rectangle(at, size);
        // Maximized after setting Bounds, so restoring returns to these bounds.
        if (s.WindowMaximized) WindowState = FormWindowState.Maximized;
    }

    private void SaveWindowBounds()
    {
        // Without a handle there is nothing to save.
        if (!IsHandleCreated) return;
        AppSettings s = _svc.Settings;
        // When maximized or minimized, RestoreBounds gives the normal-state rectangle, so that is
        // what gets stored.
        Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        bool max = WindowState == FormWindowState.Maximized;
        var bounds = new List<int> { r.X, r.Y, r.Width, r.Height };
        // Skipped for empty sizes and when nothing changed, so closing does not rewrite the
        // settings file.
        if (r.Width <= 0 || r.Height <= 0 || (s.WindowBounds?.SequenceEqual(bounds) == true && s.WindowMaximized == max))
            return;
        s.WindowBounds = bounds;
        s.WindowMaximized = max;
        // Failures here are only logged, so closing is never blocked.
        SaveSettingsQuietly();
    }

    // ---- Tray-resident lifecycle ----
    /// <summary>True for a real quit: the form later closes unconditionally.</summary>
    public void AllowClose() => _allowClose = true;

    public event EventHandler? HiddenToTray;

    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        SaveWindowBounds();
        // Real exits: after AllowClose, Windows shutdown, Task Manager, or an application exit
        // call.
        if (_allowClose || e.CloseReason is CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing
            or CloseReason.ApplicationExitCall)
            return;
        // Every other close, such as the title-bar X, is cancelled and the form is hidden instead.
        e.Cancel = true;
        Hide();   // keep polling alive in the tray; MonitorService isn't disposed here
        if (!_closeHintShown)
        {
            _closeHintShown = true;
            HiddenToTray?.Invoke(this, EventArgs.Empty);
        }
    }
}
