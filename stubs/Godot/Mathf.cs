// Stand-in for the Godot engine's C# API (GodotSharp): Mathf (float, double and int overloads as in Godot).
using System;

namespace Godot
{
    public static class Mathf
    {
        public const float Pi = MathF.PI, Tau = MathF.PI * 2, E = MathF.E, Epsilon = 1e-06f, Inf = float.PositiveInfinity, NaN = float.NaN;
        public static int Abs(int s) => Math.Abs(s);
        public static float Abs(float s) => MathF.Abs(s);
        public static double Abs(double s) => Math.Abs(s);
        public static float Ceil(float s) => MathF.Ceiling(s);
        public static double Ceil(double s) => Math.Ceiling(s);
        public static int FloorToInt(float s) => (int)MathF.Floor(s);
        public static int FloorToInt(double s) => (int)Math.Floor(s);
        public static float Round(float s) => MathF.Round(s, MidpointRounding.AwayFromZero);
        public static double Round(double s) => Math.Round(s, MidpointRounding.AwayFromZero);
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static double Max(double a, double b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static double Min(double a, double b) => a < b ? a : b;
        public static float Sin(float s) => MathF.Sin(s);
        public static double Sin(double s) => Math.Sin(s);
        public static float Cos(float s) => MathF.Cos(s);
        public static double Cos(double s) => Math.Cos(s);
        public static float Sqrt(float s) => MathF.Sqrt(s);
        public static double Sqrt(double s) => Math.Sqrt(s);
        public static float Pow(float x, float y) => MathF.Pow(x, y);
        public static double Pow(double x, double y) => Math.Pow(x, y);
        public static float DegToRad(float d) => d * (Pi / 180f);
        public static double DegToRad(double d) => d * (Math.PI / 180.0);
        public static int Sign(int s) => Math.Sign(s);
        public static int Sign(float s) => Math.Sign(s);
        public static int Sign(double s) => Math.Sign(s);
        public static float Lerp(float from, float to, float w) => from + (to - from) * w;
        public static double Lerp(double from, double to, double w) => from + (to - from) * w;
        public static float LerpAngle(float from, float to, float w)
        {
            float d = (to - from) % Tau;
            return from + ((2 * d) % Tau - d) * w;
        }
        public static double LerpAngle(double from, double to, double w)
        {
            double t = Math.PI * 2, d = (to - from) % t;
            return from + ((2 * d) % t - d) * w;
        }
        public static bool IsEqualApprox(float a, float b) => a == b || MathF.Abs(a - b) < MathF.Max(Epsilon * MathF.Abs(a), Epsilon);
        public static bool IsEqualApprox(double a, double b) => a == b || Math.Abs(a - b) < Math.Max(1e-14 * Math.Abs(a), 1e-14);
        public static bool IsZeroApprox(float s) => MathF.Abs(s) < Epsilon;
        public static float LinearToDb(float l) => MathF.Log(l) * 8.6858896380650365530225783783321f;
        public static double LinearToDb(double l) => Math.Log(l) * 8.6858896380650365530225783783321;
        public static int PosMod(int a, int b) { int c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
        public static float PosMod(float a, float b) { float c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
        public static double PosMod(double a, double b) { double c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
        public static float Snapped(float s, float step) => step != 0 ? MathF.Floor(s / step + 0.5f) * step : s;
        public static double Snapped(double s, double step) => step != 0 ? Math.Floor(s / step + 0.5) * step : s;
        public static int Wrap(int v, int min, int max) { int r = max - min; return r == 0 ? min : min + ((v - min) % r + r) % r; }
        public static float Wrap(float v, float min, float max) { float r = max - min; return IsZeroApprox(r) ? min : v - r * MathF.Floor((v - min) / r); }
        public static double Wrap(double v, double min, double max) { double r = max - min; return r == 0 ? min : v - r * Math.Floor((v - min) / r); }
    }
}
