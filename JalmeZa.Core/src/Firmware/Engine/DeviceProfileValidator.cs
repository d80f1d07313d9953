/*
 * Validate checks a profile on its own: non-reversed ranges, non-zero block and packet sizes,
 * flash alignment, and bootloader slave address. ValidateBootloader compares the profile with the
 * BootloaderInfo read from the device. Both collect all the problems they find rather than
 * stopping at the first, and return an empty list when none are found.
 */
using System.Collections.Generic;

namespace JalmeZa.Core.Firmware.Engine;

public static class DeviceProfileValidator
{
    public static IReadOnlyList<string> Validate(DeviceProfile profile)
    {
        var errors = new List<string>();
        // A profile that cannot be programmed yields one message, its own reason or a generic one,
        // and skips every other check.
        if (!profile.CanProgram)
        {
            errors.Add(profile.DisabledReason ?? Strings.ProfileIsDisabled);
            return errors;
        }

        ValidateRange(profile.Flash, nameof(profile.Flash), errors);
        ValidateRange(profile.Eeprom, nameof(profile.Eeprom), errors);
        ValidateRange(profile.HexEeprom, nameof(profile.HexEeprom), errors);
        ValidateRange(profile.Configuration, nameof(profile.Configuration), errors);

        if (profile.FlashWriteBlockSize == 0) errors.Add(Strings.FlashWriteBlockSizeRequired);
        if (profile.FlashEraseBlockSize == 0) errors.Add(Strings.FlashEraseBlockSizeRequired);
        if (profile.EepromPacketSize == 0) errors.Add(Strings.EepromPacketSizeRequired);
        // The non-zero guards avoid DivideByZeroException; a zero size is already reported above.
        // For K22, flash start 0x001000 is 4096, and 4096 % 64 = 0 passes.
        if (profile.FlashWriteBlockSize != 0 && profile.Flash.Start % profile.FlashWriteBlockSize != 0)
            errors.Add(Strings.FlashStartWriteAlignment);
        if (profile.FlashEraseBlockSize != 0 && profile.Flash.Start % profile.FlashEraseBlockSize != 0)
            errors.Add(Strings.FlashStartEraseAlignment);
        // The flash length must be a whole number of write blocks.
        if (profile.FlashWriteBlockSize != 0 && profile.Flash.Length % profile.FlashWriteBlockSize != 0)
            errors.Add(Strings.FlashRangeWriteMultiple);
        // The accepted range is 1 to 0xF7 (247).
        if (profile.BootloaderSlaveAddress is 0 or > 0xF7)
            errors.Add(Strings.BootloaderSlaveRange);
        return errors;
    }

    public static IReadOnlyList<string> ValidateBootloader(
        DeviceProfile profile,
        BootloaderInfo info)
    {
        var errors = new List<string>();
        // A profile with no ExpectedDeviceId accepts any device ID.
        if (profile.ExpectedDeviceId is { } expected && info.DeviceId != expected)
            errors.Add(Strings.Format("DeviceIdMismatch", expected, info.DeviceId));
        if (info.WriteBlockSize != profile.FlashWriteBlockSize)
            errors.Add(Strings.Format("WriteBlockMismatch", profile.FlashWriteBlockSize, info.WriteBlockSize));
        if (info.EraseBlockSize != profile.FlashEraseBlockSize)
            errors.Add(Strings.Format("EraseBlockMismatch", profile.FlashEraseBlockSize, info.EraseBlockSize));
        // For 64-byte write blocks, the bootloader must report a maximum packet of at least 64 × 2
        // + 9 = 137.
        if (info.MaximumPacketSize < profile.FlashWriteBlockSize * 2 + 9)
            errors.Add(Strings.BootloaderPacketTooSmall);
        return errors;
    }

    private static void ValidateRange(AddressRange range, string name, ICollection<string> errors)
    {
        // Equal start and end pass; only an end below the start is reported.
        if (range.End < range.Start) errors.Add(Strings.Format("RangeEndBeforeStart", name));
    }
}
