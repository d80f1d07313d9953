using System.Globalization;
using System.Security.Cryptography;
using JalmeZa.Core.Firmware.Engine;

namespace JalmeZa.Core.Tests;

public sealed class IntelHexParserTests
{
    public IntelHexParserTests() => CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;

    [Fact]
    public void ParseFileReadsLinearAddressedDataAndHashesTheFile()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path,
                ":020000040001F9\r\n:02001000AABB89\r\n\r\n:020000040000FA\r\n  :0100000011EE  \r\n:0400000500000100F6\r\n:00000001FF\r\n\r\n");

            var image = IntelHexParser.ParseFile(path);

            Assert.Equal(new Dictionary<uint, byte> { [0x0000] = 0x11, [0x10010] = 0xAA, [0x10011] = 0xBB }, image.Bytes);
            Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), image.Sha256);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ExtendedSegmentBaseCarriesPast64KiB()
    {
        var data = IntelHexParser.Parse(new StringReader(":020000021000EC\n:02FFFF002233AB\n:00000001FF"));

        Assert.Equal(new uint[] { 0x1FFFF, 0x20000 }, data.Keys);
    }

    [Theory]
    [InlineData(":0100000011EE\n:0100010011EE\n:00000001FF", 2, "IntelHexChecksumMismatch", -1)]
    [InlineData("0100000011EE", 1, "IntelHexRecordStart", -1)]
    [InlineData(":0100000011E", 1, "IntelHexOddLength", -1)]
    [InlineData(":00000001", 1, "IntelHexRecordTooShort", -1)]
    [InlineData(":0200000011ED", 1, "IntelHexByteCountMismatch", -1)]
    [InlineData(":01000000GGEE", 1, "IntelHexNonHexCharacters", -1)]
    [InlineData(":0100000011EE\n:0100000011EE", 2, "IntelHexOverlap", 0)]
    [InlineData(":0100000100FE", 1, "IntelHexInvalidEof", -1)]
    [InlineData(":0100000401FA", 1, "IntelHexInvalidExtendedLinear", -1)]
    [InlineData(":00000006FA", 1, "IntelHexUnsupportedRecord", 6)]
    [InlineData(":00000001FF\n\n:0100000011EE", 3, "IntelHexDataAfterEof", -1)]
    [InlineData(":0100000011EE\n", 1, "IntelHexMissingEof", -1)]
    [InlineData("", 1, "IntelHexMissingEof", -1)]
    public void ParseRejectsBadRecordsWithTheirLine(string text, int line, string key, int arg)
    {
        var error = Assert.Throws<IntelHexException>(() => IntelHexParser.Parse(new StringReader(text)));

        Assert.Equal(line, error.LineNumber);
        Assert.Equal(arg < 0 ? Strings.Get(key) : Strings.Format(key, arg), error.Message);
    }
}
