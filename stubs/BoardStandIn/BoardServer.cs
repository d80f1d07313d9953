using System.Net;
using System.Net.Sockets;

namespace BoardStandIn;

/// <summary>
/// Part of the stand-in for the calibrating board, not the product.
/// Modbus TCP on loopback for one <see cref="Board"/>: each MBAP frame carries one request
/// (FC03, FC05, FC06, FC16) and gets one reply under the same header; requests to a unit the
/// board does not answer (<see cref="Board.Answers"/>) go unanswered.
/// </summary>
public sealed class BoardServer : IDisposable
{
    private readonly Board _board;
    private readonly TcpListener _listener;

    /// <summary>Port 0 takes a free port; <see cref="Port"/> tells which.</summary>
    public BoardServer(Board board, int port)
    {
        _board = board;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; } // stopped
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var header = new byte[7];
        try
        {
            while (await FillAsync(stream, header))
            {
                var pdu = new byte[Math.Max(0, (header[4] << 8 | header[5]) - 1)];
                if (!await FillAsync(stream, pdu)) return;
                if (Answer(_board, header[6], pdu) is not { } reply) continue;
                var frame = new byte[7 + reply.Length];
                Array.Copy(header, frame, 4);
                frame[4] = (byte)((reply.Length + 1) >> 8);
                frame[5] = (byte)(reply.Length + 1);
                frame[6] = header[6];
                reply.CopyTo(frame, 7);
                await stream.WriteAsync(frame, 0, frame.Length);
            }
        }
        catch (IOException) { } // the client went away
    }

    private static async Task<bool> FillAsync(Stream stream, byte[] buffer)
    {
        for (var offset = 0; offset < buffer.Length;)
        {
            var read = await stream.ReadAsync(buffer, offset, buffer.Length - offset);
            if (read == 0) return false;
            offset += read;
        }
        return true;
    }

    /// <summary>The reply PDU to a request PDU for the unit, or null when there is none.</summary>
    internal static byte[]? Answer(Board board, byte unit, byte[] pdu)
    {
        lock (board) return board.Answers(unit) ? Reply(board, pdu) : null;
    }

    private static byte[] Reply(Board board, byte[] pdu)
    {
        if (pdu.Length < 5) return Error(pdu.Length > 0 ? pdu[0] : (byte)0, Board.IllegalValue);
        var function = pdu[0];
        ushort Word(int at) => (ushort)(pdu[at] << 8 | pdu[at + 1]);
        ushort address = Word(1), value = Word(3);
        switch (function)
        {
            case 3:
                if (value is 0 or > 125) return Error(function, Board.IllegalValue);
                if (board.Read(address, value) is not { } words) return Error(function, Board.IllegalAddress);
                var reply = new byte[2 + 2 * words.Length];
                (reply[0], reply[1]) = (function, (byte)(2 * words.Length));
                for (var i = 0; i < words.Length; i++)
                    (reply[2 + 2 * i], reply[3 + 2 * i]) = ((byte)(words[i] >> 8), (byte)words[i]);
                return reply;
            case 5:
                return value is 0xFF00 or 0 ? Echo(pdu, board.WriteCoil(address, value != 0)) : Error(function, Board.IllegalValue);
            case 6:
                return Echo(pdu, board.Write(address, [value]));
            case 16:
                if (value == 0 || pdu.Length < 6 || pdu[5] != 2 * value || pdu.Length != 6 + 2 * value) return Error(function, Board.IllegalValue);
                return Echo(pdu, board.Write(address, Enumerable.Range(0, value).Select(i => Word(6 + 2 * i)).ToArray()));
            default:
                return Error(function, 1);
        }
    }

    /// <summary>A write is answered with its function, address and value or quantity.</summary>
    private static byte[] Echo(byte[] pdu, byte code) => code == 0 ? pdu.Take(5).ToArray() : Error(pdu[0], code);

    private static byte[] Error(byte function, byte code) => [(byte)(function | 0x80), code];
}
