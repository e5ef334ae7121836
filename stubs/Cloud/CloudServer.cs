// Stand-in for the NORTETO cloud server, which can't be reached here: a small in-memory API on
// 127.0.0.1 (health, login against accounts.json, and writes/reads kept per path).
// Start it with: dotnet run --project stubs/Cloud -- PORT
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NortetoCloud;

public class CloudServer {
    readonly HttpListener _listener = new HttpListener();
    readonly Dictionary<string, JsonArray> _items = new Dictionary<string, JsonArray>();
    readonly JsonArray _accounts = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")))!.AsArray();

    public CloudServer(int port) {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start() {
        _listener.Start();
        Task.Run(async () => {
            while (_listener.IsListening) {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    public void Stop() => _listener.Stop();

    void Handle(HttpListenerContext ctx) {
        var req = ctx.Request;
        string path = req.Url!.AbsolutePath;
        string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();

        if (req.HttpMethod == "GET" && path == "/api/health") {
            Write(ctx, 200, "{\"status\":\"ok\"}");
        } else if (req.HttpMethod == "POST" && (path == "/api/erp/login" || path == "/api/erp/auth/login")) {
            Write(ctx, Login(body, out string answer), answer);
        } else if (req.HttpMethod == "GET") {
            lock (_items) {
                if (_items.TryGetValue(path, out var items)) Write(ctx, 200, items.ToJsonString());
                else Write(ctx, 404, "{\"message\":\"Not found.\"}");
            }
        } else if (req.HttpMethod is "POST" or "PUT" or "DELETE") {
            JsonNode? node;
            try { node = JsonNode.Parse(body); } catch (JsonException) { Write(ctx, 400, "{\"message\":\"Body must be JSON.\"}"); return; }
            lock (_items) {
                if (!_items.TryGetValue(path, out var items) || req.HttpMethod != "POST") _items[path] = items = new JsonArray();
                if (req.HttpMethod != "DELETE") items.Add(node);
            }
            Write(ctx, 200, "{\"success\":true}");
        } else {
            Write(ctx, 405, "{\"message\":\"Method not allowed.\"}");
        }
    }

    int Login(string body, out string answer) {
        answer = "{\"message\":\"Invalid mobile number or password.\"}";
        JsonNode? creds;
        try { creds = JsonNode.Parse(body); } catch (JsonException) { return 401; }
        string? phone = creds?["phone"]?.ToString().Trim(), password = creds?["password"]?.ToString();
        var account = _accounts.FirstOrDefault(a => a!["phone"]!.ToString() == phone && a["password"]!.ToString() == password);
        if (account == null) return 401;
        answer = new JsonObject {
            ["success"] = true,
            ["token"] = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant(),
            ["user"] = new JsonObject { ["phone"] = phone, ["name"] = account["name"]!.ToString(), ["role"] = account["role"]!.ToString() }
        }.ToJsonString();
        return 200;
    }

    static void Write(HttpListenerContext ctx, int status, string json) {
        byte[] buf = Encoding.UTF8.GetBytes(json);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = buf.Length;
        ctx.Response.OutputStream.Write(buf);
        ctx.Response.Close();
    }

    static void Main(string[] args) {
        int port = args.Length > 0 ? int.Parse(args[0]) : 19850;
        new CloudServer(port).Start();
        Console.WriteLine($"Cloud stand-in listening on http://127.0.0.1:{port}/");
        Thread.Sleep(Timeout.Infinite);
    }
}
