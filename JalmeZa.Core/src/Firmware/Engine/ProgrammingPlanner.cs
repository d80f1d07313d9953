/*
 * Turns a parsed firmware image into the write blocks that a programming run sends, and lists
 * image addresses that no writable region covers. Flash and EEPROM are cut into fixed-size blocks
 * over each region, with gaps filled by the image's erased value. Configuration goes out as one
 * block covering its whole region. Flash blocks keep image addresses, while EEPROM blocks get
 * addresses relative to the start of the image's EEPROM window.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalmeZa.Core.Firmware.Engine;

public static class ProgrammingPlanner
{
    /// <summary>
    /// Image bytes inside this fixed window pass validation even though no profile region holds
    /// them.
    /// </summary>
    private static readonly AddressRange UserIdLocations = new(0x200000, 0x20000F);

    public static IReadOnlyList<string> ValidateImage(FirmwareImage image, DeviceProfile profile)
    {
        var unsupported = new List<string>();
        foreach (var address in image.Bytes.Keys)
        {
            // Addresses below the flash start are skipped as well, so only addresses at or above
            // it can be reported.
            if (address < profile.Flash.Start || UserIdLocations.Contains(address))
                continue;
            if (!profile.Flash.Contains(address) && !profile.HexEeprom.Contains(address) && !profile.Configuration.Contains(address))
                unsupported.Add(Strings.Format("HexAddressOutsideWritableRegion", address, profile.DisplayName));
        }
        return unsupported;
    }

    public static IReadOnlyList<WriteBlock> Build(FirmwareImage image, DeviceProfile profile, ProgrammingPlan plan)
    {
        var blocks = new List<WriteBlock>();
        if (plan.ProgramFlash)
            blocks.AddRange(BuildBlocks(image, profile.Flash, profile.FlashWriteBlockSize, MemoryRegionKind.Flash, 0));
        if (plan.ProgramEeprom)
            blocks.AddRange(BuildBlocks(image, profile.HexEeprom, profile.EepromPacketSize, MemoryRegionKind.Eeprom, profile.HexEeprom.Start));
        if (plan.ProgramConfiguration)
        {
            var data = Enumerable.Range(0, checked((int)profile.Configuration.Length))
                .Select(index => image.GetByteOrErased(profile.Configuration.Start + (uint)index))
                .ToArray();
            // A configuration that is 0xFF in every byte yields no block, so nothing is written
            // for it.
            if (data.Any(value => value != 0xFF))
                blocks.Add(new WriteBlock(MemoryRegionKind.Configuration, 0, data));
        }
        return blocks;
    }

    private static IEnumerable<WriteBlock> BuildBlocks(
        FirmwareImage image,
        AddressRange range,
        ushort blockSize,
        MemoryRegionKind kind,
        uint addressBias)
    {
        for (var address = range.Start; address <= range.End;)
        {
            // The last block may be short: a 0x50-byte range with block size 0x40 gives blocks of
            // 0x40 and 0x10 bytes.
            var count = (int)Math.Min(blockSize, range.End - address + 1);
            var data = new byte[count];
            var hasHexData = false;
            for (var index = 0; index < count; index++)
            {
                data[index] = image.GetByteOrErased(address + (uint)index);
                hasHexData |= image.TryGetByte(address + (uint)index, out _);
            }
            // A block that holds no image byte is dropped, while gaps inside a kept block carry
            // the erased value.
            if (hasHexData)
                yield return new WriteBlock(kind, address - addressBias, data);
            // Stopping here before adding keeps address from wrapping when the range ends near the
            // top of the uint space.
            if (range.End - address + 1 <= blockSize)
                yield break;
            address += blockSize;
        }
    }
}
