// Stand-in for the Godot engine's C# API (GodotSharp): GD (printing, errors, random numbers, Load).
using System;
using System.Linq;

namespace Godot
{
    public static partial class GD
    {
        private static Random _rng = new Random();

        public static void Print(string what) => Console.Out.WriteLine(what);
        public static void Print(params object[] what) => Console.Out.WriteLine(Join(what));
        public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
        public static void PushError(params object[] what) => PushError(Join(what));
        public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
        public static void PushWarning(params object[] what) => PushWarning(Join(what));
        private static string Join(object[] what) => string.Concat((what ?? System.Array.Empty<object>()).Select(Str));
        private static string Str(object o) => o?.ToString() ?? "null";

        /// <summary>Runs an engine-to-script callback; an exception is printed (as Godot does) and does not reach the caller.</summary>
        internal static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { PushError(e.ToString()); }
        }

        public static float Randf() => (float)_rng.NextDouble();
        public static uint Randi() => (uint)_rng.NextInt64(0, 1L << 32);
        public static double RandRange(double from, double to) => from + _rng.NextDouble() * (to - from);
        public static int RandRange(int from, int to) => from <= to ? _rng.Next(from, to + 1) : _rng.Next(to, from + 1);

        public static Resource Load(string path) => ResourceLoader.Load(path);
        public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
    }
}
