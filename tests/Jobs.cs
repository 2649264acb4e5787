/*
 * Runs the built launcher end to end in a fresh temporary folder for each test, then asserts on
 * its log text and on the game file's version. A test first installs a game build, and can start a
 * Python update server that offers another build under a given signing key. Serve writes that
 * server's wss address to server.txt, so it must run before Launch. Launch points LOCALAPPDATA at
 * the temporary root so the launcher log and the game's .ready file land there. Dispose kills any
 * server and deletes the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Each job runs the built launcher under Mono in a folder of its own, against the stand-ins that
// stubs/prepare builds into out/; DISPLAY must name a running X server.
public class Jobs : IDisposable {
    /// <summary>
    /// The folder above the test binaries; the game builds, launcher copy and TLS files are all
    /// found relative to it.
    /// </summary>
    static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
    static readonly string ReleaseKey = Path.Combine(Out, "..", "stubs", "release.pem");
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own GUID-named root.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "adr-" + Guid.NewGuid().ToString("N"));
    readonly string app, game;
    Process server;

    public Jobs() {
        app = Path.Combine(root, "app"); game = Path.Combine(app, "ArcaneDraftRoyale.exe");
        Directory.CreateDirectory(app);
        File.Copy(Path.Combine(Out, "app", "ArcaneLauncher.exe"), Path.Combine(app, "ArcaneLauncher.exe"));
    }

    public void Dispose() {
        if (server != null && !server.HasExited) server.Kill();
        Directory.Delete(root, true);
    }

    void Install(string build) { File.Copy(Path.Combine(Out, build, "ArcaneDraftRoyale.exe"), game, true); }

    void Serve(string build, string key) {
        // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped again
        // so the server can take that port.
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        server = Process.Start(new ProcessStartInfo("python3", string.Join(" ", Path.Combine(Out, "..", "stubs", "server.py"), port,
            Path.Combine(Out, build, "ArcaneDraftRoyale.exe"), key, Path.Combine(Out, "tls.crt"), Path.Combine(Out, "tls.key"))) { UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the server prints its first line, so the address is written only after
        // that.
        server.StandardOutput.ReadLine();
        File.WriteAllText(Path.Combine(app, "server.txt"), "wss://localhost:" + port + "\n");
    }

    // Runs the launcher until it exits, or until its log shows the line it is waiting for.
    string Launch(string until = null) {
        var start = new ProcessStartInfo("mono", "ArcaneLauncher.exe") { WorkingDirectory = app, UseShellExecute = false };
        // Makes the log path below resolve under root, the same folder the game writes its
        // <id>.ready file into.
        start.EnvironmentVariables["LOCALAPPDATA"] = root;
        string log = Path.Combine(root, "ArcaneDraftRoyale", "Startup", "launcher.log"), text = "";
        using (Process launcher = Process.Start(start)) {
            // Polls every 100 ms; at i == 600, about 60 seconds, or once the awaited text appears,
            // the launcher is killed.
            for (int i = 0; !launcher.WaitForExit(100); i++) {
                text = File.Exists(log) ? File.ReadAllText(log) : "";
                if (i == 600 || until != null && text.Contains(until)) { launcher.Kill(); break; }
            }
            launcher.WaitForExit();
        }
        // If the launcher never wrote a log, this throws and the test fails.
        return File.ReadAllText(log);
    }

    [Fact]
    public void StartsTheInstalledBuildWhenItIsCurrent() {
        Install("game-1.1.0"); Serve("game-1.1.0", ReleaseKey);
        Assert.Contains("already current 1.1.0", Launch());
        // No .previous copy means the installed file was left in place.
        Assert.False(File.Exists(game + ".previous"));
    }

    [Fact]
    public void AppliesAVerifiedUpdateAndWaitsForTheNewClient() {
        Install("game-1.0.0"); Serve("game-1.1.0", ReleaseKey);
        string log = Launch();
        Assert.Contains("verified and applied 1.1.0", log);
        Assert.Contains("new client ready", log);
        Assert.Equal(new Version(1, 1, 0), Release.VersionOf(game));
        // The replaced build is kept beside the game as .previous.
        Assert.Equal(new Version(1, 0, 0), Release.VersionOf(game + ".previous"));
    }

    [Fact]
    public void RollsBackABuildThatNeverGetsReady() {
        Install("game-1.0.0"); Serve("game-broken", ReleaseKey);
        Assert.Contains("rollback after launch failure", Launch());
        Assert.Equal(new Version(1, 0, 0), Release.VersionOf(game));
    }

    [Fact]
    public void SkipsTheUpdateOnABadSignatureOrNoServer() {
        // The manifest is signed with the TLS key rather than the release key, so verification
        // throws.
        Install("game-1.0.0"); Serve("game-1.1.0", Path.Combine(Out, "tls.key"));
        Assert.Contains("skipped update CryptographicException", Launch());
        // With the server gone, the second run fails to fetch and must still leave 1.0.0
        // installed.
        server.Kill(); server.WaitForExit();
        Assert.Contains("skipped update WebException", Launch());
        Assert.Equal(new Version(1, 0, 0), Release.VersionOf(game));
    }

    [Fact]
    public void ReportsAMissingGame() {
        // Nothing is installed, and the launcher is not assumed to exit, so Launch stops once the
        // awaited text appears.
        Assert.Contains("start failed Win32Exception", Launch("start failed"));
    }
}
