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
public sealed class SerialRtuModbusConnection(ConnectionOptions options) : ModbusPduConnection
{
    private SerialPort? _port;
    /// <summary>
    /// Time of the last byte sent or received, used to keep the 3.5-character silence that
    /// separates RTU frames.
    /// </summary>
    private readonly Stopwatch _sinceLastFrame = Stopwatch.StartNew();

    public override bool IsConnected => _port?.IsOpen == true;

    public override Task ConnectAsync(CancellationToken cancellationToken)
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

    public override Task ResetInputAsync(CancellationToken cancellationToken)
    {
        if (IsConnected) _port!.DiscardInBuffer();
        return Task.CompletedTask;
    }

    protected override void Close()
    {
        _port?.Dispose();
        _port = null;
    }

    /// <summary>
    /// Sends one request frame and returns the checked reply PDU (without slave address and CRC).
    /// </summary>
    protected override async Task<byte[]> ExchangeAsync(byte slave, byte[] pdu, CancellationToken cancellationToken)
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
