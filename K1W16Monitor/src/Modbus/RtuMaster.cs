using System.Diagnostics;

namespace K1W16Monitor.Modbus;

/// <summary>
/// Modbus RTU master on one IRtuPort, created by the factory on each open. The poller and the TCP
/// gateway share one instance, so transactions, opening and closing all run one at a time under
/// a single lock.
/// </summary>
public sealed class RtuMaster : IDisposable
{
    /// <summary>
    /// Room for the longest reply: address, function, byte count, 255 data bytes and the CRC.
    /// </summary>
    private const int MaxReply = 260;

    private readonly Func<IRtuPort> _factory;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly Stopwatch _sinceLastFrame = Stopwatch.StartNew();
    private IRtuPort? _port;
    private bool _disposed;

    /// <summary>
    /// Transactions that got a valid, non-exception reply; fields so readers can use Interlocked.
    /// </summary>
    public long OkCount;

    /// <summary>
    /// Timeouts, bad replies and exception replies.
    /// </summary>
    public long ErrorCount;

    public int ResponseTimeoutMs { get; set; } = 1000;

    /// <summary>
    /// Minimum silence between the end of one transaction and the next request.
    /// </summary>
    public int InterFrameDelayMs { get; set; } = 20;

    public RtuMaster(Func<IRtuPort> portFactory)
    {
        _factory = portFactory;
    }

    public bool IsOpen => _port?.IsOpen == true;

    /// <summary>
    /// Null while no port is open.
    /// </summary>
    public string? Description => _port?.Description;

    /// <summary>
    /// Does nothing when the port is already open; port errors (busy, missing) propagate.
    /// </summary>
    public void Open()
    {
        _lock.Wait();
        try { OpenCore(); }
        finally { _lock.Release(); }
    }

    public void Close()
    {
        // Waits for a running transaction, so the port never goes away under it.
        _lock.Wait();
        try
        {
            _port?.Dispose();
            _port = null;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Closes the port for good: a later transaction throws ObjectDisposedException instead of
    /// opening it again.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        Close();
    }

    private IRtuPort OpenCore()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(RtuMaster));
        if (_port is { IsOpen: true } open) return open;
        _port?.Dispose();
        _port = null;
        var port = _factory();
        try { port.Open(); }
        catch
        {
            port.Dispose();
            throw;
        }
        return _port = port;
    }

    /// <summary>
    /// FC03. Throws TimeoutException, InvalidDataException or ModbusSlaveException.
    /// </summary>
    public async Task<ushort[]> ReadHoldingRegistersAsync(byte unit, ushort start, ushort count,
        CancellationToken ct)
    {
        var reply = await TransactAsync(unit,
            [0x03, (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count], ct);
        if (reply[0] != 0x03) throw new ModbusSlaveException(reply[1]);

        var regs = new ushort[count];
        for (int i = 0; i < count; i++)
            regs[i] = (ushort)((reply[2 + i * 2] << 8) | reply[3 + i * 2]);
        return regs;
    }

    /// <summary>
    /// Sends one request PDU (function code and data) to unit and returns the reply PDU; an
    /// exception reply comes back as is, with bit 7 of the function code set. Opens the port if
    /// needed. Throws TimeoutException when nothing arrives and InvalidDataException for a
    /// broken or mismatched reply.
    /// </summary>
    public async Task<byte[]> TransactAsync(byte unit, byte[] pdu, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var port = OpenCore();
            int wait = InterFrameDelayMs - (int)_sinceLastFrame.ElapsedMilliseconds;
            if (wait > 0) await Task.Delay(wait, ct);

            var reply = await Task.Run(() => Exchange(port, unit, pdu, ct), ct);
            if ((reply[0] & 0x80) == 0) Interlocked.Increment(ref OkCount);
            else Interlocked.Increment(ref ErrorCount);
            return reply;
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidDataException)
        {
            Interlocked.Increment(ref ErrorCount);
            throw;
        }
        finally
        {
            _sinceLastFrame.Restart();
            _lock.Release();
        }
    }

    private byte[] Exchange(IRtuPort port, byte unit, byte[] pdu, CancellationToken ct)
    {
        var frame = Crc16.Append([unit, .. pdu]);
        port.DiscardInBuffer();
        port.Write(frame);

        // The response timeout plus the line time of the request and of the longest reply, at 11
        // bits per character.
        int limit = ResponseTimeoutMs + (frame.Length + MaxReply) * 11_000 / port.BaudRate;
        var watch = Stopwatch.StartNew();
        var buf = new byte[MaxReply];
        int len = 0;
        // An exception reply, the shortest there is, is 5 bytes; the real length is known once
        // the function code (and for reads the byte count) has arrived.
        int need = 5;
        while (len < need)
        {
            ct.ThrowIfCancellationRequested();
            int left = limit - (int)watch.ElapsedMilliseconds;
            if (left <= 0)
                throw len == 0
                    ? new TimeoutException($"No response from unit {unit}")
                    : new InvalidDataException($"Incomplete response from unit {unit} ({len} of {need} bytes)");
            // Short slices keep cancellation responsive.
            len += port.Read(buf, len, need - len, Math.Min(left, 50));
            if (len >= 2) need = ReplyLength(buf, len);
        }

        var reply = buf.Take(len).ToArray();
        if (!Crc16.Check(reply))
            throw new InvalidDataException($"Bad CRC in response from unit {unit}");
        if (reply[0] != unit || (reply[1] & 0x7F) != pdu[0])
            throw new InvalidDataException(
                $"Response from unit {reply[0]} function {reply[1]} does not match the request");
        if (reply[1] is 0x03 or 0x04 && pdu.Length >= 5 && reply[2] != ((pdu[3] << 8) | pdu[4]) * 2)
            throw new InvalidDataException($"Unexpected byte count {reply[2]} from unit {unit}");
        return reply.Skip(1).Take(len - 3).ToArray();
    }

    /// <summary>
    /// Frame length including CRC, from the function code: exception replies are 5 bytes, replies
    /// with a byte count are 5 plus that count, and the write replies that echo address and
    /// quantity (FC05, 06, 15, 16) are 8.
    /// </summary>
    private static int ReplyLength(byte[] buf, int len) => buf[1] switch
    {
        >= 0x80 => 5,
        0x01 or 0x02 or 0x03 or 0x04 or 0x0C or 0x11 or 0x14 or 0x15 or 0x17 =>
            len >= 3 ? 5 + buf[2] : 3,
        _ => 8,
    };
}
