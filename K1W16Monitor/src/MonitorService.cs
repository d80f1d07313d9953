using System.IO.Ports;
using K1W16Monitor.Device;
using K1W16Monitor.Logging;
using K1W16Monitor.Modbus;
using K1W16Monitor.Server;

namespace K1W16Monitor;

/// <summary>
/// The engine behind the UI: it owns the serial port, the poller, the CSV logger and the
/// Modbus TCP server, and exposes their state. It only ever talks to the objects it owns,
/// so the UI stays thin. It also guarantees that the port handle is released,
/// regardless of how the user stops polling: an abort leaves no stale COM claim behind.
/// </summary>
public sealed class MonitorService : IDisposable
{
    readonly bool _demo;
    readonly K1W16Monitor.Device.SimulatedK1W16Port? _simulated;
    AppSettings _settings;

    RtuMaster? _master;
    K1W16Monitor.Device.K1W16Poller? _poller;
    CancellationTokenSource? _pollCts;
    Task? _pollTask;

    ModbusTcpServer? _server;
    readonly object _serverSync = new();
    DateTime _lastServerAttempt = DateTime.MinValue;
    string? _lastServerLog;
    internal static TimeSpan ServerRetry { get; set; } = TimeSpan.FromSeconds(10);
    volatile K1W16Monitor.Server.ServerRegisterMap _map = K1W16Monitor.Server.ServerRegisterMap.Build(
        DeviceSnapshot.Empty(K1W16Monitor.Device.LinkStatus.Stopped), DateTime.Now);

    System.Threading.Timer? _timer;
    readonly object _tickSync = new();
    bool _disposed;

    public SampleStore Store { get; } = new();
    public CsvLogger Logger { get; } = new();
    DateTime _nextSample = DateTime.MinValue;

    public event EventHandler<DeviceSnapshot>? SnapshotUpdated;
    public event EventHandler? StatusChanged;

    public MonitorService(AppSettings settings, bool demo)
    {
        _settings = settings;
        _demo = demo;
        if (demo)
            _simulated = new K1W16Monitor.Device.SimulatedK1W16Port { Address = 1 };
    }

    public AppSettings Settings => _settings;
    public bool IsDemo => _demo;
    public bool IsRunning => _pollTask is not null;
    public DeviceSnapshot Snapshot => WithAliases(_poller?.Current ?? DeviceSnapshot.Empty(K1W16Monitor.Device.LinkStatus.Stopped));
    public ModbusTcpServer? Server => _server;
    public string PortDescription => _master?.Description ?? _settings.PortName;

    public (long ok, long failed) Counters =>
        _master is null ? (0, 0)
                        : (Interlocked.Read(ref _master.OkCount), Interlocked.Read(ref _master.ErrorCount));

    public void Start()
    {
        LoadHistory();
        StartLink();
        StartServer();
        _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        Logger.CleanupIfDue(_settings, force: true);
    }

    /// <summary>Apply settings coming from the dialog: restart only what changed.</summary>
    public void ApplySettings(AppSettings s)
    {
        // Old settings are kept only to compare against; s is normalized first so the comparisons
        // see clamped values.
        var previous = _settings;
        _settings = s.Normalize();

        var busChanged = previous.PortName != s.PortName || previous.BaudRate != s.BaudRate
                         || previous.Parity != s.Parity || previous.StopBits != s.StopBits
                         || previous.EffectiveAddress != s.EffectiveAddress;
        var serverChanged = previous.TcpEnabled != s.TcpEnabled || previous.TcpPort != s.TcpPort
                            || previous.TcpMode != s.TcpMode || previous.TcpBindAddress != s.TcpBindAddress;

        if (busChanged && IsRunning)
        {
            StopLink();
            StartLink();
        }
        // A bus change also restarts the server because it holds the RtuMaster that StopLink
        // disposed.
        if (serverChanged || busChanged)
            RestartServer();
        if (previous.LogDirectory != s.LogDirectory)
            LoadHistory();

        RefreshMap();
        Logger.CleanupIfDue(_settings, force: true);
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---- Serial link -------------------------------------------------------

    // In demo mode the master talks to the simulated board instead of opening a COM port.
    private RtuMaster NewMaster(AppSettings s) => new(_simulated is {} sim
        ? () => sim
        : () => new SerialRtuPort(s.PortName, s.BaudRate, s.Parity, s.StopBits));

    public void StartLink()
    {
        if (_pollTask is not null) return;
        var s = _settings;

        // A master the server made while the link was stopped lets its port go first.
        _master?.Dispose();
        _master = NewMaster(s);
        if (_demo) _settings.AutoAddress = true;  // the simulated board always answers on Sid
        _poller = new K1W16Monitor.Device.K1W16Poller(_master, () => _settings);
        _poller.Updated += OnPollerUpdated;
        _pollCts = new CancellationTokenSource();
        var poller = _poller;
        var token = _pollCts.Token;
        _pollTask = Task.Run(() => poller.RunAsync(token));
        // A running gateway still points at the previous master, so it is rebuilt onto the new
        // one.
        if (_settings.TcpMode == TcpMode.Gateway && _server is not null)
            RestartServer();
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    public void StopLink()
    {
        if (_pollTask is null) return;
        _pollCts?.Cancel();
        // Waits at most 5 s; the master is disposed afterwards even if the poll has not ended.
        try { _pollTask.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { /* the port was pulled out from under the poll: fine */ }
        if (_poller is not null) _poller.Updated -= OnPollerUpdated;
        _master?.Dispose();          // releases the COM handle
        _master = null;              // a server started while stopped makes its own, on the current settings
        _pollTask = null;
        _pollCts?.Dispose();
        _pollCts = null;

        var empty = DeviceSnapshot.Empty(K1W16Monitor.Device.LinkStatus.Stopped);
        // Publish an empty map so Modbus clients stop seeing the last values once the link is
        // down.
        _map = K1W16Monitor.Server.ServerRegisterMap.Build(empty, DateTime.Now);
        SnapshotUpdated?.Invoke(this, empty);
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---- Events ------------------------------------------------------------

    void OnPollerUpdated(object? sender, DeviceSnapshot snap)
    {
        snap = WithAliases(snap);
        _map = K1W16Monitor.Server.ServerRegisterMap.Build(snap, DateTime.Now, MaxAge(_settings, snap));
        SnapshotUpdated?.Invoke(this, snap);
    }

    /// <summary>Copy the name from settings onto each channel's snapshot entry; no copy
    /// when nothing changed, so SnapshotUpdated, runs once a second.</summary>
    private DeviceSnapshot WithAliases(DeviceSnapshot snap)
    {
        var s = _settings;
        // Compare first, so the common case returns the same snapshot without allocating.
        if (snap.Channels.All(c => c.Alias == s.AliasOf(c.Channel))) return snap;
        return new DeviceSnapshot
        {
            Link = snap.Link,
            Sid = snap.Sid,
            Bid = snap.Bid,
            LastGoodRead = snap.LastGoodRead,
            LastCycleHadErrors = snap.LastCycleHadErrors,
            CycleTime = snap.CycleTime,
            LastError = snap.LastError,
            Channels = [.. snap.Channels.Select(c => c with { Alias = s.AliasOf(c.Channel) })],
        };
    }

    /// <summary>Freshness window for a poller snapshot: the poller retries the faulty
    /// channel about every 3 scans (round-robin of up to 4 retried channels), so a value
    /// still served that long after one valid read has to be a stubborn one. 5 s is the
    /// floor so isolated bus misses do not blank the map at short poll intervals.</summary>
    public static TimeSpan MaxAge(AppSettings s, DeviceSnapshot snap) =>
        TimeSpan.FromSeconds(Math.Max(Math.Max(5, s.PollIntervalSeconds * 3),
                                      snap.CycleTime.TotalSeconds * 2 + 2));

    void StartServer()
    {
        lock (_serverSync)
        {
            if (_disposed || !_settings.TcpEnabled) return;
            var s = _settings;
            _lastServerAttempt = DateTime.Now;
            // Created here when the server starts while no link runs, on the simulated board in
            // demo mode; StartLink replaces it later.
            _master ??= NewMaster(s);

            var server = new ModbusTcpServer(s.TcpMode, _master,
                                             () => _settings,
                                             () => _map);
            server.ClientsChanged += (_, _) => StatusChanged?.Invoke(this, EventArgs.Empty);
            var ok = server.Start(s.TcpBindAddress, s.TcpPort);
            // Stored even when Start failed, so EnsureServer sees IsRunning false and retries.
            _server = server;

            var what = ok ? $"Modbus TCP {(s.TcpMode == TcpMode.Gateway ? "gateway" : "server")}"
                            + $" listening on {s.TcpBindAddress}:{s.TcpPort}"
                          : "Modbus TCP start failed on " + server.Error;

            // Logs a message only when it differs from the last one, so a port conflict retried
            // every 10 s is written once.
            if (what != _lastServerLog)
                AppLog.Write(what);
            _lastServerLog = what;
        }
    }

    void StopServer()
    {
      lock (_serverSync)
        { _server?.Dispose();
            _server = null; }
    }

    /// <summary>TCP port conflict: a crashing startup of ours must not lock out the app.</summary>
    void RestartServer()
    {
       // Lock is re-entrant on the same thread, so Stop and Start run as one step without another
       // restart interleaving.
       lock (_serverSync) 
            {  StopServer(); StartServer(); }
        
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Retry a server that is down but wanted (e.g. the earlier list socket failed).</summary>
    void EnsureServer()
    {
        if (!_settings.TcpEnabled) return;
        bool stale;
        lock (_serverSync)
            stale = (_server is null || !_server.IsRunning)
                    && DateTime.Now - _lastServerAttempt >= ServerRetry;
        if (stale) RestartServer();
    }

    // ---- Periodic work -----------------------------------------------------

    void Tick()
    {
        // 1 Hz timer can overlap a slow UI update or a retried TCP accept. Running those
        // again in parallel is useless and can drop a sample if the other pass has not
        // finished writing its CSV row yet.
        if (!Monitor.TryEnter(_tickSync))
            return;
        try
        {
        if (_disposed)
            return;
        RefreshMap();
        EnsureServer();
        Sample();
        }
        catch (Exception ex) { AppLog.Write("Tick failed: " + ex); }
        finally { Monitor.Exit(_tickSync); }
    }

    /// <summary>Rebuild the published map now, not just on poller updates, so any future
    /// caching of DeviceSnapshot.Current can never serve a frozen map.</summary>
    void RefreshMap()
    {
        if (!IsRunning) return;
        var snap = Snapshot;
        _map = K1W16Monitor.Server.ServerRegisterMap.Build(snap, DateTime.Now, MaxAge(_settings, snap));
    }

    void Sample()
    {
        // Record at fixed wall-clock boundaries (every W1..W16 seconds), so the CSV
        // lines up with the time values on the chart.
        var now = DateTime.Now;
        var s = _settings;
        if (now < _nextSample) return;
        var span = TimeSpan.FromSeconds(s.LogIntervalSeconds).Ticks;
        // Next boundary is rounded up to a multiple of the interval; with 10 s, 12:00:07 schedules
        // 12:00:10.
        _nextSample = new DateTime((now.Ticks / span + 1) * span);

        var snap = Snapshot;
        // No row when the link is not connected, so gaps stay gaps in the CSV.
        if (snap.Link != K1W16Monitor.Device.LinkStatus.Connected) return;

        var maxAge = MaxAge(s, snap);
        var values = new float[16];
        var any = false;
        foreach (var ch in snap.Channels)
        {
            // A value that stopped refreshing is not logged: it would look like a
            // measurement that never moves.
            var fresh = s.LoggedChannels.Contains(ch.Channel)
                        && ch.ValidValue is { } v
                        && ch.Updated is { } t && now - t <= maxAge;
            var value = fresh ? ch.ValidValue!.Value : float.NaN;
            values[ch.Channel - 1] = value;
            any |= !float.IsNaN(value);
        }
        // A row with every channel NaN is dropped.
        if (!any) return;

        // Timestamp truncated to whole seconds.
        var sample = new Sample(new DateTime(now.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond),
                                values);
        Store.Add(sample);
        if (s.LogEnabled)
        {
            var before = Logger.LastError;
            Logger.Append(sample, s, [.. snap.Channels.Select(c => c.LabelName)]);
            Logger.CleanupIfDue(s);
            // Act only when the error state changes, so a lasting failure does not log every
            // interval.
            if (!Equals(before, Logger.LastError))
            {
                if (Logger.LastError is not null) AppLog.Write("CSV write failed: " + Logger.LastError);
                StatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    void LoadHistory()
    {
        var dir = _settings.LogDirectory;
        // Runs on a pool thread so a large CSV history does not delay startup or the settings
        // dialog.
        Task.Run(() =>
        {
            try { Store.Load(CsvLogger.ReadHistory(dir, DateTime.Now - Store.Retention)); }
            catch (Exception ex) { AppLog.Write("History load failed: " + ex.Message); }
        });
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer?.Dispose();
        // Server stops before the link because it uses the master that StopLink disposes.
        StopServer();   // closes the listener and drops clients before the port goes
        StopLink();
        if (_settings.LogEnabled)
             Logger.FlushPending(_settings);
    }
}
