/*
 * Describes one programmable device: its flash, EEPROM, hex-file EEPROM and configuration address
 * ranges, block and packet sizes, bootloader slave address and support level.
 */
namespace JalmeZa.Core.Firmware.Engine;

public sealed record DeviceProfile
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required DeviceSupport Support { get; init; }
    public required AddressRange Flash { get; init; }
    public required AddressRange Eeprom { get; init; }
    public required AddressRange HexEeprom { get; init; }
    public required AddressRange Configuration { get; init; }
    public required ushort FlashWriteBlockSize { get; init; }
    public required ushort FlashEraseBlockSize { get; init; }
    public required ushort EepromPacketSize { get; init; }
    public required byte BootloaderSlaveAddress { get; init; }
    public ushort? ExpectedDeviceId { get; init; }
    public string? DisabledReason { get; init; }

    /// <summary>
    /// Only Supported, Preview and Custom allow programming; DisabledReason and ExpectedDeviceId
    /// play no part in this check.
    /// </summary>
    public bool CanProgram => Support is DeviceSupport.Supported or DeviceSupport.Preview or DeviceSupport.Custom;
}
