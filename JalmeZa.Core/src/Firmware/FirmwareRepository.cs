/*
 * Fetches a firmware index and firmware images from either an HTTP(S) base URL or a local
 * directory, and keeps a copy of each on disk. GetIndexAsync reads "index.json" through ReadAsync,
 * parses it and caches the raw bytes. It falls back to the cached copy when any step fails.
 * FirmwareIndex.ForDevice narrows the releases to the given Bid values. GetImageAsync fetches a
 * release's File, checks it against its Sha256 and stores it in CacheDirectory.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalmeZa.Core.Firmware;

public sealed class FirmwareRelease
{
    public string Family { get; set; } = "";
    public string Label { get; set; } = "";
    public string Version { get; set; } = "";
    public string Variant { get; set; } = "";
    /// <summary>
    /// Channel defaults to "stable", so an entry without a channel counts as stable in IsStable and
    /// ForDevice.
    /// </summary>
    public string Channel { get; set; } = "stable";
    public string Mcu { get; set; } = "";
    public ushort Bid { get; set; }
    public ushort Sid { get; set; }
    public long AppStart { get; set; }
    public long AppEnd { get; set; }
    public long Size { get; set; }
    public string File { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>ISO-8601 com fuso — exibido no fuso local.</summary>
    public string? Published { get; set; }
    public string? Built { get; set; }
    public string? Notes { get; set; }

    [JsonIgnore]
    public bool IsStable => string.Equals(Channel, "stable", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public string PublishedDate
        => DateTimeOffset.TryParse(Published, out var d) ? d.LocalDateTime.ToString("yyyy-MM-dd") : "";

    public override string ToString()
        => string.IsNullOrEmpty(PublishedDate) ? Label : $"{Label}   ({PublishedDate})";
}

public sealed class FirmwareIndex
{
    public int Schema { get; set; }
    public string? Generated { get; set; }
    public List<FirmwareRelease> Releases { get; set; } = new();

    /// <summary>Releases compatíveis com o BootID reportado pelo dispositivo.</summary>
    public IReadOnlyList<FirmwareRelease> ForDevice(IEnumerable<ushort> bids, bool includeNonStable)
    {
        // A release is kept when its Bid is in the set and it is stable or includeNonStable is
        // true. Kept releases are sorted by Sid, descending, then by the Published string compared
        // ordinally, descending. A null Published sorts after any other value with the same Sid.
        var set = new HashSet<ushort>(bids);
        return Releases
            .Where(r => set.Contains(r.Bid) && (includeNonStable || r.IsStable))
            .OrderByDescending(r => r.Sid)
            .ThenByDescending(r => r.Published, StringComparer.Ordinal)
            .ToList();
    }
}

/// <summary>Índice + imagens assinadas (SHA-256). Fonte = servidor HTTP(S) ou diretório local.</summary>
public sealed class FirmwareRepository
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    public const string DefaultBaseUrl = "https://firmware.example:9443/Firmware/";

    private readonly string _base;
    private readonly bool _isLocal;

    public string CacheDirectory { get; }

    public string BaseLocation => _base;

    public FirmwareRepository(string? baseLocation = null, string? cacheDirectory = null)
    {
        string location = baseLocation ?? Environment.GetEnvironmentVariable("EVTENEX_FIRMWARE_URL") ?? DefaultBaseUrl;
        _isLocal = !location.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !location.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        // URLs end in exactly one slash so ReadAsync can append relative paths by concatenation.
        // Local paths are kept as given and joined with Path.Combine.
        _base = _isLocal ? location : (location.TrimEnd('/') + "/");
        CacheDirectory = cacheDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Evtenex", "JalmeZa", "Firmware");
    }

    private string CachedIndexPath => Path.Combine(CacheDirectory, "index.json");

    public async Task<FirmwareIndexResult> GetIndexAsync(CancellationToken token = default)
    {
        try
        {
            byte[] data = await ReadAsync("index.json", token).ConfigureAwait(false);
            var index = Parse(data);
            Directory.CreateDirectory(CacheDirectory);
            // The cache is written only after Parse succeeds, so a download that does not parse
            // never replaces the cached index.
            await File.WriteAllBytesAsync(CachedIndexPath, data, token).ConfigureAwait(false);
            return new FirmwareIndexResult(index, false, null);
        }
        catch (Exception ex)
        {
            // Any exception lands here, including cancellation or a failed cache write. A readable
            // cached index is returned with FromCache set and the error message. Otherwise Index
            // is null.
            if (File.Exists(CachedIndexPath))
            {
                try { return new FirmwareIndexResult(Parse(await File.ReadAllBytesAsync(CachedIndexPath).ConfigureAwait(false)), true, ex.Message); }
                catch { /* cache corrompido */ }
            }
            return new FirmwareIndexResult(null, false, ex.Message);
        }
    }

    private static FirmwareIndex Parse(byte[] data)
    {
        // BOM UTF-8 quebraria o deserializador.
        ReadOnlySpan<byte> span = data;
        if (span.Length >= 3 && span[0] == 0xEF && span[1] == 0xBB && span[2] == 0xBF)
            span = span[3..];
        return JsonSerializer.Deserialize<FirmwareIndex>(span, JsonOptions)
            ?? new FirmwareIndex();
    }

    /// <summary>Baixa a imagem e confere o SHA-256 do índice antes de devolver o caminho.</summary>
    public async Task<string> GetImageAsync(FirmwareRelease release, CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(release.File) || string.IsNullOrWhiteSpace(release.Sha256))
            throw new InvalidDataException("The release has no image or checksum.");

        // The name joins Family, Label and the first 12 characters of Sha256, then replaces
        // invalid file-name characters with '_'. For example, Family "X", Label "1.2" and Sha256
        // "ab12cd34ef56..." give "X_1.2_ab12cd34ef56.hex".
        string name = $"{release.Family}_{release.Label}_{release.Sha256[..Math.Min(12, release.Sha256.Length)]}.hex";
        foreach (char c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        string local = Path.Combine(CacheDirectory, name);

        // A cached image is reused only if its bytes still hash to Sha256; otherwise it is fetched
        // again and overwritten.
        if (File.Exists(local) && HashMatches(await File.ReadAllBytesAsync(local, token).ConfigureAwait(false), release.Sha256))
            return local;

        byte[] data = await ReadAsync(release.File, token).ConfigureAwait(false);
        // The hash is checked before writing, so a mismatching download never reaches the cache.
        if (!HashMatches(data, release.Sha256))
            throw new InvalidDataException(ChromeText.Get("Fw_HashMismatch"));
        Directory.CreateDirectory(CacheDirectory);
        await File.WriteAllBytesAsync(local, data, token).ConfigureAwait(false);
        return local;
    }

    private static bool HashMatches(byte[] data, string expected)
        => string.Equals(Convert.ToHexString(SHA256.HashData(data)), expected, StringComparison.OrdinalIgnoreCase);

    private async Task<byte[]> ReadAsync(string relative, CancellationToken token)
    {
        // Paths taken from the index are rejected if they contain ".." anywhere or are rooted,
        // before either source is read.
        if (relative.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            throw new InvalidDataException("Invalid path in the firmware index.");
        if (_isLocal)
            return await File.ReadAllBytesAsync(Path.Combine(_base, relative.Replace('/', Path.DirectorySeparatorChar)), token).ConfigureAwait(false);

        // Each '/'-separated segment is escaped on its own so the separators survive. For example,
        // "images/my fw.hex" becomes "images/my%20fw.hex".
        string url = _base + string.Join("/", relative.Split('/').Select(Uri.EscapeDataString));
        using var response = await Http.GetAsync(url, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
    }
}

/// <summary>
/// Error carries the source's failure message even when Index came from the cache.
/// </summary>
public sealed record FirmwareIndexResult(FirmwareIndex? Index, bool FromCache, string? Error);
