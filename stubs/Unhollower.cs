// Stand-in for the unhollower runtime (UnhollowerBaseLib, UnhollowerRuntimeLib, Il2CppSystem):
// plain managed objects, arrays and collections in place of the game's IL2CPP ones.
using System.Collections;
using System.Collections.Generic;

namespace UnhollowerBaseLib
{
    public class Il2CppObjectBase
    {
        private static long next;
        /// <summary>A native pointer in the real runtime; here a number unique to each object.</summary>
        public System.IntPtr Pointer { get; } = new System.IntPtr(System.Threading.Interlocked.Increment(ref next));

        public T TryCast<T>() where T : class => this as T;
    }

    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] items;
        protected Il2CppArrayBase(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(int length) : base(new T[length]) { }
    }
}

namespace UnhollowerRuntimeLib
{
    public static class Il2CppType
    {
        /// <summary>
        /// Wraps the managed System.Type of T, unlike the real Il2CppType.Of, which returns the
        /// game's own IL2CPP type object.
        /// </summary>
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppSystem
{
    public class Type
    {
        public readonly System.Type Managed;
        public Type(System.Type managed) { Managed = managed; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }

    public class KeyValuePair<TKey, TValue>
    {
        public TKey Key;
        public TValue Value;
    }

    public class Dictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> map = new System.Collections.Generic.Dictionary<TKey, TValue>();
        public TValue this[TKey key] { get => map[key]; set => map[key] = value; }
        public bool TryGetValue(TKey key, out TValue value) => map.TryGetValue(key, out value);
        public void Clear() => map.Clear();

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            foreach (var kv in map) yield return new KeyValuePair<TKey, TValue> { Key = kv.Key, Value = kv.Value };
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
