/*
 * Installs a bundled web app into the per-user AppData folder, registers it for uninstall and adds
 * shortcuts, then shows it in a WebView2 window served by a loopback HTTP listener. Main runs the
 * setup steps in order. It then starts a background loop that sends a JSON write queue to the
 * cloud, starts the listener, and blocks in the form's message loop. The listener proxies /api/
 * calls to the cloud. When the cloud fails, it answers logins and GET requests from local_db.json
 * and appends write requests to sync_queue.json. Both files are read and written under DbLock,
 * which is the only coordination between request tasks and the sync loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Drawing;

static class Program {
    // Local install folder inside AppData (No Admin Privileges needed!)
    static string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "NORTETO");
    static string WwwDir = Path.Combine(InstallDir, "www");
    static string DataDir = Path.Combine(InstallDir, "data");
    static string WebViewDataDir = Path.Combine(InstallDir, "WebView2Profile");
    /// <summary>
    /// Expected to hold a users object keyed by phone number, with password and response per user,
    /// and a cache object keyed by path, with type and body per entry. This code only reads it, and
    /// InstallOrUpdateFiles overwrites it from initial_db.json on every start.
    /// </summary>
    static string LocalDbPath = Path.Combine(DataDir, "local_db.json");
    /// <summary>
    /// A JSON array of {method, path, body, timestamp} entries. HandleRequestAsync appends to it
    /// and the sync loop rewrites it, always under DbLock.
    /// </summary>
    static string SyncQueuePath = Path.Combine(DataDir, "sync_queue.json");
    
    /// <summary>
    /// The environment variable overrides the cloud base URL. Paths such as /api/health are
    /// appended as is, so a trailing slash here would produce a double slash.
    /// </summary>
    static string CloudUrl = Environment.GetEnvironmentVariable("NORTETO_CLOUD_URL") ?? "https://community-cloud.example";
    /// <summary>
    /// Used for the listener prefix, for the only origin HandleRequestAsync accepts, and for the
    /// form's start address, so all three stay in step.
    /// </summary>
    static int LocalPort = 19840;
    /// <summary>
    /// Shared by the sync loop and every proxied request. The 8-second timeout turns a dead cloud
    /// into an exception, and each caller catches it and takes its offline path.
    /// </summary>
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Guards every read and write of both JSON files. It is held only around file I/O and never
    /// across an await, since a lock body cannot await.
    /// </summary>
    static readonly object DbLock = new object();

    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Check if running as uninstaller
        if (args != null && args.Length > 0 && args[0].Contains("uninstall", StringComparison.OrdinalIgnoreCase)) {
            RunUninstall();
            return;
        }

        // Setup runs on every launch. Each start re-extracts the bundle and resets the local DB
        // before the server reads it.
        InstallOrUpdateFiles();
        RegisterInControlPanel();
        CreateShortcuts();

        // Neither background task is awaited; both run on thread-pool tasks for the life of the
        // process.
        StartBackgroundCloudSync();
        StartLocalOfflineServer();

        Application.Run(new NortetoMainForm());
    }

    /// <summary>
    /// Removes only the registry entry and the three shortcut files, leaving the install folder,
    /// its data and the WebView2 profile in place. An exception ends the sequence silently,
    /// skipping the remaining steps and the message.
    /// </summary>
    static void RunUninstall() {
        try {
            // Passing false keeps a missing key from throwing, so a repeated uninstall still
            // reaches the shortcut deletes.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\NORTETO_Platform", false);
            string desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "NORTETO.lnk");
            string legacyLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "NORTETO Platform.lnk");
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "NORTETO.lnk");
            
            if (File.Exists(desktopLnk)) File.Delete(desktopLnk);
            if (File.Exists(legacyLnk)) File.Delete(legacyLnk);
            if (File.Exists(startMenu)) File.Delete(startMenu);
            
            MessageBox.Show("NORTETO Platform has been uninstalled from your computer.", "NORTETO Uninstall", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } catch { }
    }

    /// <summary>
    /// Extracts the embedded bundle over InstallDir, seeds the data files and copies the running
    /// executable in, so the shortcuts and uninstall string can point at one fixed path.
    /// </summary>
    static void InstallOrUpdateFiles() {
        Directory.CreateDirectory(InstallDir);
        Directory.CreateDirectory(WwwDir);
        Directory.CreateDirectory(DataDir);

        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        string? resourceName = null;
        // Resource names carry a namespace prefix, so the bundle is matched by suffix. The first
        // match wins, and no match skips extraction.
        foreach (string name in assembly.GetManifestResourceNames()) {
            if (name.EndsWith("norteto_bundle.zip")) {
                resourceName = name;
                break;
            }
        }
        
        if (resourceName != null) {
            // The resource is written to disk because ZipFile.OpenRead takes a path; this
            // temporary copy is deleted after extraction.
            string zipPath = Path.Combine(InstallDir, "norteto_bundle.zip");
            using (var stream = assembly.GetManifestResourceStream(resourceName)!)
            using (var fileStream = File.Create(zipPath)) {
                stream.CopyTo(fileStream);
            }
            using (var zip = ZipFile.OpenRead(zipPath)) {
                foreach (var entry in zip.Entries) {
                    string dest = Path.Combine(InstallDir, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    // Directory entries have an empty Name, so only file entries are extracted.
                    // Each one overwrites any existing file, which is how newer bundles replace
                    // older files.
                    if (entry.Name.Length > 0) entry.ExtractToFile(dest, overwrite: true);
                }
            }
            File.Delete(zipPath);
        }

        // If the bundle ships data/initial_db.json, it replaces local_db.json on every launch, so
        // the offline DB matches the bundle rather than earlier runs.
        string initialDbPath = Path.Combine(DataDir, "initial_db.json");
        if (File.Exists(initialDbPath)) {
            File.Copy(initialDbPath, LocalDbPath, overwrite: true);
        }

        // The queue is created only when missing, so queued writes survive restarts and updates.
        if (!File.Exists(SyncQueuePath)) {
            File.WriteAllText(SyncQueuePath, "[]");
        }

        // Copy running EXE to install dir so uninstall and shortcuts work perfectly
        string currentExe = Process.GetCurrentProcess().MainModule?.FileName ?? "";
        string targetExe = Path.Combine(InstallDir, "NORTETO.exe");
        // Skipped when already running from the installed copy; a failed copy is ignored.
        if (!string.IsNullOrEmpty(currentExe) && !string.Equals(currentExe, targetExe, StringComparison.OrdinalIgnoreCase)) {
            try {
                File.Copy(currentExe, targetExe, overwrite: true);
            } catch { }
        }
    }

    /// <summary>
    /// Writes an Add/Remove Programs entry under HKCU, so no elevation is needed. It is rewritten
    /// on each launch, which refreshes InstallDate.
    /// </summary>
    static void RegisterInControlPanel() {
        try {
            // Register completely locally in HKEY_CURRENT_USER\Software\... (No Admin rights needed!)
            string uninstallExePath = Path.Combine(InstallDir, "NORTETO.exe");
            string iconPath = Path.Combine(InstallDir, "norteto.ico");
            using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\NORTETO_Platform")) {
                if (key != null) {
                    key.SetValue("DisplayName", "NORTETO — One Platform. Every Community.");
                    key.SetValue("DisplayVersion", "3.2.0");
                    key.SetValue("Publisher", "NORTETO Platform");
                    key.SetValue("InstallLocation", InstallDir);
                    key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                    key.SetValue("DisplayIcon", iconPath);
                    key.SetValue("UninstallString", "\"" + uninstallExePath + "\" --uninstall");
                    key.SetValue("QuietUninstallString", "\"" + uninstallExePath + "\" --uninstall");
                    key.SetValue("EstimatedSize", 46280, RegistryValueKind.DWord);
                    // NoModify and NoRepair set to 1 hide those actions, leaving only uninstall.
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            }
        } catch {}
    }

    /// <summary>
    /// Builds a VBScript that uses WScript.Shell to save a desktop shortcut and a Start Menu
    /// shortcut, runs it hidden, and then deletes it.
    /// </summary>
    static void CreateShortcuts() {
        try {
            string targetExe = Path.Combine(InstallDir, "NORTETO.exe");
            string iconFile = Path.Combine(InstallDir, "norteto.ico");
            string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");
            
            // Clean up legacy shortcut
            string legacyLnk = Path.Combine(desktopDir, "NORTETO Platform.lnk");
            if (File.Exists(legacyLnk)) {
                try { File.Delete(legacyLnk); } catch {}
            }

            string desktopLnk = Path.Combine(desktopDir, "NORTETO.lnk");
            string startMenuLnk = Path.Combine(startMenuDir, "NORTETO.lnk");
            
            // Create shortcuts via VBScript to guarantee correct icon and Start Menu register
            string vbsCode = $@"
Set oWS = WScript.CreateObject(""WScript.Shell"")
Set oLink = oWS.CreateShortcut(""{desktopLnk}"")
oLink.TargetPath = ""{targetExe}""
oLink.WorkingDirectory = ""{InstallDir}""
oLink.Description = ""NORTETO — One Platform. Every Community.""
oLink.IconLocation = ""{iconFile},0""
oLink.Save

Set oLink2 = oWS.CreateShortcut(""{startMenuLnk}"")
oLink2.TargetPath = ""{targetExe}""
oLink2.WorkingDirectory = ""{InstallDir}""
oLink2.Description = ""NORTETO — One Platform. Every Community.""
oLink2.IconLocation = ""{iconFile},0""
oLink2.Save
";
            string tempVbs = Path.Combine(InstallDir, "create_shortcuts.vbs");
            // Written as UTF-16 with a byte-order mark, which wscript reads as a Unicode script.
            // This keeps the dash in the description and any non-ASCII profile path intact.
            File.WriteAllText(tempVbs, vbsCode, Encoding.Unicode);
            
            var startInfo = new ProcessStartInfo {
                FileName = "wscript.exe",
                Arguments = "//B //NoLogo \"" + tempVbs + "\"",
                CreateNoWindow = true,
                UseShellExecute = false
            };
            // Waits at most 3 seconds and deletes the script file either way. If the delete
            // throws, the outer catch also skips the icon-cache refresh.
            Process.Start(startInfo)?.WaitForExit(3000);
            File.Delete(tempVbs);

            // Refresh Windows Shell Icon cache silently to apply new icon immediately
            Process.Start(new ProcessStartInfo { 
                FileName = "ie4uinit.exe", 
                Arguments = "-show", 
                CreateNoWindow = true, 
                UseShellExecute = false 
            });
        } catch { }
    }

    // === Offline-First Cloud Sync Loop (Pushes queued writes to the cloud silently) ===
    static void StartBackgroundCloudSync() {
        // Each pass checks /api/health and replays the queue in order only when the check
        // succeeds. Entries that get a non-success status or throw are kept; successful ones are
        // dropped.
        Task.Run(async () => {
            while (true) {
                try {
                    // Check Cloud health
                    var health = await Http.GetAsync(CloudUrl + "/api/health");
                    if (health.IsSuccessStatusCode) {
                        string rawQueue;
                        // The file is read under the lock but sent outside it, so request handlers
                        // can keep appending while network calls run.
                        lock (DbLock) { rawQueue = File.ReadAllText(SyncQueuePath); }
                        var queue = JsonNode.Parse(rawQueue)?.AsArray() ?? new JsonArray();
                        
                        if (queue.Count > 0) {
                            var remaining = new JsonArray();
                            foreach (var node in queue) {
                                try {
                                    // Missing fields default to POST, an empty path and an empty
                                    // JSON object.
                                    string method = node?["method"]?.ToString() ?? "POST";
                                    string path = node?["path"]?.ToString() ?? "";
                                    // body was queued as a JSON string, so ToString returns the
                                    // raw request text.
                                    string body = node?["body"]?.ToString() ?? "{}";
                                    
                                    var req = new HttpRequestMessage(new HttpMethod(method), CloudUrl + path) {
                                        Content = new StringContent(body, Encoding.UTF8, "application/json")
                                    };
                                    var resp = await Http.SendAsync(req);
                                    if (!resp.IsSuccessStatusCode) {
                                        remaining.Add(node?.DeepClone());
                                    }
                                } catch {
                                    remaining.Add(node?.DeepClone());
                                }
                            }
                            // Entries appended during the replay come after the first queue.Count
                            // items of the re-read file, so they are added after the retained
                            // ones. Example: 3 are read, 1 fails and 2 are added meanwhile, giving
                            // a 5-item file and a new queue of 1 + 2 entries.
                            lock (DbLock) {
                                var current = JsonNode.Parse(File.ReadAllText(SyncQueuePath))?.AsArray() ?? new JsonArray();
                                for (int i = queue.Count; i < current.Count; i++) {
                                    remaining.Add(current[i]?.DeepClone());
                                }
                                File.WriteAllText(SyncQueuePath, remaining.ToJsonString());
                            }
                        }
                    }
                } catch {}
                // The delay follows every pass, including failed health checks and exceptions, so
                // the loop never spins.
                await Task.Delay(12000); // Poll every 12 seconds
            }
        });
    }

    // === Local Windows Route server for API parity ===
    static void StartLocalOfflineServer() {
        Task.Run(async () => {
            try {
                var listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{LocalPort}/");
                listener.Start();
                
                while (listener.IsListening) {
                    var ctx = await listener.GetContextAsync();
                    // Each request runs on its own task, so a slow cloud call does not hold up
                    // accepting the next one.
                    _ = Task.Run(() => HandleRequestAsync(ctx));
                }
            } catch { }
        });
    }

    /// <summary>
    /// Handles one request in this order: origin check, CORS preflight, /api/ proxying with offline
    /// fallbacks, and otherwise static files from WwwDir. Every branch ends by closing the
    /// response.
    /// </summary>
    static async Task HandleRequestAsync(HttpListenerContext ctx) {
        var req = ctx.Request;
        var res = ctx.Response;
        
        // Only the app's own pages may call the local server
        string appOrigin = $"http://127.0.0.1:{LocalPort}";
        string? origin = req.Headers["Origin"];
        // Requests with no Origin header, such as plain page navigations, pass; only a present,
        // different origin gets 403.
        if (origin != null && origin != appOrigin) {
            res.StatusCode = 403;
            res.Close();
            return;
        }
        res.AddHeader("Access-Control-Allow-Origin", appOrigin);
        res.AddHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
        res.AddHeader("Access-Control-Allow-Headers", "Content-Type, Authorization");
        
        // Preflight requests end here with the CORS headers set above and no body.
        if (req.HttpMethod == "OPTIONS") {
            res.StatusCode = 204;
            res.Close();
            return;
        }

        string path = req.Url?.AbsolutePath ?? "/";
        // Cloud calls and the queue use the path with its query. The cache lookup tries that first
        // and then the bare path.
        string pathAndQuery = req.Url?.PathAndQuery ?? "/";
        
        // 1. Intercept API requests -> Local Offline DB or Cloud
        if (path.StartsWith("/api/")) {
            string bodyStr = "";
            // Read once up front because the input stream can be consumed only once and several
            // branches forward the body.
            if (req.HasEntityBody) {
                using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                bodyStr = await reader.ReadToEndAsync();
            }

            // Handle Login offline
            if ((path == "/api/erp/login" || path == "/api/erp/auth/login") && req.HttpMethod == "POST") {
                try {
                    var resp = await Http.PostAsync(CloudUrl + path, new StringContent(bodyStr, Encoding.UTF8, "application/json"));
                    if (resp.IsSuccessStatusCode) {
                        var data = await resp.Content.ReadAsStringAsync();
                        WriteTextResponse(res, 200, "application/json", data);
                        return;
                    }
                } catch {}

                // Fallback: Read from Offline DB!
                try {
                    var bodyNode = JsonNode.Parse(bodyStr);
                    string phone = bodyNode?["phone"]?.ToString()?.Trim() ?? "";
                    string? pass = bodyNode?["password"]?.ToString()?.Trim();
                    
                    JsonNode? dbNode;
                    lock (DbLock) { dbNode = JsonNode.Parse(File.ReadAllText(LocalDbPath)); }
                    
                    // Users are looked up by the trimmed phone string. A match returns the stored
                    // response object as is when the stored password equals the trimmed input.
                    var user = dbNode?["users"]?[phone];
                    if (user != null && user["response"] != null && pass != null && user["password"]?.ToString() == pass) {
                        WriteTextResponse(res, 200, "application/json", user["response"]!.ToJsonString());
                        return;
                    }
                } catch {}

                WriteTextResponse(res, 401, "application/json", "{\"message\":\"Invalid mobile number or password.\"}");
                return;
            }

            // Handle GET cached requests
            if (req.HttpMethod == "GET") {
                try {
                    var resp = await Http.GetAsync(CloudUrl + pathAndQuery);
                    if (resp.IsSuccessStatusCode) {
                        string ct = resp.Content.Headers.ContentType?.ToString() ?? "application/json";
                        string raw = await resp.Content.ReadAsStringAsync();
                        WriteTextResponse(res, 200, ct, raw);
                        return;
                    }
                } catch {}

                // Fallback: Read from Cache in Offline DB!
                try {
                    JsonNode? dbNode;
                    lock (DbLock) { dbNode = JsonNode.Parse(File.ReadAllText(LocalDbPath)); }
                    var cache = dbNode?["cache"];
                    var cachedEntry = cache?[pathAndQuery] ?? cache?[path];
                    if (cachedEntry != null) {
                        string ct = cachedEntry["type"]?.ToString() ?? "application/json";
                        string body = cachedEntry["body"]?.ToString() ?? "[]";
                        WriteTextResponse(res, 200, ct, body);
                        return;
                    }
                } catch {}

                WriteTextResponse(res, 200, "application/json", "[]");
                return;
            }

            // Handle POST/PUT/DELETE writes (Offline First)
            try {
                var request = new HttpRequestMessage(new HttpMethod(req.HttpMethod), CloudUrl + pathAndQuery) {
                    Content = new StringContent(bodyStr, Encoding.UTF8, "application/json")
                };
                var cloudResp = await Http.SendAsync(request);
                // Any status below 500 counts as the cloud's own answer: 2xx is relayed as 200 and
                // 4xx with its own code. 5xx replies and exceptions fall through to queueing.
                if ((int)cloudResp.StatusCode < 500) { // accepted, or rejected by the cloud itself
                    string data = await cloudResp.Content.ReadAsStringAsync();
                    WriteTextResponse(res, cloudResp.IsSuccessStatusCode ? 200 : (int)cloudResp.StatusCode, "application/json", data);
                    return;
                }
            } catch {}

            // Cloud Unreachable! Enqueue locally and return success!
            lock (DbLock) {
                // The queue is read, appended and rewritten within one lock, so concurrent
                // handlers and the sync loop cannot drop each other's entries.
                var queue = JsonNode.Parse(File.ReadAllText(SyncQueuePath))?.AsArray() ?? new JsonArray();
                queue.Add(new JsonObject {
                    ["method"] = req.HttpMethod,
                    ["path"] = pathAndQuery,
                    ["body"] = bodyStr,
                    ["timestamp"] = DateTime.UtcNow.ToString("o")
                });
                File.WriteAllText(SyncQueuePath, queue.ToJsonString());
            }
            // The caller gets 200 with offlineQueued true; the cloud's real result is known only
            // when the sync loop replays the entry.
            WriteTextResponse(res, 200, "application/json", "{\"success\":true,\"offlineQueued\":true,\"message\":\"Saved to Windows Offline DB\"}");
            return;
        }

        // 2. Serve static files from the local www folder
        string fileName = path.TrimStart('/');
        // The site root maps to index.html.
        if (string.IsNullOrEmpty(fileName)) fileName = "index.html";
        
        string fullPath = Path.Combine(WwwDir, fileName.Replace('/', Path.DirectorySeparatorChar));
        // Unknown paths fall back to index.html, so client-side routes load the app shell. 404 is
        // returned only when index.html itself is missing.
        if (!File.Exists(fullPath)) {
            fullPath = Path.Combine(WwwDir, "index.html");
        }

        if (File.Exists(fullPath)) {
            // The whole file is read into memory and sent with an explicit length.
            byte[] fileBytes = File.ReadAllBytes(fullPath);
            res.ContentType = GetMimeType(fullPath);
            res.ContentLength64 = fileBytes.Length;
            res.StatusCode = 200;
            await res.OutputStream.WriteAsync(fileBytes, 0, fileBytes.Length);
            res.Close();
        } else {
            res.StatusCode = 404;
            res.Close();
        }
    }

    /// <summary>
    /// Encodes the text as UTF-8, sets the length from the byte count and closes the response, so
    /// callers must not use res afterward.
    /// </summary>
    static void WriteTextResponse(HttpListenerResponse res, int status, string contentType, string text) {
        byte[] buf = Encoding.UTF8.GetBytes(text);
        res.StatusCode = status;
        res.ContentType = contentType;
        res.ContentLength64 = buf.Length;
        res.OutputStream.Write(buf, 0, buf.Length);
        res.Close();
    }

    /// <summary>
    /// Unlisted extensions, .svg and .jpg among them, are served as application/octet-stream.
    /// </summary>
    static string GetMimeType(string file) {
        string ext = Path.GetExtension(file).ToLowerInvariant();
        switch (ext) {
            case ".html": return "text/html; charset=utf-8";
            case ".js": return "application/javascript; charset=utf-8";
            case ".json": return "application/json; charset=utf-8";
            case ".css": return "text/css; charset=utf-8";
            case ".png": return "image/png";
            case ".ico": return "image/x-icon";
            case ".wasm": return "application/wasm";
            case ".otf": return "font/otf";
            case ".ttf": return "font/ttf";
            case ".pdf": return "application/pdf";
            default: return "application/octet-stream";
        }
    }

    /// <summary>
    /// Hosts a single WebView2 control that fills the window. The engine is started from the Load
    /// event, after the form and control exist.
    /// </summary>
    class NortetoMainForm : Form {
        WebView2 _webView;

        public NortetoMainForm() {
            this.Text = "NORTETO — One Platform. Every Community.";
            this.Size = new System.Drawing.Size(1380, 860);
            this.MinimumSize = new System.Drawing.Size(1024, 680);
            this.StartPosition = FormStartPosition.CenterScreen;
            // Matches the WebView2 DefaultBackgroundColor below, so the form and the control show
            // one color before the page paints.
            this.BackColor = System.Drawing.Color.FromArgb(15, 23, 42);
            
            string iconPath = Path.Combine(InstallDir, "norteto.ico");
            if (File.Exists(iconPath)) {
                try { this.Icon = new System.Drawing.Icon(iconPath); } catch {}
            }

            _webView = new WebView2 { 
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = System.Drawing.Color.FromArgb(15, 23, 42)
            };
            this.Controls.Add(_webView);
            
            // Exceptions inside InitDesktopEngineAsync are caught there and shown in a message
            // box, so none escape this async handler.
            this.Load += async (s, e) => {
                await InitDesktopEngineAsync();
            };
        }

        private async Task InitDesktopEngineAsync() {
            try {
                Directory.CreateDirectory(WebViewDataDir);
                // A null browser folder selects the installed runtime. The user data folder keeps
                // cookies and storage across launches in WebViewDataDir.
                var env = await CoreWebView2Environment.CreateAsync(null, WebViewDataDir);
                await _webView.EnsureCoreWebView2Async(env);

                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                
                // Every new-window request is cancelled. http or https links to the listed chat
                // hosts open in the default browser through the shell, and any other target
                // replaces the current page.
                _webView.CoreWebView2.NewWindowRequested += (sender, args) => {
                    args.Handled = true;
                    if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var link) && (link.Scheme == Uri.UriSchemeHttps || link.Scheme == Uri.UriSchemeHttp) && (link.Host == "wa.me" || link.Host == "whatsapp.com" || link.Host.EndsWith(".whatsapp.com"))) {
                        Process.Start(new ProcessStartInfo { FileName = args.Uri, UseShellExecute = true });
                    } else {
                        _webView.CoreWebView2.Navigate(args.Uri);
                    }
                };

                // DO NOT PRE-LOGIN! USER MUST SEE LOGIN PAGE CLEANLY FIRST!
                string clearUserScript = await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("localStorage.removeItem('norteto_active_user'); sessionStorage.removeItem('norteto_active_user');");
                // The clearing script is removed when the first navigation completes, so only the
                // initial load clears the stored active user and later page loads keep the
                // session.
                _webView.CoreWebView2.NavigationCompleted += (sender, args) => _webView.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(clearUserScript);

                // Loads the root of the local listener, which serves index.html from WwwDir.
                _webView.CoreWebView2.Navigate($"http://127.0.0.1:{LocalPort}/");
            } catch (Exception ex) {
                // Failures, such as a missing WebView2 runtime, only show this notice; the window
                // stays open but empty.
                MessageBox.Show("NORTETO Desktop Engine notice:\n" + ex.Message, "NORTETO Desktop", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
