namespace JalmeZa.Core.Firmware.Engine;

/// <summary>
/// Fixed values of the bootloader protocol: the serial link speed and how a running application
/// is asked to jump into its bootloader.
/// </summary>
public static class CyvidexBootConstants
{
    public static class Serial
    {
        /// <summary>Baud rate the bootloader link runs at.</summary>
        public const int StandardBaudRate = 38400;
    }

    public static class Application
    {
        /// <summary>Default slave address the entry request is sent to.</summary>
        public const byte BroadcastSlaveAddress = 0xFE;
        /// <summary>Writing BootloaderEntryValue here makes the application restart into its bootloader.</summary>
        public const ushort BootloaderEntryRegister = 0x000B;
        public const ushort BootloaderEntryValue = 0x0055;
        /// <summary>Wait after the entry request before the bootloader answers.</summary>
        public const int BootloaderEntryDelayMs = 5000;
    }
}
