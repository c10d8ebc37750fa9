/*
 * Runs the built launcher as a child process, with application data redirected to a fresh
 * temporary home for each test. It runs against an API server hosted on a background thread of the
 * test process. Api serves releases that Publish builds once and copies; Launch returns the
 * launcher's standard output, which States reduces to state names.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ForkLauncher.Logic.Helper;
using ForkLauncher.Logic.Model;
using Xunit;

namespace ForkLauncher.Tests;

// Runs the launcher as the user does, against the API stand-in started in this process on a loopback port.
public class LauncherTests
{
    /// <summary>
    /// This folder is shared by all tests in the run, so each release version is built by the
    /// script only once and then copied.
    /// </summary>
    private static readonly string published = Directory.CreateTempSubdirectory().FullName;
    private readonly string home = Directory.CreateTempSubdirectory().FullName;

    private static (string Url, string Releases) Api(string launcher, params string[] releases)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var release in releases) Publish(release, folder);
        // Port 0 lets the OS choose a free port, which is read and then released for the server to
        // bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint) listener.LocalEndpoint).Port;
        listener.Stop();
        string[] args = ["--urls", url, "--releases", folder, "--launcher", launcher, "--Logging:LogLevel:Default=Warning"];
        new Thread(() => Assembly.Load("ForkApi").EntryPoint!.Invoke(null, [args])) {IsBackground = true}.Start();
        using var client = new HttpClient();
        // Polls up to 100 times at 100 ms, about ten seconds. Any HTTP response counts as ready,
        // while a refused connection faults the task and yields false.
        for (var i = 0; i < 100 && !client.GetAsync(url + "/launcher/latest").ContinueWith(t => t.IsCompletedSuccessfully).Result; i++) Thread.Sleep(100);
        return (url, folder);
    }

    private static void Publish(string version, string releases)
    {
        if (!Directory.Exists(Path.Combine(published, version)))
        {
            // Cuts the test output path at its last /tests/ segment to reach the folder holding
            // stubs.
            var root = AppContext.BaseDirectory[..AppContext.BaseDirectory.LastIndexOf("/tests/", StringComparison.Ordinal)];
            Process.Start("bash", [root + "/stubs/publish-fork.sh", version, published])!.WaitForExit();
        }

        var target = Directory.CreateDirectory(Path.Combine(releases, version)).FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(published, version))) File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
    }

    private string Launch((string Url, string Releases) api)
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ForkLauncher.dll")]) {RedirectStandardOutput = true};
        // On Unix, .NET resolves ApplicationData from XDG_CONFIG_HOME, so the launcher's Fork
        // folder lands under home.
        start.Environment["XDG_CONFIG_HOME"] = home;
        start.Environment["FORK_LAUNCHER_API"] = api.Url;
        using var process = Process.Start(start)!;
        // ReadToEnd returns when the pipe closes, so the result includes what the started Fork
        // prints, as the EndsWith checks rely on.
        return process.StandardOutput.ReadToEnd();
    }

    private static string States(string output) =>
        string.Join(" ", output.Split('\n').Where(line => line.StartsWith("State: ")).Select(line => line[7..]));

    [Fact]
    public void UnreachableApiStillStartsAndLogsWhy()
    {
        // Port 1 refuses connections, so every request fails. No Fork is installed, so starting it
        // fails and is logged.
        Assert.Equal("Startup WebRetrieval VersionCheck ForkStart Exit", States(Launch(("http://127.0.0.1:1", null))));
        var log = File.ReadAllText(Path.Combine(home, "Fork", "logs", "launcher.log"));
        Assert.Contains("Could not find latest version of Launcher", log);
        Assert.Contains("Could not start Fork", log);
    }

    [Fact]
    public void FirstInstallThenUpToDate()
    {
        var api = Api("1.0.0", "1.0.0.0", "1.2.0.1");
        Directory.CreateDirectory(Path.Combine(api.Releases, "1.0.0.0", "lang"));
        var output = Launch(api);
        Assert.Equal("Startup WebRetrieval VersionCheck ForkUpdate ForkStart Exit", States(output));
        Assert.Contains("Download: 100%", output);
        Assert.Contains("Install: 100%", output);
        Assert.EndsWith("Fork 1.0.0.0\n", output);
        Assert.False(Directory.Exists(Path.Combine(home, "Fork", "tmp")));

        // The second run finds the installed version current, so ForkUpdate is skipped.
        output = Launch(api);
        Assert.Equal("Startup WebRetrieval VersionCheck ForkStart Exit", States(output));
        Assert.EndsWith("Fork 1.0.0.0\n", output);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void UpdateChecksInstalledFiles(bool changed)
    {
        var api = Api("1.0.0", "1.0.0.0");
        Launch(api);
        Publish("1.1.0.0", api.Releases);
        var extra = Path.Combine(home, "Fork", "bin", "extra.txt");
        // When set, a file not in the release sits in bin; the launcher must report the integrity
        // failure and remove it.
        if (changed) File.WriteAllText(extra, "");

        var output = Launch(api);
        Assert.Equal(changed, output.Contains("Fork did not pass integrity check"));
        Assert.False(File.Exists(extra));
        Assert.EndsWith("Fork 1.1.0.0\n", output);
    }

    [Fact]
    public void BetaChannelInstallsBeta()
    {
        Directory.CreateDirectory(Path.Combine(home, "Fork", "persistence"));
        // Turns on the beta channel through persisted settings, so the highest release, a beta, is
        // installed.
        File.WriteAllText(Path.Combine(home, "Fork", "persistence", "settings.json"), "{\"UseBetaVersions\": true}");
        Assert.EndsWith("Fork 1.2.0.1\n", Launch(Api("1.0.0", "1.1.0.0", "1.2.0.1")));
    }

    [Fact]
    public void OutdatedLauncherStops()
    {
        // The API reports a launcher newer than the 1.0.0 that the other tests serve and pass
        // with, so the run stops after LauncherOutdated.
        Assert.Equal("Startup LauncherOutdated", States(Launch(Api("1.0.1", "1.0.0.0"))));
        Assert.Empty(Directory.GetFiles(home, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void LauncherVersionOrdersByMajorMinorPatch()
    {
        var version = new LauncherVersion {Major = 1, Minor = 2, Patch = 3};
        Assert.True(version.CompareTo(new LauncherVersion {Major = 1, Minor = 2, Patch = 4}) < 0);
        Assert.True(version.CompareTo(new LauncherVersion {Major = 1, Minor = 3, Patch = 0}) < 0);
        Assert.True(version.CompareTo(new LauncherVersion {Major = 0, Minor = 9, Patch = 9}) > 0);
    }

    [Fact]
    public void Md5FollowsFileContentsAndNames()
    {
        File.WriteAllText(Path.Combine(home, "a.txt"), "a");
        File.WriteAllText(Path.Combine(home, "b.txt"), "b");
        var md5 = Md5Creator.CreateMd5ForFolder(home);
        Assert.Equal(md5, Md5Creator.CreateMd5ForFolder(home));
        File.WriteAllText(Path.Combine(home, "a.txt"), "c");
        Assert.NotEqual(md5, Md5Creator.CreateMd5ForFolder(home));
        File.WriteAllText(Path.Combine(home, "a.txt"), "a");
        // The same contents under a new name must change the hash, so file names take part in it.
        File.Move(Path.Combine(home, "a.txt"), Path.Combine(home, "c.txt"));
        Assert.NotEqual(md5, Md5Creator.CreateMd5ForFolder(home));
    }
}
