/*
 * Defines the built-in device profiles. BuiltIn lists all three, in order. CreateDefaultCustom
 * copies the K22 profile with a record with-expression, changing only identity and support level
 * and clearing the expected device ID, so the K22 memory map and block sizes carry over.
 */
using System.Collections.Generic;

namespace JalmeZa.Core.Firmware.Engine;

public static class DeviceProfiles
{
    /// <summary>Neutral starting point for importing a vendor-specific map.</summary>
    public static DeviceProfile CreateDefaultCustom() => Pic18F46K22 with
    {
        Id = "custom",
        DisplayName = "Custom",
        Support = DeviceSupport.Custom,
        ExpectedDeviceId = null,
    };

    /// <summary>
    /// K22 application flash starts at 0x001000, while device EEPROM and
    /// configuration use the K22 data spaces.
    /// </summary>
    public static DeviceProfile Pic18F46K22 { get; } = new()
    {
        Id = "pic18f46k22",
        DisplayName = "PIC18F46K22",
        Support = DeviceSupport.Supported,
        Flash = new AddressRange(0x001000, 0x00FFFF),
        Eeprom = new AddressRange(0x000000, 0x0003FF),
        HexEeprom = new AddressRange(0xF00000, 0xF003FF),
        Configuration = new AddressRange(0x300000, 0x30000D),
        FlashWriteBlockSize = 64,
        FlashEraseBlockSize = 64,
        EepromPacketSize = 16,
        BootloaderSlaveAddress = 0xF7,
    };

    /// <summary>
    /// Flash starts at 0x000AC0, which is 2752 = 43 × 64, so it passes the validator's 64-byte
    /// write and erase alignment checks.
    /// </summary>
    public static DeviceProfile Pic18F66K40 { get; } = new()
    {
        Id = "pic18f66k40",
        DisplayName = "PIC18F66K40 (Preview)",
        Support = DeviceSupport.Preview,
        Flash = new AddressRange(0x000AC0, 0x00FFFF),
        Eeprom = new AddressRange(0x000000, 0x0003FF),
        HexEeprom = new AddressRange(0x310000, 0x3103FF),
        Configuration = new AddressRange(0x300000, 0x30000B),
        FlashWriteBlockSize = 64,
        FlashEraseBlockSize = 64,
        EepromPacketSize = 16,
        BootloaderSlaveAddress = 0xF7,
    };

    /// <summary>
    /// Block and packet sizes are 1 rather than 0, so modulo checks reached with this profile
    /// cannot divide by zero.
    /// </summary>
    public static DeviceProfile Pic18F66K80 { get; } = new()
    {
        Id = "pic18f66k80",
        DisplayName = "PIC18F66K80 (Unavailable)",
        Support = DeviceSupport.Disabled,
        Flash = new AddressRange(0, 0),
        Eeprom = new AddressRange(0, 0),
        HexEeprom = new AddressRange(0, 0),
        Configuration = new AddressRange(0, 0),
        FlashWriteBlockSize = 1,
        FlashEraseBlockSize = 1,
        EepromPacketSize = 1,
        BootloaderSlaveAddress = 0xF7,
        DisabledReason = Strings.K80DisabledReason,
    };

    /// <summary>
    /// Static initializers run in textual order. This list must stay after the three profiles, or
    /// it would capture nulls.
    /// </summary>
    public static IReadOnlyList<DeviceProfile> BuiltIn { get; } =
        [Pic18F46K22, Pic18F66K40, Pic18F66K80];
}
