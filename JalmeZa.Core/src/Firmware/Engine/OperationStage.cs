/*
 * Lists the stages of a firmware operation in declaration order, from preflight through
 * programming and verifying to completion.
 */
namespace JalmeZa.Core.Firmware.Engine;

public enum OperationStage
{
    Preflight,
    Connecting,
    EnteringBootloader,
    Identifying,
    Erasing,
    ProgrammingFlash,
    ProgrammingEeprom,
    ProgrammingConfiguration,
    Verifying,
    Resetting,
    Completed
}
