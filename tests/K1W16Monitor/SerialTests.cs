using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using K1W16Monitor.Device;
using K1W16Monitor.Modbus;
using K1W16Monitor.Server;

namespace K1W16Monitor.Tests;

/// <summary>
/// A Fact that runs only with socat on PATH and stubs/ioctl_shim.so preloaded into the test host,
/// without which Mono cannot open a pty as a serial port.
/// </summary>
public sealed class SerialFactAttribute : FactAttribute
{
    public SerialFactAttribute()
    {
        bool shim = File.Exists("/proc/self/maps") && File.ReadAllText("/proc/self/maps").Contains("ioctl_shim.so");
        bool socat = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Any(d => File.Exists(Path.Combine(d, "socat")));
        if (!shim || !socat)
            Skip = "Serial tests need socat on PATH and the test host started with LD_PRELOAD=<repo>/stubs/ioctl_shim.so "
                   + "(gcc -shared -fPIC -o stubs/ioctl_shim.so stubs/ioctl_shim.c -ldl)";
    }
}

/// <summary>
/// RtuMaster over SerialRtuPort on one end of a socat pty pair, the K-1W16 stand-in on the other.
/// </summary>
public sealed class SerialTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "k1w16-" + Guid.NewGuid().ToString("N"));
    private readonly Process _socat;
    private CancellationTokenSource _cts = new();
    private readonly RtuMaster _master;
    private Task? _standIn;

    private string A => Path.Combine(_dir, "a");
    private string B => Path.Combine(_dir, "b");

    public SerialTests()
    {
        Directory.CreateDirectory(_dir);
        _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={A} pty,raw,echo=0,link={B}")
            { UseShellExecute = false })!;
        Assert.True(SpinWait.SpinUntil(() => File.Exists(A) && File.Exists(B), 5000), "socat made no pty pair");
        _master = new RtuMaster(() => new SerialRtuPort(A, 19200, Parity.None, StopBits.One));
    }

    /// <summary>
    /// A request written before the stand-in opens its end waits in the pty until it does.
    /// </summary>
    private void StartStandIn(params string[] options) =>
        _standIn = Task.Factory.StartNew(() => K1W16StandIn.Program.Run(["--port", B, "--baud", "19200", .. options], _cts.Token),
            TaskCreationOptions.LongRunning);

    public void Dispose()
    {
        _master.Dispose();
        _cts.Cancel();
        _standIn?.Wait();
        _socat.Kill();
        _socat.WaitForExit();
        Directory.Delete(_dir, true);
    }

    [SerialFact]
    public async Task ReadsRegistersFromTheStandIn()
    {
        StartStandIn("--address", "5");

        Assert.Equal(new ushort[] { 849, 4609 }, await _master.ReadHoldingRegistersAsync(5, 0, 2, CancellationToken.None));
        Assert.Equal(1, _master.OkCount);
    }

    [SerialFact]
    public async Task SilentDeviceTimesOut()
    {
        StartStandIn("--silent");
        _master.ResponseTimeoutMs = 300;

        await Assert.ThrowsAsync<TimeoutException>(() => _master.ReadHoldingRegistersAsync(1, 0, 2, CancellationToken.None));
        Assert.Equal(1, _master.ErrorCount);
    }

    [SerialFact]
    public async Task ExceptionReplyThrowsModbusSlaveException()
    {
        StartStandIn();

        var error = await Assert.ThrowsAsync<ModbusSlaveException>(() => _master.ReadHoldingRegistersAsync(1, 4090, 20, CancellationToken.None));
        Assert.Equal(2, error.Code);
    }

    [SerialFact]
    public async Task BadCrcThrowsInvalidDataException()
    {
        using var device = new SerialPort(B, 19200);
        device.Open();
        var read = _master.ReadHoldingRegistersAsync(1, 0, 1, CancellationToken.None);
        Assert.True(SpinWait.SpinUntil(() => device.BytesToRead >= 8, 3000), "no request arrived");
        var reply = Crc16.Append([1, 0x03, 2, 0x12, 0x34]);
        reply[^1] ^= 0xFF;
        device.Write(reply, 0, reply.Length);

        await Assert.ThrowsAsync<InvalidDataException>(() => read);
    }

    [SerialFact]
    public async Task GatewayForwardsTcpRequestsOverTheSerialLink()
    {
        StartStandIn();
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var settings = new AppSettings { AutoAddress = false, SlaveAddress = 1, GatewayForceAddress = false };
        using var server = new ModbusTcpServer(TcpMode.Gateway, _master, () => settings, () => null!);
        Assert.True(server.Start("127.0.0.1", port), server.Error);

        using var client = new TcpClient("127.0.0.1", port);
        var stream = client.GetStream();
        stream.ReadTimeout = 5000;
        stream.Write([0, 1, 0, 0, 0, 6, 1, 0x03, 0, 0, 0, 2], 0, 12);
        var reply = new byte[13];
        for (int n = 0; n < reply.Length;)
            n += stream.Read(reply, n, reply.Length - n);

        Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 7, 1, 0x03, 4, 0x03, 0x51, 0x12, 0x01 }, reply);
    }

    [SerialFact]
    public void TrayWarnsOnceWhenAWorkingLinkIsLostAndAgainAfterAReconnect()
    {
        using var box = new Sandbox();
        var settings = box.Settings();
        (settings.PortName, settings.BaudRate, settings.ResponseTimeoutMs, settings.NotifyAlarms) = (A, 19200, 200, false);
        using var ui = new UiPump();
        using var svc = new MonitorService(settings, demo: false);
        using var updates = new UpdateService(() => settings);
        using var tray = new TrayContext(svc, updates, showWindow: false);
        var icon = (NotifyIcon)typeof(TrayContext).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray)!;
        int balloons = 0, errors = 0;
        icon.BalloonTipShown += (_, _) => balloons++;
        svc.SnapshotUpdated += (_, snap) => { if (snap.Link == LinkStatus.Error) Interlocked.Increment(ref errors); };
        void LoseTheLink()
        {
            Assert.True(ui.Until(() => svc.Snapshot.Link == LinkStatus.Connected, 15), "never connected");
            _cts.Cancel();
            _standIn!.Wait();
            _cts = new();
            Interlocked.Exchange(ref errors, 0);
        }
        StartStandIn();
        svc.Start();
        LoseTheLink();
        // The retry after the loss fails too: still one balloon.
        Assert.True(ui.Until(() => Volatile.Read(ref errors) >= 2, 15), "no retry failed");
        ui.Until(() => false, 0.5);
        Assert.Equal(1, balloons);

        StartStandIn();
        LoseTheLink();
        Assert.True(ui.Until(() => balloons == 2, 15), "no balloon after the reconnect");
    }
}
