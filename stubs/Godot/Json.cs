// Stand-in for the Godot engine's C# API (GodotSharp): Json (System.Text.Json underneath; numbers parse as float, as in Godot 4).
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Godot
{
    public partial class Json : Resource
    {
        private string _error = "";
        private int _errorLine;

        public Variant Data { get; set; }
        public string GetErrorMessage() => _error;

        public Error Parse(string jsonText, bool keepText = false)
        {
            try
            {
                using var doc = JsonDocument.Parse(jsonText ?? "");
                Data = FromElement(doc.RootElement);
                _error = "";
                _errorLine = 0;
                return Error.Ok;
            }
            catch (JsonException e)
            {
                Data = default;
                // The message is System.Text.Json's wording, so it differs from the text Godot's
                // own JSON parser gives for the same bad input.
                _error = e.Message;
                _errorLine = (int)(e.LineNumber ?? 0) + 1;
                return Error.ParseError;
            }
        }

        /// <summary>The parsed value, or Nil (with an error printed) when the text is not valid JSON.</summary>
        public static Variant ParseString(string jsonString)
        {
            var j = new Json();
            if (j.Parse(jsonString) != Error.Ok) GD.PushError($"Parse JSON failed. Error at line {j._errorLine}: {j._error}");
            return j.Data;
        }

        private static Variant FromElement(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var d = new Godot.Collections.Dictionary();
                    foreach (var p in e.EnumerateObject()) d[p.Name] = FromElement(p.Value);
                    return d;
                case JsonValueKind.Array: return new Godot.Collections.Array(e.EnumerateArray().Select(FromElement));
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number: return e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return default;
            }
        }

        public static string Stringify(Variant data, string indent = "", bool sortKeys = true, bool fullPrecision = false)
        {
            var sb = new StringBuilder();
            Write(sb, data, indent ?? "", "", sortKeys, fullPrecision);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, Variant v, string indent, string cur, bool sortKeys, bool full)
        {
            string nl = indent.Length > 0 ? "\n" : "", colon = indent.Length > 0 ? ": " : ":", next = cur + indent;
            switch (v.VariantType)
            {
                case Variant.Type.Nil: sb.Append("null"); break;
                case Variant.Type.Bool: sb.Append((bool)v ? "true" : "false"); break;
                case Variant.Type.Int: sb.Append(((long)v).ToString(CultureInfo.InvariantCulture)); break;
                case Variant.Type.Float: sb.Append(FormatNumber((double)v, full)); break;
                case Variant.Type.Array:
                case Variant.Type.PackedByteArray: case Variant.Type.PackedInt32Array: case Variant.Type.PackedInt64Array: case Variant.Type.PackedFloat32Array:
                case Variant.Type.PackedFloat64Array: case Variant.Type.PackedStringArray: case Variant.Type.PackedVector2Array: case Variant.Type.PackedColorArray:
                {
                    var items = ((System.Collections.IEnumerable)v.Obj).Cast<object>().Select(Variant.FromObject).ToList();
                    if (items.Count == 0) { sb.Append("[]"); break; }
                    sb.Append('[').Append(nl);
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (i > 0) sb.Append(',').Append(nl);
                        sb.Append(next);
                        Write(sb, items[i], indent, next, sortKeys, full);
                    }
                    sb.Append(nl).Append(cur).Append(']');
                    break;
                }
                case Variant.Type.Dictionary:
                {
                    var d = (Godot.Collections.Dictionary)v;
                    var keys = d.Keys.ToList();
                    if (keys.Count == 0) { sb.Append("{}"); break; }
                    if (sortKeys) keys.Sort(Godot.Collections.VariantComparer.Instance);
                    sb.Append('{').Append(nl);
                    for (int i = 0; i < keys.Count; i++)
                    {
                        if (i > 0) sb.Append(',').Append(nl);
                        sb.Append(next);
                        Quote(sb, keys[i].ToString());
                        sb.Append(colon);
                        Write(sb, d[keys[i]], indent, next, sortKeys, full);
                    }
                    sb.Append(nl).Append(cur).Append('}');
                    break;
                }
                default: Quote(sb, v.ToString()); break;
            }
        }

        private static string FormatNumber(double d, bool full)
        {
            if (double.IsNaN(d) || double.IsInfinity(d)) return d > 0 ? "1e99999" : d < 0 ? "-1e99999" : "null";
            if (d == Math.Floor(d) && Math.Abs(d) < 1e15) return d.ToString("0", CultureInfo.InvariantCulture) + ".0";
            return d.ToString(full ? "R" : "G14", CultureInfo.InvariantCulture);
        }

        private static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
