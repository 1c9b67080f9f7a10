/*
 * Writes runtime errors as JSON lines to a crash log in the user data folder and posts them as
 * JSON to a telemetry endpoint through one shared HttpRequest child. _Ready hooks process-wide
 * exception events, reads the version and creates the request node, then defers DeferredInit.
 * DeferredInit picks a session id and queues lines left in the log from earlier runs. Unhandled
 * exceptions reach only the file. CaptureError writes the file, shows the overlay, posts at once
 * and tells the profiler. _Process drains queued lines whenever the request node is idle.
 */
using Godot;
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

[ScriptPath("res://autoload/ErrorHandler.cs")]
public partial class ErrorHandler : Node
{
    // Auto-uploads game crashes to cloud so you see EVERY player's errors
    
    private const string CrashLogPath = "user://crash_log.jsonl";
    private const string TelemetryEndpoint = "https://telemetry.example/api/telemetry";
    
    /// <summary>
    /// SendError and _Process share this node and only start a request while its status is
    /// Disconnected, so at most one post is in flight; an error raised meanwhile is kept only in
    /// the crash log.
    /// </summary>
    private HttpRequest _httpRequest;
    /// <summary>
    /// Null until DeferredInit runs, so entries written before then record "unknown" as the session
    /// id.
    /// </summary>
    private string _sessionId;
    private string _gameVersion = "dev";
    private readonly List<string> _pendingErrors = new List<string>();
    
    public override void _Ready()
    {
        // Hook into unhandled exceptions
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        // Unobserved task exceptions are raised on the finalizer thread, so this handler passes the
        // error to the main thread with CallDeferred.
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        
        // Get version
        if (Godot.FileAccess.FileExists("res://version.cfg"))
        {
            // The version text is trimmed of surrounding whitespace; if the file is missing or
            // cannot be opened, "dev" remains.
            var file = Godot.FileAccess.Open("res://version.cfg", Godot.FileAccess.ModeFlags.Read);
            if (file != null)
            {
                _gameVersion = file.GetAsText().StripEdges();
                file.Close();
            }
        }
        
        // Create HTTP request node
        _httpRequest = new HttpRequest();
        _httpRequest.Timeout = 5;
        AddChild(_httpRequest);
        
        // Deferred to the end of the frame, after the other nodes have run _Ready, so the profiler
        // lookup can find its node.
        CallDeferred(nameof(DeferredInit));
    }
    
    private void DeferredInit()
    {
        var profiler = GetNodeOrNull<Profiler>("/root/Profiler");
        // Uses the profiler's session id when present so both share one id; otherwise it takes the
        // first 12 hex characters of a dash-free GUID.
        _sessionId = profiler?.SessionId ?? System.Guid.NewGuid().ToString("N")[..12];
        
        // Load and send any unsent crash logs
        SendUnsentCrashLogs();
    }
    
    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        var error = e.ExceptionObject is Exception ex 
            ? $"UNHANDLED: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}"
            : $"UNHANDLED: {e.ExceptionObject}";
        
        // This runs on the thread that threw, and the process ends right after it, so only the
        // crash log is written here; the next start uploads it.
        WriteCrashLog(error, "unhandled_exception");
    }
    
    private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        // Flatten unwraps nested AggregateExceptions; only the first inner exception's message and
        // trace are kept.
        var error = $"UNOBSERVED_TASK: {e.Exception.Flatten().InnerException?.Message}\n{e.Exception.Flatten().InnerException?.StackTrace}";
        e.SetObserved();
        CallDeferred(MethodName.CaptureError, error, "unobserved_task");
    }
    
    /// <summary>
    /// Touches nodes and the HttpRequest, so it must run on the main thread; off-thread callers
    /// defer to it as the task handler does.
    /// </summary>
    public void CaptureError(string message, string source = "runtime")
    {
        // Write to local crash log
        WriteCrashLog(message, source);
        
        // Show error overlay
        var overlay = GetNodeOrNull("/root/ErrorOverlay");
        if (overlay != null && overlay.HasMethod("ShowError"))
            overlay.Call("ShowError", message);
        
        // Send to cloud immediately
        SendError(message, source);
        
        // Also log as profiler error metric
        var profiler = GetNodeOrNull<Profiler>("/root/Profiler");
        profiler?.LogError(message);
    }
    
    private void WriteCrashLog(string message, string source)
    {
        // Every IO failure is swallowed so that logging an error cannot raise another exception
        // inside a handler.
        try
        {
            var path = ProjectSettings.GlobalizePath(CrashLogPath);
            // One JSON object per line. "sent" is written as false, and SendUnsentCrashLogs skips
            // only entries where it is true.
            var entry = Json.Stringify(new Godot.Collections.Dictionary
            {
                ["timestamp"] = Time.GetUnixTimeFromSystem(),
                ["session_id"] = _sessionId ?? "unknown",
                ["version"] = _gameVersion,
                ["source"] = source,
                ["message"] = message,
                ["os"] = OS.GetName(),
                ["sent"] = false
            });
            // Append mode, and the using declaration closes the writer after each line, so the
            // entry is on disk before the process ends.
            using var writer = new StreamWriter(path, true);
            writer.WriteLine(entry);
        }
        catch { }
    }
    
    private void SendError(string message, string source)
    {
        if (_httpRequest == null) return;
        
        // Don't spam - max 1 in-flight request
        if (_httpRequest.GetHttpClientStatus() != HttpClient.Status.Disconnected)
            return;
        
        var data = Json.Stringify(new Godot.Collections.Dictionary
        {
            ["session_id"] = _sessionId ?? "unknown",
            ["version"] = _gameVersion,
            ["trigger"] = "error",
            ["timestamp"] = Time.GetUnixTimeFromSystem(),
            ["error_source"] = source,
            ["error"] = message,
            ["os"] = OS.GetName(),
            ["os_version"] = OS.GetVersion(),
            ["gpu"] = RenderingServer.GetVideoAdapterName()
        });
        
        var headers = new[] { "Content-Type: application/json" };
        _httpRequest.Request(TelemetryEndpoint, headers, HttpClient.Method.Post, data);
    }
    
    private void SendUnsentCrashLogs()
    {
        var path = ProjectSettings.GlobalizePath(CrashLogPath);
        if (!File.Exists(path)) return;
        
        try
        {
            var lines = File.ReadAllLines(path);
            
            // Clear the log file (we've loaded it)
            File.WriteAllText(path, "");
            
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var data = Json.ParseString(line);
                if (data.VariantType != Variant.Type.Dictionary) continue;
                var dict = data.AsGodotDictionary();
                
                // An entry without "sent" counts as unsent.
                if (dict.ContainsKey("sent") && (bool)dict["sent"]) continue;
                
                _pendingErrors.Add(line);
            }
        }
        catch { }
    }
    
    /// <summary>
    /// Starts at most one queued entry per frame, and only when the shared request is idle, so
    /// retries and live posts never overlap.
    /// </summary>
    public override void _Process(double delta)
    {
        // Send pending errors
        if (_pendingErrors.Count > 0 && _httpRequest != null)
        {
            if (_httpRequest.GetHttpClientStatus() == HttpClient.Status.Disconnected)
            {
                var entry = _pendingErrors[0];
                _pendingErrors.RemoveAt(0);
                
                var headers = new[] { "Content-Type: application/json" };
                // The stored line is embedded as a string field, so the server receives the
                // original JSON text along with the current session id and version.
                var data = Json.Stringify(new Godot.Collections.Dictionary
                {
                    ["session_id"] = _sessionId ?? "unknown",
                    ["version"] = _gameVersion,
                    ["trigger"] = "crash_log_retry",
                    ["timestamp"] = Time.GetUnixTimeFromSystem(),
                    ["original_entry"] = entry
                });
                _httpRequest.Request(TelemetryEndpoint, headers, HttpClient.Method.Post, data);
            }
        }
    }
    
    public override void _ExitTree()
    {
        // Unsubscribing stops the static events from calling into a node that has left the tree.
        AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
    }
}
