using System.Diagnostics;
using System.IO.Ports;

namespace K1W16Monitor.Modbus;

/// <summary>
/// IRtuPort over a COM port with 8 data bits. Reads poll BytesToRead, because under Mono
/// SerialPort never raises DataReceived.
/// </summary>
public sealed class SerialRtuPort : IRtuPort
{
    private readonly SerialPort _port;

    public SerialRtuPort(string portName, int baudRate, Parity parity, StopBits stopBits)
    {
        // A write that cannot complete (for example with the adapter pulled) fails after 1 s
        // instead of blocking the bus lock for ever.
        _port = new SerialPort(portName, baudRate, parity, 8, stopBits) { WriteTimeout = 1000 };
    }

    public string Description => _port.PortName;

    public int BaudRate => _port.BaudRate;

    public bool IsOpen => _port.IsOpen;

    public void Open() => _port.Open();

    public void DiscardInBuffer() => _port.DiscardInBuffer();

    public void Write(byte[] frame) => _port.Write(frame, 0, frame.Length);

    public int Read(byte[] buffer, int offset, int count, int timeoutMs)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            int available = _port.BytesToRead;
            if (available > 0)
                return _port.Read(buffer, offset, Math.Min(available, count));
            if (watch.ElapsedMilliseconds >= timeoutMs) return 0;
            Thread.Sleep(1);
        }
    }

    public void Dispose() => _port.Dispose();
}
