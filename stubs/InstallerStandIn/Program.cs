using System.Diagnostics;

namespace InstallerStandIn;

/// <summary>
/// Stand-in for the program's installer, published as the update package (the real installer is
/// an Inno Setup host program that is not built here). It appends the arguments it was started
/// with, for example <c>/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /RELAUNCH=--minimized</c>, as one
/// line to the file named by INSTALLER_STANDIN_LOG (else installer-standin.log beside itself),
/// installs nothing, and then, as the setup script does when it finishes, starts the program
/// named by INSTALLER_STANDIN_APP with the /RELAUNCH arguments.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        string log = Environment.GetEnvironmentVariable("INSTALLER_STANDIN_LOG")
                     ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer-standin.log");
        File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);

        const string Relaunch = "/RELAUNCH=";
        string? relaunch = args.FirstOrDefault(a => a.StartsWith(Relaunch, StringComparison.OrdinalIgnoreCase));
        string? app = Environment.GetEnvironmentVariable("INSTALLER_STANDIN_APP");
        if (relaunch is not null && !string.IsNullOrEmpty(app))
            Process.Start(new ProcessStartInfo(app, relaunch.Substring(Relaunch.Length)) { UseShellExecute = false })?.Dispose();
    }
}
