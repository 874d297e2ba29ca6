using System;
using System.Collections.Generic;
using System.Linq;

namespace MELVINEX.Village.Core
{
    /// <summary>
    /// Remembers what was fetched, per id. A second fetch of the same id inside
    /// RepeatWindow keeps it from being fetched for RepeatSkip. An item brought home
    /// is DELIVERED for DeliveredFor: not fetched again, except outside.
    ///
    /// An interrupted attempt is NOT remembered.
    ///
    /// Kept whole so it can be proved without the game. The caller supplies the
    /// clock and decides what an id is.
    /// </summary>
    public class FetchMemory
    {
        public const double DeliveredFor = 600;   // an item brought home is answered, not fetched, for this much
        public const double RepeatWindow = 300; // second trip inside this
        public const double RepeatSkip   = 60;  // and out of work for this

        private readonly Dictionary<string, List<double>> _fetched = new Dictionary<string, List<double>>();
        private readonly Dictionary<string, double> _until = new Dictionary<string, double>();
        private readonly Dictionary<string, double> _delivered = new Dictionary<string, double>();

        /// <summary>Nothing to fetch yet, or it is not blocked. Outside, an item recently
        /// brought home no longer counts against it.</summary>
        public bool CanFetch(string id, double now, bool outside = false)
        {
            if (string.IsNullOrEmpty(id)) return true;
            // A repeat block wins even outside, where delivery no longer counts.
            if (_until.TryGetValue(id, out double u) && now < u) return false;
            return outside || !(_delivered.TryGetValue(id, out double d) && now < d);
        }

        public void Fetched(string id, double now)
        {
            if (string.IsNullOrEmpty(id)) return;
            // Pruning runs before the add so stale entries are gone before this id's list is
            // touched.
            Prune(now);
            if (!_fetched.TryGetValue(id, out List<double> t)) _fetched[id] = t = new List<double>();
            // Only trips within RepeatWindow of now count toward a repeat.
            t.RemoveAll(x => now - x > RepeatWindow);
            t.Add(now);
            // The second trip inside the window blocks for RepeatSkip from now.
            if (t.Count >= 2) Block(id, now + RepeatSkip);
        }

        /// <summary>An attempt that was cut short is forgotten, not held against the creature.</summary>
        public void Interrupted(string id)
        {
            if (string.IsNullOrEmpty(id) || !_fetched.TryGetValue(id, out List<double> t) || t.Count == 0) return;
            // Only the latest trip is undone; if fewer than two remain the block is lifted, even
            // one set by an earlier pair.
            t.RemoveAt(t.Count - 1);
            if (t.Count < 2) _until.Remove(id);
        }

        /// <summary>The item reached home rather than being eaten.</summary>
        public void Delivered(string id, double now)
        {
            if (string.IsNullOrEmpty(id)) return;
            _delivered[id] = now + DeliveredFor;
            // Delivery resets the repeat count for this id.
            _fetched.Remove(id);
        }

        private void Block(string id, double until)
        {
            // A block is only ever extended, never shortened.
            if (!_until.TryGetValue(id, out double existing) || existing < until) _until[id] = until;
        }

        public void Clear()
        {
            _fetched.Clear();
            _until.Clear();
            _delivered.Clear();
        }

        /// <summary>
        /// Once the maps hold 200 entries or more, drops those that no longer matter.
        /// </summary>
        private void Prune(double now)
        {
            if (_fetched.Count + _until.Count + _delivered.Count < 200) return;
            foreach (string k in _until.Where(kv => now >= kv.Value).Select(kv => kv.Key).ToList()) _until.Remove(k);
            foreach (string k in _delivered.Where(kv => now >= kv.Value).Select(kv => kv.Key).ToList()) _delivered.Remove(k);
            foreach (string k in _fetched.Where(kv => kv.Value.All(t => now - t > RepeatWindow)).Select(kv => kv.Key).ToList())
                _fetched.Remove(k);
        }
    }
}
