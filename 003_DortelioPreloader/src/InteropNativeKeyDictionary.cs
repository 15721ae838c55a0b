/*
 * Wraps a Dictionary that accepts either string keys, compared ordinally, or native reference
 * keys, compared through caller-supplied equality and hash delegates; the constructor chosen must
 * match the key type or it throws. Every key-taking operation opens a KeyLease for the call:
 * non-string keys are pinned, lookups and removals use the caller's key, and inserts store a fresh
 * owned wrapper built from the pinned address. A version counter is bumped on mutations, and each
 * enumerator, including those of the lazily created key and value views, snapshots it and throws
 * once it changes.
 */
using System;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.InteropTypes;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Dortelio.Preloader;

/// <summary>
/// A dictionary keyed either by strings or by generated IL2CPP reference types.
/// Native keys are pinned for the duration of each call and stored through an
/// owned wrapper; their equality and hashing go through supplied delegates.
/// </summary>
public sealed class InteropNativeKeyDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    where TKey : class
{
    /// <summary>
    /// Holds all entries; the comparer given here at construction decides which of the two key
    /// modes the instance runs in.
    /// </summary>
    private readonly Dictionary<TKey, TValue> entries;
    /// <summary>
    /// Raised by Changed on each mutation path; enumerators compare their snapshot against it.
    /// </summary>
    private int version;
    /// <summary>
    /// Keys and Values are created on first access and then reused.
    /// </summary>
    private KeyCollection keys;
    private ValueCollection values;

    /// <summary>
    /// The default comparer is ordinal, so only string keys take it.
    /// </summary>
    public InteropNativeKeyDictionary(int capacity)
    {
        if (capacity < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        // The check runs on the closed type, so building, for example, a dictionary with a native
        // key type through this constructor throws before any storage is allocated.
        if (typeof(TKey) != typeof(string))
        {
            throw new NotSupportedException(
                "Only string keys have a CLR default comparer contract.");
        }

        // The cast succeeds only because TKey is string at this point.
        entries = new Dictionary<TKey, TValue>(capacity, (IEqualityComparer<TKey>)StringComparer.Ordinal);
    }

    /// <summary>
    /// Compares native keys through the supplied delegates while retaining the
    /// native comparer object.
    /// </summary>
    public InteropNativeKeyDictionary(int capacity, Il2CppObjectBase nativeComparer,
        Func<TKey, TKey, bool> equals, Func<TKey, int> hash)
    {
        if (capacity < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        // IsAssignableFrom accepts Il2CppObjectBase itself or any type derived from it.
        if (!typeof(Il2CppObjectBase).IsAssignableFrom(typeof(TKey)))
        {
            throw new NotSupportedException(
                "Native comparison requires a generated native reference key.");
        }

        ArgumentNullException.ThrowIfNull(nativeComparer);
        ArgumentNullException.ThrowIfNull(equals);
        ArgumentNullException.ThrowIfNull(hash);

        entries = new Dictionary<TKey, TValue>(capacity, new KeyComparer(nativeComparer, equals, hash));
    }

    public int Count => entries.Count;

    public TValue this[TKey key]
    {
        get
        {
            using KeyLease lease = new(key);
            return entries[lease.Query];
        }
        set
        {
            using KeyLease lease = new(key);
            // The version is bumped before the store, so open enumerators are invalidated whether
            // the key was new or already present.
            Changed();
            entries[lease.Stored] = value;
        }
    }

    public void Add(TKey key, TValue value)
    {
        using KeyLease lease = new(key);
        Changed();
        // A duplicate key makes Dictionary.Add throw, but the version has already been bumped.
        entries.Add(lease.Stored, value);
    }

    public bool TryAdd(TKey key, TValue value)
    {
        using KeyLease lease = new(key);
        // Bumps the version even when TryAdd returns false and nothing is added.
        Changed();
        return entries.TryAdd(lease.Stored, value);
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
        using KeyLease lease = new(key);
        return entries.TryGetValue(lease.Query, out value!);
    }

    public bool ContainsKey(TKey key)
    {
        using KeyLease lease = new(key);
        return entries.ContainsKey(lease.Query);
    }

    public bool ContainsValue(TValue value) => entries.ContainsValue(value);

    public bool Remove(TKey key)
    {
        using KeyLease lease = new(key);
        // The version only changes when an entry was actually removed, so removing a missing key
        // leaves enumerators valid.
        bool removed = entries.Remove(lease.Query);
        if (removed)
        {
            Changed();
        }

        return removed;
    }

    public bool Remove(TKey key, out TValue value)
    {
        using KeyLease lease = new(key);
        bool removed = entries.Remove(lease.Query, out value!);
        if (removed)
        {
            Changed();
        }

        return removed;
    }

    public void Clear()
    {
        // Bumps the version even when the dictionary is already empty.
        Changed();
        entries.Clear();
    }

    public int EnsureCapacity(int capacity)
    {
        // EnsureCapacity(0) reads the current capacity without growing it. For example, with a
        // capacity of 3, asking for 10 grows the table (the returned value may exceed 10 after
        // rounding) and bumps the version, while asking for 2 returns 3 and leaves the version
        // unchanged.
        int before = entries.EnsureCapacity(0);
        int after = entries.EnsureCapacity(capacity);
        if (after != before)
        {
            Changed();
        }

        return after;
    }

    /// <summary>
    /// Trims down to the current entry count.
    /// </summary>
    public void TrimExcess() => TrimExcess(entries.Count);

    public void TrimExcess(int capacity)
    {
        // Dictionary.TrimExcess throws for a capacity below Count; the version is bumped only if
        // the capacity really changed.
        int before = entries.EnsureCapacity(0);
        entries.TrimExcess(capacity);
        if (entries.EnsureCapacity(0) != before)
        {
            Changed();
        }
    }

    private void Changed() => version++;

    /// <summary>
    /// For example, an enumerator made at version 4 throws on its next MoveNext once a TryAdd moves
    /// the version to 5.
    /// </summary>
    private void CheckVersion(int expected)
    {
        if (expected != version)
        {
            throw new InvalidOperationException(
                "Collection was modified; enumeration operation may not execute.");
        }
    }

    public KeyCollection Keys => keys ??= new KeyCollection(this);

    public ValueCollection Values => values ??= new ValueCollection(this);

    public Enumerator GetEnumerator() => new(this);

    IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() => GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Scopes a key to one call; the using statements ensure the pin is released even when the
    /// dictionary operation throws.
    /// </summary>
    private readonly struct KeyLease : IDisposable
    {
        private readonly TKey value;
        private readonly nint handle;

        internal KeyLease(TKey key)
        {
            if (key is null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            value = key;
            // Strings are not pinned; a zero handle tells Dispose there is nothing to release.
            handle = typeof(TKey) == typeof(string)
                ? nint.Zero
                : InteropGenericValueSupport.PinReferenceArgument(key);
        }

        /// <summary>
        /// Lookups and removals go through the comparer with the caller's own key object.
        /// </summary>
        internal TKey Query => value;

        /// <summary>
        /// For native keys each read builds a new owned wrapper from the pinned address, so it is
        /// read once per insert and that wrapper is what the dictionary keeps.
        /// </summary>
        internal TKey Stored =>
            typeof(TKey) == typeof(string)
                ? value
                : NativeKeys.Wrap(
                    InteropGenericValueSupport.PinnedReferenceArgumentAddress(handle));

        public void Dispose()
        {
            try
            {
                if (handle != nint.Zero)
                {
                    InteropNativeValueStorage.ReleaseArgument(handle);
                }
            }
            finally
            {
                // Keeps the caller's key reachable until the native handle has been released.
                GC.KeepAlive(value);
            }
        }
    }

    /// <summary>
    /// Being nested in the generic class, this runs the reflection lookup once per closed key type,
    /// on first use. A missing WrapOwned method surfaces as a TypeInitializationException at that
    /// point.
    /// </summary>
    private static class NativeKeys
    {
        internal static readonly Func<nint, TKey> Wrap = typeof(InteropNativeReferenceIdentity)
            .GetMethod("WrapOwned", BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(typeof(TKey))
            .CreateDelegate<Func<nint, TKey>>();
    }

    /// <summary>
    /// Owns a retained comparer object while keys are compared through the
    /// supplied delegates.
    /// </summary>
    private sealed class KeyComparer : IEqualityComparer<TKey>
    {
        /// <summary>
        /// A wrapper of the comparer's own over the same native object, referenced in each
        /// comparison only to keep it reachable while the delegates run.
        /// </summary>
        private readonly Il2CppObjectBase owner;

        private readonly Func<TKey, TKey, bool> equals;

        private readonly Func<TKey, int> hash;

        internal KeyComparer(Il2CppObjectBase nativeComparer,
            Func<TKey, TKey, bool> equals, Func<TKey, int> hash)
        {
            this.equals = equals;
            this.hash = hash;
            try
            {
                // Only the pointer is taken from the caller's wrapper; KeepAlive below keeps that
                // wrapper alive until the new one exists.
                owner = new Il2CppObjectBase(nativeComparer.Pointer);
            }
            finally
            {
                GC.KeepAlive(nativeComparer);
            }
        }

        /// <summary>
        /// Keeps both keys and the owned comparer reachable until the delegate has returned.
        /// </summary>
        public bool Equals(TKey x, TKey y)
        {
            try
            {
                return equals(x, y);
            }
            finally
            {
                GC.KeepAlive(x);
                GC.KeepAlive(y);
                GC.KeepAlive(owner);
            }
        }

        public int GetHashCode(TKey key)
        {
            try
            {
                return hash(key);
            }
            finally
            {
                GC.KeepAlive(key);
                GC.KeepAlive(owner);
            }
        }
    }

    /// <summary>
    /// Snapshots the version at creation; Current does not check it, but MoveNext and Reset do.
    /// </summary>
    public struct Enumerator : IEnumerator<KeyValuePair<TKey, TValue>>
    {
        private readonly InteropNativeKeyDictionary<TKey, TValue> parent;
        private readonly int version;
        private Dictionary<TKey, TValue>.Enumerator inner;

        internal Enumerator(InteropNativeKeyDictionary<TKey, TValue> parent)
        {
            this.parent = parent;
            version = parent.version;
            inner = parent.entries.GetEnumerator();
        }

        public readonly KeyValuePair<TKey, TValue> Current => inner.Current;

        readonly object IEnumerator.Current => ((IEnumerator)inner).Current;

        public bool MoveNext()
        {
            parent.CheckVersion(version);
            return inner.MoveNext();
        }

        /// <summary>
        /// Fails after a modification like MoveNext; otherwise it restarts by taking a fresh inner
        /// enumerator.
        /// </summary>
        void IEnumerator.Reset()
        {
            parent.CheckVersion(version);
            inner = parent.entries.GetEnumerator();
        }

        public void Dispose() => inner.Dispose();
    }

    /// <summary>
    /// A live view over the parent, not a copy, so Count and Contains always reflect its current
    /// entries.
    /// </summary>
    public sealed class KeyCollection : IEnumerable<TKey>
    {
        private readonly InteropNativeKeyDictionary<TKey, TValue> parent;

        internal KeyCollection(InteropNativeKeyDictionary<TKey, TValue> parent)
        {
            this.parent = parent;
        }

        public int Count => parent.Count;

        public bool Contains(TKey key) => parent.ContainsKey(key);

        /// <summary>
        /// Each call snapshots the parent's version as it stands at that moment.
        /// </summary>
        public Enumerator GetEnumerator() => new(parent);

        IEnumerator<TKey> IEnumerable<TKey>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Same version rule as the dictionary's own enumerator, over the keys alone.
        /// </summary>
        public struct Enumerator : IEnumerator<TKey>
        {
            private readonly InteropNativeKeyDictionary<TKey, TValue> parent;
            private readonly int version;
            private Dictionary<TKey, TValue>.KeyCollection.Enumerator inner;

            internal Enumerator(InteropNativeKeyDictionary<TKey, TValue> parent)
            {
                this.parent = parent;
                version = parent.version;
                inner = parent.entries.Keys.GetEnumerator();
            }

            public readonly TKey Current => inner.Current;

            readonly object IEnumerator.Current => ((IEnumerator)inner).Current;

            public bool MoveNext()
            {
                parent.CheckVersion(version);
                return inner.MoveNext();
            }

            void IEnumerator.Reset()
            {
                parent.CheckVersion(version);
                inner = parent.entries.Keys.GetEnumerator();
            }

            public void Dispose() => inner.Dispose();
        }
    }

    /// <summary>
    /// A live view over the parent's values.
    /// </summary>
    public sealed class ValueCollection : IEnumerable<TValue>
    {
        private readonly InteropNativeKeyDictionary<TKey, TValue> parent;

        internal ValueCollection(InteropNativeKeyDictionary<TKey, TValue> parent)
        {
            this.parent = parent;
        }

        public int Count => parent.Count;

        /// <summary>
        /// Delegates to Dictionary.ContainsValue, which scans every entry rather than hashing.
        /// </summary>
        public bool Contains(TValue value) => parent.ContainsValue(value);

        public Enumerator GetEnumerator() => new(parent);

        IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Same version rule as the dictionary's own enumerator, over the values alone.
        /// </summary>
        public struct Enumerator : IEnumerator<TValue>
        {
            private readonly InteropNativeKeyDictionary<TKey, TValue> parent;
            private readonly int version;
            private Dictionary<TKey, TValue>.ValueCollection.Enumerator inner;

            internal Enumerator(InteropNativeKeyDictionary<TKey, TValue> parent)
            {
                this.parent = parent;
                version = parent.version;
                inner = parent.entries.Values.GetEnumerator();
            }

            public readonly TValue Current => inner.Current;

            readonly object IEnumerator.Current => ((IEnumerator)inner).Current;

            public bool MoveNext()
            {
                parent.CheckVersion(version);
                return inner.MoveNext();
            }

            /// <summary>
            /// Throws if the parent changed since creation, otherwise restarts over the current
            /// values.
            /// </summary>
            void IEnumerator.Reset()
            {
                parent.CheckVersion(version);
                inner = parent.entries.Values.GetEnumerator();
            }

            public void Dispose() => inner.Dispose();
        }
    }
}
