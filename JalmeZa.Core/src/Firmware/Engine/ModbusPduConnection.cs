namespace JalmeZa.Core.Firmware.Engine;

/// <summary>
/// The function codes and closing that the RTU and TCP transports share: each transport supplies
/// one request/reply exchange of a PDU and how it opens, drains and closes its link.
/// </summary>
public abstract class ModbusPduConnection : IModbusConnection
{
    public abstract bool IsConnected { get; }
    public abstract Task ConnectAsync(CancellationToken cancellationToken);
    public abstract Task ResetInputAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Sends one request PDU to slave and returns the checked reply PDU.
    /// </summary>
    protected abstract Task<byte[]> ExchangeAsync(byte slave, byte[] pdu, CancellationToken cancellationToken);

    protected abstract void Close();

    public Task DisconnectAsync(CancellationToken cancellationToken)
    {
        Close();
        return Task.CompletedTask;
    }

    public async Task<ushort[]> ReadHoldingRegistersAsync(byte slave, ushort address, ushort count, CancellationToken cancellationToken)
        => ModbusPdu.Registers(await ExchangeAsync(slave, ModbusPdu.ReadHoldingRegisters(address, count), cancellationToken).ConfigureAwait(false));

    public Task WriteSingleCoilAsync(byte slave, ushort address, bool value, CancellationToken cancellationToken)
        => ExchangeAsync(slave, ModbusPdu.WriteSingleCoil(address, value), cancellationToken);

    public Task WriteSingleRegisterAsync(byte slave, ushort address, ushort value, CancellationToken cancellationToken)
        => ExchangeAsync(slave, ModbusPdu.WriteSingleRegister(address, value), cancellationToken);

    public Task WriteMultipleRegistersAsync(byte slave, ushort address, ReadOnlyMemory<ushort> values, CancellationToken cancellationToken)
        => ExchangeAsync(slave, ModbusPdu.WriteMultipleRegisters(address, values.Span), cancellationToken);

    public ValueTask DisposeAsync()
    {
        Close();
        return default;
    }
}

/// <summary>
/// Request and reply PDUs (function code and data, without address, header or checksum), which
/// are the same for RTU and TCP.
/// </summary>
internal static class ModbusPdu
{
    private const byte ReadHoldingRegistersFunction = 0x03;

    public static byte[] ReadHoldingRegisters(ushort address, ushort count)
        => [ReadHoldingRegistersFunction, (byte)(address >> 8), (byte)address, (byte)(count >> 8), (byte)count];

    public static byte[] WriteSingleCoil(ushort address, bool value)
        => [0x05, (byte)(address >> 8), (byte)address, value ? (byte)0xFF : (byte)0x00, 0x00];

    public static byte[] WriteSingleRegister(ushort address, ushort value)
        => [0x06, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value];

    public static byte[] WriteMultipleRegisters(ushort address, ReadOnlySpan<ushort> values)
    {
        var pdu = new byte[6 + values.Length * 2];
        pdu[0] = 0x10;
        pdu[1] = (byte)(address >> 8);
        pdu[2] = (byte)address;
        pdu[3] = (byte)(values.Length >> 8);
        pdu[4] = (byte)values.Length;
        pdu[5] = (byte)(values.Length * 2);
        for (var i = 0; i < values.Length; i++)
        {
            pdu[6 + i * 2] = (byte)(values[i] >> 8);
            pdu[7 + i * 2] = (byte)values[i];
        }
        return pdu;
    }

    /// <summary>
    /// Length of the reply PDU to the request, given the function byte the reply starts with.
    /// </summary>
    public static int ReplyLength(byte[] request, byte function)
        => (function & 0x80) != 0 ? 2
            : request[0] == ReadHoldingRegistersFunction ? 2 + RequestedCount(request) * 2
            : 5;

    /// <summary>
    /// Throws ModbusException with the code for an exception reply, and without a code for a reply
    /// that does not answer the request. Returns the reply.
    /// </summary>
    public static byte[] Check(byte[] request, byte[] reply)
    {
        if (reply.Length == 2 && reply[0] == (request[0] | 0x80))
            throw new ModbusException($"Device answered function 0x{request[0]:X2} with exception code {reply[1]}.", reply[1]);
        if (reply.Length == 0 || reply[0] != request[0])
            throw new ModbusException($"Reply does not answer function 0x{request[0]:X2}.");
        var valid = request[0] == ReadHoldingRegistersFunction
            ? reply.Length == 2 + RequestedCount(request) * 2 && reply[1] == reply.Length - 2
            // Write replies echo the address and the value or quantity of the request.
            : reply.Length == 5 && reply.AsSpan(1, 4).SequenceEqual(request.AsSpan(1, 4));
        if (!valid)
            throw new ModbusException($"Malformed reply to function 0x{request[0]:X2}.");
        return reply;
    }

    /// <summary>
    /// Register values of a checked read holding registers reply, big-endian.
    /// </summary>
    public static ushort[] Registers(byte[] reply)
    {
        var registers = new ushort[reply[1] / 2];
        for (var i = 0; i < registers.Length; i++)
            registers[i] = (ushort)(reply[2 + i * 2] << 8 | reply[3 + i * 2]);
        return registers;
    }

    private static int RequestedCount(byte[] request) => request[3] << 8 | request[4];
}
