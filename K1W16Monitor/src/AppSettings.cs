using System.IO.Ports;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace K1W16Monitor;

/// <summary>How remote Modbus TCP clients are served.</summary>
public enum TcpMode
{
    /// <summary>Server with a combined register map (K1W16 block + 1000..1017).</summary>
    Server,
    /// <summary>Pass-through gateway: client traffic is forwarded to the RS-485 bus.</summary>
    Gateway,
}


/// <summary>How numbers and fields are written in the CSV log.</summary>
public enum CsvFormat
{
    /// <summary>
    /// Formatting follows the current regional settings.
    /// </summary>
    Regional,

    Standard,
}

/// <summary>front-end theme; Light and Dark share the exact same layout, only the colors differ.</summary>
public enum ThemeMode
{
    System,
    Light, 
    Dark, 
}

public enum UpdateState
{
    NotInstalled,
    NoSource,
    Idle,
    Checking,
    UpToDate,
    Downloading,
    Ready,
    Error,
}

/// <summary>
/// Everything persisted between sessions, saved as JSON. One profile.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// String enum converter keeps TcpMode, CsvFormat, Parity and the like readable by name in the
    /// JSON, so reordering enum members does not silently change saved values.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Folder { get; set; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Evtenex", "K1W16Monitor");

    public static string FileName { get; set; } = "settings.json";

    public static string FilePath => Path.Combine(Folder, FileName);

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return (JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json)
                        ?? new AppSettings())
                    .Normalize();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException
                                      or NotSupportedException)
        {
            // A corrupt settings file must not keep the exe from starting. Fresh defaults, so a
            // mis-set gateway can't outlive the incident.
            AppLog.Write("Settings load failed: " + ex.Message);
            // Keep the unreadable file beside the new one for inspection; a failure here must not
            // stop startup either.
            try { File.Copy(FilePath, FilePath + ".bad", overwrite: true); }
            catch (Exception) { }
        }
        // Reached both when no file exists and after a failed load; nothing is saved until Save is
        // called.
        return new AppSettings();
    }

    /// <summary>true the first time the app runs (no settings file yet).</summary>
    public static bool IsFirstRun => !File.Exists(FilePath);

    /// <summary>The update source shipped with the build: update-source.txt next to the exe,
    /// else the built-in default.</summary>
    public static string DefaultUpdateSource
    {
        get
        {
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, "update-source.txt");
                if (File.Exists(path))
                {
                    var source = File.ReadAllText(path).Trim();
                    if (source.Length > 0) return source;
                }
            }
            catch (Exception) { }
            // Used when the text file is missing, empty or unreadable.
            return JalmeZa.Core.Updates.UpdateClient.DefaultSource("K1W16Monitor");
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        // Write to a temp file and then move it over the real one, so a crash mid-write leaves the
        // old settings intact rather than a truncated file that Load would reject.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>
    /// Deep copy through JSON, so the settings editor can change the copy without touching the live
    /// instance; JsonIgnore members are recomputed, not copied.
    /// </summary>
    public AppSettings Clone() =>
        JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(this, Json), Json)!;

    /// <summary>Settings arrive from JSON or the editor; pull everything into range.</summary>
    public AppSettings Normalize()
    {
        // Lower bound 1 keeps the poll interval from reaching zero.
        PollIntervalSeconds = Math.Clamp(PollIntervalSeconds, 1, 3600);
        // Must stay at least 1: Sample divides ticks by this span, so 0 would divide by zero.
        LogIntervalSeconds = Math.Clamp(LogIntervalSeconds, 1, 3600);
        // 0 is a legal value and means keep everything.
        RetentionDays = Math.Clamp(RetentionDays, 0, 3650);
        ResponseTimeoutMs = Math.Clamp(ResponseTimeoutMs, 50, 10000);
        InterFrameDelayMs = Math.Clamp(InterFrameDelayMs, 0, 2000);
        TcpPort = Math.Clamp(TcpPort, 1, 65_535);
        // 1..247 is the Modbus unicast range; 252 is reached only through AutoAddress, never
        // stored here.
        SlaveAddress = (byte)Math.Clamp((int)SlaveAddress, 1, 247);
        ChartWindowMinutes = Math.Clamp(ChartWindowMinutes, 5, 10080);
        // Only channels 1..16, without duplicates, in ascending order; a null list from JSON
        // becomes empty, which logs nothing.
        LoggedChannels = (LoggedChannels ?? [])
            .Where(c => c is >= 1 and <= 16).Distinct().OrderBy(c => c).ToList();
        HiddenInChart = (HiddenInChart ?? []).Where(c => c is >= 1 and <= 16).Distinct().ToList();
        // Always exactly 16 entries: missing or null entries become "", longer lists are cut, and
        // each alias is cut to MaxAliasLength, for example 40 characters become the first 32 with
        // trailing spaces removed.
        ChannelAliases = [ .. Enumerable.Range(0, 16).Select(i =>
                (ChannelAliases is not null && i < ChannelAliases.Count ? ChannelAliases[i] ?? "" : "").Trim())
            .Select(a => a.Length > MaxAliasLength ? a[..MaxAliasLength].TrimEnd() : a) ];
        // Anything other than four values, or a window narrower than 200 or shorter than 150,
        // falls back to the default centred size.
        if (WindowBounds is not { Count: 4 } || WindowBounds[2] < 200 || WindowBounds[3] < 150)
            WindowBounds = [];
        if (string.IsNullOrWhiteSpace(LogDirectory))
            LogDirectory = DefaultLogDirectory;
        if (string.IsNullOrWhiteSpace(TcpBindAddress))
            TcpBindAddress = "0.0.0.0";
        UpdateSource = (UpdateSource ?? "").Trim();
        if (UpdateSource.Length == 0) UpdateSource = DefaultUpdateSource;
        return this;
    }

    /// <summary>Max alias length: it is shown in SCADA variable names, so stay printable-simple.</summary>
    public const int MaxAliasLength = 32;

    // ---- K-1W16 bus --------------------------------------------------------
    public string PortName { get; set; } = "COM1";
    public int BaudRate { get; set; } = 9600;
    public Parity Parity { get; set; } = Parity.None;
    public StopBits StopBits { get; set; } = StopBits.One;

    /// <summary>A single K-1W16 on the bus: address it as 252 instead of SlaveAddress.</summary>
    public bool AutoAddress { get; set; } = true;
    public byte SlaveAddress { get; set; } = 1;

    /// <summary>The modem needs up to ~300 ms to turn around; 500-1000 ms is a reasonable timeout.</summary>
    public int ResponseTimeoutMs { get; set; } = 1000;
    public int InterFrameDelayMs { get; set; } = 20;

    /// <summary>A scan takes ~2.4 s on its own, so polling faster than that is pointless.</summary>
    public int PollIntervalSeconds { get; set; } = 2;

    // ---- Logging -----------------------------------------------------------
    public bool LogEnabled { get; set; } = true;
    public string LogDirectory { get; set; } = DefaultLogDirectory;
    public CsvFormat CsvFormat { get; set; }

    /// <summary>How often a sample is recorded: -LOG INTERVAL (W1..W16).</summary>
    public int LogIntervalSeconds { get; set; } = 10;

    /// <summary>Days to keep in the CSV. 0 keeps everything.</summary>
    public int RetentionDays { get; set; } = 90;

    public List<int> LoggedChannels { get; set; } = Enumerable.Range(1, 16).ToList();

    /// <summary>Local name per channel (up to 16, up to MaxAliasLength each; blank = none),
    /// shown as Channel (Alias), on the cards, 
    /// in the chart and the CSV. Position N is channel N.</summary>
    public List<string> ChannelAliases { get; set; } = [];

    /// <summary>
    /// Returns "" for channels outside 1..Count, so callers need no range check.
    /// </summary>
    public string AliasOf(int channel) =>
        channel < 1 || channel > ChannelAliases.Count ? "" : ChannelAliases[channel - 1];

    // ---- Modbus TCP --------------------------------------------------------
    public bool TcpEnabled { get; set; } = true;
    public int TcpPort { get; set; } = 502;
    public string TcpBindAddress { get; set; } = "0.0.0.0";
    public TcpMode TcpMode { get; set; } = TcpMode.Server;

    /// <summary>Gateway: clients may only read; writes are refused with SLAVE DEVICE FAILURE.</summary>
    public bool GatewayReadOnly { get; set; }

    /// <summary>Gateway: rewrite client unit ids 1..247 with AutoAddress / SlaveAddress.</summary>
    public bool GatewayForceAddress { get; set; } = true;

    // ---- Application -------------------------------------------------------
    /// <summary>"" = follow Windows, else a culture name such as "en-US".</summary>
    public string Language { get; set; } = "";

    public bool NotifyAlarms { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool StartMinimized { get; set; }

    // ---- Interface ---------------------------------------------------------
    public ThemeMode Theme { get; set; }
    public bool WindowMaximized { get; set; }

    /// <summary>[left, top, width, height]; empty means centred with the default size.</summary>
    public List<int> WindowBounds { get; set; } = [];

    public int ChartWindowMinutes { get; set; } = 720;

    /// <summary>Channels whose trend line is hidden (legend clicks).</summary>
    public List<int> HiddenInChart { get; set; } = [];

    // ---- Updates -----------------------------------------------------------
    public bool CheckUpdates { get; set; } = true;
    public bool AutoInstallUpdates { get; set; } = true;

    /// <summary>HTTPS root with the release manifest, or a folder / UNC share carrying
    /// update.json + the package next to it.</summary>
    public string UpdateSource { get; set; } = DefaultUpdateSource;

    /// <summary>
    /// Derived, not persisted; 252 is the single-device address used when AutoAddress is on.
    /// </summary>
    [JsonIgnore]
    public byte EffectiveAddress => AutoAddress ? (byte)252 : SlaveAddress;

    public static string DefaultLogDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                     "Evtenex K1W16 Monitor", "Registros");
}
