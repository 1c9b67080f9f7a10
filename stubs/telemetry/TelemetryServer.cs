// Stand-in for the telemetry backend: stores each POSTed JSON body as one line of a file and answers 200.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

/// <summary>
/// Runs an HttpListener on a loopback port whose background loop hands each request to Handle: a
/// POST with a valid JSON body is re-serialized without indentation and appended under a lock, a
/// non-JSON body gets 400, and other methods get the success reply without anything being stored.
/// </summary>
public class TelemetryServer
{
    readonly HttpListener _listener = new();
    readonly object _fileLock = new();
    public int Port { get; }
    public string FilePath { get; }
    public string Url => $"http://127.0.0.1:{Port}/";

    /// <summary>Port 0 picks a free port.</summary>
    public TelemetryServer(int port = 8787, string filePath = "telemetry.jsonl")
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        FilePath = Path.GetFullPath(filePath);
        _listener.Prefixes.Add(Url);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                try { Handle(ctx); } catch { }
            }
        });
    }

    public void Stop() => _listener.Close();

    void Handle(HttpListenerContext ctx)
    {
        int status = 200;
        string reply = "{\"ok\":true}";
        if (ctx.Request.HttpMethod == "POST")
        {
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            try
            {
                using var doc = JsonDocument.Parse(body);
                string line = JsonSerializer.Serialize(doc.RootElement);
                lock (_fileLock) File.AppendAllText(FilePath, line + "\n");
            }
            catch (JsonException)
            {
                status = 400;
                reply = "{\"ok\":false,\"error\":\"body is not JSON\"}";
            }
        }
        byte[] bytes = Encoding.UTF8.GetBytes(reply);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    public static void Main(string[] args)
    {
        var server = new TelemetryServer(args.Length > 0 ? int.Parse(args[0]) : 8787, args.Length > 1 ? args[1] : "telemetry.jsonl");
        server.Start();
        Console.WriteLine($"Telemetry stand-in listening on {server.Url} (writing {server.FilePath})");
        Thread.Sleep(Timeout.Infinite);
    }
}
