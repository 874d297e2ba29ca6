using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Fishing;
using MELVINEX.Village.Forestry;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Village;
using UnityEngine;

namespace MELVINEX.Village.Expeditions
{
    /// <summary>
    /// What an expedition needs in its pack, and how the boat is taken away and brought back.
    ///
    /// Tool tiers and baits are read off game data at startup, so nothing here names a tool,
    /// a rock or a fish.
    /// </summary>
    internal static class ExpeditionGear
    {
        // ----- tiers, out of the game's own loot tables --------------------------------------

        private static Dictionary<string, int> _pickTier;       // prefab -> weakest pickaxe tier
        private static Dictionary<string, HashSet<string>> _fishBaits;  // fish -> baits it takes

        /// <summary>
        /// The weakest pickaxe tier that breaks out this prefab, or 0 when it is unknown.
        /// </summary>
        public static int PickTier(string item)
        {
            // The tables are built once, on the first call after ZNetScene exists. Before that
            // nothing is cached, so this returns 0 and a later call tries again.
            if (_pickTier == null && ZNetScene.instance != null) BuildTiers();
            int t;
            return _pickTier != null && _pickTier.TryGetValue(item, out t) ? t : 0;
        }

        /// <summary>Everything the game breaks out with a pickaxe.</summary>
        public static System.Collections.Generic.ICollection<string> MineProducts
        {
            get
            {
                if (_pickTier == null && ZNetScene.instance != null) BuildTiers();
                // Before the scene loads this hands back a fresh empty list, so callers never get
                // null.
                return _pickTier == null ? (System.Collections.Generic.ICollection<string>)new List<string>() : _pickTier.Keys;
            }
        }

        /// <summary>The weakest tier among the tree kinds that yield this product, or 0 when
        /// none does.</summary>
        public static int AxeTier(string item)
        {
            var tiers = Trees.Kinds.Values.Where(k => k.Products.Contains(item)).ToList();
            // Only trees that list the product count, and the lowest tier among them is used. If
            // no tree yields it, the answer is 0.
            return tiers.Count == 0 ? 0 : tiers.Min(k => k.Tier);
        }

        /// <summary>The baits a fish's table names (empty when it has none).</summary>
        public static HashSet<string> BaitsFor(string fish)
        {
            if (_fishBaits == null && ZNetScene.instance != null) BuildTiers();
            HashSet<string> h;
            return _fishBaits != null && _fishBaits.TryGetValue(fish, out h) ? h : new HashSet<string>();
        }

        private static void Add(Dictionary<string, int> into, DropTable t, int tier)
        {
            if (t?.m_drops == null) return;
            foreach (var d in t.m_drops)
            {
                if (d.m_item == null) continue;
                string k = d.m_item.name;
                // When several rocks drop the same item, the weakest tier wins. For example, tier
                // 2 from one rock and tier 1 from another stores 1.
                into[k] = into.TryGetValue(k, out int c) ? Math.Min(c, tier) : tier;
            }
        }

        private static void BuildTiers()
        {
            _pickTier = new Dictionary<string, int>();
            _fishBaits = new Dictionary<string, HashSet<string>>();
            foreach (var p in ZNetScene.instance.m_prefabs)
            {
                if (p == null) continue;
                if (p.GetComponent<MineRock>() is MineRock rock)
                    Add(_pickTier, rock.m_dropItems, rock.m_minToolTier);
                if (p.GetComponent<MineRock5>() is MineRock5 rock5)
                    Add(_pickTier, rock5.m_dropItems, rock5.m_minToolTier);

                // Destructibles that drop on destruction count when a pickaxe can hurt them and
                // an axe cannot, which keeps trees out.
                if (p.GetComponent<Destructible>() is Destructible dd
                    && p.GetComponent<DropOnDestroyed>() is DropOnDestroyed part
                    && dd.m_damages.m_pickaxe != HitData.DamageModifier.Immune
                    && dd.m_damages.m_chop == HitData.DamageModifier.Immune)
                    Add(_pickTier, part.m_dropWhenDestroyed, dd.m_minToolTier);

                // Fish read their bait settings, keyed by the bait's prefab name.
                if (p.GetComponent<Fish>() is Fish fish && fish.m_baits != null)
                    _fishBaits[p.name] = new HashSet<string>(fish.m_baits
                        .Where(b => b != null && b.m_bait != null).Select(b => b.m_bait.name));
            }

            // This only feeds the log line below. It shows "?" for any biome pickaxe loot that no
            // rock in the game drops.
            var mined = global::MELVINEX.Village.Core.Expeditions.Biomes.SelectMany(b => b.Loot)
                .Where(l => l.Tool == GatherTool.Pickaxe)
                .Select(l => l.Prefab).Distinct();
            VillagePlugin.Log.LogInfo("[expedition] pickaxe tiers: " + string.Join(", ",
                mined.Select(p => p + " " + (_pickTier.TryGetValue(p, out int t) ? t.ToString() : "?")).ToArray()) + ".");
        }

        /// <summary>A broken tool does nothing, so it counts for nothing.</summary>
        private static bool Usable(ItemDrop.ItemData i)
            => !i.m_shared.m_useDurability || i.m_durability > 0.5f;

        /// <summary>
        /// Both conditions must hold: the item must train the pickaxe skill and deal pickaxe
        /// damage.
        /// </summary>
        public static bool IsPickaxe(ItemDrop.ItemData i)
            => i != null && i.m_shared.m_skillType == Skills.SkillType.Pickaxes
               && i.m_shared.m_damages.m_pickaxe > 0f;

        /// <summary>The best of each tool in the pack that is still unbroken, plus the bait
        /// by prefab.</summary>
        public class Kit
        {
            public bool Rod;
            /// <summary>
            /// The default is -1 rather than 0 so that a tier-0 tool still counts as better than
            /// having none.
            /// </summary>
            public int Pick = -1;        // -1: no usable pickaxe
            public int Axe = -1;
            public string PickName = "";
            public string AxeName = "";
            public Dictionary<string, int> Baits = new Dictionary<string, int>();
        }

        public static Kit KitOf(Inventory pack)
        {
            var k = new Kit();
            if (pack == null) return k;
            foreach (var item in pack.GetAllItems())
            {
                if (item == null) continue;
                // Only the highest tier seen is kept, along with that tool's name.
                if (IsPickaxe(item) && Usable(item) && item.m_shared.m_toolTier > k.Pick)
                { k.Pick = item.m_shared.m_toolTier; k.PickName = Name(item); }
                if (Trees.IsAxe(item) && Usable(item) && item.m_shared.m_toolTier > k.Axe)
                { k.Axe = item.m_shared.m_toolTier; k.AxeName = Name(item); }
                if (FisherJob.IsRod(item) && Usable(item)) k.Rod = true;
                string pre = global::MELVINEX.Village.Jobs.Stations.PrefabOf(item);
                // Bait is counted by prefab and summed over every stack. For example, stacks of 20
                // and 10 of the same bait give 30.
                if (pre.StartsWith("FishingBait"))
                    k.Baits[pre] = (k.Baits.TryGetValue(pre, out int c) ? c : 0) + item.m_stack;
            }
            return k;
        }

        private static string Name(ItemDrop.ItemData i)
            => Localization.instance == null ? i.m_shared.m_name : Localization.instance.Localize(i.m_shared.m_name);

        public static bool CanGather(Kit k, Core.LootEntry e)
        {
            switch (e.Tool)
            {
                case GatherTool.None: return true;
                // Pick stays at -1 when there is no usable pickaxe, so this fails even for prefabs
                // of tier 0. An unknown prefab reads as tier 0, so any pickaxe will do for it.
                case GatherTool.Pickaxe: return k.Pick >= 0 && k.Pick >= PickTier(e.Prefab);
                case GatherTool.Axe: return k.Axe >= 0 && k.Axe >= AxeTier(e.Prefab);
                // A rod alone is not enough: the pack must hold at least one bait that the fish's
                // table names. A fish with no bait entry is never gathered.
                case GatherTool.Rod: return k.Rod && BaitsFor(e.Prefab).Any(b => k.Baits.ContainsKey(b));
            }
            return false;
        }

        /// <summary>Baits a biome's fish need; the run spends this many from the pack.</summary>
        public static int BaitFor(Kit k, ExpeditionBiome b)
        {
            if (!k.Rod) return 0;
            // Fish from both the common and the rare loot count, so bait for a rare catch is
            // included too.
            var takes = new HashSet<string>(b.Loot.Concat(b.Rare).Where(l => l.Tool == GatherTool.Rod).SelectMany(l => BaitsFor(l.Prefab)));
            // This counts only bait that some fish here accepts; other bait in the pack is left
            // out.
            return k.Baits.Where(kv => takes.Contains(kv.Key)).Sum(kv => kv.Value);
        }

        public static void UseBait(Inventory pack, ExpeditionBiome b, int n)
        {
            var takes = new HashSet<string>(b.Loot.Concat(b.Rare).Where(l => l.Tool == GatherTool.Rod).SelectMany(l => BaitsFor(l.Prefab)));
            // The matching items are copied to a list first because RemoveItem changes the pack
            // while the loop is still walking it.
            foreach (var i in pack.GetAllItems().Where(x => takes.Contains(global::MELVINEX.Village.Jobs.Stations.PrefabOf(x))).ToList())
            {
                // Once enough bait has been spent the loop stops, leaving any other bait stacks
                // untouched.
                if (n <= 0) return;
                int take = Math.Min(n, i.m_stack);
                n -= take;
                // A stack that is used up is removed outright; otherwise it is only shortened. For
                // example, n = 25 over stacks of 20 and 10 removes the first stack and leaves 5 in
                // the second.
                if (take >= i.m_stack) pack.RemoveItem(i); else i.m_stack -= take;
            }
        }

        /// <summary>For the Start page: what the pack carries, so a missing tool shows before
        /// setting out.</summary>
        public static string Describe(Kit k, ExpeditionBiome b = null)
        {
            var parts = new List<string>();
            if (k.Pick >= 0) parts.Add(k.PickName);
            if (k.Axe >= 0) parts.Add(k.AxeName);
            if (k.Rod) parts.Add(b == null
                ? "rod + " + k.Baits.Values.Sum() + " bait"
                : "rod + " + BaitFor(k, b) + " bait for its fish");
            return parts.Count == 0 ? "no tools" : string.Join(", ", parts.ToArray());
        }

        // ----- the boat ----------------------------------------------------------------------

        /// <summary>The boats within reach of the village that nobody is aboard, most seats
        /// first.</summary>
        public static List<KeyValuePair<Ship, int>> Boats(VillageBanner v)
        {
            var found = new List<KeyValuePair<Ship, int>>();
            if (v == null) return found;
            // The search reaches 40 units past the village radius, so boats moored just outside it
            // are still found.
            float r = v.Radius + 40f;
            foreach (var s in Ship.Instances.OfType<Ship>())
            {
                if (s == null) continue;
                var z = s.GetComponent<ZNetView>();
                if (z == null || !z.IsValid()) continue;
                Vector3 p = s.transform.position;
                if (VillageRules.DistanceXZ(p.x, p.z, v.Position.x, v.Position.z) > r) continue;
                // A boat with a player on board is skipped.
                if (s.HasPlayerOnboard()) continue; // someone's sailing it already
                int seats = s.GetComponentsInChildren<Chair>(true).Length;
                // The seat count comes from BoatSeats, which gets both the prefab name and the
                // number of Chair children found.
                found.Add(new KeyValuePair<Ship, int>(s, global::MELVINEX.Village.Core.Expeditions.BoatSeats(Utils.GetPrefabName(s.gameObject), seats)));
            }
            // Boats with the most seats come first, so the roomiest is offered first.
            return found.OrderByDescending(kv => kv.Value).ToList();
        }

        public static string BoatName(Ship s)
        {
            var p = s != null ? s.GetComponent<Piece>() : null;
            return p != null && Localization.instance != null
                ? Localization.instance.Localize(p.m_name)
                : (s != null ? Utils.GetPrefabName(s.gameObject) : "boat");
        }

        /// <summary>
        /// Serialise the boat and remove it, returning the prefab, spot and state for later.
        /// </summary>
        public static string TakeBoat(Ship s)
        {
            var z = s.GetComponent<ZNetView>();
            var zdo = z.GetZDO();
            var pkg = new ZPackage();
            // The state is captured before the object is destroyed, because the ZDO goes away with
            // it.
            zdo.Serialize(pkg);
            Vector3 at = s.transform.position;
            // The saved form is prefab|x,y,z|base64 of the ZDO. Writing "R" with the invariant
            // culture keeps every float digit and never puts a comma inside a number, which would
            // break the split in PutBack.
            string saved = Utils.GetPrefabName(s.gameObject) + "|"
                + at.x.ToString("R", CultureInfo.InvariantCulture) + "," + at.y.ToString("R", CultureInfo.InvariantCulture) + "," + at.z.ToString("R", CultureInfo.InvariantCulture) + "|"
                + pkg.GetBase64();
            // Ownership is claimed before the destroy, so the removal goes through from this
            // client.
            if (!z.IsOwner()) z.ClaimOwnership();
            ZNetScene.instance.Destroy(s.gameObject);
            return saved;
        }

        /// <summary>
        /// Put the boat back where it was. Returns its name, or null when it couldn't be put
        /// back, which is logged.
        /// </summary>
        public static string PutBack(string saved, Core.ExpeditionOutcome outcome)
        {
            if (string.IsNullOrEmpty(saved) || ZDOMan.instance == null || ZNetScene.instance == null) return null;
            try
            {
                var parts = saved.Split('|');
                // Anything without all three fields is not a saved boat, so nothing is restored.
                if (parts.Length < 3) return null;
                var inv = CultureInfo.InvariantCulture;
                var pos = parts[1].Split(',');
                var at = new Vector3(float.Parse(pos[0], inv), float.Parse(pos[1], inv), float.Parse(pos[2], inv));
                var prefab = ZNetScene.instance.GetPrefab(parts[0]);
                if (prefab == null)
                {
                    VillagePlugin.Log.LogWarning("[expedition] the boat '" + parts[0] + "' no longer exists in the game.");
                    return null;
                }
                // The ZDO is new, so it gets a fresh id. Deserialize then loads the stored state
                // into it.
                var zdo = ZDOMan.instance.CreateNewZDO(at, prefab.name.GetStableHashCode());
                zdo.Deserialize(new ZPackage(parts[2]));
                // The position is set after Deserialize, so the saved spot is the one used.
                zdo.SetPosition(at);
                zdo.Persistent = true;
                // A poor return takes a fifth of the boat's health, a disaster half of it,
                // never leaving less than a tenth.
                if (outcome == global::MELVINEX.Village.Core.ExpeditionOutcome.Poor
                    || outcome == global::MELVINEX.Village.Core.ExpeditionOutcome.Disaster)
                {
                    var wnt = prefab.GetComponent<WearNTear>();
                    float max = wnt != null ? wnt.m_health : 0f;
                    float hp = zdo.GetFloat(ZDOVars.s_health, max);
                    // Damage is only applied when the prefab has a health value. For example, with
                    // max 1000 and 300 left, a disaster gives max(100, 300 - 500) = 100.
                    if (max > 0f)
                        zdo.Set(ZDOVars.s_health, Mathf.Max(max * 0.1f,
                            hp - max * (outcome == global::MELVINEX.Village.Core.ExpeditionOutcome.Disaster ? 0.5f : 0.2f)));
                }
                // Marks the boat with the time it returned, in game ticks.
                zdo.Set("txcv_tripback", ZNet.instance.GetTime().Ticks);

                var piece = prefab.GetComponent<Piece>();
                // This falls back to the prefab name when there is no Piece or no Localization.
                return piece != null && Localization.instance != null ? Localization.instance.Localize(piece.m_name) : parts[0];
            }
            catch (Exception e)
            {
                VillagePlugin.Log.LogWarning("[expedition] couldn't put the boat back: " + e.Message);
                return null;
            }
        }
    }
}
