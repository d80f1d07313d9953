using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace K1W16Monitor;

/// <summary>
/// Adds an inbound allow rule for this program to Windows Firewall. Any rule
/// naming this executable and any rule with this rule name are removed first.
/// Requires elevation.
/// </summary>
public static class WindowsFirewall
{
    public const string RuleName = "Evtenex K1W16 Monitor";

    public enum Result { Ok, Cancelled, Failed }

    public static Result AllowInbound(int port, out string? error)
    {
        error = null;
        var exe = Environment.ProcessPath ?? "";
        // Characters that cmd.exe treats as special or that would break the quoting rule out using
        // the path.
        var safeToQuote = exe.Length > 0 && exe.IndexOfAny("\"&^%!<>|".ToCharArray()) < 0;

        var commands = new List<string>();
        // When the path is safe to quote, the rule is bound to the program;
        // otherwise it falls back to the TCP port.
        if (safeToQuote)
            commands.Add($"netsh advfirewall firewall delete rule name=all program=\"{exe}\"");
        commands.Add($"netsh advfirewall firewall delete rule name=\"{RuleName}\"");
        commands.Add(safeToQuote
            ? $"netsh advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow program=\"{exe}\" protocol=TCP profile=any"
            : $"netsh advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow protocol=TCP localport={port} profile=any");

        try
        {
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                Arguments = "/d /s /c \"" + string.Join(" & ", commands) + "\"",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            if (proc is null)
            {
                error = "cmd.exe";
                return Result.Failed;
            }
            if (!proc.WaitForExit(30_000))
            {
                error = "timeout";
                return Result.Failed;
            }
            // The exit code is that of the last command, the add rule.
            if (proc.ExitCode == 0)
            {
                AppLog.Write($"Windows Firewall: inbound rule '{RuleName}' created ({(safeToQuote ? exe : $"TCP port {port}")})");
                return Result.Ok;
            }
            error = "netsh: " + proc.ExitCode;
            AppLog.Write("Windows Firewall: rule not created, " + error);
            return Result.Failed;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return Result.Cancelled;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            error = ex.Message;
            AppLog.Write("Windows Firewall: " + ex.Message);
            return Result.Failed;
        }
    }
}
