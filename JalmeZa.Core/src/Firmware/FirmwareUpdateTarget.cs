/*
 * Holds the update contract of one configurator profile: the MCU name, plus the bootloader entry
 * register, value and delay, which default to CyvidexBootConstants. It also maps the MCU name to a
 * built-in DeviceProfile.
 */
using System;
using JalmeZa.Core.Firmware.Engine;

namespace JalmeZa.Core.Firmware;

/// <summary>
/// Firmware-update contract exposed by a configurator profile.
/// </summary>
public sealed class FirmwareUpdateTarget
{
    public string DeviceName { get; init; } = "";
    public ushort[] Bids { get; init; } = Array.Empty<ushort>();
    public string Mcu { get; init; } = "PIC18F46K22";
    public ushort EntryRegister { get; init; } = CyvidexBootConstants.Application.BootloaderEntryRegister;
    public ushort EntryValue { get; init; } = CyvidexBootConstants.Application.BootloaderEntryValue;
    public int EntryDelayMs { get; init; } = CyvidexBootConstants.Application.BootloaderEntryDelayMs;
    public ushort MinimumBootloaderSid { get; init; }

    public DeviceProfile? ResolveProfile() => ProfileForMcu(Mcu);

    /// <summary>
    /// Matching trims and upper-cases the name, so " pic18f46k22 " finds K22. Null, empty, or any
    /// other name, including PIC18F66K80, yields null.
    /// </summary>
    public static DeviceProfile? ProfileForMcu(string? mcu) => (mcu ?? "").Trim().ToUpperInvariant() switch
    {
        "PIC18F46K22" => DeviceProfiles.Pic18F46K22,
        "PIC18F66K40" => DeviceProfiles.Pic18F66K40,
        _ => null,
    };
}
