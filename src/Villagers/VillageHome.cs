/*
 * Keeps each village's villager roll-call as an encoded string on the banner's ZDO and runs the
 * village's life while this instance owns that ZDO. Tick is the per-village pass: it takes the
 * decoded work list from LoadWork, settles beds, states, wanderers, family, mood, bodies and the
 * offline catch-up, then hands the list to SaveWork. SaveWork writes at once for structural
 * changes and holds minor ones for up to MinorEvery seconds or until a flush. The work lists,
 * Peek's read cache and several timestamp dictionaries are static state keyed by banner or
 * villager id, and Sweep(true) flushes and clears most of them. Bodies in the world are matched to
 * records by villager id; they are spawned, recalled or destroyed, and the pack, meals and lumber
 * they report are copied back into the records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using MELVINEX.Village.Core;
using MELVINEX.Village.Expeditions;
using MELVINEX.Village.Forestry;
using MELVINEX.Village.Ranching;
using MELVINEX.Village.Village;

namespace MELVINEX.Village.Villagers
{
    /// <summary>A village's villagers: the list kept on the banner ZDO, their beds, newcomers,
    /// injuries and deaths, and the bodies that stand for them in the world.</summary>
    internal static class VillageHome
    {
        /// <summary>
        /// ZDO key of the encoded villager list. Load, LoadWork and Peek read it, and only Write
        /// stores it.
        /// </summary>
        public const string KeyVillagers = "txcv_villagers";
        /// <summary>
        /// Game time in whole seconds of the last wanderer round, stored as a long. 0 means no
        /// round has been stamped yet, and Tick then starts the clock instead of letting someone
        /// arrive.
        /// </summary>
        public const string KeyLastArrival = "txcv_lastarrival";
        /// <summary>Newcomers who arrived on their own since the banner was raised, counted against
        /// WandererLimit.</summary>
        public const string KeyWanderers = "txcv_wanderers";
        public const string RpcRole = "TXCV_Role";
        public const string RpcBed = "TXCV_Bed";
        public const string RpcVillagerName = "TXCV_VName";
        /// <summary>
        /// Game time in seconds that MarkWork stamps while any body of the village has work. It is
        /// refreshed at most every 30 seconds.
        /// </summary>
        public const string KeyWorkAt = "txcv_workat";
        /// <summary>How often (sec) an unsaved list with only minor changes is written at most.</summary>
        public const float MinorEvery = 20f;

        /// <summary>The message the village gives when it has no free bed for a villager.</summary>
        public const string NoFreeBed =
            "No free villager bed. Mark a bed in a closed house with Shift + E.";

        /// <summary>
        /// Layer masks resolved on first use by OpenSpot and SpotBlocker. 0 means not resolved yet.
        /// </summary>
        private static int _pieceMask;
        private static int _blockMask;

        /// <summary>Boss defeats recorded by the game.</summary>
        public static int BossesDefeated()
        {
            // With no zone system, no global key can be read, so no boss counts as defeated.
            if (ZoneSystem.instance == null)
            {
                return 0;
            }
            int n = 0;
            // Counts the BossKeys global keys that are set, so the result runs from 0 to
            // BossKeys.Length (seven).
            foreach (string key in BossKeys)
            {
                if (ZoneSystem.instance.GetGlobalKey(key))
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>Wanderers a village may gather right now: the start number plus what defeated
        /// bosses have opened up since. See VillageRules.</summary>
        public static int WandererLimit()
        {
            // The settings are read on every call, so a changed setting applies from the next
            // check.
            return VillageRules.WandererLimit(VillageConfig.WanderersAtStart.Value,
                VillageConfig.WanderersPerBoss.Value, BossesDefeated());
        }

        /// <summary>The same, with the village's own tier counted in (a tier can offer more).</summary>
        public static int WandererLimit(VillageBanner b)
        {
            // A null banner adds nothing, so the result equals the plain WandererLimit().
            return WandererLimit() + (b != null ? b.Tier.ExtraWanderers : 0);
        }

        /// <summary>Why no wanderer comes, and when the next one would, for the banner text. The
        /// order: off in the settings, village full, limit reached, unhappy, no free bed.
        /// "blocked" is false only when a wanderer is simply on the way.</summary>
        public static string WandererStatus(VillageBanner b, out bool blocked)
        {
            // blocked starts true so every early return reports a block. Only the last branch
            // clears it.
            blocked = true;
            if (b == null || b.Zdo == null)
            {
                return "";
            }
            // Peek only reads and never creates or touches the owner's work list, so this status
            // text can be built on any instance.
            List<VillagerRecord> list = Peek(b);
            double now = Now;
            double day = DayLength;

            int wanderers = b.Zdo.GetInt(KeyWanderers, 0);
            int limit = WandererLimit(b);
            // The base wait in game seconds is the tier's wanderer days times the day length. For
            // example, 3 days with a 1200 s day give 3600 s. Zero or less means wanderers are
            // switched off.
            double baseWait = VillageTiers.WandererDays(b.Level, VillageConfig.WandererDays.Value) * day;
            if (baseWait <= 0)
            {
                return "No wanderers. They are off in the settings.";
            }
            // Alive also counts living records that could not be decoded, so a village can be full
            // while its readable list looks short.
            if (Alive(list) >= b.Tier.MaxVillagers)
            {
                return "No wanderers. The village is full.";
            }
            if (wanderers >= limit)
            {
                // What the limit can still grow on: an upgrade of the hall, a boss, or neither.
                bool moreUpgrade = b.Level < VillageTiers.MaxLevel &&
                    VillageTiers.Of(b.Level + 1).ExtraWanderers > b.Tier.ExtraWanderers;
                // moreBoss holds while a boss key is still unset and each boss raises the limit.
                // moreUpgrade holds when a next tier level exists and gives more extra wanderers
                // than the current tier.
                bool moreBoss = BossesDefeated() < BossKeys.Length && VillageConfig.WanderersPerBoss.Value > 0;
                if (!moreUpgrade && !moreBoss)
                {
                    return "No more wanderers will come.";
                }
                // Picks the message for whichever of the two ways to raise the limit is still
                // open.
                return moreUpgrade && moreBoss
                    ? "No wanderers. Upgrade the village or defeat a boss for more."
                    : moreUpgrade ? "No wanderers. Upgrade the village for more."
                    : "No wanderers. Defeat a boss for more.";
            }
            // Children are left out of the mood average. With no grown villager the mood counts as
            // 100 and the factor as 1, so an empty village still draws wanderers.
            List<VillagerRecord> grown = list.Where(x => x.IsAlive && !FamilyRules.IsChild(x, now, day)).ToList();
            double averageMood = grown.Count > 0 ? grown.Average(x => (double)x.Mood) : 100;
            // The factor multiplies the wait: 1 keeps baseWait, a larger value lengthens it, and
            // zero or less stops arrivals. Tick applies the same rule.
            double factor = grown.Count > 0 ? MoodRules.ArrivalFactor(averageMood) : 1;
            if (factor <= 0)
            {
                // Below that line nobody wants to live here, so nobody comes. Say it and say
                // how to mend it: "No wanderers" on its own just sends the player looking.
                string line = "No wanderers. The village is unhappy (mood " + Math.Round(averageMood) + ", needs 30).";
                // Villagers who are Away are not counted as hungry here.
                int hungry = grown.Count(x => x.State != VillagerState.Away && VillageMood.IsHungry(x, now, day));
                if (hungry > 0)
                {
                    return line + " " + hungry + (hungry == 1 ? " is" : " are") + " hungry. Allow foods in the pantry.";
                }
                // Otherwise the most common reason that pulls the mood down.
                try {
                    // For each grown villager, the negative reasons from VillageMood.Explain are
                    // cut at the first " (" so that texts differing only in their bracketed
                    // numbers merge. For example, "A (-5)" and "A (-3)" both become "A". Reasons
                    // are made distinct per villager, so each group's count is a number of
                    // villagers, and the largest group is named.
                    var commonReason = grown.SelectMany(x => VillageMood.Explain(b, x).Reasons
                            .Where(r => r.Key < 0).Select(r => { int s = r.Value.IndexOf(" ("); return s > 0 ? r.Value.Substring(0, s) : r.Value; }).Distinct())
                        .GroupBy(t => t).OrderByDescending(g => g.Count()).FirstOrDefault();
                    if (commonReason != null) {
                        // A trailing full stop is trimmed so the count in brackets can follow the
                        // reason text.
                        return line + " " + commonReason.Key.TrimEnd('.') + " (" + commonReason.Count() + " of them).";
                    }
                } catch {}
                // Reached when no negative reason was found or explaining the mood threw. The
                // empty catch keeps the banner text working.
                return line;
            }
            // The bed check comes after the mood check, so an unhappy village reports its mood
            // before a missing bed.
            if (FreeBeds(b, list).Count == 0)
            {
                return "No wanderers. No free bed.";
            }

            blocked = false;
            // With no stamp yet the whole scaled wait remains. Otherwise the time since the last
            // round is taken off. For example, baseWait 3600 s and factor 1.5 with 2000 s passed
            // give 5400 − 2000 = 3400 s, which is 2.8 days at 1200 s a day and is shown as "in
            // about 3 days".
            long last = b.Zdo.GetLong(KeyLastArrival, 0);
            double wait = last == 0 ? baseWait * factor : baseWait * factor - (now - last);
            // An overdue wait clamps to 0 and reads as "soon".
            double days = Math.Max(0, wait / day);
            string when = days < 0.15 ? "soon" : days < 0.75 ? "in about half a day"
                : days < 1.5 ? "in about a day" : "in about " + Math.Round(days) + " days";
            return "Wanderers " + wanderers + " of " + limit + ". Next " + when + ".";
        }

        /// <summary>
        /// Decodes the stored string fresh on every call and caches nothing. A banner without a ZDO
        /// decodes the empty string.
        /// </summary>
        public static List<VillagerRecord> Load(VillageBanner b)
        {
            return VillagerCodec.Decode(b.Zdo?.GetString(KeyVillagers, "") ?? "");
        }

        /// <summary>Writes the roll-call (Core.VillagerCodec.Encode) to the banner ZDO.</summary>
        public static bool Save(VillageBanner b, List<VillagerRecord> list)
        {
            // Returns false when there is no ZDO or when Write refuses a newer-format list.
            // AddVillager relies on that result.
            return b?.Zdo == null ? false : Write(b, b.Zdo, b.Id, b.VillageName, list);
        }

        /// <summary>A list written by a newer version of the mod is not overwritten: the write is
        /// refused and logged once, until the mod is updated.</summary>
        private static bool _newerWarned;

        /// <summary>
        /// The newer-format check reads what is stored right now, so it also refuses to overwrite a
        /// newer list another instance wrote after this one loaded. An owned ZDO gets a new
        /// WorkList built from the string just written, with a fresh signature and SavedAt and with
        /// Dirty and Force back at false.
        /// </summary>
        private static bool Write(VillageBanner b, ZDO z, string id, string name, List<VillagerRecord> list)
        {
            if (VillagerCodec.IsNewer(z.GetString(KeyVillagers, "")))
            {
                if (!_newerWarned)
                {
                    _newerWarned = true;
                    // Nothing here clears the flag, so the warning is logged once however many
                    // villages hit it.
                    VillagePlugin.Log.LogWarning("The villagers of " + name + " were saved by a newer Hearth and Village. " +
                        "Not saving changes (update the mod).");
                }
                return false;
            }
            string s = VillagerCodec.Encode(list);
            z.Set(KeyVillagers, s);
            // Each successful write is counted for SavesLastMinute.
            CountSave();
            if (z.IsOwner())
            {
                // Keeping s as Raw lets LoadWork and Flush recognise the stored string, by
                // reference or by value, as the one this list was written from.
                Work[id] = new WorkList { Raw = s, List = list, Sig = Sig(list), SavedAt = Time.time,
                    Banner = b, Zdo = z, Name = name };
            }
            else
            {
                Work.Remove(id); // not ours: a stale work list must not be flushed later
            }
            return true;
        }

        /// <summary>The list this village carries while its banner is ours: decoded once, then
        /// returned as the same list for as long as the stored string stays the one it came from.
        /// A list someone else wrote meanwhile, or a newer-format list, is decoded fresh.</summary>
        public static List<VillagerRecord> LoadWork(VillageBanner b)
        {
            // Without ownership no work list is kept, and the list is decoded fresh on each call.
            // Changes made to that list last only if it is passed to Save.
            ZDO z = b?.Zdo;
            if (b == null || z == null || !z.IsOwner())
            {
                return Load(b);
            }
            string raw = z.GetString(KeyVillagers, "");
            // A newer-format string drops any work list, so no flush can overwrite it later. The
            // fresh decode is returned for reading only.
            if (VillagerCodec.IsNewer(raw))
            {
                Work.Remove(b.Id);
                return Load(b);
            }
            // The reference test is the fast path, and the value compare catches an equal string
            // that came back as another instance. On a hit the banner, ZDO and name are refreshed
            // so that Flush and Write use the current objects.
            if (Work.TryGetValue(b.Id, out WorkList w) && (ReferenceEquals(w.Raw, raw) || w.Raw == raw))
            {
                w.Banner = b;
                w.Zdo = z;
                w.Name = b.VillageName;
                return w.List;
            }
            // When w exists here, the stored string differs from the one w was built from.
            if (w != null && w.Dirty)
            {
                // Something rewrote the list meanwhile and the unsaved changes lose to it.
                VillagePlugin.Debug(b.VillageName + ": the villager list was written elsewhere; unsaved minor changes dropped.");
            }
            List<VillagerRecord> list = VillagerCodec.Decode(raw);
            // SavedAt carries over so a reload does not restart the MinorEvery timer. Dirty and
            // Force start false, so the dropped changes are never flushed.
            Work[b.Id] = new WorkList { Raw = raw, List = list, Sig = Sig(list), SavedAt = w != null ? w.SavedAt : 0,
                Banner = b, Zdo = b.Zdo, Name = b.VillageName };
            return list;
        }

        /// <summary>Something changed that doesn't need to be written this minute: written at most
        /// every MinorEvery seconds, or by a flush.</summary>
        public static void MarkMinor(VillageBanner b)
        {
            // Works only on an existing work list. Without one, for example when the banner isn't
            // ours, nothing is marked.
            if (b != null && Work.TryGetValue(b.Id, out WorkList w))
            {
                w.Dirty = true;
            }
        }

        /// <summary>Something that has to be written at the next save, whatever else changed.</summary>
        public static void MarkStructural(VillageBanner b)
        {
            // Force makes the next SaveWork write even when the signature hasn't changed.
            if (b != null && Work.TryGetValue(b.Id, out WorkList w))
            {
                w.Dirty = true;
                w.Force = true;
            }
        }

        /// <summary>Writes the unsaved list of the village held by this banner while this instance
        /// still owns it.</summary>
        public static void Flush(VillageBanner b)
        {
            if (b == null)
            {
                return;
            }
            // The entries are copied first because Write replaces or removes entries in Work while
            // the loop runs.
            foreach (var kv in Work.ToList())
            {
                // Work lists are matched by banner object, not by id.
                if (kv.Value.Banner == b)
                {
                    Flush(kv.Key, kv.Value);
                }
            }
        }

        /// <summary>Writes everything this instance's villages still carry while their banners
        /// are ours.</summary>
        public static void FlushAll()
        {
            // Copied for the same reason as in Flush(VillageBanner): a write changes Work while it
            // is being looped over.
            foreach (var kv in Work.ToList())
            {
                Flush(kv.Key, kv.Value);
            }
        }

        /// <summary>Drops work lists whose ZDO is gone; on a reset, writes everything first and
        /// forgets all that is kept per village.</summary>
        public static void Sweep(bool reset)
        {
            if (!reset)
            {
                // Without a reset, only work lists whose ZDO is null or no longer valid are
                // dropped. Their unsaved changes are lost.
                StaticSweep.DropWhere(Work, (string k, WorkList w) => w == null || w.Zdo == null || !w.Zdo.IsValid());
                return;
            }
            // Flushing needs the ZDO manager. Without it the lists are dropped unwritten.
            if (ZDOMan.instance != null)
            {
                FlushAll();
            }
            Work.Clear();
            ElsewhereLogged.Clear();
            MovedHomeAt.Clear();
            ClientWait.Clear();
            LoadedWait.Clear();
        }

        /// <summary>Writes one village's work list when it still is the stored one (someone
        /// else writing meanwhile means those changes lose anyway) and still ours.</summary>
        private static void Flush(string id, WorkList w)
        {
            try
            {
                // Writes only dirty lists whose ZDO is still valid and owned here.
                if (!w.Dirty || w.Zdo == null || !w.Zdo.IsValid() || !w.Zdo.IsOwner())
                {
                    return;
                }
                string stored = w.Zdo.GetString(KeyVillagers, "");
                // A different stored string means another write came in meanwhile. Nothing is
                // written, and the next LoadWork decodes that other write.
                if (!ReferenceEquals(w.Raw, stored) && w.Raw != stored)
                {
                    return;
                }
                if (Write(w.Banner, w.Zdo, id, w.Name, w.List))
                {
                    VillagePlugin.Debug(w.Name + ": unsaved villager changes flushed.");
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so FlushAll goes on with the other villages.
                VillagePlugin.Log.LogWarning("Flushing the villagers of " + w.Name + " failed. " + e);
            }
        }

        /// <summary>The save at the end of a tick: written at once when forced or when the saved
        /// fields changed, otherwise marked and written at most every MinorEvery seconds. A list
        /// that isn't the work list is written whenever it changed.</summary>
        private static void SaveWork(VillageBanner b, List<VillagerRecord> list, bool changed)
        {
            // A list that is not the current work list, such as one decoded by Load, is written
            // only when changed. It has no signature to compare against.
            if (!Work.TryGetValue(b.Id, out WorkList w) || !ReferenceEquals(w.List, list))
            {
                if (changed)
                {
                    Save(b, list);
                }
                return;
            }
            // A write happens at once when Force is set or the signature moved. A change only in
            // the fields Sig blanks just marks Dirty: for example, a new meal leaves Sig equal and
            // is written once 20 s have passed since SavedAt.
            if (w.Force || (changed && Sig(list) != w.Sig))
            {
                Save(b, list);
            }
            else
            {
                if (changed)
                {
                    w.Dirty = true;
                }
                // The same elapsed-time test also covers lists that MarkMinor marked with no
                // change this tick.
                if (w.Dirty && Time.time - w.SavedAt >= MinorEvery)
                {
                    Save(b, list);
                }
            }
        }

        /// <summary>The saved fields of a list without the ones a body reports all the time
        /// (pack, skills, memories, bonds, mood, comfort, meals, lumber).</summary>
        private static string Sig(List<VillagerRecord> list)
        {
            // Each record is copied and its fast-changing fields are blanked before encoding. Two
            // lists with equal signatures therefore differ only in those fields.
            var l = new List<VillagerRecord>(list.Count);
            foreach (var v in list)
            {
                var c = (VillagerRecord)CloneMethod.Invoke(v, null); // shallow: the scalars are all that matter here
                c.Pack = ""; c.Skills = ""; c.Memories = ""; c.Bonds = "";
                c.Mood = 0;
                c.Comfort = 0; c.Decor = 0;
                c.LastMeal = 0; c.MealValue = 0; c.MealHealth = 0; c.MealStamina = 0; c.MealEitr = 0; c.Lumber = "";
                l.Add(c);
            }
            // The encoded copy is compared as a plain string with WorkList.Sig.
            return VillagerCodec.Encode(l);
        }

        /// <summary>When the saves of the last minute happened.</summary>
        private static readonly Queue<float> SaveTimes = new Queue<float>();

        public static void CountSave()
        {
            // A queue of Time.time stamps. Because Time.time doesn't go backwards, the oldest
            // stamp is always at the front, so trimming from the front drops every stamp older
            // than 60 s.
            SaveTimes.Enqueue(Time.time);
            while (SaveTimes.Count > 0 && Time.time - SaveTimes.Peek() > 60)
            {
                SaveTimes.Dequeue();
            }
        }

        public static int SavesLastMinute()
        {
            // Trims again before counting, so the count is right even when nothing was saved for a
            // while.
            while (SaveTimes.Count > 0 && Time.time - SaveTimes.Peek() > 60)
            {
                SaveTimes.Dequeue();
            }
            return SaveTimes.Count;
        }

        /// <summary>The current list for places that only read it (the banner's wanderer status),
        /// remembered per village by the stored string: the same string gives the same list, a
        /// string that differs decodes fresh.</summary>
        public static List<VillagerRecord> Peek(VillageBanner b)
        {
            // A missing banner or ZDO reads as the empty string under the key "".
            string raw = b?.Zdo?.GetString(KeyVillagers, "") ?? "";
            string key = b?.Id ?? "";
            // The condition groups as (lookup and same reference) or (lookup and equal value). A
            // hit returns the very list handed out before, so changes made to it show up in later
            // Peek results.
            if (ReadCache.TryGetValue(key, out var hit) && ReferenceEquals(hit.Key, raw) || (ReadCache.TryGetValue(key, out hit) && hit.Key == raw))
            {
                return hit.Value;
            }
            var list = VillagerCodec.Decode(raw);
            // Clearing the whole cache once it holds more than 50 villages keeps it bounded.
            if (ReadCache.Count > 50)
            {
                ReadCache.Clear(); // villages come and go one at a time; this never holds many
            }
            ReadCache[key] = new KeyValuePair<string, List<VillagerRecord>>(raw, list);
            return list;
        }

        private static readonly System.Collections.Generic.Dictionary<string, KeyValuePair<string, List<VillagerRecord>>> ReadCache =
            new System.Collections.Generic.Dictionary<string, KeyValuePair<string, List<VillagerRecord>>>();

        /// <summary>
        /// Game time in seconds from the network time, or 0 with no network instance.
        /// </summary>
        public static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
        /// <summary>
        /// Length of a game day in seconds, with 1200 as the fallback when there is no environment
        /// manager.
        /// </summary>
        public static double DayLength => EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200.0;
        /// <summary>
        /// -1 signals that there is no environment manager to ask.
        /// </summary>
        public static double DayFraction => EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : -1;

        /// <summary>The living villagers, the unreadable records still alive included.</summary>
        public static int Alive(List<VillagerRecord> list)
        {
            // A VillagerList may carry records that couldn't be decoded, and its living count of
            // those is added. A plain list adds 0.
            return list.Count(v => v.IsAlive) + ((list as VillagerList)?.UnreadableAlive ?? 0);
        }

        /// <summary>Every bed a listed villager is tied to, readable record or not.</summary>
        private static HashSet<string> TakenBeds(List<VillagerRecord> list)
        {
            // Only living villagers with a non-empty bed id hold a bed. A death clears BedId in
            // FellRecord, which frees the bed.
            var beds = new HashSet<string>(list.Where(v => v.IsAlive && v.BedId.Length > 0)
                .Select(v => v.BedId));
            if (list is VillagerList vl)
            {
                // Beds of unreadable records stay taken, so they are never handed out twice.
                foreach (var id in vl.UnreadableBeds)
                {
                    beds.Add(id);
                }
            }
            return beds;
        }

        public static List<Bed> FreeBeds(VillageBanner b, List<VillagerRecord> list)
        {
            var taken = TakenBeds(list);
            var free = new List<Bed>();
            // Keeps Ready beds in the order BedsIn returns them. AddVillager takes the first one,
            // and WandererStatus only checks whether any exist.
            foreach (VillageBeds.BedInfo bi in VillageBeds.BedsIn(b))
            {
                if (bi.Status == BedStatus.Ready && !taken.Contains(IdOf(bi.Bed)))
                {
                    free.Add(bi.Bed);
                }
            }
            return free;
        }

        /// <summary>Identifies a bed by its position (a coordinate string), so it can be
        /// saved inside a villager record (Core) and still be found again later.</summary>
        public static string IdOf(Bed bed)
        {
            // Rounded to one decimal in invariant culture, so '.' is the decimal sign and commas
            // only separate. For example, a bed at (12.345, 30.0, -7.06) gives "12.3,30.0,-7.1".
            Vector3 p = bed.transform.position;
            return string.Format(CultureInfo.InvariantCulture, "{0:0.0},{1:0.0},{2:0.0}", p.x, p.y, p.z);
        }

        /// <summary>The bed's position, if <paramref name="id"/> holds three coordinates.</summary>
        public static bool TryBedPos(string id, out Vector3 pos)
        {
            pos = Vector3.zero;
            // The reverse of IdOf: "12.3,30.0,-7.1" gives (12.3, 30, -7.1). Null, empty, anything
            // that doesn't split into exactly three parts, or a part that isn't a number all
            // return false with pos at zero.
            string[] p = string.IsNullOrEmpty(id) ? null : id.Split(',');
            if (p == null || p.Length != 3)
            {
                return false;
            }
            CultureInfo c = CultureInfo.InvariantCulture;
            if (!float.TryParse(p[0], NumberStyles.Float, c, out float x)
                || !float.TryParse(p[1], NumberStyles.Float, c, out float y)
                || !float.TryParse(p[2], NumberStyles.Float, c, out float z))
            {
                return false;
            }
            pos = new Vector3(x, y, z);
            return true;
        }

        /// <summary>Makes a newcomer: name, stats, traits, bed. Logs everything.</summary>
        public static string AddVillager(VillageBanner b, string how)
        {
            // Uses the work list so the newcomer joins the same list that Tick saves afterwards.
            List<VillagerRecord> list = LoadWork(b);
            if (Alive(list) >= b.Tier.MaxVillagers)
            {
                VillagePlugin.Debug(b.VillageName + ": full (" + b.Tier.Name + ": " + b.Tier.MaxVillagers + " villagers); no newcomer (" + how + ").");
                return null;
            }
            List<Bed> free = FreeBeds(b, list);
            if (free.Count == 0)
            {
                VillagePlugin.Debug(b.VillageName + ": no free villager bed for a newcomer (" + how + ").");
                return null;
            }
            // The generator gets a random seed, the names already taken and the hair and beard
            // variant counts of the prefab.
            VillagerRecord v = VillagerGen.Create(
                Rng.Next(int.MinValue, int.MaxValue), list.Select(x => x.Name).ToList(), VillagerPrefab.HairCount, VillagerPrefab.BeardCount);
            v.State = VillagerState.Arriving;
            v.JoinedAt = Now;
            // The newcomer gets the first free bed in BedsIn order.
            v.BedId = IdOf(free[0]);
            list.Add(v);
            // A newcomer is written at once and never left as a pending change.
            if (!Save(b, list))
            {
                list.Remove(v); // a newcomer only counts once saved; otherwise there'd be duplicates
                VillagePlugin.Debug(b.VillageName + ": the villager list couldn't be saved; no newcomer (" + how + ").");
                return null;
            }
            VillagePlugin.Debug(b.VillageName + ": " + v.Name + " joins (" + how + "); traits " + string.Join(", ", v.Traits) + ", health " + v.MaxHealth + ", strength " + v.Strength + ".");
            VillageNet.Notice(v.Name + " is coming to live in " + b.VillageName + ".", b.Position);
            // Returns the new name, or null on any refusal. Admin turns null into a message.
            return v.Name;
        }

        /// <summary>A villager goes down: dead with permadeath (their pack dropped where the body
        /// is), badly hurt otherwise.</summary>
        public static void Fell(VillageBanner b, string villagerId)
        {
            // An unknown id or a villager who is already dead is ignored, so a second report of
            // the same fall does nothing.
            List<VillagerRecord> list = LoadWork(b);
            VillagerRecord v = list.FirstOrDefault(x => x.Id == villagerId);
            if (v == null || !v.IsAlive)
            {
                return;
            }
            // Syncing the packs first means the dropped pack is the body's current one, not the
            // last saved record.
            SyncPacks(b, list);
            VillagerBody body = VillagerBody.All.FirstOrDefault(x => x.VillagerId == v.Id);
            // The pack is dropped only with permadeath and a non-empty pack: at the body if it is
            // loaded, otherwise at the banner.
            if (VillageConfig.Permadeath.Value && !string.IsNullOrEmpty(v.Pack))
            {
                VillagerPack.DropAll(v.Pack, body != null ? body.transform.position : b.Position);
                v.Pack = "";
            }
            v.Following = 0;
            FellRecord(v, b.VillageName, b.Position);
            // FellRecord sets the state, so the dead-or-down choices below read v.State after it.
            VillageMood.OnFell(list, v, v.State == VillagerState.Dead);
            VillageSaga.Add(b, v.State == VillagerState.Dead ? "death" : "down",
                v.State == VillagerState.Dead ? v.Name + " died." : v.Name + " went down, badly hurt.");
            // A fall is saved at once.
            Save(b, list);
        }

        /// <summary>What a villager going down is in the record: dead with permadeath, otherwise
        /// injured for a number of days, with a notice either way.</summary>
        public static void FellRecord(VillagerRecord v, string village, Vector3 where)
        {
            // On death the bed, pack and body id are cleared, so TakenBeds frees the bed and the
            // record points at no body.
            if (VillageConfig.Permadeath.Value)
            {
                v.State = VillagerState.Dead;
                v.BedId = "";
                v.Pack = "";
                VillageNet.NoticeImportant(v.Name + " of " + village + " has died.", where);
                v.BodyId = "";
                return;
            }
            // The base days come from the record and a random roll, then are scaled by the
            // configured multiplier and a comfort factor. For example, 2 × 1.5 × 0.8 = 2.4 days,
            // which is 2880 s with a 1200 s day.
            double days = VillagerGen.InjuryDays(v, Rng.NextDouble()) * VillageConfig.InjuryDaysMultiplier.Value
                * SkillRules.InjuryFactor(v.Comfort);
            v.State = VillagerState.Injured;
            // StateUntil is in game seconds. Tick sets the villager back to Home once Now passes
            // it.
            v.StateUntil = Now + days * DayLength;
            VillageNet.NoticeImportant(string.Format("{0} is down, badly hurt. Going to bed to recover ({1:0.0} days).",
                v.Name, days), where);
        }

        /// <summary>Copies pack, skills and lumber from this village's ready bodies into their records.</summary>
        public static void SyncPacks(VillageBanner b, List<VillagerRecord> list)
        {
            // Only bodies whose ZDO has the pack-ready flag are copied. Before that, SyncBodies
            // treats the record's pack as the one that counts.
            foreach (VillagerBody body in VillagerBody.All.Where(x => x != null && x.VillageId == b.Id
                && x.Zdo != null && x.Zdo.GetBool("txcv_packready", false)))
            {
                VillagerRecord v = list.FirstOrDefault(x => x.Id == body.VillagerId);
                if (v != null && v.WantsBody)
                {
                    // The body's pack goes through the same load-and-save round trip that
                    // SyncBodies uses, so equal packs also compare equal as strings.
                    v.Pack = VillagerPack.Save(VillagerPack.Load(body.PackData));
                    string skills = body.Zdo.GetString("txcv_skills", "");
                    // An empty skills report leaves the record's skills as they are.
                    if (skills.Length > 0)
                    {
                        v.Skills = skills;
                    }
                    CopyLumber(body, v);
                }
            }
        }

        /// <summary>Copies the lumber a body reports into the record; true when it changed.</summary>
        public static bool CopyLumber(VillagerBody body, VillagerRecord v)
        {
            string lumber = body?.Zdo != null ? body.Zdo.GetString("txcv_lumber", "") : "";
            // An empty report, or one equal to the record, returns false. A null lumber value in
            // the record counts as empty.
            if (lumber.Length == 0 || lumber == (v.Lumber ?? ""))
            {
                return false;
            }
            v.Lumber = lumber;
            return true;
        }

        /// <summary>Sets a villager's role, refusing an unknown one, a child, or a heavy one for
        /// an elder. Anyone who stops being a soldier stops following.</summary>
        public static void SetRole(VillageBanner b, string villagerId, string role)
        {
            // An unknown role is ignored without any notice.
            if (Array.IndexOf(Roles.All, role) < 0)
            {
                return;
            }
            List<VillagerRecord> list = LoadWork(b);
            VillagerRecord v = list.FirstOrDefault(x => x.Id == villagerId);
            if (v == null || v.Role == role)
            {
                return;
            }
            // A child's role is refused without notice. Only an elder refused a heavy role gets a
            // notice.
            if (FamilyRules.IsChild(v, Now, DayLength))
            {
                return;
            }
            if (AgeRules.Heavy(role) && AgeRules.IsElder(AgeRules.Age(v.AgeFrom, Now, DayLength)))
            {
                VillageNet.Notice(v.Name + " is too old to work as a " + Roles.Name(role).ToLowerInvariant() + ".", b.Position);
                return;
            }
            v.Role = role;
            // Following is kept only for the "soldier" role.
            if (role != "soldier")
            {
                v.Following = 0;
            }
            // A role change is saved at once.
            Save(b, list);
            VillagePlugin.Debug(b.VillageName + ": " + v.Name + " is now " + Roles.Name(role) + ".");
        }

        public static bool BedChosenLately(string id)
        {
            // Keyed by villager id. True for one game day after ChooseBed: chosen at 5000 s with a
            // 1200 s day, it stays true until 6200 s.
            return BedChosenAt.TryGetValue(id, out double at) && Now - at < DayLength;
        }

        /// <summary>Points a villager at another ready bed; whoever slept there takes the old one,
        /// and an accepted partner moves along into a free bed of the same house.</summary>
        public static void ChooseBed(VillageBanner b, string villagerId, string bedId)
        {
            // A missing or dead villager, a child, or choosing the bed already held does nothing.
            List<VillagerRecord> list = LoadWork(b);
            VillagerRecord v = list.FirstOrDefault(x => x.Id == villagerId && x.IsAlive);
            if (v == null || FamilyRules.IsChild(v, Now, DayLength) || v.BedId == bedId)
            {
                return;
            }
            // Maps bed id to bed info for every bed the village has.
            var beds = new Dictionary<string, VillageBeds.BedInfo>();
            foreach (VillageBeds.BedInfo bi in VillageBeds.BedsIn(b))
            {
                beds[IdOf(bi.Bed)] = bi;
            }
            // Only a Ready bed of this village can be chosen.
            if (!beds.TryGetValue(bedId, out VillageBeds.BedInfo bed) || bed.Status != BedStatus.Ready)
            {
                VillageNet.Notice("That bed can't be used by a villager now.", b.Position);
                return;
            }
            // The house a bed stands in, 0 when none.
            Func<string, int> roomOf = id => beds.TryGetValue(id, out VillageBeds.BedInfo info) && info.Bed != null
                ? VillagerHouses.Locate(SleepSpot(info.Bed.transform.position)) : 0;
            // roomOf, above, places a bed's sleep spot in a house, or 0 when there is none. The
            // villager who held bedId is given v's old bed; when v had none, that villager is left
            // without a bed until Tick hands one out.
            string old = v.BedId;
            VillagerRecord taker = list.FirstOrDefault(x => !ReferenceEquals(x, v) && x.IsAlive && x.BedId == bedId);
            v.BedId = bedId;
            if (taker != null)
            {
                taker.BedId = old;
            }
            // The time is stamped per villager for BedChosenLately.
            BedChosenAt[v.Id] = Now;
            // Names are shortened to their first word for the notice.
            string note = v.Name + " sleeps here now" + (taker != null
                ? "; " + taker.Name + " " + (old.Length > 0 ? "takes " + v.Name.Split(' ')[0] + "'s old bed" : "looks for another bed") : "");

            // Only a living, married partner moves along.
            VillagerRecord partner = v.PartnerState == SocialRules.StateMarried
                ? list.FirstOrDefault(x => x.Id == v.Partner && x.IsAlive)
                : null;
            if (partner != null)
            {
                // Moves house as a pair, when the partner's bed is not in the new house already.
                int room = roomOf(bedId);
                // A bed outside any house (room 0), or a partner already in that house, means the
                // partner doesn't move.
                if (room != 0 && roomOf(partner.BedId) != room)
                {
                    // Taken beds are counted after the swap, so the beds v and the other villager
                    // now hold are already excluded.
                    var taken = new HashSet<string>(
                        list.Where(x => x.IsAlive && x.BedId.Length > 0).Select(x => x.BedId));
                    // The partner gets the first Ready, untaken bed in the same house, in the
                    // order the beds dictionary yields them.
                    string freeBed = beds
                        .Where(kv => kv.Value.Status == BedStatus.Ready && !taken.Contains(kv.Key) && roomOf(kv.Key) == room)
                        .Select(kv => kv.Key).FirstOrDefault();
                    if (freeBed != null)
                    {
                        partner.BedId = freeBed;
                        BedChosenAt[partner.Id] = Now;
                        note += "; " + partner.Name.Split(' ')[0] + " moves in too";
                    }
                    else
                    {
                        note += "; no free bed here for " + partner.Name.Split(' ')[0];
                    }
                }
            }
            // Saved at once. The notice appears at the chosen bed, or at the banner if the bed
            // object is gone.
            Save(b, list);
            VillageNet.NoticeSmall(note + ".", bed.Bed != null ? bed.Bed.transform.position : b.Position);
            VillagePlugin.Log.LogInfo("[beds] " + b.VillageName + ": " + note + " (bed " + bedId + ").");
        }

        /// <summary>Gives a villager a new name; the body updates via Zdo (if loaded).</summary>
        public static void SetName(VillageBanner b, string villagerId, string name)
        {
            // The name is cleaned first, and a name that ends up empty is refused.
            name = VillageRules.SanitizeName(name);
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            List<VillagerRecord> list = LoadWork(b);
            VillagerRecord v = list.FirstOrDefault(x => x.Id == villagerId);
            if (v == null || v.Name == name)
            {
                return;
            }
            v.Name = name;
            Save(b, list);
            // Every loaded body with that villager id is asked to show the new name.
            foreach (VillagerBody body in VillagerBody.All)
            {
                if (body != null && body.VillagerId == villagerId)
                {
                    body.RequestName(name);
                }
            }
            VillagePlugin.Debug(b.VillageName + ": villager " + villagerId + " is now called " + name + ".");
        }

        /// <summary>Admin (chat commands, local only): village life for testing.
        /// Returns a message for them ("unknown" for an unknown command).</summary>
        public static string Admin(VillageBanner b, string cmd, string arg)
        {
            // arg matches the first villager whose name starts with it, ignoring case. With no
            // arg, v is null.
            List<VillagerRecord> list = LoadWork(b);
            VillagerRecord v = string.IsNullOrEmpty(arg) ? null
                : list.FirstOrDefault(x => x.Name.ToLowerInvariant().StartsWith(arg.ToLowerInvariant()));
            if (cmd == "arrive")
            {
                // arg is not used here. The wanderer counter is not raised.
                return AddVillager(b, "test") ?? "no free villager bed";
            }
            if (cmd == "heal")
            {
                // Setting StateUntil to 0 lets the next Tick return the villager to Home with a
                // notice. Without arg, every injured villager is healed.
                foreach (VillagerRecord x in list)
                {
                    if (x.State == VillagerState.Injured && (v == null || ReferenceEquals(x, v)))
                    {
                        x.StateUntil = 0;
                    }
                }
                Save(b, list);
                return "healed";
            }
            if (cmd == "injure")
            {
                if (v == null)
                {
                    return "no such villager";
                }
                // Goes through Fell, so the permadeath setting decides whether the villager is
                // hurt or dies.
                Fell(b, v.Id);
                return v.Name + " injured (down where they stand)";
            }
            if (cmd == "remove")
            {
                if (v == null)
                {
                    return "no such villager";
                }
                // The record is saved away first, and then any body this instance owns is
                // destroyed.
                list.Remove(v);
                Save(b, list);
                KillBody(v.Id);
                return v.Name + " removed";
            }
            if (cmd == "return")
            {
                return ExpeditionHome.ReturnAllNow(b) + " expeditions coming back now";
            }
            if (cmd == "clear")
            {
                foreach (VillagerRecord x in list)
                {
                    // Bodies are removed before the list is emptied, because their ids come from
                    // the records.
                    KillBody(x.Id);
                }
                list.Clear();
                (list as VillagerList)?.Unreadable.Clear();
                // Unreadable records are cleared too, so nothing of the old list stays in the
                // VillagerList.
                Save(b, list);
                return "all villagers removed";
            }
            return "unknown";
        }

        /// <summary>Removes a villager's body where this instance owns it.</summary>
        private static void KillBody(string villagerId)
        {
            foreach (VillagerBody body in VillagerBody.All.ToList())
            {
                // Only bodies this instance owns are destroyed. Others stay until SyncBodies on
                // their owner removes them as strays.
                if (body.VillagerId == villagerId && body.Zdo != null && body.GetComponent<ZNetView>().IsOwner())
                {
                    ZNetScene.instance.Destroy(body.gameObject);
                }
            }
        }

        /// <summary>The village's pass while its banner is ours: expeditions and defence, beds lost
        /// and handed out, returns and recoveries, a wanderer arriving, family and mood, the bodies,
        /// the offline catch-up, and the save.</summary>
        public static void Tick(VillageBanner b, float ownedFor)
        {
            // The whole pass is skipped while the prefab has no hair variants counted and the
            // villager prefab isn't registered.
            if (VillagerPrefab.HairCount == 0 && ZNetScene.instance?.GetPrefab("MELVINEX_Villager") == null)
            {
                return;
            }
            // Each section is timed under its own Perf label.
            long t0 = Perf.Now;
            ExpeditionHome.Tick(b);
            Perf.Add("village/expeditions", t0);
            t0 = Perf.Now;
            VillageDefense.Tick(b);
            Perf.Add("village/defense", t0);
            long tLoad = Perf.Now;
            // The list is loaded after expeditions and defence have run, so anything they wrote is
            // already seen.
            List<VillagerRecord> list = LoadWork(b);
            Perf.Add("village/load", tLoad);
            bool changed = false;
            double now = Now;
            // One bed map is built per pass and shared with the family and mood ticks.
            var beds = new Dictionary<string, VillageBeds.BedInfo>();
            long tBeds = Perf.Now;
            foreach (VillageBeds.BedInfo bi in VillageBeds.BedsIn(b))
            {
                beds[IdOf(bi.Bed)] = bi;
            }
            Perf.Add("village/beds", tBeds);
            // Before 8 s of ownership no bed is taken away or handed out.
            if (ownedFor > 8f)
            {
                foreach (VillagerRecord v in list.Where(x => x.IsAlive && x.BedId.Length > 0))
                {
                    // A listed bed is lost when it is unusable or owned by a player. A bed missing
                    // from the list counts as lost only when its area is loaded (BedSpotLoaded),
                    // so beds in unloaded areas are kept.
                    bool lost = beds.TryGetValue(v.BedId, out VillageBeds.BedInfo info)
                        ? info.Status == BedStatus.Unusable || info.Status == BedStatus.PlayerOwned
                        : BedSpotLoaded(v.BedId);
                    if (lost)
                    {
                        VillagePlugin.Debug(v.Name + " lost their bed (" + v.BedId + ").");
                        v.BedId = "";
                        changed = true;
                    }
                }
            }
            // The free beds come nearest first.
            List<string> free = FreeBedsFrom(beds, list);
            // Children are never given a bed here. The loop stops when the beds run out or
            // ownership is too recent.
            foreach (VillagerRecord v in list.Where(x => x.IsAlive && x.BedId.Length == 0 && !FamilyRules.IsChild(x, now, DayLength)))
            {
                if (free.Count == 0 || ownedFor <= 8f)
                {
                    break;
                }
                v.BedId = free[0];
                free.RemoveAt(0);
                changed = true;
            }
            // A villager whose travel time has passed turns Arriving, and SyncBodies finishes the
            // arrival at the home point.
            foreach (VillagerRecord v in list.Where(x => x.State == VillagerState.Travelling && now >= x.StateUntil))
            {
                v.State = VillagerState.Arriving;
                changed = true;
            }
            // A villager whose injury time has passed is back Home with a notice.
            foreach (VillagerRecord v in list.Where(x => x.State == VillagerState.Injured && now >= x.StateUntil))
            {
                v.State = VillagerState.Home;
                changed = true;
                VillageNet.Notice(v.Name + " has recovered.", b.Position);
            }

            // Same wait as in WandererStatus. A factor of zero or less turns the wait into 0, and
            // the test below needs wait > 0, so nobody comes.
            double wait = VillageTiers.WandererDays(b.Level, VillageConfig.WandererDays.Value) * DayLength;
            List<VillagerRecord> grown = list.Where(x => x.IsAlive && !FamilyRules.IsChild(x, now, DayLength)).ToList();
            double factor = grown.Count > 0 ? MoodRules.ArrivalFactor(grown.Average(x => x.Mood)) : 1;
            wait = factor <= 0 ? 0 : wait * factor;
            // The first round only starts the clock.
            if (b.Zdo.GetLong(KeyLastArrival, 0L) == 0L)
            {
                b.Zdo.Set(KeyLastArrival, (long)now);
            }
            else if (wait > 0 && now - b.Zdo.GetLong(KeyLastArrival, 0L) >= wait && free.Count > 0
                && b.Zdo.GetInt(KeyWanderers, 0) < WandererLimit(b))
            {
                // The stamp is set before AddVillager, so a refused newcomer still waits a full
                // round.
                b.Zdo.Set(KeyLastArrival, (long)now);
                // Pending changes are written first, and changed is cleared because they are now
                // stored.
                if (changed)
                {
                    Save(b, list);
                    changed = false;
                }
                if (AddVillager(b, "wanderer") != null)
                {
                    // The counter rises only when someone was really added.
                    b.Zdo.Set(KeyWanderers, b.Zdo.GetInt(KeyWanderers, 0) + 1);
                }
                // Reloaded because AddVillager wrote the list and Write rebuilt the work list.
                list = LoadWork(b);
            }

            if (ownedFor > 8f)
            {
                try
                {
                    // Family and mood each run in their own try, so an error in one doesn't stop
                    // the other or the save.
                    changed |= VillageFamily.Tick(b, list, beds);
                }
                catch (Exception e)
                {
                    VillagePlugin.Log.LogWarning("[family] " + b.VillageName + ": " + e);
                }
                try
                {
                    changed |= VillageMood.Tick(b, list, beds);
                }
                catch (Exception e)
                {
                    VillagePlugin.Log.LogWarning("[mood] " + b.VillageName + ": " + e);
                }
            }
            long tBodies = Perf.Now;
            if (ownedFor > 8f)
            {
                // Bodies are handled only after 8 s of ownership.
                changed |= SyncBodies(b, list, ownedFor);
            }
            Perf.Add("village/bodies", tBodies);
            try
            {
                // The catch-up runs from the first tick, and its errors are logged, not rethrown.
                changed |= OfflineCatchUp.Tick(b, list, ownedFor);
            }
            catch (Exception e)
            {
                VillagePlugin.Log.LogWarning("[catch-up] " + b.VillageName + ": the catch-up failed. " + e);
            }
            MarkWork(b);
            VillageWork.Tick(b, ownedFor);
            long tSave = Perf.Now;
            // One save decision at the end, based on whether anything in the pass reported a
            // change.
            SaveWork(b, list, changed);
            Perf.Add("village/save", tSave);
        }

        /// <summary>Whether the area of a bed missing from the list is loaded, so the bed is
        /// really gone; an id that isn't a position counts as gone.</summary>
        private static bool BedSpotLoaded(string bedId)
        {
            // An id that isn't a position counts as loaded, so Tick clears that bed.
            if (!TryBedPos(bedId, out Vector3 pos))
            {
                return true;
            }
            ZNetScene scene = ZNetScene.instance;
            // A bed area counts as loaded when a scene exists, the point is inside the active
            // area, and the area is ready.
            return scene != null && !scene.OutsideActiveArea(pos) && scene.IsAreaReady(pos);
        }

        /// <summary>Stamps the banner with the time, at most every 30 seconds, while a body of the
        /// village has work.</summary>
        private static void MarkWork(VillageBanner b)
        {
            bool working = false;
            foreach (VillagerBody body in VillagerBody.All)
            {
                if (body != null && body.HasWork() && body.VillageId == b.Id)
                {
                    working = true;
                    break;
                }
            }
            if (!working || b.Zdo == null)
            {
                return;
            }
            // The stamp is written at most every 30 game seconds.
            long now = (long)Now;
            if (now - b.Zdo.GetLong(KeyWorkAt, 0L) >= 30L)
            {
                b.Zdo.Set(KeyWorkAt, now);
            }
        }

        /// <summary>The ready beds nobody holds, nearest first.</summary>
        private static List<string> FreeBedsFrom(Dictionary<string, VillageBeds.BedInfo> beds, List<VillagerRecord> list)
        {
            HashSet<string> taken = TakenBeds(list);
            // Ordered by the bed info's Distance, smallest first.
            return beds.Where(kv => kv.Value.Status == BedStatus.Ready && !taken.Contains(kv.Key))
                .OrderBy(kv => kv.Value.Distance)
                .Select(kv => kv.Key).ToList();
        }

        /// <summary>One body per villager who wants one: spare bodies removed, a missing one spawned
        /// unless it is somewhere else, and what the body reports copied back to the record. Bodies
        /// of nobody in the list, or of no village, are removed.</summary>
        private static bool SyncBodies(VillageBanner b, List<VillagerRecord> list, float ownedFor)
        {
            bool changed = false;
            // Only bodies of this village are matched against the records.
            List<VillagerBody> bodies = VillagerBody.All.Where(x => x.VillageId == b.Id).ToList();
            // Bed time is read once so every villager in this pass uses the same answer.
            bool night = BedTime;
            foreach (VillagerRecord v in list)
            {
                List<VillagerBody> mine = bodies.Where(x => x.VillagerId == v.Id).ToList();
                // A villager who wants no body loses every body, and a stale BodyId is cleared.
                if (!v.WantsBody)
                {
                    foreach (VillagerBody extra in mine)
                    {
                        DestroyIfOwner(extra);
                    }
                    if (v.BodyId.Length > 0)
                    {
                        v.BodyId = "";
                        changed = true;
                    }
                    continue;
                }
                Vector3 home = HomePoint(b, v, night);
                // The body nearest the home point stays, and any other body of the same villager
                // is removed.
                VillagerBody body = mine.OrderBy(x => (x.transform.position - home).sqrMagnitude).FirstOrDefault();
                foreach (VillagerBody extra in mine.Where(x => x != body))
                {
                    VillagePlugin.Debug("Removing a second body of " + v.Name + ".");
                    DestroyIfOwner(extra);
                }
                if (body == null)
                {
                    // No body is spawned while the villager follows someone, while the record says
                    // a body exists and ownership is younger than MinorEvery, or while
                    // BodyElsewhere finds one.
                    if (v.Following != 0 || (v.BodyId.Length > 0 && ownedFor < MinorEvery) || BodyElsewhere(b, v, ownedFor))
                    {
                        continue;
                    }
                    body = Spawn(b, v);
                    if (body == null)
                    {
                        continue;
                    }
                    changed = true;
                }
                // BodyId "1" marks that a body exists, and it is changed only when it differs.
                if (v.BodyId != "1")
                {
                    v.BodyId = "1";
                    changed = true;
                }

                string data = body.PackData;
                string pack;
                // The round-tripped pack is cached per Unity instance id together with the raw
                // data it came from, and the cache is cleared above 500 entries.
                if (PackSeen.TryGetValue(body.GetInstanceID(), out KeyValuePair<string, string> seen) && seen.Key == data)
                {
                    pack = seen.Value;
                }
                else
                {
                    pack = VillagerPack.Save(VillagerPack.Load(data));
                    if (PackSeen.Count > 500)
                    {
                        PackSeen.Clear();
                    }
                    PackSeen[body.GetInstanceID()] = new KeyValuePair<string, string>(data, pack);
                }
                // Until the body is pack-ready, its pack only fills an empty record, and the body
                // is asked to turn ready. After that the body's pack replaces the record's
                // whenever they differ.
                if (!body.Zdo.GetBool("txcv_packready", false))
                {
                    if (pack.Length > 0 && string.IsNullOrEmpty(v.Pack))
                    {
                        v.Pack = pack;
                        changed = true;
                    }
                    body.RequestPackReady();
                }
                else if (pack != (v.Pack ?? ""))
                {
                    v.Pack = pack;
                    changed = true;
                }

                // A meal is taken over only when it is more than a second newer than the recorded
                // one.
                long meal = body.Zdo.GetLong("txcv_meal", 0L);
                if (meal > v.LastMeal + 1d)
                {
                    v.LastMeal = meal;
                    v.MealValue = body.Zdo.GetInt("txcv_mealv", v.MealValue);
                    v.MealHealth = body.Zdo.GetInt("txcv_mealhp", v.MealHealth);
                    v.MealStamina = body.Zdo.GetInt("txcv_mealst", v.MealStamina);
                    v.MealEitr = body.Zdo.GetInt("txcv_mealei", v.MealEitr);
                    changed = true;
                }
                changed |= CopyLumber(body, v);

                // The slack is a squared distance: 4 allows 2 m of drift for a child and 0.25
                // allows 0.5 m for others before a new home is sent.
                float slack = FamilyRules.IsChild(v, Now, DayLength) ? 4f : 0.25f;
                if ((body.Zdo.GetVec3("txcv_home", Vector3.zero) - home).sqrMagnitude > slack)
                {
                    body.RequestHome(home);
                }
                // A villager without a readable bed id sends Vector3.zero as the bed.
                body.RequestBed(TryBedPos(v.BedId, out Vector3 bedPos) ? bedPos : Vector3.zero);
                body.RequestRole(string.IsNullOrEmpty(v.Role) ? "idle" : v.Role);
                body.RequestDown(v.State == VillagerState.Injured);
                body.RequestFamily(v);
                // A follow request is sent only when the body's follow id differs from the record.
                if (body.FollowId != v.Following)
                {
                    body.RequestFollow(v.Following);
                }

                // Recall only villagers who are home, not following and more than 40 m past the
                // radius. A keeper who is fetching is never recalled, nor is an active lumberjack.
                // An idle lumberjack is recalled only from radius + 70 m: with a 30 m radius, 70 m
                // for others and 100 m for an idle lumberjack.
                float away = FlatDistance(body.transform.position, b.Position);
                if (v.State != VillagerState.Arriving && v.State != VillagerState.Injured && !body.Following
                    && away > b.Radius + 40f)
                {
                    KeeperJob keeper = body.Job as KeeperJob;
                    if (keeper == null || !keeper.Fetching)
                    {
                        LumberjackJob lumber = body.Job as LumberjackJob;
                        if (lumber == null || (!lumber.Active && !(away < b.Radius + 60f + 10f)))
                        {
                            VillagePlugin.Log.LogInfo(string.Format("[recall] {0} was {1:0} m from the banner; brought home.", v.Name, away));
                            body.Recall(home);
                        }
                    }
                }
                // An arrival ends within 6 m of the home point on the ground plane, and the saga
                // records it.
                if (v.State == VillagerState.Arriving && FlatDistance(body.transform.position, home) < 6f)
                {
                    v.State = VillagerState.Home;
                    changed = true;
                    VillageSaga.Add(b, "arrival", v.Name + " came to live in " + b.VillageName + ".");
                }
            }

            VillagerList villagerList = list as VillagerList;
            // Bodies of unreadable records are protected from the stray sweep below.
            HashSet<string> unreadable = villagerList != null
                ? new HashSet<string>(villagerList.UnreadableIds) : new HashSet<string>();
            // Bodies of this village whose villager id is in no record are removed.
            foreach (VillagerBody stray in bodies.Where(x => list.All(r => r.Id != x.VillagerId) && !unreadable.Contains(x.VillagerId)))
            {
                DestroyIfOwner(stray);
            }
            // Bodies with no village id at all are removed wherever they are.
            foreach (VillagerBody orphan in VillagerBody.All.Where(x => x != null && string.IsNullOrEmpty(x.VillageId)).ToList())
            {
                VillagePlugin.Log.LogInfo("Removing a villager body that belongs to no village at " + orphan.transform.position + ".");
                DestroyIfOwner(orphan);
            }
            return changed;
        }

        /// <summary>Removes a body, claiming it first when nobody owns it.</summary>
        private static void DestroyIfOwner(VillagerBody body)
        {
            // A body that nobody owns is claimed first. A body owned by another instance is left
            // alone.
            ZNetView view = body.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }
            if (!view.IsOwner() && !view.HasOwner())
            {
                view.ClaimOwnership();
            }
            if (view.IsOwner())
            {
                ZNetScene.instance.Destroy(body.gameObject);
            }
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            // Distance on the ground plane, ignoring height.
            return VillageRules.DistanceXZ(a.x, a.z, b.x, b.z);
        }

        /// <summary>
        /// True during the evening gathering time when the setting is on and it is not yet bed
        /// time.
        /// </summary>
        public static bool Evening =>
            VillageConfig.EveningGathering.Value && EnvMan.instance != null && !BedTime
            && VillageRules.Evening(EnvMan.instance.GetDayFraction());

        /// <summary>
        /// True when it is night and the day fraction falls inside the bed time window.
        /// </summary>
        public static bool BedTime =>
            EnvMan.instance != null && EnvMan.IsNight() && VillageRules.BedTime(EnvMan.instance.GetDayFraction());

        /// <summary>Where a villager belongs right now: their bed at night (soldiers excepted), on
        /// bed rest or injured; a child beside their mother; otherwise an open spot of their own
        /// around the banner, kept for half a minute.</summary>
        public static Vector3 HomePoint(VillageBanner b, VillagerRecord v, bool night)
        {
            bool soldier = v.Role == "soldier";
            // The bed branch needs a bed id that parses. Without one, the villager falls through
            // to the other cases.
            if (((night && !soldier) || FamilyRules.OnBedRest(v, Now, DayLength) || v.State == VillagerState.Injured)
                && TryBedPos(v.BedId, out Vector3 ownBed))
            {
                return SleepSpot(ownBed);
            }
            if (FamilyRules.IsChild(v, Now, DayLength) && v.MotherId.Length > 0)
            {
                // The mother is looked up through Peek's cached read.
                VillagerRecord mother = Peek(b).FirstOrDefault(x => x.Id == v.MotherId && x.IsAlive);
                if (mother != null)
                {
                    VillagerBody motherBody = null;
                    foreach (VillagerBody body in VillagerBody.All)
                    {
                        if (body != null && body.VillagerId == mother.Id)
                        {
                            motherBody = body;
                            break;
                        }
                    }
                    // By day, the child goes to the mother's body when she stands inside the
                    // village radius. Otherwise it goes to her own home point, found by the same
                    // method.
                    Vector3 near = !night && motherBody != null && !motherBody.Lying
                        && VillageRules.DistanceXZ(motherBody.transform.position.x, motherBody.transform.position.z,
                            b.Position.x, b.Position.z) < b.Radius
                        ? motherBody.transform.position
                        : HomePoint(b, mother, night);
                    // The side comes from the low 8 bits of the id hash. For example, 64 gives
                    // 64/255 × 2π ≈ 1.58 rad. The child stays 0.9 m away at night and 2 m away by
                    // day.
                    float side = (v.Id.GetHashCode() & 255) / 255f * Mathf.PI * 2f;
                    Vector3 beside = near + new Vector3(Mathf.Cos(side), 0f, Mathf.Sin(side)) * (night ? 0.9f : 2f);
                    if (ZoneSystem.instance != null)
                    {
                        // At night the child keeps the mother's height, so it stays on the bed's
                        // floor.
                        beside.y = night ? near.y : ZoneSystem.instance.GetGroundHeight(beside);
                    }
                    return beside;
                }
            }
            // The angle comes from the low 16 bits of the id hash and the spread from bits 16 to
            // 23. Soldiers reach 10 to 18 m and others 6 to 12 m, capped at radius − 2. For
            // example, spread 0.5 gives 9 m for a non-soldier, cut to 8 m with a 10 m radius.
            float angle = (v.Id.GetHashCode() & 65535) / 65535f * Mathf.PI * 2f;
            float spread = ((v.Id.GetHashCode() >> 16) & 255) / 255f;
            float reach = Mathf.Min(soldier ? 10f + spread * 8f : 6f + spread * 6f, b.Radius - 2f);
            // Soldier status is part of the key, so a role change picks a new spot.
            string key = v.Id + "|" + soldier;
            // A kept spot is reused for 30 s while it lies within 60 m of the banner (3600 = 60²).
            if (DaySpots.TryGetValue(key, out KeyValuePair<Vector3, float> kept) && Time.time - kept.Value < 30f
                && (kept.Key - b.Position).sqrMagnitude < 3600f)
            {
                return kept.Key;
            }
            Vector3 chosen = Vector3.zero;
            bool found = false;
            for (int t = 0; t < 16 && !found; t++)
            {
                // Tries fan out on alternating sides of the angle: +0, −0.35, +0.35, −0.70 rad and
                // so on.
                float a = angle + (t % 2 == 0 ? 1 : -1) * ((t + 1) / 2) * 0.35f;
                // The distance shrinks by 2 m every six tries (reach, reach − 2, reach − 4) but
                // never goes below 4 m.
                float r = Mathf.Max(4f, reach - t / 6 * 2f);
                Vector3 p = b.Position + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                if (ZoneSystem.instance != null)
                {
                    p.y = ZoneSystem.instance.GetGroundHeight(p);
                }
                // The first try is kept as a fallback when no open spot turns up.
                if (t == 0)
                {
                    chosen = p;
                }
                if (OpenSpot(p))
                {
                    chosen = p;
                    found = true;
                }
            }
            // The result is kept even when no try was open, so blocked ground isn't searched again
            // for 30 s.
            DaySpots[key] = new KeyValuePair<Vector3, float>(chosen, Time.time);
            return chosen;
        }

        /// <summary>Outdoors, clear of building pieces and away from doors.</summary>
        private static bool OpenSpot(Vector3 p)
        {
            if (_pieceMask == 0)
            {
                _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "static_solid");
            }
            // A 1 m sphere centred 1 m up, then a 2 × 0.7 × 2 m box from 0.2 to 0.9 m up, must
            // touch no piece or static collider.
            if (Physics.CheckSphere(p + Vector3.up * 1f, 1f, _pieceMask))
            {
                return false;
            }
            if (Physics.CheckBox(p + Vector3.up * 0.55f, new Vector3(1f, 0.35f, 1f), Quaternion.identity, _pieceMask))
            {
                return false;
            }
            if (VillagerHouses.NearDoor(p, 2.5f))
            {
                return false;
            }
            // The spot must be in no house and not indoors.
            return VillagerHouses.Locate(p) == 0 && !VillagerDoors.Indoors(p);
        }

        /// <summary>The free spot beside the bed at <paramref name="bedPos"/> a villager lies down
        /// from, kept for a minute; the bed itself when none is free or no bed is found there.</summary>
        public static Vector3 SleepSpot(Vector3 bedPos)
        {
            // The key uses the same format as IdOf, so the spot is shared by everything that
            // refers to the same bed position.
            string key = string.Format(CultureInfo.InvariantCulture, "{0:0.0},{1:0.0},{2:0.0}", bedPos.x, bedPos.y, bedPos.z);
            // A spot is reused for 60 s. A stamp later than the current time is not trusted.
            if (SleepSpots.TryGetValue(key, out Vector3 kept) && SleepSpotAt.TryGetValue(key, out float at)
                && Time.time - at < 60f && Time.time >= at)
            {
                return kept;
            }
            Bed bed = null;
            // Takes the nearest Bed within 0.5 m of bedPos, among colliders in a 0.8 m sphere
            // centred 0.3 m up.
            float best = 0.5f;
            foreach (Collider c in Physics.OverlapSphere(bedPos + Vector3.up * 0.3f, 0.8f))
            {
                Bed found = c != null ? c.GetComponentInParent<Bed>() : null;
                if (found == null)
                {
                    continue;
                }
                float d = Vector3.Distance(found.transform.position, bedPos);
                if (d < best)
                {
                    bed = found;
                    best = d;
                }
            }
            if (bed == null)
            {
                // With no bed found the bed position is returned and nothing is cached.
                return bedPos;
            }
            Vector3 spot = bedPos;
            bool free = false;
            // The first unblocked candidate wins. When none is free, the bed position itself is
            // cached.
            foreach (Vector3 candidate in SleepCandidates(bed))
            {
                if (SpotBlocker(candidate, bed) == null)
                {
                    spot = candidate;
                    free = true;
                    break;
                }
            }
            VillagePlugin.Debug("Sleep spot for the bed at " + key + ": "
                + (free ? string.Format("{0:0.0} {1:0.0} {2:0.0}", spot.x, spot.y, spot.z) : "none free, using the bed") + ".");
            SleepSpots[key] = spot;
            SleepSpotAt[key] = Time.time;
            return spot;
        }

        /// <summary>
        /// Only the positions are cleared. The timestamps stay, but a lookup without a position
        /// misses.
        /// </summary>
        public static void ForgetSleepSpots()
        {
            SleepSpots.Clear();
        }

        /// <summary>Spots around a bed, half a metre and then 0.8 m out from each side.</summary>
        public static List<Vector3> SleepCandidates(Bed bed)
        {
            // Bounds start at the bed's position and take in every non-trigger collider of the
            // bed.
            Transform t = bed.transform;
            Bounds bounds = new Bounds(t.position, Vector3.zero);
            foreach (Collider c in bed.GetComponentsInChildren<Collider>())
            {
                if (!c.isTrigger)
                {
                    bounds.Encapsulate(c.bounds);
                }
            }
            // across is the bed's narrower horizontal axis and along the longer one.
            Vector3 across = Mathf.Abs(Vector3.Dot(bounds.size, t.right)) < Mathf.Abs(Vector3.Dot(bounds.size, t.forward))
                ? t.right : t.forward;
            Vector3 along = across == t.right ? t.forward : t.right;
            // The centre is kept at the bed's own height.
            Vector3 center = new Vector3(bounds.center.x, t.position.y, bounds.center.z);
            float halfAcross = Mathf.Abs(Vector3.Dot(bounds.extents, across));
            float halfAlong = Mathf.Abs(Vector3.Dot(bounds.extents, along));
            var spots = new List<Vector3>();
            // Eight spots: the four sides at 0.5 m, then at 0.8 m. For example, a bed 1 m wide and
            // 2 m long gives spots 1.0 and 1.3 m from the centre across, and 1.5 and 1.8 m along.
            foreach (float gap in new float[] { 0.5f, 0.8f })
            {
                spots.Add(center + across * (halfAcross + gap));
                spots.Add(center - across * (halfAcross + gap));
                spots.Add(center + along * (halfAlong + gap));
                spots.Add(center - along * (halfAlong + gap));
            }
            return spots;
        }

        /// <summary>What blocks a villager standing at <paramref name="p"/> (or the way there from
        /// the bed), by name; null when nothing does.</summary>
        public static string SpotBlocker(Vector3 p, Bed bed)
        {
            if (_blockMask == 0)
            {
                _blockMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
            }
            // A capsule of radius 0.35 m from 0.75 to 1.6 m up stands for the villager's body.
            // Triggers and characters are ignored.
            Vector3 low = p + Vector3.up * 0.75f;
            Vector3 high = p + Vector3.up * 1.6f;
            foreach (Collider c in Physics.OverlapCapsule(low, high, 0.35f, _blockMask))
            {
                if (c == null || c.isTrigger || c.GetComponentInParent<Character>() != null)
                {
                    continue;
                }
                if (bed != null && c.transform.IsChildOf(bed.transform))
                {
                    return "the bed";
                }
                // Named as the rigidbody or root name with the collider name, or the collider name
                // alone when it is its own root.
                Transform root = c.attachedRigidbody != null ? c.attachedRigidbody.transform : c.transform.root;
                return root == c.transform ? c.gameObject.name : root.name + "/" + c.gameObject.name;
            }
            if (bed != null)
            {
                // A ray at 0.9 m height from the bed to the spot checks that the way there is
                // clear.
                Vector3 from = bed.transform.position + Vector3.up * 0.9f;
                Vector3 to = p + Vector3.up * 0.9f;
                foreach (RaycastHit hit in Physics.RaycastAll(from, to - from, Vector3.Distance(from, to), _blockMask))
                {
                    if (hit.collider != null && !hit.collider.isTrigger && !hit.collider.transform.IsChildOf(bed.transform)
                        && hit.collider.GetComponentInParent<Character>() == null)
                    {
                        return "behind " + hit.collider.gameObject.name;
                    }
                }
            }
            return null;
        }

        /// <summary>Whether a villager's body exists somewhere, so none is spawned: loaded but not
        /// yet seen, in an active area, near a client's player, or (on the server, with nobody near)
        /// moved home. A stored body left far away with nobody near is brought home.</summary>
        private static bool BodyElsewhere(VillageBanner b, VillagerRecord v, float ownedFor)
        {
            // When the index has no entry, a body is assumed to exist somewhere, so none is
            // spawned.
            List<ZDO> zdos = BodyIndex.Of(v.Id);
            if (zdos == null)
            {
                return true;
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return true;
            }
            foreach (ZDO zdo in zdos)
            {
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }
                // A ZDO tagged with another village is skipped.
                string village = zdo.GetString("txcv_village", "");
                if (village.Length > 0 && village != b.Id)
                {
                    continue;
                }
                Vector3 pos = zdo.GetPosition();
                // A loaded body is tracked as (first seen, last seen) in LoadedWait. The pair
                // resets after a 10 s gap, and spawning is held off for MinorEvery seconds from
                // first seen. For example, first seen at 100 s blocks at 105 s and stops blocking
                // at 120 s.
                if (scene.FindInstance(zdo) != null)
                {
                    // Loaded: waited on for a while before another body may come.
                    float time = Time.time;
                    if (!LoadedWait.TryGetValue(v.Id, out KeyValuePair<float, float> loaded) || time - loaded.Value > 10f)
                    {
                        loaded = new KeyValuePair<float, float>(time, time);
                    }
                    LoadedWait[v.Id] = new KeyValuePair<float, float>(loaded.Key, time);
                    if (time - loaded.Key < MinorEvery)
                    {
                        return true;
                    }
                    continue;
                }
                // A body in the active area that isn't loaded blocks spawning for the first 40 s
                // of ownership and for 40 s after it was moved home.
                if (!scene.OutsideActiveArea(pos))
                {
                    if (ownedFor < 40f || (MovedHomeAt.TryGetValue(v.Id, out float moved) && Time.time - moved < 40f))
                    {
                        return true;
                    }
                    continue;
                }
                // A client without the body waits up to 120 s of continuous checks, a gap over 10
                // s restarting the count. After that the answer is false and a body is spawned.
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    float time = Time.time;
                    if (!ClientWait.TryGetValue(v.Id, out KeyValuePair<float, float> waiting) || time - waiting.Value > 10f)
                    {
                        waiting = new KeyValuePair<float, float>(time, time);
                    }
                    ClientWait[v.Id] = new KeyValuePair<float, float>(waiting.Key, time);
                    return time - waiting.Key < 120f;
                }
                // On the server, a body near any connected peer is left where it is.
                foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                {
                    if (peer != null && ZNetScene.InActiveArea(pos, peer.m_refPos))
                    {
                        return true;
                    }
                }
                // Otherwise the server takes ownership of the ZDO, moves it to the spawn position
                // and records when. The log line appears at most once a minute per villager.
                Vector3 target = SpawnPos(b, v);
                float distance = FlatDistance(pos, b.Position);
                zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.SetPosition(target);
                MovedHomeAt[v.Id] = Time.time;
                if (!ElsewhereLogged.TryGetValue(v.Id, out float logged) || Time.time - logged > 60f)
                {
                    ElsewhereLogged[v.Id] = Time.time;
                    VillagePlugin.Log.LogInfo(string.Format("[body] {0} was left {1:0} m away with nobody near. Brought home.", v.Name, distance));
                }
                return true;
            }
            // False only when no ZDO of the villager held spawning back.
            return false;
        }

        private static VillagerBody Spawn(VillageBanner b, VillagerRecord v)
        {
            // Without the prefab, nothing is spawned and the caller skips the villager.
            GameObject prefab = ZNetScene.instance?.GetPrefab("MELVINEX_Villager");
            if (prefab == null)
            {
                return null;
            }
            Vector3 pos = SpawnPos(b, v);
            // The body faces a random direction.
            VillagerBody body = UnityEngine.Object.Instantiate(prefab, pos,
                Quaternion.Euler(0f, (float)(Rng.NextDouble() * 360d), 0f)).GetComponent<VillagerBody>();
            // The body is set up with the home point for the current bed time.
            body.Setup(v, b.Id, HomePoint(b, v, BedTime));
            VillagePlugin.Debug(string.Format("Spawned {0} ({1}) at {2}.", v.Name, v.State, pos));
            return body;
        }

        /// <summary>An arriving villager appears at the edge of the village, where a path leads home;
        /// anyone else at their bed, or at their home point without one.</summary>
        private static Vector3 SpawnPos(VillageBanner b, VillagerRecord v)
        {
            Vector3 pos;
            if (v.State == VillagerState.Arriving)
            {
                // An arrival starts on a ring at radius − 3, at least 8 m. Eight directions 45°
                // apart, from a random start, are each snapped to a walkable point within 4 m that
                // has a path home. If none works, the raw ring point at the banner's height is
                // used.
                float r = Mathf.Max(8f, b.Radius - 3f);
                float angle = (float)(Rng.NextDouble() * Mathf.PI * 2d);
                Vector3 home = HomePoint(b, v, false);
                pos = b.Position + new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r);
                Pathfinding paths = Pathfinding.instance;
                for (int i = 0; paths != null && i < 8; i++)
                {
                    float a = angle + i * Mathf.PI / 4f;
                    Vector3 edge = b.Position + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                    if (ZoneSystem.instance != null)
                    {
                        edge.y = ZoneSystem.instance.GetGroundHeight(edge);
                    }
                    if (paths.FindValidPoint(out Vector3 valid, edge, 4f, Pathfinding.AgentType.Humanoid)
                        && paths.HavePath(valid, home, Pathfinding.AgentType.Humanoid))
                    {
                        pos = valid;
                        break;
                    }
                }
            }
            else if (TryBedPos(v.BedId, out Vector3 bed))
            {
                // A villager with a bed starts at the sleep spot, lifted 0.1 m above the higher of
                // the spot and the bed.
                pos = SleepSpot(bed);
                pos.y = Mathf.Max(pos.y, bed.y) + 0.1f;
            }
            else
            {
                // Without a bed, the villager starts at the home point, lifted 0.2 m above the
                // solid height when the height can be found.
                pos = HomePoint(b, v, false);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float height, 1000))
                {
                    pos.y = height + 0.2f;
                }
            }
            return pos;
        }

        /// <summary>
        /// Global keys counted by BossesDefeated. Their count bounds when WandererStatus still
        /// offers "defeat a boss".
        /// </summary>
        public static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        /// <summary>
        /// One shared generator for seeds, injury rolls, spawn angles and rotations.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Work lists keyed by banner id. They are built by Write and LoadWork, and dropped by
        /// Sweep or on a newer-format list.
        /// </summary>
        private static readonly Dictionary<string, WorkList> Work = new Dictionary<string, WorkList>();
        /// <summary>
        /// MemberwiseClone is protected on object, so Sig reaches it through reflection to copy
        /// records.
        /// </summary>
        private static readonly MethodInfo CloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Game time in seconds of each villager's last chosen bed, keyed by villager id.
        /// </summary>
        public static readonly Dictionary<string, double> BedChosenAt = new Dictionary<string, double>();
        /// <summary>
        /// Keyed by Unity instance id: the last raw pack data of a body and its round-tripped form.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<string, string>> PackSeen =
            new Dictionary<int, KeyValuePair<string, string>>();
        /// <summary>
        /// Keyed by villager id and soldier flag: the chosen day spot and the Time.time it was
        /// chosen.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<Vector3, float>> DaySpots =
            new Dictionary<string, KeyValuePair<Vector3, float>>();
        /// <summary>
        /// Sleep spot per bed key, valid for 60 s together with its time in SleepSpotAt.
        /// </summary>
        private static readonly Dictionary<string, Vector3> SleepSpots = new Dictionary<string, Vector3>();
        private static readonly Dictionary<string, float> SleepSpotAt = new Dictionary<string, float>();
        /// <summary>
        /// When the move-home message was last logged per villager, which limits it to once a
        /// minute.
        /// </summary>
        private static readonly Dictionary<string, float> ElsewhereLogged = new Dictionary<string, float>();
        /// <summary>
        /// When the server last moved each villager's body home. It holds off spawning for 40 s.
        /// </summary>
        private static readonly Dictionary<string, float> MovedHomeAt = new Dictionary<string, float>();
        /// <summary>
        /// Per villager, (first, last) check times of a client waiting for a body out of reach.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<float, float>> ClientWait =
            new Dictionary<string, KeyValuePair<float, float>>();
        /// <summary>
        /// Per villager, (first, last) times a loaded body was seen in BodyElsewhere.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<float, float>> LoadedWait =
            new Dictionary<string, KeyValuePair<float, float>>();

        /// <summary>A village's decoded list while its banner is ours, with what was last written.</summary>
        private class WorkList
        {
            /// <summary>
            /// The stored string this list was decoded from or written as. It is compared against
            /// the ZDO to detect other writes.
            /// </summary>
            public string Raw;
            public List<VillagerRecord> List;
            /// <summary>
            /// Signature of the list at the last write, used by SaveWork to tell a structural
            /// change from a minor one.
            /// </summary>
            public string Sig;
            /// <summary>
            /// Changes not yet written. Set by MarkMinor, MarkStructural and SaveWork, and reset by
            /// the new WorkList a write creates.
            /// </summary>
            public bool Dirty;
            /// <summary>
            /// Write at the next SaveWork even when the signature hasn't changed.
            /// </summary>
            public bool Force;
            /// <summary>
            /// Time.time of the last write, carried over on reload. It measures MinorEvery.
            /// </summary>
            public float SavedAt;
            public VillageBanner Banner;
            public ZDO Zdo;
            public string Name;
        }
    }
}
