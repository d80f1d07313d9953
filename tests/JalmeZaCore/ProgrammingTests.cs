using System.Globalization;
using JalmeZa.Core.Firmware.Engine;

namespace JalmeZa.Core.Tests;

public sealed class ProgrammingTests
{
    /// <summary>
    /// Each profile test starts from this profile and changes one member with `with`, so only the
    /// rule under test can fail.
    /// </summary>
    private static readonly DeviceProfile K22 = DeviceProfiles.Pic18F46K22;

    /// <summary>
    /// Fixes the UI language so the Strings messages compared below come out the same on every
    /// machine.
    /// </summary>
    public ProgrammingTests() => CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;

    private static FirmwareImage Image(params (uint Address, byte Value)[] bytes)
        => new(bytes.Select(b => new KeyValuePair<uint, byte>(b.Address, b.Value)), "test.hex", "");

    [Fact]
    public void BuildPadsEachRegionIntoBlocksAndSkipsEmptyOnes()
    {
        // Expected from the asserts: 0x1000 and 0x1041 fall in the 64-byte flash blocks at 0x1000
        // and 0x1040. 0xF00005 is byte 5 of the one 16-byte EEPROM block, addressed from 0.
        // 0x300000 is byte 0 of the 14-byte configuration block.
        var image = Image((0x1000, 1), (0x1041, 2), (0xF00005, 3), (0x300000, 4));

        var blocks = ProgrammingPlanner.Build(image, K22, new ProgrammingPlan(true, true, true));

        Assert.Equal(
            new[] { (MemoryRegionKind.Flash, 0x1000u, 64), (MemoryRegionKind.Flash, 0x1040u, 64),
                    (MemoryRegionKind.Eeprom, 0u, 16), (MemoryRegionKind.Configuration, 0u, 14) },
            blocks.Select(b => (b.Kind, b.Address, b.Data.Length)));
        // 0x1041 is offset 1 of the block at 0x1040; the bytes around it are padded with 0xFF.
        Assert.Equal(new byte[] { 0xFF, 2, 0xFF }, blocks[1].Data.Take(3));
        Assert.Equal(3, blocks[2].Data[5]);
        // Only byte 0 of the configuration block was given; the other 13 bytes must be 0xFF.
        Assert.All(blocks[3].Data.Skip(1), value => Assert.Equal(0xFF, value));
    }

    /// <summary>
    /// 0x1000..0x1063 is 100 bytes, so the last block starts at 0x1040 and holds 0x1040..0x1063 =
    /// 36 bytes. The second case ends at uint.MaxValue, where a full 64-byte block from 0xFFFFFFC0
    /// reaches the end exactly.
    /// </summary>
    [Theory]
    [InlineData(0x1000u, 0x1063u, 0x1050u, 0x1040u, 36)]
    [InlineData(0xFFFFFF80u, 0xFFFFFFFFu, 0xFFFFFFFFu, 0xFFFFFFC0u, 64)]
    public void BuildShortensTheLastFlashBlock(uint start, uint end, uint address, uint blockAddress, int length)
    {
        var profile = K22 with { Flash = new AddressRange(start, end) };

        var block = Assert.Single(ProgrammingPlanner.Build(Image((address, 7)), profile, new ProgrammingPlan(true, false, false)));

        Assert.Equal((blockAddress, length), (block.Address, block.Data.Length));
    }

    [Fact]
    public async Task ResetForgetsTheModeSoTheRestartedBootloaderIsPutInGeneralModeAgain()
    {
        var connection = new RetryingModbusConnectionTests.FakeConnection();
        var client = new BootloaderClient(connection, 0xF7);

        // Two writes to coil 1 mean the info read after the reset sends the mode again instead of
        // treating it as already set.
        await client.ResetAsync(CancellationToken.None);
        await client.ReadInfoAsync(CancellationToken.None);

        Assert.Equal(new ushort[] { 1, 1 }, connection.Coils);
    }

    /// <summary>
    /// A configuration byte that reads 0xFF yields no block at all.
    /// </summary>
    [Fact]
    public void BuildSkipsErasedConfiguration()
        => Assert.Empty(ProgrammingPlanner.Build(Image((0x300000, 0xFF)), K22, new ProgrammingPlan(false, false, true)));

    [Fact]
    public void ValidateImageReportsOnlyAddressesOutsideWritableRegions()
    {
        // Only 0x10000 and 0x400000 are expected to be reported, in address order; the other five
        // addresses must pass.
        var image = Image((0x0000, 1), (0x1000, 1), (0x10000, 1), (0x200000, 1), (0x300001, 1), (0x400000, 1), (0xF003FF, 1));

        Assert.Equal(
            new[] { 0x10000u, 0x400000u }.Select(a => Strings.Format("HexAddressOutsideWritableRegion", a, K22.DisplayName)),
            ProgrammingPlanner.ValidateImage(image, K22));
    }

    [Fact]
    public void SummarizeGivesCountAndBoundsPerRegion()
    {
        // 0x0800 lies outside K22.Flash, so only 0x1000 and 0x1005 count. A region with no bytes
        // gives count 0 and null bounds.
        var image = Image((0x0800, 9), (0x1000, 1), (0x1005, 2), (0xF00001, 3));

        Assert.Equal(new FirmwareRegionSummary(MemoryRegionKind.Flash, 2, 0x1000, 0x1005), image.Summarize(MemoryRegionKind.Flash, K22.Flash));
        Assert.Equal(new FirmwareRegionSummary(MemoryRegionKind.Configuration, 0, null, null), image.Summarize(MemoryRegionKind.Configuration, K22.Configuration));
    }

    [Theory]
    [InlineData("k22", null)]
    [InlineData("k80", "k80")]
    [InlineData("disabledNoReason", "ProfileIsDisabled")]
    [InlineData("eepromReversed", "RangeEndBeforeStart")]
    [InlineData("writeBlockZero", "FlashWriteBlockSizeRequired")]
    [InlineData("eraseBlockZero", "FlashEraseBlockSizeRequired")]
    [InlineData("eepromPacketZero", "EepromPacketSizeRequired")]
    [InlineData("writeMisaligned", "FlashStartWriteAlignment")]
    [InlineData("eraseMisaligned", "FlashStartEraseAlignment")]
    [InlineData("lengthNotMultiple", "FlashRangeWriteMultiple")]
    [InlineData("bootSlaveZero", "BootloaderSlaveRange")]
    public void DeviceProfileValidatorReportsEachRule(string change, string? expected)
    {
        // The flash ranges keep every other rule true. 0x1010..0x1000F is 0xF000 bytes, a multiple
        // of 64, with erase block 16, so only the write alignment fails. 0x1010..0xFFFF is 0xEFF0
        // bytes with write block 16, so only the erase alignment fails. 0x1000..0x1020 is 33
        // bytes.
        var profile = change switch
        {
            "k22" => K22,
            "k80" => DeviceProfiles.Pic18F66K80,
            "disabledNoReason" => K22 with { Support = DeviceSupport.Disabled },
            "eepromReversed" => K22 with { Eeprom = new AddressRange(0x10, 0x0F) },
            "writeBlockZero" => K22 with { FlashWriteBlockSize = 0 },
            "eraseBlockZero" => K22 with { FlashEraseBlockSize = 0 },
            "eepromPacketZero" => K22 with { EepromPacketSize = 0 },
            "writeMisaligned" => K22 with { Flash = new AddressRange(0x1010, 0x1000F), FlashEraseBlockSize = 16 },
            "eraseMisaligned" => K22 with { Flash = new AddressRange(0x1010, 0xFFFF), FlashWriteBlockSize = 16 },
            "lengthNotMultiple" => K22 with { Flash = new AddressRange(0x1000, 0x1020) },
            "bootSlaveZero" => K22 with { BootloaderSlaveAddress = 0 },
            _ => throw new ArgumentException(change),
        };
        // RangeEndBeforeStart names the region; the disabled K80 profile reports its own
        // DisabledReason.
        var message = expected switch
        {
            null => null,
            "k80" => DeviceProfiles.Pic18F66K80.DisabledReason,
            "RangeEndBeforeStart" => Strings.Format(expected, "Eeprom"),
            _ => Strings.Get(expected),
        };

        // At most one message may come back, so each rule has to be checked on its own.
        Assert.Equal(message is null ? [] : new[] { message }, DeviceProfileValidator.Validate(profile));
    }

    /// <summary>
    /// With these inputs a packet size of 137 is accepted and 136 is rejected.
    /// </summary>
    [Theory]
    [InlineData(0x5444, 64, 64, 137, null)]
    [InlineData(0x1234, 64, 64, 137, "DeviceIdMismatch")]
    [InlineData(0x5444, 32, 64, 137, "WriteBlockMismatch")]
    [InlineData(0x5444, 64, 128, 137, "EraseBlockMismatch")]
    [InlineData(0x5444, 64, 64, 136, "BootloaderPacketTooSmall")]
    public void ValidateBootloaderReportsEachMismatch(int deviceId, int writeBlock, int eraseBlock, int packetSize, string? expected)
    {
        var profile = K22 with { ExpectedDeviceId = 0x5444 };
        // Argument order is version, packet size, device id, erase block, write block.
        var info = new BootloaderInfo(1, (ushort)packetSize, (ushort)deviceId, (ushort)eraseBlock, (ushort)writeBlock);
        var message = expected switch
        {
            null => null,
            "DeviceIdMismatch" => Strings.Format(expected, (ushort)0x5444, (ushort)deviceId),
            "WriteBlockMismatch" => Strings.Format(expected, (ushort)64, (ushort)writeBlock),
            "EraseBlockMismatch" => Strings.Format(expected, (ushort)64, (ushort)eraseBlock),
            _ => Strings.Get(expected),
        };

        Assert.Equal(message is null ? [] : new[] { message }, DeviceProfileValidator.ValidateBootloader(profile, info));
    }

    [Theory]
    [InlineData("serialDefault", null)]
    [InlineData("tcp", null)]
    [InlineData("readTimeoutLow", "ReadTimeoutRange")]
    [InlineData("writeTimeoutHigh", "WriteTimeoutRange")]
    [InlineData("retriesHigh", "RetriesRange")]
    [InlineData("slaveZero", "ApplicationSlaveRange")]
    [InlineData("entryDelayNegative", "BootloaderEntryTimeoutRange")]
    [InlineData("serialPortBlank", "SerialPortRequired")]
    [InlineData("baudLow", "BaudRateRange")]
    [InlineData("tcpHostBlank", "TcpHostRequired")]
    [InlineData("tcpPortHigh", "TcpPortRange")]
    public void ConnectionOptionsValidatorReportsEachRule(string change, string? expected)
    {
        var serial = new ConnectionOptions();
        // The TCP case blanks the serial port and baud rate; they must not be checked when Kind is
        // Tcp.
        var tcp = new ConnectionOptions { Kind = TransportKind.Tcp, Host = "10.0.0.5", Port = 502, SerialPortName = "", BaudRate = 0 };
        // Values such as 49 ms, 60_001 ms, 11 retries, 1199 baud and port 65_536 must each be
        // rejected.
        var options = change switch
        {
            "serialDefault" => serial,
            "tcp" => tcp,
            "readTimeoutLow" => serial with { ReadTimeoutMs = 49 },
            "writeTimeoutHigh" => serial with { WriteTimeoutMs = 60_001 },
            "retriesHigh" => serial with { Retries = 11 },
            "slaveZero" => serial with { ApplicationSlaveAddress = 0 },
            "entryDelayNegative" => serial with { BootloaderEntryDelayMs = -1 },
            "serialPortBlank" => serial with { SerialPortName = " " },
            "baudLow" => serial with { BaudRate = 1199 },
            "tcpHostBlank" => tcp with { Host = "" },
            "tcpPortHigh" => tcp with { Port = 65_536 },
            _ => throw new ArgumentException(change),
        };

        Assert.Equal(expected is null ? [] : new[] { Strings.Get(expected) }, ConnectionOptionsValidator.Validate(options));
    }
}
