/*
 * Shows one villager's choice sheet at a time, tracked in Current. Open builds the UI once, blocks
 * game input only when no villager was open, and fills the fields. Tick, called each frame, closes
 * the sheet when the body's ZDO is gone or Ui.ShouldClose reports the player out of range, and
 * otherwise refreshes it every half second. The buttons send role, follow, cart and move requests,
 * then call Refresh or Close. The move target is an index into the list of other known villages,
 * and that list is rebuilt on every use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;
using UnityEngine;
using UnityEngine.Events;
using UI = UnityEngine.UI;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// The choice sheet of a villager (Jotunn GUI): job, follow, cart, move, pack.
    /// </summary>
    internal static class VillagerPanel
    {
        /// <summary>
        /// Width and height passed to Ui.Panel.
        /// </summary>
        private const float W = 520f, H = 440f;

        private static GameObject _root;
        private static UI.Text _title, _info, _role, _roleInfo;
        private static GameObject _follow, _cart;
        private static GameObject _moveRow;
        private static UI.Text _moveTo;
        /// <summary>
        /// Index into Others(). That list can change size between uses, so the index is wrapped in
        /// CycleVillage and clamped in Refresh and SendMove.
        /// </summary>
        private static int _moveIndex;
        /// <summary>
        /// Countdown in seconds until the next periodic Refresh.
        /// </summary>
        private static float _refresh;

        public static VillagerBody Current { get; private set; }

        public static void Open(VillagerBody body)
        {
            if (body == null || GUIManager.CustomGUIFront == null) return;
            if (_root == null) Build();
            // Input is blocked only on the switch from no villager to one. Opening another
            // villager while the sheet is up does not block twice, and Close unblocks once.
            if (Current == null) GUIManager.BlockInput(true);
            Current = body;
            _root.SetActive(true);
            Refresh();
        }

        public static void Close()
        {
            if (_root != null) _root.SetActive(false);
            // Input is released only when a villager was open, matching the single block in Open.
            if (Current == null) return;
            Current = null;
            GUIManager.BlockInput(false);
        }

        /// <summary>Refresh and close-distance check.</summary>
        public static void Tick()
        {
            if (Current == null) return;
            // A null Zdo means the body is gone, for example destroyed after a far fall.
            if (_root == null || Current.Zdo == null ||
                Ui.ShouldClose(Current.transform.position, 8f))
            {
                Close();
                return;
            }
            // After each reset to 0.5 the sheet refreshes about twice a second. Buttons also
            // refresh at once.
            _refresh -= Time.deltaTime;
            if (_refresh > 0) return;
            _refresh = 0.5f;
            Refresh();
        }

        /// <summary>
        /// Built on first Open and left hidden. Open and Close only toggle _root from then on.
        /// </summary>
        private static void Build()
        {
            _root = Ui.Panel("TXCV_VillagerPanel", W, H);
            Transform root = _root.transform;
            _title = Ui.Label(root, "", 0, 150, 460, 40, 26,
                Ui.Orange, TextAnchor.MiddleCenter);
            _info = Ui.Label(root, "", 0, 90, 460, 70, 15, Color.white,
                TextAnchor.UpperLeft);
            Ui.Label(root, "Job", -190, 30, 80, 30, 18, Color.white,
                TextAnchor.MiddleLeft);
            Ui.Button(root, "Role <", -100, 30, 44, () => Cycle(-1), "<");
            _role = Ui.Label(root, "", 45, 30, 220, 30, 18,
                Ui.Orange, TextAnchor.MiddleCenter);
            Ui.Button(root, "Role >", 190, 30, 44, () => Cycle(1), ">");
            _roleInfo = Ui.Label(root, "", 0, -40, 460, 70, 14,
                Ui.Soft, TextAnchor.UpperLeft);
            _follow = Ui.Button(root, "Follow", -115, -95, 200, ToggleFollow,
                "Follow me");
            _cart = Ui.Button(root, "Cart", 115, -95, 200, ToggleCart,
                "Take a cart");

            // The "send out" row: only shown when this village knows another.
            _moveRow = new GameObject("TXCV_MoveRow", typeof(RectTransform));
            // The move controls are children of _moveRow, so a single SetActive in Refresh shows
            // or hides the whole row.
            _moveRow.transform.SetParent(root, false);
            Transform mv = _moveRow.transform;
            Ui.Label(mv, "Move to", -190, -140, 90, 30, 16, Color.white,
                TextAnchor.MiddleLeft);
            Ui.Button(mv, "Move <", -110, -140, 44, () => CycleVillage(-1), "<");
            _moveTo = Ui.Label(mv, "", 15, -140, 190, 30, 16,
                Ui.Orange, TextAnchor.MiddleCenter);
            Ui.Button(mv, "Move >", 135, -140, 44, () => CycleVillage(1), ">");
            Ui.Button(mv, "Move send", 205, -140, 80, SendMove, "Send");

            Ui.Button(root, "Open pack", -90, -190, 170, OpenPack, "Open pack");
            Ui.Button(root, "Close villager", 100, -190, 140, Close, "Close");
            _root.SetActive(false);
        }

        private static string Role
        {
            // Falls back to "idle" when there is no body, no ZDO or no stored role.
            get { return Current?.Zdo?.GetString("txcv_role", "idle") ?? "idle"; }
        }

        private static void Cycle(int step)
        {
            if (Current == null) return;
            // Without the village banner loaded, the role cannot be sent and nothing changes.
            VillageBanner village = VillageBanner.ById(Current.VillageId);
            if (village == null) return;
            string role = Roles.Next(Role, step);
            // The new role goes to the banner RPC keyed by villager id, and ShowRole applies it to
            // the body right away.
            village.InvokeBannerRpc("TXCV_Role",
                Current.VillagerId, role);
            Current.ShowRole(role);
            Refresh();
        }

        private static void ToggleFollow()
        {
            VillagerBody body = Current;
            Player p = Player.m_localPlayer;
            if (body == null || p == null) return;
            // Any current follow target means "go home" (0); otherwise the local player becomes
            // the target. Going home also drops the cart wish first.
            long to = body.FollowId != 0 ? 0 : p.GetPlayerID();
            if (to == 0) body.RequestWantCart(false);
            body.RequestFollow(to);
            p.Message(MessageHud.MessageType.Center, to != 0
                ? body.VillagerName + " follows you."
                : body.VillagerName + " goes back home.");
            // The id travels as an invariant-culture number string.
            VillagerRemote.Send(body.VillageId, body.VillagerId, "follow",
                to.ToString(CultureInfo.InvariantCulture), body.transform.position);
            Refresh();
        }

        private static void ToggleCart()
        {
            VillagerBody body = Current;
            // These are the same conditions under which Refresh shows the cart button.
            if (body == null || !body.Following || body.IsSoldier) return;
            bool want = !body.Helper.WantCart;
            body.RequestWantCart(want);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, want
                ? body.VillagerName + " takes the nearest free cart."
                : body.VillagerName + " leaves the cart.");
            Refresh();
        }

        /// <summary>The villages a villager can be sent to.</summary>
        private static List<VillageInfo> Others()
        {
            // With no Current the filter rejects every entry, so the list is empty.
            return VillageNet.Known.FindAll(k => Current != null && k.Id != Current.VillageId);
        }

        private static void CycleVillage(int step)
        {
            List<VillageInfo> others = Others();
            if (others.Count == 0) return;
            // Wraps in both directions. Index 0, step -1, 3 villages: (-1 % 3 + 3) % 3 = 2.
            _moveIndex = ((_moveIndex + step) % others.Count + others.Count) % others.Count;
            Refresh();
        }

        private static void SendMove()
        {
            VillagerBody body = Current;
            List<VillageInfo> o = Others();
            if (body == null || o.Count == 0) return;
            // Clamped because the list may have shrunk since the last refresh.
            VillageInfo to = o[Mathf.Clamp(_moveIndex, 0, o.Count - 1)];
            VillagerRemote.Send(body.VillageId, body.VillagerId, "move",
                to.Id, body.transform.position);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                body.VillagerName + " sets off for " + to.Name + ".");
            Close();
        }

        private static void OpenPack()
        {
            // The body is kept before Close clears Current, then its Interact opens the pack for
            // the local player.
            VillagerBody body = Current;
            Close();
            if (body != null && Player.m_localPlayer != null) body.Interact(Player.m_localPlayer,
                false, false);
        }

        private static void Refresh()
        {
            // A body sent home from afar is gone at once (its ZDO with it); Tick then closes the panel.
            if (Current == null || Current.Zdo == null) return;
            _title.text = Current.VillagerName;
            string traits = Current.Zdo.GetString("txcv_traits", "");
            Humanoid h = Current.Humanoid;
            // Lines in order: traits if any, health and max rounded up with the meal state (Fair
            // when there is no meal), pack summary, skills or "none yet", and home comfort.
            _info.text = (traits.Length > 0 ? traits + "\n" : "")
                + (h != null ? string.Format("Health {0}/{1} · {2}\n",
                    Mathf.CeilToInt(h.GetHealth()), Mathf.CeilToInt(h.GetMaxHealth()),
                    Food.MealTask.Describe(Current.Meal != null
                        ? Current.Meal.Level : FedLevel.Fair)) : "")
                + "In the pack, " + Current.PackSummary()
                + string.Format("\nSkills {0} · home comfort {1}",
                    Core.SkillRules.Describe(Current.Skills, VillagerBody.SkillName)
                        is string s && s.Length > 0 ? s : "none yet",
                    Current.Comfort);
            // For a soldier in the soldier role the label and text come from the shown soldier
            // role. Its description's first letter is lowercased so it reads on inside one
            // sentence.
            _role.text = Current.IsSoldier && Role == "soldier"
                ? Current.RoleLabel : Roles.Name(Role);
            _roleInfo.text = (Current.IsSoldier && Role == "soldier"
                ? Roles.Describe(Role) + " As " +
                    SoldierRules.Name(Current.ShownRole).ToLowerInvariant() + ", " +
                    char.ToLowerInvariant(SoldierRules.Describe(Current.ShownRole)[0]) +
                    SoldierRules.Describe(Current.ShownRole).Substring(1)
                    + ". (The role comes from the pack. Healing staff, shield, bow/crossbow/attack staff.)"
                : Roles.Describe(Role));
            _follow.SetActive(true);
            _cart.SetActive(Current.Following && !Current.IsSoldier);
            Ui.SetText(_cart, Current.Helper.WantCart ? "Leave the cart" : "Take a cart");
            List<VillageInfo> others = Others();
            // The row shows only when another village is known and the villager is not following.
            _moveRow.SetActive(others.Count > 0 && !Current.Following);
            if (others.Count > 0)
            {
                _moveIndex = Mathf.Clamp(_moveIndex, 0, others.Count - 1);
                VillageInfo t = others[_moveIndex];
                VillageBanner home = VillageBanner.ById(Current.VillageId);
                // Straight XZ distance in metres divided by 1000, so 2500 shows as "2.5 km".
                // Without a loaded home banner the name shows alone.
                float km = home != null
                    ? VillageRules.DistanceXZ(home.Position.x, home.Position.z, t.Pos.x, t.Pos.z) / 1000f
                    : 0f;
                _moveTo.text = home != null
                    ? string.Format("{0} ({1:0.0} km)", t.Name, km) : t.Name;
            }
            Ui.SetText(_follow, Current.FollowId != 0 ? "Go home" : "Follow me");
        }
    }
}
