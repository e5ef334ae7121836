/*
 * Sets up one shared run for JobTests. It walks up from the test output to the folder holding the
 * solution file, starts a CloudServer on a free loopback port, and launches the built exe under
 * mono twice over one temporary HOME. Between the starts it overwrites www/index.html and
 * data/local_db.json with "stale" and deletes WebView2Profile, so the second start, which is kept
 * running, is an update over an earlier install. Dispose kills that process, stops the cloud and
 * deletes the HOME. Parallel tests are off because every test shares the fixed port in Local and a
 * CloudServer that CloudDown stops.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using NortetoCloud;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NortetoTests;

// One run of the built NORTETO.exe under mono, in a fresh HOME, pointed at the cloud stand-in.
// It is started twice over the same HOME, so that the shared run is an update over an earlier install.
public sealed class ProgramRun : IDisposable {
    public const string Local = "http://127.0.0.1:19840";
    public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    public readonly string Root, Home = Directory.CreateTempSubdirectory("norteto-home").FullName;
    public readonly string CloudUrl;
    public readonly CloudServer Cloud;
    readonly Process _process;

    public ProgramRun() {
        Root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(Root, "NORTETO.slnx"))) Root = Path.GetDirectoryName(Root.TrimEnd('/'))!;
        // Port 0 makes the OS pick a free port, which is read and then released for the
        // CloudServer.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        CloudUrl = $"http://127.0.0.1:{port}";
        Cloud = new CloudServer(port);
        Cloud.Start();

        var first = Launch(Home);
        WaitFor(() => Answers(Local + "/"), "the first start");
        Stop(first);
        File.WriteAllText(InstallPath("www/index.html"), "stale");
        File.WriteAllText(InstallPath("data/local_db.json"), "stale");
        if (Directory.Exists(InstallPath("WebView2Profile"))) Directory.Delete(InstallPath("WebView2Profile"), true);
        _process = Launch(Home);
        // Answering alone is not enough here: the wait also requires index.html to have been
        // replaced.
        WaitFor(() => Answers(Local + "/") && File.ReadAllText(InstallPath("www/index.html")) != "stale", "the second start");
    }

    public string InstallPath(string relative) => Path.Combine(Home, ".local/share/Programs/NORTETO", relative);

    public string BundlePath(string relative) => Path.Combine(Root, "src/bundle", relative);

    public Process Launch(string home, string args = "") {
        // The build configuration is the name of the test output's parent folder: from
        // .../bin/Debug/net8.0/, the trim and GetDirectoryName give .../bin/Debug, so the exe is
        // src/bin/Debug/net48/NORTETO.exe.
        string exe = Path.Combine(Root, "src/bin", Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!), "net48/NORTETO.exe");
        var info = new ProcessStartInfo("mono", $"\"{exe}\" {args}") { UseShellExecute = false, WorkingDirectory = home };
        info.Environment["HOME"] = home;
        // The stubs folder comes first on PATH, so programs the exe starts by name are looked up
        // there first.
        info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        info.Environment["NORTETO_CLOUD_URL"] = CloudUrl;
        // With these variables removed, data, config and desktop folders fall back to defaults
        // under HOME, which InstallPath and the shortcut paths rely on.
        foreach (var name in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_DESKTOP_DIR" }) info.Environment.Remove(name);
        return Process.Start(info)!;
    }

    public static void Stop(Process process) {
        // Kill(true) ends the whole process tree; waiting afterwards lets the caller count on the
        // process being gone.
        if (!process.HasExited) process.Kill(true);
        process.WaitForExit();
    }

    public static void WaitFor(Func<bool> condition, string what) {
        // Polls every 250 ms for up to 40 s, and a condition that throws counts as not yet met.
        var until = DateTime.UtcNow.AddSeconds(40);
        while (!Try(condition)) {
            if (DateTime.UtcNow > until) throw new TimeoutException("Timed out waiting for " + what);
            Thread.Sleep(250);
        }
    }

    static bool Try(Func<bool> condition) {
        try { return condition(); } catch { return false; } // a file may be half written
    }

    /// <summary>
    /// Blocks on the request; a refused connection throws, and Try turns that into false.
    /// </summary>
    static bool Answers(string url) => Http.GetAsync(url).Result.IsSuccessStatusCode;

    // The cloud stand-in is stopped until the returned value is disposed.
    public IDisposable CloudDown() {
        // The same CloudServer instance is restarted later, so its port and stored items survive
        // the outage.
        Cloud.Stop();
        return new CloudRestart(Cloud);
    }

    sealed class CloudRestart(CloudServer cloud) : IDisposable {
        public void Dispose() => cloud.Start();
    }

    public void Dispose() {
        Stop(_process);
        Cloud.Stop();
        Directory.Delete(Home, true);
    }
}
