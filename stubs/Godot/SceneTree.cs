// Stand-in for the Godot engine's C# API (GodotSharp): MainLoop, SceneTree (frame loop, host API), SceneTreeTimer, Timer.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Godot
{
    public partial class MainLoop : GodotObject
    {
        public new class MethodName : GodotObject.MethodName { }
        public new class SignalName : GodotObject.SignalName { }
        public new class PropertyName : GodotObject.PropertyName { }
        public virtual void _Initialize() { }
        public virtual bool _Process(double delta) => false;
        public virtual void _Finalize() { }
    }

    public partial class SceneTree : MainLoop
    {
        public new class MethodName : MainLoop.MethodName { public static readonly StringName Quit = "quit", ReloadCurrentScene = "reload_current_scene"; }
        public new class SignalName : MainLoop.SignalName
        {
            public static readonly StringName ProcessFrame = "process_frame", PhysicsFrame = "physics_frame", NodeAdded = "node_added",
                NodeRemoved = "node_removed", TreeChanged = "tree_changed";
        }
        public new class PropertyName : MainLoop.PropertyName { }

        public const double FrameTime = 1.0 / 60.0;

        public Window Root { get; }
        public Window GetRoot() => Root;
        public Node CurrentScene { get; set; }
        public bool Paused { get; set; }

        // Host API (stand-in only).
        public static SceneTree Current { get; private set; }
        public bool QuitRequested { get; private set; }
        public int ExitCode { get; private set; }
        public long FrameCount { get; private set; }
        /// <summary>Seconds the last frame's process step took (wall clock), for Performance.</summary>
        internal static double LastProcessTime;

        private bool _initialized;
        private bool _reloadPending;
        private readonly List<SceneTreeTimer> _timers = new();
        private readonly LoopContext _context = new();
        private static readonly ConcurrentQueue<(GodotObject target, Action action)> _deferred = new(); // call_deferred is thread-safe in Godot
        private static readonly List<Node> _deleteQueue = new();
        private static readonly ConcurrentQueue<Action> _posted = new();

        public SceneTree()
        {
            Current = this;
            _deferred.Clear();
            _deleteQueue.Clear();
            _posted.Clear();
            DisplayServer.ResetClipboard();
            ResetState();
            Root = new Window { Name = "root" }; // enters the tree in Activate, after _Initialize, as in Godot
        }

        /// <summary>Resets the input helper's static per-run state (pending events, key state).</summary>
        partial void ResetState();
        /// <summary>Hands the events queued by Input.ParseInputEvent to Root.PushInput.</summary>
        partial void DeliverInput();
        /// <summary>Runs after _Process each frame (redraws).</summary>
        partial void AfterProcess();

        public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
        {
            var t = new SceneTreeTimer { TimeLeft = timeSec, ProcessAlways = processAlways };
            _timers.Add(t);
            return t;
        }

        /// <summary>As in Godot, the last call's exit code is the one the run ends with.</summary>
        public void Quit(int exitCode = 0)
        {
            QuitRequested = true;
            ExitCode = exitCode;
        }

        /// <summary>Frees the current scene and instantiates it again from the scene file it came from, at the end of the frame.</summary>
        public Error ReloadCurrentScene()
        {
            if (CurrentScene == null || string.IsNullOrEmpty(CurrentScene.SceneFilePath)) return Error.Unconfigured;
            _reloadPending = true;
            return Error.Ok;
        }

        public int GetNodeCount() { var l = new List<Node>(); Root.CollectTree(l); return l.Count; }

        /// <summary>Makes this the current tree, calls _Initialize once, then runs frames until Quit (returns its code) or maxFrames ran (returns 0).</summary>
        public int Run(int maxFrames = -1)
        {
            var prev = SynchronizationContext.Current;
            try { return RunFrames(maxFrames); }
            finally { SynchronizationContext.SetSynchronizationContext(prev); }
        }

        private int RunFrames(int maxFrames)
        {
            Activate();
            int frames = 0;
            while (!QuitRequested && (maxFrames < 0 || frames < maxFrames))
            {
                Step();
                frames++;
            }
            if (QuitRequested)
            {
                GD.Guard(_Finalize);
                Root.ExitAsRoot();
            }
            return QuitRequested ? ExitCode : 0;
        }

        private void Activate()
        {
            Current = this;
            SynchronizationContext.SetSynchronizationContext(_context);
            if (_initialized) return;
            _initialized = true;
            GD.Guard(_Initialize);
            // Godot's SceneTree.initialize: the script's _initialize runs first, then the root (autoloads,
            // main scene, nodes the script added) enters the tree and gets _Ready.
            Root.EnterAsRoot(this);
        }

        /// <summary>Runs one frame (1/60 s of game time); the loop's SynchronizationContext is current only meanwhile.</summary>
        public void Step()
        {
            var prev = SynchronizationContext.Current;
            try { StepFrame(); }
            finally { SynchronizationContext.SetSynchronizationContext(prev); }
        }

        private void StepFrame()
        {
            Activate();
            if (QuitRequested) return;
            var sw = Stopwatch.StartNew();
            FrameCount++;
            DeliverInput();
            EmitSignal(SignalName.ProcessFrame);
            foreach (var t in _timers.ToArray())
            {
                if (Paused && !t.ProcessAlways) continue;
                t.TimeLeft -= FrameTime;
                if (t.TimeLeft > 0) continue;
                t.TimeLeft = 0;
                _timers.Remove(t);
                t.EmitSignal(SceneTreeTimer.SignalName.Timeout);
            }
            var nodes = new List<Node>();
            Root.CollectTree(nodes);
            foreach (var n in nodes)
                if (IsInstanceValid(n) && n.CanProcess()) GD.Guard(() => n._PhysicsProcess(FrameTime));
            bool quit = false;
            GD.Guard(() => quit = _Process(FrameTime));
            if (quit) Quit();
            foreach (var n in nodes)
                if (IsInstanceValid(n) && n.CanProcess()) GD.Guard(() => n._Process(FrameTime));
            LastProcessTime = sw.Elapsed.TotalSeconds;
            AfterProcess();
            FlushMessages();
            if (_reloadPending) DoReload();
        }

        /// <summary>Sync-context posts, deferred calls (including ones queued meanwhile), then queued frees.</summary>
        private void FlushMessages()
        {
            while (_posted.TryDequeue(out var a)) GD.Guard(a);
            int guard = 0;
            while (_deferred.Count > 0 && guard++ < 100000)
            {
                _deferred.TryDequeue(out var call);
                var (target, action) = call;
                if (target is null || IsInstanceValid(target)) GD.Guard(action);
                if (_deferred.Count == 0) while (_posted.TryDequeue(out var a)) GD.Guard(a);
            }
            while (_deleteQueue.Count > 0)
            {
                var batch = _deleteQueue.ToArray();
                _deleteQueue.Clear();
                foreach (var n in batch) if (IsInstanceValid(n)) n.Free();
            }
        }

        private void DoReload()
        {
            _reloadPending = false;
            var old = CurrentScene;
            if (old == null) return;
            var packed = ResourceLoader.Load<PackedScene>(old.SceneFilePath);
            var parent = old.GetParent() ?? Root;
            old.Free();
            CurrentScene = null;
            if (packed == null) return;
            var scene = packed.Instantiate();
            parent.AddChild(scene);
            CurrentScene = scene;
        }

        internal static void Defer(GodotObject target, Action action) => _deferred.Enqueue((target, action));
        internal static void QueueDelete(Node node) => _deleteQueue.Add(node);
        /// <summary>Runs an action on the main loop at the end of the next frame (thread-safe).</summary>
        internal static void Post(Action action) => _posted.Enqueue(action);

        private sealed class LoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => _posted.Enqueue(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public partial class SceneTreeTimer : GodotObject
    {
        public new class SignalName : GodotObject.SignalName { public static readonly StringName Timeout = "timeout"; }
        public double TimeLeft { get; set; }
        internal bool ProcessAlways;
        public event Action Timeout { add => Connect(SignalName.Timeout, Callable.From(value)); remove => Disconnect(SignalName.Timeout, Callable.From(value)); }
    }

    public partial class Timer : Node
    {
        public new class MethodName : Node.MethodName { public static readonly StringName Start = "start", Stop = "stop"; }
        public new class SignalName : Node.SignalName { public static readonly StringName Timeout = "timeout"; }
        public new class PropertyName : Node.PropertyName { }
    }
}
