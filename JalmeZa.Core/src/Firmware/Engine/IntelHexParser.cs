/*
 * Turns Intel HEX text into a sorted map from absolute byte address to byte value, and stops at
 * the first malformed record with an IntelHexException that carries its line number. ParseFile
 * runs Parse over a file, then rewinds the same stream to hash the raw file bytes, and packs the
 * map, the full path and the digest into a FirmwareImage. Parse keeps a running base address, set
 * by type 02 and 04 records, and adds it to each later data record's 16-bit offset. Exactly one
 * EOF record must end the input, and only blank lines may follow it.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace JalmeZa.Core.Firmware.Engine;

public sealed class IntelHexException(string message, int lineNumber) : FormatException(message)
{
    /// <summary>
    /// Counted from 1, with blank lines included. For a missing EOF record it is the last line
    /// read, or 1 when the input had no lines.
    /// </summary>
    public int LineNumber { get; } = lineNumber;
}

public static class IntelHexParser
{
    public static FirmwareImage ParseFile(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = new StreamReader(stream);
        var data = Parse(reader);
        // The reader has already consumed the stream, so it must be rewound before hashing.
        // HashData reads the stream directly, so the uppercase hex digest covers every byte of the
        // file, including blank lines and any byte-order mark.
        stream.Position = 0;
        var hash = Convert.ToHexString(SHA256.HashData(stream));
        return new FirmwareImage(data, Path.GetFullPath(path), hash);
    }

    public static IReadOnlyDictionary<uint, byte> Parse(TextReader reader)
    {
        var data = new SortedDictionary<uint, byte>();
        uint upper = 0;
        var eofSeen = false;
        var lineNumber = 0;

        string? rawLine;
        while ((rawLine = reader.ReadLine()) is not null)
        {
            lineNumber++;
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (eofSeen)
            {
                throw new IntelHexException(Strings.Get("IntelHexDataAfterEof"), lineNumber);
            }

            if (!line.StartsWith(':'))
            {
                throw new IntelHexException(Strings.Get("IntelHexRecordStart"), lineNumber);
            }

            // Each byte is two hex digits after the colon, so an odd count, as in ":0", is
            // rejected here before decoding.
            if ((line.Length - 1) % 2 != 0)
            {
                throw new IntelHexException(Strings.Get("IntelHexOddLength"), lineNumber);
            }

            var bytes = Decode(line[1..], lineNumber);
            // Five bytes is the minimum: the count, two offset bytes, the type and the checksum,
            // which together make an empty record.
            if (bytes.Length < 5)
            {
                throw new IntelHexException(Strings.Get("IntelHexRecordTooShort"), lineNumber);
            }

            var length = bytes[0];
            if (bytes.Length != length + 5)
            {
                throw new IntelHexException(Strings.Get("IntelHexByteCountMismatch"), lineNumber);
            }

            // All bytes of a record, the checksum included, must add up to a multiple of 256. For
            // ":00000001FF" the sum is 0x01 + 0xFF = 0x100, which passes.
            if ((bytes.Sum(value => value) % 256) != 0)
            {
                throw new IntelHexException(Strings.Get("IntelHexChecksumMismatch"), lineNumber);
            }

            var offset = (ushort)((bytes[1] << 8) | bytes[2]);
            var type = bytes[3];
            var payload = bytes.AsSpan(4, length);
            switch (type)
            {
                case 0x00:
                    for (var i = 0; i < payload.Length; i++)
                    {
                        // Example: after ":020000040800F2" the base is 0x08000000, so offset
                        // 0x0010 at i = 3 lands at 0x08000013. A sum past the uint range makes
                        // checked throw OverflowException, not IntelHexException.
                        var address = checked(upper + offset + (uint)i);
                        // A second byte for an address that any earlier record already filled is
                        // rejected instead of overwriting it.
                        if (!data.TryAdd(address, payload[i]))
                        {
                            throw new IntelHexException(Strings.Format("IntelHexOverlap", address), lineNumber);
                        }
                    }
                    break;
                case 0x01:
                    Require(length == 0 && offset == 0, Strings.Get("IntelHexInvalidEof"), lineNumber);
                    eofSeen = true;
                    break;
                case 0x02:
                    Require(length == 2 && offset == 0, Strings.Get("IntelHexInvalidExtendedSegment"), lineNumber);
                    // A segment base is the payload value times 16, so 0x1200 gives 0x00012000. It
                    // replaces any earlier base, whether linear or segment.
                    upper = ((uint)((payload[0] << 8) | payload[1]) << 4);
                    break;
                case 0x03:
                    // Start address records, here and for type 05, are checked only for their
                    // shape; their payload is discarded and nothing is stored.
                    Require(length == 4 && offset == 0, Strings.Get("IntelHexInvalidStartSegment"), lineNumber);
                    break;
                case 0x04:
                    Require(length == 2 && offset == 0, Strings.Get("IntelHexInvalidExtendedLinear"), lineNumber);
                    // A linear base puts the payload in the upper 16 bits, so 0x0800 gives
                    // 0x08000000.
                    upper = ((uint)((payload[0] << 8) | payload[1]) << 16);
                    break;
                case 0x05:
                    Require(length == 4 && offset == 0, Strings.Get("IntelHexInvalidStartLinear"), lineNumber);
                    break;
                default:
                    throw new IntelHexException(Strings.Format("IntelHexUnsupportedRecord", type), lineNumber);
            }
        }

        if (!eofSeen)
        {
            // Math.Max keeps the reported line at 1 when the input was empty.
            throw new IntelHexException(Strings.Get("IntelHexMissingEof"), Math.Max(lineNumber, 1));
        }

        return data;
    }

    private static byte[] Decode(string hex, int lineNumber)
    {
        try
        {
            var result = new byte[hex.Length / 2];
            for (var index = 0; index < result.Length; index++)
            {
                result[index] = byte.Parse(hex.Substring(index * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }

            return result;
        }
        catch (FormatException)
        {
            // A pair such as "G1" makes byte.Parse throw, and the whole line is reported as a
            // single error.
            throw new IntelHexException(Strings.Get("IntelHexNonHexCharacters"), lineNumber);
        }
    }

    private static void Require(bool condition, string message, int lineNumber)
    {
        if (!condition)
        {
            throw new IntelHexException(message, lineNumber);
        }
    }
}
