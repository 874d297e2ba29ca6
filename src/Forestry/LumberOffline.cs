/*
 * Works out what each living lumberjack of a village chopped while nobody was near, and turns it
 * into wood for the village's chests. Run builds one case per lumberjack from the kinds of trees
 * counted in the forests, the axe found in the body's pack or the saved pack, the learnt rates,
 * and how much room the chests have. With apply, it wears the axe and adds a delivery to the
 * static Queue under the banner's id. Deliver then fills chests from that queue, and Tick retries
 * whatever is still left. Away rewinds the stored time stamp, runs the catch-up and then moves the
 * stamp to now.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Farming;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MELVINEX.Village.Forestry
{
    /// <summary>
    /// What the lumberjacks do while nobody is near: the stretch since the last
    /// catch-up is worked out from the forests' trees, the axe in each pack and the
    /// rates each lumberjack has learnt, and the wood is handed to the chests.
    /// </summary>
    internal static class LumberOffline
    {
        /// <summary>
        /// Key on the banner's ZDO for the catch-up time stamp, stored as whole seconds (a long).
        /// </summary>
        public const string KeySimAt = "txcv_simat";

        /// <summary>
        /// Both of these only pass the call on to OfflineCatchUp.
        /// </summary>
        public static double SimAt(VillageBanner banner)
        {
            return OfflineCatchUp.SimAt(banner);
        }

        public static double PendingFrom(VillageBanner banner)
        {
            return OfflineCatchUp.PendingFrom(banner);
        }

        /// <summary>Hands the wood that is still waiting to its chests, bit by bit.</summary>
        public static void Tick(VillageBanner banner)
        {
            // Runs no new catch-up; it only retries the deliveries Run could not finish.
            Deliver(banner);
        }

        /// <summary>Every forest is loaded, and no lumberjack's body is run by another machine.</summary>
        public static bool Loaded(VillageBanner banner, List<VillagerRecord> list)
        {
            return ForestsReady(banner) && !PacksElsewhere(banner, list);
        }

        private static bool ForestsReady(VillageBanner banner)
        {
            // With no ZNetScene the forests count as not ready; with a scene but no forests at
            // all, All returns true.
            if (ZNetScene.instance != null)
            {
                return FieldWork.Forests(banner).All(z => ZNetScene.instance.IsAreaReady(z.Position));
            }

            return false;
        }

        private static IEnumerable<VillagerRecord> Lumberjacks(List<VillagerRecord> list)
        {
            // Dead villagers are left out, and the role must match "lumberjack" exactly.
            return list.Where(v => v.IsAlive && v.Role == "lumberjack");
        }

        private static VillagerBody BodyOf(VillageBanner banner, VillagerRecord v)
        {
            // Returns null when the villager has no loaded body in this village; bodies without a
            // Zdo are ignored.
            return VillagerBody.All.FirstOrDefault(x => x != null && x.Zdo != null && x.VillagerId == v.Id && x.VillageId == banner.Id);
        }

        private static bool Mine(VillagerBody body)
        {
            // Only the machine that owns the ZNetView counts as running the body, so only that
            // machine should change its pack.
            ZNetView view = body.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.IsOwner();
        }

        private static bool PacksElsewhere(VillageBanner banner, List<VillagerRecord> list)
        {
            return Lumberjacks(list).Any(v =>
            {
                VillagerBody body = BodyOf(banner, v);
                // A lumberjack with no loaded body does not block; only a loaded body owned by
                // another machine does.
                return (object)body != null && !Mine(body);
            });
        }

        /// <summary>The kinds of trees standing in the village's forests, most common first.</summary>
        internal static List<LumberTrees> TreesOf(VillageBanner banner)
        {
            Dictionary<string, LumberTrees> kinds = new Dictionary<string, LumberTrees>();
            foreach (FieldMarker forest in FieldWork.Forests(banner))
            {
                Trees.Invalidate(forest);
                List<string> skip = forest.SkipTrees;
                foreach (TreeBase tree in Trees.ScanOf(forest).Trees)
                {
                    if (tree == null)
                    {
                        continue;
                    }

                    // An empty kind means the prefab is not a lumber tree. The skip list belongs
                    // to each forest, so a kind skipped in one forest still counts from the
                    // others.
                    string kind = ForestRules.KindOf(Utils.GetPrefabName(tree.gameObject));
                    if (kind.Length == 0 || skip.Contains(kind))
                    {
                        continue;
                    }

                    LumberTrees entry;
                    // The first tree of a kind creates the entry, taking products and tier from
                    // Trees.Of when it knows the kind; otherwise the entry starts with no
                    // products.
                    if (!kinds.TryGetValue(kind, out entry))
                    {
                        entry = new LumberTrees { Kind = kind };
                        kinds[kind] = entry;
                        Trees.Kind known = Trees.Of(kind);
                        if (known != null)
                        {
                            entry.Products.AddRange(known.Products);
                            entry.Tier = known.Tier;
                        }
                    }

                    entry.Count++;
                    // The tier rises to the highest minimum tool tier seen among trees of that
                    // kind: a kind known at tier 1 with one tree needing 2 ends at 2.
                    entry.Tier = Mathf.Max(entry.Tier, tree.m_minToolTier);
                }
            }

            // Ties in count keep no set order.
            return kinds.Values.OrderByDescending(x => x.Count).ToList();
        }

        /// <summary>How many of each item the village's free chests can still take.</summary>
        internal static Dictionary<string, int> RoomFor(VillageBanner banner, IEnumerable<string> prefabs)
        {
            List<Container> chests = Stations.Chests(banner);
            // The armory flag is taken from every chest, even the ones left out of usable below.
            bool armory = ChestAccess.AnyArmory(chests);
            List<Container> usable = chests.Where(c => c != null && !ChestAccess.IsBannerChest(c) && !Stations.ChestBusy(c)).ToList();
            Dictionary<string, int> room = new Dictionary<string, int>();
            foreach (string prefab in prefabs.Distinct())
            {
                // Room is free slots times stack size, plus what fits on partial stacks of the
                // same prefab: stack 50, two free slots and one stack of 30 gives 100 + 20 = 120.
                // The same free slot counts for every prefab, so the figures overlap.
                int stack = TenderJob.StackSize(prefab);
                int free = 0;
                foreach (Container chest in usable.Where(ChestAccess.TakesFn(prefab, armory)))
                {
                    Inventory inventory = chest.GetInventory();
                    if (inventory == null)
                    {
                        continue;
                    }

                    free += TenderJob.FreeSlots(inventory) * stack;
                    foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    {
                        if (Stations.PrefabOf(item) == prefab)
                        {
                            free += Mathf.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
                        }
                    }
                }

                room[prefab] = free;
            }

            return room;
        }

        /// <summary>Works out the stretch from simAt to now for every lumberjack; with apply, wears the axes and queues the wood.</summary>
        internal static List<Result> Run(VillageBanner banner, List<VillagerRecord> list, double simAt, double now, bool apply)
        {
            List<Result> all = new List<Result>();
            List<LumberTrees> trees = TreesOf(banner);
            Dictionary<string, int> room = RoomFor(banner, LumberRules.WoodFrom(trees));
            // The span is turned into game hours once and shared by every lumberjack.
            double hours = LumberRules.GameHours(now - simAt, VillageHome.DayLength);
            foreach (VillagerRecord v in Lumberjacks(list).ToList())
            {
                Result result = new Result { V = v };
                VillagerBody body = BodyOf(banner, v);
                bool live = body != null && body.Pack != null && body.Pack.GetInventory() != null;
                // Rates learnt on the live body's ZDO win when present; otherwise the record's
                // Lumber string is used.
                string learnt = live && body.Zdo.GetString(LumberjackJob.KeyLearn, "").Length > 0 ? body.Zdo.GetString(LumberjackJob.KeyLearn, "") : v.Lumber;
                // Without a live body the pack comes from the record's saved text, so any change
                // to it has to be saved back further down.
                Inventory pack = live ? body.Pack.GetInventory() : VillagerPack.Load(v.Pack);
                // BestAxe is tried first; if it finds nothing, the first item Trees.IsAxe accepts
                // is used.
                ItemDrop.ItemData axe = Trees.BestAxe(pack) ?? pack.GetAllItems().FirstOrDefault(Trees.IsAxe);
                // With no axe the case gets tier 0, durability 0, drain 1 and AxeWears true.
                result.Case = new LumberCase
                {
                    State = v.State,
                    StateUntil = v.StateUntil,
                    Striking = v.Striking,
                    Following = v.Following,
                    SimAt = simAt,
                    Now = now,
                    DayLength = VillageHome.DayLength,
                    HasAxe = axe != null,
                    AxeTier = axe != null ? axe.m_shared.m_toolTier : 0,
                    AxeWears = axe == null || axe.m_shared.m_useDurability,
                    AxeDurability = axe != null ? axe.m_durability : 0f,
                    AxeDrain = axe != null ? axe.m_shared.m_useDurabilityDrain : 1f,
                    Trees = trees,
                    Learnt = LumberLearn.Decode(learnt)
                };
                if (axe != null)
                {
                    result.AxeName = Localization.instance != null ? Localization.instance.Localize(axe.m_shared.m_name) : axe.m_shared.m_name;
                    result.AxeMax = axe.GetMaxDurability();
                }

                // A body run by another machine gets a plan that only carries the stop reason, and
                // nothing is changed for it.
                if (live && !Mine(body))
                {
                    result.Plan = new LumberPlan { Hours = hours, Stop = "his body (and pack) is run by another player's machine" };
                    all.Add(result);
                    continue;
                }

                result.Plan = LumberRules.Plan(result.Case, room);
                all.Add(result);
                // Without apply the results are only a preview: no wear, no queue, no delivery.
                if (!apply)
                {
                    continue;
                }

                if (result.Plan.Chopped == 0)
                {
                    VillagePlugin.Log.LogInfo(string.Format("[lumberjack] {0} brought no wood while nobody was near ({1:0.#} h). {2}.", v.Name, result.Plan.Hours, result.Plan.Stop));
                    continue;
                }

                if (axe != null && result.Plan.Wear > 0f)
                {
                    // Durability is clamped at zero: 40 left with a wear of 55 ends at 0.
                    axe.m_durability = Mathf.Max(0f, axe.m_durability - result.Plan.Wear);
                    // A live pack is flagged as changed in place, while an offline pack is written
                    // back into the record.
                    if (live)
                    {
                        FarmerJob.InventoryChanged(pack);
                    }
                    else
                    {
                        v.Pack = VillagerPack.Save(pack);
                    }

                    // Changed is only set when the axe was worn; Away reads it to decide whether
                    // to mark the village.
                    result.Changed = true;
                }

                Delivery delivery = new Delivery { Name = v.Name, Hours = result.Plan.Hours };
                foreach (KeyValuePair<string, int> wood in result.Plan.Wood)
                {
                    delivery.Left[wood.Key] = wood.Value;
                }

                // What the plan already lost goes into Lost up front, so the lost total in Done
                // includes it.
                foreach (KeyValuePair<string, int> lost in result.Plan.Lost)
                {
                    delivery.Lost[lost.Key] = lost.Value;
                }

                List<Delivery> queued;
                if (!Queue.TryGetValue(banner.Id, out queued))
                {
                    Queue[banner.Id] = queued = new List<Delivery>();
                }

                queued.Add(delivery);
                VillagePlugin.Debug(string.Format("[lumberjack] {0}: catch-up of {1:0.#} h gives {2}{3}; the axe loses {4:0.#}.", v.Name, result.Plan.Hours, LumberRules.Describe(result.Plan.Wood, null), result.Plan.Limits.Count > 0 ? " (" + string.Join("; ", result.Plan.Limits.ToArray()) + ")" : "", result.Plan.Wear));
            }

            if (apply)
            {
                // Whatever doesn't fit now, or sits behind a chest this machine doesn't own, stays
                // queued for Tick.
                Deliver(banner);
            }

            return all;
        }

        /// <summary>Puts the queued wood into the village's chests; what has no chest at all is counted as lost.</summary>
        private static void Deliver(VillageBanner banner)
        {
            List<Delivery> queued;
            // Nothing happens without ObjectDB, since item prefabs can't be looked up; the queue
            // waits.
            if (!Queue.TryGetValue(banner.Id, out queued) || queued.Count == 0 || ObjectDB.instance == null)
            {
                return;
            }

            List<Container> all = Stations.Chests(banner);
            bool armory = ChestAccess.AnyArmory(all);
            // Unlike RoomFor, busy chests are not left out here.
            List<Container> chests = all.Where(c => c != null && !ChestAccess.IsBannerChest(c)).ToList();
            // Loops over a copy because finished deliveries are removed from queued inside the
            // loop.
            foreach (Delivery delivery in queued.ToList())
            {
                foreach (string prefab in delivery.Left.Keys.ToList())
                {
                    GameObject prefabObject = ObjectDB.instance.GetItemPrefab(prefab);
                    ItemDrop item = prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;
                    // A prefab that ObjectDB doesn't know is counted as lost in full.
                    if (item == null)
                    {
                        Lose(delivery, prefab);
                        continue;
                    }

                    // Each round either places some wood in one chest or takes a chest out of
                    // play; the cap of 100 rounds per prefab per call bounds the loop.
                    for (int round = 0; delivery.Left[prefab] > 0 && round < 100; round++)
                    {
                        Container chest = TenderJob.BestChestFor(chests.Where(x => !delivery.Skip.Contains(x)).ToList(), prefab, banner.Position, armory);
                        if (chest == null)
                        {
                            Lose(delivery, prefab);
                            break;
                        }

                        // Tries counts unowned chests per delivery, not per chest, and is never
                        // reset. From the ninth hit on (Tries > 8), an unowned chest is skipped
                        // for this delivery. The break leaves the rest for the next Tick.
                        if (!ChestAccess.Owned(chest))
                        {
                            delivery.Tries++;
                            if (delivery.Tries > 8)
                            {
                                delivery.Skip.Add(chest);
                            }

                            break;
                        }

                        Inventory inventory = chest.GetInventory();
                        int fits = TenderJob.Fits(inventory, item.m_itemData, delivery.Left[prefab]);
                        // A chest that takes nothing, or whose AddItem fails, is skipped for this
                        // delivery, and the next round picks another.
                        if (fits <= 0 || !inventory.AddItem(prefabObject, fits))
                        {
                            delivery.Skip.Add(chest);
                        }
                        else
                        {
                            int had;
                            delivery.Left[prefab] -= fits;
                            delivery.Added[prefab] = (delivery.Added.TryGetValue(prefab, out had) ? had : 0) + fits;
                        }
                    }
                }

                // A delivery is finished once every amount is zero or below. Lose also sets
                // amounts to zero, so lost wood finishes a delivery as well.
                if (delivery.Left.Values.All(n => n <= 0))
                {
                    queued.Remove(delivery);
                    Done(banner, delivery);
                }
            }
        }

        private static void Lose(Delivery delivery, string prefab)
        {
            int had;
            // The whole remaining amount is added to Lost and Left is set to zero.
            delivery.Lost[prefab] = (delivery.Lost.TryGetValue(prefab, out had) ? had : 0) + delivery.Left[prefab];
            delivery.Left[prefab] = 0;
        }

        private static void Done(VillageBanner banner, Delivery delivery)
        {
            int added = delivery.Added.Values.Sum();
            int lost = delivery.Lost.Values.Sum();
            string wood = LumberRules.Describe(delivery.Added, Stations.ItemName);
            string left = lost > 0 ? string.Format(" {0} more had no room in the chests and was left behind.", lost) : "";
            // Only a delivery that placed some wood gets a saga entry; one that placed nothing is
            // only logged.
            if (added > 0)
            {
                VillagePlugin.Log.LogInfo(string.Format("[lumberjack] {0} brought {1} while nobody was near ({2:0.#} h).{3}", delivery.Name, wood, delivery.Hours, left));
                VillageSaga.Add(banner, "work", delivery.Name + " brought " + wood + " while nobody was near.");
                return;
            }

            VillagePlugin.Log.LogInfo(string.Format("[lumberjack] {0} chopped {1} wood while nobody was near ({2:0.#} h), but the chests had no room for it.", delivery.Name, lost, delivery.Hours));
        }

        public static void Sweep(bool reset)
        {
            // Only a reset clears the queue, and wood still waiting is dropped without being
            // counted as lost.
            if (!reset)
            {
                return;
            }

            Queue.Clear();
        }

        /// <summary>Runs the catch-up as if the village had been left alone for the given game hours.</summary>
        internal static List<Result> Away(VillageBanner banner, double gameHours)
        {
            double now = VillageHome.Now;
            // The start is set back by hours times seconds per hour: with 2 game hours at 60 s an
            // hour, simAt is now − 120.
            double simAt = now - gameHours * LumberRules.HourSeconds(VillageHome.DayLength);
            banner.Zdo.Set(KeySimAt, (long)simAt);
            OfflineCatchUp.Forget(banner);
            List<VillagerRecord> list = VillageHome.LoadWork(banner);
            List<Result> results = Run(banner, list, simAt, now, true);
            if (results.Any(r => r.Changed))
            {
                VillageHome.MarkMinor(banner);
            }

            // Moving the stamp to now after the run keeps the same stretch from being worked out
            // again.
            banner.Zdo.Set(KeySimAt, (long)now);
            return results;
        }

        /// <summary>One summary line of a lumberjack's catch-up.</summary>
        internal static string Line(Result r)
        {
            LumberLearn learnt = r.Case.Learnt;
            Dictionary<string, double> rates = learnt.Rates();
            // With no rates, the line shows the learnt hours and how many kinds have amounts.
            string rateText = rates.Count > 0
                ? string.Join(", ", rates.Select(kv => string.Format("{0:0.0} {1}", kv.Value, kv.Key)).ToArray()) + string.Format(" an hour (learnt over {0:0.#} h)", learnt.Hours)
                : string.Format("nothing learnt yet ({0:0.#} h, {1} kinds)", learnt.Hours, learnt.Amounts.Count);
            if (learnt.Pending > 0d)
            {
                rateText += string.Format(", {0:0.##} h pending", learnt.Pending);
            }

            string axeText = r.Case.HasAxe
                ? string.Format("{0} tier {1} ({2}), {3}", r.AxeName, r.Case.AxeTier, ForestRules.TierName(r.Case.AxeTier), r.Case.AxeWears ? string.Format("{0:0}/{1:0}, wears {2:0.##} per wood", r.Case.AxeDurability, r.AxeMax, LumberRules.WearPerWood(r.Case.AxeDrain)) : "doesn't wear")
                : "no axe";
            // "nothing" is shown only when the plan stopped and chopped nothing; a plan that
            // stopped part way shows its wood.
            string gives = r.Plan.Stop.Length > 0 && r.Plan.Chopped == 0
                ? "nothing (" + r.Plan.Stop + ")"
                : LumberRules.Describe(r.Plan.Wood, null) + (r.Plan.Lost.Count > 0 ? string.Format(", {0} lost", r.Plan.Lost.Values.Sum()) : "") + string.Format(", axe loses {0:0.#}", r.Plan.Wear);
            string limits = r.Plan.Limits.Count > 0 ? " · limits " + string.Join("; ", r.Plan.Limits.ToArray()) : " · no limit applied";
            return string.Format("{0} ({1}) · rates {2} · axe {3} · gives {4}{5}", r.V.Name, r.V.State, rateText, axeText, gives, limits);
        }

        /// <summary>Wood still waiting for its chests, per village.</summary>
        private static readonly Dictionary<string, List<Delivery>> Queue = new Dictionary<string, List<Delivery>>();

        /// <summary>
        /// Left is what still waits for a chest, Added what went into chests, Lost what found no
        /// chest, and Skip the chests this delivery no longer tries.
        /// </summary>
        private class Delivery
        {
            public double Hours;
            public int Tries;
            public string Name = "";
            public readonly Dictionary<string, int> Left = new Dictionary<string, int>();
            public readonly Dictionary<string, int> Added = new Dictionary<string, int>();
            public readonly Dictionary<string, int> Lost = new Dictionary<string, int>();
            public readonly HashSet<Container> Skip = new HashSet<Container>();
        }

        /// <summary>
        /// AxeName and AxeMax are only filled in when an axe was found.
        /// </summary>
        internal class Result
        {
            public VillagerRecord V;
            public LumberCase Case;
            public LumberPlan Plan;
            public float AxeMax;
            public bool Changed;
            public string AxeName = "";
        }
    }
}
