/*
 * Enumerates the support levels a device can have: supported, preview, disabled or custom.
 */
namespace JalmeZa.Core.Firmware.Engine;

public enum DeviceSupport
{
    Supported,
    Preview,
    Disabled,
    Custom
}
