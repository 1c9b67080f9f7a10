// Stand-in for the Godot engine's C# API (GodotSharp): GodotObject (signals, reflection calls, meta), Callable, SignalAwaiter.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot
{
    public enum Error
    {
        Ok, Failed, Unavailable, Unconfigured, Unauthorized, ParameterRangeError, OutOfMemory, FileNotFound, FileBadDrive, FileBadPath,
        FileNoPermission, FileAlreadyInUse, FileCantOpen, FileCantWrite, FileCantRead, FileUnrecognized, FileCorrupt, FileMissingDependencies,
        FileEof, CantOpen, CantCreate, QueryFailed, AlreadyInUse, Locked, Timeout, CantConnect, CantResolve, ConnectionError,
        CantAcquireResource, CantFork, InvalidData, InvalidParameter, AlreadyExists, DoesNotExist, DatabaseCantRead, DatabaseCantWrite,
        CompilationFailed, MethodNotFound, LinkFailed, ScriptFailed, CyclicLink, InvalidDeclaration, DuplicateSymbol, ParseError, Busy, Skip,
        Help, Bug, PrinterOnFire
    }

    [AttributeUsage(AttributeTargets.Delegate)]
    public sealed class SignalAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ScriptPathAttribute : Attribute
    {
        public string Path { get; }
        public ScriptPathAttribute(string path) { Path = path; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ExportAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GlobalClassAttribute : Attribute { }

    public partial class GodotObject : IDisposable
    {
        public class MethodName
        {
            public static readonly StringName EmitSignal = "emit_signal", Call = "call", CallDeferred = "call_deferred", Connect = "connect",
                Disconnect = "disconnect", Free = "free", SetMeta = "set_meta", GetMeta = "get_meta", HasMethod = "has_method";
        }
        public class SignalName { }
        public class PropertyName { }

        public enum ConnectFlags { Deferred = 1, Persist = 2, OneShot = 4, ReferenceCounted = 8 }
        public const long NotificationPredelete = 1;

        private static ulong _nextId = 1;
        private ulong _id = 0x10000000 + _nextId++;
        private bool _freed;
        internal bool Freed => _freed;
        private System.Collections.Generic.Dictionary<string, Variant> _meta;
        private System.Collections.Generic.Dictionary<string, List<Connection>> _signals;

        private sealed class Connection { public Callable Callable; public uint Flags; }

        public GodotObject() { }

        public ulong GetInstanceId() => _id;
        public static bool IsInstanceValid(GodotObject instance) => instance is not null && !instance._freed;
        public virtual bool IsQueuedForDeletion() => false;
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }

        /// <summary>Frees the object now (a node first leaves the tree and frees its children).</summary>
        public void Free()
        {
            if (_freed) return;
            Notification((int)NotificationPredelete);
            OnFree();
            _freed = true;
            _signals = null;
        }
        internal virtual void OnFree() { }

        public virtual void _Notification(int what) { }
        /// <summary>
        /// The reversed argument is ignored, and only the most derived _Notification override runs.
        /// Godot passes a notification through each class in the hierarchy, in reverse order when
        /// asked.
        /// </summary>
        public void Notification(int what, bool reversed = false) => _Notification(what);

        public string GetClass()
        {
            var t = GetType();
            while (t.Assembly != typeof(GodotObject).Assembly) t = t.BaseType;
            return t.Name == "GodotObject" ? "Object" : t.Name;
        }
        public bool IsClass(string @class) { for (var t = GetType(); t != null; t = t.BaseType) if (t.Name == @class) return true; return false; }
        public override string ToString() => $"<{GetClass()}#{_id}>";

        // --- meta ---
        public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name] = value;
        public Variant GetMeta(StringName name, Variant @default = default)
        {
            if (_meta != null && _meta.TryGetValue(name, out var v)) return v;
            if (@default.VariantType == Variant.Type.Nil) GD.PushError($"The object does not have any 'meta' values with the key '{name}'.");
            return @default;
        }
        public bool HasMeta(StringName name) => _meta != null && _meta.ContainsKey(name);

        /// <summary>The attached C# script (a Resource whose ResourcePath is the script's file), or Nil for a plain engine object.</summary>
        public Variant GetScript()
        {
            var t = GetType();
            if (t.Assembly == typeof(GodotObject).Assembly) return default;
            string path = t.GetCustomAttribute<ScriptPathAttribute>()?.Path ?? $"res://src/{t.Name}.cs";
            return new CSharpScript { ResourcePath = path };
        }

        // --- signals ---
        public Error Connect(StringName signal, Callable callable, uint flags = 0)
        {
            if (_freed) return Error.Failed;
            if (!HasSignal(signal)) { GD.PushError($"In Object of type '{GetClass()}': Attempt to connect nonexistent signal '{signal}' to callable '{callable}'."); return Error.InvalidParameter; }
            var list = (_signals ??= new()).TryGetValue(signal, out var l) ? l : _signals[signal] = new List<Connection>();
            // A repeated connection is always refused here. In Godot, a callable connected with
            // the ReferenceCounted flag can be connected again, which raises its count instead of
            // failing.
            if (list.Any(c => c.Callable.Equals(callable)))
            {
                GD.PushError($"Signal '{signal}' is already connected to given callable '{callable}' in that object.");
                return Error.InvalidParameter;
            }
            list.Add(new Connection { Callable = callable, Flags = flags });
            return Error.Ok;
        }

        public void Disconnect(StringName signal, Callable callable)
        {
            if (_signals != null && _signals.TryGetValue(signal, out var list) && list.RemoveAll(c => c.Callable.Equals(callable)) > 0) return;
            GD.PushError($"Attempt to disconnect a nonexistent connection from '{this}'. Signal: '{signal}', callable: '{callable}'.");
        }

        public bool IsConnected(StringName signal, Callable callable)
            => _signals != null && _signals.TryGetValue(signal, out var list) && list.Any(c => c.Callable.Equals(callable));

        internal void ConnectInternal(StringName signal, Callable callable, uint flags) =>
            ((_signals ??= new()).TryGetValue(signal, out var l) ? l : _signals[signal] = new List<Connection>()).Add(new Connection { Callable = callable, Flags = flags });

        /// <summary>True for the engine signals of the class and for any [Signal] delegate declared in the class hierarchy.</summary>
        private static readonly System.Collections.Generic.Dictionary<(System.Type, string), bool> _hasSignalCache = new();
        public bool HasSignal(StringName signal)
        {
            var key = (GetType(), (string)signal);
            if (!_hasSignalCache.TryGetValue(key, out bool has)) _hasSignalCache[key] = has = FindSignal(signal);
            return has;
        }
        private bool FindSignal(StringName signal)
        {
            string name = signal;
            for (var t = GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (t.GetNestedType(name + "EventHandler", BindingFlags.Public | BindingFlags.NonPublic) is System.Type d && d.IsDefined(typeof(SignalAttribute), false)) return true;
                var sn = t.GetNestedType("SignalName", BindingFlags.Public | BindingFlags.NonPublic);
                if (sn != null && t.Assembly == typeof(GodotObject).Assembly)
                    foreach (var f in sn.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy))
                        if (f.GetValue(null) is StringName s && s == signal) return true;
            }
            return false;
        }

        public Error EmitSignal(StringName signal, params Variant[] args)
        {
            if (_freed || _signals == null || !_signals.TryGetValue(signal, out var list) || list.Count == 0) return Error.Unavailable;
            foreach (var c in list.ToArray())
            {
                if (!list.Contains(c)) continue;
                if ((c.Flags & (uint)ConnectFlags.OneShot) != 0) list.Remove(c);
                if (!c.Callable.IsValid()) { list.Remove(c); continue; }
                var cc = c.Callable;
                if ((c.Flags & (uint)ConnectFlags.Deferred) != 0) SceneTree.Defer(cc.Target, () => cc.Invoke(args));
                else GD.Guard(() => cc.Invoke(args));
            }
            return Error.Ok;
        }

        public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new SignalAwaiter(source, signal, this);

        // --- reflection calls ---
        internal static string ToPascal(string name)
        {
            if (string.IsNullOrEmpty(name) || !name.Contains('_') && char.IsUpper(name[0])) return name;
            string lead = name.StartsWith("_") ? "_" : "";
            return lead + string.Concat(name.TrimStart('_').Split('_').Where(p => p.Length > 0).Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1)));
        }

        private MethodInfo FindMethod(string name, int argc)
        {
            const BindingFlags bf = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            foreach (var n in new[] { name, ToPascal(name) })
            {
                var ms = GetType().GetMethods(bf).Where(m => Named(m, name, n) && !m.IsGenericMethodDefinition).ToList();
                var m = ms.FirstOrDefault(m => m.GetParameters().Length == argc)
                     ?? ms.FirstOrDefault(m => m.GetParameters().Length > argc && m.GetParameters().Skip(argc).All(p => p.IsOptional || p.IsDefined(typeof(ParamArrayAttribute))))
                     ?? ms.FirstOrDefault(m => m.GetParameters() is var ps && ps.Length > 0 && ps.Length - 1 <= argc && ps[^1].IsDefined(typeof(ParamArrayAttribute)));
                if (m != null) return m;
            }
            return null;
        }

        /// <summary>A script's methods go by their C# names; only the engine's own answer to snake_case too.</summary>
        private static bool Named(MethodInfo m, string name, string pascal) =>
            m.Name == name || m.Name == pascal && m.GetBaseDefinition().DeclaringType.Assembly == typeof(GodotObject).Assembly;

        public bool HasMethod(StringName method)
        {
            string n = method, p = ToPascal(n);
            return GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Any(m => Named(m, n, p));
        }

        public Variant Call(StringName method, params Variant[] args)
        {
            var m = FindMethod(method, args.Length);
            if (m == null) { GD.PushError($"Invalid call. Nonexistent function '{method}' in base '{GetClass()}'."); return default; }
            Variant r = default;
            GD.Guard(() => r = Variant.FromObject(InvokeMethod(m, m.IsStatic ? null : this, args)));
            return r;
        }

        public void CallDeferred(StringName method, params Variant[] args) => SceneTree.Defer(this, () => Call(method, args));

        /// <summary>Invokes a method converting each Variant to its parameter type; exceptions are unwrapped.</summary>
        internal static object InvokeMethod(MethodInfo m, object target, Variant[] args)
        {
            var ps = m.GetParameters();
            var conv = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                conv[i] = ps[i].IsDefined(typeof(ParamArrayAttribute)) ? ParamArray(ps[i].ParameterType.GetElementType(), args.Skip(i).ToArray())
                    : i < args.Length ? Variant.ConvertTo(args[i], ps[i].ParameterType)
                    : ps[i].HasDefaultValue ? ps[i].DefaultValue : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
            try { return m.Invoke(target, conv); }
            catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfoThrow(e.InnerException); return null; }
        }
        /// <summary>The trailing arguments of a reflective call, gathered into a params array (e.g. call("emit_signal", name, a, b)).</summary>
        private static System.Array ParamArray(System.Type t, Variant[] rest)
        {
            var a = System.Array.CreateInstance(t, rest.Length);
            for (int i = 0; i < rest.Length; i++) a.SetValue(Variant.ConvertTo(rest[i], t), i);
            return a;
        }
        private static void ExceptionDispatchInfoThrow(Exception e) => System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
    }

    /// <summary>A script resource; GetScript() answers one whose ResourcePath is the class's file.</summary>
    public partial class Script : Resource { }
    public partial class CSharpScript : Script { }

    public readonly partial struct Callable : IEquatable<Callable>
    {
        private readonly Delegate _delegate;
        private readonly GodotObject _target;
        private readonly StringName _method;

        public Callable(GodotObject target, StringName method) { _target = target; _method = method; _delegate = null; }
        private Callable(Delegate d) : this(d, d?.Target as GodotObject) { }
        internal Callable(Delegate d, GodotObject target) { _delegate = d; _target = target; _method = null; }

        public GodotObject Target => _target;
        public StringName Method => _method ?? _delegate?.Method.Name;

        public static Callable From(Delegate d) => new Callable(d);
        public static Callable From(Action action) => new Callable(action);
        public static Callable From<T0>(Action<T0> action) => new Callable(action);
        public static Callable From<T0, T1>(Action<T0, T1> action) => new Callable(action);
        public static Callable From<T0, T1, T2>(Action<T0, T1, T2> action) => new Callable(action);
        public static Callable From<T0, T1, T2, T3>(Action<T0, T1, T2, T3> action) => new Callable(action);
        public static Callable From<T0, T1, T2, T3, T4>(Action<T0, T1, T2, T3, T4> action) => new Callable(action);
        public static Callable From<TResult>(Func<TResult> func) => new Callable(func);
        public static Callable From<T0, TResult>(Func<T0, TResult> func) => new Callable(func);

        /// <summary>False once the object it calls into has been freed.</summary>
        public bool IsValid() => _target is null ? _delegate != null : GodotObject.IsInstanceValid(_target);

        internal Variant Invoke(Variant[] args)
        {
            if (_delegate is Action<Variant[]> raw) { raw(args); return default; }
            if (_delegate != null)
            {
                var ps = _delegate.Method.GetParameters();
                if (ps.Length != args.Length)
                {
                    GD.PushError($"Error calling method from signal '{Method}': Method expected {ps.Length} argument(s), but called with {args.Length}.");
                    return default;
                }
                var conv = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++) conv[i] = Variant.ConvertTo(args[i], ps[i].ParameterType);
                try { return Variant.FromObject(_delegate.DynamicInvoke(conv)); }
                catch (TargetInvocationException e) when (e.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); return default; }
            }
            if (!GodotObject.IsInstanceValid(_target)) return default;
            return _target.Call(_method, args);
        }

        public bool Equals(Callable other) => _delegate != null ? Equals(_delegate, other._delegate)
            : other._delegate == null && ReferenceEquals(_target, other._target) && _method == other._method;
        public override bool Equals(object obj) => obj is Callable c && Equals(c);
        public override int GetHashCode() => _delegate?.GetHashCode() ?? HashCode.Combine(_target, _method?.ToString());
        public override string ToString() => _delegate != null ? $"Delegate::{_delegate.Method.Name}" : $"{_target}::{_method}";
    }

    public interface IAwaiter<out TResult> : INotifyCompletion
    {
        bool IsCompleted { get; }
        TResult GetResult();
    }
    public interface IAwaitable<out TResult> { IAwaiter<TResult> GetAwaiter(); }

    /// <summary>Awaits one emission of a signal; the continuation runs straight from the emit, on the main loop.</summary>
    public partial class SignalAwaiter : IAwaiter<Variant[]>, IAwaitable<Variant[]>
    {
        private bool _completed;
        private Variant[] _result;
        private Action _continuation;

        /// <summary>Like Godot, the continuation is dropped if target (the awaiting object) is freed first.</summary>
        public SignalAwaiter(GodotObject source, StringName signal, GodotObject target)
        {
            source?.ConnectInternal(signal, new Callable(new Action<Variant[]>(OnSignal), target), (uint)GodotObject.ConnectFlags.OneShot);
        }

        private void OnSignal(Variant[] args)
        {
            _completed = true;
            _result = args;
            var c = _continuation;
            _continuation = null;
            c?.Invoke();
        }

        public bool IsCompleted => _completed;
        public Variant[] GetResult() => _result;
        public void OnCompleted(Action continuation) => _continuation = continuation;
        public IAwaiter<Variant[]> GetAwaiter() => this;
    }
}
