namespace K1W16Monitor.Logging;

/// <summary>One recorded row: the time and the readings of channels 1..16 (Values[n - 1]);
/// NaN marks a channel with no reading.</summary>
public sealed record Sample(DateTime Time, float[] Values);
