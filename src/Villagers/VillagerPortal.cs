using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// A villager who follows his player through a portal goes with him: after a
    /// successful teleport to a long way off, the ones of his near him are set
    /// down behind where he lands.
    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    internal static class VillagerPortal
    {
        /// What counts as with him.
        public const float Range = 15f;
        private static readonly AccessTools.FieldRef<ZNetScene, System.Collections.Generic.Dictionary<ZDO, ZNetView>> Instances
            = AccessTools.FieldRefAccess<ZNetScene, System.Collections.Generic.Dictionary<ZDO, ZNetView>>("m_instances");

        private static void Postfix(Player __instance, Vector3 pos, Quaternion rot, bool distantTeleport, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer || ZNetScene.instance == null) return;
            // Under 30 the player is taken as walking, and no villager is moved.
            if (Vector3.Distance(__instance.transform.position, pos) < 30f) return;   // the walk past your own fence

            long master = __instance.GetPlayerID();
            int moved = 0;
            // Iterate a snapshot: the villagers this loop takes are destroyed, so the
            // list of them changes under foreach's feet.
            foreach (var body in VillagerBody.All.ToList())
            {
                if (body == null || body.FollowId != master || body.Zdo == null || SoldierFormation.Holding) continue;
                var nview = body.GetComponent<ZNetView>();
                // Only the owner moves him, so two clients never both move the same villager.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) continue;
                if (Vector3.Distance(body.transform.position, __instance.transform.position) > Range) continue;

                if (distantTeleport && !body.CanTeleport(out string worn))
                {
                    __instance.Message(MessageHud.MessageType.Center, body.VillagerName + " can't go through carrying " + worn + ".");
                    continue;
                }

                // A short fan behind where he lands: close enough to be his people, not
                // three villagers stacked on the stone.
                var offset = rot * new Vector3((moved % 2 == 0 ? -1.2f : 1.2f) * (1 + moved / 2), 0f, 1.5f);
                moved++;

                // Re-cut as an instance of where he landed, and the old one put down.
                string name = body.VillagerName;
                var zdo = nview.GetZDO();
                zdo.SetPosition(pos + offset + Vector3.up * 0.5f);
                zdo.SetRotation(rot);
                // Released from this view before the object is destroyed, so destroying it does
                // not remove the stored ZDO.
                nview.ResetZDO();                                         // so the game hands it to the far zone
                // Unlisted so the scene does not treat the ZDO as still shown here and can spawn
                // it anew at the far end.
                Instances(ZNetScene.instance).Remove(zdo);                // it is spawned fresh there
                Object.Destroy(body.gameObject);

                VillagePlugin.Log.LogInfo("[follow] " + name + " goes through with " + __instance.GetPlayerName() + ".");
            }
        }
    }
}
