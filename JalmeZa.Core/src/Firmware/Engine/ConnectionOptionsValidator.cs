/*
 * Checks connection settings against fixed ranges and returns every failure as a message, or an
 * empty list when all pass. Serial port and baud rate are checked only for TransportKind.Serial.
 * Host and TCP port are checked for any other kind.
 */
using System.Collections.Generic;

namespace JalmeZa.Core.Firmware.Engine;

public static class ConnectionOptionsValidator
{
    public static IReadOnlyList<string> Validate(ConnectionOptions options)
    {
        var errors = new List<string>();
        if (options.ReadTimeoutMs is < 50 or > 60_000) errors.Add(Strings.ReadTimeoutRange);
        if (options.WriteTimeoutMs is < 50 or > 60_000) errors.Add(Strings.WriteTimeoutRange);
        if (options.Retries is < 0 or > 10) errors.Add(Strings.RetriesRange);
        // Rejects 0 (the Modbus broadcast address) and 0xFF, leaving 1 to 254.
        if (options.ApplicationSlaveAddress is 0 or > 0xFE) errors.Add(Strings.ApplicationSlaveRange);
        if (options.BootloaderEntryDelayMs is < 0 or > 15_000) errors.Add(Strings.BootloaderEntryTimeoutRange);
        if (options.Kind == TransportKind.Serial)
        {
            if (string.IsNullOrWhiteSpace(options.SerialPortName)) errors.Add(Strings.SerialPortRequired);
            if (options.BaudRate is < 1200 or > 3_000_000) errors.Add(Strings.BaudRateRange);
        }
        else
        {
            // This branch covers every kind other than Serial, not just TCP.
            if (string.IsNullOrWhiteSpace(options.Host)) errors.Add(Strings.TcpHostRequired);
            if (options.Port is < 1 or > 65_535) errors.Add(Strings.TcpPortRange);
        }
        return errors;
    }
}
