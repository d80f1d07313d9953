using System.Reflection;
using System.Text.Json;

namespace JalmeZa.Core;

/// <summary>
/// One firmware revision embedded in a device conf.
/// </summary>
public sealed class FirmwareVersionInfo
{
    /// <summary>Id read from the map file.</summary>
    public string Id { get; init; } = "";
    /// <summary>Display version.</summary>
    public string Version { get; init; } = "";
    /// <summary>Every SID that reports this firmware.</summary>
    public IReadOnlyList<ushort> ReportedSids { get; init; } = Array.Empty<ushort>();
    /// <summary>Canonical SID, when the map declares one.</summary>
    public ushort? CanonicalSid { get; init; }
    /// <summary>Folder(s) holding this revision; several labels may share one rev.</summary>
    public IReadOnlyList<string> Folders { get; init; } = Array.Empty<string>();
    /// <summary>Sort key, most-legacy first.</summary>
    internal IReadOnlyList<int> Order { get; init; } = Array.Empty<int>();
    /// <summary>
    /// Number of entries in the parameters array, also used to rank how complete a revision is.
    /// </summary>
    public int ParameterCount { get; init; }
    /// <summary>
    /// Board id the map declares, when it has one.
    /// </summary>
    public ushort? Bid { get; init; }
    /// <summary>
    /// The version string the map declares, when it has one.
    /// </summary>
    public string? VersionString { get; init; }

    /// <summary>
    /// How the revision is labeled; the same as its id.
    /// </summary>
    public string Label => Id;
    /// <summary>The first SID this revision reports, for display. 0 when none is known.</summary>
    public ushort Sid => ReportedSids.Count > 0 ? ReportedSids[0] : (CanonicalSid ?? 0);

    /// <summary>
    /// Raw JSON array that CreateModel turns into parameters each time a model is built.
    /// </summary>
    internal JsonElement Parameters { get; init; }

    /// <summary>Whether a log frame with this SID belongs to this revision.</summary>
    public bool MatchesSid(ushort sid) =>
        sid != 0 && (CanonicalSid == sid || ReportedSids.Contains(sid));

    /// <summary>
    /// Formats the SID as four hex digits, for example "Rev  (SID 0x00A1)".
    /// </summary>
    public override string ToString() => $"{Label}  (SID 0x{Sid:X4})";
}

/// <summary>
/// Firmware-versioned parameter maps shipped embedded in a device app, one JSON
/// per firmware revision.
///
/// A firmware revision can move, re-layout or remove any register, so the maps
/// are immutable snapshots: the device's SID tells us which one
/// to use (see <c>Resolve</c>), and the user can still pick any revision from
/// the catalog.
/// </summary>
public sealed class FirmwareMapCatalog
{
    private readonly string _deviceModel;
    private readonly IReadOnlyList<FirmwareVersionInfo> _versions;

    /// <param name="deviceModel">Model name stamped on the created configurations.</param>
    public FirmwareMapCatalog(Assembly assembly, string deviceModel, string resourceMarker = ".FirmwareMaps.")
    {
        _deviceModel = deviceModel;
        _versions = Load(assembly, resourceMarker);
    }

    public IReadOnlyList<FirmwareVersionInfo> Versions => _versions;
    /// <summary>Most complete revision of this model.</summary>
    public FirmwareVersionInfo Latest =>
        _versions.Where(v => !v.Id.Contains('['))
                 .Aggregate((best, v) => v.ParameterCount >= best.ParameterCount ? v : best);

    public FirmwareVersionInfo? ById(string id) => _versions.FirstOrDefault(v => v.Id == id);

    /// <summary>Every in-band SID any revision of this model has ever reported.</summary>
    public IEnumerable<ushort> AllKnownSids() =>
        _versions.SelectMany(v => v.ReportedSids.Concat(v.CanonicalSid is { } c ? new[] { c } : Array.Empty<ushort>()))
                 .Distinct();

    /// <summary>
    /// Firmware revision a device's SID selects. SIDs are reused across revisions
    /// and models, so the newest revision declaring the SID wins; otherwise the
    /// newest revision with a lower known SID, and failing that the most complete one.
    /// </summary>
    public FirmwareVersionInfo Resolve(ushort sid)
    {
        if (sid != 0)
        {
            // The order of these fallbacks is the order of preference. _versions is sorted
            // most-legacy first, so LastOrDefault always picks the newest match.
            return _versions.LastOrDefault(v => v.CanonicalSid == sid && v.ReportedSids.Contains(sid))
                ?? _versions.LastOrDefault(v => v.ReportedSids.Contains(sid))
                ?? _versions.LastOrDefault(v => v.CanonicalSid == sid)
                ?? _versions.LastOrDefault(v => (v.CanonicalSid.HasValue || v.ReportedSids.Count > 0) && (v.CanonicalSid ?? v.Sid) < sid)
                ?? Latest;
        }
        return Latest;
    }

    public ConfigurationModel CreateModel(ushort sid) => CreateModel(Resolve(sid).Id);

    public ConfigurationModel CreateModel(string id)
    {
        // An unknown id quietly falls back to Latest instead of failing.
        var v = ById(id) ?? Latest;
        var parameters = new List<Parameter>(v.ParameterCount);
        foreach (var p in v.Parameters.EnumerateArray())
        {
            // The dataType, category, name, address, isReadOnly and default properties are
            // required. If one is missing, GetProperty throws.
            var dataType = p.GetProperty("dataType").GetString()!;
            var param = new Parameter
            {
                Category = p.GetProperty("category").GetString()!,
                Name = p.GetProperty("name").GetString()!,
                ModbusHoldingRegisterAddress = p.GetProperty("address").GetUInt16(),
                DataType = dataType,
                IsReadOnly = p.GetProperty("isReadOnly").GetBoolean(),
                Value = ConvertDefault(p.GetProperty("default"), dataType),
            };
            if (p.TryGetProperty("maxLength", out var ml)) param.MaxLength = ml.GetInt32();
            if (p.TryGetProperty("description", out var dc) && dc.ValueKind == JsonValueKind.String)
                param.Description = dc.GetString();
            parameters.Add(param);
        }
        return new ConfigurationModel { DeviceModel = _deviceModel, Version = v.Version, Parameters = parameters };
    }

    /// <summary>
    /// Numbers are read as double and then cast, so fractional defaults are cut off. A bool accepts
    /// either true or any nonzero number. An unknown type gives null.
    /// </summary>
    private static object? ConvertDefault(JsonElement v, string dataType) => dataType switch
    {
        "bool" => v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetInt64() != 0),
        "byte" => (byte)v.GetDouble(),
        "sbyte" => (sbyte)v.GetDouble(),
        "short" => (short)v.GetDouble(),
        "ushort" => (ushort)v.GetDouble(),
        "uint" => (uint)v.GetDouble(),
        "float" => (float)v.GetDouble(),
        "string" => v.GetString() ?? "",
        _ => null,
    };

    /// <summary>
    /// Compares order keys element by element. When one key is a prefix of the other, the shorter
    /// key sorts first, so [1,2] comes before [1,2,0].
    /// </summary>
    private sealed class OrderComparer : IComparer<IReadOnlyList<int>>
    {
        public int Compare(IReadOnlyList<int>? a, IReadOnlyList<int>? b)
        {
            a ??= Array.Empty<int>();
            b ??= Array.Empty<int>();
            for (int i = 0; i < Math.Min(a.Count, b.Count); i++)
            {
                int c = a[i].CompareTo(b[i]);
                if (c != 0) return c;
            }
            return a.Count.CompareTo(b.Count);
        }
    }

    private static IReadOnlyList<FirmwareVersionInfo> Load(Assembly asm, string marker)
    {
        var list = new List<FirmwareVersionInfo>();
        // Only resources whose names contain the marker and end in .json are loaded. Other
        // resources are ignored.
        foreach (var name in asm.GetManifestResourceNames())
        {
            if (!name.Contains(marker, StringComparison.Ordinal) || !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                continue;
            using var st = asm.GetManifestResourceStream(name)!;
            // The JsonDocument is never disposed, because the Parameters element has to keep its
            // backing document alive.
            var root = JsonDocument.Parse(st).RootElement;
            var parameters = root.GetProperty("parameters");

            string display = root.GetProperty("version").GetString() ?? "";
            // Revisions on the VL line get an "L" prefix on their display version.
            if (root.TryGetProperty("line", out var line) && line.GetString() == "VL")
                display = "L" + display;

            list.Add(new FirmwareVersionInfo
            {
                Id = root.GetProperty("id").GetString() ?? "",
                Version = display,
                CanonicalSid = root.TryGetProperty("canonicalSid", out var cs) && cs.ValueKind == JsonValueKind.Number
                    ? cs.GetUInt16() : null,
                ReportedSids = root.GetProperty("reportedSids").EnumerateArray()
                                   .Select(x => x.GetUInt16()).ToList(),
                Bid = root.TryGetProperty("bid", out var bd) && bd.ValueKind == JsonValueKind.Number
                    ? bd.GetUInt16() : null,
                VersionString = root.TryGetProperty("versionString", out var vs) && vs.ValueKind == JsonValueKind.String
                    ? vs.GetString() : null,
                Folders = root.GetProperty("folders").EnumerateArray()
                              .Select(f => f.GetString() ?? "").ToList(),
                Order = root.GetProperty("order").EnumerateArray()
                            .Select(x => x.GetInt32()).ToList(),
                ParameterCount = parameters.GetArrayLength(),
                Parameters = parameters,
            });
        }
        // An assembly without maps is a startup error, because Latest and Resolve need at least
        // one revision.
        if (list.Count == 0)
            throw new InvalidOperationException($"No se encontraron mapas de firmware embebidos ({marker}*.json) en {asm.GetName().Name}.");
        // OrderBy is stable, so revisions with equal order keys keep their resource enumeration
        // order.
        return list.OrderBy(v => v.Order, new OrderComparer()).ToList();
    }
}
