using System.Net;
using System.Net.Sockets;
using K1W16Monitor.Modbus;

namespace K1W16Monitor.Server;

/// <summary>
/// Modbus TCP listener. Server mode answers FC03/FC04 from the latest register map; Gateway mode
/// forwards each request to the RS-485 bus through the shared RtuMaster. Each client runs its
/// own loop, one request at a time.
/// </summary>
public sealed class ModbusTcpServer : IDisposable
{
    private const byte IllegalFunction = 0x01;
    private const byte IllegalAddress = 0x02;
    private const byte IllegalValue = 0x03;
    private const byte DeviceFailure = 0x04;
    private const byte PathUnavailable = 0x0A;
    private const byte TargetNoResponse = 0x0B;

    private readonly TcpMode _mode;
    private readonly RtuMaster _master;
    private readonly Func<AppSettings> _settings;
    private readonly Func<ServerRegisterMap> _map;
    private readonly CancellationTokenSource _cts = new();
    private readonly HashSet<TcpClient> _clients = [];
    private TcpListener? _listener;
    private volatile bool _running;

    public event EventHandler? ClientsChanged;

    /// <summary>
    /// Why the listener could not start or stopped, as "address:port: reason"; null otherwise.
    /// </summary>
    public string? Error { get; private set; }

    public bool IsRunning => _running;

    public int ClientCount
    {
        get { lock (_clients) return _clients.Count; }
    }

    public ModbusTcpServer(TcpMode mode, RtuMaster master, Func<AppSettings> settings,
        Func<ServerRegisterMap> map)
    {
        _mode = mode;
        _master = master;
        _settings = settings;
        _map = map;
    }

    /// <summary>
    /// Returns false, with Error set, when the address is invalid or the port is taken.
    /// </summary>
    public bool Start(string bindAddress, int port)
    {
        try
        {
            _listener = new TcpListener(IPAddress.Parse(bindAddress), port);
            _listener.Start();
        }
        catch (Exception ex) when (ex is SocketException or FormatException)
        {
            _listener = null;
            Error = $"{bindAddress}:{port}: {ex.Message}";
            return false;
        }

        Error = null;
        _running = true;
        _ = AcceptLoopAsync(_listener, $"{bindAddress}:{port}");
        return true;
    }

    private async Task AcceptLoopAsync(TcpListener listener, string endpoint)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = ServeAsync(client);
            }
        }
        catch (Exception ex)
        {
            // Stop() in Dispose ends the loop the same way; any other failure leaves the server
            // not running so the owner restarts it.
            if (!_cts.IsCancellationRequested) Error = $"{endpoint}: {ex.Message}";
            _running = false;
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        lock (_clients) _clients.Add(client);
        ClientsChanged?.Invoke(this, EventArgs.Empty);
        var ct = _cts.Token;
        try
        {
            var stream = client.GetStream();
            var header = new byte[7];
            while (!ct.IsCancellationRequested)
            {
                // MBAP header: transaction id, protocol id 0, length of unit id plus PDU, unit id.
                if (!await ReadExactAsync(stream, header, ct)) break;
                int length = (header[4] << 8) | header[5];
                if (header[2] != 0 || header[3] != 0 || length is < 2 or > 254) break;
                var pdu = new byte[length - 1];
                if (!await ReadExactAsync(stream, pdu, ct)) break;

                var reply = _mode == TcpMode.Gateway
                    ? await ForwardAsync(header[6], pdu, ct)
                    : Answer(pdu);

                var frame = new byte[7 + reply.Length];
                Array.Copy(header, frame, 4);
                frame[4] = (byte)((reply.Length + 1) >> 8);
                frame[5] = (byte)(reply.Length + 1);
                frame[6] = header[6];
                reply.CopyTo(frame, 7);
                await stream.WriteAsync(frame, 0, frame.Length, ct);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException
                                      or OperationCanceledException)
        {
            // The client went away or the server is stopping.
        }
        finally
        {
            lock (_clients) _clients.Remove(client);
            client.Dispose();
            ClientsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private static async Task<bool> ReadExactAsync(NetworkStream stream, byte[] buffer, CancellationToken ct)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer, read, buffer.Length - read, ct);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    private static byte[] Exception(byte fc, byte code) => [(byte)(fc | 0x80), code];

    /// <summary>
    /// Server mode: FC03 and FC04 read the map; every other function is refused.
    /// </summary>
    private byte[] Answer(byte[] pdu)
    {
        byte fc = pdu[0];
        if (fc is not (0x03 or 0x04)) return Exception(fc, IllegalFunction);
        if (pdu.Length != 5) return Exception(fc, IllegalValue);

        int start = (pdu[1] << 8) | pdu[2];
        int count = (pdu[3] << 8) | pdu[4];
        if (count is < 1 or > 125) return Exception(fc, IllegalValue);
        if (_map().Read(start, count) is not { } regs) return Exception(fc, IllegalAddress);

        var reply = new byte[2 + count * 2];
        reply[0] = fc;
        reply[1] = (byte)(count * 2);
        for (int i = 0; i < count; i++)
        {
            reply[2 + i * 2] = (byte)(regs[i] >> 8);
            reply[3 + i * 2] = (byte)regs[i];
        }
        return reply;
    }

    /// <summary>
    /// Gateway mode: the request goes to the bus unchanged apart from the unit id, which is
    /// replaced by the configured address for 1..247 when GatewayForceAddress is set. Writes are
    /// refused when GatewayReadOnly is set.
    /// </summary>
    private async Task<byte[]> ForwardAsync(byte unit, byte[] pdu, CancellationToken ct)
    {
        var s = _settings();
        byte fc = pdu[0];
        if (s.GatewayReadOnly && fc is 0x05 or 0x06 or 0x0F or 0x10 or 0x16 or 0x17)
            return Exception(fc, DeviceFailure);
        if (s.GatewayForceAddress && unit is >= 1 and <= 247)
            unit = s.EffectiveAddress;

        // The poller sets these too, but the gateway may run while polling is stopped.
        _master.ResponseTimeoutMs = s.ResponseTimeoutMs;
        _master.InterFrameDelayMs = s.InterFrameDelayMs;
        try
        {
            return await _master.TransactAsync(unit, pdu, ct);
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidDataException)
        {
            return Exception(fc, TargetNoResponse);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The port could not be opened or failed.
            return Exception(fc, PathUnavailable);
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _running = false;
        _listener?.Stop();
        lock (_clients)
            foreach (var c in _clients)
                c.Close();
    }
}
