// Stand-in for the Godot engine's C# API (GodotSharp): ProjectSettings, FileAccess, DirAccess (res:// and user:// on the real file system).
using System;
using System.IO;
using System.Text;

namespace Godot
{
    public static partial class ProjectSettings
    {
        /// <summary>Host API: the folder res:// maps to (default: the current folder).</summary>
        public static string ResourceRoot { get; set; } = Directory.GetCurrentDirectory();

        /// <summary>user://: $GODOT_USER_DIR, else ~/.local/share/godot/app_userdata/Game.</summary>
        public static string UserDir
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("GODOT_USER_DIR");
                return !string.IsNullOrEmpty(env) ? env
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "godot", "app_userdata", "Game");
            }
        }

        public static string GlobalizePath(string path)
        {
            if (path == null) return "";
            if (path.StartsWith("res://")) return Path.Combine(ResourceRoot, path.Substring(6));
            if (path.StartsWith("user://"))
            {
                string dir = UserDir;
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, path.Substring(7));
            }
            return path;
        }
    }

    public partial class FileAccess : RefCounted
    {
        [Flags] public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }

        private static Error _openError;
        private FileStream _stream;
        private string _path;

        public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

        public static FileAccess Open(string path, ModeFlags flags)
        {
            string file = ProjectSettings.GlobalizePath(path);
            try
            {
                var mode = flags switch { ModeFlags.Read => FileMode.Open, ModeFlags.ReadWrite => FileMode.Open, _ => FileMode.Create };
                // Every mode except Read opens the stream for both reading and writing, so
                // GetAsText also works on a file opened with Write. Godot's WRITE mode is
                // write-only.
                var access = flags == ModeFlags.Read ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite;
                var f = new FileAccess { _stream = new FileStream(file, mode, access, FileShare.ReadWrite | FileShare.Delete), _path = path };
                _openError = Error.Ok;
                return f;
            }
            catch (FileNotFoundException) { _openError = Error.FileNotFound; }
            catch (DirectoryNotFoundException) { _openError = Error.FileBadPath; }
            catch (UnauthorizedAccessException) { _openError = Error.FileNoPermission; }
            catch (IOException) { _openError = Error.FileCantOpen; }
            return null;
        }

        public static string GetFileAsString(string path)
        {
            using var f = Open(path, ModeFlags.Read);
            return f?.GetAsText() ?? "";
        }

        public string GetAsText(bool skipCr = false)
        {
            if (_stream == null) return "";
            _stream.Position = 0;
            var bytes = new byte[_stream.Length];
            _stream.ReadExactly(bytes);
            string s = new UTF8Encoding(false).GetString(bytes);
            if (s.Length > 0 && s[0] == '\uFEFF') s = s.Substring(1);
            return skipCr ? s.Replace("\r", "") : s;
        }

        public bool StoreString(string @string)
        {
            if (_stream == null) return false;
            _stream.Write(Encoding.UTF8.GetBytes(@string ?? ""));
            _stream.Flush();
            return true;
        }

        protected override void Dispose(bool disposing) => Close();
        public void Close()
        {
            _stream?.Dispose();
            _stream = null;
        }
    }

    public partial class DirAccess : RefCounted
    {
        private string _dir;

        public static DirAccess Open(string path)
        {
            string dir = ProjectSettings.GlobalizePath(path);
            return Directory.Exists(dir) ? new DirAccess { _dir = dir } : null;
        }

        private string Resolve(string path) => path.Contains("://") ? ProjectSettings.GlobalizePath(path) : Path.Combine(_dir, path);

        public Error Remove(string path) => RemoveAbsolute(Resolve(path));

        public static Error MakeDirRecursiveAbsolute(string path)
        {
            try { Directory.CreateDirectory(ProjectSettings.GlobalizePath(path)); return Error.Ok; }
            catch (Exception) { return Error.CantCreate; }
        }

        /// <summary>Deletes a file or an empty folder.</summary>
        public static Error RemoveAbsolute(string path)
        {
            string p = ProjectSettings.GlobalizePath(path);
            try
            {
                if (File.Exists(p)) File.Delete(p);
                else if (Directory.Exists(p)) Directory.Delete(p);
                else return Error.Failed;
                return Error.Ok;
            }
            catch (Exception) { return Error.Failed; }
        }
    }
}
