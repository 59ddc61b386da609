// A plain stand-in for the Godot engine's C# API: Godot.Collections.Array and Dictionary, plain and typed.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Godot.Collections
{
    internal interface IGenericGodotArray { Array UnderlyingArray { get; } }
    internal interface IGenericGodotDictionary { Dictionary UnderlyingDictionary { get; } }

    public sealed class Array : IList<Variant>
    {
        private readonly List<Variant> _items = new();
        public Array() { }
        public Array(IEnumerable<Variant> items) { _items.AddRange(items); }
        public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
        public int Count => _items.Count;
        public bool IsReadOnly => false;
        public void Add(Variant item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public bool Contains(Variant item) => _items.Contains(item);
        public void CopyTo(Variant[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
        public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public int IndexOf(Variant item) => _items.IndexOf(item);
        public void Insert(int index, Variant item) => _items.Insert(index, item);
        public bool Remove(Variant item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public override string ToString() => "[" + string.Join(", ", _items.Select(i => i.ToString())) + "]";
    }

    public sealed class Array<T> : IList<T>, IGenericGodotArray
    {
        private readonly Array _array;
        public Array() { _array = new Array(); }
        public Array(IEnumerable<T> items) : this() { AddRange(items); }
        public Array(Array array) { _array = array ?? new Array(); }
        Array IGenericGodotArray.UnderlyingArray => _array;
        public static explicit operator Array(Array<T> a) => a._array;
        public static implicit operator Variant(Array<T> a) => (Variant)a._array;
        public T this[int index] { get => _array[index].As<T>(); set => _array[index] = Variant.CreateFrom(value); }
        public int Count => _array.Count;
        public bool IsReadOnly => false;
        public void Add(T item) => _array.Add(Variant.CreateFrom(item));
        public void AddRange(IEnumerable<T> items) { foreach (var i in items) Add(i); }
        public void Clear() => _array.Clear();
        public bool Contains(T item) => _array.Contains(Variant.CreateFrom(item));
        public void CopyTo(T[] array, int arrayIndex) { for (int i = 0; i < Count; i++) array[arrayIndex + i] = this[i]; }
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public int IndexOf(T item) => _array.IndexOf(Variant.CreateFrom(item));
        public void Insert(int index, T item) => _array.Insert(index, Variant.CreateFrom(item));
        public bool Remove(T item) => _array.Remove(Variant.CreateFrom(item));
        public void RemoveAt(int index) => _array.RemoveAt(index);
    }

    public sealed class Dictionary : IDictionary<Variant, Variant>
    {
        private readonly System.Collections.Generic.Dictionary<Variant, Variant> _items = new();
        public Variant this[Variant key]
        {
            get => _items.TryGetValue(key, out var v) ? v : throw new KeyNotFoundException($"Key not found: {key}");
            set => _items[key] = value;
        }
        public ICollection<Variant> Keys => _items.Keys.ToList();
        public ICollection<Variant> Values => _items.Values.ToList();
        public int Count => _items.Count;
        public bool IsReadOnly => false;
        public void Add(Variant key, Variant value) => _items.Add(key, value);
        public void Add(KeyValuePair<Variant, Variant> item) => _items.Add(item.Key, item.Value);
        public void Clear() => _items.Clear();
        public bool Contains(KeyValuePair<Variant, Variant> item) => _items.Contains(item);
        public bool ContainsKey(Variant key) => _items.ContainsKey(key);
        public void CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) => ((ICollection<KeyValuePair<Variant, Variant>>)_items).CopyTo(array, arrayIndex);
        public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public bool Remove(Variant key) => _items.Remove(key);
        public bool Remove(KeyValuePair<Variant, Variant> item) => _items.Remove(item.Key);
        public bool TryGetValue(Variant key, out Variant value) => _items.TryGetValue(key, out value);
        public override string ToString() => "{ " + string.Join(", ", _items.Select(kv => $"\"{kv.Key}\": {kv.Value}")) + " }";
    }

    public sealed class Dictionary<TKey, TValue> : IDictionary<TKey, TValue>, IGenericGodotDictionary
    {
        private readonly Dictionary _dict;
        public Dictionary() { _dict = new Dictionary(); }
        public Dictionary(Dictionary dict) { _dict = dict ?? new Dictionary(); }
        Dictionary IGenericGodotDictionary.UnderlyingDictionary => _dict;
        public static implicit operator Variant(Dictionary<TKey, TValue> d) => (Variant)d._dict;
        public TValue this[TKey key] { get => _dict[Variant.CreateFrom(key)].As<TValue>(); set => _dict[Variant.CreateFrom(key)] = Variant.CreateFrom(value); }
        public ICollection<TKey> Keys => _dict.Keys.Select(k => k.As<TKey>()).ToList();
        public ICollection<TValue> Values => _dict.Values.Select(v => v.As<TValue>()).ToList();
        public int Count => _dict.Count;
        public bool IsReadOnly => false;
        public void Add(TKey key, TValue value) => _dict.Add(Variant.CreateFrom(key), Variant.CreateFrom(value));
        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
        public void Clear() => _dict.Clear();
        public bool Contains(KeyValuePair<TKey, TValue> item) => ContainsKey(item.Key);
        public bool ContainsKey(TKey key) => _dict.ContainsKey(Variant.CreateFrom(key));
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) { foreach (var kv in this) array[arrayIndex++] = kv; }
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() { foreach (var kv in _dict) yield return new(kv.Key.As<TKey>(), kv.Value.As<TValue>()); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public bool Remove(TKey key) => _dict.Remove(Variant.CreateFrom(key));
        public bool Remove(KeyValuePair<TKey, TValue> item) => Remove(item.Key);
        public bool TryGetValue(TKey key, out TValue value)
        {
            bool ok = _dict.TryGetValue(Variant.CreateFrom(key), out var v);
            value = ok ? v.As<TValue>() : default;
            return ok;
        }
    }
}
