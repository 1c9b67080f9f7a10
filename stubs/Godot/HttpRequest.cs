// Stand-in for the Godot engine's C# API (GodotSharp): HttpRequest (System.Net.Http; GODOT_HTTP_ORIGIN redirects every request), HttpClient enums.
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Godot
{
    public partial class HttpClient : RefCounted
    {
        public enum Method { Get, Head, Post, Put, Delete, Options, Trace, Connect, Patch, Max }
        public enum Status { Disconnected, Resolving, CantResolve, Connecting, CantConnect, Connected, Requesting, Body, ConnectionError, TlsHandshakeError }
    }

    public partial class HttpRequest : Node
    {
        public new class MethodName : Node.MethodName { public static readonly StringName Request = "request"; }
        public new class SignalName : Node.SignalName { public static readonly StringName RequestCompleted = "request_completed"; }
        public new class PropertyName : Node.PropertyName { }

        public enum Result
        {
            Success, ChunkedBodySizeMismatch, CantConnect, CantResolve, ConnectionError, TlsHandshakeError, NoResponse,
            BodySizeLimitExceeded, BodyDecompressFailed, RequestFailed, DownloadFileCantOpen, DownloadFileWriteError, RedirectLimitReached, Timeout
        }

        private static readonly System.Net.Http.HttpClient _client = new(new SocketsHttpHandler { UseCookies = false }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private HttpClient.Status _status = HttpClient.Status.Disconnected;
        private CancellationTokenSource _cts;

        /// <summary>Seconds before the request fails with Result.Timeout; 0 = none.</summary>
        public double Timeout { get; set; }
        public HttpClient.Status GetHttpClientStatus() => _status;

        /// <summary>The URL actually used: with GODOT_HTTP_ORIGIN set, its scheme, host and port replace the URL's.</summary>
        internal static string Redirect(string url)
        {
            string origin = System.Environment.GetEnvironmentVariable("GODOT_HTTP_ORIGIN");
            if (string.IsNullOrEmpty(origin) || !Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
            return origin.TrimEnd('/') + u.PathAndQuery;
        }

        public Error Request(string url, string[] customHeaders = null, HttpClient.Method method = HttpClient.Method.Get, string requestData = "")
            => Send(url, customHeaders, method, Encoding.UTF8.GetBytes(requestData ?? ""));

        private Error Send(string url, string[] customHeaders, HttpClient.Method method, byte[] body)
        {
            if (!IsInsideTree()) { GD.PushError("HTTPRequest must be in the tree."); return Error.Unconfigured; }
            if (_status != HttpClient.Status.Disconnected) { GD.PushError("HTTPRequest is processing a request. Wait for completion or cancel it before attempting a new one."); return Error.Busy; }
            // Godot's own HTTPRequest reads no GODOT_HTTP_ORIGIN variable, so only this stub
            // rewrites where a request goes through Redirect before the scheme check.
            if (!Uri.TryCreate(Redirect(url), UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https")) return Error.InvalidParameter;

            var msg = new HttpRequestMessage(new HttpMethod(method.ToString().ToUpperInvariant()), uri);
            string contentType = null;
            foreach (var h in customHeaders ?? System.Array.Empty<string>())
            {
                int c = h.IndexOf(':');
                if (c <= 0) continue;
                string name = h.Substring(0, c).Trim(), value = h.Substring(c + 1).Trim();
                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = value;
                else msg.Headers.TryAddWithoutValidation(name, value);
            }
            if (body.Length > 0 || method is HttpClient.Method.Post or HttpClient.Method.Put or HttpClient.Method.Patch)
            {
                msg.Content = new ByteArrayContent(body);
                if (contentType != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            }
            _status = HttpClient.Status.Requesting;
            _cts = Timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(Timeout)) : new CancellationTokenSource();
            var cts = _cts;
            Task.Run(async () =>
            {
                long result = (long)Result.Success, code = 0;
                string[] headers = System.Array.Empty<string>();
                byte[] data = System.Array.Empty<byte>();
                try
                {
                    using var resp = await _client.SendAsync(msg, cts.Token).ConfigureAwait(false);
                    code = (long)resp.StatusCode;
                    headers = resp.Headers.Concat(resp.Content.Headers).Select(h => h.Key + ": " + string.Join(", ", h.Value)).ToArray();
                    data = await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { result = (long)Result.Timeout; }
                catch (HttpRequestException e) { result = (long)(e.InnerException is System.Net.Sockets.SocketException se && se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound ? Result.CantResolve : Result.CantConnect); }
                catch (Exception) { result = (long)Result.RequestFailed; }
                SceneTree.Post(() =>
                {
                    if (!IsInstanceValid(this) || _cts != cts) return;
                    _status = HttpClient.Status.Disconnected;
                    _cts = null;
                    EmitSignal(SignalName.RequestCompleted, result, code, headers, data);
                });
            });
            return Error.Ok;
        }

        public void CancelRequest()
        {
            _cts?.Cancel();
            _cts = null;
            _status = HttpClient.Status.Disconnected;
        }

        internal override void OnFree()
        {
            CancelRequest();
            base.OnFree();
        }
    }
}
