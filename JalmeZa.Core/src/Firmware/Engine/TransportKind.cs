/*
 * Selects the transport a connection uses: a serial line or TCP.
 */
namespace JalmeZa.Core.Firmware.Engine;

public enum TransportKind
{
    Serial,
    Tcp
}
