// Stand-in: stub of the cloud service's HTTP APIs (certificate, session start/destroy billing, update check, package download).
// Run: dotnet stubs/server/bin/Debug/net10.0/StubServer.dll [PORT] [--port N] [--update-dir DIR]
// Settings: server.json in the project folder (stubs/server; else the current directory). The update folder
// (default stubs/server/update) holds update.json (UpdateInfo fields, optional "file") and the package: update.json's
// "file", else the only *.zip there. To offer an update, put a zip there and raise update.json's versionCode above 100.
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var projectDir = FindProjectDir();
var cfg = JsonNode.Parse(File.ReadAllText(Path.Combine(projectDir, "server.json")))!;
int port = (int?)cfg["port"] ?? 18765;
string updateDir = Path.Combine(projectDir, (string?)cfg["updateDir"] ?? "update");
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
    else if (args[i] == "--update-dir" && i + 1 < args.Length) updateDir = Path.GetFullPath(args[++i]);
    else if (i == 0 && int.TryParse(args[0], out var p)) port = p;
    else { Console.Error.WriteLine($"未知参数: {args[i]}"); return 2; }
}

var sessions = new ConcurrentDictionary<string, (string Id, DateTime Start, string Data)>();
var jsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var stopping = new CancellationTokenSource();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
Console.WriteLine($"StubServer listening on http://127.0.0.1:{port}/ , update dir {updateDir}");
while (!stopping.IsCancellationRequested)
{
    HttpListenerContext ctx;
    try { ctx = listener.GetContext(); }
    catch when (stopping.IsCancellationRequested) { break; }
    _ = Task.Run(() => Handle(ctx));
}
Console.WriteLine("StubServer stopped");
return 0;

void Stop(PosixSignalContext c) { c.Cancel = true; stopping.Cancel(); listener.Stop(); }

void Handle(HttpListenerContext ctx)
{
    var req = ctx.Request; var res = ctx.Response;
    string path = req.Url!.AbsolutePath, result;
    try
    {
        string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
        string file = Path.Combine(updateDir, Path.GetFileName(Uri.UnescapeDataString(path)));
        if (req.HttpMethod == "GET" && path.StartsWith("/download/") && File.Exists(file))
        {
            var bytes = File.ReadAllBytes(file);
            res.ContentType = "application/octet-stream";
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes);
            result = $"{bytes.Length} bytes";
        }
        else
        {
            var reply = req.HttpMethod != "POST" ? null : path switch
            {
                "/api/certificate" => Certificate(body),
                "/api/session/start" => SessionStart(req, body),
                "/api/session/destroy" => SessionDestroy(req),
                "/api/update/check" => UpdateCheck(),
                _ => null
            };
            if (reply == null) { res.StatusCode = 404; reply = Reply(404, "not found"); }
            var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString(jsonOptions));
            res.ContentType = "application/json; charset=utf-8";
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes);
            result = $"code={reply["code"]}";
        }
    }
    catch (Exception ex)
    {
        result = "error: " + ex.Message;
        if (res.ContentLength64 == 0) res.StatusCode = 500;
    }
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {req.HttpMethod} {path} -> {res.StatusCode} {result}");
    res.Close();
}

JsonObject Reply(int code, string msg, JsonNode? data = null)
{
    var o = new JsonObject { ["code"] = code, ["msg"] = msg };
    if (data != null) o["data"] = data;
    return o;
}

JsonObject Certificate(string body)
{
    JsonNode? request = null;
    try { request = JsonNode.Parse(body); } catch (JsonException) { }
    var comd = request is JsonObject o ? (string?)o["comd"] : null;
    if (comd != "sdk_certificate") return Reply(1001, $"unknown comd {comd}");
    var plain = new JsonObject { ["appKey"] = (string?)cfg["appKey"], ["partnerId"] = (string?)cfg["partnerId"] }.ToJsonString();
    using var aes = Aes.Create();
    aes.Key = Encoding.UTF8.GetBytes((string)cfg["key"]!);
    var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), Encoding.UTF8.GetBytes((string)cfg["iv"]!), PaddingMode.PKCS7);
    return Reply(0, "ok", new JsonObject { ["info"] = new JsonObject { ["value"] = Convert.ToBase64String(cipher) } });
}

string? SessionKey(HttpListenerRequest r) =>
    string.IsNullOrEmpty(r.Headers["X-Uid"]) || string.IsNullOrEmpty(r.Headers["X-Token"]) ? null : r.Headers["X-Uid"] + "\n" + r.Headers["X-Token"];

JsonObject SessionStart(HttpListenerRequest r, string body)
{
    if (SessionKey(r) is not string key) return Reply(401, "缺少 X-Uid 或 X-Token");
    var id = Guid.NewGuid().ToString("N");
    sessions[key] = (id, DateTime.UtcNow, body);
    return Reply(200, "ok", new JsonObject { ["sessionId"] = id });
}

JsonObject SessionDestroy(HttpListenerRequest r)
{
    if (SessionKey(r) is not string key) return Reply(401, "缺少 X-Uid 或 X-Token");
    if (!sessions.TryRemove(key, out var s)) return Reply(404, "没有已开始的会话");
    var d = DateTime.UtcNow - s.Start;
    return Reply(200, "ok", new JsonObject
    {
        ["sessionId"] = s.Id,
        ["sessionDurationDesc"] = $"{(int)d.TotalMinutes}分{d.Seconds}秒",
        ["consumedCoins"] = "0"
    });
}

JsonObject UpdateCheck()
{
    var metaPath = Path.Combine(updateDir, "update.json");
    var info = File.Exists(metaPath) ? JsonNode.Parse(File.ReadAllText(metaPath))!.AsObject() : null;
    var zips = Directory.Exists(updateDir) ? Directory.GetFiles(updateDir, "*.zip") : [];
    var file = info?["file"] is JsonNode f ? Path.Combine(updateDir, (string)f!) : zips.Length == 1 ? zips[0] : null;
    if (info == null || file == null || !File.Exists(file)) return Reply(200, "ok", new JsonObject { ["info"] = null });
    info.Remove("file");
    var bytes = File.ReadAllBytes(file);
    info["md5"] = Convert.ToHexStringLower(MD5.HashData(bytes));
    info["packageSize"] = bytes.Length;
    info["downloadUrl"] = $"http://127.0.0.1:{port}/download/{Uri.EscapeDataString(Path.GetFileName(file))}";
    return Reply(200, "ok", new JsonObject { ["info"] = info });
}

static string FindProjectDir()
{
    for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        if (File.Exists(Path.Combine(d.FullName, "StubServer.csproj"))) return d.FullName;
    return Directory.GetCurrentDirectory();
}
