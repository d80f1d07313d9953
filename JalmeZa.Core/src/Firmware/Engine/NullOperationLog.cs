/*
 * Implements IOperationLog by discarding every event, reporting an empty file path and releasing
 * nothing when disposed.
 */
namespace JalmeZa.Core.Firmware.Engine;

public sealed class NullOperationLog : IOperationLog
{
    public string FilePath => string.Empty;
    public Task WriteAsync(string eventName, object? data, CancellationToken cancellationToken) => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
