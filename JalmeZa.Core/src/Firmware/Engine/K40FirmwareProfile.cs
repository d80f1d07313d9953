/*
 * Holds fixed layout constants for one firmware profile: the flash range, the flash write and
 * erase block sizes, the EEPROM size and packet size, the EEPROM and configuration start addresses
 * used in hex images, the configuration size and the bootloader slave address.
 */
namespace JalmeZa.Core.Firmware.Engine;

internal static class K40FirmwareProfile
{
    public const uint ApplicationStart = 0x00000AC0;
    public const uint FlashEnd = 0x0000FFFF;
    public const ushort FlashWriteBlockSize = 64;
    public const ushort FlashEraseBlockSize = 64;
    public const uint EepromSize = 1024;
    public const ushort EepromPacketSize = 16;
    public const uint HexEepromStart = 0x00310000;
    public const uint ConfigurationStart = 0x00300000;
    public const uint ConfigurationSize = 12;
    public const byte BootloaderSlaveAddress = 0xF7;
}
