// Stand-in for the Godot engine's C# API (GodotSharp): Variant, StringName, NodePath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot.Collections;

namespace Godot
{
    /// <summary>A dynamically typed value: ints are kept as long, floats as double, like Godot.</summary>
    public partial struct Variant : IEquatable<Variant>
    {
        public enum Type
        {
            Nil, Bool, Int, Float, String, Vector2, Vector2I, Rect2, Rect2I, Vector3, Vector3I, Transform2D, Vector4, Vector4I,
            Plane, Quaternion, Aabb, Basis, Transform3D, Projection, Color, StringName, NodePath, Rid, Object, Callable, Signal,
            Dictionary, Array, PackedByteArray, PackedInt32Array, PackedInt64Array, PackedFloat32Array, PackedFloat64Array,
            PackedStringArray, PackedVector2Array, PackedVector3Array, PackedColorArray, PackedVector4Array, Max
        }

        private readonly object _obj;
        private readonly Type _type;
        private Variant(Type t, object o) { _type = t; _obj = o; }

        public Type VariantType => _type;
        /// <summary>The boxed value (long, double, string, GodotObject, Array, ...); null for Nil or a freed object.</summary>
        public object Obj => _obj is GodotObject g && !GodotObject.IsInstanceValid(g) ? null : _obj;

        public static Variant From<T>(in T from) => FromObject(from);
        public static Variant CreateFrom<T>(in T from) => FromObject(from);
        public T As<T>() => (T)ConvertTo(this, typeof(T));
        public float AsSingle() => (float)this;
        public Godot.Collections.Dictionary AsGodotDictionary() => (Godot.Collections.Dictionary)this;

        internal static Variant FromObject(object o)
        {
            switch (o)
            {
                case null: return default;
                case Variant v: return v;
                case bool b: return new Variant(Type.Bool, b);
                case Enum e: return new Variant(Type.Int, Convert.ToInt64(e));
                case int or long or short or sbyte or byte or ushort or uint: return new Variant(Type.Int, Convert.ToInt64(o));
                case ulong u: return new Variant(Type.Int, unchecked((long)u));
                case float f: return new Variant(Type.Float, (double)f);
                case double d: return new Variant(Type.Float, d);
                case string s: return new Variant(Type.String, s);
                case StringName sn: return new Variant(Type.StringName, sn);
                case NodePath np: return new Variant(Type.NodePath, np);
                case Vector2: return new Variant(Type.Vector2, o);
                case Vector2I: return new Variant(Type.Vector2I, o);
                case Rect2: return new Variant(Type.Rect2, o);
                case Transform2D: return new Variant(Type.Transform2D, o);
                case Color: return new Variant(Type.Color, o);
                case GodotObject: return new Variant(Type.Object, o);
                case Callable: return new Variant(Type.Callable, o);
                case Godot.Collections.Array: return new Variant(Type.Array, o);
                case Godot.Collections.Dictionary: return new Variant(Type.Dictionary, o);
                case IGodotCollection c: return FromObject(c.Underlying);
                case byte[]: return new Variant(Type.PackedByteArray, o);
                case int[]: return new Variant(Type.PackedInt32Array, o);
                case long[]: return new Variant(Type.PackedInt64Array, o);
                case float[]: return new Variant(Type.PackedFloat32Array, o);
                case double[]: return new Variant(Type.PackedFloat64Array, o);
                case string[]: return new Variant(Type.PackedStringArray, o);
                case Vector2[]: return new Variant(Type.PackedVector2Array, o);
                case Color[]: return new Variant(Type.PackedColorArray, o);
                case Variant[] va: return new Variant(Type.Array, new Godot.Collections.Array(va));
                case GodotObject[] ga: return new Variant(Type.Array, new Godot.Collections.Array(ga.Select(x => (Variant)x)));
            }
            throw new ArgumentException($"Cannot convert {o.GetType()} to Variant");
        }

        /// <summary>Converts to a CLR type the way Godot's marshalling does (numbers convert into each other, strings parse).</summary>
        internal static object ConvertTo(Variant v, System.Type t)
        {
            object o = v.Obj;
            if (t == typeof(Variant)) return v;
            if (t == typeof(object)) return o;
            if (o != null && t.IsInstanceOfType(o)) return o;
            var nt = Nullable.GetUnderlyingType(t);
            if (nt != null) return o == null ? null : ConvertTo(v, nt);
            if (t.IsEnum) return Enum.ToObject(t, ToLong(v));
            if (t == typeof(string)) return v._type == Type.Nil ? null : v.ToString();
            if (t == typeof(StringName)) return new StringName(v.ToString());
            if (t == typeof(NodePath)) return new NodePath(v.ToString());
            // Types other than those listed count as true whenever a value is present, so a zero
            // Vector2 or an empty Array gives true here, whereas Godot treats zero or empty values
            // as false.
            if (t == typeof(bool)) return v._type switch { Type.Bool => (bool)o, Type.Int => (long)o != 0, Type.Float => (double)o != 0, Type.String => ((string)o).Length > 0, _ => o != null };
            if (t == typeof(int)) return unchecked((int)ToLong(v));
            if (t == typeof(long)) return ToLong(v);
            if (t == typeof(uint)) return unchecked((uint)ToLong(v));
            if (t == typeof(ulong)) return unchecked((ulong)ToLong(v));
            if (t == typeof(short)) return unchecked((short)ToLong(v));
            if (t == typeof(byte)) return unchecked((byte)ToLong(v));
            if (t == typeof(double)) return ToDouble(v);
            if (t == typeof(float)) return (float)ToDouble(v);
            if (t.IsValueType) return Activator.CreateInstance(t);
            if (typeof(GodotObject).IsAssignableFrom(t)) return null;
            if (t == typeof(Godot.Collections.Array))
                return o switch { System.Collections.IEnumerable e when o is not string => new Godot.Collections.Array(e.Cast<object>().Select(FromObject)), _ => new Godot.Collections.Array() };
            if (t == typeof(Godot.Collections.Dictionary)) return new Godot.Collections.Dictionary();
            if (typeof(IGodotCollection).IsAssignableFrom(t))
            {
                object under = ConvertTo(v, t.GetGenericTypeDefinition() == typeof(Array<>) ? typeof(Godot.Collections.Array) : typeof(Godot.Collections.Dictionary));
                return Activator.CreateInstance(t, under);
            }
            if (t.IsArray && o is System.Collections.IEnumerable en)
            {
                var et = t.GetElementType();
                var items = en.Cast<object>().Select(x => ConvertTo(FromObject(x), et)).ToArray();
                var arr = System.Array.CreateInstance(et, items.Length);
                for (int i = 0; i < items.Length; i++) arr.SetValue(items[i], i);
                return arr;
            }
            return null;
        }

        private static long ToLong(Variant v) => v._type switch
        {
            Type.Int => (long)v._obj,
            Type.Float => double.IsNaN((double)v._obj) ? 0 : (long)(double)v._obj,
            Type.Bool => (bool)v._obj ? 1 : 0,
            Type.String or Type.StringName => long.TryParse(v._obj.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l
                : (long)ToDouble(v),
            _ => 0,
        };

        private static double ToDouble(Variant v) => v._type switch
        {
            Type.Int => (long)v._obj,
            Type.Float => (double)v._obj,
            Type.Bool => (bool)v._obj ? 1 : 0,
            Type.String or Type.StringName => double.TryParse(v._obj.ToString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0,
            _ => 0,
        };

        public override string ToString() => Stringify(this);

        internal static string Stringify(Variant v)
        {
            object o = v.Obj;
            switch (v._type)
            {
                case Type.Nil: return "<null>";
                case Type.Bool: return (bool)o ? "true" : "false";
                case Type.Int: return ((long)o).ToString(CultureInfo.InvariantCulture);
                case Type.Float: return FormatFloat((double)o);
                case Type.Object: return o == null ? "<Freed Object>" : o.ToString();
                case Type.PackedByteArray: case Type.PackedInt32Array: case Type.PackedInt64Array: case Type.PackedFloat32Array:
                case Type.PackedFloat64Array: case Type.PackedStringArray: case Type.PackedVector2Array: case Type.PackedColorArray:
                    return "[" + string.Join(", ", ((System.Collections.IEnumerable)o).Cast<object>().Select(x => FromObject(x).ToString())) + "]";
                default: return o?.ToString() ?? "";
            }
        }

        internal static string FormatFloat(double d)
        {
            if (double.IsNaN(d)) return "nan";
            if (double.IsInfinity(d)) return d > 0 ? "inf" : "-inf";
            if (d == Math.Floor(d) && Math.Abs(d) < 1e15) return d.ToString("0", CultureInfo.InvariantCulture) + ".0";
            return d.ToString("R", CultureInfo.InvariantCulture);
        }

        // Equality as a dictionary key: same type and value (String and StringName compare equal); objects and collections by reference.
        public bool Equals(Variant other)
        {
            bool str = _type is Type.String or Type.StringName, ostr = other._type is Type.String or Type.StringName;
            if (str || ostr) return str && ostr && _obj.ToString() == other._obj.ToString();
            if (_type != other._type) return false;
            if (_obj == null || other._obj == null) return _obj == other._obj;
            if (_type is Type.Object or Type.Array or Type.Dictionary) return ReferenceEquals(_obj, other._obj);
            return _obj.Equals(other._obj);
        }
        public override bool Equals(object obj) => obj is Variant v && Equals(v);
        public override int GetHashCode() => _obj == null ? 0
            : _type is Type.Object or Type.Array or Type.Dictionary ? RuntimeHelpers.GetHashCode(_obj)
            : _type is Type.StringName ? _obj.ToString().GetHashCode() : _obj.GetHashCode();

        public static implicit operator Variant(bool from) => FromObject(from);
        public static implicit operator Variant(int from) => FromObject(from);
        public static implicit operator Variant(long from) => FromObject(from);
        public static implicit operator Variant(uint from) => FromObject(from);
        public static implicit operator Variant(ulong from) => FromObject(from);
        public static implicit operator Variant(short from) => FromObject(from);
        public static implicit operator Variant(byte from) => FromObject(from);
        public static implicit operator Variant(float from) => FromObject(from);
        public static implicit operator Variant(double from) => FromObject(from);
        public static implicit operator Variant(string from) => FromObject(from);
        public static implicit operator Variant(StringName from) => FromObject(from);
        public static implicit operator Variant(NodePath from) => FromObject(from);
        public static implicit operator Variant(Vector2 from) => FromObject(from);
        public static implicit operator Variant(Vector2I from) => FromObject(from);
        public static implicit operator Variant(Rect2 from) => FromObject(from);
        public static implicit operator Variant(Transform2D from) => FromObject(from);
        public static implicit operator Variant(Color from) => FromObject(from);
        public static implicit operator Variant(GodotObject from) => FromObject(from);
        public static implicit operator Variant(Callable from) => FromObject(from);
        public static implicit operator Variant(Godot.Collections.Array from) => FromObject(from);
        public static implicit operator Variant(Godot.Collections.Dictionary from) => FromObject(from);
        public static implicit operator Variant(byte[] from) => FromObject(from);
        public static implicit operator Variant(int[] from) => FromObject(from);
        public static implicit operator Variant(float[] from) => FromObject(from);
        public static implicit operator Variant(string[] from) => FromObject(from);
        public static implicit operator Variant(Vector2[] from) => FromObject(from);
        public static implicit operator Variant(Color[] from) => FromObject(from);
        public static implicit operator Variant(Variant[] from) => FromObject(from);
        public static implicit operator Variant(GodotObject[] from) => FromObject(from);

        public static explicit operator bool(Variant from) => (bool)ConvertTo(from, typeof(bool));
        public static explicit operator int(Variant from) => (int)ConvertTo(from, typeof(int));
        public static explicit operator long(Variant from) => (long)ConvertTo(from, typeof(long));
        public static explicit operator uint(Variant from) => (uint)ConvertTo(from, typeof(uint));
        public static explicit operator ulong(Variant from) => (ulong)ConvertTo(from, typeof(ulong));
        public static explicit operator short(Variant from) => (short)ConvertTo(from, typeof(short));
        public static explicit operator byte(Variant from) => (byte)ConvertTo(from, typeof(byte));
        public static explicit operator float(Variant from) => (float)ConvertTo(from, typeof(float));
        public static explicit operator double(Variant from) => (double)ConvertTo(from, typeof(double));
        public static explicit operator string(Variant from) => (string)ConvertTo(from, typeof(string));
        public static explicit operator StringName(Variant from) => (StringName)ConvertTo(from, typeof(StringName));
        public static explicit operator NodePath(Variant from) => (NodePath)ConvertTo(from, typeof(NodePath));
        public static explicit operator Vector2(Variant from) => (Vector2)ConvertTo(from, typeof(Vector2));
        public static explicit operator Vector2I(Variant from) => (Vector2I)ConvertTo(from, typeof(Vector2I));
        public static explicit operator Rect2(Variant from) => (Rect2)ConvertTo(from, typeof(Rect2));
        public static explicit operator Transform2D(Variant from) => (Transform2D)ConvertTo(from, typeof(Transform2D));
        public static explicit operator Color(Variant from) => (Color)ConvertTo(from, typeof(Color));
        public static explicit operator GodotObject(Variant from) => from.Obj as GodotObject;
        public static explicit operator Callable(Variant from) => (Callable)ConvertTo(from, typeof(Callable));
        public static explicit operator Godot.Collections.Array(Variant from) => (Godot.Collections.Array)ConvertTo(from, typeof(Godot.Collections.Array));
        public static explicit operator Godot.Collections.Dictionary(Variant from) => (Godot.Collections.Dictionary)ConvertTo(from, typeof(Godot.Collections.Dictionary));
        public static explicit operator byte[](Variant from) => (byte[])ConvertTo(from, typeof(byte[]));
        public static explicit operator int[](Variant from) => (int[])ConvertTo(from, typeof(int[]));
        public static explicit operator float[](Variant from) => (float[])ConvertTo(from, typeof(float[]));
        public static explicit operator string[](Variant from) => (string[])ConvertTo(from, typeof(string[]));
        public static explicit operator Vector2[](Variant from) => (Vector2[])ConvertTo(from, typeof(Vector2[]));
        public static explicit operator Color[](Variant from) => (Color[])ConvertTo(from, typeof(Color[]));
        public static explicit operator Variant[](Variant from) => ((Godot.Collections.Array)from).ToArray();
    }

    public sealed partial class StringName : IEquatable<StringName>
    {
        private readonly string _s;
        public StringName() { _s = ""; }
        public StringName(string name) { _s = name ?? ""; }
        public bool IsEmpty => _s.Length == 0;
        public static implicit operator StringName(string from) => from == null ? null : new StringName(from);
        public static implicit operator string(StringName from) => from?._s;
        public static bool operator ==(StringName left, StringName right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(StringName left, StringName right) => !(left == right);
        public bool Equals(StringName other) => other is not null && other._s == _s;
        public override bool Equals(object obj) => obj is StringName s ? Equals(s) : obj is string str && str == _s;
        public override int GetHashCode() => _s.GetHashCode();
        public override string ToString() => _s;
    }

    public sealed partial class NodePath : IEquatable<NodePath>
    {
        private readonly string _path;
        public NodePath() { _path = ""; }
        public NodePath(string path) { _path = path ?? ""; }
        public static implicit operator NodePath(string from) => from == null ? null : new NodePath(from);
        public static implicit operator string(NodePath from) => from?._path;
        public bool Equals(NodePath other) => other is not null && other._path == _path;
        public override bool Equals(object obj) => obj is NodePath p && Equals(p);
        public override int GetHashCode() => _path.GetHashCode();
        public override string ToString() => _path;
    }
}
