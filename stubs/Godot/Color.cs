// Stand-in for the Godot engine's C# API (GodotSharp): Color and Colors.
using System;
using System.Globalization;

namespace Godot
{
    public struct Color : IEquatable<Color>
    {
        public float R, G, B, A;
        public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
        public Color(Color c, float a) { R = c.R; G = c.G; B = c.B; A = a; }
        public Color(string html) { this = FromHtml(html); }
        public static Color FromHtml(string html)
        {
            string h = html.TrimStart('#');
            float P(int i) => int.Parse(h.Substring(i, 2), NumberStyles.HexNumber) / 255f;
            if (h.Length == 3 || h.Length == 4) h = string.Concat(System.Linq.Enumerable.Select(h, c => new string(c, 2)));
            if (h.Length != 6 && h.Length != 8) throw new ArgumentException("Invalid color code: " + html);
            return new Color(P(0), P(2), P(4), h.Length == 8 ? P(6) : 1f);
        }
        public Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);
        public Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);
        public static Color operator *(Color a, Color b) => new(a.R * b.R, a.G * b.G, a.B * b.B, a.A * b.A);
        public static Color operator *(Color a, float s) => new(a.R * s, a.G * s, a.B * s, a.A * s);
        public static Color operator *(float s, Color a) => a * s;
        public static bool operator ==(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public bool Equals(Color o) => this == o;
        public override bool Equals(object o) => o is Color c && this == c;
        public override int GetHashCode() => HashCode.Combine(R, G, B, A);
        public override string ToString() => $"({Vector2.F(R)}, {Vector2.F(G)}, {Vector2.F(B)}, {Vector2.F(A)})";
    }

    /// <summary>
    /// Only four of Godot's named colors are defined here, while Godot's Colors class has many
    /// more.
    /// </summary>
    public static class Colors
    {
        public static Color White => new(1, 1, 1);
        public static Color Red => new(1, 0, 0);
        public static Color Green => new(0, 1, 0);
        public static Color Yellow => new(1, 1, 0);
    }
}
