namespace K1W16Monitor.Modbus;

/// <summary>
/// CRC-16/MODBUS (reflected polynomial 0xA001, initial value 0xFFFF), sent low byte first.
/// </summary>
public static class Crc16
{
    /// <summary>
    /// Returns a copy of data with its CRC appended.
    /// </summary>
    public static byte[] Append(byte[] data)
    {
        ushort crc = Compute(data, data.Length);
        return [.. data, (byte)crc, (byte)(crc >> 8)];
    }

    /// <summary>
    /// True when the last two bytes of frame are the CRC of the bytes before them.
    /// </summary>
    public static bool Check(byte[] frame) =>
        frame.Length >= 3 && Compute(frame, frame.Length - 2) == (frame[^2] | (frame[^1] << 8));

    private static ushort Compute(byte[] data, int count)
    {
        ushort crc = 0xFFFF;
        for (int i = 0; i < count; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }
}
