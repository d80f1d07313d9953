using JalmeZa.Core.Firmware.Engine;

namespace JalmeZa.Core.Firmware;

/// <summary>
/// Domain request for flashing an Intel HEX file. No UI types and no
/// board-specific hardcoding belong here.
/// </summary>
public sealed record FirmwareUpdateRequest(
    string ImagePath,
    FirmwareLink Link,
    FirmwareUpdateTarget Target,
    bool DeviceAlreadyInBootloader);
