namespace JalmeZa.Core;

/// <summary>
/// Extended interface for Multi-Drop Modbus communication.
/// This allows reading from/writing to different slave addresses on the same bus.
/// </summary>
public interface IMultiDropCommunicator
{
    /// <summary>
    /// Reads holding registers from a specific slave address.
    /// </summary>
    /// <param name="slaveAddress">The slave/device address (1-247).</param>
    /// <param name="baseAddress">The starting register address.</param>
    /// <param name="numRegisters">The number of registers to read.</param>
    /// <param name="token">Cancellation token.</param>
    /// <returns>Array of register values, or null if read failed.</returns>
    Task<ushort[]?> ReadHoldingRegistersAtAsync(byte slaveAddress, ushort baseAddress, ushort numRegisters, CancellationToken token);

    /// <summary>
    /// Reads input registers from a specific slave address.
    /// </summary>
    Task<ushort[]?> ReadInputRegistersAtAsync(byte slaveAddress, ushort baseAddress, ushort numRegisters, CancellationToken token);

    /// <summary>
    /// Reads coils from a specific slave address.
    /// </summary>
    Task<bool[]?> ReadCoilsAtAsync(byte slaveAddress, ushort coilAddress, ushort numCoils, CancellationToken token);
}
