/*
 * Takes over the stock death handling of any character that carries a villager body and leaves
 * every other creature to the game. On the client that owns the character, the fall is logged with
 * its place and cause, the pack data is normalised, skills are flushed, and a "fell" message goes
 * out with the pack, or empty when the pack is lost. With permadeath the pack is dropped and the
 * body destroyed. Otherwise a body far outside its village fence is destroyed, and a nearer one is
 * revived at 1 health and set down. A failure still sends the message once and destroys the body.
 */
using System;
using HarmonyLib;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// A villager who dies is not dead: they fall unconscious where
    /// they lie and, after a while, are back at their bed.
    /// With permadeath the pack is dropped and the body is removed.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class VillagerDeath
    {
        /// <summary>
        /// Writable reference to the private dead flag, cleared when the villager is revived so it
        /// no longer counts as dead.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, bool> IsDead =
            AccessTools.FieldRefAccess<Character, bool>("m_isDead");
        /// <summary>
        /// Null when the field does not exist; Fall then treats the hit as unknown and logs "?" as
        /// the cause.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            AccessTools.Field(typeof(Character), "m_lastHit") != null
                ? AccessTools.FieldRefAccess<Character, HitData>("m_lastHit") : null;

        /// <summary>
        /// Returning true runs the stock OnDeath, and returning false skips it. Villagers always
        /// get false.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            VillagerBody body = VillagerBody.Of(__instance);
            if (body == null) return true;                     // an ordinary creature
            bool sent = false;
            // sent tells the fallback whether the message already went out, so it is never sent
            // twice.
            try { return Fall(__instance, body, out sent); }
            catch (Exception e)
            {
                Fault.Log("VillagerDeath", e, __instance);
                // The villager must not stay down for good.
                if (!sent)
                    try { VillagerRemote.Send(body.VillageId, body.VillagerId, "fell",
                            VillageConfig.Permadeath.Value ? "" : body.PackData,
                            __instance.transform.position); }
                    catch (Exception s) { Fault.Log("VillagerDeath send", s, __instance); }
                try { if (__instance != null && ZNetScene.instance != null)
                        ZNetScene.instance.Destroy(__instance.gameObject); }
                catch { }
                return false;
            }
        }

        private static bool Fall(Character __instance, VillagerBody body, out bool sent)
        {
            ZNetView nv = __instance.GetComponent<ZNetView>();
            // A client that does not own the character skips the stock death and sends nothing.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) { sent = false; return false; }   // this client is not the one who dies
            VillageBanner village = VillageBanner.ById(body.VillageId);
            HitData hit = LastHit != null ? LastHit(__instance) : null;
            Character attacker = hit != null ? hit.GetAttacker() : null;
            Vector3 where = __instance.transform.position;
            VillagePlugin.Log.LogInfo(string.Format(
                "[fell] {0} fell at ({1:0}, {2:0}) to {3}.", body.VillagerName,
                where.x, where.z, attacker != null ? attacker.m_name
                : hit != null ? hit.m_hitType.ToString() : "?"));
            // Loading and saving again gives the pack in its stored string form. An empty pack has
            // length 0, so lost stays false even with permadeath.
            string pack = VillagerPack.Save(VillagerPack.Load(body.PackData));
            bool lost = VillageConfig.Permadeath.Value && pack.Length > 0;
            body.FlushSkills();
            VillagerRemote.Send(body.VillageId, body.VillagerId, "fell",
                lost ? "" : pack, where);
            sent = true;
            if (lost)
            {
                // The body's pack is cleared before the items drop. A drop failure is logged and
                // does not stop the rest.
                body.SetPackData("");
                try { VillagerPack.DropAll(pack, where); }
                catch (Exception e) { Fault.Log("VillagerDeath drop", e, __instance); }
            }
            if (VillageConfig.Permadeath.Value)
            {
                // Gone for good: the body goes, the drop stays.
                ZNetScene.instance.Destroy(__instance.gameObject);
                return false;
            }
            // Home is the loaded banner, else the known village with the same id, else the fall
            // spot itself, which means a revival in place.
            Vector3 home = village != null
                ? village.Position
                : (VillageNet.Known.Find(x => x.Id == body.VillageId) is { } k
                    ? k.Pos : where);
            float fence = village != null ? village.Radius : 75f;
            // The fence is 75 when the banner isn't loaded. With radius 75, a fall more than 115
            // on the XZ plane from home destroys the body.
            if (VillageRules.DistanceXZ(where.x, where.z, home.x, home.z) > fence + 40f)
            {
                VillagePlugin.Log.LogInfo("[fell] " + body.VillagerName
                    + " fell far from home: carried home to bed.");
                ZNetScene.instance.Destroy(__instance.gameObject);
                return false;
            }
            IsDead(__instance) = false;
            __instance.SetHealth(1f);
            body.SetDown(true);
            return false;
        }
    }
}
