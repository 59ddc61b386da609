// A plain stand-in for the sign-in service, which can't be had. It listens on 127.0.0.1 and answers
// what LoginManager asks:
//   GET /auth/google/start?redirect_to=URL  -> 302 to URL?token=..&username=..&refresh_token=..
//                                              (fresh tokens for each login, for the user it was started with)
//   GET /api/me  (Authorization: Bearer TOKEN) -> 200 {"username":..} for a token it issued, else 401
// Given a folder of scene files (--scenes DIR), it also stands in for the online scene source:
//   GET /api/scenes/random       -> {"data","slug","url","username"} for one of the folder's *.json
//   GET /api/scenes/SLUG/data    -> that scene's JSON
// Run: dotnet run --project stubs/SignInServer -- --port 8790 --user NAME [--scenes DIR]
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed class SignInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, string> _tokens = new();
    private readonly string _username;
    private readonly string _scenesDir;
    public string BaseUrl { get; }

    public SignInServer(int port, string username, string scenesDir = null)
    {
        _username = username;
        _scenesDir = scenesDir;
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            try { Handle(ctx); } catch (Exception e) { Console.Error.WriteLine($"[sign-in] {e.Message}"); }
            finally { ctx.Response.Close(); }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        Console.WriteLine($"[sign-in] {req.HttpMethod} {req.Url?.AbsolutePath}");
        if (req.Url?.AbsolutePath == "/auth/google/start" && req.QueryString["redirect_to"] is { Length: > 0 } redirect)
        {
            string token = NewToken(), refresh = NewToken();
            _tokens[token] = _username;
            string sep = redirect.Contains('?') ? "&" : "?";
            res.StatusCode = 302;
            res.RedirectLocation = $"{redirect}{sep}token={Uri.EscapeDataString(token)}&username={Uri.EscapeDataString(_username)}&refresh_token={Uri.EscapeDataString(refresh)}";
            return;
        }
        if (req.Url?.AbsolutePath == "/api/me")
        {
            string auth = req.Headers["Authorization"] ?? "";
            if (auth.StartsWith("Bearer ") && _tokens.TryGetValue(auth[7..], out var user))
            {
                Write(res, 200, JsonSerializer.Serialize(new { username = user }));
                return;
            }
            Write(res, 401, "{\"error\":\"unauthorized\"}");
            return;
        }
        if (_scenesDir != null && req.Url?.AbsolutePath.StartsWith("/api/scenes/") == true)
        {
            var scenes = Directory.GetFiles(_scenesDir, "*.json").OrderBy(f => f).ToArray();
            string path = req.Url.AbsolutePath;
            if (path == "/api/scenes/random" && scenes.Length > 0)
            {
                string slug = Path.GetFileNameWithoutExtension(scenes[Random.Shared.Next(scenes.Length)]);
                Write(res, 200, JsonSerializer.Serialize(new { data = $"/api/scenes/{slug}/data", slug, url = $"{BaseUrl}/scenes/{slug}", username = _username }));
                return;
            }
            var parts = path.Split('/');
            string file = parts.Length == 5 && parts[4] == "data" ? Path.Combine(_scenesDir, parts[3] + ".json") : null;
            if (file != null && scenes.Contains(file))
            {
                Write(res, 200, File.ReadAllText(file));
                return;
            }
        }
        Write(res, 404, "{\"error\":\"not found\"}");
    }

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    private static void Write(HttpListenerResponse res, int status, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        res.StatusCode = status;
        res.ContentType = "application/json";
        res.OutputStream.Write(bytes);
    }

    public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }

    public static void Main(string[] args)
    {
        int port = 8790;
        string user = "Player", scenes = null;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--user") user = args[i + 1];
            if (args[i] == "--scenes") scenes = Path.GetFullPath(args[i + 1]);
        }
        using var server = new SignInServer(port, user, scenes);
        Console.WriteLine($"[sign-in] stand-in listening on {server.BaseUrl} for user '{user}'");
        Thread.Sleep(Timeout.Infinite);
    }
}
