using System;
using HarmonyLib;

namespace MELVINEX.Village.Village
{
    /// <summary>When a banner is destroyed, its village's villagers keep their names and books on a camp marker,
    /// so a new banner nearby brings them back.</summary>
    [HarmonyPatch(typeof(WearNTear), "Destroy")]
    internal static class BannerDisband
    {
        private static void Prefix(WearNTear __instance)
        {
            var vb = __instance.GetComponent<MELVINEX.Village.Village.VillageBanner>();
            if (vb == null) return;
            var nv = __instance.GetComponent<ZNetView>();
            // Only the owner of the banner makes the marker, so a destroyed banner yields a single
            // camp instead of one per client.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            // A failure here is logged and swallowed so the banner is still destroyed.
            try { VillageCamp.Disband(vb); }
            catch (Exception ex) { VillagePlugin.Log.LogWarning($"[camp] disband failed: {ex}"); }
        }
    }
}
