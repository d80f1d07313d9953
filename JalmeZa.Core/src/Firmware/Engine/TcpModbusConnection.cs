using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace JalmeZa.Core.Firmware.Engine;

/// <summary>
/// Modbus TCP client: each PDU travels behind an MBAP header whose unit id carries the slave
/// address. The reply is read by polling Available so a timeout leaves no read pending on the
/// socket and the next request can reuse it.
/// </summary>
public sealed class TcpModbusConnection(ConnectionOptions options) : ModbusPduConnection
{
    private TcpClient? _client;
    private ushort _transactionId;

    public override bool IsConnected => _client?.Connected == true;

    /// <summary>
    /// The connect attempt is bounded by ReadTimeoutMs.
    /// </summary>
    public override async Task ConnectAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (IsConnected) return;
        Close();
        var client = new TcpClient { NoDelay = true };
        var connect = client.ConnectAsync(options.Host, options.Port);
        try
        {
            var finished = await Task.WhenAny(connect, Task.Delay(options.ReadTimeoutMs, cancellationToken)).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (finished != connect)
                throw new TimeoutException($"No connection to {options.Host}:{options.Port} within {options.ReadTimeoutMs} ms.");
            try
            {
                await connect.ConfigureAwait(false);
            }
            catch (SocketException exception)
            {
                // Reported as IOException so callers and retries treat it like any transport failure.
                throw new IOException($"Cannot connect to {options.Host}:{options.Port}: {exception.Message}", exception);
            }
        }
        catch
        {
            // Disposing aborts a connect still in progress; its failure is observed here.
            client.Dispose();
            _ = connect.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            throw;
        }
        _client = client;
    }

    public override Task ResetInputAsync(CancellationToken cancellationToken)
    {
        if (IsConnected)
        {
            var buffer = new byte[256];
            var stream = _client!.GetStream();
            while (_client.Available > 0) stream.Read(buffer, 0, Math.Min(buffer.Length, _client.Available));
        }
        return Task.CompletedTask;
    }

    protected override void Close()
    {
        _client?.Dispose();
        _client = null;
    }

    /// <summary>
    /// Sends one request and returns the checked reply PDU (without the MBAP header).
    /// </summary>
    protected override async Task<byte[]> ExchangeAsync(byte slave, byte[] pdu, CancellationToken cancellationToken)
    {
        var client = _client ?? throw new IOException("The Modbus TCP connection is not open.");
        cancellationToken.ThrowIfCancellationRequested();

        var transactionId = ++_transactionId;
        // MBAP header: transaction id, protocol id 0, length of unit id plus PDU, unit id.
        var frame = new byte[7 + pdu.Length];
        frame[0] = (byte)(transactionId >> 8);
        frame[1] = (byte)transactionId;
        frame[4] = (byte)((pdu.Length + 1) >> 8);
        frame[5] = (byte)(pdu.Length + 1);
        frame[6] = slave;
        pdu.CopyTo(frame, 7);
        await client.GetStream().WriteAsync(frame, 0, frame.Length, cancellationToken).ConfigureAwait(false);
        var deadline = Stopwatch.StartNew();

        var header = new byte[7];
        await ReadAsync(client, header, deadline, cancellationToken).ConfigureAwait(false);
        var length = header[4] << 8 | header[5];
        if ((header[0] << 8 | header[1]) != transactionId || header[2] != 0 || header[3] != 0 || length < 2 || length > 254)
            throw new ModbusException($"Reply header does not match transaction {transactionId}.");
        if (header[6] != slave)
            throw new ModbusException($"Reply came from unit {header[6]} instead of {slave}.");
        var reply = new byte[length - 1];
        await ReadAsync(client, reply, deadline, cancellationToken).ConfigureAwait(false);
        return ModbusPdu.Check(pdu, reply);
    }

    /// <summary>
    /// Fills buffer, polling the socket until the read timeout measured by deadline runs out.
    /// </summary>
    private async Task ReadAsync(TcpClient client, byte[] buffer, Stopwatch deadline, CancellationToken cancellationToken)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var available = client.Available;
            if (available > 0)
            {
                offset += client.GetStream().Read(buffer, offset, Math.Min(available, buffer.Length - offset));
                continue;
            }
            // A socket that polls readable with nothing to read has been closed by the peer; it is
            // dropped so the next ConnectAsync opens a new one.
            if (client.Client.Poll(0, SelectMode.SelectRead) && client.Available == 0)
            {
                Close();
                throw new IOException("The Modbus TCP connection was closed by the remote host.");
            }
            if (deadline.ElapsedMilliseconds > options.ReadTimeoutMs)
                throw new TimeoutException($"No complete Modbus reply within {options.ReadTimeoutMs} ms.");
            await Task.Delay(1, cancellationToken).ConfigureAwait(false);
        }
    }
}
