/*
 * Polls a K1W16 over Modbus RTU in a loop and keeps per-channel state in arrays indexed by channel
 * number. After each step it publishes a fresh DeviceSnapshot. RunAsync opens the port and checks
 * the device identity before any reads. ReadInfoAsync periodically refreshes enable flags and
 * names, and ReadChannelAsync reads status and value every cycle. An escaping exception closes the
 * port, clears identification and values, and publishes an Error snapshot before a retry delay.
 * Settings are fetched again at the start of each cycle, so timeout, address and interval changes
 * apply without a restart.
 */
using System.Diagnostics;
using K1W16Monitor.Modbus;

namespace K1W16Monitor.Device;

public sealed class K1W16Poller
{
    /// <summary>
    /// Number of consecutive cycles where every enabled channel failed before the link is treated
    /// as lost.
    /// </summary>
    private const int FailedCyclesToDisconnect = 3;
    /// <summary>
    /// Within one cycle, this many consecutive failed channel reads with no success yet make the
    /// remaining channels be skipped rather than each waiting out a timeout.
    /// </summary>
    private const int SilentReadsToAbort = 3;

    private readonly RtuMaster _master;
    private readonly Func<AppSettings> _settings;

    /// <summary>
    /// Sized 17 so channel numbers 1 to 16 index directly; element 0 is unused.
    /// </summary>
    private readonly bool[] _enabled = new bool[17];
    private readonly string[] _names = new string[17];
    private readonly int?[] _status = new int?[17];
    private readonly float?[] _value = new float?[17];
    private readonly DateTime?[] _updated = new DateTime?[17];

    private DateTime? _lastGood;
    private ushort _sid;
    private ushort _bid;
    private bool _identified;
    private DateTime _lastInfo = DateTime.MinValue;
    private static readonly TimeSpan InfoRefresh = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan InfoRetry = TimeSpan.FromSeconds(5);
    private string? _lastLoggedError;

    public event EventHandler<DeviceSnapshot>? Updated;

    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(5);

    public DeviceSnapshot Current { get; private set; } = DeviceSnapshot.Empty(LinkStatus.Stopped);

    public K1W16Poller(RtuMaster master, Func<AppSettings> settings)
    {
        _master = master;
        _settings = settings;
        // Names start as empty strings so snapshots carry no null name before the first info read.
        for (int i = 0; i < _names.Length; i++) _names[i] = "";
    }

    public async Task RunAsync(CancellationToken ct)
    {
        int failedCycles = 0;
        Publish(LinkStatus.Connecting, false, TimeSpan.Zero, null);

        while (!ct.IsCancellationRequested)
        {
            var s = _settings();
            _master.ResponseTimeoutMs = s.ResponseTimeoutMs;
            _master.InterFrameDelayMs = s.InterFrameDelayMs;
            byte unit = s.EffectiveAddress;
            var watch = Stopwatch.StartNew();

            try
            {
                // Identification is redone whenever the port is closed or the error path has
                // cleared _identified.
                if (!_master.IsOpen || !_identified)
                {
                    Publish(LinkStatus.Connecting, false, TimeSpan.Zero, null);
                    _master.Open();

                    // Register 0 is the SID, shown as the firmware label, and register 1 is the
                    // BID checked against K1W16Map. A mismatch throws into the error path.
                    var id = await _master.ReadHoldingRegistersAsync(unit, 0, 2, ct);
                    _sid = id[0];
                    _bid = id[1];
                    if (!K1W16Map.IsK1W16(_bid))
                        throw new WrongDeviceException(_sid, _bid);

                    _identified = true;
                    // Forces an info read right after connecting.
                    _lastInfo = DateTime.MinValue;
                    AppLog.Write(K1W16Map.IsVerifiedFirmware(_sid)
                        ? $"Connected on {_master.Description}: K1W16 firmware " +
                          $"{K1W16Map.FirmwareLabel(_sid)}, BID 0x{_bid:X4}"
                        : $"Connected on {_master.Description}: firmware " +
                          $"{K1W16Map.FirmwareLabel(_sid)} (SID 0x{_sid:X4}) not verified; " +
                          $"the monitor was checked up to {K1W16Map.FirmwareLabel(K1W16Map.LastVerifiedSid)}");
                }

                bool errors = false;

                if (DateTime.Now - _lastInfo >= InfoRefresh)
                {
                    bool ok = await ReadInfoAsync(unit, ct);
                    errors |= !ok;
                    // On failure, backdating _lastInfo by InfoRefresh minus InfoRetry makes the
                    // next attempt come 5 s later instead of 30 s.
                    _lastInfo = ok ? DateTime.Now : DateTime.Now - InfoRefresh + InfoRetry;
                }

                int succeeded = 0;
                int tried = 0;
                int silent = 0;
                for (int ch = 1; ch <= 16; ch++)
                {
                    // Disabled channels hold no status or value, so old readings are not shown.
                    if (!_enabled[ch])
                    {
                        _status[ch] = null;
                        _value[ch] = null;
                        continue;
                    }
                    tried++;

                    // Example: if the first three enabled channels all fail, the remaining enabled
                    // channels are blanked without being queried. One earlier success in the cycle
                    // disables this shortcut.
                    if (succeeded == 0 && silent >= SilentReadsToAbort)
                    {
                        _status[ch] = null;
                        _value[ch] = null;
                        continue;
                    }

                    if (await ReadChannelAsync(unit, ch, ct)) { succeeded++; silent = 0; }
                    else { errors = true; silent++; }
                }

                // A cycle counts as good if any channel answered or none is enabled. Three
                // all-failed cycles in a row throw TimeoutException to force a reconnect.
                if (tried == 0 || succeeded > 0)
                {
                    _lastGood = DateTime.Now;
                    failedCycles = 0;
                    _lastLoggedError = null;
                }
                else if (++failedCycles >= FailedCyclesToDisconnect)
                {
                    throw new TimeoutException(L.T("ErrorNoResponse"));
                }

                Publish(LinkStatus.Connected, errors, watch.Elapsed,
                    errors ? L.T("ErrorSomeReads") : null);

                // The interval counts from the start of the cycle. A 2 s interval with a 0.5 s
                // cycle waits 1.5 s, and an overrunning cycle starts the next one at once.
                var wait = TimeSpan.FromSeconds(s.PollIntervalSeconds) - watch.Elapsed;
                if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this loop's token ends the loop; any other cancellation is
                // handled below as a link error.
                break;
            }
            catch (Exception ex)
            {
                // An identical repeated error is logged once, until a good cycle resets
                // _lastLoggedError.
                if (ex.Message != _lastLoggedError)
                    AppLog.Write("Link error: " + ex.Message);
                _lastLoggedError = ex.Message;

                _master.Close();
                _identified = false;
                _sid = _bid = 0;
                failedCycles = 0;
                // Enable flags, names and timestamps are kept, but status and values are dropped.
                ClearValues();

                Publish(LinkStatus.Error, true, watch.Elapsed, Describe(ex));
                try { await Task.Delay(RetryDelay, ct); } catch (OperationCanceledException) { break; }
            }
        }

        _master.Close();
        _identified = false;
        _sid = _bid = 0;
        ClearValues();
        Publish(LinkStatus.Stopped, false, TimeSpan.Zero, null);
    }

    /// <summary>
    /// Maps exception types to localized messages; unmatched types fall back to the raw message.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        UnauthorizedAccessException => L.T("ErrorPortBusy"),
        FileNotFoundException or ArgumentException => L.T("ErrorPortMissing"),
        TimeoutException => L.T("ErrorNoResponse"),
        ModbusSlaveException mse => string.Format(L.T("ErrorSlaveException"), mse.Code),
        WrongDeviceException wd => L.F("ErrorWrongDevice", $"0x{wd.Bid:X4}"),
        InvalidDataException => L.T("ErrorBadResponse"),
        _ => ex.Message,
    };

    /// <summary>
    /// Returns false if any channel failed. Two failures before any success abort the scan, and
    /// later channels keep their previous flags and names.
    /// </summary>
    private async Task<bool> ReadInfoAsync(byte unit, CancellationToken ct)
    {
        bool allOk = true;
        int ok = 0;
        int silent = 0;
        for (int ch = 1; ch <= 16; ch++)
        {
            try
            {
                ushort b = K1W16Map.Base(ch);
                var sw = await _master.ReadHoldingRegistersAsync(unit, b, 1, ct);
                _enabled[ch] = sw[0] != 0;

                var name = await _master.ReadHoldingRegistersAsync(
                    unit, (ushort)(b + 75), 8, ct);
                _names[ch] = K1W16Map.DecodeString(name);
                ok++;
                silent = 0;
            }
            catch (Exception ex) when (ex is TimeoutException or InvalidDataException or ModbusSlaveException)
            {
                allOk = false;
                if (ok == 0 && ++silent >= 2) break;
            }
        }
        return allOk;
    }

    private async Task<bool> ReadChannelAsync(byte unit, int ch, CancellationToken ct)
    {
        try
        {
            // Nine registers from the channel's fast block: the low byte of the first is the
            // status code, and the eighth and ninth hold the float value.
            var d = await _master.ReadHoldingRegistersAsync(
                unit, K1W16Map.FastStart(ch), 9, ct);

            _status[ch] = d[0] & 0xFF;
            _value[ch] = K1W16Map.DecodeFloat(d[7], d[7 + 1]);
            _updated[ch] = DateTime.Now;
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidDataException or ModbusSlaveException)
        {
            _status[ch] = null;
            _value[ch] = null;
            return false;
        }
    }

    private void ClearValues()
    {
        Array.Clear(_status, 0, _status.Length);
        Array.Clear(_value, 0, _value.Length);
    }

    private void Publish(LinkStatus link, bool errors, TimeSpan cycle, string? error)
    {
        var channels = new List<ChannelState>(16);
        for (int ch = 1; ch <= 16; ch++)
            channels.Add(new ChannelState(ch, _enabled[ch], _names[ch], _status[ch], _value[ch], _updated[ch]));

        Current = new DeviceSnapshot
        {
            Link = link,
            Sid = _sid,
            Bid = _bid,
            LastGoodRead = _lastGood,
            LastCycleHadErrors = errors,
            CycleTime = cycle,
            LastError = error,
            Channels = channels,
        };
        // Handlers run synchronously after Current is replaced.
        Updated?.Invoke(this, Current);
    }
}

/// <summary>
/// Thrown at connect when the BID is not a K1W16's, and carries both IDs for the message.
/// </summary>
public sealed class WrongDeviceException : Exception
{
    public ushort Sid { get; }

    public ushort Bid { get; }

    public WrongDeviceException(ushort sid, ushort bid)
        : base($"Not a K1W16 (SID 0x{sid:X4}, BID 0x{bid:X4})")
    {
        Sid = sid;
        Bid = bid;
    }
}
