using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// Reading the world, so the chatter can use it. When a villager is struck it is noted against
    /// who did it; when something is given into the villager's pack, the giver is. Both are sent
    /// on as memories of that villager.
    /// </summary>
    internal static class VillagerFeelings
    {
        /// <summary>When each player last hit each villager; a hit within 1.5 seconds of the last counts once.</summary>
        private static readonly Dictionary<string, float> LastHit = new Dictionary<string, float>();

        public static void Hit(VillagerBody body, Player by)
        {
            if (body == null || by == null) return;
            var key = body.VillagerId + "|" + by.GetPlayerID();
            // Several damage calls from one swing land within moments; 1.5 seconds merges them
            // into one memory.
            if (LastHit.TryGetValue(key, out var was) && Time.time - was < 1.5f) return;
            // The table is emptied wholesale rather than pruned, so a repeat hit right after a
            // clear counts again.
            if (LastHit.Count > 300) LastHit.Clear();
            LastHit[key] = Time.time;

            var who = by.GetPlayerName();
            VillagerRemote.Send(body.VillageId, body.VillagerId, "memory",
                VillageMood.MemoryArg("hit", who, MoodRules.Hit, MoodRules.HitDays,
                    "Hit by " + who), body.transform.position);
            VillagePlugin.Debug("[mood] " + body.VillagerName + " was hit by " + who + ".");
        }

        private static readonly AccessTools.FieldRef<InventoryGui, Container> Current =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static VillagerBody _open;
        private static Dictionary<string, int> _before;
        /// <summary>The game day on which each player last gave each villager something, so gifts count once a day.</summary>
        private static readonly Dictionary<string, long> GiftDay = new Dictionary<string, long>();

        /// <summary>What a villager is worth speaking up about: what they are doing, since when, and
        /// when each remark was last heard.</summary>
        private class Seen
        {
            public string Problem = "";
            public float Since;
            public string Last = "";
            public float ShownAt = -100f;
            public float MoodShownAt = -100f;
            public float EverydayAt;
        }
        private static readonly Dictionary<VillagerBody, Seen> Bubbles = new Dictionary<VillagerBody, Seen>();
        private static float _bubbleAt;

        /// <summary>Lets villagers near the player speak up now and then: about a problem that has
        /// lasted, everyday chatter, or why they are unhappy.</summary>
        private static void TickBubbles()
        {
            if (!VillageConfig.ShowBubbles.Value || Time.time < _bubbleAt || Chat.instance == null
                || Player.m_localPlayer == null) return;
            // Checks run at most every two seconds, so each timing below is only as fine as that.
            _bubbleAt = Time.time + 2f;

            var here = Player.m_localPlayer.transform.position;
            // Destroyed bodies compare equal to null under Unity and are dropped so the table does
            // not hold them.
            foreach (var b in new List<VillagerBody>(Bubbles.Keys)) if (b == null) Bubbles.Remove(b);
            foreach (var b in VillagerBody.All)
            {
                if (b == null || b.Zdo == null || Vector3.Distance(b.transform.position, here) > 25f) continue;
                if (!Bubbles.TryGetValue(b, out var seen)) Bubbles[b] = seen = new Seen();
                // A seen record exists from here on even for skipped villagers, so their timers
                // keep from earlier ticks.
                if (b.Talking || b.FeastSpot(out _, out _) || b.Lying && !b.Downed) continue;
                var doing = b.DoingNow;
                var bad = ProblemRules.IsProblem(doing);
                // Since only resets when the problem changes, eight seconds means eight seconds of
                // the same problem.
                if (!bad) seen.Problem = "";
                else if (seen.Problem != doing) { seen.Problem = doing; seen.Since = Time.time; }

                var banner = VillageBanner.ById(b.VillageId);
                var rec = banner ? VillageHome.Peek(banner).Find(x => x.Id == b.VillagerId) : null;

                // A problem must last over eight seconds, and a villager speaks of problems at
                // most once a minute.
                if (bad && Time.time - seen.Since > 8f && Time.time - seen.ShownAt > 60f)
                {
                    seen.ShownAt = Time.time;
                    var line = ChatterRules.NotAgain(sd => ChatterRules.Problem(doing, rec?.Traits, b.Mood, sd),
                        seen.Last, Random.Range(0, int.MaxValue));
                    seen.Last = line;
                    Say(b, line);
                }
                else if (!bad && rec != null && Vector3.Distance(b.transform.position, here) < 15f
                         && !EnvMan.IsNight() && Time.time - seen.ShownAt > 30f && Time.time >= seen.EverydayAt)
                {
                    // Every few minutes at most
                    if (seen.EverydayAt == 0f) seen.EverydayAt = Time.time + Random.Range(20f, 240f);
                    else
                    {
                        // Later remarks come 168 to 312 seconds apart.
                        seen.EverydayAt = Time.time + Random.Range(0.7f, 1.3f) * 240f;
                        seen.ShownAt = Time.time;
                        var facts = Everyday(banner, rec, b);
                        var line = ChatterRules.NotAgain(sd => ChatterRules.Everyday(facts, sd),
                            seen.Last, Random.Range(0, int.MaxValue));
                        seen.Last = line;
                        Say(b, line);
                    }
                }
                else if (b.Mood < 35 && Time.time - seen.MoodShownAt > 120f && Time.time - seen.ShownAt > 20f)
                {
                    // The unhappiness gets its own line sometimes: why things feel this way
                    seen.MoodShownAt = Time.time;
                    if (rec != null)
                    {
                        var e = VillageMood.Explain(banner, rec);
                        // The first negative reason is used; with none, Value is null and nothing
                        // is said.
                        var shaping = e.Reasons.Find(x => x.Key < 0).Value;
                        if (!string.IsNullOrEmpty(shaping)) Say(b, shaping + "...");
                    }
                }
            }
        }

        /// <summary>What the everyday chatter can know, gathered where the rules cannot reach: game
        /// time, the village as this machine has it, and the saga.</summary>
        private static ChatterFacts Everyday(VillageBanner village, VillagerRecord v, VillagerBody b)
        {
            var now = VillageHome.Now;
            var day = VillageHome.DayLength;
            var list = VillageHome.Peek(village);
            // Without an environment the time of day falls back to 0.5, which reads as midday.
            var dayFraction = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f;
            // Only saga entries from the last game day feed the chatter.
            var saga = VillageSaga.Of(village).Where(e => now - e.At < day).ToList();
            return new ChatterFacts
            {
                Role = v.Role,
                Traits = v.Traits,
                Mood = v.Mood,
                Elder = AgeRules.IsElder(AgeRules.Age(v.AgeFrom, now, day)),
                Child = FamilyRules.IsChild(v, now, day),
                Partner = v.PartnerState == SocialRules.StateMarried
                    ? list.Find(x => x.Id == v.Partner)?.Name.Split(' ')[0] ?? "" : "",
                Kids = list.Where(x => x.IsAlive && (x.MotherId == v.Id || x.FatherId == v.Id)
                                       && FamilyRules.IsChild(x, now, day))
                           .Select(x => x.Name.Split(' ')[0]).ToList(),
                Raining = EnvMan.IsWet(),
                Doing = b.DoingNow ?? "",
                TimeOfDay = dayFraction < 0.4f ? "morning"
                    : dayFraction < 0.55f ? "midday" : dayFraction < 0.7f ? "afternoon" : "evening",
                LastFeast = saga.Where(e => e.Kind == "feast").Select(e => e.Text).FirstOrDefault() ?? "",
                LastRaid = saga.Where(e => e.Kind == "raid").Select(e => e.Text).FirstOrDefault() ?? ""
            };
        }

        /// <summary>Speak without typing: the game's own quiet wisp over the head, visible to whoever
        /// is close, shown and gone on its own without the chat window opening.</summary>
        internal static void Say(VillagerBody b, string text, float seconds = 6f)
        {
            if (b == null || Chat.instance == null) return;
            text = ChatterRules.Clean(text);
            VillagePlugin.Debug("[say] " + b.VillagerName + ": " + text);
            try
            {
                Chat.instance.SetNpcText(b.gameObject, Vector3.up * 2.2f, 25f, seconds, "", text, false);
            }
            catch
            {
                // The bubble is dressing; a version that will not show it must not touch anyone.
            }
        }

        public static void Tick()
        {
            TickBubbles();
            if (InventoryGui.instance == null || Player.m_localPlayer == null) return;
            var container = InventoryGui.IsVisible() ? Current(InventoryGui.instance) : null;
            var body = container != null ? container.GetComponentInParent<VillagerBody>() : null;
            // A container under a villager that is not its Pack is treated as no villager pack at
            // all.
            if (body != null && body.Pack != container) body = null;
            // Only a change of open pack matters; while the same pack stays open nothing is
            // counted or returned.
            if (body == _open) return;

            // The pack just closed is compared with its contents at opening before anything is
            // handed back, so the return is never read as a gift.
            if (_open != null && _before != null) Closed(_open, _before);
            if (_open != null) _open.GiveBackAfterPack();

            _open = body;
            // The snapshot is taken on opening; with no inventory there is nothing to compare
            // against on closing.
            _before = body != null && body.Pack.GetInventory() != null ? Count(body.Pack.GetInventory()) : null;
        }

        private static void Closed(VillagerBody body, Dictionary<string, int> before)
        {
            if (body == null || body.Pack == null || body.Pack.GetInventory() == null) return;
            var now = Count(body.Pack.GetInventory());
            var added = 0;
            foreach (var kv in now)
            {
                int was;
                added += kv.Value - (before.TryGetValue(kv.Key, out was) ? was : 0);
            }

            // Things taken out do not count against anyone; things put in, even exchanged, do
            foreach (var kv in before) if (!now.ContainsKey(kv.Key)) added -= kv.Value;
            // Zero or less means the pack lost as much as it gained, so nothing was given.
            if (added <= 0) return;

            var who = Player.m_localPlayer.GetPlayerName();
            // Game time divided by day length gives the day number; the floor of 1 keeps a zero
            // day length from dividing by zero.
            var day = (long)(VillageHome.Now / System.Math.Max(1d, VillageHome.DayLength));
            var key = body.VillagerId + "|" + who;
            // One gift memory per player, villager and game day, however often the pack is filled.
            if (GiftDay.TryGetValue(key, out var lastDay) && lastDay == day) return;
            // Clearing everything past 500 entries bounds the table, at the cost of letting a
            // player's gift count again that day.
            if (GiftDay.Count > 500) GiftDay.Clear();
            GiftDay[key] = day;

            VillagerRemote.Send(body.VillageId, body.VillagerId, "memory",
                VillageMood.MemoryArg("gift", who, MoodRules.Gift, MoodRules.GiftDays,
                    "Given things by " + who), body.transform.position);
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, body.VillagerName + " is glad of it.");
            VillagePlugin.Debug($"[mood] {who} gave {body.VillagerName} {added} things.");
        }

        private static Dictionary<string, int> Count(Inventory inv)
        {
            var counts = new Dictionary<string, int>();
            foreach (var item in inv.GetAllItems())
            {
                // Only food and gear count, so stones or wood put in are never a gift.
                if (!VillagerPack.IsFood(item) && !item.IsEquipable()) continue;
                // Name and quality together keep a better piece of the same gear apart from a
                // worse one.
                var key = item.m_shared.m_name + "/" + item.m_quality;
                counts[key] = (counts.TryGetValue(key, out var was) ? was : 0) + item.m_stack;
            }
            return counts;
        }
    }

    /// <summary>
    /// Somebody struck a villager. Only a player's hit with real damage is noted; blows from
    /// anything else, and hits on a downed villager, are not.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class VillagerHitByPlayer
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Hits on a downed villager are dropped before anything else is looked up.
            if (hit == null || VillagerBody.DownedChars.Contains(__instance)) return;
            var body = VillagerBody.Of(__instance);
            if (body == null) return;
            // Only a player attacker with damage above zero counts, so a zero-damage touch is not
            // a hit.
            if (!(hit.GetAttacker() is Player attacker) || hit.GetTotalDamage() <= 0f) return;
            VillagerFeelings.Hit(body, attacker);
        }
    }

    /// <summary>
    /// Lending a villager's pack is noted when the machine that owns the villager is asked to open
    /// it by somebody else. Opening it yourself is not, nor is a request seen on a server without a player.
    /// </summary>
    [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
    internal static class VillagerPackLent
    {
        private static void Prefix(Container __instance, long uid)
        {
            var body = __instance.GetComponentInParent<VillagerBody>();
            if (body == null || body.Pack != __instance) return;
            var nview = body.GetComponent<ZNetView>();
            // A server with no local player sees requests but has no villager of its own to lend
            // from.
            if (ZNet.instance != null && ZNet.instance.IsServer() && Player.m_localPlayer == null) return;
            // Only the owning machine notes it, and only when the request comes from another
            // session.
            if (nview != null && nview.IsValid() && nview.IsOwner() && uid != ZDOMan.GetSessionID()) body.LendForPack();
        }
    }
}
