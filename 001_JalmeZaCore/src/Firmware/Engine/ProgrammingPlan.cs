namespace JalmeZa.Core.Firmware.Engine;

/// <summary>
/// Reset runs only after every selected region is programmed successfully; it defaults to on.
/// </summary>
public sealed record ProgrammingPlan(
    bool ProgramFlash,
    bool ProgramEeprom,
    bool ProgramConfiguration,
    bool ResetAfterSuccess = true);
