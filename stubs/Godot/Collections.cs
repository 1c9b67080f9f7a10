// Stand-in for the Godot engine's C# API (GodotSharp): Godot.Collections Array, Array<T>, Dictionary, Dictionary<K,V>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Godot.Collections
{
    internal interface IGodotCollection { object Underlying { get; } }

    /// <summary>Compares Variants the way Godot sorts them: numbers by value, strings ordinally, otherwise by type.</summary>
    internal sealed class VariantComparer : IComparer<Variant>
    {
        public static readonly VariantComparer Instance = new();
        public int Compare(Variant a, Variant b)
        {
            bool an = a.VariantType is Variant.Type.Int or Variant.Type.Float or Variant.Type.Bool, bn = b.VariantType is Variant.Type.Int or Variant.Type.Float or Variant.Type.Bool;
            if (an && bn) return ((double)a).CompareTo((double)b);
            bool astr = a.VariantType is Variant.Type.String or Variant.Type.StringName, bstr = b.VariantType is Variant.Type.String or Variant.Type.StringName;
            if (astr && bstr) return string.CompareOrdinal(a.ToString(), b.ToString());
            // Mixed types are ordered by their Variant.Type value. Godot's sort uses the <
            // operator and takes a pair it cannot compare as not less, so no such type order holds
            // there.
            if (a.VariantType != b.VariantType) return a.VariantType.CompareTo(b.VariantType);
            return a.Obj is IComparable c ? c.CompareTo(b.Obj) : 0;
        }
    }

    public sealed partial class Array : IList<Variant>, IReadOnlyList<Variant>, IDisposable
    {
        internal readonly List<Variant> Items;
        public Array() { Items = new List<Variant>(); }
        public Array(IEnumerable<Variant> collection) { Items = new List<Variant>(collection); }
        public Array(Variant[] array) { Items = new List<Variant>(array); }

        public Variant this[int index] { get => Items[index]; set => Items[index] = value; }
        public int Count => Items.Count;
        public bool IsReadOnly => false;
        public void Add(Variant item) => Items.Add(item);
        public void Clear() => Items.Clear();
        public bool Contains(Variant item) => Items.Contains(item);
        public int IndexOf(Variant item) => Items.IndexOf(item);
        public void Insert(int index, Variant item) => Items.Insert(index, item);
        public bool Remove(Variant item) => Items.Remove(item);
        public void RemoveAt(int index) => Items.RemoveAt(index);
        /// <summary>
        /// OrderBy is a stable sort, so equal elements keep their order; Godot sorts with an
        /// unstable introsort, so equal elements may come out reordered there.
        /// </summary>
        public void Sort() { var sorted = Items.OrderBy(v => v, VariantComparer.Instance).ToList(); Items.Clear(); Items.AddRange(sorted); }
        public void Reverse() => Items.Reverse();
        public Array Duplicate(bool deep = false) => new Array(Items.Select(v => deep ? DeepCopy(v) : v));
        public void CopyTo(Variant[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);
        public IEnumerator<Variant> GetEnumerator() { int count = Items.Count; for (int i = 0; i < count; i++) yield return Items[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
        public override string ToString() => "[" + string.Join(", ", Items.Select(StringifyNested)) + "]";

        internal static string StringifyNested(Variant v) => v.VariantType is Variant.Type.String or Variant.Type.StringName ? "\"" + v + "\"" : v.ToString();
        internal static Variant DeepCopy(Variant v) => v.Obj switch
        {
            Array a => a.Duplicate(true),
            Dictionary d => d.Duplicate(true),
            _ => v,
        };
    }

    public sealed partial class Array<[MustBeVariant] T> : IList<T>, IReadOnlyList<T>, IGodotCollection
    {
        private readonly Array _a;
        public Array() { _a = new Array(); }
        /// <summary>
        /// A null argument yields an empty array here; GodotSharp's Array&lt;T&gt; constructor
        /// throws ArgumentNullException for null.
        /// </summary>
        public Array(Array array) { _a = array ?? new Array(); }
        public Array(IEnumerable<T> collection) { _a = new Array(); foreach (var i in collection) Add(i); }
        object IGodotCollection.Underlying => _a;

        private static T Get(Variant v) => (T)Variant.ConvertTo(v, typeof(T));
        public T this[int index] { get => Get(_a[index]); set => _a[index] = Variant.FromObject(value); }
        public int Count => _a.Count;
        public bool IsReadOnly => false;
        public void Add(T item) => _a.Add(Variant.FromObject(item));
        public void Clear() => _a.Clear();
        public bool Contains(T item) => _a.Contains(Variant.FromObject(item));
        public int IndexOf(T item) => _a.IndexOf(Variant.FromObject(item));
        public void Insert(int index, T item) => _a.Insert(index, Variant.FromObject(item));
        public bool Remove(T item) => _a.Remove(Variant.FromObject(item));
        public void RemoveAt(int index) => _a.RemoveAt(index);
        public void Sort() => _a.Sort();
        public Array<T> Duplicate(bool deep = false) => new Array<T>(_a.Duplicate(deep));
        /// <summary>
        /// No length check first: a short destination gets the leading items and then
        /// IndexOutOfRangeException, where GodotSharp checks up front and throws ArgumentException
        /// without writing.
        /// </summary>
        public void CopyTo(T[] array, int arrayIndex) { for (int i = 0; i < Count; i++) array[arrayIndex + i] = this[i]; }
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < _a.Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => _a.ToString();

        public static explicit operator Array(Array<T> from) => from?._a;
        public static explicit operator Array<T>(Array from) => from == null ? null : new Array<T>(from);
        public static implicit operator Variant(Array<T> from) => Variant.FromObject(from?._a);
        public static explicit operator Array<T>(Variant from) => (Array<T>)Variant.ConvertTo(from, typeof(Array<T>));
    }

    public sealed partial class Dictionary : IDictionary<Variant, Variant>, IReadOnlyDictionary<Variant, Variant>, IDisposable
    {
        // Godot dictionaries keep insertion order.
        internal readonly OrderedDictionary<Variant, Variant> Items = new();
        public Dictionary() { }
        public Dictionary(IDictionary<Variant, Variant> dictionary) { foreach (var kv in dictionary) Items[kv.Key] = kv.Value; }

        public Variant this[Variant key]
        {
            get => Items.TryGetValue(key, out var v) ? v : throw new KeyNotFoundException($"The given key '{key}' was not present in the dictionary.");
            set => Items[key] = value;
        }
        public ICollection<Variant> Keys => new Array(Items.Keys);
        public ICollection<Variant> Values => new Array(Items.Values);
        IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Keys => Keys;
        IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Values => Values;
        public int Count => Items.Count;
        public bool IsReadOnly => false;
        public void Add(Variant key, Variant value) { if (Items.ContainsKey(key)) throw new ArgumentException("An element with the same key already exists."); Items[key] = value; }
        void ICollection<KeyValuePair<Variant, Variant>>.Add(KeyValuePair<Variant, Variant> item) => Add(item.Key, item.Value);
        public void Clear() => Items.Clear();
        public bool ContainsKey(Variant key) => Items.ContainsKey(key);
        public bool Contains(KeyValuePair<Variant, Variant> item) => Items.TryGetValue(item.Key, out var v) && v.Equals(item.Value);
        public bool Remove(Variant key) => Items.Remove(key);
        bool ICollection<KeyValuePair<Variant, Variant>>.Remove(KeyValuePair<Variant, Variant> item) => Contains(item) && Items.Remove(item.Key);
        public bool TryGetValue(Variant key, out Variant value) => Items.TryGetValue(key, out value);
        public Dictionary Duplicate(bool deep = false)
        {
            var d = new Dictionary();
            foreach (var kv in Items) d.Items[deep ? Array.DeepCopy(kv.Key) : kv.Key] = deep ? Array.DeepCopy(kv.Value) : kv.Value;
            return d;
        }
        /// <summary>
        /// No length check first: a short destination is filled until IndexOutOfRangeException,
        /// where GodotSharp throws ArgumentException before writing anything.
        /// </summary>
        public void CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) { foreach (var kv in Items) array[arrayIndex++] = kv; }
        public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() { int count = Items.Count; for (int i = 0; i < count; i++) yield return Items.GetAt(i); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
        public override string ToString() => Items.Count == 0 ? "{  }"
            : "{ " + string.Join(", ", Items.Select(kv => Array.StringifyNested(kv.Key) + ": " + Array.StringifyNested(kv.Value))) + " }";
    }

    public sealed partial class Dictionary<[MustBeVariant] TKey, [MustBeVariant] TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>, IGodotCollection
    {
        private readonly Dictionary _d;
        public Dictionary() { _d = new Dictionary(); }
        /// <summary>
        /// As with Array&lt;T&gt;, null gives an empty dictionary here, where GodotSharp throws
        /// ArgumentNullException.
        /// </summary>
        public Dictionary(Dictionary dictionary) { _d = dictionary ?? new Dictionary(); }
        object IGodotCollection.Underlying => _d;

        private static Variant V(object o) => Variant.FromObject(o);
        public TValue this[TKey key] { get => (TValue)Variant.ConvertTo(_d[V(key)], typeof(TValue)); set => _d[V(key)] = V(value); }
        public ICollection<TKey> Keys => _d.Items.Keys.Select(k => (TKey)Variant.ConvertTo(k, typeof(TKey))).ToList();
        public ICollection<TValue> Values => _d.Items.Values.Select(k => (TValue)Variant.ConvertTo(k, typeof(TValue))).ToList();
        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => Keys;
        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => Values;
        public int Count => _d.Count;
        public bool IsReadOnly => false;
        public void Add(TKey key, TValue value) => _d.Add(V(key), V(value));
        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
        public void Clear() => _d.Clear();
        public bool ContainsKey(TKey key) => _d.ContainsKey(V(key));
        public bool Contains(KeyValuePair<TKey, TValue> item) => _d.Contains(new(V(item.Key), V(item.Value)));
        public bool Remove(TKey key) => _d.Remove(V(key));
        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && Remove(item.Key);
        public bool TryGetValue(TKey key, out TValue value)
        {
            bool ok = _d.TryGetValue(V(key), out var v);
            value = ok ? (TValue)Variant.ConvertTo(v, typeof(TValue)) : default;
            return ok;
        }
        public Dictionary<TKey, TValue> Duplicate(bool deep = false) => new(_d.Duplicate(deep));
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) { foreach (var kv in this) array[arrayIndex++] = kv; }
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            foreach (var kv in _d)
                yield return new((TKey)Variant.ConvertTo(kv.Key, typeof(TKey)), (TValue)Variant.ConvertTo(kv.Value, typeof(TValue)));
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => _d.ToString();

    }
}

namespace Godot
{
    /// <summary>Marks a generic parameter that must be a Variant-compatible type.</summary>
    [AttributeUsage(AttributeTargets.GenericParameter)]
    public sealed class MustBeVariantAttribute : Attribute { }
}
