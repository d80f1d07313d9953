/*
 * Builds a Modbus connection for the configured transport and wraps it so that register and coil
 * calls are retried after I/O or timeout failures. The factory picks serial RTU or TCP from the
 * options and always returns the retrying wrapper. The base retry delay is 300 ms for TCP and 100
 * ms for serial. Connect, disconnect and input reset pass straight through without any retry.
 */
namespace JalmeZa.Core.Firmware.Engine;

public sealed class ModbusException(string message, byte? exceptionCode = null, Exception? innerException = null)
    : IOException(message, innerException)
{
    /// <summary>
    /// Null unless the creator supplies a code; the retry wrapper's final failure never sets one.
    /// </summary>
    public byte? ExceptionCode { get; } = exceptionCode;
}

public static class ModbusConnectionFactory
{
    public static IModbusConnection Create(ConnectionOptions options)
    {
        IModbusConnection transport = options.Kind switch
        {
            TransportKind.Serial => new SerialRtuModbusConnection(options),
            TransportKind.Tcp => new TcpModbusConnection(options),
            _ => throw new ArgumentOutOfRangeException(nameof(options))
        };

        return new RetryingModbusConnection(
            transport,
            options.Retries,
            options.Kind == TransportKind.Tcp ? 300 : 100);
    }
}

public sealed class RetryingModbusConnection(IModbusConnection inner, int retries, int retryDelayMs = 100) : IModbusConnection
{
    public bool IsConnected => inner.IsConnected;
    public Task ConnectAsync(CancellationToken cancellationToken) => inner.ConnectAsync(cancellationToken);
    public Task DisconnectAsync(CancellationToken cancellationToken) => inner.DisconnectAsync(cancellationToken);
    public Task ResetInputAsync(CancellationToken cancellationToken) => inner.ResetInputAsync(cancellationToken);

    public Task<ushort[]> ReadHoldingRegistersAsync(byte slave, ushort address, ushort count, CancellationToken cancellationToken)
        => ExecuteAsync(token => inner.ReadHoldingRegistersAsync(slave, address, count, token), cancellationToken);

    public Task WriteSingleCoilAsync(byte slave, ushort address, bool value, CancellationToken cancellationToken)
        => ExecuteAsync(async token =>
        {
            await inner.WriteSingleCoilAsync(slave, address, value, token).ConfigureAwait(false);
            return true;
        }, cancellationToken);

    public Task WriteSingleRegisterAsync(byte slave, ushort address, ushort value, CancellationToken cancellationToken)
        => ExecuteAsync(async token =>
        {
            await inner.WriteSingleRegisterAsync(slave, address, value, token).ConfigureAwait(false);
            return true;
        }, cancellationToken);

    public Task WriteMultipleRegistersAsync(byte slave, ushort address, ReadOnlyMemory<ushort> values, CancellationToken cancellationToken)
        => ExecuteAsync(async token =>
        {
            await inner.WriteMultipleRegistersAsync(slave, address, values, token).ConfigureAwait(false);
            return true;
        }, cancellationToken);

    public async ValueTask DisposeAsync()
        => await inner.DisposeAsync().ConfigureAwait(false);

    private async Task<T> ExecuteAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken cancellationToken)
    {
        Exception? last = null;
        // retries counts extra attempts: 0 gives one attempt and 2 gives three.
        for (var attempt = 0; attempt <= retries; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return await action(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or TimeoutException)
            {
                last = exception;
                // The input reset runs after every failed attempt, including the last. If the
                // reset itself throws, that exception escapes in place of the retry result.
                await inner.ResetInputAsync(cancellationToken).ConfigureAwait(false);
                if (attempt < retries)
                {
                    // The wait grows linearly and is capped at five times the base. With a 100 ms
                    // base it is 100, 200, 300, 400, 500, then 500 ms again, and there is no wait
                    // after the final attempt.
                    await Task.Delay(Math.Min(retryDelayMs * (attempt + 1), retryDelayMs * 5), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // Only the last failure is kept as the inner exception; earlier failures are dropped.
        throw new ModbusException($"Modbus operation failed after {retries + 1} attempts.", innerException: last);
    }
}
