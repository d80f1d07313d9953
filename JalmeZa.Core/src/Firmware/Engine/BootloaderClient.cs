/*
 * Turns each firmware operation (info, read and write of flash, EEPROM and configuration, unlock,
 * erase, reset) into Modbus calls to one bootloader slave. Each call first selects a bootloader
 * mode, then reads or writes holding registers. A mode is selected by writing a coil whose address
 * is the mode number. _mode caches the last mode written, so consecutive operations in the same
 * mode skip the coil write. Each data byte travels in its own register. Erase and reset clear the
 * cache, so the next operation writes its mode coil again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalmeZa.Core.Firmware.Engine;

/// <summary>
/// Typed firmware-programming operations over the PIC bootloader protocol.
/// </summary>
public sealed class BootloaderClient
{
    private readonly IModbusConnection _connection;
    private readonly byte _slaveAddress;
    /// <summary>
    /// Null means no mode is known. The cache is set only after the coil write returns, so a failed
    /// write leaves it unchanged.
    /// </summary>
    private ushort? _mode;

    // Bootloader operating modes.
    private const ushort GeneralMode = 1;
    private const ushort ConfigurationMode = 2;
    private const ushort EepromMode = 3;
    /// <summary>
    /// The value 10 is both the flash mode coil and the register written by UnlockFlashAsync.
    /// EEPROM and configuration unlock through 0x000B and 0x000C instead.
    /// </summary>
    private const ushort FlashMode = 10;

    public BootloaderClient(IModbusConnection connection, byte slaveAddress)
    {
        _connection = connection;
        _slaveAddress = slaveAddress;
    }

    /// <summary>
    /// Reads five registers starting at 0 in general mode and passes them, in order, as
    /// BootloaderInfo's five constructor arguments.
    /// </summary>
    public async Task<BootloaderInfo> ReadInfoAsync(CancellationToken cancellationToken)
    {
        await SetModeAsync(GeneralMode, cancellationToken).ConfigureAwait(false);
        var r = await _connection.ReadHoldingRegistersAsync(_slaveAddress, 0x0000, 5, cancellationToken).ConfigureAwait(false);
        return new BootloaderInfo(r[0], r[1], r[2], r[3], r[4]);
    }

    /// <summary>
    /// The length counts registers, and so bytes. ReadBytesAsync's checked cast throws
    /// OverflowException for a negative length or one above 65535.
    /// </summary>
    public async Task<byte[]> ReadConfigurationAsync(int length, CancellationToken cancellationToken)
    {
        await SetModeAsync(ConfigurationMode, cancellationToken).ConfigureAwait(false);
        return await ReadBytesAsync(0x00, length, cancellationToken).ConfigureAwait(false);
    }

    public async Task<byte[]> ReadFlashAsync(uint address, int count, CancellationToken cancellationToken)
    {
        await SetModeAsync(FlashMode, cancellationToken).ConfigureAwait(false);
        // Flash addresses are sent as their low 16 bits, the same transform
        // used by WriteFlashAsync below.
        return await ReadBytesAsync((ushort)(address & 0xFFFF), count, cancellationToken).ConfigureAwait(false);
    }

    public async Task<byte[]> ReadEepromAsync(uint address, int count, CancellationToken cancellationToken)
    {
        await SetModeAsync(EepromMode, cancellationToken).ConfigureAwait(false);
        // The checked cast makes an EEPROM address above 0xFFFF throw OverflowException rather
        // than being truncated like a flash address.
        return await ReadBytesAsync(checked((ushort)address), count, cancellationToken).ConfigureAwait(false);
    }

    public async Task EraseFlashAsync(TimeSpan completionDelay, CancellationToken cancellationToken)
    {
        await UnlockAsync(FlashMode, unlock: true, cancellationToken).ConfigureAwait(false);
        // UnlockAsync has already cached general mode, so this call writes no coil.
        await SetModeAsync(GeneralMode, cancellationToken).ConfigureAwait(false);
        await WriteSingleRegisterAsync(0x0014, 0x0055, cancellationToken).ConfigureAwait(false);
        await Task.Delay(completionDelay, cancellationToken).ConfigureAwait(false);
        // Clearing the cache makes ReadInfoAsync write the general-mode coil again rather than
        // trust the state held before the erase.
        _mode = null;
        // Reading the general information proves the bootloader has returned
        // after the erase before any further mode is established.
        await ReadInfoAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task WriteFlashAsync(uint address, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        await SetModeAsync(FlashMode, cancellationToken).ConfigureAwait(false);
        // Only the low 16 bits are sent, so 0x011000 goes out as 0x1000.
        await WriteBytesAsync((ushort)(address & 0xFFFF), data, cancellationToken).ConfigureAwait(false);
    }

    public async Task WriteEepromAsync(uint address, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        await SetModeAsync(EepromMode, cancellationToken).ConfigureAwait(false);
        await WriteBytesAsync(checked((ushort)address), data, cancellationToken).ConfigureAwait(false);
    }

    public async Task WriteConfigurationAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        await SetModeAsync(ConfigurationMode, cancellationToken).ConfigureAwait(false);
        await WriteBytesAsync(0x00, data, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlocking writes 0x55AA to the given register and locking writes 0x0000, both from general
    /// mode.
    /// </summary>
    public Task UnlockFlashAsync(bool unlock, CancellationToken cancellationToken) => UnlockAsync(FlashMode, unlock, cancellationToken);
    public Task UnlockEepromAsync(bool unlock, CancellationToken cancellationToken) => UnlockAsync(0x000B, unlock, cancellationToken);
    public Task UnlockConfigurationAsync(bool unlock, CancellationToken cancellationToken) => UnlockAsync(0x000C, unlock, cancellationToken);

    public async Task ResetAsync(CancellationToken cancellationToken)
    {
        await SetModeAsync(GeneralMode, cancellationToken).ConfigureAwait(false);
        await WriteSingleRegisterAsync(0x0F, 0x0055, cancellationToken).ConfigureAwait(false);
        // The register write resets the board, so the cached mode no longer matches it afterwards
        // and the next SetModeAsync writes the coil again.
        _mode = null;
    }

    private async Task SetModeAsync(ushort mode, CancellationToken cancellationToken)
    {
        // Skips the coil write when the requested mode is already cached.
        if (_mode == mode) return;
        await _connection.WriteSingleCoilAsync(_slaveAddress, mode, true, cancellationToken).ConfigureAwait(false);
        _mode = mode;
    }

    private async Task UnlockAsync(ushort register, bool unlock, CancellationToken cancellationToken)
    {
        await SetModeAsync(GeneralMode, cancellationToken).ConfigureAwait(false);
        await WriteSingleRegisterAsync(register, unlock ? (ushort)0x55AA : (ushort)0x0000, cancellationToken).ConfigureAwait(false);
    }

    private Task WriteSingleRegisterAsync(ushort address, ushort value, CancellationToken cancellationToken) =>
        _connection.WriteMultipleRegistersAsync(_slaveAddress, address, new[] { value }, cancellationToken);

    private async Task<byte[]> ReadBytesAsync(ushort address, int count, CancellationToken cancellationToken)
    {
        var registers = await _connection.ReadHoldingRegistersAsync(
            _slaveAddress, address, checked((ushort)count), cancellationToken).ConfigureAwait(false);
        var bytes = new byte[registers.Length];
        for (var i = 0; i < registers.Length; i++)
        {
            // A register above 0xFF cannot be one byte, so it aborts the whole read with
            // ModbusException instead of being truncated.
            if (registers[i] > byte.MaxValue)
                throw new ModbusException($"Bootloader returned non-byte value 0x{registers[i]:X4}.");
            bytes[i] = (byte)registers[i];
        }
        return bytes;
    }

    private Task WriteBytesAsync(ushort address, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        var registers = new ushort[data.Length];
        // Each byte is zero-extended into its register, so 0xAB is sent as 0x00AB.
        for (var i = 0; i < data.Length; i++) registers[i] = data.Span[i];
        return _connection.WriteMultipleRegistersAsync(_slaveAddress, address, registers, cancellationToken);
    }
}
