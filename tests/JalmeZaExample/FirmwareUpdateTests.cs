using System.Globalization;
using System.Text.Json;
using BoardStandIn;
using JalmeZa.Core.Firmware;
using JalmeZa.Core.Firmware.Engine;

namespace JalmeZaExample.Tests;

/// <summary>
/// The programming service against the board stand-in over Modbus TCP on a free loopback port,
/// with the example's published image (SID 13 at flash 0x1020) on a board that starts at SID 12.
/// </summary>
public sealed class FirmwareUpdateTests : IDisposable
{
    /// <summary>
    /// The image sits next to the test assembly.
    /// </summary>
    private static readonly string Hex = Path.Combine(AppContext.BaseDirectory, "firmware", "board-1.3.hex");
    /// <summary>
    /// Unique per instance so parallel tests never share a log folder; Dispose removes it.
    /// </summary>
    private readonly string _logs = Path.Combine(Path.GetTempPath(), "fw-" + Guid.NewGuid().ToString("N"));

    public FirmwareUpdateTests() => CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;

    public void Dispose()
    {
        if (Directory.Exists(_logs)) Directory.Delete(_logs, true);
    }

    /// <summary>
    /// Reports synchronously, unlike Progress&lt;T&gt;, which posts to a captured context. The
    /// cancel below therefore happens at the erase report itself.
    /// </summary>
    private sealed class OnProgress(Action<OperationProgress> report) : IProgress<OperationProgress>
    {
        public void Report(OperationProgress value) => report(value);
    }

    private static Task<OperationResult> RunAsync(BoardServer server, bool enterBootloader, DeviceProfile? profile = null,
        IProgress<OperationProgress>? progress = null, CancellationToken token = default, ProgrammingPlan? plan = null)
    {
        var options = new ConnectionOptions
        {
            Kind = TransportKind.Tcp, Host = "127.0.0.1", Port = server.Port, ReadTimeoutMs = 500, Retries = 2,
            SendBootloaderEntry = enterBootloader, ApplicationSlaveAddress = 1, BootloaderEntryDelayMs = 600,
        };
        return new ProgrammingService().ExecuteAsync(options, profile ?? DeviceProfiles.Pic18F46K22, IntelHexParser.ParseFile(Hex),
            plan ?? new ProgrammingPlan(true, false, false), progress, null, token);
    }

    [Fact]
    public async Task UpdaterProgramsThePublishedImageOverTheExamplesLinkAndTheBoardComesBackWithItsSid()
    {
        using var server = new BoardServer(new Board(12), 0);
        var com = new TcpCommunicator(new ExampleSettings { Port = server.Port });
        var request = new FirmwareUpdateRequest(Hex, com.GetFirmwareLink(), new FirmwareUpdateTarget { EntryDelayMs = 600 }, false);

        var result = await FirmwareUpdater.RunAsync(request, null, CancellationToken.None, operationLog: new JsonLineOperationLog(_logs));

        Assert.True(result.Success, string.Join("; ", result.Errors.Select(e => e.Message)));
        Assert.Empty(result.Errors);
        Assert.Equal(Board.DeviceId, result.Device!.DeviceId);
        // The one log file holds a JSON object per line, each with an "Event" property.
        var events = File.ReadAllLines(Directory.GetFiles(_logs).Single()).Select(line => JsonDocument.Parse(line).RootElement.GetProperty("Event").GetString()).ToArray();
        Assert.Equal(("operation-start", "device", "operation-complete"), (events[0], events[1], events[^1]));
        Assert.Contains("verification-complete", events);
        await Task.Delay(800); // the board restarts into its application
        await com.ConnectAsync();
        Assert.Equal(((ushort)13, Board.Bid), (com.GetSID(), com.GetBID()));
        await com.DisconnectAsync();
    }

    [Fact]
    public async Task AFlashByteThatReadsBackWrongFailsVerificationAndWarnsTheDeviceMayBeBlank()
    {
        // The worn cell keeps the old SID byte 12 while 13 is written, so verification fails.
        using var server = new BoardServer(new Board(12) { WornCell = 0x1020 }, 0);

        var result = await RunAsync(server, enterBootloader: true);

        Assert.False(result.Success);
        // The codes are expected in this order.
        Assert.Equal(new[] { "verification", "device-may-be-blank" }, result.Errors.Select(e => e.Code));
        Assert.Equal(Strings.Format("VerificationFailedAtAddress", MemoryRegionKind.Flash, 0x1020u, (byte)13, (byte)12), result.Errors[0].Message);
    }

    [Fact]
    public async Task ABootloaderWithAnotherDeviceIdIsRejectedBeforeTheFlashIsErased()
    {
        var board = new Board(12);
        using var server = new BoardServer(board, 0);
        // Must be rejected before the erase, so the board keeps SID 12.
        var profile = DeviceProfiles.Pic18F46K22 with { ExpectedDeviceId = Board.DeviceId + 1 };

        var result = await RunAsync(server, enterBootloader: true, profile);

        var error = Assert.Single(result.Errors);
        Assert.Equal(("device-mismatch", Strings.Format("DeviceIdMismatch", (ushort)(Board.DeviceId + 1), Board.DeviceId)), (error.Code, error.Message));
        Assert.Equal(12, board.Sid); // the application's flash is untouched
    }

    [Fact]
    public async Task AnEepromOnlyPlanLeavesTheApplicationFlashAsItWas()
    {
        var board = new Board(12);
        using var server = new BoardServer(board, 0);

        var result = await RunAsync(server, enterBootloader: true, plan: new ProgrammingPlan(false, true, false));

        Assert.True(result.Success, string.Join("; ", result.Errors.Select(e => e.Message)));
        Assert.Equal(12, board.Sid); // not erased
    }

    [Fact]
    public async Task CancellingAfterTheEraseIsReportedAndASecondRunInTheBootloaderFinishes()
    {
        var board = new Board(12);
        using var server = new BoardServer(board, 0);
        using var cts = new CancellationTokenSource();
        var stages = new List<OperationStage>();
        var progress = new OnProgress(p =>
        {
            stages.Add(p.Stage);
            // Cancels as soon as the first erase step is reported; programming must not start.
            if (p is { Stage: OperationStage.Erasing, Completed: 1 }) cts.Cancel();
        });

        var cancelled = await RunAsync(server, enterBootloader: true, progress: progress, token: cts.Token);

        Assert.True(cancelled.Cancelled);
        Assert.Equal("cancelled-after-erase", Assert.Single(cancelled.Errors).Code);
        Assert.DoesNotContain(OperationStage.ProgrammingFlash, stages);
        Assert.Equal(0xFFFF, board.Sid); // erased

        // Sent without bootloader entry, since the board is still in its bootloader after the
        // cancelled run.
        var finished = await RunAsync(server, enterBootloader: false);

        Assert.True(finished.Success, string.Join("; ", finished.Errors.Select(e => e.Message)));
        Assert.Equal(13, board.Sid);
    }
}
