/*
 * Names three memory regions: flash, EEPROM and configuration.
 */
namespace JalmeZa.Core.Firmware.Engine;

public enum MemoryRegionKind
{
    Flash,
    Eeprom,
    Configuration
}
