/*
 * Connects the UI to the programming engine. CheckImage resolves the target's profile, parses the
 * HEX file and returns up to five messages. RunAsync builds connection options from the link and
 * target and a flash-only verify plan, opens a log, and runs ProgrammingService. RunAsync parses
 * the file again itself and throws where CheckImage returns messages, so callers are expected to
 * check first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalmeZa.Core;
using JalmeZa.Core.Firmware.Engine;
using JalmeZa.Core.Firmware;

namespace JalmeZa.Core.Firmware;

/// <summary>
/// Thin application-level facade over <see cref="ProgrammingService"/>.
/// It keeps UI/device concerns out of the reusable binary protocol library.
/// </summary>
public static class FirmwareUpdater
{
    /// <summary>
    /// Per-user local application data, under Evtenex/JalmeZa/FirmwareLogs.
    /// </summary>
    public static string LogsDirectory => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Evtenex", "JalmeZa", "FirmwareLogs");

    public static IReadOnlyList<string> CheckImage(string imagePath, FirmwareUpdateTarget target, out FirmwareImage? image)
    {
        image = null;
        var profile = target.ResolveProfile();
        // An unknown MCU stops the check before the file is read, leaving image null.
        if (profile is null) return new[] { string.Format(ChromeText.Get("Fw_UnknownMcu"), target.Mcu) };
        try { image = IntelHexParser.ParseFile(imagePath); }
        catch (Exception ex) when (ex is IOException or IntelHexException or UnauthorizedAccessException)
        {
            // Only file and parse failures become messages, a parse failure with the line of its
            // record; any other exception reaches the caller.
            return new[] { ex is IntelHexException hex ? string.Format(ChromeText.Get("Fw_HexLine"), hex.LineNumber, hex.Message) : ex.Message };
        }
        // At most five validation messages are returned.
        var errors = ProgrammingPlanner.ValidateImage(image, profile).Take(5).ToList();
        // Only an otherwise valid image reaches this check. It is rejected when it has no flash
        // bytes inside the profile's flash range, for example a HEX file holding only EEPROM or
        // configuration records.
        if (errors.Count == 0 && image.Summarize(MemoryRegionKind.Flash, profile.Flash).ByteCount == 0)
            errors.Add(Strings.HexContainsNoApplicationFlash);
        return errors;
    }

    public static async Task<OperationResult> RunAsync(
        FirmwareUpdateRequest request,
        IProgress<OperationProgress>? progress,
        CancellationToken token,
        Func<ConnectionOptions, IModbusConnection>? connectionFactory = null,
        IOperationLog? operationLog = null)
    {
        var profile = request.Target.ResolveProfile()
            ?? throw new InvalidOperationException(string.Format(ChromeText.Get("Fw_UnknownMcu"), request.Target.Mcu));
        // Parse and file errors propagate here as exceptions rather than messages.
        var image = IntelHexParser.ParseFile(request.ImagePath);
        var link = request.Link;
        // TCP gets 3000 ms timeouts and 5 retries. Serial gets 1000 ms and 3.
        var options = new ConnectionOptions
        {
            Kind = link.IsTcp ? TransportKind.Tcp : TransportKind.Serial,
            SerialPortName = link.SerialPort,
            BaudRate = link.BaudRate,
            Host = link.Host,
            Port = link.TcpPort,
            ReadTimeoutMs = link.IsTcp ? 3000 : 1000,
            WriteTimeoutMs = link.IsTcp ? 3000 : 1000,
            Retries = link.IsTcp ? 5 : 3,
            SendBootloaderEntry = !request.DeviceAlreadyInBootloader,
            ApplicationSlaveAddress = link.SlaveAddress,
            BootloaderEntryRegister = request.Target.EntryRegister,
            BootloaderEntryValue = request.Target.EntryValue,
            BootloaderEntryDelayMs = request.Target.EntryDelayMs,
        };
        // Only flash is written and verified; EEPROM and configuration are left untouched.
        var plan = new ProgrammingPlan(
            ProgramFlash: true, ProgramEeprom: false,
            ProgramConfiguration: false, VerifyAfterWrite: true);
        IOperationLog? log = operationLog;
        if (log is null)
        {
            // An IOException while creating the directory or file, including a name clash, falls
            // back to NullOperationLog, so programming still runs.
            try { log = new JsonLineOperationLog(LogsDirectory); }
            catch (IOException) { log = new NullOperationLog(); }
        }
        // A null connectionFactory is passed through to ProgrammingService unchanged.
        var service = new ProgrammingService(connectionFactory);
        return await service.ExecuteAsync(options, profile, image, plan, progress, log, token).ConfigureAwait(false);
    }
}
