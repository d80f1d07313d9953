/*
 * Appends each operation event as one JSON object per line (time, event name, data) to a new
 * timestamped file under the logs directory. The line is serialized outside the lock. A semaphore
 * then lets one writer at a time write and flush, so concurrent events never interleave within a
 * line.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JalmeZa.Core.Firmware.Engine;

/// <summary>
/// Durable JSON Lines log. Events are append-only.
/// </summary>
public sealed class JsonLineOperationLog : IOperationLog, IAsyncDisposable
{
    private readonly StreamWriter _writer;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonLineOperationLog(string logsDirectory)
    {
        Directory.CreateDirectory(logsDirectory);
        FilePath = Path.Combine(
            logsDirectory,
            $"Firmware-{DateTime.Now:yyyyMMdd-HHmmss}.jsonl");
        // CreateNew throws IOException if the file exists, for example when two logs start within
        // the same second. FileShare.Read lets others read the file while it is open.
        _writer = new StreamWriter(
            File.Open(FilePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read));
    }

    public string FilePath { get; }

    public async Task WriteAsync(string eventName, object? data, CancellationToken cancellationToken)
    {
        var entry = new { Time = DateTimeOffset.Now, Event = eventName, Data = data };
        var line = JsonSerializer.Serialize(entry);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _writer.WriteLineAsync(line.AsMemory(), cancellationToken).ConfigureAwait(false);
            // Flushing after every line puts each event on disk before the call completes.
            await _writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Disposing the writer flushes it and closes the file.
        _writer.Dispose();
        _gate.Dispose();
    }
}
