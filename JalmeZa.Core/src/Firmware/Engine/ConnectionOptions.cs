/*
 * Holds immutable connection settings selected by Kind: serial port and baud rate, network host
 * and port, millisecond timeouts, retry count and an optional bootloader-entry step.
 */
namespace JalmeZa.Core.Firmware.Engine;

public sealed record ConnectionOptions
{
    public TransportKind Kind { get; init; } = TransportKind.Serial;
    public string SerialPortName { get; init; } = "COM1";
    public int BaudRate { get; init; } = CyvidexBootConstants.Serial.StandardBaudRate;
    public string Host { get; init; } = "192.168.1.100";
    /// <summary>
    /// 502 is the well-known Modbus TCP port.
    /// </summary>
    public int Port { get; init; } = 502;
    public int ReadTimeoutMs { get; init; } = 1000;
    public int WriteTimeoutMs { get; init; } = 1000;
    public int Retries { get; init; } = 3;
    /// <summary>
    /// False unless set; the four properties after it hold that step's slave address, register,
    /// value and delay.
    /// </summary>
    public bool SendBootloaderEntry { get; init; }
    public byte ApplicationSlaveAddress { get; init; } = CyvidexBootConstants.Application.BroadcastSlaveAddress;
    public ushort BootloaderEntryRegister { get; init; } = CyvidexBootConstants.Application.BootloaderEntryRegister;
    public ushort BootloaderEntryValue { get; init; } = CyvidexBootConstants.Application.BootloaderEntryValue;
    public int BootloaderEntryDelayMs { get; init; } = CyvidexBootConstants.Application.BootloaderEntryDelayMs;
}
