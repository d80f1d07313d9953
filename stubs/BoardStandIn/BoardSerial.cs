using System.Diagnostics;
using System.IO.Ports;

namespace BoardStandIn;

/// <summary>
/// Part of the stand-in for the calibrating board, not the product.
/// Modbus RTU for the same <see cref="Board"/> on a serial port at 38400 baud, 8N1 (for example one
/// end of a socat pty pair; Mono needs stubs/ioctl_shim.so to open a pty). A request ends once the
/// length its function code gives has arrived, or at a silence; a frame with a bad CRC or for a
/// unit the board does not answer gets no reply. Mono's SerialPort raises no DataReceived, so a
/// thread polls BytesToRead.
/// </summary>
public sealed class BoardSerial : IDisposable
{
    private readonly SerialPort _port;
    private readonly Thread _thread;
    private volatile bool _stop;

    public BoardSerial(Board board, string portName)
    {
        _port = new SerialPort(portName, 38400, Parity.None, 8, StopBits.One);
        _port.Open();
        _thread = new Thread(() => Serve(board)) { IsBackground = true };
        _thread.Start();
    }

    public void Dispose()
    {
        _stop = true;
        _thread.Join();
        _port.Dispose();
    }

    private void Serve(Board board)
    {
        var frame = new List<byte>();
        var quiet = Stopwatch.StartNew();
        while (!_stop)
        {
            if (_port.BytesToRead is var available and > 0)
            {
                var chunk = new byte[available];
                frame.AddRange(chunk.Take(_port.Read(chunk, 0, available)));
                quiet.Restart();
            }
            // FC03/05/06 requests are 8 bytes, FC16 9 plus its byte count. A pty keeps no baud
            // timing, so the silence is a few milliseconds, longer for a frame known to be short.
            var length = frame.Count < 2 ? 0 : frame[1] switch { 3 or 5 or 6 => 8, 16 when frame.Count >= 7 => 9 + frame[6], _ => 0 };
            if (length > 0 && frame.Count >= length || frame.Count > 0 && quiet.ElapsedMilliseconds >= (length > 0 ? 50 : 3))
            {
                var request = frame.Take(length > 0 ? Math.Min(length, frame.Count) : frame.Count).ToArray();
                frame.RemoveRange(0, request.Length);
                if (request.Length > 3 && Crc(request, request.Length - 2) == (request[^2] | request[^1] << 8)
                    && BoardServer.Answer(board, request[0], request.Skip(1).Take(request.Length - 3).ToArray()) is { } pdu)
                {
                    var reply = new byte[pdu.Length + 3];
                    reply[0] = request[0];
                    pdu.CopyTo(reply, 1);
                    var crc = Crc(reply, reply.Length - 2);
                    (reply[^2], reply[^1]) = ((byte)crc, (byte)(crc >> 8));
                    _port.Write(reply, 0, reply.Length);
                }
            }
            else Thread.Sleep(1);
        }
    }

    /// <summary>CRC-16/MODBUS (polynomial 0xA001 reflected, start 0xFFFF), sent low byte first.</summary>
    private static int Crc(byte[] data, int length)
    {
        var crc = 0xFFFF;
        for (var i = 0; i < length; i++)
        {
            crc ^= data[i];
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1;
        }
        return crc;
    }
}
