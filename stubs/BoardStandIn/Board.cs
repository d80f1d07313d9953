using System.Diagnostics;

namespace BoardStandIn;

/// <summary>
/// The calibrating board's Modbus map, computed from its state when each request arrives:
/// 0 SID, 1 BID, 2..5 settings, 20..24 live values (pickup 1 and 2 frequency in mHz, low word
/// first; board temperature in 0.1 °C), 900..922 calibration as CalibrationPage reads it,
/// coil 0 restarts, coil 14 saves the correction, coil 15 clears it.
/// Its crystal runs CrystalPpm fast, so every time it measures is that much long and every
/// frequency that much low until a correction (902) divides it out.
/// </summary>
public sealed class Board(ushort sid, double crystalPpm = 137, double hz1 = 1000, double hz2 = 250)
{
    public const ushort Bid = 0x0431;
    public const ushort RegLive = 20, RegMode = 900, RegPpm = 902, RegP1 = 905;
    public const ushort CoilRestart = 0, CoilSave = 14, CoilClear = 15;
    public const byte IllegalAddress = 2, IllegalValue = 3;
    /// <summary>Crystal window, 2^20 µs of board time.</summary>
    private const double Window = 1.048576;
    /// <summary>Live mode ends unless mode 1 is written again within this many seconds.</summary>
    private const double RenewSeconds = 120;
    private const double BootSeconds = 2;

    private readonly double[] _inputHz = [hz1, hz2];
    private readonly ushort[] _settings = [1, 60, 1, 4]; // slave address, pulses/rev P1 and P2, averaging
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private short _ppm, _savedPpm;
    private bool _stored, _active, _measured;
    private double _start, _end, _renewed, _bootUntil;

    public ushort Sid => sid;

    /// <summary>After a restart the board answers nothing for a while.</summary>
    public bool Booting => _clock.Elapsed.TotalSeconds < _bootUntil;

    /// <summary>Board seconds per true second: the crystal's error over the applied correction.</summary>
    private double Rate => (1 + crystalPpm / 1e6) / (1 + _ppm / 1e6);

    public ushort[]? Read(ushort address, ushort count)
    {
        var now = Tick();
        var words = new ushort[count];
        for (var i = 0; i < count; i++)
        {
            if (Word(address + i, now) is not { } w) return null;
            words[i] = w;
        }
        return words;
    }

    /// <summary>Writes consecutive registers; 0 or the Modbus exception code.</summary>
    public byte Write(ushort address, ushort[] values)
    {
        var now = Tick();
        for (var i = 0; i < values.Length; i++)
        {
            var value = values[i];
            switch (address + i)
            {
                case >= 2 and <= 5 and var a:
                    _settings[a - 2] = value;
                    break;
                case RegMode when value > 2:
                    return IllegalValue;
                case RegMode when value == 0:
                    if (_active) _end = now;
                    _active = false;
                    break;
                case RegMode:
                    // 1 enters or renews, 2 restarts the measurement.
                    if (value == 2 || !_active) (_start, _measured) = (now, true);
                    (_active, _renewed) = (true, now);
                    break;
                case RegPpm when Math.Abs(unchecked((short)value)) > 30000:
                    return IllegalValue;
                case RegPpm:
                    _ppm = unchecked((short)value);
                    break;
                default:
                    return IllegalAddress;
            }
        }
        return 0;
    }

    /// <summary>The coils are triggers: writing true acts, false does nothing.</summary>
    public byte WriteCoil(ushort address, bool on)
    {
        var now = Tick();
        if (address is not (CoilRestart or CoilSave or CoilClear)) return IllegalAddress;
        if (!on) return 0;
        if (address == CoilSave) (_savedPpm, _stored) = (_ppm, true);
        if (address == CoilClear) (_ppm, _savedPpm, _stored) = (0, 0, false);
        if (address == CoilRestart)
        {
            // An unsaved correction and the measurement do not survive a restart.
            (_ppm, _active, _measured) = (_savedPpm, false, false);
            _bootUntil = now + BootSeconds;
        }
        return 0;
    }

    private double Tick()
    {
        var now = _clock.Elapsed.TotalSeconds;
        if (_active && now - _renewed > RenewSeconds) (_active, _end) = (false, _renewed + RenewSeconds);
        return now;
    }

    private ushort? Word(int address, double now)
    {
        var measured = _measured ? (_active ? now : _end) - _start : 0;
        return address switch
        {
            0 => sid,
            1 => Bid,
            >= 2 and <= 5 => _settings[address - 2],
            >= RegLive and < RegLive + 4 => Half((uint)Math.Round(_inputHz[(address - RegLive) / 2] / Rate * 1000), (address - RegLive) % 2),
            RegLive + 4 => unchecked((ushort)(short)Math.Round(315 + 15 * Math.Sin(2 * Math.PI * now / 300))),
            RegMode => (ushort)(_active ? 1 : 0),
            901 => (ushort)Math.Min(ushort.MaxValue, measured),
            RegPpm => unchecked((ushort)_ppm),
            903 => (ushort)((_active ? 1 : 0) | (_stored ? 2 : 0) | (_ppm != _savedPpm ? 4 : 0)),
            904 => 0,
            >= RegP1 and < RegP1 + 18 => Pickup(_inputHz[(address - RegP1) / 9], measured, (address - RegP1) % 9),
            _ => null,
        };
    }

    /// <summary>
    /// One of a pickup's nine words: N pulses and their time Dt (µs) from its clock, the pulses
    /// counted over whole crystal windows and the windows, and its frequency in mHz.
    /// </summary>
    private ushort Pickup(double hz, double seconds, int word)
    {
        var n = (uint)Math.Floor(hz * seconds);
        var dt = (uint)Math.Round(n / hz * Rate * 1e6);
        var windows = (ushort)Math.Floor(seconds * Rate / Window);
        var pulses = (uint)Math.Floor(hz * windows * Window / Rate);
        var mhz = dt == 0 ? 0 : (uint)Math.Round(n * 1e9 / dt);
        return word switch
        {
            < 2 => Half(n, word),
            < 4 => Half(dt, word - 2),
            < 6 => Half(pulses, word - 4),
            6 => windows,
            _ => Half(mhz, word - 7),
        };
    }

    private static ushort Half(uint value, int word) => (ushort)(word == 0 ? value : value >> 16);
}
