/*
 * Lets players mark beds inside a village's area as villager beds, then reports on those beds and
 * controls how they are used. The mark is a bool on the bed's ZDO, written only by the bed's owner
 * through an RPC that every bed registers at Awake; RequestMark sends it and drops both caches so
 * the next read classifies the bed again. StatusOf feeds BedsIn, which feeds Summarize and the
 * hover text. The Harmony hooks rewrite the hover text and turn Interact into marking or unmarking
 * (alternate use) or the sleeper picker (plain use on a marked bed with no player owner). Roof,
 * cover and fire checks are cached per bed for 20 s, and village summaries for 1 s.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using MELVINEX.Village.Core;
using MELVINEX.Village.Villagers;
using MELVINEX.Village.Jobs;

namespace MELVINEX.Village.Village
{
    /// Beds a player marks for villagers to sleep in.
    ///
    /// Marking is a bool on the bed's ZDO, set by whoever owns the bed.
    internal static class VillageBeds
    {
        /// bool on a bed ZDO - "this bed is for villagers"
        public const string KeyVillagerBed = "txcv_vbed";

        /// <summary>
        /// The RPC name must match in RequestMark and in the registration in BedAwake, or mark
        /// requests are never handled.
        /// </summary>
        private const string RpcMark = "TXCV_MarkBed";

        /// Test aid, in memory only and never saved: treat beds as sheltered while the test toggle is on.
        public static bool TestIgnoreRoof;

        /// Capitalise the first letter of player text and drop trailing dots.
        private static string Cap(string s)
        {
            // Example: "needs a roof." becomes "Needs a roof". An empty or null string gives "".
            return string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1).TrimEnd('.');
        }

        public static ZDO ZdoOf(Bed bed)
        {
            ZNetView nv = bed != null ? bed.GetComponent<ZNetView>() : null;
            return (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
        }

        public static bool IsMarked(Bed bed)
        {
            // A bed with no valid network view or ZDO counts as unmarked.
            return ZdoOf(bed)?.GetBool(KeyVillagerBed, false) ?? false;
        }

        /// <summary>
        /// Zero means no player has claimed the bed, and the village code reads it that way
        /// throughout. A bed with no ZDO also gives 0.
        /// </summary>
        public static long PlayerOwner(Bed bed) { return ZdoOf(bed)?.GetLong(ZDOVars.s_owner, 0L) ?? 0L; }
        public static string PlayerOwnerName(Bed bed) { return ZdoOf(bed)?.GetString(ZDOVars.s_ownerName, "") ?? ""; }

        /// Classify a bed - marked flag, owner, roof/cover/fire are read from the world (cached ~20 s).
        public static MELVINEX.Village.Core.BedStatus StatusOf(Bed bed)
        {
            // Player-owned or unmarked beds are classified without querying the world, using fixed
            // sheltered values. Only marked, unclaimed beds pay for the roof, cover and heat
            // checks.
            bool marked = IsMarked(bed);
            long owner = PlayerOwner(bed);
            if (owner != 0L || !marked)
                return MELVINEX.Village.Core.VillageRules.ClassifyBed(marked, owner, true, 1f, false, true);
            int key = bed.GetInstanceID();
            Cached c;
            // The entry is refreshed after 20 s. It is also refreshed when Time.time is below the
            // stored time, which happens when the game clock restarts, so a stale entry never
            // lives forever.
            if (!Cache.TryGetValue(key, out c) || Time.time - c.Time > 20f || Time.time < c.Time)
            {
                // Cover is sampled at the bed's spawn point rather than its pivot. A bed counts as
                // having a fire when it stands inside any Heat effect area.
                Cover.GetCoverForPoint(bed.GetSpawnPoint(), out float cover, out bool under);
                bool fire = EffectArea.IsPointInsideArea(bed.transform.position, EffectArea.Type.Heat, 0f) != null;
                c = new Cached { Time = Time.time, UnderRoof = under, Cover = cover, Fire = fire };
                Cache[key] = c;
            }
            // The test toggle skips the cached roof and fire results, but the cache above is still
            // filled.
            if (TestIgnoreRoof)
                return MELVINEX.Village.Core.VillageRules.ClassifyBed(true, 0L, true, 1f, false, true);
            return MELVINEX.Village.Core.VillageRules.ClassifyBed(true, 0L, c.UnderRoof,
                c.Cover, VillageConfig.BedsNeedFire.Value, c.Fire);
        }

        /// <summary>Every bed card: villagers', players' and unmarked ones, nearest first.</summary>
        public static List<BedInfo> BedsIn(VillageBanner village)
        {
            var list = new List<BedInfo>();
            if (village == null) return list;
            Vector3 vp = village.Position;
            // A bed belongs to a village only when FindAt at the bed's own position returns this
            // banner. Being inside another banner's radius is not enough if FindAt picks a
            // different village.
            foreach (Bed bed in SceneCache.All<Bed>(2f))
            {
                if (bed == null || ZdoOf(bed) == null) continue;
                Vector3 bp = bed.transform.position;
                if (VillageBanner.FindAt(bp) != village) continue;
                list.Add(new BedInfo
                {
                    Bed = bed,
                    Status = StatusOf(bed),
                    Distance = MELVINEX.Village.Core.VillageRules.DistanceXZ(vp.x, vp.z, bp.x, bp.z),
                    Direction = MELVINEX.Village.Core.VillageRules.Compass(vp.x, vp.z, bp.x, bp.z),
                    OwnerName = PlayerOwnerName(bed)
                });
            }
            // Sorted by horizontal distance from the banner, so the closest bed comes first on the
            // card.
            list.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            return list;
        }

        /// <summary>Village card line: "4 ready - 2 villager's - 1 player's" (clicking the card lists them).</summary>
        private class SummaryEntry { public float Time; public Summary Sum; }

        /// <summary>
        /// Keyed by banner object. The map is emptied whenever it grows past 32 entries, which
        /// keeps it bounded as banners come and go.
        /// </summary>
        private static readonly Dictionary<VillageBanner, SummaryEntry> SummaryCache =
            new Dictionary<VillageBanner, SummaryEntry>();

        public static Summary Summarize(VillageBanner village, bool fresh = false)
        {
            // A summary less than 1 s old is reused unless the caller asks for a fresh count.
            if (!fresh && SummaryCache.TryGetValue(village, out SummaryEntry cached)
                && Time.time - cached.Time < 1f) return cached.Sum;
            Summary s = default;
            foreach (BedInfo b in BedsIn(village))
            {
                switch (b.Status)
                {
                    case MELVINEX.Village.Core.BedStatus.PlayerOwned: s.PlayerBeds++; break;
                    case MELVINEX.Village.Core.BedStatus.NotVillagerBed: s.OtherBeds++; break;
                    // Ready beds are counted twice, as ready and as villager beds. Example: beds
                    // of Ready, Ready, PlayerOwned and one other villager status give Ready 2,
                    // VillagerBeds 3, PlayerBeds 1, OtherBeds 0.
                    case MELVINEX.Village.Core.BedStatus.Ready: s.Ready++; s.VillagerBeds++; break;
                    default: s.VillagerBeds++; break; // all other villager states
                }
            }
            if (SummaryCache.Count > 32) SummaryCache.Clear();
            SummaryCache[village] = new SummaryEntry { Time = Time.time, Sum = s };
            return s;
        }

        /// <summary>Asks the bed's owner to mark or unmark it and drops the cached state.</summary>
        public static void RequestMark(Bed bed, bool on)
        {
            // The cached entry is removed before the RPC is sent and again after it. Whichever
            // peer owns the bed then writes the flag, and this client's next StatusOf reads the
            // ZDO afresh.
            Cache.Remove(bed.GetInstanceID());
            ZNetView nv = bed.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            nv.InvokeRPC(RpcMark, on);
            Cache.Remove(bed.GetInstanceID());
            // Every village summary is dropped, because the changed bed could belong to any
            // village.
            SummaryCache.Clear();
        }

        private static void RPC_Mark(Bed bed, ZNetView nview, bool on)
        {
            // Non-owners ignore the RPC, so only one peer writes the flag.
            if (!nview.IsOwner()) return;                 // only the owner writes
            // Marking is refused once a player has claimed the bed. Unmarking is always allowed,
            // so a flag left on a claimed bed can still be cleared.
            if (on && nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) != 0L) return;   // belongs to a player
            nview.GetZDO().Set(KeyVillagerBed, on);
            VillagePlugin.Debug($"Bed at {bed.transform.position} {(on ? "marked" : "unmarked")} for villagers.");
        }

        // ------------------------------------------------------ engine hooks

        [HarmonyPatch(typeof(Bed), "Awake")]
        private static class BedAwake
        {
            private static void Postfix(Bed __instance)
            {
                ZNetView nview = __instance.GetComponent<ZNetView>();
                // Objects without a ZDO, such as placement ghosts, get no RPC handler.
                if (nview == null || nview.GetZDO() == null) return;
                SummaryCache.Clear();
                Bed bed = __instance;
                // The handler captures this bed and its view, so each bed's RPC acts only on
                // itself. The summary cache was cleared just above because a new bed can change a
                // village's counts.
                nview.Register<bool>(RpcMark, (sender, on) => RPC_Mark(bed, nview, on));
            }
        }

        /// Tell the player whose beds are whose - Bed normally just says "Claim".
        /// Beds near villages say so (hover and Interact).
        [HarmonyPatch(typeof(Bed), "GetHoverText")]
        private static class BedHover
        {
            private static void Postfix(Bed __instance, ref string __result)
            {
                // Beds outside any village keep the vanilla hover text unchanged.
                if (ZdoOf(__instance) == null) return;
                VillageBanner village = VillageBanner.FindAt(__instance.transform.position);
                if (village == null) return;
                MELVINEX.Village.Core.BedStatus status = StatusOf(__instance);

                // villager beds: drop the claim line and show who sleeps here instead of "unclaimed".
                if (IsMarked(__instance) && PlayerOwner(__instance) == 0L)
                {
                    string claim = Localization.instance.Localize("$piece_bed_claim");
                    string unclaimed = Localization.instance.Localize("$piece_bed_unclaimed");
                    string id = MELVINEX.Village.Villagers.VillageHome.IdOf(__instance);
                    VillagerRecord sleeper = VillageHome.Peek(village).FirstOrDefault(
                        v => v.IsAlive && v.BedId == id);
                    string bedLabel = sleeper != null ? sleeper.Name + "'s bed" : "Free villager bed";
                    var lines = new List<string>();
                    foreach (string l in __result.Split('\n'))
                        if (!l.Contains(claim)) lines.Add(unclaimed.Length > 0 && l.Contains(unclaimed) ? l.Replace(unclaimed, bedLabel) : l);
                    __result = string.Join("\n", lines);
                }
                // Colours: green when ready, grey when unmarked or player-owned, orange for any
                // villager bed still missing something.
                string tone = status == MELVINEX.Village.Core.BedStatus.Ready ? "#9fdf7f"
                    : (status == MELVINEX.Village.Core.BedStatus.NotVillagerBed || status == MELVINEX.Village.Core.BedStatus.PlayerOwned) ? "#c0c0c0"
                    : "#ffb060";
                // A ready bed with a living villager assigned shows only the village name. Any
                // other state also shows the described status.
                string extra = (status == MELVINEX.Village.Core.BedStatus.Ready && IsMarked(__instance)
                    && VillageHome.Peek(village).Any(v => v.IsAlive && v.BedId == VillageHome.IdOf(__instance)))
                    ? $"\n<color={tone}>{village.VillageName}</color>"
                    : $"\n<color={tone}>{village.VillageName}. {Cap(MELVINEX.Village.Core.VillageRules.Describe(status))}.</color>";
                if (status != MELVINEX.Village.Core.BedStatus.PlayerOwned && IsMarked(__instance))
                    extra += "\n[<color=yellow><b>$KEY_Use</b></color>] Choose who sleeps here";
                if (status != MELVINEX.Village.Core.BedStatus.PlayerOwned)
                    extra += IsMarked(__instance)
                        ? "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Unmark villager bed"
                        : "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Mark for a villager";
                // Localize expands the $KEY_ tokens into the player's key bindings.
                __result = __result + Localization.instance.Localize(extra);
            }
        }

        [HarmonyPatch(typeof(Bed), "Interact")]
        private static class BedInteract
        {
            /// <summary>
            /// Returning false skips the vanilla Interact, and __result becomes the value Interact
            /// returns. Returning true hands the bed back to vanilla sleeping and claiming.
            /// </summary>
            private static bool Prefix(Bed __instance, Humanoid human, bool repeat, bool alt, ref bool __result)
            {
                if (ZdoOf(__instance) == null) return true;
                VillageBanner village = VillageBanner.FindAt(__instance.transform.position);
                bool marked = IsMarked(__instance);
                VillagePlugin.Debug($"[beds] Use on a bed: alt={alt} repeat={repeat} marked={marked} village={(village != null ? village.VillageName : "none")}.");

                if (alt && village != null)
                {
                    __result = false;
                    // A held key repeats Interact. Ignoring repeats stops the mark from flipping
                    // back and forth every frame.
                    if (repeat) return false;
                    // player's bed stays theirs
                    if (PlayerOwner(__instance) != 0L)
                    {
                        human.Message(MessageHud.MessageType.Center, PlayerOwnerName(__instance)
                            + " sleeps here. A villager needs a free bed.");
                        return false;
                    }
                    // The mark is toggled from the value read before the request, and the message
                    // uses that same value. The RPC may apply later on the owning peer.
                    RequestMark(__instance, !marked);
                    human.Message(MessageHud.MessageType.Center, marked
                        ? "No longer a villager bed"
                        : "Villager bed for " + village.VillageName);
                    __result = true;
                    return false;
                }

                // plain use on a villager bed opens the sleeper picker instead of sleeping in it.
                if (marked && !alt && PlayerOwner(__instance) == 0L)
                {
                    __result = false;
                    if (repeat) return false;
                    // Only the local player gets the picker, and only inside a village. Any other
                    // user, or a bed outside every village, only gets a message and cannot sleep
                    // there.
                    if (village != null && human == Player.m_localPlayer)
                    {
                        BedPanel.Open(__instance, village);
                        __result = true;
                    }
                    else
                        human.Message(MessageHud.MessageType.Center, "This is a villager bed. Unmark it first (Shift + E).");
                    return false;
                }
                return true;
            }
        }

        public struct BedInfo { public Bed Bed; public MELVINEX.Village.Core.BedStatus Status; public float Distance; public string Direction; public string OwnerName; }

        private struct Cached { public float Time; public bool UnderRoof; public float Cover; public bool Fire; }

        public struct Summary { public int Ready, VillagerBeds, PlayerBeds, OtherBeds; }

        /// <summary>
        /// Keyed by Unity instance ID, so the cache holds per-session objects and is never saved.
        /// </summary>
        private static readonly Dictionary<int, Cached> Cache = new Dictionary<int, Cached>();
    }
}
