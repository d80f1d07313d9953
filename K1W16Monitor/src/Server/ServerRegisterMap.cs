using K1W16Monitor.Device;

namespace K1W16Monitor.Server;

/// <summary>
/// The registers served in Server mode, built from one device snapshot; FC03 and FC04 read the
/// same table. The channel blocks of the K-1W16 itself are 250 registers apart and reach into
/// 1000..1017, so the map does not mirror device addresses but packs the polled data:
/// <list type="bullet">
/// <item>0..65, K1W16 block: 0 SID, 1 BID, then 4 registers per channel n at 2 + 4 (n - 1):
/// enabled, status, value (float, high word first).</item>
/// <item>1000..1017, monitor block: link state, seconds since the last good read, and the 16
/// values times 10 as signed integers.</item>
/// </list>
/// Values without fresh data read as NaN, 0x8000 (-32768) and statuses as 0xFFFF.
/// </summary>
public sealed class ServerRegisterMap
{
    private const int ChannelStart = 2;
    private const int K1W16End = ChannelStart + 16 * 4;
    private const int MonitorStart = 1000;
    private const int MonitorEnd = MonitorStart + 2 + 16;
    private const ushort NoStatus = 0xFFFF;
    private const ushort NoScaled = 0x8000;

    private readonly ushort[] _regs = new ushort[MonitorEnd];

    private ServerRegisterMap()
    {
    }

    /// <summary>
    /// A channel's status and value count only if updated within maxAge of now; without maxAge
    /// any read value counts.
    /// </summary>
    public static ServerRegisterMap Build(DeviceSnapshot snap, DateTime now, TimeSpan? maxAge = null)
    {
        var map = new ServerRegisterMap();
        var r = map._regs;
        r[0] = snap.Sid;
        r[1] = snap.Bid;
        r[MonitorStart] = (ushort)snap.Link;
        r[MonitorStart + 1] = snap.LastGoodRead is { } good
            ? (ushort)Math.Clamp((now - good).TotalSeconds, 0, 65535)
            : (ushort)65535;

        foreach (var c in snap.Channels)
        {
            bool fresh = maxAge is null || c.Updated is { } t && now - t <= maxAge;
            int b = ChannelStart + (c.Channel - 1) * 4;
            float value = fresh && c.ValidValue is { } v ? v : float.NaN;
            var (hi, lo) = K1W16Map.EncodeFloat(value);

            r[b] = (ushort)(c.Enabled ? 1 : 0);
            r[b + 1] = fresh && c.Enabled && c.Status is { } s ? (ushort)s : NoStatus;
            r[b + 2] = hi;
            r[b + 3] = lo;
            r[MonitorStart + 1 + c.Channel] = float.IsNaN(value)
                ? NoScaled
                : (ushort)(short)Math.Clamp(Math.Round(value * 10.0), -32767, 32767);
        }
        return map;
    }

    /// <summary>
    /// Null when any register of the range is outside the map, which the server answers with
    /// exception 2.
    /// </summary>
    public ushort[]? Read(int start, int count)
    {
        int end = start + count;
        if (!(end <= K1W16End || start >= MonitorStart && end <= MonitorEnd)) return null;
        return _regs.Skip(start).Take(count).ToArray();
    }

    /// <summary>
    /// Rows for the map dialog; an empty Type marks a section heading.
    /// </summary>
    public static IEnumerable<(string Address, string Type, string Description)> Describe()
    {
        yield return ($"0-{K1W16End - 1}", "", L.T("MapK1W16Block"));
        yield return ("0", "UINT16", L.T("MapSid"));
        yield return ("1", "UINT16", L.T("MapBid"));
        for (int ch = 1; ch <= 16; ch++)
        {
            int b = ChannelStart + (ch - 1) * 4;
            yield return ($"{b}", "UINT16", L.F("MapChEnabled", ch));
            yield return ($"{b + 1}", "UINT16", L.F("MapChStatus", ch));
            yield return ($"{b + 2}-{b + 3}", "FLOAT32", L.F("MapChValue", ch));
        }

        yield return ($"{MonitorStart}-{MonitorEnd - 1}", "", L.T("MapMonitorBlock"));
        yield return ($"{MonitorStart}", "UINT16", L.T("MapLink"));
        yield return ($"{MonitorStart + 1}", "UINT16", L.T("MapSinceGood"));
        for (int ch = 1; ch <= 16; ch++)
            yield return ($"{MonitorStart + 1 + ch}", "INT16", L.F("MapChValue10", ch));
    }
}
