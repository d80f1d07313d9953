/*
 * Immutable per-channel readings and a whole-device snapshot that the poller publishes. Derived
 * properties turn raw status codes and values into display text, a severity and a usable number.
 */
namespace K1W16Monitor.Device;

public sealed record ChannelState(int Channel, bool Enabled, string Name,
    int? Status, float? Value, DateTime? Updated)
{
    public string Alias { get; init; } = "";

    /// <summary>
    /// A non-empty alias overrides the name reported by the device.
    /// </summary>
    public string LabelName => Alias.Length > 0 ? Alias : Name;

    public string DisplayName =>
        !string.IsNullOrWhiteSpace(LabelName) ? LabelName : string.Format(L.T("ChannelN"), Channel);

    /// <summary>
    /// Null unless the channel is enabled and has a finite value and a status that K1W16Map does
    /// not flag as a read error, so a failed or missing reading yields no number.
    /// </summary>
    public float? ValidValue =>
        Enabled && Value is { } v && !float.IsNaN(v) && !float.IsInfinity(v) && Status is { } s && !K1W16Map.IsReadError(s)
            ? v : null;

    /// <summary>
    /// Status 0 is Normal and 1, 3, 4 and 6 are Alarm. Any other code, including 2, 5 and 7, is
    /// Warning, and a disabled channel or missing status is Unknown.
    /// </summary>
    public ChannelSeverity Severity =>
        !Enabled || Status is not { } s ? ChannelSeverity.Unknown :
        s == 0 ? ChannelSeverity.Normal :
        s is 1 or 3 or 4 or 6 ? ChannelSeverity.Alarm : ChannelSeverity.Warning;

    public string StatusText => !Enabled ? L.T("ChannelDisabled") : Status switch
    {
        0 => L.T("StatusNormal"),
        1 => L.T("StatusAlarmNack"),
        2 => L.T("StatusAlarmAck"),
        3 => L.T("StatusShutdownDelay"),
        4 => L.T("StatusShutdownNack"),
        5 => L.T("StatusShutdownAck"),
        6 => L.T("StatusReadErrorNack"),
        7 => L.T("StatusReadErrorAck"),
        null => L.T("NoData"),
        _ => L.T("StatusUnknown"),
    };
}

public enum ChannelSeverity { Unknown, Normal, Warning, Alarm }

public enum LinkStatus { Stopped, Connecting, Connected, Error }

public sealed class DeviceSnapshot
{
    public IReadOnlyList<ChannelState> Channels { get; init; } = [];

    public LinkStatus Link { get; init; }

    public ushort Sid { get; init; }

    public ushort Bid { get; init; }

    public DateTime? LastGoodRead { get; init; }

    public bool LastCycleHadErrors { get; init; }

    public TimeSpan CycleTime { get; init; }

    public string? LastError { get; init; }

    /// <summary>
    /// Sixteen disabled, nameless channels numbered 1 to 16 with no status or value.
    /// </summary>
    public static DeviceSnapshot Empty(LinkStatus link) => new()
    {
        Link = link,
        Channels = Enumerable.Range(1, 16)
            .Select(n => new ChannelState(n, false, "", null, null, null)).ToList(),
    };
}
