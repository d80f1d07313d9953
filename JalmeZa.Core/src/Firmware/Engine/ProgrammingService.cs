/*
 * Runs one programming session against a device bootloader over a Modbus connection and reports
 * the outcome as an OperationResult. ExecuteAsync first validates the profile, the connection and
 * the image, then builds write blocks with ProgrammingPlanner. It can ask the running application
 * to enter the bootloader, then reconnects at the bootloader baud rate and checks the bootloader's
 * info. It erases flash and writes flash, EEPROM and configuration in that order, relocks the
 * regions, and can then verify and reset. Each step reports progress and writes to the operation
 * log, which is disposed when the run ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalmeZa.Core.Firmware.Engine;

public sealed class ProgrammingService
{
    /// <summary>
    /// Applied to the bootloader connection by GetBootloaderConnectionOptions; the entry request
    /// keeps the caller's baud rate.
    /// </summary>
    public const int BootloaderBaudRate = 38400;
    /// <summary>
    /// Creates both the short-lived entry connection and the bootloader connection; a null
    /// constructor argument selects ModbusConnectionFactory.Create.
    /// </summary>
    private readonly Func<ConnectionOptions, IModbusConnection> _connectionFactory;

    public ProgrammingService(Func<ConnectionOptions, IModbusConnection>? connectionFactory = null)
    {
        _connectionFactory = connectionFactory ?? ModbusConnectionFactory.Create;
    }

    /// <summary>
    /// Turns cancellation and every other exception from the run into a result: cancellation yields
    /// a cancelled result, and any other exception yields a classified error. Only exceptions from
    /// the final log writes or from log disposal can escape.
    /// </summary>
    public async Task<OperationResult> ExecuteAsync(
        ConnectionOptions connectionOptions,
        DeviceProfile profile,
        FirmwareImage image,
        ProgrammingPlan plan,
        IProgress<OperationProgress>? progress,
        IOperationLog? operationLog,
        CancellationToken cancellationToken)
    {
        var started = DateTimeOffset.Now;
        var errors = new List<OperationError>();
        BootloaderInfo? device = null;
        var erased = false;
        // A null log is replaced, so later calls need no null checks.
        operationLog ??= new NullOperationLog();

        try
        {
            Report(progress, OperationStage.Preflight, Strings.PreflightValidating, 0, 1);
            var preflight = DeviceProfileValidator.Validate(profile)
                .Concat(ConnectionOptionsValidator.Validate(connectionOptions))
                .Concat(ProgrammingPlanner.ValidateImage(image, profile))
                .ToArray();
            // An empty plan is reported together with any other preflight problems, not on its
            // own.
            if (!plan.ProgramFlash && !plan.ProgramEeprom && !plan.ProgramConfiguration)
                preflight = preflight.Append(Strings.AtLeastOneRegionSelected).ToArray();
            // All preflight problems are returned together, each as a "preflight" error, before
            // any connection is opened.
            if (preflight.Length > 0)
                return await RejectAsync(operationLog, Failed(started, null, preflight.Select(
                    message => new OperationError("preflight", message)))).ConfigureAwait(false);

            var blocks = ProgrammingPlanner.Build(image, profile, plan);
            // Programming flash erases the application first, so an image with no byte inside the
            // flash range is rejected here instead of leaving a blank device.
            if (plan.ProgramFlash && blocks.All(block => block.Kind != MemoryRegionKind.Flash))
                return await RejectAsync(operationLog, Failed(started, null, new[] { new OperationError("preflight", Strings.HexContainsNoApplicationFlash) })).ConfigureAwait(false);

            await operationLog.WriteAsync("operation-start", new
            {
                profile.DisplayName,
                profile.Support,
                Image = image.SourcePath,
                image.Sha256,
                plan,
                Connection = connectionOptions with { Host = connectionOptions.Host }
            }, cancellationToken).ConfigureAwait(false);

            // The bootloader connection differs from the caller's options only in baud rate.
            var bootloaderConnectionOptions = GetBootloaderConnectionOptions(connectionOptions);
            Exception? entryError = null;
            if (connectionOptions.SendBootloaderEntry)
            {
                Report(progress, OperationStage.EnteringBootloader, Strings.RequestingBootloaderMode, 0, 1);
                var outcome = await RequestBootloaderEntryAsync(
                    connectionOptions, profile.BootloaderSlaveAddress, operationLog, cancellationToken).ConfigureAwait(false);
                // The entry error is kept, not thrown, because the bootloader may still answer; it
                // is raised only if connecting to the bootloader then fails.
                entryError = outcome.Error;
                Report(progress, OperationStage.EnteringBootloader, Strings.WaitingForBootloaderMode, 1, 1);
                // The fixed wait is skipped when the bootloader already answered a probe during
                // entry.
                if (!outcome.BootloaderAnswered)
                    await Task.Delay(TimeSpan.FromMilliseconds(connectionOptions.BootloaderEntryDelayMs), cancellationToken).ConfigureAwait(false);
            }

            IModbusConnection connection;
            try
            {
                connection = await ConnectBootloaderAsync(
                    bootloaderConnectionOptions, profile.BootloaderSlaveAddress, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (entryError is not null && ex is TimeoutException or IOException)
            {
                // When entry failed and the bootloader connect then fails with a timeout or I/O
                // error, the entry error is thrown as the more direct cause; without an entry
                // error, the connect failure propagates unchanged.
                throw entryError;
            }

            // The connection is disposed on every exit from this block, including the early
            // device-mismatch return.
            await using (connection)
            {
                var client = new BootloaderClient(connection, profile.BootloaderSlaveAddress);
                Report(progress, OperationStage.Connecting, Strings.Connecting, 0, 1);
                // Reads the bootloader info again on the connection that ConnectBootloaderAsync
                // already probed; device keeps the result so that failure results can name the
                // device that was reached.
                device = await client.ReadInfoAsync(cancellationToken).ConfigureAwait(false);
                var compatibilityErrors = DeviceProfileValidator.ValidateBootloader(profile, device);
                // A mismatch returns before anything is erased or written.
                if (compatibilityErrors.Count > 0)
                {
                    return await RejectAsync(operationLog, Failed(
                        started,
                        device,
                        compatibilityErrors.Select(message => new OperationError("device-mismatch", message)))).ConfigureAwait(false);
                }
                await operationLog.WriteAsync("device", device, cancellationToken).ConfigureAwait(false);

                // Only a plan that programs the application flash erases it first.
                if (plan.ProgramFlash)
                {
                    Report(progress, OperationStage.Erasing, Strings.ErasingApplicationFlash, 0, 1);
                    await client.EraseFlashAsync(TimeSpan.FromMilliseconds(1800), cancellationToken).ConfigureAwait(false);
                    // From here on, a failure or cancellation adds a warning that the device may
                    // no longer hold an application.
                    erased = true;
                    Report(progress, OperationStage.Erasing, Strings.ApplicationFlashErased, 1, 1);
                }

                // Regions are written in the fixed order flash, EEPROM, configuration; a region
                // with no blocks is skipped without being unlocked.
                await ProgramBlocksAsync(client, blocks, MemoryRegionKind.Flash, OperationStage.ProgrammingFlash,
                    Strings.ProgrammingApplicationFlash, progress, operationLog, cancellationToken).ConfigureAwait(false);
                await ProgramBlocksAsync(client, blocks, MemoryRegionKind.Eeprom, OperationStage.ProgrammingEeprom,
                    Strings.ProgrammingEeprom, progress, operationLog, cancellationToken).ConfigureAwait(false);
                await ProgramBlocksAsync(client, blocks, MemoryRegionKind.Configuration, OperationStage.ProgrammingConfiguration,
                    Strings.ProgrammingConfigurationWords, progress, operationLog, cancellationToken).ConfigureAwait(false);
                // Sends lock requests for all three regions, including any that were never
                // unlocked, and does so before verification starts.
                await RelockAsync(client, cancellationToken).ConfigureAwait(false);

                if (plan.VerifyAfterWrite)
                    await VerifyAsync(client, profile, image, plan, progress, operationLog, cancellationToken).ConfigureAwait(false);
                if (plan.ResetAfterSuccess)
                {
                    Report(progress, OperationStage.Resetting, Strings.ResettingDevice, 0, 1);
                    try
                    {
                        await client.ResetAsync(cancellationToken).ConfigureAwait(false);
                        Report(progress, OperationStage.Resetting, Strings.DeviceResetRequested, 1, 1);
                    }
                    catch (Exception ex) when (ex is TimeoutException or IOException)
                    {
                        // A reset that fails with a timeout or I/O error does not fail the run: it
                        // adds a "reset-unconfirmed" error, and the result still reports success.
                        errors.Add(new OperationError("reset-unconfirmed", Strings.Get("ResetNotConfirmed"), ex));
                        await operationLog.WriteAsync("reset-unconfirmed", new { ex.Message }, cancellationToken).ConfigureAwait(false);
                        Report(progress, OperationStage.Resetting, Strings.Get("ResetNotConfirmed"), 1, 1);
                    }
                }

                Report(progress, OperationStage.Completed, Strings.ProgrammingVerificationCompleted, 1, 1);
                // The first two flags mark success and cancellation; errors may already hold a
                // reset-unconfirmed entry.
                var success = new OperationResult(true, false, started, DateTimeOffset.Now, device, errors);
                // The closing log writes use CancellationToken.None, so the outcome is recorded
                // even after the token has fired.
                await operationLog.WriteAsync("operation-complete", success, CancellationToken.None).ConfigureAwait(false);
                return success;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from any step, including the entry delay, ends here and gives a
            // cancelled result instead of a failed one.
            if (erased)
                errors.Add(new OperationError("cancelled-after-erase", Strings.CancelledAfterErase));
            var cancelled = new OperationResult(false, true, started, DateTimeOffset.Now, device, errors);
            await operationLog.WriteAsync("operation-cancelled", cancelled, CancellationToken.None).ConfigureAwait(false);
            return cancelled;
        }
        catch (Exception ex)
        {
            // Any other exception becomes one classified error, followed by a
            // "device-may-be-blank" warning when flash had already been erased.
            errors.Add(new OperationError(Classify(ex), ex.Message, ex));
            if (erased)
                errors.Add(new OperationError("device-may-be-blank", Strings.DeviceMayBeBlank));
            var failure = new OperationResult(false, false, started, DateTimeOffset.Now, device, errors);
            await operationLog.WriteAsync("operation-failed", new { ex.Message, Detail = ex.ToString() }, CancellationToken.None).ConfigureAwait(false);
            return failure;
        }
        finally
        {
            // This runs on every exit, including the early rejections, so the log is disposed
            // whenever ExecuteAsync ends.
            await operationLog.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes every block of one region kind in list order, unlocking that region once beforehand
    /// and leaving it unlocked for RelockAsync. Progress is reported before each write with the
    /// block address, and after it as blocks done out of the region's total, for example 3 of 8
    /// after the third block.
    /// </summary>
    private static async Task ProgramBlocksAsync(
        BootloaderClient client,
        IReadOnlyList<WriteBlock> blocks,
        MemoryRegionKind kind,
        OperationStage stage,
        string message,
        IProgress<OperationProgress>? progress,
        IOperationLog log,
        CancellationToken cancellationToken)
    {
        var selected = blocks.Where(block => block.Kind == kind).ToArray();
        if (selected.Length == 0) return;
        switch (kind)
        {
            case MemoryRegionKind.Flash:
                await client.UnlockFlashAsync(true, cancellationToken).ConfigureAwait(false);
                break;
            case MemoryRegionKind.Eeprom:
                await client.UnlockEepromAsync(true, cancellationToken).ConfigureAwait(false);
                break;
            case MemoryRegionKind.Configuration:
                await client.UnlockConfigurationAsync(true, cancellationToken).ConfigureAwait(false);
                break;
        }

        for (var index = 0; index < selected.Length; index++)
        {
            // Cancellation is checked once per block, before that block's write starts.
            cancellationToken.ThrowIfCancellationRequested();
            Report(progress, stage, $"{message} 0x{selected[index].Address:X6}", index, selected.Length);
            switch (kind)
            {
                case MemoryRegionKind.Flash:
                    await client.WriteFlashAsync(selected[index].Address, selected[index].Data, cancellationToken).ConfigureAwait(false);
                    break;
                case MemoryRegionKind.Eeprom:
                    await client.WriteEepromAsync(selected[index].Address, selected[index].Data, cancellationToken).ConfigureAwait(false);
                    break;
                case MemoryRegionKind.Configuration:
                    // Configuration writes carry no address; the block's address of 0 only appears
                    // in the log and the progress text.
                    await client.WriteConfigurationAsync(selected[index].Data, cancellationToken).ConfigureAwait(false);
                    break;
            }
            await log.WriteAsync("block-written", new { kind, selected[index].Address, selected[index].Data.Length }, cancellationToken).ConfigureAwait(false);
            Report(progress, stage, message, index + 1, selected.Length);
        }
    }

    /// <summary>
    /// Reads back the whole of each selected region, not only the written blocks, and compares
    /// every byte with the image, using the erased value where the image has none. The first
    /// mismatch throws InvalidDataException. Progress runs over the summed region lengths: for
    /// example, 0x8000 flash bytes plus 0x100 EEPROM bytes give a total of 33024.
    /// </summary>
    private static async Task VerifyAsync(
        BootloaderClient client,
        DeviceProfile profile,
        FirmwareImage image,
        ProgrammingPlan plan,
        IProgress<OperationProgress>? progress,
        IOperationLog log,
        CancellationToken cancellationToken)
    {
        long total = 0;
        if (plan.ProgramFlash) total += profile.Flash.Length;
        // The EEPROM total uses the device EEPROM range, which is the same range the read loop
        // below walks.
        if (plan.ProgramEeprom) total += profile.Eeprom.Length;
        if (plan.ProgramConfiguration) total += profile.Configuration.Length;
        long completed = 0;

        if (plan.ProgramFlash)
        {
            for (var address = profile.Flash.Start; address <= profile.Flash.End;)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var count = (int)Math.Min(profile.FlashWriteBlockSize, profile.Flash.End - address + 1);
                var actual = await client.ReadFlashAsync(address, count, cancellationToken).ConfigureAwait(false);
                // The lambda reads address only when it is called, so Compare must finish before
                // address advances on the next line.
                Compare(actual, index => image.GetByteOrErased(address + (uint)index), MemoryRegionKind.Flash, address);
                address += (uint)count;
                completed += count;
                // The checked casts throw OverflowException if the byte counts exceed the int
                // range, and the run then fails.
                Report(progress, OperationStage.Verifying, Strings.VerifyingApplicationFlash, checked((int)completed), checked((int)total));
            }
        }

        if (plan.ProgramEeprom)
        {
            for (var eepromAddress = profile.Eeprom.Start; eepromAddress <= profile.Eeprom.End;)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // EEPROM is read in EepromPacketSize chunks at device addresses, and the last
                // chunk may be shorter.
                var count = (int)Math.Min(profile.EepromPacketSize, profile.Eeprom.End - eepromAddress + 1);
                var actual = await client.ReadEepromAsync(eepromAddress, count, cancellationToken).ConfigureAwait(false);
                // Expected bytes come from the image EEPROM window start plus the device address:
                // device byte 0x10 is compared with the image byte at window start + 0x10.
                Compare(
                    actual,
                    index => image.GetByteOrErased(profile.HexEeprom.Start + eepromAddress + (uint)index),
                    MemoryRegionKind.Eeprom,
                    eepromAddress);
                eepromAddress += (uint)count;
                completed += count;
                Report(progress, OperationStage.Verifying, Strings.VerifyingEeprom, checked((int)completed), checked((int)total));
            }
        }

        if (plan.ProgramConfiguration)
        {
            var count = checked((int)profile.Configuration.Length);
            // Configuration is read in one request over the whole region, matching the single
            // block that Build makes.
            var actual = await client.ReadConfigurationAsync(count, cancellationToken).ConfigureAwait(false);
            Compare(
                actual,
                index => image.GetByteOrErased(profile.Configuration.Start + (uint)index),
                MemoryRegionKind.Configuration,
                profile.Configuration.Start);
            completed += count;
            Report(progress, OperationStage.Verifying, Strings.VerifyingConfigurationWords, checked((int)completed), checked((int)total));
        }
        await log.WriteAsync("verification-complete", new { Completed = completed }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Compares only as many bytes as the device returned. The reported address is baseAddress plus
    /// the index of the first differing byte, and Classify maps the exception to "verification".
    /// </summary>
    private static void Compare(byte[] actual, Func<int, byte> expected, MemoryRegionKind kind, uint baseAddress)
    {
        for (var index = 0; index < actual.Length; index++)
        {
            var expectedValue = expected(index);
            if (actual[index] != expectedValue)
            {
                throw new InvalidDataException(Strings.Format(
                    "VerificationFailedAtAddress", kind, baseAddress + (uint)index, expectedValue, actual[index]));
            }
        }
    }

    /// <summary>
    /// Sends a lock request for each region in flash, EEPROM, configuration order, whichever
    /// regions were written; any failure here propagates and fails the run.
    /// </summary>
    private static async Task RelockAsync(BootloaderClient client, CancellationToken cancellationToken)
    {
        await client.UnlockFlashAsync(false, cancellationToken).ConfigureAwait(false);
        await client.UnlockEepromAsync(false, cancellationToken).ConfigureAwait(false);
        await client.UnlockConfigurationAsync(false, cancellationToken).ConfigureAwait(false);
    }

    private static ConnectionOptions GetBootloaderConnectionOptions(ConnectionOptions connectionOptions)
    {
        // The serial bootloader operates at 38400 baud.
        return connectionOptions with { BaudRate = BootloaderBaudRate };
    }

    /// <summary>
    /// BootloaderAnswered is true only when a probe during entry reached the bootloader, which lets
    /// ExecuteAsync skip its wait; Error holds the last transport error when all attempts failed.
    /// </summary>
    private readonly record struct EntryOutcome(bool BootloaderAnswered, Exception? Error);

    /// <summary>
    /// Asks the application to switch to the bootloader by writing the entry value to the entry
    /// register at the application's slave address. TCP gets three attempts, and after each failed
    /// one it probes for a bootloader that is already running. Serial transports get one attempt,
    /// whose timeout or I/O error is thrown. When all TCP attempts fail, the last error is returned
    /// instead of thrown.
    /// </summary>
    private async Task<EntryOutcome> RequestBootloaderEntryAsync(
        ConnectionOptions connectionOptions,
        byte bootloaderSlaveAddress,
        IOperationLog operationLog,
        CancellationToken cancellationToken)
    {
        var tcp = connectionOptions.Kind == TransportKind.Tcp;
        var attempts = tcp ? 3 : 1;
        // Retries is set to zero for the entry connection, and the loop below supplies the
        // attempts instead.
        var entryOptions = connectionOptions with { Retries = 0 };
        Exception? last = null;
        var entryConnection = _connectionFactory(entryOptions);
        try
        {
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    await entryConnection.ConnectAsync(cancellationToken).ConfigureAwait(false);
                    await entryConnection.WriteSingleRegisterAsync(
                        connectionOptions.ApplicationSlaveAddress,
                        connectionOptions.BootloaderEntryRegister,
                        connectionOptions.BootloaderEntryValue,
                        cancellationToken).ConfigureAwait(false);
                    // A successful entry write returns without probing, so ExecuteAsync then waits
                    // BootloaderEntryDelayMs before connecting.
                    return new EntryOutcome(BootloaderAnswered: false, Error: null);
                }
                catch (Exception ex) when (ex is TimeoutException or IOException)
                {
                    last = ex;
                    // Logged with CancellationToken.None, so the failed attempt is recorded even
                    // if cancellation is pending.
                    await operationLog.WriteAsync("bootloader-entry-failed", new
                    {
                        Attempt = attempt,
                        ex.Message,
                        connectionOptions.ApplicationSlaveAddress,
                        connectionOptions.BootloaderEntryRegister,
                        connectionOptions.BootloaderEntryValue
                    }, CancellationToken.None).ConfigureAwait(false);
                    // For RTU this exception means the entry request itself timed out, which is
                    // a genuine failure: never probe. For TCP the bootloader may already be
                    // running and can be probed.
                    if (!tcp)
                        throw;
                }

                // The entry may have succeeded while its own acknowledgement timed out.
                try
                {
                    // The probe waits 500 ms, then reads bootloader info on the same connection
                    // using the bootloader's slave address.
                    await Task.Delay(500, cancellationToken).ConfigureAwait(false);
                    await new BootloaderClient(entryConnection, bootloaderSlaveAddress).ReadInfoAsync(cancellationToken).ConfigureAwait(false);
                    await operationLog.WriteAsync(
                        "bootloader-already-active", new { Attempt = attempt }, CancellationToken.None).ConfigureAwait(false);
                    return new EntryOutcome(BootloaderAnswered: true, Error: null);
                }
                catch (Exception ex) when (ex is TimeoutException or IOException)
                {
                    // Not there yet; retry the entry request.
                }
            }
            // Reached only for TCP, after all three attempts and their probes have failed.
            return new EntryOutcome(BootloaderAnswered: false, last);
        }
        finally
        {
            // The entry connection is a short-lived control channel, so the transport must
            // always be released.
            await entryConnection.DisposeAsync();
        }
    }

    /// <summary>
    /// Opens a connection and confirms that a bootloader answers before returning it. The caller
    /// then owns the returned connection and disposes it; on any failure here the connection is
    /// disposed and the exception rethrown.
    /// </summary>
    private async Task<IModbusConnection> ConnectBootloaderAsync(
        ConnectionOptions connectionOptions,
        byte slaveAddress,
        CancellationToken cancellationToken)
    {
        var connection = _connectionFactory(connectionOptions);
        try
        {
            await connection.ConnectAsync(cancellationToken).ConfigureAwait(false);
            var client = new BootloaderClient(connection, slaveAddress);
            await client.ReadInfoAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Builds a result that is neither successful nor cancelled, with the current time as its end.
    /// </summary>
    private static OperationResult Failed(DateTimeOffset started, BootloaderInfo? device, IEnumerable<OperationError> errors)
        => new(false, false, started, DateTimeOffset.Now, device, errors.ToArray());

    /// <summary>
    /// Logs the rejection with CancellationToken.None, so it is recorded even if cancellation was
    /// requested.
    /// </summary>
    private static async Task<OperationResult> RejectAsync(IOperationLog log, OperationResult result)
    {
        await log.WriteAsync("operation-rejected", result, CancellationToken.None).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Arms are tried from top to bottom, so a ModbusException carrying an exception code becomes
    /// "device-exception" and one without a code becomes "protocol"; an exception matching no arm,
    /// such as OverflowException from the checked casts, becomes "operation-failed".
    /// </summary>
    private static string Classify(Exception exception) => exception switch
    {
        TimeoutException => "timeout",
        ModbusException { ExceptionCode: not null } => "device-exception",
        ModbusException => "protocol",
        InvalidDataException => "verification",
        IOException => "transport",
        ArgumentException => "validation",
        _ => "operation-failed"
    };

    /// <summary>
    /// Progress is optional; with no reporter the call does nothing.
    /// </summary>
    private static void Report(IProgress<OperationProgress>? progress, OperationStage stage, string message, int completed, int total)
    {
        progress?.Report(new OperationProgress(stage, message, completed, total));
    }
}
