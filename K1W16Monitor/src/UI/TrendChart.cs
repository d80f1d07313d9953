using K1W16Monitor.Device;
using K1W16Monitor.Logging;

namespace K1W16Monitor.UI;

/// <summary>One line on the chart.</summary>
public sealed record ChartSeries(int Channel, string Name, Color Color);

/// <summary>The numbers shown next to a line's name: latest, lowest, highest and mean reading.
/// Null where there is no honest number (nothing recorded in the loaded samples), never a zero.</summary>
public sealed record SeriesStats(float? Current, float? Min, float? Max, float? Mean)
{
    /// <summary>Peak-to-peak of the samples; undefined without a known max and min.</summary>
    public float? Range => Min is { } lo && Max is { } hi ? hi - lo : null;
    /// <summary>One pass over the samples already in memory for min/max/mean of the selected
    /// channel; <see cref="Current"/> is the latest non-NaN reading alone, never re-derived from
    /// those averages.</summary>
    public static SeriesStats Compute(IReadOnlyList<Sample> samples, int channel)
    {
        float? current = null, min = null, max = null;
        // Summed in double so long runs of floats lose less precision before the mean.
        double sum = 0; int count = 0;
        foreach (var s in samples)
        {
            // Channels are 1-based; Values is indexed from 0.
            float v = s.Values[channel - 1];
            // NaN marks a missing reading and is left out of every statistic; all-NaN input gives
            // all nulls.
            if (float.IsNaN(v)) continue;
            // Samples are taken in order, so the last non-NaN value seen is the latest.
            current = v;
            min = min is { } lo ? Math.Min(lo, v) : v;
            max = max is { } hi ? Math.Max(hi, v) : v;
            sum += v; count++;
        }
        return new(current, min, max, count == 0 ? null : (float)(sum / count));
    }
}
