/*
 * Keeps one village's farm settings as strings on its banner ZDO: the chosen crops, a reinvest
 * percentage per crop and a seed budget per crop. Readers parse the ZDO directly; writers never
 * set it themselves but send an RPC to the banner, and the handlers installed by Register apply it
 * only on the owning peer. Farm objects are cached per banner in a small static dictionary that is
 * emptied in one go when it grows too large.
 */
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village.Farming
{
    // One village's crop list (every planter of that village grows these).
    // Orders for a sown crop live on the planter's station (FieldMarker.Orders).
    internal class Farm
    {
        public const string KeyCrops = "txcv_crops";
        public const string RpcCrops = "TXCV_Crops";

        // Per-crop reinvest percentage.
        public const string KeyReinvest = "txcv_reinvest";
        public const string RpcReinvest = "TXCV_Reinvest";

        // Per-crop seed budget.
        public const string KeySeedBudget = "txcv_seedbudget";
        public const string RpcSeedBudget = "TXCV_SeedBudget";

        // Stored as "crop=pct" entries.
        public int Reinvest(string crop)
        {
            // Without a village or ZDO an empty string is parsed, so ReinvestRules supplies the
            // value.
            return ReinvestRules.Of(Village?.Zdo?.GetString(KeyReinvest, "") ?? "", crop);
        }

        // Seed budget per crop; AddSeedBudget adds or removes units.
        public int SeedBudget(string crop)
        {
            return ReinvestRules.Items(ReinvestRules.Budget(Village?.Zdo?.GetString(KeySeedBudget, "") ?? "", crop));
        }
        public void AddSeedBudget(string crop, int units)
        {
            // A zero change sends no RPC; negative units lower the budget.
            if (units != 0) Village?.InvokeBannerRpc(RpcSeedBudget, crop, units);
        }

        public void RequestReinvest(string crop, int pct)
        {
            // Clamped before sending and sent as one "crop=pct" entry.
            Village?.InvokeBannerRpc(RpcReinvest, crop + "=" + ReinvestRules.Clamp(pct));
        }

        public readonly MELVINEX.Village.Village.VillageBanner Village;

        Farm(MELVINEX.Village.Village.VillageBanner v) { Village = v; }

        const int CacheCap = 32;
        static readonly Dictionary<MELVINEX.Village.Village.VillageBanner, Farm> Farms =
            new Dictionary<MELVINEX.Village.Village.VillageBanner, Farm>();

        public static Farm Of(MELVINEX.Village.Village.VillageBanner v)
        {
            if (v == null) return null;
            Farm f;
            if (!Farms.TryGetValue(v, out f))
            {
                // Example: with 33 cached farms the next new banner empties the cache and becomes
                // its only entry; callers must not hold on to a Farm expecting it to stay the
                // cached one.
                if (Farms.Count > CacheCap) Farms.Clear(); // destroyed banners are never removed one by one
                Farms[v] = f = new Farm(v);
            }
            return f;
        }

        // --- the banner's services -----------------------------------------------

        public bool IsValid { get { return Village != null && Village.IsValid; } }
        public Vector3 Position { get { return Village.Position; } }
        public float Radius { get { return Village.Radius; } }
        /// <summary>
        /// Horizontal distance only, and the rim counts as inside.
        /// </summary>
        public bool Contains(Vector3 p) { return VillageRules.DistanceXZ(p.x, p.z, Position.x, Position.z) <= Radius; }

        public List<string> Crops
        {
            get
            {
                var zdo = Village?.Zdo;
                if (zdo == null) return new List<string>(); // no banner data yet
                // A null default tells "never set" apart from a stored value; any stored value,
                // even an empty pick, is decoded as is.
                string v = zdo.GetString(KeyCrops, null);
                if (v != null) return FarmRules.Decode(v);
                // before the first owner edit: fall back to the planters' own orders
                return FieldMarker.All.Where(m => m != null && m.IsValid && !m.IsForest &&
                    m.Village == Village).SelectMany(m => m.Orders.Select(o => o.Output)).Distinct().ToList();
            }
        }

        // One RPC: the picked crops replace the list.
        public void RequestCrops(IEnumerable<string> crops)
        {
            Village?.InvokeBannerRpc(RpcCrops, FarmRules.Encode(crops));
        }

        public static void Register(ZNetView nview, MELVINEX.Village.Village.VillageBanner b)
        {
            nview.Register<string>(RpcCrops, (sender, list) =>
            {
                // Only the owner writes, so peers that receive the RPC without owning the banner
                // ignore it.
                if (!nview.IsOwner()) return;
                var old = b.Zdo.GetString(KeyCrops, "");
                // Decoding and re-encoding normalises whatever string the sender sent.
                b.Zdo.Set(KeyCrops, FarmRules.Encode(FarmRules.Decode(list)));
                VillagePlugin.Log.LogInfo(string.Format("[farm] {0}: crops [{1}] -> [{2}] (asked by {3}).",
                    b.VillageName, old, FarmRules.Encode(FarmRules.Decode(list)), sender));
                // field work is planned against this list
                FieldWork.Invalidate(Farm.Of(b));
            });
            nview.Register<string>(RpcReinvest, (sender, one) =>
            {
                if (!nview.IsOwner()) return;
                // Merges the single "crop=pct" entry into the stored list.
                b.Zdo.Set(KeyReinvest, ReinvestRules.With(b.Zdo.GetString(KeyReinvest, ""), one));
                VillagePlugin.Log.LogInfo(string.Format("[farm] {0}: seed share {1} (asked by {2}).",
                    b.VillageName, one, sender));
            });
            nview.Register<string, int>(RpcSeedBudget, (sender, crop, units) =>
            {
                if (!nview.IsOwner()) return;
                // Adds or removes units for one crop in the stored budget string; this handler
                // writes no log line.
                b.Zdo.Set(KeySeedBudget, ReinvestRules.AddBudget(b.Zdo.GetString(KeySeedBudget, ""), crop, units));
            });
        }
    }
}
