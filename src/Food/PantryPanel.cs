/*
 * A static in-game panel where the player manages one pantry. It sets which foods villagers may
 * eat, keeps ordered lists of cook and alchemist orders, and sets the fisher's mode and stock
 * target. Open builds the widgets once, blocks game input and binds the panel to a pantry. Tick
 * closes the panel or redraws it on a half-second countdown. Button handlers never change the
 * pantry's state directly: they call its Request methods and cut the countdown to 0.3 seconds, so
 * the next Refresh shows the host's answer. Refresh draws everything from Current and the shared
 * static picks (tab, dish, mode, count, food, fish target).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using TMPro;
using MELVINEX.Village.Core;
using MELVINEX.Village.Fishing;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Villagers;
using UnityEngine;
using UnityEngine.UI;

namespace MELVINEX.Village.Food
{
    // The cook's pantry, kitchen and orders; alchemist's orders; and the fisher's catch.
    internal static class PantryPanel
    {
        /// <summary>
        /// Width and height handed to Village.Ui.Panel. Build places every widget relative to the
        /// panel's centre, so the layout numbers assume this size.
        /// </summary>
        private const float W = 620f;
        private const float H = 760f;
        /// <summary>
        /// Number of order rows drawn; orders past the sixth on a tab get no row. The per-row
        /// arrays below are sized by it.
        /// </summary>
        private const int Lines = 6;
        /// <summary>
        /// The pantry shown; null means the panel is closed. Open and Close change it together with
        /// the input block.
        /// </summary>
        public static Pantry Current { get; private set; }
        private static GameObject _root;
        private static Text _title;
        private static Text _allowed, _food, _item, _target, _status, _who, _noCook;
        private static GameObject _toggle, _keep, _make, _add;
        /// <summary>
        /// Seconds until the next periodic Refresh. Handlers set it to 0.3 so a requested change
        /// shows sooner than the usual 0.5.
        /// </summary>
        private static float _refresh;
        // The tab: cook, alchemist, fisher.
        private static int _tabN;
        private static GameObject _ordersGroup, _fishGroup;
        private static Text _fishN, _fishInfo;
        private static GameObject _fOff, _fKeep, _fAlways;
        /// <summary>
        /// The draft order the Add button sends: its mode and its count. AddN clamps the count to
        /// 1..9999. SwitchTab resets the mode to Keep but keeps the count.
        /// </summary>
        private static OrderMode _mode = OrderMode.Keep;
        private static int _n = 20;
        // Which food the food picker shows.
        private static string _foodPick = "";
        private static Text _ordersTitle, _addTitle;
        private static GameObject _tab;
        /// <summary>
        /// Parallel per-row arrays. _lineItem holds the Output of the order drawn in that row, or
        /// null for an empty row, so Up, Down and Remove know which order to act on.
        /// </summary>
        private static readonly Text[] _lineText = new Text[Lines];
        private static readonly GameObject[] _lineRemove = new GameObject[Lines];
        private static readonly GameObject[] _lineUp = new GameObject[Lines];
        private static readonly GameObject[] _lineDown = new GameObject[Lines];
        private static readonly string[] _lineItem = new string[Lines];
        /// <summary>
        /// The item in the Add picker. It is empty on the fisher tab or when the player knows no
        /// choice.
        /// </summary>
        private static string _dish = "";
        // The fisher's keep target.
        private static int _fishKeepN = 20;

        /// <summary>
        /// _tabN is 0 for the cook, 1 for the alchemist and 2 for the fisher; every tab-dependent
        /// list and label reads these two flags.
        /// </summary>
        private static bool _alch => _tabN == 1;
        private static bool _fish => _tabN == 2;

        public static void Open(Pantry p)
        {
            // Opening without a pantry or before the GUI front exists does nothing.
            if (p == null || GUIManager.CustomGUIFront == null) return;
            if (_root == null) Build();
            // Input is blocked only when going from closed to open, so switching pantries while
            // open doesn't block twice, and the single unblock in Close balances it.
            if (Current == null) GUIManager.BlockInput(true);
            // Picks reset only for a different pantry; reopening the same one keeps its tab, dish
            // and fish target.
            if (Current != p)
            {
                _foodPick = FoodChoices(p).FirstOrDefault() ?? "";
                _tabN = 0; // the cook's tab
                _fishKeepN = p.FishKeep;
                // Computed after _tabN is set to 0, so OrderChoices yields the cook's list.
                _dish = OrderChoices.FirstOrDefault() ?? "";
            }
            Current = p;
            _root.SetActive(true);
            Refresh();
        }

        public static void Close()
        {
            // Hides the root even if no pantry is bound. Input is only unblocked when one was.
            if (_root != null) _root.SetActive(false);
            if (Current == null) return;
            Current = null;
            GUIManager.BlockInput(false);
        }

        // Closes the panel when the pantry is gone or out of reach; refreshes every half second.
        public static void Tick()
        {
            if (Current == null) return;
            // Closes when the panel was never built, when the pantry is no longer valid, or when
            // Village.Ui.ShouldClose says so for the pantry's position.
            if (_root == null || !Current.IsValid || Village.Ui.ShouldClose(Current.Position, 8f))
            {
                Close();
                return;
            }
            // Counts down by frame time and redraws at most about twice a second between requests.
            _refresh -= Time.deltaTime;
            if (_refresh <= 0f)
            {
                _refresh = 0.5f;
                Refresh();
            }
        }

        // Foods in the pantry, then every other food not yet among them.
        private static List<string> FoodChoices(Pantry p)
        {
            // Food prefabs in the pantry, deduplicated, in inventory order. It is empty when the
            // pantry has no container.
            var inside = p.Container != null
                ? p.Container.GetInventory().GetAllItems()
                    .Where(Foods.IsFood).Select(Stations.PrefabOf).Distinct().ToList()
                : new List<string>();
            // If the pantry holds B and A and Foods.All is A, B, C, the result is B, A, C: foods
            // on hand first, then the rest once each.
            return inside.Concat(Foods.All.Where(f => !inside.Contains(f))).ToList();
        }

        // What the cooking tab's Item list offers: the kitchen's outputs (meads for an alchemist),
        // but only the ones the current player knows. Other foods are appended for the cook.
        private static List<string> OrderChoices =>
            (_alch
                ? Cooking.Outputs.Where(Cooking.ForAlchemist)
                : Cooking.Outputs.Where(o => !Cooking.ForAlchemist(o))
                    .Concat(Foods.All.Where(f => !Cooking.Outputs.Contains(f))))
            .Where(Known).ToList();

        /// <summary>
        /// OrderChoices reads _alch from _tabN. This swaps the tab in, takes the list for the
        /// requested kitchen, and puts the tab back, so the panel's own tab is unchanged.
        /// </summary>
        internal static List<string> Choices(bool alch)
        {
            var was = _tabN;
            _tabN = alch ? 1 : 0;
            var list = OrderChoices;
            _tabN = was;
            return list;
        }

        // The display name of a prefab (the game's item name, or null).
        private static string SharedName(string prefab)
        {
            // Null when ObjectDB is not ready, the prefab is unknown, or it has no ItemDrop.
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var it = go != null ? go.GetComponent<ItemDrop>() : null;
            return it != null ? it.m_itemData.m_shared.m_name : null;
        }

        // What the current player knows: a valuable output needs the recipe for that dish (by
        // station, and the input's material where it's cooked); a plain ingredient shows once its
        // material is known.
        private static bool Known(string prefab)
        {
            var player = Player.m_localPlayer;
            // With no local player, everything counts as known and no choice is hidden.
            if (player == null) return true;
            // Only final recipes for this prefab count; intermediate steps don't make an output
            // visible.
            var recs = Cooking.All.Where(d => d.Output == prefab && !d.Intermediate).ToList();
            if (recs.Count == 0)
            {
                // Not produced by any final recipe, so it is a plain ingredient, shown once its
                // item name is a known material.
                var name = SharedName(prefab);
                return name != null && player.IsKnownMaterial(name);
            }
            foreach (var d in recs)
            {
                // A cauldron dish is keyed by its output's item name, every other kind by its
                // first input's item name.
                var key = d.Kind == CookKind.Cauldron ? SharedName(d.Output) : SharedName(d.Inputs[0].Key);
                // A recipe whose key has no item name can't make the prefab known; the next recipe
                // is tried.
                if (key == null) continue;
                // A cauldron dish and an oven dish go by the known material; the others need the
                // named recipe.
                if (d.Kind == CookKind.Cauldron || d.Kind == CookKind.Oven ? player.IsKnownMaterial(key) : player.IsRecipeKnown(key)) return true;
            }
            // No recipe for this prefab is known, so OrderChoices leaves it out.
            return false;
        }

        // The orders for the kitchen this tab is on (a villager uses the right maker for each).
        private static List<StationOrder> TabOrders => Current == null
            ? new List<StationOrder>()
            : Current.Orders.Where(o => Cooking.ForAlchemist(o.Output) == _alch).ToList();

        // Cook, alchemist, fisher.
        private static void SwitchTab()
        {
            // Cycles cook, alchemist, fisher, then back to cook.
            _tabN = (_tabN + 1) % 3;
            // The fisher tab has no add picker, so the dish is cleared. Other tabs start on their
            // first known choice, and the draft mode returns to Keep.
            _dish = _fish ? "" : (OrderChoices.FirstOrDefault() ?? "");
            _mode = OrderMode.Keep;
            Refresh();
        }

        private static bool IsDish(string prefab) => Cooking.Outputs.Contains(prefab);

        // An empty anchored child to group a tab's controls, toggled as a unit.
        private static GameObject Group(Transform parent, string name)
        {
            // Zero-sized and centred, so children keep the same centre-relative coordinates they
            // would have on the root. SetActive on the group shows or hides them all.
            var g = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)g.transform;
            rt.SetParent(parent, false);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
            return g;
        }

        private static void SetFish(FishMode m)
        {
            // The current fish target goes along with every mode, not only Keep.
            Current?.RequestFish(m, _fishKeepN);
            _refresh = 0.3f;
        }

        private static void FishN(int d)
        {
            // From 5, a -10 press gives 1, not -5; from 9995, +10 gives 9999.
            _fishKeepN = Mathf.Clamp(_fishKeepN + d, 1, 9999);
            // The new target is sent at once only while the fisher is in Keep mode; otherwise it
            // waits for the next SetFish.
            if (Current != null && Current.FishMode == FishMode.Keep)
                Current.RequestFish(FishMode.Keep, _fishKeepN);
            Refresh();
        }

        private static void Build()
        {
            _root = Village.Ui.Panel("TXCV_PantryPanel", W, H);
            var t = _root.transform;
            _title = Village.Ui.Label(t, "", 0, 352f, 560f, 36f, 26, Village.Ui.Orange, TextAnchor.MiddleCenter);
            _noCook = Village.Ui.Label(t, "", 0, 326f, 560f, 22f, 15, Village.Ui.Orange, TextAnchor.MiddleCenter);

            // Foods villagers may eat.
            Village.Ui.Label(t, "Foods villagers may eat", 0, 305f, 560f, 26f, 18, Village.Ui.Orange);
            // Lists every allowed food with its value and the count in the pantry; Refresh fills
            // it.
            _allowed = Village.Ui.Label(t, "", 0, 255f, 560f, 70f, 14, Color.white, TextAnchor.UpperLeft);
            Village.Ui.Button(t, "Food <", -250f, 205f, 44f, () => CycleFood(-1), "<");
            _food = Village.Ui.Label(t, "", -105f, 205f, 240f, 30f, 16, Village.Ui.Orange, TextAnchor.MiddleCenter);
            Village.Ui.Button(t, "Food >", 40f, 205f, 44f, () => CycleFood(1), ">");
            _toggle = Village.Ui.Button(t, "Food allow", 180f, 205f, 190f, ToggleFood, "Allow");

            // Cook's orders, and the fisher's instead what his village has of fish.
            _ordersTitle = Village.Ui.Label(t, "Cook's orders (top first)", 0f, 160f, 560f, 26f, 18, Village.Ui.Orange);
            // Its caption names the next tab; Refresh rewrites it on each switch.
            _tab = Village.Ui.Button(t, "Tab", 215f, 160f, 150f, () => SwitchTab(), "Alchemist >");
            // Order and fish widgets live in their own groups so Refresh can swap them by tab. The
            // food widgets above stay on the root and show on every tab.
            _ordersGroup = Group(t, "TXCV_OrdersGroup");
            _fishGroup = Group(t, "TXCV_FishGroup");
            var f = _fishGroup.transform;
            Village.Ui.Label(f, "What the fisher does", 0f, 127f, 560f, 26f, 16, Color.white);
            _fOff = Village.Ui.Button(f, "Fish off", -190f, 90f, 150f, () => SetFish(FishMode.Off), "Not fishing");
            _fKeep = Village.Ui.Button(f, "Fish keep", -20f, 90f, 180f, () => SetFish(FishMode.Keep), "Keep fish in stock");
            _fAlways = Village.Ui.Button(f, "Fish always", 170f, 90f, 180f, () => SetFish(FishMode.Always), "Always fish");
            // How many to keep in the village chests. Four numbers, like the orders below.
            Village.Ui.Label(f, "Keep", -225f, 48f, 120f, 30f, 17, Color.white);
            Village.Ui.Button(f, "Fish -10", -125f, 48f, 54f, () => FishN(-10), "-10");
            Village.Ui.Button(f, "Fish -1", -70f, 48f, 44f, () => FishN(-1), "-1");
            _fishN = Village.Ui.Label(f, "", -5f, 48f, 80f, 30f, 19, Village.Ui.Orange, TextAnchor.MiddleCenter);
            Village.Ui.Button(f, "Fish +1", 60f, 48f, 44f, () => FishN(1), "+1");
            Village.Ui.Button(f, "Fish +10", 115f, 48f, 54f, () => FishN(10), "+10");
            Village.Ui.Label(f, "fish in the village chests", 250f, 48f, 220f, 30f, 14, Color.white);
            _fishInfo = Village.Ui.Label(f, "", 0f, -10f, 560f, 70f, 14, Color.white, TextAnchor.UpperLeft);
            // Order rows and the add controls go into the orders group.
            t = _ordersGroup.transform;
            for (int i = 0; i < Lines; i++)
            {
                // A for loop shares one variable across iterations, so each lambda needs its own
                // copy of the row index.
                int idx = i;
                // Rows sit 32 units apart from y 127 down; row six lands at -33, above the add
                // block at -80.
                float y = 127f - i * 32f;
                _lineText[i] = Village.Ui.Label(t, "", -90f, y, 400f, 30f, 15, Color.white);
                _lineUp[i] = Village.Ui.Button(t, $"Up {i + 1}", 142f, y, 40f, () => MoveLine(idx, -1), "^");
                _lineDown[i] = Village.Ui.Button(t, $"Down {i + 1}", 186f, y, 40f, () => MoveLine(idx, 1), "v");
                _lineRemove[i] = Village.Ui.Button(t, $"Remove {i + 1}", 258f, y, 96f, () => Remove(idx), "Remove");
            }

            // Add an order.
            float ay = -80f;
            _addTitle = Village.Ui.Label(t, "Add a dish", 0f, ay, 560f, 26f, 18, Village.Ui.Orange);
            Village.Ui.Button(t, "Item <", -250f, ay - 40f, 44f, () => CycleDish(-1), "<");
            _item = Village.Ui.Label(t, "", -120f, ay - 40f, 210f, 30f, 16, Village.Ui.Orange, TextAnchor.MiddleCenter);
            Village.Ui.Button(t, "Item >", 10f, ay - 40f, 44f, () => CycleDish(1), ">");
            _keep = Village.Ui.Button(t, "Order keep", 115f, ay - 40f, 150f, () => { _mode = OrderMode.Keep; Refresh(); }, "Keep in stock");
            _make = Village.Ui.Button(t, "Order make", 240f, ay - 40f, 90f, () => { _mode = OrderMode.Make; Refresh(); }, "Make");

            Village.Ui.Label(t, "How many", -225f, ay - 82f, 120f, 30f, 17, Color.white);
            Village.Ui.Button(t, "N -10", -125f, ay - 82f, 54f, () => AddN(-10), "-10");
            Village.Ui.Button(t, "N -1", -70f, ay - 82f, 44f, () => AddN(-1), "-1");
            _target = Village.Ui.Label(t, "", -5f, ay - 82f, 80f, 30f, 19, Village.Ui.Orange, TextAnchor.MiddleCenter);
            Village.Ui.Button(t, "N +1", 60f, ay - 82f, 44f, () => AddN(1), "+1");
            Village.Ui.Button(t, "N +10", 115f, ay - 82f, 54f, () => AddN(10), "+10");
            _add = Village.Ui.Button(t, "Add order", 235f, ay - 82f, 120f, AddOrder, "Add");

            // Status and worker labels go back on the root, so each tab's Refresh can fill them.
            t = _root.transform;
            _status = Village.Ui.Label(t, "", 0, ay - 135f, 560f, 50f, 14, Color.white, TextAnchor.UpperLeft);
            _who = Village.Ui.Label(t, "", 0, ay - 190f, 560f, 50f, 14, Village.Ui.Soft, TextAnchor.UpperLeft);
            Village.Ui.Button(t, "Village", -90f, -345f, 160f, BackToVillage, "< Village");
            Village.Ui.Button(t, "Close", 90f, -345f, 140f, Close, "Close");
            // Stays hidden until Open shows it.
            _root.SetActive(false);
        }

        private static void CycleFood(int step)
        {
            var foods = FoodChoices(Current);
            if (foods.Count == 0) return;
            // An unknown or empty pick has index -1, so cycling starts from the first food.
            int i = Mathf.Max(0, foods.IndexOf(_foodPick));
            // Wraps in both directions: with 5 foods at index 0 and step -1, (-1 % 5 + 5) % 5 = 4,
            // the last food.
            _foodPick = foods[((i + step) % foods.Count + foods.Count) % foods.Count];
            Refresh();
        }

        private static void ToggleFood()
        {
            if (Current == null || string.IsNullOrEmpty(_foodPick)) return;
            // Asks to allow the pick if it isn't allowed, and to disallow it if it is. The list
            // changes only when the host answers, so the local state is untouched.
            Current.RequestFood(_foodPick, !Current.Allowed.Contains(_foodPick));
            _refresh = 0.3f; // the host answers in a few moments
        }

        private static void BackToVillage()
        {
            // The village is read before Close clears Current.
            var v = Current != null ? Current.Village : null;
            Close();
            if (v != null) Village.VillagePanel.Open(v);
        }

        // What the kitchen may cook (OrderChoices) forward or back, from the order shown.
        private static void CycleDish(int step)
        {
            var items = OrderChoices;
            if (items.Count == 0) return;
            // As with foods, a dish missing from the list starts the cycle at index 0.
            int i = Mathf.Max(0, items.IndexOf(_dish));
            _dish = items[((i + step) % items.Count + items.Count) % items.Count];
            var existing = Current.Orders.FirstOrDefault(o => o.Output == _dish);
            // Choosing an item that already has an order loads its mode and target, so Add, shown
            // as Change, edits it instead of starting fresh.
            if (existing != null) { _mode = existing.Mode; _n = existing.Target; }
            // An item that is not a cooking output can only be kept in stock, never made.
            if (!IsDish(_dish)) _mode = OrderMode.Keep; // ingredients are kept, not cooked
            Refresh();
        }

        private static void AddN(int d)
        {
            _n = Mathf.Clamp(_n + d, 1, 9999);
            Refresh();
        }

        private static void AddOrder()
        {
            if (Current == null || string.IsNullOrEmpty(_dish)) return;
            // Sends the draft as it stands; Refresh shows Change instead of Add when this item
            // already has an order on the tab.
            Current.RequestOrder(_mode, _n, _dish);
            _refresh = 0.3f;
        }

        // Move a line up (-1) or down (+1) within the list this tab shows.
        private static void MoveLine(int i, int dir)
        {
            // An empty row has no item, so its buttons do nothing.
            if (Current == null || _lineItem[i] == null) return;
            var shown = TabOrders;
            var all = Current.Orders;
            int j = i + dir;
            // Moving the top row up or the bottom row down is ignored; Refresh also hides those
            // arrows.
            if (j < 0 || j >= shown.Count) return;
            // Positions are looked up in the full list, which mixes cook and alchemist orders,
            // because RequestMove shifts by one place in that list.
            int from = all.FindIndex(o => o.Output == _lineItem[i]);
            int to = all.FindIndex(o => o.Output == shown[j].Output);
            // With all = A(cook), M(alch), B(cook), the cook tab shows A, B. Moving B up gives
            // from = 2 and to = 0, so two single steps pass the hidden M and put B above A.
            for (int k = 0; k < Mathf.Abs(to - from); k++)
                Current.RequestMove(_lineItem[i], dir);
            _refresh = 0.3f;
        }

        private static void Remove(int i)
        {
            if (Current == null || _lineItem[i] == null) return;
            // An order is removed by requesting it with mode Off and target 0.
            Current.RequestOrder(OrderMode.Off, 0, _lineItem[i]);
            _refresh = 0.3f;
        }

        private static string FoodLabel(string prefab)
        {
            // A prefab with no food data is shown by its raw prefab name; a food shows its item
            // name and food value.
            var d = Foods.DataOf(prefab);
            return d == null ? prefab : $"{Stations.ItemName(prefab)} ({Foods.Value(d)})";
        }

        // The fisher's page: want, what there is for him, who is doing the job.
        private static void RefreshFish(Village.VillageBanner v, List<VillagerRecord> people)
        {
            // Fishers come from the saved records of living villagers with the fisher role.
            var fishers = people.Where(p => p.Role == "fisher").Select(p => p.Name).ToList();
            // Replaces the cook or alchemist warning Refresh wrote just before.
            _noCook.text = fishers.Count > 0 ? "" : "No fisher in this village. Give a villager the Fisher job.";
            var m = Current.FishMode;
            Village.Ui.SetText(_fOff, m == FishMode.Off ? "<color=#9fdf7f>[Not fishing]</color>" : "Not fishing");
            Village.Ui.SetText(_fKeep, m == FishMode.Keep ? "<color=#9fdf7f>[Keep fish in stock]</color>" : "Keep fish in stock");
            Village.Ui.SetText(_fAlways, m == FishMode.Always ? "<color=#9fdf7f>[Always fish]</color>" : "Always fish");
            _fishN.text = _fishKeepN.ToString();

            // With no village there are no chests, so the stock and bait both read as zero or
            // none.
            var chests = v != null ? Stations.Chests(v) : new List<Container>();
            // The fish to eat and to sell (the same list the catch room buys at), and the bait.
            int stock = FisherJob.FishItems.Sum(f => Stations.CountInChests(chests, f));
            // Bait is any chest item whose prefab starts with FishingBait, summed by stack per
            // bait kind, e.g. "12 <bait name>".
            var baitLine = chests.SelectMany(c => c.GetInventory().GetAllItems())
                .Where(i => Stations.PrefabOf(i).StartsWith("FishingBait"))
                .GroupBy(Stations.PrefabOf)
                .Select(g => $"{g.Sum(i => i.m_stack)} {Stations.ItemName(g.Key)}")
                .ToList();
            // Live bodies in the world, unlike the saved records above, so the status lines show
            // only fishers currently present.
            var men = VillagerBody.All.Where(b => b != null && v != null && b.VillageId == v.Id && b.Role == "fisher").ToList();
            _fishInfo.text =
                $"Fish in the village chests {stock}. Bait in the chests {(baitLine.Count > 0 ? string.Join(", ", baitLine.ToArray()) : "none")}.\n"
                + string.Join("\n", men.Select(b => $"{b.VillagerName} · {(b.Job != null ? b.Job.Status : "")}").ToArray());
            _status.text =
                "The fisher fishes from the shore near the village where fish that take his bait swim (each cast uses a bait, as for a player) and moves on when nothing bites. Fish go into the village chests.";
            _who.text = fishers.Count > 0 ? "Fishers are " + string.Join(", ", fishers.ToArray()) + ". They need a fishing rod in their pack." : "";
        }

        private static void Refresh()
        {
            if (Current == null) return;
            var v = Current.Village;
            _title.text = "Food & cook" + (v != null ? " · " + v.VillageName : "");
            // The living villagers of this village.
            var people = v != null ? VillageHome.Load(v).Where(p => p.IsAlive).ToList() : new List<VillagerRecord>();
            var cooks = people.Where(p => p.Role == "cook").Select(p => p.Name).ToList();
            var alchs = people.Where(p => p.Role == "alchemist").Select(p => p.Name).ToList();
            _noCook.text = _alch
                ? (alchs.Count > 0 ? "" : "No alchemist in this village. These orders wait until a villager has the Alchemist job (Shift + E on them).")
                : (cooks.Count > 0 ? "" : "No cook in this village. Orders wait until a villager has the Cook job (Shift + E on them).");
            _ordersTitle.text = _fish ? "Fisher" : _alch ? "Alchemist's orders (top first)" : "Cook's orders (top first)";
            Village.Ui.SetText(_tab, _fish ? "< Cook" : _alch ? "Fisher >" : "Alchemist >");
            _ordersGroup.SetActive(!_fish);
            _fishGroup.SetActive(_fish);
            _addTitle.text = _alch ? "Add a mead" : "Add a dish";
            // Null when the pantry has no container; pantry counts then show 0.
            var inv = Current.Container?.GetInventory();
            var list = Current.Allowed;
            // An empty allowed list gets a warning instead of a list, since villagers eat only
            // allowed foods.
            _allowed.text = list.Count == 0
                ? "<color=#ffb060>None yet. Villagers won't eat until you allow some foods. Pick a food below and press Allow.</color>"
                : string.Join(", ", list.Select(a => $"{FoodLabel(a)} <color=#b0b0b0>×{(inv != null ? Stations.Count(inv, a) : 0)}</color>").ToArray());
            _food.text = string.IsNullOrEmpty(_foodPick) ? "(no foods)" : FoodLabel(_foodPick);
            // The toggle's caption shows what pressing it would do to the picked food.
            Village.Ui.SetText(_toggle, list.Contains(_foodPick) ? "<color=#ff9060>Don't allow</color>" : "Allow");
            // The food widgets sit on the root and are shown on every tab, so they are drawn
            // above; the fisher page fills its own labels and stops here, before the order
            // widgets are touched.
            if (_fish) { RefreshFish(v, people); return; }

            // Only orders for this tab's kitchen; the first six fill the rows.
            var shown = TabOrders;
            for (int i = 0; i < Lines; i++)
            {
                bool has = i < shown.Count;
                // Rows past the list clear their item, so their buttons do nothing.
                _lineItem[i] = has ? shown[i].Output : null;
                _lineRemove[i].SetActive(has);
                // Up is hidden on the first row and Down on the last, matching MoveLine's bounds.
                _lineUp[i].SetActive(has && i > 0);
                _lineDown[i].SetActive(has && i < shown.Count - 1);
                if (!has)
                {
                    // Only the first empty row gets the hint; the others go blank.
                    _lineText[i].text = i == 0 ? (_alch ? "Nothing to brew yet. Add a mead below." : "Nothing to cook yet. Add a dish below.") : "";
                    continue;
                }
                var o = shown[i];
                // A brew is counted in the village chests, everything else in the pantry.
                bool brew = Cooking.All.Any(d => d.Output == o.Output && d.Kind == CookKind.Fermenter);
                int have = brew ? (v != null ? Stations.CountInChests(v, o.Output) : 0)
                    : (inv != null ? Stations.Count(inv, o.Output) : 0);
                // A Keep order shows its target against the current stock; a Make order shows its
                // target against the count made so far.
                _lineText[i].text = o.Mode == OrderMode.Keep
                    ? $"{i + 1}. {Stations.ItemName(o.Output)}. Keep {o.Target}  <color=#b0b0b0>({have} {(brew ? "in the village chests" : "in the pantry")})</color>"
                    : $"{i + 1}. {Stations.ItemName(o.Output)}. Make {o.Target}  <color=#b0b0b0>({o.Made} made)</color>";
            }

            _item.text = string.IsNullOrEmpty(_dish)
                ? (_alch ? "(no meads known)" : "(nothing known)") : Stations.ItemName(_dish);
            _target.text = _n.ToString();
            Village.Ui.SetText(_keep, _mode == OrderMode.Keep ? "<color=#9fdf7f>[Keep in stock]</color>" : "Keep in stock");
            Village.Ui.SetText(_make, _mode == OrderMode.Make ? "<color=#9fdf7f>[Make]</color>" : "Make");
            // Make is hidden for plain ingredients, matching CycleDish forcing Keep.
            _make.SetActive(IsDish(_dish)); // ingredients are only kept

            // Decides whether the Add button edits an existing order on this tab or adds a new
            // one.
            bool exists = shown.Any(o => o.Output == _dish);
            Village.Ui.SetText(_add, exists ? "Change" : "Add");
            // An item with no final recipe is fetched rather than cooked, so its text says the
            // cook brings it from the chests.
            var d = Cooking.All.FirstOrDefault(x => x.Output == _dish && !x.Intermediate);
            string how = d == null
                ? (string.IsNullOrEmpty(_dish) ? "" : Stations.ItemName(_dish) + ". The cook brings it from the village chests to the pantry.")
                : Cooking.How(d);
            double now = VillageHome.Now, day = VillageHome.DayLength;
            // Each villager's fed level comes from FoodRules, given the current time, last meal,
            // meal value, day length and the Glutton trait.
            int hungry = people.Count(p => FoodRules.Level(now, p.LastMeal, p.MealValue, day, p.Traits.Contains("Glutton")) == FedLevel.Hungry);
            int well = people.Count(p => FoodRules.Level(now, p.LastMeal, p.MealValue, day, p.Traits.Contains("Glutton")) == FedLevel.WellFed);
            // Fed is what remains: with 5 villagers, 2 well fed and 1 hungry, it reads 2 fed.
            _status.text = how + $"\nVillagers {well} well fed, {people.Count - well - hungry} fed, {hungry} hungry. They eat in the morning and the evening.";
            // The worker line and its warning follow the tab, like the warning at the top.
            _who.text = _alch
                ? (alchs.Count > 0 ? "Alchemists are " + string.Join(", ", alchs.ToArray()) + ". Ingredients come from the village chests; meads go into the village chests."
                                   : "<color=#ffb060>No alchemist in this village yet. Give a villager the Alchemist job.</color>")
                : (cooks.Count > 0 ? "Cooks are " + string.Join(", ", cooks.ToArray()) + ". Ingredients come from the village chests; dishes go into the pantry."
                                   : "<color=#ffb060>No cook in this village yet. Give a villager the Cook job.</color>");
        }
    }
}
