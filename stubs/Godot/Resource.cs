// Stand-in for the Godot engine's C# API (GodotSharp): Resource, PackedScene, ResourceLoader, Texture2D, Image, AudioStream.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Godot
{
    public partial class RefCounted : GodotObject
    {
        public new class MethodName : GodotObject.MethodName { }
        public new class SignalName : GodotObject.SignalName { }
        public new class PropertyName : GodotObject.PropertyName { }
    }

    public partial class Resource : RefCounted
    {
        public new class MethodName : RefCounted.MethodName { }
        public new class SignalName : RefCounted.SignalName { public static readonly StringName Changed = "changed"; }
        public new class PropertyName : RefCounted.PropertyName { }

        public string ResourcePath { get; set; } = "";

        /// <summary>A shallow copy (sub-resources shared) as a new object without path or connections.</summary>
        public virtual Resource Duplicate(bool subresources = false)
        {
            // The subresources argument is ignored, so even with true the copy shares its
            // sub-resources, whereas Godot duplicates them in that case.
            var r = (Resource)CloneObject();
            r.ResourcePath = "";
            return r;
        }
    }

    public partial class GodotObject
    {
        internal GodotObject CloneObject()
        {
            var o = (GodotObject)MemberwiseClone();
            o._id = 0x10000000 + _nextId++;
            o._signals = null;
            o._meta = _meta == null ? null : new(_meta);
            return o;
        }
    }

    public partial class PackedScene : Resource
    {
        internal Func<Node> Factory;
        public enum GenEditState { Disabled, Instance, Main, MainInherited }

        public Node Instantiate(GenEditState editState = GenEditState.Disabled)
        {
            if (Factory == null) { GD.PushError("Can't instantiate a PackedScene with no content."); return null; }
            var n = Factory();
            if (n != null) n.SceneFilePath = ResourcePath;
            return n;
        }
        public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)(object)Instantiate(editState);
    }

    public static partial class ResourceLoader
    {
        public enum CacheMode { Ignore, Reuse, Replace, IgnoreDeep, ReplaceDeep }
        public enum ThreadLoadStatus { InvalidResource, InProgress, Failed, Loaded }

        private static readonly Dictionary<string, Func<Node>> _scenes = new();
        private static readonly Dictionary<string, Resource> _cache = new();
        private static readonly Dictionary<string, Resource> _threaded = new();
        internal static int CachedCount => _cache.Count;

        /// <summary>Host API: registers the content of a scene (scenes are built in code here, not read from .tscn files).</summary>
        public static void RegisterScene(string path, Func<Node> factory)
        {
            _scenes[path] = factory;
            _cache.Remove(path);
        }

        public static bool Exists(string path, string typeHint = "") => _scenes.ContainsKey(path) || _cache.ContainsKey(path) || File.Exists(ProjectSettings.GlobalizePath(path));

        public static Resource Load(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse)
        {
            if (string.IsNullOrEmpty(path)) { GD.PushError("Parameter \"p_path\" is empty."); return null; }
            if (!path.Contains("://")) path = "res://" + path.TrimStart('/');
            if (cacheMode != CacheMode.Ignore && cacheMode != CacheMode.IgnoreDeep && cacheMode != CacheMode.Replace && _cache.TryGetValue(path, out var cached)) return cached;
            var r = LoadUncached(path);
            if (r == null)
            {
                GD.PushError($"Resource file not found: {path} (expected type: {typeHint})");
                return null;
            }
            r.ResourcePath = path;
            if (cacheMode != CacheMode.Ignore && cacheMode != CacheMode.IgnoreDeep) _cache[path] = r;
            return r;
        }
        public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class => (T)(object)Load(path, typeHint ?? typeof(T).Name, cacheMode);

        private static Resource LoadUncached(string path)
        {
            if (_scenes.TryGetValue(path, out var f)) return new PackedScene { Factory = f };
            string file = ProjectSettings.GlobalizePath(path);
            if (!File.Exists(file)) return null;
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".png": case ".jpg": case ".jpeg": case ".webp": case ".svg":
                    // Only a PNG header is read, so a JPEG, WebP or SVG texture loads here with
                    // size 0 by 0, while Godot reports its real dimensions.
                    var (w, h) = Image.ReadPngSize(file);
                    return new CompressedTexture2D { Width = w, Height = h };
                case ".ogg": return new AudioStreamOggVorbis { Length = AudioStreamOggVorbis.ReadLength(file) };
                // Any other existing file, an unregistered .tscn included, gives a bare Resource
                // with no content, whereas Godot parses it into its real type such as PackedScene.
                default: return new Resource();
            }
        }

        public static Error LoadThreadedRequest(string path, string typeHint = "", bool useSubThreads = false, CacheMode cacheMode = CacheMode.Reuse)
        {
            // Loading happens at once on the calling thread, so the status is Loaded straight
            // away, whereas Godot loads in the background and can report InProgress first.
            var r = Load(path, typeHint, cacheMode);
            if (r == null) return Error.FileNotFound;
            _threaded[path] = r;
            return Error.Ok;
        }
        public static ThreadLoadStatus LoadThreadedGetStatus(string path, Godot.Collections.Array progress = null)
        {
            if (!_threaded.ContainsKey(path)) return ThreadLoadStatus.InvalidResource;
            if (progress != null) { progress.Clear(); progress.Add(1.0); }
            return ThreadLoadStatus.Loaded;
        }
        public static Resource LoadThreadedGet(string path)
        {
            if (!_threaded.Remove(path, out var r)) GD.PushError($"Attempted to get a resource that was not requested for threaded loading: {path}");
            return r;
        }
    }

    public partial class Texture2D : Resource
    {
        public new class MethodName : Resource.MethodName { }
        public new class SignalName : Resource.SignalName { }
        public new class PropertyName : Resource.PropertyName { }
        public virtual int GetWidth() => 0;
        public virtual int GetHeight() => 0;
        /// <summary>Nothing is rendered here: a blank (transparent black) image of the texture's size.</summary>
        public virtual Image GetImage() => Image.CreateEmpty(GetWidth(), GetHeight(), false, Image.Format.Rgba8);
    }

    public partial class CompressedTexture2D : Texture2D
    {
        internal int Width, Height;
        public override int GetWidth() => Width;
        public override int GetHeight() => Height;
    }

    public partial class Image : Resource
    {
        public enum Format { L8, La8, R8, Rg8, Rgb8, Rgba8 }
        private int _w, _h;
        private byte[] _rgba = System.Array.Empty<byte>();

        /// <summary>
        /// The useMipmaps and format arguments are ignored and the buffer is always four bytes per
        /// pixel, unlike Godot, which sizes the image for the requested format.
        /// </summary>
        public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
            => new Image { _w = width, _h = height, _rgba = new byte[Math.Max(0, width * height * 4)] };

        public int GetWidth() => _w;
        public int GetHeight() => _h;
        public Color GetPixel(int x, int y)
        {
            if (x < 0 || y < 0 || x >= _w || y >= _h) { GD.PushError($"Index p_x = {x}, p_y = {y} is out of bounds."); return new Color(0, 0, 0, 0); }
            int i = (y * _w + x) * 4;
            return new Color(_rgba[i] / 255f, _rgba[i + 1] / 255f, _rgba[i + 2] / 255f, _rgba[i + 3] / 255f);
        }

        /// <summary>Writes a real RGBA8 PNG file.</summary>
        public Error SavePng(string path)
        {
            try
            {
                string file = ProjectSettings.GlobalizePath(path);
                using var fs = File.Create(file);
                fs.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
                var ihdr = new byte[13];
                BE(ihdr, 0, (uint)_w); BE(ihdr, 4, (uint)_h);
                ihdr[8] = 8; ihdr[9] = 6;
                Chunk(fs, "IHDR", ihdr);
                var raw = new MemoryStream();
                using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
                    for (int y = 0; y < _h; y++) { z.WriteByte(0); z.Write(_rgba, y * _w * 4, _w * 4); }
                Chunk(fs, "IDAT", raw.ToArray());
                Chunk(fs, "IEND", System.Array.Empty<byte>());
                return Error.Ok;
            }
            catch (Exception e) { GD.PushError($"Can't save PNG at path: '{path}': {e.Message}"); return Error.CantOpen; }
        }

        private static void BE(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        private static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BE(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head);
            s.Write(data);
            uint crc = Crc(head, 4, 4, 0xFFFFFFFF);
            crc = Crc(data, 0, data.Length, crc) ^ 0xFFFFFFFF;
            var c = new byte[4];
            BE(c, 0, crc);
            s.Write(c);
        }
        private static uint[] _crcTable;
        private static uint Crc(byte[] buf, int off, int len, uint crc)
        {
            if (_crcTable == null)
            {
                _crcTable = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; _crcTable[n] = c; }
            }
            for (int i = off; i < off + len; i++) crc = _crcTable[(crc ^ buf[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        /// <summary>Width and height from a PNG's IHDR chunk; (0, 0) for anything else.</summary>
        internal static (int, int) ReadPngSize(string file)
        {
            try
            {
                using var fs = File.OpenRead(file);
                var b = new byte[24];
                if (fs.Read(b, 0, 24) < 24 || b[0] != 137 || b[1] != 80) return (0, 0);
                return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
            }
            catch (IOException) { return (0, 0); }
        }
    }

    public partial class AudioStream : Resource
    {
        public virtual double GetLength() => 0;
    }
    public partial class AudioStreamOggVorbis : AudioStream
    {
        public bool Loop { get; set; }
        internal double Length;
        public override double GetLength() => Length;
        /// <summary>Seconds in an Ogg Vorbis file: the last page's granule position over the identification header's sample rate; 0 if unreadable.</summary>
        internal static double ReadLength(string file)
        {
            byte[] b = File.ReadAllBytes(file);
            int id = b.AsSpan().IndexOf("\u0001vorbis"u8), last = b.AsSpan().LastIndexOf("OggS"u8);
            if (id < 0 || last < 0 || id + 16 > b.Length || last + 14 > b.Length) return 0;
            uint rate = BitConverter.ToUInt32(b, id + 12);
            return rate == 0 ? 0 : BitConverter.ToInt64(b, last + 6) / (double)rate;
        }
    }
}
