/*
 * Delivers the loot and kit of a village's expeditions into a chest-like board, and lets the
 * player open expedition planning from it. Each board registers in a static list on Awake. While
 * the local peer owns its network object, it checks every three seconds for deliveries addressed
 * to its position key. It records the ids it has applied on its ZDO and reports each matching
 * delivery back to ExpeditionHome. The prefab is cloned from the wood chest once vanilla prefabs
 * exist. Two Harmony patches on Container add hover text and redirect the alternate use to
 * planning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MELVINEX.Village.Core;
using MELVINEX.Village.Villagers;
using UnityEngine;


namespace MELVINEX.Village.Expeditions
{
    // The chest the expedition goes out from. It is a vanilla container placed in a village, with its own name;
    // what the expedition brings home is put in it.
    public class ExpeditionBoard : MonoBehaviour
    {
        /// <summary>
        /// Name the piece is registered under. DisplayName also replaces the cloned chest's
        /// container name.
        /// </summary>
        public const string PrefabName = "MELVINEX_ExpeditionBoard";
        public const string DisplayName = "Expedition board";
        /// <summary>
        /// Every board whose Awake found a ZDO. OnDestroy removes it again.
        /// </summary>
        public static readonly List<ExpeditionBoard> All = new List<ExpeditionBoard>();

        /// <summary>
        /// ZDO field holding a comma-separated list of delivery ids already put in this chest.
        /// Because it lives on the network object rather than on this instance, the record outlives
        /// the component.
        /// </summary>
        private const string KeyDelivered = "txcv_delivered";

        private ZNetView _nview;
        private Container _container;
        private float _timer;

        public bool IsValid => _nview != null && _nview.IsValid();
        public Container Container => _container;
        public ZNetView NView => _nview;
        /// <summary>
        /// Deliveries are matched to a board by this string, so the board's position identifies it.
        /// Moving the board changes which deliveries it takes.
        /// </summary>
        public string Key => KeyOf(transform.position);
        /// <summary>
        /// Looked up from the position on every access, so a board placed outside any banner's
        /// reach gives null.
        /// </summary>
        public MELVINEX.Village.Village.VillageBanner Village => MELVINEX.Village.Village.VillageBanner.FindAt(transform.position);

        /// <summary>
        /// One decimal and invariant culture, so every peer builds the same text. For example,
        /// (10.26, 3, -4.04) gives "10.3,3.0,-4.0".
        /// </summary>
        public static string KeyOf(Vector3 p)
            => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0},{1:0.0},{2:0.0}", p.x, p.y, p.z);

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _container = GetComponent<Container>();
            // A component without a ZDO, such as on the prefab itself, is left out of All.
            if (_nview == null || _nview.GetZDO() == null) return;
            All.Add(this);
        }

        private void OnDestroy() => All.Remove(this);

        // Put what this board's expedition brought home into the chest. The owner does it, as for everything chest-like.
        private void Update()
        {
            // Only the owner writes to the container and the ZDO, so two peers never deliver the
            // same loot.
            if (!IsValid || !_nview.IsOwner() || _container == null) return;
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            // _timer starts at 0, so the first check runs on the first owned frame and then every
            // three seconds.
            _timer = 3f;

            var village = Village;
            if (village == null || !village.IsValid) return;
            // Empty pieces are filtered out, so a missing or empty field yields an empty set.
            var done = new HashSet<string>((_nview.GetZDO().GetString(KeyDelivered) ?? "").Split(',').Where(x => x.Length > 0));
            foreach (var d in ExpeditionHome.Deliveries(village).Where(x => x.Board == Key))
            {
                if (!done.Contains(d.Id))
                {
                    // A delivery that throws is logged and still marked done below, so it is not
                    // tried again on every pass.
                    try { Apply(d); }
                    catch (Exception ex) { VillagePlugin.Log.LogError($"Expedition delivery {d.Id} failed: {ex}"); }
                    done.Add(d.Id);
                    // The stored list is capped at 30 ids.
                    _nview.GetZDO().Set(KeyDelivered, string.Join(",", done.Reverse().Take(30).Reverse().ToArray()));
                }
                // Reported whether or not it was put in the chest just now.
                ExpeditionHome.ReportDelivered(village, d.Id);
            }
        }

        /// <summary>
        /// Loot items are looked up by prefab name and added in stacks no larger than the item's
        /// max stack size. Whatever the chest cannot take is dropped on the ground. For example,
        /// 120 Wood with a max stack of 50 is tried as 50, 50 and 20.
        /// </summary>
        private void Apply(Delivery d)
        {
            var box = _container.GetInventory();
            int moved = 0, lost = 0;
            foreach (var it in d.Items)
            {
                var prefab = ObjectDB.instance?.GetItemPrefab(it.Key);
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Names the game does not know are skipped with a warning and counted neither as
                // moved nor as lost.
                if (drop == null) { VillagePlugin.Log.LogWarning($"Expedition loot '{it.Key}' is not an item in this game; skipped."); continue; }
                int left = it.Value;
                // The floor of 1 keeps the loop ending even if an item reports a max stack of 0.
                int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                while (left > 0)
                {
                    int n = Mathf.Min(left, max);
                    if (box.CanAddItem(prefab, n) && box.AddItem(prefab, n)) moved += n;
                    else { DropBeside(drop.m_itemData.Clone(), n); lost += n; }
                    left -= n;
                }
            }
            // The kit the expedition carried goes back in too.
            if (!string.IsNullOrEmpty(d.Kit))
            {
                // The kit arrives as a serialized inventory string. It is loaded into a throwaway
                // 8x8 inventory only to read its items.
                var kit = new Inventory("kit", null, 8, 8);
                kit.Load(new ZPackage(d.Kit));
                // Copied with ToList before items are added to the chest or dropped.
                foreach (var item in kit.GetAllItems().ToList())
                {
                    if (box.CanAddItem(item, -1) && box.AddItem(item)) moved += item.m_stack;
                    else { DropBeside(item, item.m_stack); lost += item.m_stack; }
                }
            }
            // Debug-only summary of the counts gathered above.
            VillagePlugin.Debug($"Expedition delivery {d.Id} into the board at {Key}: {moved} items stored, {lost} dropped beside it.");
        }

        private void DropBeside(ItemDrop.ItemData item, int amount)
        {
            // About 1.2 units in front of the board and 0.8 up, with a random offset of up to 0.3
            // so stacks don't land in one point.
            var pos = transform.position + transform.forward * 1.2f + Vector3.up * 0.8f + UnityEngine.Random.insideUnitSphere * 0.3f;
            ItemDrop.DropItem(item, amount, pos, Quaternion.identity);
        }
    }

    internal static class ExpeditionBoardPrefab
    {
        /// <summary>
        /// Must be called before vanilla prefabs become available, or Build never runs.
        /// </summary>
        public static void Hook() => Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Build;

        // A wood chest with its own name and size stands in for the board: it holds items, which is all the board
        // needs in order to work.
        private static void Build()
        {
            // Unsubscribes first so the piece is added only once, even if the event fires again
            // later.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= Build;
            // Without the source prefab there is nothing to clone, so the board is not added.
            if (Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_chest_wood") == null)
            {
                VillagePlugin.Log.LogError("No wood chest prefab; the expedition board is not available.");
                return;
            }
            var cfg = new Jotunn.Configs.PieceConfig
            {
                Name = ExpeditionBoard.DisplayName,
                Description = "Send villagers on expeditions (Shift + E to plan a trip). What they bring back is put "
                    + "in this chest. Give each villager their gear and food by using them.",
                PieceTable = "Hammer",
                Category = "Misc",
                CraftingStation = "piece_workbench"
            };
            // Recover = true gives the materials back when the piece is deconstructed.
            cfg.AddRequirement(new Jotunn.Configs.RequirementConfig { Item = "Wood", Amount = 10, Recover = true });
            cfg.AddRequirement(new Jotunn.Configs.RequirementConfig { Item = "LeatherScraps", Amount = 2, Recover = true });
            cfg.AddRequirement(new Jotunn.Configs.RequirementConfig { Item = "Resin", Amount = 2, Recover = true });

            var piece = new Jotunn.Entities.CustomPiece(ExpeditionBoard.PrefabName, "piece_chest_wood", cfg);
            var go = piece.PiecePrefab;
            var c = go.GetComponent<Container>();
            // Resized to 6 by 4, which gives 24 slots for deliveries.
            if (c != null) { c.m_name = ExpeditionBoard.DisplayName; c.m_width = 6; c.m_height = 4; }
            var p = go.GetComponent<Piece>();
            // Enabled, with the DLC requirement cleared so any player can build it.
            if (p != null) { p.m_enabled = true; p.m_dlc = ""; }
            // Added to the prefab, so every placed copy gets its own ExpeditionBoard.
            go.AddComponent<ExpeditionBoard>();

            Jotunn.Managers.PieceManager.Instance.AddPiece(piece);
            VillagePlugin.Log.LogInfo($"{ExpeditionBoard.DisplayName} added (stand-in look: wood chest, 6x4).");
        }
    }

    // On the chest, which this is: whether it stands in a village, and how many expeditions are out. Added with the
    // postfix rather than replacing the vanilla text.
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class BoardHover
    {
        /// <summary>
        /// Postfix: the vanilla hover text is kept and the board's line is appended.
        /// </summary>
        private static void Postfix(Container __instance, ref string __result)
        {
            var board = __instance.GetComponent<ExpeditionBoard>();
            if (board == null || !board.IsValid) return;
            var village = board.Village;
            // Inside a village, the key hint is localized and the count of trips out follows it.
            string hint = village == null
                ? "\n<color=#ffb060>Not inside a village. Build it within a village's circle.</color>"
                : "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Plan an expedition") + TripsLine(village);
            __result = __result + hint;
        }

        private static string TripsLine(MELVINEX.Village.Village.VillageBanner v)
        {
            var trips = ExpeditionHome.Trips(v);
            // With no trips out, nothing is added.
            if (trips.Count == 0) return "";
            double now = VillageHome.Now, day = VillageHome.DayLength;
            double next = trips.Min(t => t.Until);
            // Days until the earliest return, clamped at 0 for overdue trips. For example, with a
            // day length of 1800 and next − now = 2700, this shows "1.5 days".
            return $"\n{trips.Count} expedition{(trips.Count == 1 ? "" : "s")} out (next back in {Math.Max(0, (next - now) / day):0.0} days)";
        }
    }

    // The alternate use (shift + E) opens expedition planning instead of the chest; the plain use still opens the chest.
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class BoardInteract
    {
        /// <summary>
        /// Returning false skips the vanilla Interact, and __result becomes what the caller sees.
        /// </summary>
        private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Plain use and held use reach the vanilla code, which opens the chest.
            if (!alt || hold) return true;
            var board = __instance.GetComponent<ExpeditionBoard>();
            // Only the local player gets the planning UI. Anyone else falls through to the vanilla
            // chest.
            if (board == null || !board.IsValid || character != Player.m_localPlayer) return true;
            if (board.Village == null)
            {
                character.Message(MessageHud.MessageType.Center, "The expedition board must stand inside a village.");
                __result = true;
                // Handled here so the chest does not open for a board outside a village.
                return false;
            }
            // The village page is tried first. ExpeditionPanel opens only when that call returns
            // false.
            if (!Gui.Pages.Open(board.Village, "expeditions", null))
                ExpeditionPanel.Open(board);
            __result = true;
            return false;
        }
    }
}
