namespace JalmeZa.Core.Properties;

/// <summary>
/// The header's fallback button images, embedded as JalmeZa.Core.Icons.*.png.
/// </summary>
internal static class Resources
{
    internal static Image icons8_new_file_32 => Load("icons8_new_file_32.png");
    internal static Image icons8_opened_folder_32 => Load("icons8_opened_folder_32.png");
    internal static Image icons8_save_32 => Load("icons8_save_32.png");
    internal static Image icons8_info_popup_32 => Load("icons8_info_popup_32.png");
    internal static Image icons8_settings_32 => Load("icons8_settings_32.png");
    internal static Image icons8_disconnected_32 => Load("icons8_disconnected_32.png");
    internal static Image icons8_connected_32 => Load("icons8_connected_32.png");

    private static Image Load(string file)
    {
        using var stream = typeof(Resources).Assembly.GetManifestResourceStream("JalmeZa.Core.Icons." + file)
            ?? throw new FileNotFoundException("Embedded image not found: " + file);
        using var raw = Image.FromStream(stream);
        return new Bitmap(raw);
    }
}
