/*
 * Inclusive address span in which both Start and End belong to the range.
 */
namespace JalmeZa.Core.Firmware.Engine;

public readonly record struct AddressRange(uint Start, uint End)
{
    public uint Length => checked(End - Start + 1);

    public bool Contains(uint address) =>
        address >= Start && address <= End;

    /// <summary>
    /// Zero length is rejected, and a span ending past uint.MaxValue throws OverflowException.
    /// </summary>
    public bool Contains(uint start, uint length) =>
        length > 0 &&
        start >= Start &&
        checked(start + length - 1) <= End;
}
