/*
 * Describes a form that lists its supported device types and versions, receives communicator,
 * settings and UI services, and can close.
 */
namespace JalmeZa.Core;

public interface IConfigurationForm
{
    ushort[] SupportedDeviceTypes { get; }

    ushort[] SupportedVersions { get; }

    void SetCommunicator(
        IModbusCommunicator communicator,
        ISettingsService settingsService,
        IKUIService uiService);

    event EventHandler LanguageChanged;
    void Close();
}
