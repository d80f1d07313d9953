// Stand-in for the calibrating board: the board the example module configures and calibrates,
// served as Modbus TCP on 127.0.0.1 so the example runs without hardware. It is not a product.
//   BoardStandIn.exe [--port 15030] [--sid 12]
// A SID below the calibration page's minimum (10) shows a board whose firmware is too old.

namespace BoardStandIn;

internal static class Program
{
    private static void Main(string[] args)
    {
        string Arg(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        var board = new Board(ushort.Parse(Arg("--sid", "12")));
        using var server = new BoardServer(board, int.Parse(Arg("--port", "15030")));
        Console.WriteLine($"Board stand-in SID {board.Sid}, BID 0x{Board.Bid:X4}, Modbus TCP on 127.0.0.1:{server.Port}. Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }
}
