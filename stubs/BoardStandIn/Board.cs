using System.Diagnostics;

namespace BoardStandIn;

/// <summary>
/// Part of the stand-in for the calibrating board, not the product.
/// The calibrating board's Modbus map, computed from its state when each request arrives:
/// 0 SID, 1 BID, 2..5 settings, 20..24 live values (pickup 1 and 2 frequency in mHz, low word
/// first; board temperature in 0.1 °C), 900..922 calibration as CalibrationPage reads it,
/// coil 0 restarts, coil 14 saves the correction, coil 15 clears it.
/// Its crystal runs CrystalPpm fast, so every time it measures is that much long and every
/// frequency that much low. The live values (20..24) divide the correction (902) out; the
/// calibration block (900..922) measures with the uncorrected crystal, so it keeps proposing the
/// same correction however often that is written.
/// Writing 0x55 to register 11 restarts it into its bootloader, which answers only unit 0xF7 (the
/// application answers every other unit): coil 1, 2, 3 or 10 selects general, configuration,
/// EEPROM or flash mode. In general mode registers 0..4 give version, maximum packet, device id,
/// erase block and write block (PIC18F46K22: 64, 64); 10, 11 and 12 unlock flash, EEPROM and
/// configuration with 0x55AA and lock them with 0; 0x14 = 0x55 erases the application flash
/// (0x1000..0xFFFF, only while unlocked); 0x0F = 0x55 restarts into the application. In the other
/// modes register n is the byte at address n (flash by its low 16 bits); writes to a locked region
/// or below the application are refused. The memory stays as written, and the SID is the word at
/// flash 0x1020 (low byte first): an image sets the SID its application reports.
/// </summary>
public sealed class Board(ushort sid, double crystalPpm = 137, double hz1 = 1000, double hz2 = 250)
{
    public const ushort Bid = 0x0431;
    public const ushort RegLive = 20, RegMode = 900, RegPpm = 902, RegP1 = 905;
    public const ushort CoilRestart = 0, CoilSave = 14, CoilClear = 15;
    public const ushort RegBootEntry = 11, BootEntryValue = 0x55, DeviceId = 0x5440;
    public const byte BootSlave = 0xF7, IllegalAddress = 2, IllegalValue = 3, Refused = 4;
    public const int SidAddress = 0x1020, AppStart = 0x1000;
    /// <summary>Crystal window, 2^20 µs of board time.</summary>
    private const double Window = 1.048576;
    /// <summary>Live mode ends unless mode 1 is written again within this many seconds.</summary>
    private const double RenewSeconds = 120;
    private const double BootSeconds = 2, EntrySeconds = 0.5;
    private const ushort General = 1, Configuration = 2, Eeprom = 3, Flash = 10;
    /// <summary>Version, maximum packet, device id, erase block, write block.</summary>
    private static readonly ushort[] BootInfo = [0x0102, 256, DeviceId, 64, 64];

    private readonly double[] _inputHz = [hz1, hz2];
    private readonly ushort[] _settings = [1, 60, 1, 4]; // slave address, pulses/rev P1 and P2, averaging
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private short _ppm, _savedPpm;
    private bool _stored, _active, _measured;
    private double _start, _end, _renewed, _bootUntil;
    private readonly byte[] _flash = Erased(0x10000, (SidAddress, (byte)sid), (SidAddress + 1, (byte)(sid >> 8)));
    private readonly byte[] _eeprom = Erased(0x400), _configuration = Erased(14);
    private readonly bool[] _unlocked = new bool[3]; // flash, EEPROM, configuration
    private bool _bootloader;
    private ushort _bootMode = General;

    public ushort Sid => (ushort)(_flash[SidAddress] | _flash[SidAddress + 1] << 8);

    /// <summary>A worn flash byte whose bit 0 always reads 0, so verifying an image fails there.</summary>
    public int? WornCell { get; init; }

    /// <summary>Whether a request to this unit gets an answer; after a restart nothing does for a while.</summary>
    public bool Answers(byte unit) => _clock.Elapsed.TotalSeconds >= _bootUntil && (unit == BootSlave) == _bootloader;

    /// <summary>Board seconds per true second of the uncorrected crystal.</summary>
    private double CrystalRate => 1 + crystalPpm / 1e6;

    /// <summary>Board seconds per true second: the crystal's error over the applied correction.</summary>
    private double Rate => CrystalRate / (1 + _ppm / 1e6);

    public ushort[]? Read(ushort address, ushort count)
    {
        var now = Tick();
        if (_bootloader) return BootRead(address, count);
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
        if (_bootloader) return BootWrite(address, values, now);
        for (var i = 0; i < values.Length; i++)
        {
            var value = values[i];
            switch (address + i)
            {
                case RegBootEntry when value == BootEntryValue:
                    Restart(now, true, EntrySeconds);
                    break;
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
        if (_bootloader)
        {
            if (address is not (General or Configuration or Eeprom or Flash)) return IllegalAddress;
            if (on) _bootMode = address;
            return 0;
        }
        if (address is not (CoilRestart or CoilSave or CoilClear)) return IllegalAddress;
        if (!on) return 0;
        if (address == CoilSave) (_savedPpm, _stored) = (_ppm, true);
        if (address == CoilClear) (_ppm, _savedPpm, _stored) = (0, 0, false);
        if (address == CoilRestart) Restart(now, false, BootSeconds);
        return 0;
    }

    /// <summary>An unsaved correction, the measurement and the unlocks do not survive a restart.</summary>
    private void Restart(double now, bool bootloader, double seconds)
    {
        (_ppm, _active, _measured) = (_savedPpm, false, false);
        (_bootloader, _bootMode, _bootUntil) = (bootloader, General, now + seconds);
        Array.Clear(_unlocked, 0, _unlocked.Length);
    }

    /// <summary>The memory the bootloader mode reaches, and its lock; null in general mode.</summary>
    private (byte[] Memory, int Lock)? Region => _bootMode switch
    {
        Flash => (_flash, 0),
        Eeprom => (_eeprom, 1),
        Configuration => (_configuration, 2),
        _ => null,
    };

    private ushort[]? BootRead(ushort address, ushort count)
    {
        var memory = Region?.Memory;
        if (address + count > (memory?.Length ?? BootInfo.Length)) return null;
        var words = new ushort[count];
        for (var i = 0; i < count; i++)
            words[i] = memory is null ? BootInfo[address + i] : (ushort)(memory[address + i] & (memory == _flash && address + i == WornCell ? 0xFE : 0xFF));
        return words;
    }

    private byte BootWrite(ushort address, ushort[] values, double now)
    {
        if (Region is (var memory, var lockIndex))
        {
            if (!_unlocked[lockIndex]) return Refused;
            if (address + values.Length > memory.Length || memory == _flash && address < AppStart) return IllegalAddress;
            if (values.Any(v => v > byte.MaxValue)) return IllegalValue;
            for (var i = 0; i < values.Length; i++) memory[address + i] = (byte)values[i];
            return 0;
        }
        for (var i = 0; i < values.Length; i++)
        {
            switch (address + i, values[i])
            {
                case (>= 10 and <= 12 and var a, (0x55AA or 0) and var v):
                    _unlocked[a - 10] = v != 0;
                    break;
                case (0x14, 0x55):
                    if (!_unlocked[0]) return Refused;
                    for (var a = AppStart; a < _flash.Length; a++) _flash[a] = 0xFF;
                    break;
                case (0x0F, 0x55):
                    Restart(now, false, EntrySeconds);
                    break;
                case (>= 10 and <= 12 or 0x0F or 0x14, _):
                    return IllegalValue;
                default:
                    return IllegalAddress;
            }
        }
        return 0;
    }

    private static byte[] Erased(int length, params (int Address, byte Value)[] bytes)
    {
        var memory = Enumerable.Repeat((byte)0xFF, length).ToArray();
        foreach (var (address, value) in bytes) memory[address] = value;
        return memory;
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
            0 => Sid,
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
    /// One of a pickup's nine words: N pulses and their time Dt (µs) from its uncorrected clock,
    /// the pulses counted over whole crystal windows and the windows, and its frequency in mHz.
    /// </summary>
    private ushort Pickup(double hz, double seconds, int word)
    {
        var n = (uint)Math.Floor(hz * seconds);
        var dt = (uint)Math.Round(n / hz * CrystalRate * 1e6);
        var windows = (ushort)Math.Floor(seconds * CrystalRate / Window);
        var pulses = (uint)Math.Floor(hz * windows * Window / CrystalRate);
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
