namespace K1W16Monitor.Device;

/// <summary>
/// K-1W16 holding register layout (FC03):
/// <list type="bullet">
/// <item>0: SID, the firmware number; 1: BID, the board id (0x1201 for a K-1W16).</item>
/// <item>Channel n (1..16) has a block at Base(n) = 250 * n, so the last block ends at 4082:</item>
/// <item>b+0: enable switch, nonzero when the channel is in use.</item>
/// <item>b+17..b+25: the fast block read every cycle; b+17 holds the status code in its low
/// byte, b+24..b+25 the value as a float, high word first.</item>
/// <item>b+75..b+82: the channel name, two characters per register, the first in the low byte,
/// padded with 0.</item>
/// </list>
/// </summary>
public static class K1W16Map
{
    internal const ushort K1W16Bid = 0x1201;

    /// <summary>
    /// The newest firmware the monitor was checked against.
    /// </summary>
    internal const ushort LastVerifiedSid = 849;

    public static bool IsK1W16(ushort bid) => bid == K1W16Bid;

    public static bool IsVerifiedFirmware(ushort sid) => sid <= LastVerifiedSid;

    /// <summary>
    /// The SID read as a version with two decimals, 849 shows as "8.49".
    /// </summary>
    public static string FirmwareLabel(ushort sid) => $"{sid / 100}.{sid % 100:00}";

    public static ushort Base(int ch) => (ushort)(250 * ch);

    public static ushort FastStart(int ch) => (ushort)(Base(ch) + 17);

    /// <summary>
    /// Codes 6 and 7 mean the sensor could not be read (not acknowledged / acknowledged).
    /// </summary>
    public static bool IsReadError(int status) => status is 6 or 7;

    /// <summary>
    /// Two characters per register, low byte first; stops at the first 0.
    /// </summary>
    public static string DecodeString(ushort[] regs)
    {
        var sb = new System.Text.StringBuilder(regs.Length * 2);
        foreach (ushort r in regs)
        {
            if ((r & 0xFF) == 0) break;
            sb.Append((char)(r & 0xFF));
            if (r >> 8 == 0) break;
            sb.Append((char)(r >> 8));
        }
        return sb.ToString().TrimEnd();
    }

    public static float DecodeFloat(ushort hi, ushort lo) =>
        BitConverter.ToSingle(BitConverter.GetBytes((hi << 16) | lo), 0);

    public static (ushort hi, ushort lo) EncodeFloat(float value)
    {
        int bits = BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
        return ((ushort)(bits >> 16), (ushort)bits);
    }
}
