using System.Collections.Generic;
using HarmonyLib;
using MELVINEX.Village.Farming;
using MELVINEX.Village.Food;
using MELVINEX.Village.Forestry;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Ranching;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;

namespace MELVINEX.Village;

/// <summary>
/// Once a minute: cleans the static caches that belong to the world, not to a village.
/// When the world unloads, every cache is reset, since statics outlive worlds.
/// </summary>
internal static class StaticSweep
{
    public const float Every = 60f;
    private static float _next;

    public static void Tick()
    {
        // Scaled game time drives this, so the sweep does not run while game time is stopped.
        if (UnityEngine.Time.time < _next) return;
        _next = UnityEngine.Time.time + Every;
        Each(false);
    }

    public static void ResetStatics()
    {
        Each(true);
    }

    /// <summary>
    /// When reset is true every cache is emptied. When it is false each sweep only drops stale
    /// entries. Each cache decides what its flag means.
    /// </summary>
    private static void Each(bool reset)
    {
        Run("VillagerDoors", reset, VillagerDoors.Sweep);
        Run("VillagerHouses", reset, VillagerHouses.Sweep);
        Run("CookJob", reset, CookJob.Sweep);
        Run("TenderJob", reset, TenderJob.Sweep);
        Run("Stations", reset, Stations.Sweep);
        Run("SorterJob", reset, SorterJob.Sweep);
        Run("KeeperJob", reset, KeeperJob.Sweep);
        Run("SoldierBrain", reset, SoldierBrain.Sweep);
        Run("SoldierFormation", reset, SoldierFormation.Sweep);
        Run("VillagerTargets", reset, VillagerTargets.Sweep);
        Run("VillagerHurtLog", reset, VillagerHurtLog.Sweep);
        Run("VillageHome", reset, VillageHome.Sweep);
        Run("LumberOffline", reset, LumberOffline.Sweep);
        Run("OfflineCatchUp", reset, OfflineCatchUp.Sweep);
    }

    // One cache throwing must not skip the ones after it.
    private static void Run(string name, bool reset, System.Action<bool> sweep)
    {
        // A failure here is logged through Fault, so the same cache logs at most once a minute.
        try { sweep(reset); }
        catch (System.Exception e) { Fault.Log("sweep " + name, e); }
    }

    /// <summary>Removes entries whose key object was destroyed.</summary>
    public static void DropDead<K, V>(Dictionary<K, V> d) where K : UnityEngine.Object
    {
        // Unity's overloaded == treats a destroyed object as null, so this also catches keys that
        // are destroyed but not yet collected.
        DropWhere(d, (k, v) => k == null);
    }

    /// <summary>Removes entries for which stale returns true.</summary>
    public static void DropWhere<K, V>(Dictionary<K, V> d, System.Func<K, V, bool> stale)
    {
        if (d == null || d.Count == 0) return;
        // Keys are collected first and removed after the loop, since removing during enumeration
        // of a Dictionary throws. The list is only allocated when something is stale.
        List<K> gone = null;
        foreach (KeyValuePair<K, V> kv in d)
        {
            if (!stale(kv.Key, kv.Value)) continue;
            (gone = gone ?? new List<K>()).Add(kv.Key);
        }
        if (gone != null) foreach (K k in gone) d.Remove(k);
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    private static class OnWorldUnload
    {
        private static void Postfix()
        {
            // ZNetScene is destroyed when the world unloads, so every cache is emptied here before
            // another world can reuse stale objects.
            ResetStatics();
            VillagePlugin.Debug("Static caches emptied (world unloaded).");
        }
    }
}
