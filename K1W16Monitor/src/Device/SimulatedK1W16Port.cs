/*
 * In-memory Modbus RTU slave behind IRtuPort. It answers frames from a 4100-register array seeded
 * with a K1W16 identity, ten enabled named channels and six disabled ones. Write checks CRC and
 * address and can animate channel values. It then builds a normal or exception response and queues
 * it with its CRC. Read drains that queue under a lock, polling until its timeout expires.
 */
using K1W16Monitor.Modbus;

namespace K1W16Monitor.Device;

public sealed class SimulatedK1W16Port : IRtuPort
{
    private static readonly string[] Names =
    [
        "Linea Detectora", "Interna", "HiRay 7", "Agua ingreso", "Agua salida", "Tablero",
        "Motor 1", "Motor 2", "Aceite", "Ambiente", "", "", "", "", "", "",
    ];

    private readonly ushort[] _regs = new ushort[4100];
    private readonly Queue<byte> _rx = new();
    private readonly object _sync = new();
    private readonly DateTime _start = DateTime.Now;
    /// <summary>
    /// The fixed seed makes the noise sequence repeat identically on every run.
    /// </summary>
    private readonly Random _rnd = new(7);
    private bool _open;

    public byte Address { get; set; } = 1;

    public bool Silent { get; set; }

    public int LatencyMs { get; set; } = 15;

    public bool Animate { get; set; } = true;

    public string Description => "DEMO";

    public int BaudRate => 19200;

    public bool IsOpen => _open;

    public SimulatedK1W16Port()
    {
        // Register 0 holds the SID and register 1 the K1W16 BID, so the poller's identity check
        // passes.
        _regs[0] = 849;
        _regs[1] = K1W16Map.K1W16Bid;
        for (int ch = 1; ch <= 16; ch++)
        {
            int b = K1W16Map.Base(ch);
            _regs[b] = (ushort)(ch <= 10 ? 1 : 0);
            var name = Names[ch - 1];
            for (int i = 0; i < 8; i++)
            {
                // Packs two characters per register, low byte first, zero-padded to 16 characters.
                // For example, "In" becomes 0x6E49.
                int c0 = i * 2 < name.Length ? name[i * 2] : 0;
                int c1 = i * 2 + 1 < name.Length ? name[i * 2 + 1] : 0;
                _regs[b + 75 + i] = (ushort)(c0 | (c1 << 8));
            }
        }
    }

    public void Open() => _open = true;

    public void Dispose() => _open = false;

    public void DiscardInBuffer()
    {
        lock (_sync) _rx.Clear();
    }

    public void SetRegister(int address, ushort value) => _regs[address] = value;

    private void UpdateValues()
    {
        // Values follow a slow sine around fixed baselines plus noise. Channel 3 gets extra noise,
        // and channel 4 starts 12 above baseline and decays to it over 30 s.
        double t = (DateTime.Now - _start).TotalSeconds;
        double[] baselines = [32.4, 29.6, 28.8, 16.4, 21.0, 35.5, 61.0, 58.5, 74.0, 24.0];
        for (int ch = 1; ch <= 10; ch++)
        {
            double v = baselines[ch - 1]
                + 0.25 * Math.Sin(t / (40 + ch * 7) + ch)
                + (_rnd.NextDouble() - 0.5) * 0.15;
            if (ch == 3) v += (_rnd.NextDouble() - 0.5) * 0.8;
            if (ch == 4) v += Math.Max(0, 12 - t * 0.4);

            int b = K1W16Map.Base(ch);
            var (hi, lo) = K1W16Map.EncodeFloat((float)v);
            // The value goes in base registers 24 and 25, and the status in base register 17.
            _regs[b + 24] = hi;
            _regs[b + 24 + 1] = lo;
            // Channel 9 reports status 2 only while its value exceeds 74.1.
            _regs[b + 17] = (ushort)(ch == 9 && v > 74.1 ? 2 : 0);
        }
    }

    public void Write(byte[] frame)
    {
        if (!_open) throw new InvalidOperationException("Port closed");
        // Short or bad-CRC frames, and a Silent port, get no reply, so the master times out.
        if (Silent || frame.Length < 4 || !Crc16.Check(frame)) return;

        byte unit = frame[0];
        // The port answers its own address, 252 and 0. A frame for unit 0 is processed but gets no
        // reply.
        if (unit != Address && unit != 252 && unit != 0) return;

        if (LatencyMs > 0) Thread.Sleep(LatencyMs);
        if (Animate) UpdateValues();

        byte fc = frame[1];
        byte[] response;
        // Start and quantity are big-endian fields. Short frames leave them at 0, which makes
        // reads return exception 0x03.
        int start = frame.Length >= 6 ? (frame[2] << 8) | frame[3] : 0;
        int qty = frame.Length >= 8 ? (frame[4] << 8) | frame[5] : 0;

        switch (fc)
        {
            case 0x03 or 0x04:
                if (qty is < 1 or > 125) response = Exception(unit, fc, 0x03);
                else if (start + qty > _regs.Length) response = Exception(unit, fc, 0x02);
                else
                {
                    response = new byte[3 + qty * 2];
                    response[0] = unit;
                    response[1] = fc;
                    response[2] = (byte)(qty * 2);
                    for (int i = 0; i < qty; i++)
                    {
                        response[3 + i * 2] = (byte)(_regs[start + i] >> 8);
                        response[4 + i * 2] = (byte)_regs[start + i];
                    }
                }
                break;
            case 0x06:
                // For function 0x06 the second field is the value to write, not a quantity.
                if (start >= _regs.Length) { response = Exception(unit, fc, 0x02); break; }
                _regs[start] = (ushort)qty;
                response = frame.Take(6).ToArray();
                break;
            case 0x10:
                if (start + qty > _regs.Length) { response = Exception(unit, fc, 0x02); break; }
                for (int i = 0; i < qty; i++)
                    _regs[start + i] = (ushort)((frame[7 + i * 2] << 8) | frame[8 + i * 2]);
                response = frame.Take(6).ToArray();
                break;
            default:
                response = Exception(unit, fc, 0x01);
                break;
        }

        if (unit == 0) return;

        lock (_sync)
            foreach (byte b in Crc16.Append(response))
                _rx.Enqueue(b);
    }

    /// <summary>
    /// The exception reply sets the high bit of the function code and appends the exception code.
    /// </summary>
    private static byte[] Exception(byte unit, byte fc, byte code) =>
        [unit, (byte)(fc | 0x80), code];

    /// <summary>
    /// Returns as soon as any bytes are queued, up to count, or returns 0 once timeoutMs passes,
    /// checking every 2 ms.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count, int timeoutMs)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            lock (_sync)
            {
                if (_rx.Count > 0)
                {
                    int read = 0;
                    while (read < count && _rx.Count > 0)
                        buffer[offset + read++] = _rx.Dequeue();
                    return read;
                }
            }
            if (DateTime.UtcNow >= deadline) return 0;
            Thread.Sleep(2);
        }
    }
}
