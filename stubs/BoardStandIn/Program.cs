// Stand-in for the calibrating board: the board the example module configures, calibrates and
// updates, served as Modbus TCP on 127.0.0.1 and, with --serial, as Modbus RTU at 38400 baud on a
// serial port (one end of a socat pty pair, with stubs/ioctl_shim.so preloaded) so the example runs
// without hardware. It is not a product.
//   BoardStandIn.exe [--port 15030] [--sid 12] [--serial /tmp/boot-b]
// A SID below the calibration page's minimum (10) shows a board whose firmware is too old.
// Firmware updates: register 11 = 0x55 starts its bootloader (unit 0xF7, see Board). The SID is
// the word at flash 0x1020 of the programmed image (low byte first; --sid only fills it at start),
// so after an update and the reset back to the application the board reports the image's SID.

namespace BoardStandIn;

internal static class Program
{
    private static void Main(string[] args)
    {
        string Arg(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        var board = new Board(ushort.Parse(Arg("--sid", "12")));
        using var server = new BoardServer(board, int.Parse(Arg("--port", "15030")));
        using var serial = Arg("--serial", "") is { Length: > 0 } port ? new BoardSerial(board, port) : null;
        Console.WriteLine($"Board stand-in SID {board.Sid}, BID 0x{Board.Bid:X4}, Modbus TCP on 127.0.0.1:{server.Port}"
            + (serial is null ? "" : $", RTU on {Arg("--serial", "")} at 38400 baud") + ". Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }
}
