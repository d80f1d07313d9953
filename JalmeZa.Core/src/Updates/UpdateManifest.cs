namespace JalmeZa.Core.Updates;

/// <summary>
/// Contents of update.json at the update source:
/// {"version":"1.2.0","file":"K1W16Monitor-1.2.0-setup.exe","sha256":"..."}.
/// File is the installer's name relative to the source; Sha256 is its hash in hex.
/// </summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string File { get; set; } = "";
    public string Sha256 { get; set; } = "";
}
