/*
 * Records named events with optional data to a log that exposes its file path.
 */
namespace JalmeZa.Core.Firmware.Engine;

public interface IOperationLog : IAsyncDisposable
{
    string FilePath { get; }
    Task WriteAsync(string eventName, object? data, CancellationToken cancellationToken);
}
