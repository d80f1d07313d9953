namespace JalmeZa.Core.Firmware;

/// <summary>
/// Transport settings required to update the application inside the board.
/// </summary>
public sealed record FirmwareLink(
    bool IsTcp,
    string SerialPort,
    int BaudRate,
    string Host,
    int TcpPort,
    byte SlaveAddress)
{
    /// <summary>
    /// Produces a one-line label for the transport only; the slave address is left out.
    /// </summary>
    public string Describe() =>
        IsTcp ? $"TCP {Host}:{TcpPort}" : $"{SerialPort}  {BaudRate} bps";
}
