/*
 * Drives the shared ProgramRun over real HTTP and through its files. The install and registration
 * tests read the install folder, the uninstall entry file and the shortcut files under the run's
 * HOME. The server tests call the program's local server at Local, and sometimes the CloudServer
 * at CloudUrl directly. CloudDown stops the shared CloudServer for the length of a using block, so
 * the login, read and write tests can compare the online and offline answers of one route. The
 * CloudServer keeps what it receives per path for the whole run, so each test writes to its own
 * path (events, payments, notes, contributions) and its arrays hold no other test's data.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Xunit;
using static NortetoTests.ProgramRun;

namespace NortetoTests;

// One test a job of shared/JOBS.md, through the running program.
public class JobTests(ProgramRun run) : IClassFixture<ProgramRun> {
    /// <summary>
    /// Returns status, media type and body as one tuple, so a test can check all three in one
    /// Assert.Equal. The media type comes without any charset parameter, and a body is attached as
    /// UTF-8 JSON only when one is given.
    /// </summary>
    static async Task<(HttpStatusCode Status, string? Type, string Body)> Send(string method, string url, string? body = null) {
        var request = new HttpRequestMessage(new HttpMethod(method), url);
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        var response = await Http.SendAsync(request);
        return (response.StatusCode, response.Content.Headers.ContentType?.MediaType, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Reads the program's queue of pending writes from the install folder afresh on each call; the
    /// tests read the method, path and body of its entries.
    /// </summary>
    JsonArray Queue() => JsonNode.Parse(File.ReadAllText(run.InstallPath("data/sync_queue.json")))!.AsArray();

    static string Shortcut(string home, string folder) => Path.Combine(home, folder, "NORTETO.lnk");

    /// <summary>
    /// Both folders are taken relative to the HOME given to the program, which matches where it
    /// puts shortcuts once ProgramRun.Launch clears the XDG variables.
    /// </summary>
    static readonly string[] ShortcutFolders = { "Desktop", ".config/Microsoft/Windows/Start Menu/Programs" };

    /// <summary>
    /// The uninstall key as kept in mono's file-based registry under the given HOME.
    /// </summary>
    static string EntryFile(string home) => Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/norteto_platform/values.xml");

    [Fact]
    public void Install_UnpacksTheBundleOverAnEarlierInstall() {
        // ProgramRun overwrote index.html and local_db.json with "stale" before the second start,
        // so equality here shows that start unpacked the bundle again, with the bundle's
        // initial_db.json landing as local_db.json.
        Assert.Equal(File.ReadAllText(run.BundlePath("www/index.html")), File.ReadAllText(run.InstallPath("www/index.html")));
        Assert.Equal(File.ReadAllBytes(run.BundlePath("norteto.ico")), File.ReadAllBytes(run.InstallPath("norteto.ico")));
        Assert.Equal(File.ReadAllText(run.BundlePath("data/initial_db.json")), File.ReadAllText(run.InstallPath("data/local_db.json")));
        Assert.True(File.Exists(run.InstallPath("data/sync_queue.json")));
    }

    [Fact]
    public void Register_WritesTheUninstallEntry() {
        // Maps each value element's name attribute to its text; a repeated name would make
        // ToDictionary throw.
        var values = XDocument.Load(EntryFile(run.Home)).Root!.Elements("value").ToDictionary(v => (string)v.Attribute("name")!, v => v.Value);
        Assert.Equal("NORTETO — One Platform. Every Community.", values["DisplayName"]);
        Assert.Equal("3.2.0", values["DisplayVersion"]);
        Assert.Equal(run.InstallPath("norteto.ico"), values["DisplayIcon"]);
        Assert.Equal($"\"{run.InstallPath("NORTETO.exe")}\" --uninstall", values["UninstallString"]);
        Assert.Equal("46280", values["EstimatedSize"]);
    }

    [Fact]
    public void Shortcuts_PointAtTheInstalledExe() {
        foreach (string folder in ShortcutFolders) {
            // The shortcut is read as plain text lines, so each check must match a whole line,
            // including the ",0" icon index.
            string[] lines = File.ReadAllLines(Shortcut(run.Home, folder));
            Assert.Contains("TargetPath=" + run.InstallPath("NORTETO.exe"), lines);
            Assert.Contains("IconLocation=" + run.InstallPath("norteto.ico") + ",0", lines);
        }
    }

    [Fact]
    public void Uninstall_RemovesTheEntryAndAllShortcuts() {
        // Uses its own HOME so that removing the entry and shortcuts leaves the shared run's
        // install alone; the outer finally deletes this HOME even when a wait times out.
        string home = Directory.CreateTempSubdirectory("norteto-uninstall").FullName;
        try {
            var install = run.Launch(home);
            WaitFor(() => File.Exists(EntryFile(home)) && ShortcutFolders.All(f => File.Exists(Shortcut(home, f))), "the install");
            Stop(install);
            // A leftover shortcut under an older name, planted after the install, checks that the
            // uninstall removes it too.
            string legacy = Path.Combine(home, "Desktop", "NORTETO Platform.lnk");
            File.WriteAllText(legacy, "");

            var uninstall = run.Launch(home, "--uninstall");
            try {
                WaitFor(() => !File.Exists(EntryFile(home)) && !File.Exists(legacy) && !ShortcutFolders.Any(f => File.Exists(Shortcut(home, f))), "the uninstall");
            } finally {
                Stop(uninstall); // it waits on its notice
            }
        } finally {
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public void MainWindow_SetsUpTheEngineProfile() {
        // ProgramRun deleted this folder before the second start, so its reappearance shows that
        // start set the profile up.
        WaitFor(() => Directory.Exists(run.InstallPath("WebView2Profile")), "the engine's profile folder");
    }

    [Fact]
    public async Task LocalServer_ServesIndexForAnyRouteAndAnswersPreflight() {
        string index = File.ReadAllText(run.BundlePath("www/index.html"));
        // Both the root and a deeper client route get index.html as text/html.
        foreach (string path in new[] { "/", "/members/42" }) {
            var page = await Send("GET", Local + path);
            Assert.Equal((HttpStatusCode.OK, "text/html", index), page);
        }
        // A preflight without an Origin gets 204 and CORS headers that name only the program's own
        // origin, Local, with no trailing slash.
        var response = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Options, Local + "/api/erp/login"));
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal(Local, response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("GET, POST, PUT, DELETE, OPTIONS", response.Headers.GetValues("Access-Control-Allow-Methods").Single());

        // A write sent from another origin is refused with 403.
        var foreign = new HttpRequestMessage(HttpMethod.Post, Local + "/api/erp/payments") { Content = new StringContent("{\"amount\":1}") };
        foreign.Headers.Add("Origin", "http://example.test");
        Assert.Equal(HttpStatusCode.Forbidden, (await Http.SendAsync(foreign)).StatusCode);
    }

    [Fact]
    public async Task Login_AnswersFromTheCloudElseFromTheLocalDb() {
        // The login answer stored in the bundled database for this phone; the offline answer must
        // equal it exactly.
        var stored = JsonNode.Parse(File.ReadAllText(run.BundlePath("data/initial_db.json")))!["users"]!["0700111222"]!["response"]!;
        var online = await Send("POST", Local + "/api/erp/auth/login", "{\"phone\":\"0700111222\",\"password\":\"amina-pass\"}");
        Assert.Equal(HttpStatusCode.OK, online.Status);
        var answer = JsonNode.Parse(online.Body)!;
        Assert.Equal("Amina Odhiambo", (string?)answer["user"]!["name"]);
        // The CloudServer makes a fresh random token for each login, so a token that differs from
        // the stored one shows the answer came from the cloud.
        Assert.NotEqual((string?)stored["token"], (string?)answer["token"]);

        using (run.CloudDown()) {
            // The spaces around the phone number still match the stored user, so the offline path
            // trims the phone as the CloudServer does.
            var offline = await Send("POST", Local + "/api/erp/login", "{\"phone\":\" 0700111222 \",\"password\":\"amina-pass\"}");
            Assert.Equal(HttpStatusCode.OK, offline.Status);
            Assert.True(JsonNode.DeepEquals(stored, JsonNode.Parse(offline.Body)));

            var wrong = await Send("POST", Local + "/api/erp/login", "{\"phone\":\"0700111222\",\"password\":\"anything\"}");
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.Status);

            var unknown = await Send("POST", Local + "/api/erp/login", "{\"phone\":\"0799000000\",\"password\":\"x\"}");
            // An unknown phone gets the same status, type and message as a wrong password.
            Assert.Equal((HttpStatusCode.Unauthorized, "application/json", "{\"message\":\"Invalid mobile number or password.\"}"), unknown);
        }
    }

    [Fact]
    public async Task Reads_AnswerFromTheCloudElseFromTheCacheElseEmpty() {
        // Written straight to the CloudServer, so the local server can only return it by asking
        // the cloud.
        await Send("POST", run.CloudUrl + "/api/erp/events", "{\"title\":\"Harvest day\"}");
        Assert.Equal((HttpStatusCode.OK, "application/json", "[{\"title\":\"Harvest day\"}]"), await Send("GET", Local + "/api/erp/events"));

        using (run.CloudDown()) {
            // With the cloud stopped, answers come from local data; events then gives 200 with an
            // empty array rather than an error.
            Assert.Equal((HttpStatusCode.OK, "application/json", "[{\"title\":\"Welcome to NORTETO\"}]"), await Send("GET", Local + "/api/erp/announcements?limit=1"));
            Assert.Equal("[{\"name\":\"Amina Odhiambo\"},{\"name\":\"Peter Mwangi\"}]", (await Send("GET", Local + "/api/erp/members?page=2")).Body);
            Assert.Equal((HttpStatusCode.OK, "application/json", "[]"), await Send("GET", Local + "/api/erp/events"));
        }
    }

    [Fact]
    public async Task Writes_GoToTheCloudElseIntoTheSyncQueue() {
        // Online, the write passes through to the cloud and its reply is returned, as the read at
        // the cloud on the next line shows.
        Assert.Equal("{\"success\":true}", (await Send("POST", Local + "/api/erp/payments", "{\"amount\":500}")).Body);
        Assert.Equal("[{\"amount\":500}]", (await Send("GET", run.CloudUrl + "/api/erp/payments")).Body);
        // A body that is not JSON gets the cloud's 400 reply and is not queued.
        Assert.Equal((HttpStatusCode.BadRequest, "application/json", "{\"message\":\"Body must be JSON.\"}"), await Send("POST", Local + "/api/erp/notes", "not json"));
        Assert.DoesNotContain(Queue(), e => (string?)e!["path"] == "/api/erp/notes");

        using (run.CloudDown()) {
            // Offline, the write is accepted with offlineQueued set to true, and the queue entry
            // keeps the method, the path with its query string, and the body text unchanged.
            var queued = JsonNode.Parse((await Send("PUT", Local + "/api/erp/profile?id=7", "{\"name\":\"Amina\"}")).Body)!;
            Assert.True((bool)queued["offlineQueued"]!);
            Assert.Contains(Queue(), e => (string?)e!["method"] == "PUT" && (string?)e["path"] == "/api/erp/profile?id=7" && (string?)e["body"] == "{\"name\":\"Amina\"}");
        }
    }

    [Fact]
    public async Task Sync_SendsQueuedWritesWhenTheCloudIsBackAndKeepsRefusedOnes() {
        using (run.CloudDown()) {
            // Both writes are queued while the cloud is down, the one that is not JSON included.
            await Send("POST", Local + "/api/erp/contributions", "{\"amount\":250}");
            await Send("POST", Local + "/api/erp/contributions", "not json");
            Assert.Equal(2, Queue().Count(e => (string?)e!["path"] == "/api/erp/contributions"));
        }
        // Waits for the sync loop to send the valid write once the cloud is back. Single then
        // asserts that the write the cloud refused with 400 is the only entry left in the whole
        // queue, so any other remaining entry fails the test.
        WaitFor(() => Queue().All(e => (string?)e!["body"] != "{\"amount\":250}"), "the sync loop");
        Assert.Equal("not json", (string?)Queue().Single()!["body"]);
        Assert.Equal("[{\"amount\":250}]", (await Send("GET", run.CloudUrl + "/api/erp/contributions")).Body);
    }
}
