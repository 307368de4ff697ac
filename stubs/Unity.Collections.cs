// Stands in for Unity's assembly Unity.Collections (and the native containers of UnityEngine.CoreModule),
// because Unity can't be had here. Containers keep their storage and length in a shared holder, so copies
// of the struct (e.g. inside a job copied by value) and array views of a list all see the same data.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Temp, TempJob, Persistent }

    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class WriteOnlyAttribute : Attribute { }

    /// <summary>Storage shared by every copy of a container: items (null once disposed) and length.</summary>
    internal sealed class NativeStore<T>
    {
        internal T[] items;
        internal int length;

        internal NativeStore(int capacity, int length) { items = new T[capacity]; this.length = length; }

        internal T[] Live => items ?? throw new ObjectDisposedException(typeof(T).Name, "The native container has been disposed.");

        internal void Reserve(int capacity)
        {
            if (capacity > Live.Length) Array.Resize(ref items, Math.Max(capacity, Math.Max(8, items.Length * 2)));
        }

        internal ref T At(int index)
        {
            if ((uint)index >= (uint)length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{length}' Length.");
            return ref Live[index];
        }
    }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        internal NativeStore<T> store;

        /// <summary>
        /// The allocator and options are ignored: the items always start zeroed, even with
        /// UninitializedMemory, where Unity leaves whatever the memory held.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            store = new NativeStore<T>(length, length);
        }

        internal NativeArray(NativeStore<T> store) { this.store = store; }

        /// <summary>
        /// Disposing through any copy makes every copy report false here; in Unity only the copy
        /// that Dispose was called on loses IsCreated.
        /// </summary>
        public bool IsCreated => store != null && store.items != null;
        public int Length => store?.length ?? 0;
        /// <summary>
        /// Returns a reference and checks the index on every build, while Unity's NativeArray and
        /// NativeList indexers get and set by value and check bounds only when collection safety
        /// checks are on.
        /// </summary>
        public ref T this[int index] => ref store.At(index);

        public NativeSlice<T> Slice(int start, int length) => new NativeSlice<T>(store, start, length);
        public void Dispose() { if (store != null) store.items = null; }
    }

    public struct NativeSlice<T> : IEnumerable<T> where T : struct
    {
        private readonly NativeStore<T> _store;
        private readonly int _start;
        private readonly int _length;

        internal NativeSlice(NativeStore<T> store, int start, int length)
        {
            if (start < 0 || length < 0 || start + length > store.length) throw new ArgumentOutOfRangeException(nameof(length));
            _store = store; _start = start; _length = length;
        }

        public int Length => _length;
        public ref T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)_length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{_length}' Length.");
                return ref _store.Live[_start + index];
            }
        }

        public T[] ToArray() => _store.Live.AsSpan(_start, _length).ToArray();

        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < _length; i++) yield return _store.Live[_start + i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct NativeList<T> : IDisposable, IEnumerable<T> where T : struct
    {
        internal NativeStore<T> store;

        public NativeList(Allocator allocator) : this(0, allocator) { }
        public NativeList(int initialCapacity, Allocator allocator) { store = new NativeStore<T>(initialCapacity, 0); }

        public bool IsCreated => store != null && store.items != null;
        public int Length => store?.length ?? 0;
        public ref T this[int index] => ref store.At(index);

        public void Add(T value) => Add(ref value);

        public void Add(ref T value)
        {
            store.Reserve(store.length + 1);
            store.items[store.length++] = value;
        }

        public void Clear() => store.length = 0;

        public NativeArray<T> AsArray() => new NativeArray<T>(store);
        public void Dispose() { if (store != null) store.items = null; }

        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < Length; i++) yield return store.Live[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class NativeListExtensions
    {
        // The package passes values by value, with ref and with in: at C# 9 no one overload takes all three.
        public static void Add<T>(this NativeList<T> list, in T value) where T : struct => list.Add(value);
    }
}
