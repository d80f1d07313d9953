/*
 * Defines a Modbus client for one device that raises events when the connection status or the
 * status text changes. Read methods return nullable arrays and write methods return a boolean
 * result. It also reports the refresh interval and two identifier values.
 */
namespace JalmeZa.Core;

public interface IModbusCommunicator
{
    event EventHandler<bool> ConnectionStatusChanged;
    event EventHandler<string> StatusUpdated;
    Task ConnectAsync();
    Task DisconnectAsync();
    bool GetConnectionStatus();
    int GetRefreshInterval();
    ushort GetBID();
    ushort GetSID();
    string GetStatusString();
    /// <summary>
    /// Only this read and the two single writes give the cancellation token a default, so callers
    /// may omit it there but must pass it to the other methods.
    /// </summary>
    Task<ushort[]?> SafeMBM_ReadHoldingRegistersAsync(ushort baseAddress, ushort numRegisters, CancellationToken token = default);
    Task<ushort[]?> SafeMBM_ReadInputRegistersAsync(ushort baseAddress, ushort numRegisters, CancellationToken token);
    Task<bool[]?> SafeMBM_ReadCoilsAsync(ushort coilAddress, ushort numCoils, CancellationToken token);
    Task<bool[]?> SafeMBM_ReadDigitalInputsAsync(ushort inputAddress, ushort numInputs, CancellationToken token);
    Task<bool> SafeMBM_WriteSingleCoilAsync(ushort coilAddress, bool status, CancellationToken token = default);
    Task<bool> SafeMBM_WriteSingleRegisterAsync(ushort regAddress, ushort value, CancellationToken token = default);
    Task<bool> SafeMBM_WriteMultipleRegistersAsync(ushort regAddress, ushort[] data, CancellationToken token);
}
