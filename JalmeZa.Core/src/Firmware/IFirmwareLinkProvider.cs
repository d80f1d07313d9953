/*
 * Supplies a FirmwareLink to callers through a single getter method.
 */
namespace JalmeZa.Core.Firmware;

public interface IFirmwareLinkProvider
{
    FirmwareLink GetFirmwareLink();
}
