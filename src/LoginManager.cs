/*
 * Signs a user in through a browser page served by the auth service and keeps the returned token,
 * username and refresh token, saving them through SessionStorage. On desktop, LoginAsync opens a
 * loopback HttpListener on a port from GetFreePort and sends its /callback URL as redirect_to; a
 * background task passes the first request to HandleDesktopCallback. On Android the redirect is a
 * custom-scheme URL, and the host must pass it to HandleDeepLink. Both paths complete the shared
 * _loginTcs, which LoginAsync races against a timeout, then save the session and raise
 * LoginCompleted.
 */
using Godot;
using System;
using System.Net;
using System.Threading.Tasks;
using System.Text;
using System.Web;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

/// <summary>
/// LoginManager
/// Desktop: Uses HttpListener with random free port
/// Android: Uses deep link return (obvarex://auth/callback)
/// </summary>
public partial class LoginManager : Node
{
    /// <summary>
    /// Raised after a successful login, after a session is restored and after logout, so handlers
    /// must check IsLoggedIn rather than assume success.
    /// </summary>
    [Signal] public delegate void LoginCompletedEventHandler();

    public string BaseUrl { get; }
    public string Token { get; private set; }
    public string Username { get; private set; }
    public string RefreshToken { get; private set; }

    /// <summary>
    /// LoginAsync creates this and the desktop or deep-link path completes it. Every completion
    /// uses TrySetResult, so a second outcome is ignored.
    /// </summary>
    private TaskCompletionSource<bool> _loginTcs;
    private HttpListener _listener;

    private readonly SessionStorage _sessionStorage = new SessionStorage();

    public LoginManager(string baseUrl)
    {
        // AUTH_BASE_URL points every screen's sign-in at another service (the stand-in on this machine).
        BaseUrl = (System.Environment.GetEnvironmentVariable("AUTH_BASE_URL") ?? baseUrl).TrimEnd('/');
        // A stored token makes IsLoggedIn true straight after construction, before any LoginAsync
        // call.
        LoadSavedSession();
    }

    public void LoadSavedSession()
    {
        var session = _sessionStorage.LoadSession();
        if (session != null)
        {
            Token = session.Token;
            Username = session.Username;
            RefreshToken = session.RefreshToken;
            GD.Print("[LoginManager] Session restored: " + Username);
            // Deferred to idle time, so code that connects to LoginCompleted right after
            // constructing the manager still receives the restore notice.
            CallDeferred("EmitLoginCompletedSafe");
        }
    }

    /// <summary>
    /// Only the token counts: a username without a token still reads as logged out.
    /// </summary>
    public bool IsLoggedIn() => !string.IsNullOrEmpty(Token);

    public void Logout()
    {
        Token = null;
        Username = null;
        RefreshToken = null;
        _sessionStorage.ClearSession();
        GD.Print("[LoginManager] Logged out");
        // The same LoginCompleted signal announces logout, with Token now null.
        EmitLoginCompletedSafe();
    }

    /// <summary>
    /// Start login flow. Call from UI.
    /// </summary>
    public async Task<bool> LoginAsync(int timeoutMs = 180000)
    {
        // An existing token returns true at once, with no request to the server and no check that
        // the token is still accepted.
        if (IsLoggedIn()) return true;

        _loginTcs = new TaskCompletionSource<bool>();

        var isAndroid = OS.GetName() == "Android";

        if (isAndroid)
        {
            var callback = "obvarex://auth/callback";
            var url = $"{BaseUrl}/auth/google/start?redirect_to={Uri.EscapeDataString(callback)}";
            OS.ShellOpen(url);
            GD.Print("[LoginManager] Android login started (deep link)");
        }
        else
        {
            // The port is chosen first, then reused for both the redirect URL and the listener
            // prefix. HttpListener requires the prefix to end in '/', and /callback falls under
            // it.
            var port = GetFreePort();
            var callback = $"http://127.0.0.1:{port}/callback";
            var prefix = $"http://127.0.0.1:{port}/";

            _listener = new HttpListener();
            _listener.Prefixes.Add(prefix);

            try
            {
                _listener.Start();
                GD.Print($"[LoginManager] HTTP listener started on port {port}");
            }
            catch (Exception ex)
            {
                GD.PrintErr("[LoginManager] Failed to start listener: " + ex.Message);
                // Nothing awaits the new source yet, so the method returns false directly as well.
                _loginTcs.TrySetResult(false);
                return false;
            }

            var url = $"{BaseUrl}/auth/google/start?redirect_to={Uri.EscapeDataString(callback)}";
            OS.ShellOpen(url);
            GD.Print($"[LoginManager] Desktop login started on port {port}");
            GD.Print("[LoginManager] Waiting for callback at: " + callback);


            // Wait for first request in background
            _ = Task.Run(async () =>
            {
                try
                {
                    GD.Print("[LoginManager] Waiting for HTTP request...");
                    var ctx = await _listener.GetContextAsync();
                    GD.Print($"[LoginManager] Received request: {ctx.Request.Url?.AbsolutePath}");
                    await HandleDesktopCallback(ctx);
                }
                catch (HttpListenerException ex)
                {
                    // Stopping the listener while it waits, as CleanupListener does after a
                    // timeout, ends GetContextAsync with an exception. Both catches report false.
                    GD.PrintErr("[LoginManager] Listener stopped: " + ex.Message);
                    _loginTcs.TrySetResult(false);
                }
                catch (Exception ex)
                {
                    GD.PrintErr("[LoginManager] Listener error: " + ex.Message);
                    _loginTcs.TrySetResult(false);
                }
            });
        }

        // The default of 180000 ms is three minutes. If the callback wins, the delay keeps
        // running, but its result is not used.
        var timeoutTask = Task.Delay(timeoutMs);
        var completed = await Task.WhenAny(_loginTcs.Task, timeoutTask);

        if (completed == timeoutTask)
        {
            GD.Print("[LoginManager] Login timed out");
            // On Android there is no listener, so _listener?.IsListening is null and cleanup does
            // nothing.
            CleanupListener();
            return false;
        }

        // The winner here is the already-finished login task, so .Result does not block.
        var result = ((Task<bool>)completed).Result;
        GD.Print($"[LoginManager] Login result: {result}");
        return result;
    }

    private async Task HandleDesktopCallback(HttpListenerContext ctx)
    {
        GD.Print($"[LoginManager] Processing callback from: {ctx.Request.Url?.AbsolutePath}");
        
        // Properties are overwritten even on failure. With no query, an empty string parses to an
        // empty collection, so Token becomes null and success is false.
        var query = HttpUtility.ParseQueryString(ctx.Request.Url?.Query ?? "");
        Token = query["token"];
        Username = query["username"];
        RefreshToken = query["refresh_token"];
        GD.Print("[LoginManager] Extracted - Token: " + (string.IsNullOrEmpty(Token) ? "MISSING" : "present") + ", Username: " + Username);

        var success = !string.IsNullOrEmpty(Token);
        
        if (success)
        {
            // The session is stored with an expiry 30 days after the current UTC time.
            _sessionStorage.SaveSession(Token, Username, DateTime.UtcNow.AddDays(30), RefreshToken);
            GD.Print("[LoginManager] Desktop login success: " + Username);
        }
        else
        {
            GD.PrintErr("[LoginManager] No token received in callback");
        }

        // Send response back to browser using the response stream
        var html = @"
<!doctype html>
<html style='background:#0d1117;color:#e6edf3;font-family:system-ui;'>
  <head><meta charset='utf-8'><title>Obvarex - Login Success</title></head>
  <body style='display:flex;align-items:center;justify-content:center;height:100vh;margin:0;'>
    <div style='text-align:center;'>
      <h1 style='font-size:4em;margin:0;'>✓</h1>
      <h2>Login Successful!</h2>
      <p>You can now close this tab and return to Obvarex.</p>
    </div>
  </body>
</html>";
        // The browser gets this same page whether or not a token arrived. ContentLength64 uses the
        // UTF-8 byte count rather than the character count, because the check mark takes several
        // bytes.
        var buffer = Encoding.UTF8.GetBytes(html);
        ctx.Response.ContentType = "text/html";
        ctx.Response.ContentLength64 = buffer.Length;
        ctx.Response.StatusCode = 200;
        
        try
        {
            // Write directly to the response body stream and close it.
            await ctx.Response.OutputStream.WriteAsync(buffer);
            ctx.Response.Close();
        }
        catch (Exception ex)
        {
            GD.PrintErr("[LoginManager] Error sending response: " + ex.Message);
        }

        // The result is set only after the response has been attempted, so LoginAsync returns once
        // the page is written or the write has failed.
        _loginTcs.TrySetResult(success);

        if (success)
        {
            EmitLoginCompletedSafe();
        }

        // Stopping here ensures the one-shot listener serves no further requests.
        CleanupListener();
    }

    public async Task<string> GetMeAsync()
    {
        // With no token, the method returns null without any network call.
        if (string.IsNullOrEmpty(Token)) return null;

        // A new client is created for each call and disposed when the method returns.
        using var client = new System.Net.Http.HttpClient();
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", Token);

        try
        {
            // On success the raw response body is returned unparsed. Failure statuses and
            // exceptions both give null, so callers cannot tell them apart.
            var response = await client.GetAsync($"{BaseUrl}/api/me");
            if (response.IsSuccessStatusCode)
                return await response.Content.ReadAsStringAsync();

            GD.PrintErr($"[LoginManager] /api/me failed: {response.StatusCode}");
        }
        catch (Exception ex)
        {
            GD.PrintErr("[LoginManager] GetMeAsync exception: " + ex.Message);
        }

        return null;
    }

    private void CleanupListener()
    {
        // The guard makes repeated calls harmless; a listener that is not listening is left as it
        // is.
        if (_listener?.IsListening == true)
        {
            try { _listener.Stop(); } catch { }
            try { _listener.Close(); } catch { }
            _listener = null;
        }
    }

    // ===== DEEP LINK (for Android) =====
    
    /// <summary>
    /// Call this from the deep link handler when Android returns with obvarex://auth/callback
    /// Example: obvarex://auth/callback?token=xxx&username=yyy
    /// </summary>
    public void HandleDeepLink(string url)
    {
        // Only the part before '?' or '#' is logged, so tokens stay out of the log. A null url
        // prints as empty, and new Uri then throws into the catch below.
        GD.Print("[LoginManager] Deep link received: " + url?.Split('?', '#')[0]);
        try
        {
            // Parse URL - can be obvarex://auth/callback?token=...&username=... or #access_token=...
            var uri = new Uri(url);
            var query = uri.Query;

            if (!string.IsNullOrEmpty(query) && query.StartsWith("?"))
            {
                query = query.Substring(1);
            }

            if (string.IsNullOrEmpty(query))
            {
                query = uri.Fragment;
                if (query.StartsWith("#"))
                {
                    query = query.Substring(1);
                }
            }

            var parms = HttpUtility.ParseQueryString(query);
            // A "token" parameter wins over "access_token" when both are present.
            Token = parms["token"] ?? parms["access_token"];
            Username = parms["username"];
            RefreshToken = parms["refresh_token"];

            if (!string.IsNullOrEmpty(Token))
            {
                _sessionStorage.SaveSession(Token, Username, DateTime.UtcNow.AddDays(30), RefreshToken);
                GD.Print("[LoginManager] Deep link login success: " + Username);
                // The null-conditional covers deep links that arrive with no pending LoginAsync.
                // In that case only the session is saved and the signal raised.
                _loginTcs?.TrySetResult(true);
                EmitLoginCompletedSafe();
            }
            else
            {
                GD.PrintErr("[LoginManager] No token in deep link");
                _loginTcs?.TrySetResult(false);
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr("[LoginManager] Deep link parse error: " + ex.Message);
            _loginTcs?.TrySetResult(false);
        }
        finally
        {
            // Cleared so a later deep link cannot complete an old source. A pending LoginAsync
            // already holds its Task.
            _loginTcs = null;
        }
    }

    // ===== HELPERS =====

    private void EmitLoginCompletedSafe()
    {
        // Emission is deferred to the main loop, so handlers still run there when this is reached
        // from the background task in HandleDesktopCallback.
        CallDeferred(Node.MethodName.EmitSignal, SignalName.LoginCompleted);
    }

    private static int GetFreePort()
    {
        // Port 0 lets the OS pick a free loopback port. The probe is stopped at once so
        // HttpListener can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
