using JalmeZa.Core.Firmware.Engine;

namespace JalmeZa.Core.Tests;

public sealed class RetryingModbusConnectionTests
{
    /// <summary>Throws the queued failures in turn, then answers each register with 42; keeps the coils written.</summary>
    internal sealed class FakeConnection(params Exception[] failures) : IModbusConnection
    {
        /// <summary>
        /// Failures are thrown in queue order; once the queue is empty every read succeeds.
        /// </summary>
        private readonly Queue<Exception> _failures = new(failures);
        public List<ushort> Coils { get; } = [];
        public int Calls { get; private set; }
        public int Resets { get; private set; }
        public bool IsConnected => true;
        public Task ConnectAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task DisconnectAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task ResetInputAsync(CancellationToken cancellationToken)
        {
            Resets++;
            return Task.CompletedTask;
        }

        public Task<ushort[]> ReadHoldingRegistersAsync(byte slave, ushort address, ushort count, CancellationToken cancellationToken)
        {
            Calls++;
            // Calls counts failed attempts as well as successful ones.
            return _failures.Count > 0 ? Task.FromException<ushort[]>(_failures.Dequeue()) : Task.FromResult(Enumerable.Repeat((ushort)42, count).ToArray());
        }

        public Task WriteSingleCoilAsync(byte slave, ushort address, bool value, CancellationToken cancellationToken)
        {
            Coils.Add(address);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Any path that writes a single register makes the test fail.
        /// </summary>
        public Task WriteSingleRegisterAsync(byte slave, ushort address, ushort value, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task WriteMultipleRegistersAsync(byte slave, ushort address, ReadOnlyMemory<ushort> values, CancellationToken cancellationToken) => Task.CompletedTask;
        public ValueTask DisposeAsync() => default;
    }

    [Fact]
    public async Task ReadRecoversAfterATransientFailure()
    {
        var inner = new FakeConnection(new TimeoutException());
        // With these arguments a transport failure is tried three times in all (see
        // ReadRetriesOnlyTransportFailures).
        var connection = new RetryingModbusConnection(inner, 2, 1);

        Assert.Equal(new ushort[] { 42 }, await connection.ReadHoldingRegistersAsync(1, 0, 1, CancellationToken.None));
        // One timeout gives two reads with one input reset between them.
        Assert.Equal((2, 1), (inner.Calls, inner.Resets));
    }

    [Theory]
    [InlineData(typeof(IOException), 3)]
    [InlineData(typeof(InvalidOperationException), 1)]
    public async Task ReadRetriesOnlyTransportFailures(Type failure, int calls)
    {
        // Five failures is more than the attempts made, so every attempt fails.
        var errors = Enumerable.Range(0, 5).Select(_ => (Exception)Activator.CreateInstance(failure)!).ToArray();
        var inner = new FakeConnection(errors);
        var connection = new RetryingModbusConnection(inner, 2, 1);

        var error = await Assert.ThrowsAnyAsync<Exception>(() => connection.ReadHoldingRegistersAsync(1, 0, 1, CancellationToken.None));

        Assert.Equal(calls, inner.Calls);
        // A non-transport error is passed through unwrapped after one call. A transport error is
        // wrapped in ModbusException, with the third (last) failure as its inner exception.
        if (calls == 1)
            Assert.Same(errors[0], error);
        else
            Assert.Same(errors[2], Assert.IsType<ModbusException>(error).InnerException);
    }

    [Fact]
    public async Task CancelledReadMakesNoAttempt()
    {
        var inner = new FakeConnection();
        var connection = new RetryingModbusConnection(inner, 2, 1);

        // An already-cancelled token must throw before the inner connection is called.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => connection.ReadHoldingRegistersAsync(1, 0, 1, new CancellationToken(true)));
        Assert.Equal(0, inner.Calls);
    }
}
