using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// A chest the owner marks as the armory. Villagers put the weapons,
    /// shields and tools they carry into it rather than onto the ground at
    /// the banner, and take one back when they need it again.
    ///
    /// The mark is a flag on the chest's ZDO, so every client sees it.
    /// </summary>
    internal static class Armory
    {
        public const string KeyArmory = "txcv_armory";

        /// <summary>The ItemData types that are kit rather than supplies.</summary>
        public static bool IsGear(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // A cultivator is a tool with a piece table behind it, and it is kit
                    return item.m_shared.m_buildPieces == null || Farming.Crops.IsCultivator(item);
                case ItemDrop.ItemData.ItemType.Ammo:
                    // Arrows and bolts are kit. Fishing bait is supplies,
                    // so it stays in the pantry.
                    return item.m_shared.m_ammoType != "$item_fishingbait"
                        && !(item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith("FishingBait"));
                default: return false;
            }
        }

        // The dropped item's ItemData is what decides this. One prefab lookup for
        // all of the same thing is plenty.
        private static readonly Dictionary<string, bool> GearCache = new Dictionary<string, bool>();

        /// <summary>
        /// Whether a definition is kit, decided from the item prefab of that
        /// name and remembered.
        /// </summary>
        public static bool IsGear(string prefab)
        {
            // Looked up once per prefab name and remembered, including false for a name with no
            // item prefab.
            return GearCache.TryGetValue(prefab, out var gear) ? gear : GearCache[prefab] = IsGearNow(prefab);
        }

        private static bool IsGearNow(string prefab)
        {
            // Before ObjectDB exists every name reads as not gear, and that answer is cached too.
            var drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            if (drop == null) return false;
            var item = drop.m_itemData;
            // Sets the drop prefab so the fishing bait name check in IsGear can see it.
            if (item.m_dropPrefab == null) item.m_dropPrefab = drop.gameObject;
            return IsGear(item);
        }

        public static bool Is(Container c)
        {
            var view = Jobs.Stations.ViewOf(c);
            // Only the ZDO flag counts, so every client agrees on which chests are the armory.
            return view != null && view.IsValid() && view.GetZDO().GetBool(KeyArmory);
        }

        /// <summary>Anyone may mark a chest that belongs to the village: not a pantry,
        /// not one in a vehicle or a board, and not outside a banner's circle.
        ///
        /// A vehicle is refused even when its chest sits inside a circle.</summary>
        public static bool CanBe(Container c)
            =>  c != null
            &&  c.GetComponent<Piece>() != null                       // placed, so it has a sign to rest on
            &&  c.GetComponent<Food.Pantry>() == null
            &&  c.GetComponent<Expeditions.ExpeditionBoard>() == null
            &&  c.GetComponentInParent<Vagon>() == null
            &&  c.GetComponentInParent<Ship>() == null
            &&  Village.VillageBanner.FindAt(c.transform.position) != null;

        public static void Toggle(Container c)
        {
            var view = Jobs.Stations.ViewOf(c);
            if (view == null || !view.IsValid()) return;
            // The ZDO is written to, so this client takes ownership first.
            if (!view.IsOwner()) view.ClaimOwnership();

            // Each use flips the flag.
            bool now = !view.GetZDO().GetBool(KeyArmory);
            view.GetZDO().Set(KeyArmory, now);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                now ? "Armory. Villagers take their gear and tools from here." : "No longer the armory.");
            VillagePlugin.Log.LogInfo($"[armory] chest at {c.transform.position} {(now ? "marked" : "unmarked")}.");
        }

        // ------------------------------------------------------------------ Use it

        /// <summary>
        /// AltPlace + Use on the chest marks or unmarks it.
        /// </summary>
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        private static class Hover
        {
            private static void Postfix(Container __instance, ref string __result)
            {
                // The extra hover line only appears on chests that may be marked.
                if (!CanBe(__instance)) return;
                bool on = Is(__instance);
                __result += Localization.instance.Localize(
                    (on ? "\n<color=#e8a33d>Armory</color> for the villagers' gear and tools" : "")
                    + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] "
                    + (on ? "No longer the armory" : "Make it the armory"));
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        private static class Use
        {
            private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                // Only the local player's alt use without holding is taken over; every other
                // interaction opens the chest as usual.
                if (!alt || hold || character != Player.m_localPlayer || !CanBe(__instance)) return true;
                Toggle(__instance);
                __result = true;
                // Returning false skips opening the chest; the true result tells the game the use
                // was handled.
                return false;
            }
        }
    }
}
