using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Xunit;

/// <summary>
/// Profiler and ErrorHandler post to the telemetry stand-in (started here on 127.0.0.1),
/// the crash log, the error overlay, Profiler's panel and PerfOverlay.
/// </summary>
public sealed class TelemetryTests : IDisposable
{
    private readonly string _origin = Environment.GetEnvironmentVariable("GODOT_HTTP_ORIGIN");
    private readonly string _dir = Directory.CreateTempSubdirectory("telemetry-test-").FullName;
    private readonly List<Host> _hosts = new();
    private TelemetryServer _server;

    // A test holds a pool thread while it steps frames, and the server stand-in handles each post
    // synchronously on another: at the default minimum (the core count) a post's continuations
    // could wait most of a second for the pool to grow, past a snapshot's wait.
    static TelemetryTests()
    {
        ThreadPool.GetMinThreads(out int workers, out int io);
        ThreadPool.SetMinThreads(Math.Max(workers, 16), io);
    }

    public void Dispose()
    {
        foreach (var h in _hosts) h.Dispose();
        _server?.Stop();
        Environment.SetEnvironmentVariable("GODOT_HTTP_ORIGIN", _origin);
        Directory.Delete(_dir, true);
    }

    /// <summary>Points telemetry at a started server, or (up = false) at a port nothing listens on.</summary>
    private Host Start(bool up = true, bool game = true)
    {
        var server = new TelemetryServer(0, Path.Combine(_dir, "telemetry.jsonl"));
        if (up) { _server = server; server.Start(); }
        Environment.SetEnvironmentVariable("GODOT_HTTP_ORIGIN", server.Url);
        var host = new Host(game);
        _hosts.Add(host);
        return host;
    }

    /// <summary>The posts the server got with this trigger.</summary>
    private List<JsonElement> Posts(string trigger)
    {
        string path = Path.Combine(_dir, "telemetry.jsonl");
        if (!File.Exists(path)) return new();
        var posts = new List<JsonElement>();
        foreach (var line in File.ReadAllLines(path))
        {
            try { posts.Add(JsonDocument.Parse(line).RootElement); } catch (JsonException) { } // a line still being written
        }
        return posts.Where(p => p.GetProperty("trigger").GetString() == trigger).ToList();
    }

    private static bool StepUntil(Host host, Func<bool> done, int frames = 400)
    {
        for (int i = 0; i < frames; i++)
        {
            if (done()) return true;
            host.Step();
            Thread.Sleep(2);
        }
        return done();
    }

    /// <summary>Dismisses the distance-0 tutorial tips, which pause the tree (and so the autoloads).</summary>
    private static void SkipTutorials(Host host)
    {
        var tutorial = host.Main.GetNode("OverlayLayer/TutorialOverlay");
        for (int i = 0; i < 10 && host.Tree.Paused; i++) { tutorial.Call("Dismiss"); host.Step(); }
        Assert.False(host.Tree.Paused);
    }

    /// <summary>Faulted tasks that nobody observes: the runtime raises UnobservedTaskException for each on the finalizer thread.</summary>
    private static void ThrowInTasks(params string[] messages)
    {
        Fault(messages);
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Fault(string[] messages)
    {
        foreach (var m in messages)
        {
            var task = Task.Run(() => throw new InvalidOperationException(m));
            while (!task.IsCompleted) Thread.Sleep(1);
        }
    }

    /// <summary>The host's crash log lines that hold the message.</summary>
    private static string[] CrashLog(Host host, string message) =>
        File.ReadAllLines(Path.Combine(host.UserDir, "crash_log.jsonl")).Where(l => l.Contains(message)).ToArray();

    private static bool OverlayShown(Host host) => host.Get<ErrorOverlay>("/root/ErrorOverlay").GetChild<Control>(0).Visible;

    [Fact]
    public void GameRunPostsSessionStartAndPeriodicSnapshots()
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var host = Start();
        SkipTutorials(host);
        Assert.True(StepUntil(host, () => Posts("periodic").Count >= 2, 700));

        Assert.Single(Posts("session_start"));
        var snapshot = Posts("periodic")[^1];
        var categories = snapshot.GetProperty("timing").EnumerateArray().Select(t => t.GetProperty("category").GetString()).ToHashSet();
        Assert.Superset(new HashSet<string> { Profiler.CatProcess, Profiler.CatDraw }, categories);
        Assert.Equal(120, snapshot.GetProperty("frame_stats").GetProperty("samples").GetInt32());
        Assert.InRange(snapshot.GetProperty("uptime_s").GetDouble(), 0, clock.Elapsed.TotalSeconds);
    }

    [Fact]
    public void ExceptionLeavesCrashLogOverlayAndErrorPost()
    {
        var host = Start();
        ThrowInTasks("telemetry test boom");
        host.Step();

        var entry = JsonDocument.Parse(Assert.Single(CrashLog(host, "telemetry test boom"))).RootElement;
        Assert.Equal("unobserved_task", entry.GetProperty("source").GetString());
        Assert.False(entry.GetProperty("sent").GetBoolean());
        Assert.True(OverlayShown(host));
        Assert.True(StepUntil(host, () => Posts("error").Any(p => p.TryGetProperty("error_source", out var s) && s.GetString() == "unobserved_task")));
        Assert.Contains("telemetry test boom", Posts("error")[0].GetProperty("error").GetString());
    }

    [Fact]
    public void F3ShowsPerfOverlayAndCopyFillsClipboard()
    {
        var host = Start();
        var perf = host.Main.GetNode<PerfOverlay>("OverlayLayer/PerfOverlay");
        host.Key(Key.F3);
        host.Step(29);

        Assert.True(perf.Visible);
        Assert.True(Assert.Single(perf.FindChildren("*", "", true, false).OfType<PerfOverlaySparkline>()).IsVisibleInTree());

        var copy = perf.FindChildren("*", "", true, false).OfType<Button>().Single(b => b.Text == "[COPY REPORT]");
        host.ClickAt(copy.GetGlobalRect().GetCenter());
        host.Step();
        Assert.Contains("--- FPS History (last ", DisplayServer.ClipboardGet());
        Assert.EndsWith("=== END REPORT ===\n", DisplayServer.ClipboardGet());
        Assert.Equal("COPIED!", copy.Text);

        host.Key(Key.F3);
        Assert.False(perf.Visible);
    }

    [Fact]
    public void F3TogglesProfilerPanelWhereNoPerfOverlayTakesIt()
    {
        // In the main scene PerfOverlay gets F3 first (input runs in reverse tree order) and marks
        // it handled; the autoloads alone, as a SceneTree script has them, leave it to Profiler.
        var host = Start(game: false);
        var profiler = host.Get<Profiler>("/root/Profiler");
        var panel = profiler.GetChild<Control>(0);
        profiler.Begin("test_draw", "Test draw", Profiler.CatDraw);
        profiler.End("test_draw");
        host.Key(Key.F3);
        host.Step(2);
        Assert.True(panel.Visible);

        host.Key(Key.F3);
        Assert.False(panel.Visible);
        Assert.True(StepUntil(host, () => Posts("periodic").Count > 0, 320));
        var timing = Posts("periodic")[0].GetProperty("timing").EnumerateArray().Single(t => t.GetProperty("key").GetString() == "test_draw");
        Assert.Equal(Profiler.CatDraw, timing.GetProperty("category").GetString());
    }

    [Fact]
    public void ServerDownKeepsCrashLogForTheNextStart()
    {
        var host = Start(up: false);
        var errors = new StringWriter();
        var stderr = Console.Error;
        Console.SetError(errors);
        try
        {
            ThrowInTasks("telemetry test offline");
            host.Step();
            Assert.True(OverlayShown(host));
            var request = host.Get<ErrorHandler>("/root/ErrorHandler").GetChild<HttpRequest>(0);
            Assert.True(StepUntil(host, () => request.GetHttpClientStatus() == HttpClient.Status.Disconnected));
            Assert.Contains("\"sent\":false", Assert.Single(CrashLog(host, "telemetry test offline")));
            Assert.True(!errors.ToString().Contains("ERROR"), errors.ToString());

            // The next start (its deferred init, run again once the old log is in its user dir),
            // with the server up, sends the unsent line and empties the log.
            var next = Start();
            File.Copy(Path.Combine(host.UserDir, "crash_log.jsonl"), Path.Combine(next.UserDir, "crash_log.jsonl"));
            next.Get<ErrorHandler>("/root/ErrorHandler").Call("DeferredInit");
            SkipTutorials(next);
            Assert.True(StepUntil(next, () => Posts("crash_log_retry").Any(p => p.GetProperty("original_entry").GetString().Contains("telemetry test offline"))));
            Assert.DoesNotContain("telemetry test offline", File.ReadAllText(Path.Combine(next.UserDir, "crash_log.jsonl")));
        }
        finally { Console.SetError(stderr); }
    }

    [Fact]
    public void ErrorWhileAPostIsInFlightIsLoggedAndRidesTheNextSnapshot()
    {
        var host = Start();
        SkipTutorials(host);
        ThrowInTasks("telemetry test first", "telemetry test second");
        host.Step();

        // Both errors reach the crash log in one frame; whichever comes second finds both request
        // nodes (ErrorHandler's and Profiler's) busy, so only Profiler's log carries it, in the
        // next snapshot.
        Assert.Single(CrashLog(host, "telemetry test first"));
        Assert.Single(CrashLog(host, "telemetry test second"));
        Assert.True(StepUntil(host, () => Posts("periodic").Any(p => p.TryGetProperty("errors", out _)), 400));
        var posted = Posts("error").Select(p => p.GetProperty("error").GetString()).ToList();
        Assert.Equal(2, posted.Count);
        Assert.Single(posted.Distinct());
        var logged = Posts("periodic").Single(p => p.TryGetProperty("errors", out _)).GetProperty("errors").EnumerateArray().Select(e => e.GetString()).ToList();
        Assert.Contains(logged, e => e.Contains("telemetry test first"));
        Assert.Contains(logged, e => e.Contains("telemetry test second"));
    }
}
