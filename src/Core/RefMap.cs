/*
 * Keys objects by reference through a private comparer, so Set, Get and Remove act on the object
 * itself rather than on its contents.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MELVINEX.Village.Core
{
    /// <summary>
    /// One value per key object — identity, never Equals or GetHashCode.
    ///
    /// Null is never a key.
    /// </summary>
    public sealed class RefMap<TKey, TValue> where TKey : class where TValue : class
    {
        private sealed class Same : IEqualityComparer<TKey>
        {
            public bool Equals(TKey a, TKey b) => ReferenceEquals(a, b);
            /// <summary>
            /// Uses the identity hash, ignoring any GetHashCode override, so it agrees with Equals
            /// above.
            /// </summary>
            public int GetHashCode(TKey key) => RuntimeHelpers.GetHashCode(key);
        }

        private readonly Dictionary<TKey, TValue> _map = new Dictionary<TKey, TValue>(new Same());

        public int Count => _map.Count;

        public void Set(TKey key, TValue value)
        {
            if (key != null) _map[key] = value;
        }

        public TValue Get(TKey key)
        {
            // A missing key and a key stored with a null value both give null here.
            return key != null && _map.TryGetValue(key, out TValue v) ? v : null;
        }

        /// <summary>
        /// Removes only while this exact value is still stored, so a caller holding an older value
        /// cannot drop a newer Set.
        /// </summary>
        public void Remove(TKey key, TValue value)
        {
            if (key != null && _map.TryGetValue(key, out TValue mine) && ReferenceEquals(mine, value))
                _map.Remove(key);
        }

        public void Clear() => _map.Clear();
    }
}
