using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace JalmeZa.Core.Firmware.Engine;

/// <summary>
/// Modbus RTU master over a serial port, 8 data bits, no parity, one stop bit. The reply is read
/// by polling BytesToRead, because Mono's SerialPort never raises DataReceived.
/// </summary>
public sealed class SerialRtuModbusConnection(ConnectionOptions options) : IModbusConnection
{
    private SerialPort? _port;
    /// <summary>
    /// Time of the last byte sent or received, used to keep the 3.5-character silence that
    /// separates RTU frames.
    /// </summary>
    private readonly Stopwatch _sinceLastFrame = Stopwatch.StartNew();

    public bool IsConnected => _port?.IsOpen == true;

    public Task ConnectAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (IsConnected) return Task.CompletedTask;
        var port = new SerialPort(options.SerialPortName, options.BaudRate, Parity.None, 8, StopBits.One)
        {
            ReadTimeout = options.ReadTimeoutMs,
            WriteTimeout = options.WriteTimeoutMs
        };
        try
        {
            port.Open();
        }
        catch
        {
            port.Dispose();
            throw;
        }
        _port = port;
        _sinceLastFrame.Restart();
        return Task.CompletedTask;
    }

    public Task DisconnectAsync(CancellationToken cancellationToken)
    {
        Close();
        return Task.CompletedTask;
    }

    public Task ResetInputAsync(CancellationToken cancellationToken)
    {
        if (IsConnected) _port!.DiscardInBuffer();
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

    private void Close()
    {
        _port?.Dispose();
        _port = null;
    }

    /// <summary>
    /// Sends one request frame and returns the checked reply PDU (without slave address and CRC).
    /// </summary>
    private async Task<byte[]> ExchangeAsync(byte slave, byte[] pdu, CancellationToken cancellationToken)
    {
        var port = _port ?? throw new InvalidOperationException("The serial port is not open.");
        cancellationToken.ThrowIfCancellationRequested();

        var frame = new byte[pdu.Length + 3];
        frame[0] = slave;
        pdu.CopyTo(frame, 1);
        var crc = Crc16(frame, frame.Length - 2);
        frame[^2] = (byte)crc;
        frame[^1] = (byte)(crc >> 8);

        // 3.5 characters of 10 bits each; above 19200 baud the standard fixes the gap at 1.75 ms.
        var silence = TimeSpan.FromMilliseconds(options.BaudRate > 19_200 ? 1.75 : 35_000.0 / options.BaudRate);
        var wait = silence - _sinceLastFrame.Elapsed;
        if (wait > TimeSpan.Zero) await Task.Delay(wait, cancellationToken).ConfigureAwait(false);

        port.Write(frame, 0, frame.Length);
        var deadline = Stopwatch.StartNew();

        // Slave address and function code first; they decide how long the rest of the reply is.
        var reply = new byte[2];
        await ReadAsync(port, reply, 0, deadline, cancellationToken).ConfigureAwait(false);
        if (reply[0] != slave)
            throw new ModbusException($"Reply came from slave {reply[0]} instead of {slave}.");
        var length = 1 + ModbusPdu.ReplyLength(pdu, reply[1]) + 2;
        Array.Resize(ref reply, length);
        await ReadAsync(port, reply, 2, deadline, cancellationToken).ConfigureAwait(false);
        _sinceLastFrame.Restart();

        var expected = Crc16(reply, length - 2);
        if (reply[^2] != (byte)expected || reply[^1] != (byte)(expected >> 8))
            throw new ModbusException("Reply failed the CRC check.");
        return ModbusPdu.Check(pdu, reply.AsSpan(1, length - 3).ToArray());
    }

    /// <summary>
    /// Fills buffer from offset, polling the port until the read timeout measured by deadline
    /// runs out.
    /// </summary>
    private async Task ReadAsync(SerialPort port, byte[] buffer, int offset, Stopwatch deadline, CancellationToken cancellationToken)
    {
        while (offset < buffer.Length)
        {
            var available = port.BytesToRead;
            if (available > 0)
            {
                offset += port.Read(buffer, offset, Math.Min(available, buffer.Length - offset));
                continue;
            }
            if (deadline.ElapsedMilliseconds > options.ReadTimeoutMs)
                throw new TimeoutException($"No complete Modbus reply within {options.ReadTimeoutMs} ms.");
            await Task.Delay(1, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// CRC-16/MODBUS: reflected polynomial 0xA001, initial value 0xFFFF; sent low byte first.
    /// </summary>
    private static ushort Crc16(byte[] data, int length)
    {
        ushort crc = 0xFFFF;
        for (var i = 0; i < length; i++)
        {
            crc ^= data[i];
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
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
