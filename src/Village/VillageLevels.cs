using System;
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Expeditions;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Villagers;
using UnityEngine;

namespace MELVINEX.Village.Village
{
    // Every village level over 1, and who pays for it.
    // Upgrades are paid from the chests in the banner's radius and from the player's
    // inventory.
    // Owner side (request, payment, level up) and client side (taking the player's
    // part, giving it back) talk through the routed RPCs below.
    // A player's part is taken before the tier changes and given back if it did not:
    // when the owner refuses it, when the player has left (dropped at the banner), and
    // when no answer arrives before the timer runs out.
    internal static class VillageLevels
    {
        public const string RpcUpgrade = "TXCV_Upgrade";
        public const string RpcTake = "TXCV_UpgradeTake";
        public const string RpcPaid = "TXCV_UpgradePaid";
        public const string RpcGive = "TXCV_UpgradeGive";

        // How long the owner waits for the player's answer.
        private const float PendingSeconds = 15f;

        private static readonly List<Pending> Pendings = new List<Pending>();

        private class Pending
        {
            public string Village;
            public long Player;
            public int Level;
            public string Share;
            public Vector3 Pos;
            public float Until;
        }

        private static readonly List<Paid> PaidParts = new List<Paid>();

        private class Paid
        {
            public string Village;
            public int Level;
            public string Share;
            public Vector3 Pos;
            public float Until;
            public bool Refunded;
        }

        // If the owner's answer has not arrived by then, the part is put back.
        private const float PaidSeconds = 20f;

        // Registers the ZDO RPC; the request is handled on the banner's owner.
        public static void Register(ZNetView nview, VillageBanner b)
        {
            nview.Register<string>(RpcUpgrade, (sender, pack) =>
            {
                if (nview.IsOwner()) OnRequest(b, sender, pack, false);
            });
        }

        // The routed RPCs; valid for every instance.
        public static void RegisterRouted(ZRoutedRpc rpc)
        {
            Pendings.Clear();
            PaidParts.Clear();
            rpc.Register<string, string>(RpcTake, OnTake);    // village, shareText
            rpc.Register<string, string, bool>(RpcPaid, OnPaid);
            rpc.Register<string, string, Vector3>(RpcGive, OnGive);
        }

        // Asks for the next tier; handled on the banner's owner.
        public static void RequestUpgrade(VillageBanner b)
        {
            if (b == null || !b.IsValid) return;
            string pack = VillageTiers.Encode(PackCounts(b));
            ZNetView nview = b.GetComponent<ZNetView>();
            if (nview.IsOwner())
            {
                OnRequest(b, LocalId, pack, true);
            }
            else
            {
                nview.InvokeRPC(RpcUpgrade, pack);
            }
        }

        // Who asks.
        private static long LocalId => ZDOMan.GetSessionID();

        // What the local player holds, per item of the next tier's cost.
        private static List<KeyValuePair<string, int>> PackCounts(VillageBanner b)
        {
            var list = new List<KeyValuePair<string, int>>();
            Player local = Player.m_localPlayer;
            if (local == null || b.Level >= VillageTiers.MaxLevel) return list;
            foreach (KeyValuePair<string, int> need in VillageTiers.Of(b.Level + 1).Cost)
                list.Add(new KeyValuePair<string, int>(need.Key,
                    Stations.Count(local.GetInventory(), need.Key)));
            return list;
        }

        // The nearest other village on the village list (float.MaxValue if there is none)
        // and its radius.
        private static void Nearest(VillageBanner b, out float dist, out float radius)
        {
            dist = float.MaxValue;
            radius = VillageConfig.VillageRadius.Value;
            foreach (VillageInfo v in VillageNet.Known)
            {
                if (v == null || v.Id == b.Id) continue;
                float d = VillageRules.DistanceXZ(v.Pos.x, v.Pos.z, b.Position.x, b.Position.z);
                if (d < dist)
                {
                    dist = d;
                    VillageBanner o = VillageBanner.ById(v.Id);
                    radius = o != null ? o.Radius : VillageConfig.VillageRadius.Value;
                }
            }
        }

        // Why the next tier cannot be reached yet (empty when it can), counting the
        // local player's inventory.
        public static string Check(VillageBanner b)
        {
            return Check(b, VillageTiers.Sum(PackCounts(b)));
        }

        // Checked against the chests and the given pack.
        private static string Check(VillageBanner b, Dictionary<string, int> pack)
        {
            List<Container> chests = Stations.Chests(b);
            // Only living villagers count toward the tier's minimum.
            int living = VillageHome.Alive(VillageHome.Load(b));
            float dist;
            float radius;
            Nearest(b, out dist, out radius);
            return VillageTiers.CannotUpgrade(b.Level, living,
                p => Stations.CountInChests(chests, p), VillageConfig.VillageRadius.Value,
                dist, radius,
                Stations.ItemName,
                p => pack.TryGetValue(p, out int n) ? n : 0);
        }

        // What the next tier needs.
        public static string NextText(VillageBanner b)
        {
            if (b.Level >= VillageTiers.MaxLevel) return "";
            VillageTier next = VillageTiers.Of(b.Level + 1);
            return $"{next.Name} needs {string.Join(", ", System.Linq.Enumerable.Select(next.Cost, c => c.Value + " " + Stations.ItemName(c.Key)).ToArray())} " +
                   $"(from the village chests or your inventory) and {next.MinVillagers} villagers";
        }

        // An upgrade that could not be done, told to those near the village.
        private static void CantGrow(VillageBanner b, string why, Vector3 at)
        {
            VillageNet.Notice(
                $"{(b != null ? b.VillageName : "The village")} can't grow yet. {char.ToUpperInvariant(why[0])}{why.Substring(1)}.",
                at);
        }

        // What is short, per item.
        private static string ShortText(List<KeyValuePair<string, int>> lack)
        {
            return "short of " + string.Join(", ",
                System.Linq.Enumerable.Select(lack, l => l.Value + " " + Stations.ItemName(l.Key)).ToArray());
        }

        // Owner side: checks, works out the player's part, and takes it or asks for it.
        private static void OnRequest(VillageBanner b, long player, string packText, bool local)
        {
            string why = Check(b, VillageTiers.Sum(VillageTiers.Decode(packText)));
            if (why.Length > 0)
            {
                CantGrow(b, why, b.Position);
                return;
            }
            VillageTier next = VillageTiers.Of(b.Level + 1);
            // Entries more than a minute past their deadline are dropped; the deadline itself
            // still blocks a second request until it passes.
            Pendings.RemoveAll(x => Time.time > x.Until + 60f);
            // Only one upgrade per village may wait on a player at a time, so two players cannot
            // both pay for the same tier.
            if (Pendings.Any(x => x.Village == b.Id && Time.time <= x.Until))
            {
                VillageNet.Notice(b.VillageName + " is already being upgraded.", b.Position);
                return;
            }
            List<Container> chests = Stations.Chests(b);
            // The player's part: what the chests do not hold of the tier's cost.
            List<KeyValuePair<string, int>> share = VillageTiers.PackShare(next.Cost,
                p => Stations.CountInChests(chests, p));
            if (share.Count == 0)
            {
                LevelUp(b, share);        // nothing to take from the player
                return;
            }
            if (local)
            {
                // The player is the owner: the items are taken here.
                if (!TakeFromLocal(share))
                {
                    CantGrow(b, "your inventory no longer holds its part", b.Position);
                    return;
                }
                LevelUp(b, share);
                return;
            }
            string shareText = VillageTiers.Encode(share);
            // Level is kept so OnPaid can tell whether the village grew or changed while the
            // player's answer was on its way.
            Pendings.Add(new Pending { Village = b.Id, Player = player, Level = b.Level,
                Share = shareText, Pos = b.Position, Until = Time.time + PendingSeconds });
            ZRoutedRpc.instance.InvokeRoutedRPC(player, RpcTake, b.Id, shareText);
        }

        // On the player: takes their part from the inventory, remembers it until the
        // answer arrives, and tells the owner whether it was taken.
        private static void OnTake(long owner, string village, string shareText)
        {
            bool taken = TakeFromLocal(VillageTiers.Decode(shareText));
            if (!taken)
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    "Your inventory no longer holds the upgrade's part. Nothing was taken.");
            else
            {
                VillageBanner b = VillageBanner.ById(village);
                Player local = Player.m_localPlayer;
                // Remembered with the level seen now; if the village later shows a higher level,
                // Tick takes that as the upgrade having happened and forgets the part instead of
                // refunding it.
                PaidParts.Add(new Paid
                {
                    Village = village, Level = LevelOf(village), Share = shareText,
                    Until = Time.time + PaidSeconds,
                    Pos = b != null ? b.Position : local != null ? local.transform.position : Vector3.zero
                });
            }
            // The owner is told even when nothing was taken, so it can clear its pending entry
            // without waiting for the timeout.
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcPaid, village, shareText, taken);
        }

        // True when the whole need is in the player's inventory; nothing is taken
        // otherwise, so a failed request loses no items.
        private static bool TakeFromLocal(
            List<KeyValuePair<string, int>> items)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            Inventory inv = player.GetInventory();
            Dictionary<string, int> want = VillageTiers.Sum(items);
            // Every item is checked before any is removed, so a short inventory loses nothing.
            if (want.Any(w => Stations.Count(inv, w.Key) < w.Value)) return false;
            foreach (KeyValuePair<string, int> item in want)
            {
                // The result is what was actually removed; a shortfall here is only logged, as the
                // counts were checked just above.
                int removed = TenderJob.RemoveExact(inv, item.Key, item.Value);
                if (removed < item.Value)
                    VillagePlugin.Log.LogWarning(
                        $"[level] took {removed} of {item.Value} {item.Key} from the inventory.");
            }
            return true;
        }

        // The player's answer: if the part was taken and the village is unchanged, the
        // village levels up; otherwise the part is put back.
        private static void OnPaid(long player, string village, string shareText, bool ok)
        {
            // Matched on village, player and share text together; an answer that matches nothing
            // still refunds below, because p stays null and counts as too late.
            Pending p = Pendings.FirstOrDefault(x => x.Village == village && x.Player == player && x.Share == shareText);
            if (p != null) Pendings.Remove(p);
            // A false answer means the player's side took nothing, so there is nothing to give
            // back.
            if (!ok) return; // nothing was taken
            VillageBanner b = VillageBanner.ById(village);
            Vector3 pos = b != null ? b.Position : p != null ? p.Pos : Vector3.zero;
            var pack = VillageTiers.Decode(shareText);
            // The village may have changed meanwhile — only an unchanged level may get
            // the part, otherwise the inventory items would pay for somebody else's upgrade.
            string why = null;
            // A late answer is refunded even if the level would still fit, since the pending slot
            // was already freed for other requests.
            if (p == null || Time.time > p.Until) why = "the upgrade took too long";
            else if (b == null || !b.IsValid || !b.GetComponent<ZNetView>().IsOwner()
                || b.Level != p.Level) why = "the village changed meanwhile";
            else
            {
                List<Container> chests = Stations.Chests(b);
                // The chests are counted again here because they may have been emptied while the
                // player's part was on its way.
                List<KeyValuePair<string, int>> lack = VillageTiers.ChestShort(VillageTiers.Of(b.Level + 1).Cost, pack,
                    prefab => Stations.CountInChests(chests, prefab));
                if (lack.Count == 0)
                {
                    LevelUp(b, pack);
                    return;                   // the paid items pay the tier
                }
                why = ShortText(lack);
            }
            // GiveBack comes before the notice so the items return even if building the message
            // fails.
            GiveBack(player, village, shareText, pos);
            CantGrow(b, why, pos);
        }

        // Puts a paid part back on its holder: locally, by RPC, or dropped at the banner
        // if they have left.
        private static void GiveBack(long player, string village, string shareText, Vector3 at)
        {
            // On the owner itself the give-back runs directly, with no RPC to itself.
            if (player == LocalId)
            {
                OnGive(player, village, shareText, at);
                return;
            }
            // A player who has left gets their part dropped at the banner, because an RPC to them
            // would go nowhere.
            if (Online(player))
                ZRoutedRpc.instance.InvokeRoutedRPC(player, RpcGive, village, shareText, at);
            else
            {
                VillagePlugin.Log.LogInfo(
                    $"[level] {village}: the player left; their part ({shareText}) is dropped at the banner.");
                foreach (KeyValuePair<string, int> item in VillageTiers.Decode(shareText))
                    Drop(item.Key, item.Value, at + Vector3.up);
            }
        }

        // Is the player currently in this world.
        private static bool Online(long player)
        {
            if (ZNet.instance == null) return false;
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                // The session id is compared with the character's user id; a player missing from
                // this list counts as gone.
                if (info.m_characterID.UserID == player) return true;
            }
            return false;
        }

        // The village's current level — the banner's own, or the list's before it
        // has been seen; -1 when neither knows it.
        private static int LevelOf(string village)
        {
            VillageBanner b = VillageBanner.ById(village);
            if (b != null && b.IsValid) return b.Level;
            VillageInfo v = VillageNet.Known.FirstOrDefault(x => x != null && x.Id == village);
            return v?.Level ?? -1;
        }

        // Forgets parts whose village has reached a higher level, and refunds those whose
        // answer never came in time.
        public static void Tick()
        {
            // PaidSeconds is longer than PendingSeconds, so the owner refuses or gives back before
            // the player's own timer refunds.
            if (PaidParts.Count == 0) return;
            for (int i = PaidParts.Count - 1; i >= 0; i--)
            {
                Paid p = PaidParts[i];
                if (p.Refunded)
                {
                    // Refunded entries are kept for another minute so a late give-back from the
                    // owner is found and ignored rather than paid twice.
                    if (Time.time > p.Until + 60f) PaidParts.RemoveAt(i);
                    continue;
                }
                int lv = LevelOf(p.Village);
                // Either level at -1 means it is unknown, and then nothing is concluded from the
                // comparison.
                if (lv >= 0 && p.Level >= 0 && lv > p.Level)
                {
                    PaidParts.RemoveAt(i); // the village has the tier — that is the answer
                    continue;
                }
                if (Time.time <= p.Until) continue; // the answer may yet arrive
                VillagePlugin.Log.LogInfo(
                    $"[level] {p.Village}: no answer from the banner's owner; the part ({p.Share}) comes back.");
                p.Refunded = true;
                GiveLocal(p.Share, p.Pos);
            }
        }

        // On the player who was refused the upgrade: the part comes back.
        private static void OnGive(long owner, string village, string shareText, Vector3 at)
        {
            // Matched on village and share only; with two identical parts for one village, the
            // first one is the one settled.
            Paid p = PaidParts.FirstOrDefault(x => x.Village == village && x.Share == shareText);
            if (p != null)
            {
                PaidParts.Remove(p);
                // The entry is removed either way, so a second give-back for the same part would
                // pay it out again.
                if (p.Refunded) return; // the timer gave it back already — do not double it
            }
            GiveLocal(shareText, at);
        }

        // Put the items in the player's inventory, one full stack at a time, or on the
        // ground when there is no local player or the inventory is full.
        private static void GiveLocal(string shareText, Vector3 at)
        {
            Player player = Player.m_localPlayer;
            foreach (KeyValuePair<string, int> item in VillageTiers.Decode(shareText))
            {
                if (player == null)
                {
                    Drop(item.Key, item.Value, at + Vector3.up);
                    continue;
                }
                int left = item.Value;
                while (left > 0)
                {
                    ItemDrop.ItemData tmpl = NewItem(item.Key, left);
                    // An item that is no longer in the item database is skipped, and the rest of
                    // that count is lost.
                    if (tmpl == null) break; // unknown item — nothing to drop either
                    // Stacks are capped at the item's max stack size, at least 1; 250 items with a
                    // max stack of 100 come back as 100, 100 and 50.
                    int n = Mathf.Min(left, Mathf.Max(1, tmpl.m_shared.m_maxStackSize));
                    tmpl.m_stack = n;
                    // Whatever the inventory cannot hold is dropped in front of the player.
                    if (!TenderJob.AddExact(player.GetInventory(), tmpl))
                        ItemDrop.DropItem(tmpl, n,
                            player.transform.position + player.transform.forward * 0.6f + Vector3.up * 0.5f,
                            Quaternion.identity);
                    left -= n;
                }
            }
            player?.Message(MessageHud.MessageType.Center, "The upgrade's items are back with you.");
        }

        // Around the position, same count — for parts no player can hold.
        private static void Drop(string prefab, int count, Vector3 at)
        {
            while (count > 0)
            {
                ItemDrop.ItemData tmpl = NewItem(prefab, count);
                if (tmpl == null) return;
                int n = Mathf.Min(count, Mathf.Max(1, tmpl.m_shared.m_maxStackSize));
                // Each stack falls at a random point within 0.4 m so the stacks do not sit on one
                // spot.
                ItemDrop.DropItem(tmpl, n, at + UnityEngine.Random.insideUnitSphere * 0.4f, Quaternion.identity);
                count -= n;
            }
        }

        // A clone of the prefab's item, for a part that already left the inventory.
        private static ItemDrop.ItemData NewItem(string prefab, int n)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = go;
            item.m_stack = n;
            // Clones made fresh from the prefab get the current world level, as newly made items
            // do.
            item.m_worldLevel = Game.m_worldLevel;
            return item;
        }

        // On the owner: takes the rest of the cost from the chests, raises the level,
        // and the change is broadcast.
        private static void LevelUp(VillageBanner b, List<KeyValuePair<string, int>> fromPlayer)
        {
            VillageTier next = VillageTiers.Of(b.Level + 1);
            List<Container> chests = Stations.Chests(b);
            Dictionary<string, int> paid = VillageTiers.Sum(fromPlayer);
            foreach (KeyValuePair<string, int> need in next.Cost)
            {
                // The player's part is subtracted first, so the chests pay only the rest of each
                // item's cost.
                int left = need.Value - (paid.TryGetValue(need.Key, out int p) ? p : 0);
                // Ordinary chests are emptied first; chests carrying an ExpeditionBoard are used
                // only when the others fall short.
                foreach (Container c in System.Linq.Enumerable.OrderBy(chests, x => x.GetComponent<ExpeditionBoard>() != null))
                {
                    if (left <= 0) break;
                    if (Stations.Count(c.GetInventory(), need.Key) <= 0) continue;
                    // The chest is claimed before its items are removed.
                    Stations.ViewOf(c).ClaimOwnership();
                    left -= TenderJob.RemoveExact(c.GetInventory(), need.Key, left);
                }
                if (left > 0)
                    VillagePlugin.Log.LogWarning($"[level] {b.VillageName}: {left} {need.Key} short while paying.");
            }
            if (fromPlayer.Count > 0)
                VillagePlugin.Log.LogInfo(
                    $"[level] {b.VillageName}: from the player's inventory {VillageTiers.Encode(fromPlayer)}.");
            // Raising the stored level is what gives the new tier; a shortfall in the chests is
            // only logged and does not stop it.
            b.Zdo.Set("txcv_level", next.Level);
            VillagePlugin.Log.LogInfo($"[level] {b.VillageName} is now a {next.Name} (level {next.Level}).");
            VillageNet.Notice(
                $"{b.VillageName} is now a {next.Name.ToLowerInvariant()}. Area {b.Radius:0} m, up to {next.MaxVillagers} villagers, wanderers come more often.",
                b.Position);
            VillageSaga.Add(b, "level", $"{b.VillageName} grew into a {next.Name.ToLowerInvariant()}.");
            // The list refresh is asked for at once so clients see the new level, and their Tick
            // can retire their paid parts, without waiting for the next regular update.
            VillageNet.RequestNow();
        }
    }
}
