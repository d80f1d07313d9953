/*
 * Resolves interface text by key for the calling thread's current UI culture. Get returns the
 * resource text, or the key itself when there is none. Format fills placeholders in that text, and
 * each property is a fixed-key call to Get. Nothing is cached here, so every read reflects the
 * culture current at that moment. The parser's error keys are reached only through Get and Format
 * with literal strings.
 */
using System.Globalization;
using System.Resources;

namespace JalmeZa.Core.Firmware.Engine;

/// <summary>
/// Looks up interface text in the embedded "JalmeZa.Core.Firmware.Engine.Strings" resources for the
/// current UI culture. Each property reads the resource named after itself via nameof, so renaming
/// a property also renames the key it looks up and needs a matching resource entry, or the property
/// name itself is shown.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Created once, when Strings is first used. The base name must equal the manifest name of the
    /// embedded neutral resources. Lookups fall back from a specific culture to its neutral parent
    /// and then to the neutral resources, so a missing translation shows the neutral text, not the
    /// key.
    /// </summary>
    private static readonly ResourceManager ResourceManager = new("JalmeZa.Core.Firmware.Engine.Strings", typeof(Strings).Assembly);

    /// <summary>
    /// GetString returns null only when no culture in the fallback chain has the key, and only then
    /// is the key returned, so Get("Missing") yields "Missing". An entry whose value is empty stays
    /// empty, because ?? replaces only null. Keys match case-sensitively, because IgnoreCase is
    /// left at its default.
    /// </summary>
    public static string Get(string name)
        => ResourceManager.GetString(name, CultureInfo.CurrentUICulture) ?? name;

    /// <summary>
    /// Both the lookup and the formatting of arguments use the UI culture, not CurrentCulture. The
    /// placeholder in the resource decides how a value prints: for an address of 4096, {0} gives
    /// "4096" and {0:X8} gives "00001000". A placeholder index beyond the arguments, or unbalanced
    /// braces, makes string.Format throw FormatException. A key with no entry formats its own name,
    /// which has no placeholders, so the arguments are ignored.
    /// </summary>
    public static string Format(string name, params object[] args)
        => string.Format(CultureInfo.CurrentUICulture, Get(name), args);

    /// <summary>
    /// Each property runs a lookup on every read, so text read after the UI culture changes follows
    /// the new culture. A string a caller has already stored keeps the old language until it is
    /// read again.
    /// </summary>
    public static string MainFormTitle => Get(nameof(MainFormTitle));
    public static string LanguageLabelText => Get(nameof(LanguageLabelText));
    public static string AdvancedButtonText => Get(nameof(AdvancedButtonText));
    public static string ConnectionGroupBoxText => Get(nameof(ConnectionGroupBoxText));
    public static string TransportLabelText => Get(nameof(TransportLabelText));
    public static string SerialPortLabelText => Get(nameof(SerialPortLabelText));
    public static string BaudRateLabelText => Get(nameof(BaudRateLabelText));
    public static string HostLabelText => Get(nameof(HostLabelText));
    public static string TcpPortLabelText => Get(nameof(TcpPortLabelText));
    public static string DeviceGroupBoxText => Get(nameof(DeviceGroupBoxText));
    public static string ProfileLabelText => Get(nameof(ProfileLabelText));
    public static string FirmwareGroupBoxText => Get(nameof(FirmwareGroupBoxText));
    public static string FirmwareFileLabelText => Get(nameof(FirmwareFileLabelText));
    public static string BrowseButtonText => Get(nameof(BrowseButtonText));
    public static string HashCaptionLabelText => Get(nameof(HashCaptionLabelText));
    public static string FirmwareOpenFileDialogFilter => Get(nameof(FirmwareOpenFileDialogFilter));
    public static string FirmwareOpenFileDialogTitle => Get(nameof(FirmwareOpenFileDialogTitle));
    public static string RegionsGroupBoxText => Get(nameof(RegionsGroupBoxText));
    public static string FlashCheckBoxText => Get(nameof(FlashCheckBoxText));
    public static string EepromCheckBoxText => Get(nameof(EepromCheckBoxText));
    public static string ConfigurationCheckBoxText => Get(nameof(ConfigurationCheckBoxText));
    public static string ProgressGroupBoxText => Get(nameof(ProgressGroupBoxText));
    /// <summary>
    /// Text is returned exactly as stored. If a resource value contains {0}-style placeholders, the
    /// caller must pass it through string.Format, because these properties never do.
    /// </summary>
    public static string StageReady => Get(nameof(StageReady));
    public static string ProgramButtonText => Get(nameof(ProgramButtonText));
    public static string CancelButtonText => Get(nameof(CancelButtonText));
    public static string LogGroupBoxText => Get(nameof(LogGroupBoxText));
    /// <summary>
    /// A property and a Get call with the same literal key return the same text. Only the property
    /// ties the key to a name the compiler checks.
    /// </summary>
    public static string TransportSerialRtu => Get(nameof(TransportSerialRtu));
    public static string TransportTcp => Get(nameof(TransportTcp));
    public static string LanguageEnglish => Get(nameof(LanguageEnglish));
    public static string LanguageSpanish => Get(nameof(LanguageSpanish));
    public static string NoFirmware => Get(nameof(NoFirmware));
    public static string FirmwareSummary => Get(nameof(FirmwareSummary));
    public static string FirmwareLoaded => Get(nameof(FirmwareLoaded));
    public static string InvalidFirmwareTitle => Get(nameof(InvalidFirmwareTitle));
    public static string ProfileReady => Get(nameof(ProfileReady));
    public static string ProfilePreview => Get(nameof(ProfilePreview));
    public static string ProfileDisabled => Get(nameof(ProfileDisabled));
    public static string PreviewWarning => Get(nameof(PreviewWarning));
    public static string PreviewTitle => Get(nameof(PreviewTitle));
    /// <summary>
    /// Each read checks the thread's CurrentUICulture, so the same property can return different
    /// languages on threads whose UI cultures differ.
    /// </summary>
    public static string OperationStarted => Get(nameof(OperationStarted));
    public static string CancellationPending => Get(nameof(CancellationPending));
    public static string Running => Get(nameof(Running));
    public static string SuccessResult => Get(nameof(SuccessResult));
    public static string CancelledResult => Get(nameof(CancelledResult));
    public static string SettingsSaveFailed => Get(nameof(SettingsSaveFailed));
    public static string LanguageRestart => Get(nameof(LanguageRestart));
    public static string LanguageTitle => Get(nameof(LanguageTitle));
    /// <summary>
    /// Because the key is the property name, two properties can never share one resource entry;
    /// text needed under two names needs two entries.
    /// </summary>
    public static string AdvancedFormTitle => Get(nameof(AdvancedFormTitle));
    public static string TransportTabPageText => Get(nameof(TransportTabPageText));
    public static string ReadTimeoutLabelText => Get(nameof(ReadTimeoutLabelText));
    public static string WriteTimeoutLabelText => Get(nameof(WriteTimeoutLabelText));
    public static string RetriesLabelText => Get(nameof(RetriesLabelText));
    public static string ApplicationBaudLabelText => Get(nameof(ApplicationBaudLabelText));
    public static string EnterBootloaderCheckBoxText => Get(nameof(EnterBootloaderCheckBoxText));
    public static string ApplicationSlaveLabelText => Get(nameof(ApplicationSlaveLabelText));
    public static string EntryRegisterLabelText => Get(nameof(EntryRegisterLabelText));
    public static string EntryValueLabelText => Get(nameof(EntryValueLabelText));
    public static string EntryDelayLabelText => Get(nameof(EntryDelayLabelText));
    public static string CustomTabPageText => Get(nameof(CustomTabPageText));
    public static string CustomNameLabelText => Get(nameof(CustomNameLabelText));
    public static string ExpectedDeviceIdLabelText => Get(nameof(ExpectedDeviceIdLabelText));
    public static string FlashStartLabelText => Get(nameof(FlashStartLabelText));
    public static string FlashEndLabelText => Get(nameof(FlashEndLabelText));
    public static string EepromStartLabelText => Get(nameof(EepromStartLabelText));
    public static string EepromEndLabelText => Get(nameof(EepromEndLabelText));
    public static string HexEepromStartLabelText => Get(nameof(HexEepromStartLabelText));
    public static string HexEepromEndLabelText => Get(nameof(HexEepromEndLabelText));
    public static string ConfigurationStartLabelText => Get(nameof(ConfigurationStartLabelText));
    public static string ConfigurationEndLabelText => Get(nameof(ConfigurationEndLabelText));
    public static string WriteBlockLabelText => Get(nameof(WriteBlockLabelText));
    public static string EraseBlockLabelText => Get(nameof(EraseBlockLabelText));
    public static string EepromPacketLabelText => Get(nameof(EepromPacketLabelText));
    public static string BootloaderSlaveLabelText => Get(nameof(BootloaderSlaveLabelText));
    public static string ResetCustomButtonText => Get(nameof(ResetCustomButtonText));
    public static string DiagnosticsTabPageText => Get(nameof(DiagnosticsTabPageText));
    /// <summary>
    /// The properties are static and hold no state, so they can be read before any form exists.
    /// </summary>
    public static string LogsPathLabelText => Get(nameof(LogsPathLabelText));
    public static string OpenLogsButtonText => Get(nameof(OpenLogsButtonText));
    public static string ResetSettingsButtonText => Get(nameof(ResetSettingsButtonText));
    public static string IdentifyButtonText => Get(nameof(IdentifyButtonText));
    public static string EraseButtonText => Get(nameof(EraseButtonText));
    public static string ResetDeviceButtonText => Get(nameof(ResetDeviceButtonText));
    public static string ManualRegionLabelText => Get(nameof(ManualRegionLabelText));
    public static string ManualAddressLabelText => Get(nameof(ManualAddressLabelText));
    public static string ManualCountLabelText => Get(nameof(ManualCountLabelText));
    public static string ReadButtonText => Get(nameof(ReadButtonText));
    public static string SaveButtonText => Get(nameof(SaveButtonText));
    public static string CloseButtonText => Get(nameof(CloseButtonText));
    public static string ManualRegionFlash => Get(nameof(ManualRegionFlash));
    public static string ManualRegionEeprom => Get(nameof(ManualRegionEeprom));
    public static string ManualRegionConfiguration => Get(nameof(ManualRegionConfiguration));
    public static string ValidationTitle => Get(nameof(ValidationTitle));
    public static string DeviceIdFormat => Get(nameof(DeviceIdFormat));
    public static string ResetSettingsWarning => Get(nameof(ResetSettingsWarning));
    public static string ResetSettingsTitle => Get(nameof(ResetSettingsTitle));
    public static string ResetSettingsDone => Get(nameof(ResetSettingsDone));
    public static string EraseWarning => Get(nameof(EraseWarning));
    public static string EraseTitle => Get(nameof(EraseTitle));
    public static string EraseComplete => Get(nameof(EraseComplete));
    public static string ResetComplete => Get(nameof(ResetComplete));
    public static string ManualRunning => Get(nameof(ManualRunning));
    public static string IdentifyResult => Get(nameof(IdentifyResult));
    /// <summary>
    /// Reading a property in a tight loop repeats the resource lookup each time. Reading it once
    /// into a local avoids that, but the local will not follow later culture changes.
    /// </summary>
    public static string K80DisabledReason => Get(nameof(K80DisabledReason));
    public static string ProfileIsDisabled => Get(nameof(ProfileIsDisabled));
    public static string FlashWriteBlockSizeRequired => Get(nameof(FlashWriteBlockSizeRequired));
    public static string FlashEraseBlockSizeRequired => Get(nameof(FlashEraseBlockSizeRequired));
    public static string EepromPacketSizeRequired => Get(nameof(EepromPacketSizeRequired));
    public static string FlashStartWriteAlignment => Get(nameof(FlashStartWriteAlignment));
    public static string FlashStartEraseAlignment => Get(nameof(FlashStartEraseAlignment));
    public static string FlashRangeWriteMultiple => Get(nameof(FlashRangeWriteMultiple));
    public static string BootloaderSlaveRange => Get(nameof(BootloaderSlaveRange));
    public static string BootloaderPacketTooSmall => Get(nameof(BootloaderPacketTooSmall));
    public static string ReadTimeoutRange => Get(nameof(ReadTimeoutRange));
    public static string WriteTimeoutRange => Get(nameof(WriteTimeoutRange));
    public static string RetriesRange => Get(nameof(RetriesRange));
    public static string ApplicationSlaveRange => Get(nameof(ApplicationSlaveRange));
    public static string BootloaderEntryTimeoutRange => Get(nameof(BootloaderEntryTimeoutRange));
    public static string SerialPortRequired => Get(nameof(SerialPortRequired));
    public static string BaudRateRange => Get(nameof(BaudRateRange));
    public static string TcpHostRequired => Get(nameof(TcpHostRequired));
    public static string TcpPortRange => Get(nameof(TcpPortRange));
    /// <summary>
    /// If the neutral resources cannot be found at all, GetString throws
    /// MissingManifestResourceException instead of returning null. The fallback to the key does not
    /// cover that case, so every property read throws.
    /// </summary>
    public static string PreflightValidating => Get(nameof(PreflightValidating));
    public static string AtLeastOneRegionSelected => Get(nameof(AtLeastOneRegionSelected));
    public static string HexContainsNoApplicationFlash => Get(nameof(HexContainsNoApplicationFlash));
    public static string RequestingBootloaderMode => Get(nameof(RequestingBootloaderMode));
    public static string WaitingForBootloaderMode => Get(nameof(WaitingForBootloaderMode));
    public static string Connecting => Get(nameof(Connecting));
    public static string ErasingApplicationFlash => Get(nameof(ErasingApplicationFlash));
    public static string ApplicationFlashErased => Get(nameof(ApplicationFlashErased));
    public static string ProgrammingApplicationFlash => Get(nameof(ProgrammingApplicationFlash));
    public static string ProgrammingEeprom => Get(nameof(ProgrammingEeprom));
    public static string ProgrammingConfigurationWords => Get(nameof(ProgrammingConfigurationWords));
    public static string ResettingDevice => Get(nameof(ResettingDevice));
    public static string DeviceResetRequested => Get(nameof(DeviceResetRequested));
    public static string ProgrammingVerificationCompleted => Get(nameof(ProgrammingVerificationCompleted));
    public static string CancelledAfterErase => Get(nameof(CancelledAfterErase));
    public static string DeviceMayBeBlank => Get(nameof(DeviceMayBeBlank));
    public static string VerifyingApplicationFlash => Get(nameof(VerifyingApplicationFlash));
    public static string VerifyingEeprom => Get(nameof(VerifyingEeprom));
    /// <summary>
    /// No property here has a setter, so the text can change only through the resource files or the
    /// current UI culture.
    /// </summary>
    public static string VerifyingConfigurationWords => Get(nameof(VerifyingConfigurationWords));
}
