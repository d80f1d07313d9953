/*
 * Runs the tray side of the application: a notify icon whose tooltip, menu and colored status dot
 * follow the monitor's latest snapshot, plus a main window that is created on demand. Snapshot,
 * update and system-preference events can arrive on other threads, so they are posted through the
 * captured synchronization context before they touch any control. A two-second timer also re-reads
 * the current snapshot. Link-loss and channel-alarm balloons are rate-limited by state kept
 * between snapshots. ExitApplication sets an exiting flag that most callbacks check, then stops
 * the service and the message loop; Dispose frees the generated icons and their native handles.
 */
using Microsoft.Win32;
using K1W16Monitor.Device;
using K1W16Monitor.UI;
using JalmeZa.Core;
using static JalmeZa.Core.EvtenexBrand;

namespace K1W16Monitor;

public sealed class TrayContext : ApplicationContext
{
    private const string AppName = "Evtenex K1W16 Monitor";

    private readonly MonitorService _svc;
    private readonly UpdateService _updates;
    private readonly NotifyIcon _tray;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripMenuItem _miOpen;
    private readonly ToolStripMenuItem _miConnect;
    private readonly ToolStripMenuItem _miLogs;
    private readonly ToolStripMenuItem _miUpdate;
    private readonly ToolStripMenuItem _miExit;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly SynchronizationContext _ui;
    private readonly Dictionary<TrayState, Icon> _icons = [];
    /// <summary>
    /// Handles returned by GetHicon are kept here because Icon.FromHandle does not take ownership
    /// of them; Dispose passes each one to DestroyIcon.
    /// </summary>
    private readonly List<nint> _iconHandles = [];

    internal enum TrayState { Stopped, Connecting, Ok, Warning, Alarm, Error }

    private MainForm? _main;
    /// <summary>
    /// Nullable so the first UpdateTray call always sees a change and sets the icon.
    /// </summary>
    private TrayState? _shownState;
    private LinkStatus _lastLink;
    /// <summary>
    /// Set by any Connected snapshot and cleared when the link-lost balloon is shown, so at most
    /// one balloon is shown per successful connection.
    /// </summary>
    private bool _wasConnected;
    private bool _configureOnShow;
    private bool _exiting;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);

    public TrayContext(MonitorService svc, UpdateService updates, bool showWindow, bool configureOnShow = false)
    {
        _svc = svc;
        _updates = updates;
        _configureOnShow = configureOnShow;
        // Captured on the constructing (UI) thread; a new WinForms context is created only when
        // none is installed yet.
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

        _miOpen = new ToolStripMenuItem("", null, (_, _) => ShowMain())
            { Font = new Font(SystemFonts.MenuFont ?? Control.DefaultFont, FontStyle.Bold) };
        _miConnect = new ToolStripMenuItem("", null, (_, _) => ToggleLink());
        _miLogs = new ToolStripMenuItem("", null, (_, _) => UI.MainForm.OpenLogFolder(null, _svc.Settings.LogDirectory));
        _miExit = new ToolStripMenuItem("", null, (_, _) => ExitApplication());
        _miUpdate = new ToolStripMenuItem("", null, (_, _) => InstallUpdate()) { Visible = false };
        _menu = new ContextMenuStrip();
        _menu.Items.AddRange([
            _miOpen,
            _miConnect,
            _miLogs,
            _miUpdate,
            new ToolStripSeparator(),
            _miExit,
        ]);
        // The menu text and the update entry are rebuilt just before the menu opens, so they
        // reflect the link and update state at that moment.
        _menu.Opening += (_, _) => UpdateMenu();

        _tray = new NotifyIcon
        {
            Icon = EvtenexBrand.AppIcon,
            ContextMenuStrip = _menu,
            Text = AppName,
            Visible = true,
        };
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                ShowMain();
        };
        _tray.BalloonTipClicked += (_, _) => ShowMain();

        // Refreshes the tray from _svc.Snapshot every 2000 ms, in addition to the snapshot events
        // below.
        _timer = new System.Windows.Forms.Timer { Interval = 2000 };
        _timer.Tick += (_, _) => UpdateTray();
        _timer.Start();

        // The service raises this event off the UI thread; Post runs OnSnapshot later on the UI
        // thread instead of touching the NotifyIcon directly.
        _svc.SnapshotUpdated += (_, snap) => _ui.Post(_ => OnSnapshot(snap), null);
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        SystemEvents.SessionEnding += OnSessionEnding;
        _updates.UpdateReady += (_, version) => _ui.Post(_ => OnUpdateReady(version), null);
        _updates.RestartRequested += (_, _) => _ui.Post(_ => InstallUpdate(), null);

        // Texts and theme are applied before the first UpdateTray so the tooltip and menu are
        // localized and themed from the start; the window is shown last.
        ApplyTexts();
        ApplyTheme();
        UpdateTray();
        if (showWindow)
            ShowMain();
    }

    private void ApplyTexts()
    {
        _miOpen.Text = L.T("TrayOpen");
        _miLogs.Text = L.T("MenuOpenLogs");
        _miExit.Text = L.T("TrayExit");
        UpdateMenu();
        UpdateTray();
    }

    private void ApplyTheme() => Theme.Resolve(_svc.Settings.Theme).ApplyMenu(_menu);

    private void UpdateMenu()
    {
        _miConnect.Text = _svc.IsRunning ? L.T("MenuDisconnect") : L.T("MenuConnect");
        // The entry stays hidden until a downloaded update exists.
        _miUpdate.Visible = _updates.ReadyVersion is not null;
        if (_updates.ReadyVersion is not null)
            _miUpdate.Text = L.F("TrayInstallUpdate", _updates.ReadyVersion);
    }

    private void OnUpdateReady(string version)
    {
        UpdateMenu();
        // When the user chose automatic updates we restart right away; otherwise
        // the balloon explains the menu entry.
        if (!_svc.Settings.AutoInstallUpdates || !_updates.CanAutoInstall)
            _tray.ShowBalloonTip(6000, AppName, L.F("BalloonUpdateReady", version), ToolTipIcon.Info);
    }

    public void InstallUpdate()
    {
        if (_exiting)
            return;
        // A visible window makes the installer run non-silently and relaunch without --minimized
        // (see PrepareInstall).
        var windowVisible = _main is { IsDisposed: false, Visible: true };
        // The application exits only when the installer actually started; a false return leaves
        // everything running.
        if (_updates.PrepareInstall(windowVisible))
            ExitApplication();
    }

    private void ToggleLink()
    {
        if (_svc.IsRunning)
            _svc.StopLink();
        else
            _svc.StartLink();
        _main?.RefreshAll();
        UpdateTray();
    }

    public void ShowMain()
    {
        if (_exiting)
            return;

        // The form is created again after it has been disposed, and its handlers are wired once
        // per form instance.
        if (_main is null || _main.IsDisposed)
        {
            _main = new MainForm(_svc, _updates);
            _main.InstallUpdateRequested += (_, _) => InstallUpdate();
            _main.ExitRequested += (_, _) => ExitApplication();
            _main.SettingsApplied += (_, _) =>
            {
                ApplyTexts();
                ApplyTheme();
                // The lambda reads the _main field at run time, which here is the instance that
                // raised the event.
                _main.ApplyTexts();
                _main.ApplyTheme();
            };
            _main.HiddenToTray += (_, _) =>
                _tray.ShowBalloonTip(4000, AppName, L.T("BalloonStillRunning"), ToolTipIcon.Info);
        }

        _main.Show();
        if (_main.WindowState == FormWindowState.Minimized)
            _main.WindowState = FormWindowState.Normal;
        _main.RefreshAll();
        _main.Activate();
        _main.BringToFront();

        // Opens the settings dialog once, right after the window is shown,
        // when that was requested at start.
        if (_configureOnShow)
        {
            // The flag is cleared before scheduling, so the settings dialog opens only on the
            // first show.
            _configureOnShow = false;
            // The form is copied to a local so the deferred call targets this instance even if
            // _main is replaced before it runs; BeginInvoke lets Show and Activate finish first.
            var form = _main;
            form.BeginInvoke(() =>
            {
                if (!form.IsDisposed && !_exiting)
                    form.ShowSettings(true);
            });
        }
    }

    private void OnSnapshot(DeviceSnapshot snap)
    {
        if (_exiting)
            return;
        if (snap.Link == LinkStatus.Connected)
            _wasConnected = true;
        // Warns only on the change into Error and only after a connection succeeded since the
        // last warning, so a failed first connect or the failed retries give no balloon.
        if (snap.Link == LinkStatus.Error && _lastLink != LinkStatus.Error && _wasConnected)
        {
            _tray.ShowBalloonTip(5000, AppName, L.F("BalloonLinkLost", snap.LastError ?? ""), ToolTipIcon.Warning);
            _wasConnected = false;
        }
        // Stored after the check, so the next snapshot compares against this one to detect the
        // change into Error.
        _lastLink = snap.Link;

        NotifyAlarms(snap);
        UpdateTray(snap);
    }

    // One balloon per channel when it enters ALARM, at most once per repeat interval.
    private readonly bool[] _inAlarm = new bool[17];
    /// <summary>
    /// Both arrays are indexed by ch.Channel, so channel numbers must stay below their length.
    /// DateTime.MinValue in an unset slot makes a channel's first alarm always pass the repeat
    /// test.
    /// </summary>
    private readonly DateTime[] _lastAlarmNotice = new DateTime[17];
    private static readonly TimeSpan AlarmRepeat = TimeSpan.FromMinutes(10);

    private void NotifyAlarms(DeviceSnapshot snap)
    {
        // While the link is not connected, the alarm flags keep their last values instead of being
        // reset.
        if (snap.Link != LinkStatus.Connected)
            return;

        var now = DateTime.Now;
        var lines = new List<string>();
        foreach (var ch in snap.Channels)
        {
            // Enabled channels that have no status yet are skipped and keep their previous alarm
            // flag.
            if (ch.Enabled && ch.Status is null)
                continue;
            var isAlarm = ch.Severity == ChannelSeverity.Alarm;
            // A balloon needs a transition into Alarm and 10 minutes since the last one. Example:
            // an alarm at 10:00 gives a balloon; the channel clears at 10:03 and alarms again at
            // 10:05, which is under 10 minutes, so no balloon. Because _inAlarm is now true, a
            // later balloon needs another clear and re-entry after 10:10.
            if (isAlarm && !_inAlarm[ch.Channel] && now - _lastAlarmNotice[ch.Channel] >= AlarmRepeat)
            {
                _lastAlarmNotice[ch.Channel] = now;
                // Example: a valid value of 72.46 is rendered as " (72.5 °C)"; channels with no
                // valid value get no suffix.
                var value = ch.ValidValue is { } v ? $" ({v:0.0} °C)" : "";
                lines.Add($"{ch.DisplayName}: {ch.StatusText}{value}");
            }
            _inAlarm[ch.Channel] = isAlarm;
        }

        // The tracking arrays are updated even when notifications are off, so turning them on
        // later does not replay old alarms.
        if (lines.Count == 0 || !_svc.Settings.NotifyAlarms)
            return;
        // At most four channel lines are joined, an ellipsis line marks the rest, and the text is
        // cut to 250 characters to keep the balloon short.
        var text = string.Join("\n", lines.Take(4));
        if (lines.Count > 4)
            text += "\n…";
        if (text.Length > 250)
            text = text[..250];
        _tray.ShowBalloonTip(8000, L.T("BalloonAlarmTitle"), text, ToolTipIcon.Warning);
    }

    private void UpdateTray() => UpdateTray(_svc.Snapshot);

    private void UpdateTray(DeviceSnapshot snap)
    {
        if (_exiting)
            return;

        var alarms = 0;
        var warnings = 0;
        // Channel severities are counted only while connected; other link states show no channel
        // counts.
        if (snap.Link == LinkStatus.Connected)
        {
            foreach (var ch in snap.Channels)
                switch (ch.Severity)
                {
                    case ChannelSeverity.Alarm: alarms++; break;
                    case ChannelSeverity.Warning: warnings++; break;
                }
        }

        // The arms are checked in order, so alarms outrank warnings and warnings outrank Ok.
        // Example: 1 alarm and 3 warnings give TrayState.Alarm with the "TrayAlarms" text for 1.
        var state = snap.Link switch
        {
            LinkStatus.Connected when alarms > 0 => TrayState.Alarm,
            LinkStatus.Connected when warnings > 0 || snap.LastCycleHadErrors => TrayState.Warning,
            LinkStatus.Connected => TrayState.Ok,
            LinkStatus.Connecting => TrayState.Connecting,
            LinkStatus.Error => TrayState.Error,
            _ => TrayState.Stopped,
        };

        var text = state switch
        {
            TrayState.Alarm => L.F("TrayAlarms", alarms),
            TrayState.Warning when warnings > 0 => L.F("TrayWarnings", warnings),
            TrayState.Warning => L.T("LinkErrors"),
            TrayState.Ok => L.T("TrayConnected"),
            TrayState.Connecting => L.T("LinkConnecting"),
            TrayState.Error => snap.LastError ?? L.T("LinkError"),
            _ => L.T("LinkStopped"),
        };
        text = $"K1W16 Monitor – {text}";
        // Cut to 63 characters to stay within the tooltip length that NotifyIcon accepts.
        if (text.Length > 63)
            text = text[..63];

        // Text and icon are set only when they change, so the timer's two-second calls normally
        // touch nothing.
        if (_tray.Text != text)
            _tray.Text = text;
        if (_shownState != state)
        {
            _shownState = state;
            _tray.Icon = IconFor(state);
        }
    }

    private Icon IconFor(TrayState state)
    {
        // Each state is rendered at most once. A failed render caches the shared application icon
        // instead, which Dispose then skips.
        if (_icons.TryGetValue(state, out var cached))
            return cached;
        Icon icon;
        try
        {
            using var bmp = RenderIcon(state, SystemInformation.SmallIconSize);
            var handle = bmp.GetHicon();
            _iconHandles.Add(handle);
            icon = Icon.FromHandle(handle);
        }
        catch (Exception ex) when (ex is ArgumentException or System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            icon = EvtenexBrand.AppIcon;
        }
        _icons[state] = icon;
        return icon;
    }

    internal static Bitmap RenderIcon(TrayState state, Size size)
    {
        var bmp = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        using (var icon = new Icon(AppIcon, size))
            g.DrawIcon(icon, new Rectangle(Point.Empty, size));

        var color = state switch
        {
            TrayState.Ok => Theme.Good,
            TrayState.Warning => Theme.Warning,
            TrayState.Alarm or TrayState.Error => Theme.Critical,
            _ => Color.FromArgb(154, 154, 154),
        };
        // At a 16-pixel icon, d is 8.96, so the dot covers the lower-right 8.96 × 8.96 square.
        // Inflating by -1 leaves a 6.96-pixel colored disc inside a 1-pixel white ring.
        var d = size.Width * 0.56f;
        var rect = new RectangleF(size.Width - d, size.Height - d, d, d);
        using (var backing = new SolidBrush(Color.White))
            g.FillEllipse(backing, rect);
        rect.Inflate(-size.Width / 16f, -size.Width / 16f);
        using (var brush = new SolidBrush(color))
            g.FillEllipse(brush, rect);
        return bmp;
    }

    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Only General preference changes matter, and only when the theme follows the system
        // setting.
        if (e.Category != UserPreferenceCategory.General || _svc.Settings.Theme != ThemeMode.System)
            return;
        // SystemEvents may raise this off the UI thread, so the theme is reapplied through a
        // posted callback that exits early if shutdown has begun.
        _ui.Post(_ =>
        {
            if (_exiting)
                return;
            ApplyTheme();
            _main?.ApplyTheme();
        }, null);
    }

    private void OnSessionEnding(object? sender, SessionEndingEventArgs e) => ExitApplication();

    public void ExitApplication()
    {
        // The flag is set before anything else, so a second call and any snapshot, timer or
        // preference callbacks already queued do nothing.
        if (_exiting)
            return;
        _exiting = true;
        _timer.Stop();
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        SystemEvents.SessionEnding -= OnSessionEnding;
        _tray.Visible = false;
        if (_main is not null && !_main.IsDisposed)
        {
            // AllowClose is called before Close.
            _main.AllowClose();
            _main.Close();
        }
        _svc.Dispose();
        // Ends the message loop that runs this context.
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tray.Dispose();
            _menu.Dispose();
            _timer.Dispose();
            // The shared application icon is never disposed here because it may be cached as a
            // fallback.
            foreach (var icon in _icons.Values)
                if (!ReferenceEquals(icon, EvtenexBrand.AppIcon))
                    icon.Dispose();
            _icons.Clear();
        }
        // Native icon handles are freed even when not disposing; where user32 has no DestroyIcon
        // (Mono) the call fails quietly, like the other Windows-only calls.
        foreach (var handle in _iconHandles)
            try { DestroyIcon(handle); }
            catch (Exception) { }
        _iconHandles.Clear();
        base.Dispose(disposing);
    }
}
