namespace JalmeZa.Core.Firmware.Engine;

/// <summary>
/// Reset runs only after every selected region is programmed successfully; it defaults to on, and so
/// does reading every programmed region back to verify it.
/// </summary>
public sealed record ProgrammingPlan(
    bool ProgramFlash,
    bool ProgramEeprom,
    bool ProgramConfiguration,
    bool ResetAfterSuccess = true,
    bool VerifyAfterWrite = true);
