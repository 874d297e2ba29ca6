/*
 * Keeps a village's saved data alive after its banner is destroyed, and hands that data to a new
 * banner planted nearby. Hook subscribes Build, which makes a persistent, invisible, colliderless
 * prefab once vanilla prefabs exist. Disband, run by the banner owner as the banner is destroyed,
 * flushes the roster, spawns a marker at the banner and copies the listed ZDO keys onto it. Adopt
 * finds the nearest marker within AdoptRange, copies the keys back onto the new banner's ZDO and
 * deletes the marker. Waiting reports whether a marker with a given village id exists, caching
 * answers for 5 s.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using MELVINEX.Village.Core;
using MELVINEX.Village.Villagers;
using UnityEngine;

namespace MELVINEX.Village.Village
{
    /// A village with no banner left: its villagers keep their names, buildings and orders on a
    /// small invisible marker, so planting a new banner next to it picks the village back up -
    /// nobody starts over because a banner fell over or was struck.
    /// Planting a banner near a waiting village's home brings it back.
    internal static class VillageCamp
    {
        /// The marker's prefab name - empty, holds the village's books, is never seen.
        public const string PrefabName = "MELVINEX_VillageCamp";

        /// A new banner takes back any marker this close.
        public const float AdoptRange = 150f;

        private static GameObject _prefab;
        public static void Hook()
        {
            // Hook must run before vanilla prefabs become available, or the marker prefab is never
            // built and Disband does nothing.
            PrefabManager.OnVanillaPrefabsAvailable += Build;
        }

        private static void Build()
        {
            // Unsubscribes first, so the prefab is built and registered only once even if the
            // event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;
            _prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
            ZNetView nv = _prefab.GetComponent<ZNetView>();
            // Persistent, so the marker's ZDO and the village data on it are saved with the world.
            if (nv != null) { nv.m_persistent = true; nv.m_type = ZDO.ObjectType.Default; }
            foreach (Collider c in _prefab.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (Renderer r in _prefab.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(r);
            foreach (MeshFilter mf in _prefab.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(mf);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(_prefab, false));
        }

        /// <summary>
        /// Every ZDO key copied between a banner and its marker, grouped by value type. A key
        /// missing from these lists is lost when a banner falls.
        /// </summary>
        private static readonly string[] Strings = {
            "txcv_id", "txcv_name", "txcv_villagers",
            "txcv_trips", "txcv_deliveries", "txcv_reports",
            "txcv_foods", "txcv_orders", "txcv_saga", "txcv_crops", "txcv_reinvest",
            "txcv_seedbudget", "txcv_bosskeys", "txcv_feastnext"
        };
        private static readonly string[] Ints = {
            "txcv_c1", "txcv_c2", "txcv_level", "txcv_wanderers",
            "txcv_fishmode", "txcv_fishkeep", "txcv_courtday", "txcv_social_migrated"
        };

        private static readonly string[] Longs = { "txcv_lastarrival", "txcv_simat" };

        /// <summary>
        /// Sentinels meaning "key not set", so Copy skips absent values instead of writing defaults
        /// over the target's own data.
        /// </summary>
        private const string NoString = "\x02txcv_unset"; private const int NoInt = int.MinValue; private const long NoLong = long.MinValue;

        /// Copies every village value listed above - new vars go here too.
        private static void Copy(ZDO from, ZDO to)
        {
            // Only keys present on the source are written, so keys the source lacks keep the
            // target's current values.
            foreach (string k in Strings) { string v = from.GetString(k, NoString); if (v != NoString) to.Set(k, v); }
            foreach (string k in Ints) { int v = from.GetInt(k, NoInt); if (v != NoInt) to.Set(k, v); }
            foreach (string k in Longs) { long v = from.GetLong(k, NoLong); if (v != NoLong) to.Set(k, v); }
            // The rally point is unset while zero (VillageBanner.HasRally).
            Vector3 rally = from.GetVec3(VillageBanner.KeyRally, Vector3.zero); if (rally != Vector3.zero) to.Set(VillageBanner.KeyRally, rally);
        }

        public static void Disband(VillageBanner b)
        {
            if (b == null || b.Zdo == null || _prefab == null) return;
            // Flushes first so the roster read next matches the village's latest state.
            VillageHome.Flush(b);
            var roster = VillagerCodec.Decode(b.Zdo.GetString("txcv_villagers", ""));
            // A village with no villagers leaves no marker, so its data is dropped with the
            // banner.
            if (roster.Count == 0) return;    // nothing to wait for
            ZNetView made = UnityEngine.Object.Instantiate(_prefab, b.Position, Quaternion.identity)
                .GetComponent<ZNetView>();
            if (made == null || !made.IsValid())
            {
                VillagePlugin.Log.LogWarning("[camp] couldn't make a camp for " + b.VillageName + ".");
                return;
            }
            Copy(b.Zdo, made.GetZDO());
            VillageNet.Notice(string.Format(
                "{0}'s banner is down. {1} for a new banner (within {2:0} m).",
                b.VillageName, roster.Count == 1 ? "Its villager stops work and waits" : $"Its {roster.Count} villagers stop work and wait", AdoptRange), b.Position);
            VillagePlugin.Log.LogInfo(string.Format(
                "[camp] {0} ({1}) waits at {2}: {3}.", b.VillageName, b.Id, b.Position,
                string.Join(", ", roster.Select(v => v.Name).ToArray())));
        }

        /// Takes a marker back after the banner is built again.
        public static bool Adopt(VillageBanner b)
        {
            if (b == null || b.Zdo == null || ZDOMan.instance == null) return false;
            var markers = new List<ZDO>();
            int i = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(PrefabName, markers, ref i)) ;
            Vector3 at = b.transform.position;
            // Markers without a village id are skipped. Candidates are ordered by full 3D
            // distance, and the first within 150 m horizontally is taken.
            ZDO mine = markers.Where(z => z != null && z.IsValid()
                    && z.GetString("txcv_id", "").Length > 0)
                .OrderBy(z => (z.GetPosition() - at).sqrMagnitude)
                .FirstOrDefault(z => MELVINEX.Village.Core.VillageRules.DistanceXZ(
                    z.GetPosition().x, z.GetPosition().z, at.x, at.z) <= AdoptRange);
            if (mine == null) return false;
            Copy(mine, b.Zdo);
            // Ownership moves to this session before DestroyZDO, so the marker is removed as its
            // owner.
            mine.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(mine);
            var roster = VillagerCodec.Decode(b.Zdo.GetString("txcv_villagers", ""));
            VillageNet.Notice(b.VillageName + " has a banner again. " +
                (roster.Count == 1 ? "Its villager goes" : $"Its {roster.Count} villagers go") + " back to work.", at);
            VillagePlugin.Log.LogInfo(string.Format("[camp] {0} ({1}) taken back by the banner at {2}.",
                b.VillageName, b.Id, at));
            return true;
        }

        /// True while a village's marker is out there (searched rarely, cached briefly).
        private static float _waitingAt = -99f;
        /// <summary>
        /// Answers per village id, all valid for the same 5 s window that starts at _waitingAt. The
        /// initial -99 makes the first call scan.
        /// </summary>
        private static readonly Dictionary<string, bool> _waitingCache = new Dictionary<string, bool>();

        public static bool Waiting(string villageId)
        {
            if (string.IsNullOrEmpty(villageId) || ZDOMan.instance == null) return false;
            // Example: at t=10 a query for id A scans and starts the window. At t=12 A is answered
            // from the cache, while a new id B scans without restarting the window. At t=16 the
            // whole cache is cleared and rebuilt.
            if (_waitingAt > Time.time - 5f && _waitingCache.TryGetValue(villageId, out bool known)) return known;
            if (_waitingAt <= Time.time - 5f) { _waitingCache.Clear(); _waitingAt = Time.time; }
            var markers = new List<ZDO>();
            int i = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(PrefabName, markers, ref i)) ;
            // Markers are matched by village id alone, with no check on distance.
            known = markers.Any(z => z != null && z.GetString("txcv_id", "") == villageId);
            _waitingCache[villageId] = known;
            return known;
        }
    }
}
