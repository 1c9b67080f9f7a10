// Stand-in for the Godot engine's C# API (GodotSharp): string extension methods.
using System.Linq;
using System.Text;

namespace Godot
{
    public static class StringExtensions
    {
        /// <summary>"hello_world" / "helloWorld" / "hello world" -> "Hello World".</summary>
        public static string Capitalize(this string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0 && char.IsUpper(s[i]) && char.IsLower(s[i - 1])) sb.Append(' ');
                sb.Append(s[i] == '_' ? ' ' : s[i]);
            }
            return string.Join(" ", sb.ToString().Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
                .Select(w => char.ToUpper(w[0]) + w.Substring(1).ToLower()));
        }
        /// <summary>
        /// Only '/' counts as a separator here, whereas Godot's GetFile also splits at a backslash.
        /// </summary>
        public static string GetFile(this string path) { int i = path.LastIndexOf('/'); return i < 0 ? path : path.Substring(i + 1); }
        public static string GetBaseName(this string path)
        {
            int dot = path.LastIndexOf('.');
            return dot > path.LastIndexOf('/') ? path.Substring(0, dot) : path;
        }
        public static string StripEdges(this string s, bool left = true, bool right = true) =>
            left && right ? s.Trim() : left ? s.TrimStart() : right ? s.TrimEnd() : s;
        public static string Substr(this string s, int from, int len = -1)
        {
            if (from >= s.Length) return "";
            if (len < 0 || from + len > s.Length) len = s.Length - from;
            return s.Substring(from, len);
        }
    }
}
