// Stand-in for the Godot engine's C# API (GodotSharp): OS, Time, Engine, Performance, RenderingServer, DisplayServer (stand-in figures).
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Godot
{
    public static partial class OS
    {
        private static string[] _userArgs;

        /// <summary>Host API: sets what GetCmdlineUserArgs answers (default: the process arguments after "--" or "++").</summary>
        public static void SetCmdlineUserArgs(string[] args) => _userArgs = args ?? System.Array.Empty<string>();
        public static string[] GetCmdlineUserArgs()
        {
            if (_userArgs != null) return _userArgs;
            var a = Environment.GetCommandLineArgs();
            int i = System.Array.FindIndex(a, x => x == "--" || x == "++");
            return i < 0 ? System.Array.Empty<string>() : a.Skip(i + 1).ToArray();
        }
        /// <summary>
        /// Every OS but Windows and macOS is named "Linux" here; Godot also reports names such as
        /// "FreeBSD" or "Android".
        /// </summary>
        public static string GetName() => OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";
        public static string GetVersion() => Environment.OSVersion.Version.ToString();
        /// <summary>
        /// Always "en" here; Godot gives the host locale's language.
        /// </summary>
        public static string GetLocaleLanguage() => "en";
        public static int GetProcessorCount() => Environment.ProcessorCount;
    }

    public static partial class Time
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        public static ulong GetTicksMsec() => (ulong)_clock.ElapsedMilliseconds;
        public static ulong GetTicksUsec() => (ulong)(_clock.ElapsedTicks * 1_000_000.0 / Stopwatch.Frequency);
        public static double GetUnixTimeFromSystem() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        public static string GetDatetimeStringFromSystem(bool utc = false, bool useSpace = false)
            => (utc ? DateTime.UtcNow : DateTime.Now).ToString(useSpace ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    }

    public static partial class Engine
    {
        /// <summary>
        /// Fixed at 60 here; Godot reports the measured frame rate.
        /// </summary>
        public static double GetFramesPerSecond() => 60.0;
    }

    public static partial class Performance
    {
        public enum Monitor
        {
            TimeFps, TimeProcess, TimePhysicsProcess, TimeNavigationProcess, MemoryStatic, MemoryStaticMax, MemoryMessageBufferMax,
            ObjectCount, ObjectResourceCount, ObjectNodeCount, ObjectOrphanNodeCount, RenderTotalObjectsInFrame, RenderTotalPrimitivesInFrame,
            RenderTotalDrawCallsInFrame, RenderVideoMemUsed, RenderTextureMemUsed, RenderBufferMemUsed
        }

        /// <summary>Stand-in figures: a steady 60 fps, measured process time, GC memory, live node counts, counted draw calls.</summary>
        public static double GetMonitor(Monitor monitor)
        {
            var tree = SceneTree.Current;
            int inTree = tree?.GetNodeCount() ?? 0;
            // Unlisted monitors, such as video memory, answer 0 here; Godot measures them.
            return monitor switch
            {
                Monitor.TimeFps => 60.0,
                Monitor.TimeProcess => SceneTree.LastProcessTime,
                Monitor.TimePhysicsProcess => SceneTree.LastProcessTime,
                Monitor.MemoryStatic or Monitor.MemoryStaticMax => GC.GetTotalMemory(false),
                Monitor.ObjectCount => Node.LiveNodes + ResourceLoader.CachedCount,
                Monitor.ObjectResourceCount => ResourceLoader.CachedCount,
                Monitor.ObjectNodeCount => inTree,
                Monitor.ObjectOrphanNodeCount => Math.Max(0, Node.LiveNodes - inTree),
                Monitor.RenderTotalDrawCallsInFrame => CanvasItem.DrawCallsInFrame,
                Monitor.RenderTotalObjectsInFrame => CanvasItem.DrawCallsInFrame,
                Monitor.RenderTotalPrimitivesInFrame => CanvasItem.DrawCallsInFrame * 2,
                _ => 0,
            };
        }
    }

    public static partial class RenderingServer
    {
        public static string GetVideoAdapterName() => "Headless stand-in renderer";
        public static string GetVideoAdapterVendor() => "Stand-in";
    }

    public static partial class DisplayServer
    {
        private static string _clipboard = "";
        internal static void ResetClipboard() => _clipboard = "";
        public static void ClipboardSet(string clipboard) => _clipboard = clipboard ?? "";
        /// <summary>The text last set (the clipboard is kept in memory).</summary>
        public static string ClipboardGet() => _clipboard;
        /// <summary>
        /// Fixed 96 here, and below a fixed 1920×1080, for any screen index; Godot queries the real
        /// display.
        /// </summary>
        public static int ScreenGetDpi(int screen = -1) => 96;
        public static Vector2I ScreenGetSize(int screen = -1) => new Vector2I(1920, 1080);
    }
}
