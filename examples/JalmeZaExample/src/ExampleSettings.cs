using System.Text.Json;
using JalmeZa.Core;

namespace JalmeZaExample;

/// <summary>
/// The example's settings, a JSON file in the user's application data
/// (~/.config/JalmeZaExample/settings.json under Mono). The library's language switch saves it.
/// </summary>
public sealed class ExampleSettings : ISettingsService
{
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalmeZaExample", "settings.json");

    public string Language { get; set; } = "en";
    /// <summary>The board (or its stand-in) as Modbus TCP; never the public port 502 by default.</summary>
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 15030;
    /// <summary>Serial port for firmware updates (Modbus RTU at 38400 baud); empty updates over the TCP link.</summary>
    public string FirmwarePort { get; set; } = "";

    string ISettingsService.UserLanguage
    {
        get => Language;
        set { Language = value; Save(); }
    }

    public static ExampleSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<ExampleSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception) { } // an unreadable file gives the defaults
        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
