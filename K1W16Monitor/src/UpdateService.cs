/*
 * Checks a configured update source in the background: a timer starts a check one minute after
 * construction and then every six hours, and callers can start manual checks. A semaphore lets
 * only one check run; a newer version is downloaded and kept as a ready manifest plus installer
 * path, and no further download is made after that. The UpdateReady event announces a ready
 * update, and RestartRequested asks for an immediate install on automatic checks when auto-install
 * is enabled and needs no elevation. PrepareInstall then launches the kept installer.
 */
using JalmeZa.Core.Updates;

namespace K1W16Monitor;

/// <summary>
/// Background auto-update client. Re-checks every few hours, downloads newer
/// installers, and either requests an install at once (when auto-install is on
/// and installing needs no elevation) or hands the installer to the tray menu.
/// </summary>
public sealed class UpdateService : IDisposable
{
    public const string Product = "K1W16Monitor";
    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Period = TimeSpan.FromHours(6);

    private readonly Func<AppSettings> _settings;
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// Taken with WaitAsync(0), so a check that overlaps a running one returns the current State at
    /// once instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(1, 1);

    /// <summary>
    /// Set only after the installer download succeeds, and once set, later checks never download
    /// again.
    /// </summary>
    private UpdateManifest? _ready;
    private string? _installer;

    public UpdateState State { get; private set; }
    public string? ReadyVersion => _ready?.Version;
    public string? LastError { get; private set; }
    public DateTime? LastCheck { get; private set; }
    /// <summary>
    /// Evaluated once, at construction.
    /// </summary>
    public bool CanAutoInstall { get; } = UpdateClient.CanInstallWithoutElevation();

    public static string CurrentVersion => typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "?";

    public event EventHandler<string>? UpdateReady;

    /// <summary>Auto-install requested; app should restart and apply.</summary>
    public event EventHandler? RestartRequested;

    public UpdateService(Func<AppSettings> settings)
    {
        _settings = settings;
        // A copy that is not installed stays NotInstalled, and CheckAsync returns that state
        // before doing anything.
        State = UpdateClient.IsInstalledCopy() ? UpdateState.Idle : UpdateState.NotInstalled;
        // The timer callback discards the returned task; CheckAsync catches its own exceptions and
        // records them in LastError and State.
        _timer = new System.Threading.Timer(_ => _ = CheckAsync(false),
            null, FirstCheck, Period);
    }

    public async Task<UpdateState> CheckAsync(bool manual)
    {
        var s = _settings();
        if (State == UpdateState.NotInstalled)
            return State;
        if (!manual && !s.CheckUpdates)
            return State;
        if (!await _busy.WaitAsync(0))
            return State;
        try
        {
            // Automatic install applies only to timer-driven checks; a manual check never raises
            // RestartRequested.
            var auto = !manual && s.AutoInstallUpdates && CanAutoInstall;
            if (_ready is not null)
            {
                // An update that is already downloaded is re-announced on each automatic check
                // until it is installed.
                if (auto)
                    RestartRequested?.Invoke(this, EventArgs.Empty);
                return State;
            }

            var source = (s.UpdateSource ?? "").Trim();
            if (source.Length == 0)
            {
                State = UpdateState.NoSource;
                return UpdateState.NoSource;
            }

            var client = new UpdateClient(source);
            State = UpdateState.Checking;
            LastCheck = DateTime.Now;
            // An unparseable current version is compared as 0.0.
            var update = await client.CheckAsync(UpdateClient.ParseVersion(CurrentVersion) ?? new Version(0, 0));
            if (update is null)
            {
                State = UpdateState.UpToDate;
                return UpdateState.UpToDate;
            }

            State = UpdateState.Downloading;
            // The installer path is stored before _ready, so a failed download leaves _ready null
            // and the next check tries again.
            _installer = await client.DownloadAsync(update);
            _ready = update;
            State = UpdateState.Ready;
            AppLog.Write($"Update {update.Version} downloaded from {client.Source}");
            UpdateReady?.Invoke(this, update.Version);
            if (auto)
                RestartRequested?.Invoke(this, EventArgs.Empty);
            return State;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            AppLog.Write($"Update check failed: {ex.Message}");
            State = UpdateState.Error;
            return UpdateState.Error;
        }
        finally
        {
            // Released on every path, including the early returns inside the try block.
            _busy.Release();
        }
    }

    /// <summary>
    /// Starts the downloaded installer.
    /// Returns false when there is nothing to install or it cannot start.
    /// </summary>
    public bool PrepareInstall(bool windowVisible)
    {
        if (_ready is null || _installer is null)
            return false;
        try
        {
            // Without a visible window the installer runs silently and relaunches the app with
            // --minimized.
            UpdateClient.RunInstaller(_installer, silent: !windowVisible,
                relaunchArgs: windowVisible ? "" : "--minimized");
            AppLog.Write($"Installing update {_ready.Version} on exit");
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            AppLog.Write($"Update install failed: {ex.Message}");
            State = UpdateState.Error;
            return false;
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        _busy.Dispose();
    }
}
