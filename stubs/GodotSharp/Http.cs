// A plain stand-in for the Godot engine's C# API: HttpRequest, doing real requests through
// System.Net.Http (redirects are returned, not followed, as the engine's callers here expect).
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Godot
{
    public partial class HttpClient : RefCounted
    {
        public enum Method { Get, Head, Post, Put, Delete, Options, Trace, Connect, Patch, Max }
    }

    public partial class HttpRequest : Node
    {
        public enum Result { Success, ChunkedBodySizeMismatch, CantConnect, CantResolve, ConnectionError, TlsHandshakeError, NoResponse, BodySizeLimitExceeded, BodyDecompressFailed, RequestFailed, DownloadFileCantOpen, DownloadFileWriteError, RedirectLimitReached, Timeout }
        public new class SignalName : Node.SignalName { public static readonly StringName RequestCompleted = "request_completed"; }
        public double Timeout { get; set; }
        public string DownloadFile { get; set; } = "";
        public int BodySizeLimit { get; set; } = -1;
        public int MaxRedirects { get; set; } = 8;
        public event Action<long, long, string[], byte[]> RequestCompleted { add => On(SignalName.RequestCompleted, value); remove => Off(SignalName.RequestCompleted, value); }

        public Error Request(string url, string[] customHeaders = null, HttpClient.Method method = HttpClient.Method.Get, string requestData = "")
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return Error.InvalidParameter;
            Task.Run(async () =>
            {
                long result = (long)Result.Success, code = 0;
                string[] headers = Array.Empty<string>();
                byte[] body = Array.Empty<byte>();
                try
                {
                    using var http = new System.Net.Http.HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
                    if (Timeout > 0) http.Timeout = TimeSpan.FromSeconds(Timeout);
                    var msg = new HttpRequestMessage(new HttpMethod(method.ToString().ToUpperInvariant()), uri);
                    foreach (var h in customHeaders ?? Array.Empty<string>())
                    {
                        int colon = h.IndexOf(':');
                        if (colon > 0) msg.Headers.TryAddWithoutValidation(h[..colon].Trim(), h[(colon + 1)..].Trim());
                    }
                    if (!string.IsNullOrEmpty(requestData)) msg.Content = new StringContent(requestData);
                    using var resp = await http.SendAsync(msg);
                    code = (long)resp.StatusCode;
                    headers = resp.Headers.Concat(resp.Content.Headers).Select(h => $"{h.Key}: {string.Join(", ", h.Value)}").ToArray();
                    body = await resp.Content.ReadAsByteArrayAsync();
                    if (!string.IsNullOrEmpty(DownloadFile) && code == 200)
                    {
                        await File.WriteAllBytesAsync(ProjectSettings.GlobalizePath(DownloadFile), body);
                        body = Array.Empty<byte>();
                    }
                }
                catch (HttpRequestException e) when (e.InnerException is System.Net.Sockets.SocketException se && se.SocketErrorCode is System.Net.Sockets.SocketError.HostNotFound or System.Net.Sockets.SocketError.TryAgain or System.Net.Sockets.SocketError.NoData)
                {
                    result = (long)Result.CantResolve;
                }
                catch (HttpRequestException) { result = (long)Result.CantConnect; }
                catch (TaskCanceledException) { result = (long)Result.Timeout; }
                catch (Exception) { result = (long)Result.RequestFailed; }
                MainLoopQueue.Defer(() => { if (!IsFreed) EmitSignal(SignalName.RequestCompleted, result, code, headers, body); });
            });
            return Error.Ok;
        }
        public void CancelRequest() { }
    }
}
