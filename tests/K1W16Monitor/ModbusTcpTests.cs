using System.Net;
using System.Net.Sockets;
using K1W16Monitor.Device;

namespace K1W16Monitor.Tests;

public sealed class ModbusTcpTests
{
    /// <summary>One Modbus TCP transaction on a fresh connection; returns the reply PDU.</summary>
    static byte[] Request(int port, byte unit, params byte[] pdu)
    {
        using var tcp = new TcpClient();
        tcp.Connect(IPAddress.Loopback, port);
        tcp.ReceiveTimeout = tcp.SendTimeout = 5000;
        var stream = tcp.GetStream();
        byte[] frame = [0x12, 0x34, 0, 0, 0, (byte)(pdu.Length + 1), unit, .. pdu];
        stream.Write(frame, 0, frame.Length);

        var head = ReadExact(stream, 7);
        Assert.Equal(new byte[] { 0x12, 0x34, 0, 0 }, head.Take(4));
        Assert.Equal(unit, head[6]);
        return ReadExact(stream, ((head[4] << 8) | head[5]) - 1);
    }

    static byte[] ReadExact(NetworkStream stream, int count)
    {
        var buf = new byte[count];
        for (int read = 0, n; read < count; read += n)
            if ((n = stream.Read(buf, read, count - read)) == 0) throw new EndOfStreamException();
        return buf;
    }

    static byte[] Pdu(byte fc, int address, int value) =>
        [fc, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value];

    static ushort[] ReadRegisters(int port, int start, int count, byte unit = 1)
    {
        var reply = Request(port, unit, Pdu(0x03, start, count));
        Assert.Equal(new byte[] { 0x03, (byte)(count * 2) }, reply.Take(2));
        return Enumerable.Range(0, count).Select(i => (ushort)((reply[2 + i * 2] << 8) | reply[3 + i * 2])).ToArray();
    }

    static MonitorService Serve(Sandbox box, TcpMode mode, out int port, bool readOnly = false)
    {
        var settings = box.Settings();
        settings.TcpEnabled = true;
        settings.TcpMode = mode;
        settings.TcpPort = port = Sandbox.FreePort();
        settings.GatewayReadOnly = readOnly;
        // One scan, then a long wait: the snapshot (and the map built from it) holds still.
        settings.PollIntervalSeconds = 60;
        var svc = new MonitorService(settings, demo: true);
        svc.Start();
        Assert.True(svc.Server?.IsRunning, svc.Server?.Error);
        return svc;
    }

    [Fact]
    public void ServerMapShowsTheSnapshot()
    {
        using var box = new Sandbox();
        using var svc = Serve(box, TcpMode.Server, out var port);
        Assert.True(Sandbox.Until(() => svc.Snapshot.Link == LinkStatus.Connected), "never connected");
        var snap = svc.Snapshot;

        Assert.True(Sandbox.Until(() => ReadRegisters(port, 1000, 1)[0] == (ushort)LinkStatus.Connected));
        Assert.Equal(new ushort[] { 849, 0x1201 }, ReadRegisters(port, 0, 2));
        var ch1 = ReadRegisters(port, 2, 4);
        Assert.Equal(1, ch1[0]);
        Assert.Equal(snap.Channels[0].Status, ch1[1]);
        Assert.Equal(snap.Channels[0].Value, K1W16Map.DecodeFloat(ch1[2], ch1[3]));
        Assert.Equal(snap.Channels.Select(c => c.ValidValue is { } v ? (short)Math.Round(v * 10) : short.MinValue),
                     ReadRegisters(port, 1002, 16).Select(r => (short)r));
        Assert.Equal(10, snap.Channels.Count(c => c.ValidValue is not null));
    }

    [Theory]
    [InlineData(0x06, 1000, 1, 0x01)]   // writes are not served
    [InlineData(0x03, 60, 10, 0x02)]    // runs past the K1W16 block
    [InlineData(0x03, 0, 0, 0x03)]      // zero registers
    public void ServerRefusesWithAnException(byte fc, int address, int value, byte code)
    {
        using var box = new Sandbox();
        using var svc = Serve(box, TcpMode.Server, out var port);

        Assert.Equal(new byte[] { (byte)(fc | 0x80), code }, Request(port, 1, Pdu(fc, address, value)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void GatewayForwardsToTheBoardAndRefusesWritesWhenReadOnly(bool readOnly)
    {
        using var box = new Sandbox();
        using var svc = Serve(box, TcpMode.Gateway, out var port, readOnly);

        Assert.Equal(new ushort[] { 849, 0x1201 }, ReadRegisters(port, 0, 2, unit: 7));
        var reply = Request(port, 7, Pdu(0x06, 4090, 1234));
        Assert.Equal(readOnly ? new byte[] { 0x86, 0x04 } : Pdu(0x06, 4090, 1234), reply);
        Assert.Equal(readOnly ? 0 : 1234, ReadRegisters(port, 4090, 1, unit: 7)[0]);
    }

    [Fact]
    public void GatewayAnswersPathUnavailableAfterDisconnectUntilConnect()
    {
        using var box = new Sandbox();
        using var svc = Serve(box, TcpMode.Gateway, out var port);

        svc.StopLink();
        Assert.Equal(new byte[] { 0x83, 0x0A }, Request(port, 7, Pdu(0x03, 0, 1)));
        svc.StartLink();
        Assert.Equal(new ushort[] { 849 }, ReadRegisters(port, 0, 1, unit: 7));
    }

    [Fact]
    public void GatewayRestartedWhileDisconnectedForwardsOnTheNewSettings()
    {
        using var box = new Sandbox();
        using var svc = Serve(box, TcpMode.Gateway, out _);
        svc.StopLink();
        var moved = svc.Settings.Clone();
        moved.TcpPort = Sandbox.FreePort();

        svc.ApplySettings(moved);

        Assert.Equal(new ushort[] { 849 }, ReadRegisters(moved.TcpPort, 0, 1, unit: 7));
    }
}
