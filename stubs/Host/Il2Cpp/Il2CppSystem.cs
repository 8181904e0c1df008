// Stand-in for Il2CppSystem (the game's IL2CPP copy of the .NET base library): managed wrappers
// over System types, deriving from Il2CppObjectBase so that Pointer and TryCast work on them.
using System.Collections.Concurrent;
using Il2CppInterop.Runtime.InteropTypes;
using Sys = System.Collections.Generic;

namespace Il2CppSystem
{
    /// <summary>A type token: one instance per managed type, so tokens compare equal for the same type.</summary>
    public sealed class Type : Il2CppObjectBase
    {
        private static readonly ConcurrentDictionary<System.Type, Type> Tokens = new();

        private Type(System.Type managed) => Managed = managed;

        public System.Type Managed { get; }

        public static Type For(System.Type managed) => Tokens.GetOrAdd(managed, t => new Type(t));
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// Implements System's IEnumerable&lt;T&gt;, so LINQ and foreach work on it directly; the
    /// interop-generated Il2CppSystem List does not implement managed interfaces, and there foreach
    /// goes through the class's own enumerator.
    /// </summary>
    public class List<T> : Il2CppObjectBase, Sys.IEnumerable<T>
    {
        private readonly Sys.List<T> _items = new();

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T item) => _items.Add(item);

        public bool Remove(T item) => _items.Remove(item);

        public void RemoveAt(int index) => _items.RemoveAt(index);

        public void Clear() => _items.Clear();

        public bool Contains(T item) => _items.Contains(item);

        public Sys.IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Il2CppObjectBase where TKey : notnull
    {
        private readonly Sys.Dictionary<TKey, TValue> _items = new();

        public int Count => _items.Count;

        public TValue this[TKey key]
        {
            get => _items[key];
            set => _items[key] = value;
        }

        public KeyCollection Keys => new(_items.Keys);

        public ValueCollection Values => new(_items.Values);

        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value!);

        public bool ContainsKey(TKey key) => _items.ContainsKey(key);

        public void Add(TKey key, TValue value) => _items.Add(key, value);

        public bool Remove(TKey key) => _items.Remove(key);

        public void Clear() => _items.Clear();

        public sealed class KeyCollection : Sys.IEnumerable<TKey>
        {
            private readonly Sys.IEnumerable<TKey> _keys;

            internal KeyCollection(Sys.IEnumerable<TKey> keys) => _keys = keys;

            public Sys.IEnumerator<TKey> GetEnumerator() => _keys.GetEnumerator();

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public sealed class ValueCollection : Sys.IEnumerable<TValue>
        {
            private readonly Sys.IEnumerable<TValue> _values;

            internal ValueCollection(Sys.IEnumerable<TValue> values) => _values = values;

            public Sys.IEnumerator<TValue> GetEnumerator() => _values.GetEnumerator();

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    /// <summary>A read-only collection, a class here so that TryCast reaches what it really is.</summary>
    public abstract class IReadOnlyCollection<T> : Il2CppObjectBase
    {
        public abstract int Count { get; }
    }

    public class HashSet<T> : IReadOnlyCollection<T>, Sys.IEnumerable<T>
    {
        private readonly Sys.HashSet<T> _items = new();

        public override int Count => _items.Count;

        public bool Add(T item) => _items.Add(item);

        public bool Contains(T item) => _items.Contains(item);

        public Sys.IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
