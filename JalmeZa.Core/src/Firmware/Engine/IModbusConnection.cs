/*
 * Defines an asynchronous Modbus link that can be connected, disconnected and disposed. Each read
 * or write names a slave address byte, so one link can serve several devices. Besides
 * holding-register reads and coil and register writes, it can reset its input.
 */
namespace JalmeZa.Core.Firmware.Engine;

public interface IModbusConnection : IAsyncDisposable
{
    bool IsConnected { get; }
    Task ConnectAsync(CancellationToken cancellationToken);
    Task DisconnectAsync(CancellationToken cancellationToken);
    Task ResetInputAsync(CancellationToken cancellationToken);
    Task<ushort[]> ReadHoldingRegistersAsync(byte slave, ushort address, ushort count, CancellationToken cancellationToken);
    Task WriteSingleCoilAsync(byte slave, ushort address, bool value, CancellationToken cancellationToken);
    Task WriteSingleRegisterAsync(byte slave, ushort address, ushort value, CancellationToken cancellationToken);
    /// <summary>
    /// Taking a read-only memory of values lets a caller pass a slice of a larger buffer as one
    /// multi-register write.
    /// </summary>
    Task WriteMultipleRegistersAsync(byte slave, ushort address, ReadOnlyMemory<ushort> values, CancellationToken cancellationToken);
}
