using System.Collections.Generic;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// A set of the villager bodies that already exist, keyed by villager ID.
    ///
    /// ZDOMan.GetAllZDOsWithPrefabIterative walks the world's ZDOs of the
    /// villager prefab a little each frame. It is not cheap enough to run for
    /// every villager every second, so the pass runs once in a while, only
    /// while something asks, and everything reads the result.
    ///
    /// Keys are plain strings and the buckets plain ZDOIDs, because a ZDO can
    /// be dropped while something still points at it.
    /// </summary>
    internal static class BodyIndex
    {
        /// <summary>
        /// Seconds between the end of one pass and the start of the next.
        /// </summary>
        private const float Rescan = 30f;
        // How long a reader keeps the passes going after it last asked
        private const float WantedFor = 60f;
        // How stale the catch-up is allowed to be
        private const float FreshFor = 60f;

        private static readonly List<ZDO> Buffer = new List<ZDO>();
        private static readonly Dictionary<string, List<ZDOID>> ByVillager = new Dictionary<string, List<ZDOID>>();
        private static int _index;
        private static bool _scanning;
        // A pass that has nobody to read it is not worth running over the whole world
        private static float _wantedUntil = -1f;

        // Never "start at zero" - nothing has been indexed yet.
        private static float _doneAt = -1000f;

        // Which ZDOMan the index was built from; a new one starts the index over.
        private static ZDOMan _man;

        /// <summary>Call from Update. Cheap when idle.</summary>
        public static void Tick()
        {
            var man = ZDOMan.instance;
            if (man == null) return;

            // A new ZDOMan means a new world or session, so nothing indexed from the old one may
            // be read.
            if (man != _man)
            {
                _man = man;
                ByVillager.Clear();
                Buffer.Clear();
                _scanning = false;
                _doneAt = -1000f;
            }

            // Nothing wants the index any more - stand down until something does
            if (UnityEngine.Time.time > _wantedUntil) return;

            if (!_scanning)
            {
                // Keep the last result until the next pass is due
                if (UnityEngine.Time.time - _doneAt < Rescan && UnityEngine.Time.time >= _doneAt) return;
                _scanning = true;
                _index = 0;
                // A new pass starts from the first ZDO with an empty buffer.
                Buffer.Clear();
            }

            // Iterative so a few thousand entries cost a few milliseconds per frame,
            // not one second's worth of stutter. Returns true once it has caught up.
            if (!man.GetAllZDOsWithPrefabIterative("MELVINEX_Villager", Buffer, ref _index)) return;

            _scanning = false;
            _doneAt = UnityEngine.Time.time;

            // The old result is swapped only once a pass is complete, so readers never see half a
            // world.
            ByVillager.Clear();
            foreach (var z in Buffer)
            {
                if (z == null) continue;
                var vid = z.GetString("txcv_vid");
                // Bodies with no villager ID are left out.
                if (vid.Length == 0) continue;

                if (!ByVillager.TryGetValue(vid, out var list)) ByVillager[vid] = list = new List<ZDOID>();
                // One body is listed once even if the pass meets it twice.
                if (!list.Contains(z.m_uid)) list.Add(z.m_uid);
            }
            Buffer.Clear();
        }

        /// <summary>
        /// The villager's ZDOs found in the last catch-up pass,
        /// in no particular order. Null before the first pass after startup
        /// or after a long gap - callers must fall back to asking the world.
        /// </summary>
        public static List<ZDO> Of(string villagerId)
        {
            // Every read, even one that returns null, keeps the passes running for another minute.
            _wantedUntil = UnityEngine.Time.time + WantedFor;

            // Null for a different ZDOMan, a result older than a minute, or a clock gone
            // backwards; an empty list means a fresh pass found no body.
            if (ZDOMan.instance == null || ZDOMan.instance != _man || UnityEngine.Time.time - _doneAt > FreshFor || UnityEngine.Time.time < _doneAt)
                return null;

            var result = new List<ZDO>();
            if (!ByVillager.TryGetValue(villagerId, out var ids)) return result;

            foreach (var id in ids)
            {
                var z = ZDOMan.instance.GetZDO(id);
                // The ID on the ZDO is re-checked in case it no longer holds this villager.
                if (z != null && z.IsValid() && z.GetString("txcv_vid") == villagerId) result.Add(z);
            }
            return result;
        }

        /// <summary>The state of the index, for debugging.</summary>
        public static string DebugState()
            => $"scanning={_scanning} index={_index} age={UnityEngine.Time.time - _doneAt:0}s villagers={ByVillager.Count}";
    }
}
