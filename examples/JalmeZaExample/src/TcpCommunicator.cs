using JalmeZa.Core;
using JalmeZa.Core.Firmware;
using JalmeZa.Core.Firmware.Engine;

namespace JalmeZaExample;

/// <summary>
/// The example's link to the board: Modbus TCP through the library's TcpModbusConnection, one
/// request at a time (the calibration page, the trend timer and the commands share it). SID and
/// BID are holding registers 0 and 1, read on connect. Input registers, coils and discrete inputs
/// are not read by the example and give null.
/// </summary>
public sealed class TcpCommunicator(ExampleSettings settings) : IModbusCommunicator, IFirmwareLinkProvider
{
    public const byte Slave = 1;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private TcpModbusConnection? _link;
    private ushort _sid, _bid;

    public event EventHandler<bool>? ConnectionStatusChanged;
    public event EventHandler<string>? StatusUpdated;

    /// <summary>Connects and reads SID and BID; throws when the board cannot be reached.</summary>
    public async Task ConnectAsync()
    {
        await DisconnectAsync();
        var link = new TcpModbusConnection(new ConnectionOptions { Kind = TransportKind.Tcp, Host = settings.Host, Port = settings.Port });
        try
        {
            await link.ConnectAsync(CancellationToken.None);
            var id = await link.ReadHoldingRegistersAsync(Slave, 0, 2, CancellationToken.None);
            (_sid, _bid, _link) = (id[0], id[1], link);
        }
        catch
        {
            await link.DisposeAsync();
            throw;
        }
        StatusUpdated?.Invoke(this, GetStatusString());
        ConnectionStatusChanged?.Invoke(this, true);
    }

    public async Task DisconnectAsync()
    {
        await _gate.WaitAsync();
        var link = _link;
        _link = null;
        _gate.Release();
        if (link is null) return;
        await link.DisposeAsync();
        StatusUpdated?.Invoke(this, GetStatusString());
        ConnectionStatusChanged?.Invoke(this, false);
    }

    public bool GetConnectionStatus() => _link?.IsConnected == true;
    public int GetRefreshInterval() => 1000;
    public ushort GetSID() => _sid;
    public ushort GetBID() => _bid;

    public string GetStatusString() => GetConnectionStatus()
        ? $"Modbus TCP {settings.Host}:{settings.Port} · SID {_sid} · BID 0x{_bid:X4}"
        : $"Modbus TCP {settings.Host}:{settings.Port} · " + ChromeText.Get("Offline");

    /// <summary>The TCP link, or RTU on the settings' firmware port when one is set.</summary>
    public FirmwareLink GetFirmwareLink() => settings.FirmwarePort is { Length: > 0 } port
        ? new(false, port, ProgrammingService.BootloaderBaudRate, "", 0, Slave)
        : new(true, "", 0, settings.Host, settings.Port, Slave);

    public Task<ushort[]?> SafeMBM_ReadHoldingRegistersAsync(ushort baseAddress, ushort numRegisters, CancellationToken token = default)
        => SafeAsync<ushort[]>(link => link.ReadHoldingRegistersAsync(Slave, baseAddress, numRegisters, token));

    public Task<ushort[]?> SafeMBM_ReadInputRegistersAsync(ushort baseAddress, ushort numRegisters, CancellationToken token)
        => Task.FromResult<ushort[]?>(null);

    public Task<bool[]?> SafeMBM_ReadCoilsAsync(ushort coilAddress, ushort numCoils, CancellationToken token)
        => Task.FromResult<bool[]?>(null);

    public Task<bool[]?> SafeMBM_ReadDigitalInputsAsync(ushort inputAddress, ushort numInputs, CancellationToken token)
        => Task.FromResult<bool[]?>(null);

    public Task<bool> SafeMBM_WriteSingleCoilAsync(ushort coilAddress, bool status, CancellationToken token = default)
        => SafeAsync(async link => { await link.WriteSingleCoilAsync(Slave, coilAddress, status, token); return true; });

    public Task<bool> SafeMBM_WriteSingleRegisterAsync(ushort regAddress, ushort value, CancellationToken token = default)
        => SafeAsync(async link => { await link.WriteSingleRegisterAsync(Slave, regAddress, value, token); return true; });

    public Task<bool> SafeMBM_WriteMultipleRegistersAsync(ushort regAddress, ushort[] data, CancellationToken token)
        => SafeAsync(async link => { await link.WriteMultipleRegistersAsync(Slave, regAddress, data, token); return true; });

    /// <summary>
    /// Runs one request; a failure is reported through StatusUpdated and gives default. A link
    /// the board closed counts as a disconnect.
    /// </summary>
    private async Task<T?> SafeAsync<T>(Func<TcpModbusConnection, Task<T>> request)
    {
        await _gate.WaitAsync();
        var lost = false;
        try
        {
            if (_link is not { IsConnected: true } link) return default;
            return await request(link);
        }
        catch (Exception ex)
        {
            StatusUpdated?.Invoke(this, ex.Message);
            return default;
        }
        finally
        {
            if (_link is { IsConnected: false }) (_link, lost) = (null, true);
            _gate.Release();
            if (lost) ConnectionStatusChanged?.Invoke(this, false);
        }
    }
}
