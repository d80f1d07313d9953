using JalmeZa.Core.Live;

namespace JalmeZa.Core.Logic;

/// <summary>
/// What a module offers for live viewing: the signals, in the order the trends list them.
/// </summary>
public sealed class LiveDefinition
{
    public IReadOnlyList<TrendSignal> Signals { get; init; } = Array.Empty<TrendSignal>();
}
