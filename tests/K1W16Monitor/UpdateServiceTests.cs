/*
 * Tests UpdateService end to end against a folder update source built inside a Sandbox directory.
 * Source writes a package and an update.json manifest holding its version, file name and SHA-256.
 * Installed builds the service while an uninstaller marker sits beside the test host, so the
 * service treats itself as an installed copy. Each test then drives CheckAsync and asserts the
 * resulting state and the events raised. For installs, it also checks the command line the
 * launched package received.
 */
using System.Security.Cryptography;

namespace K1W16Monitor.Tests;

public sealed class UpdateServiceTests
{
    /// <summary>An installed copy is one with the installer's uninstaller beside the exe (under
    /// the test host, the test output folder); the service reads that once, when it is made.</summary>
    static UpdateService Installed(AppSettings settings)
    {
        // The marker exists only while the constructor runs, and finally removes it. Left in
        // place, it would make every later UpdateService in this process an installed copy,
        // including the one the not-installed test expects to refuse.
        var marker = Path.Combine(AppContext.BaseDirectory, "unins000.exe");
        File.WriteAllBytes(marker, []);
        try { return new UpdateService(() => settings); }
        finally { File.Delete(marker); }
    }

    /// <summary>Publishes package as version into a folder source; served replaces the bytes on disk.</summary>
    static AppSettings Source(Sandbox box, string version, byte[] package, byte[]? served = null)
    {
        var file = $"K1W16Monitor-{Guid.NewGuid():N}-setup.exe";
        // The manifest hash always comes from package. Passing different served bytes therefore
        // leaves a file on disk that fails the checksum, which the tampered case relies on.
        File.WriteAllBytes(Path.Combine(box.Dir, file), served ?? package);
        File.WriteAllText(Path.Combine(box.Dir, "update.json"),
            $"{{\"version\":\"{version}\",\"file\":\"{file}\",\"sha256\":\"{Convert.ToHexString(SHA256.HashData(package))}\"}}");
        var s = box.Settings();
        s.UpdateSource = box.Dir;
        return s;
    }

    [Theory]
    [InlineData("none", UpdateState.NoSource)]
    [InlineData("same", UpdateState.UpToDate)]
    [InlineData("newer", UpdateState.Ready)]
    [InlineData("tampered", UpdateState.Error)]
    public async Task ManualCheckEndsInTheStateTheSourceCalls(string source, UpdateState expected)
    {
        using var box = new Sandbox();
        // The same case publishes the running version, so nothing is newer. The tampered case
        // serves [3, 2, 1] under the hash of [1, 2, 3].
        var s = Source(box, source == "same" ? UpdateService.CurrentVersion : "99.0", [1, 2, 3],
                       source == "tampered" ? [3, 2, 1] : null);
        // An empty UpdateSource must give NoSource even though a valid manifest still sits in the
        // folder.
        if (source == "none")
            s.UpdateSource = "";
        using var updates = Installed(s);
        string? announced = null;
        updates.UpdateReady += (_, v) => announced = v;

        Assert.Equal(expected, await updates.CheckAsync(manual: true));
        Assert.Equal(expected, updates.State);
        // ReadyVersion and the UpdateReady argument must both be 99.0 in the Ready case and null
        // otherwise, so the event may not fire for any other outcome.
        var ready = expected == UpdateState.Ready ? "99.0" : null;
        Assert.Equal((ready, ready), (updates.ReadyVersion, announced));
        // Only the Error case may leave a LastError that mentions the checksum.
        Assert.Equal(expected == UpdateState.Error, updates.LastError?.Contains("checksum") == true);
    }

    /// <summary>
    /// A timed check with auto-install requests a restart at both checks, giving 2. A manual first
    /// check does not request one, but the later timed check does, giving 1. Without auto-install
    /// neither check asks, giving 0.
    /// </summary>
    [Theory]
    [InlineData(false, true, 2)]
    [InlineData(true, true, 1)]
    [InlineData(false, false, 0)]
    public async Task OnlyATimedCheckWithAutoInstallRequestsTheRestart(bool manual, bool autoInstall, int restarts)
    {
        using var box = new Sandbox();
        var s = Source(box, "99.0", [1]);
        s.AutoInstallUpdates = autoInstall;
        using var updates = Installed(s);
        int requests = 0;
        updates.RestartRequested += (_, _) => requests++;

        Assert.Equal(UpdateState.Ready, await updates.CheckAsync(manual));
        // A later timed check finds the package already downloaded and asks again.
        await updates.CheckAsync(manual: false);

        Assert.Equal(restarts, requests);
    }

    /// <summary>
    /// A hidden window gets /VERYSILENT and relaunches with --minimized, while a visible one gets
    /// /SILENT and an empty relaunch argument.
    /// </summary>
    [Theory]
    [InlineData(false, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /RELAUNCH=--minimized")]
    [InlineData(true, "/SILENT /NORESTART /RELAUNCH=")]
    public async Task InstallStartsThePackageWithTheSwitchesForTheWindow(bool windowVisible, string args)
    {
        using var box = new Sandbox();
        var log = Path.Combine(box.Dir, "installer.log");
        // Environment variables are process-wide, so the log variable is cleared again in finally.
        Environment.SetEnvironmentVariable("INSTALLER_STANDIN_LOG", log);
        Environment.SetEnvironmentVariable("INSTALLER_STANDIN_APP", null);
        try
        {
            using var updates = Installed(Source(box, "99.0",
                File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "InstallerStandIn.exe"))));
            Assert.Equal(UpdateState.Ready, await updates.CheckAsync(manual: true));

            Assert.True(updates.PrepareInstall(windowVisible));

            // The package runs as its own process and writes the log asynchronously, so the test
            // polls until the log has content before comparing it.
            Assert.True(Sandbox.Until(() => File.Exists(log) && File.ReadAllText(log).Length > 0, 20));
            Assert.Equal(args, File.ReadAllText(log).Trim());
        }
        finally { Environment.SetEnvironmentVariable("INSTALLER_STANDIN_LOG", null); }
    }
}
