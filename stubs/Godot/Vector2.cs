// Stand-in for the Godot engine's C# API (GodotSharp): Vector2, Vector2I, Rect2, Transform2D.
using System;
using System.Globalization;

namespace Godot
{
    public struct Vector2 : IEquatable<Vector2>
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public static Vector2 Zero => new(0, 0);
        public static Vector2 One => new(1, 1);
        public static Vector2 Right => new(1, 0);
        public static Vector2 Down => new(0, 1);
        public float Length() => MathF.Sqrt(X * X + Y * Y);
        public float LengthSquared() => X * X + Y * Y;
        public Vector2 Normalized() { float l = Length(); return l == 0 ? Zero : new(X / l, Y / l); }
        public float Angle() => MathF.Atan2(Y, X);
        public float DistanceTo(Vector2 o) => (o - this).Length();
        public float DistanceSquaredTo(Vector2 o) => (o - this).LengthSquared();
        public Vector2 Lerp(Vector2 to, float w) => new(X + (to.X - X) * w, Y + (to.Y - Y) * w);
        public Vector2 Rotated(float a) { float c = MathF.Cos(a), s = MathF.Sin(a); return new(X * c - Y * s, X * s + Y * c); }
        public static Vector2 FromAngle(float a) => new(MathF.Cos(a), MathF.Sin(a));
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
        public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
        public static Vector2 operator *(float s, Vector2 a) => new(a.X * s, a.Y * s);
        public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
        public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
        public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public bool Equals(Vector2 o) => this == o;
        public override bool Equals(object o) => o is Vector2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({F(X)}, {F(Y)})";
        internal static string F(float v) => v.ToString(CultureInfo.InvariantCulture);
    }

    public struct Vector2I : IEquatable<Vector2I>
    {
        public int X, Y;
        public Vector2I(int x, int y) { X = x; Y = y; }
        public static Vector2I Left => new(-1, 0);
        public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
        public static bool operator ==(Vector2I a, Vector2I b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2I a, Vector2I b) => !(a == b);
        public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);
        public bool Equals(Vector2I o) => this == o;
        public override bool Equals(object o) => o is Vector2I v && this == v;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X}, {Y})";
    }

    public struct Rect2 : IEquatable<Rect2>
    {
        public Vector2 Position { get; set; }
        public Vector2 Size { get; set; }
        public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
        public Rect2(float x, float y, float w, float h) : this(new Vector2(x, y), new Vector2(w, h)) { }
        public Vector2 End { get => Position + Size; set => Size = value - Position; }
        public Vector2 GetCenter() => Position + Size / 2;
        public bool HasPoint(Vector2 p) => p.X >= Position.X && p.Y >= Position.Y && p.X < Position.X + Size.X && p.Y < Position.Y + Size.Y;
        public Rect2 Grow(float by) => new(Position.X - by, Position.Y - by, Size.X + 2 * by, Size.Y + 2 * by);
        public Rect2 Expand(Vector2 to)
        {
            Vector2 b = Position, e = End;
            b = new(MathF.Min(b.X, to.X), MathF.Min(b.Y, to.Y));
            e = new(MathF.Max(e.X, to.X), MathF.Max(e.Y, to.Y));
            return new Rect2(b, e - b);
        }
        public static bool operator ==(Rect2 a, Rect2 b) => a.Position == b.Position && a.Size == b.Size;
        public static bool operator !=(Rect2 a, Rect2 b) => !(a == b);
        public bool Equals(Rect2 o) => this == o;
        public override bool Equals(object o) => o is Rect2 r && this == r;
        public override int GetHashCode() => HashCode.Combine(Position, Size);
        public override string ToString() => $"[P: {Position}, S: {Size}]";
    }

    /// <summary>2D affine transform: columns X, Y (basis) and Origin.</summary>
    public struct Transform2D : IEquatable<Transform2D>
    {
        public Vector2 X, Y, Origin;
        public Transform2D(Vector2 x, Vector2 y, Vector2 origin) { X = x; Y = y; Origin = origin; }
        public Transform2D(float rotation, Vector2 origin) : this(rotation, Vector2.One, origin) { }
        public Transform2D(float rotation, Vector2 scale, Vector2 origin)
        {
            float c = MathF.Cos(rotation), s = MathF.Sin(rotation);
            X = new Vector2(c, s) * scale.X; Y = new Vector2(-s, c) * scale.Y; Origin = origin;
        }
        public static Transform2D Identity => new(Vector2.Right, Vector2.Down, Vector2.Zero);
        public Vector2 BasisXform(Vector2 v) => X * v.X + Y * v.Y;
        public Transform2D AffineInverse()
        {
            float det = X.X * Y.Y - X.Y * Y.X, id = det == 0 ? 0 : 1 / det;
            var x = new Vector2(Y.Y * id, -X.Y * id);
            var y = new Vector2(-Y.X * id, X.X * id);
            var t = new Transform2D(x, y, Vector2.Zero);
            t.Origin = -t.BasisXform(Origin);
            return t;
        }
        public static Vector2 operator *(Transform2D t, Vector2 v) => t.BasisXform(v) + t.Origin;
        public static Rect2 operator *(Transform2D t, Rect2 r)
        {
            // Only the Position and End corners are transformed, so under rotation or skew the box
            // can be smaller than Godot's, which bounds all four transformed corners.
            Vector2 a = t * r.Position, b = t * r.End;
            return new Rect2(a, Vector2.Zero).Expand(b);
        }
        public static Transform2D operator *(Transform2D a, Transform2D b) =>
            new(a.BasisXform(b.X), a.BasisXform(b.Y), a * b.Origin);
        public static bool operator ==(Transform2D a, Transform2D b) => a.X == b.X && a.Y == b.Y && a.Origin == b.Origin;
        public static bool operator !=(Transform2D a, Transform2D b) => !(a == b);
        public bool Equals(Transform2D o) => this == o;
        public override bool Equals(object o) => o is Transform2D t && this == t;
        public override int GetHashCode() => HashCode.Combine(X, Y, Origin);
        public override string ToString() => $"[X: {X}, Y: {Y}, O: {Origin}]";
    }
}
