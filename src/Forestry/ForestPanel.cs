/*
 * Runs one shared window for editing a forest zone (a FieldMarker) and keeps at most one zone open
 * at a time. Build creates all widgets once, on first Open. After that, Tick must be called each
 * frame: it closes the window when the zone stops being valid or the player moves away, and
 * otherwise redraws every half second. Buttons never change the zone's lists directly; they call
 * the marker's Request methods and set the countdown, so the next Refresh reads the result back.
 * The order and worker pickers keep a draft (_output, _mode, _n, _pickId) that is reset only when
 * a different zone is opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using MELVINEX.Village.Core;
using MELVINEX.Village.Farming;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;
using UnityEngine.UI;
using V = MELVINEX.Village.Village;

namespace MELVINEX.Village.Forestry
{
    // <summary>
    // The window for a forest zone. On it a village sets the zone's radius,
    // which kinds to cut and which keep standing, whether the cut ground is
    // replanted, what wood to make with what is cut, in what order, and how
    // much, and which lumberjacks this zone is claimed by.
    // </summary>
    internal static class ForestPanel
    {
        /// <summary>
        /// Panel size given to Ui.Panel; W - 60 is the width of every full-width row.
        /// </summary>
        private const float W = 620f;
        private const float H = 780f;
        /// <summary>
        /// Number of tree-kind rows; KindList is capped to this count, so a seventh kind is never
        /// listed.
        /// </summary>
        private const int Kinds = 6;
        /// <summary>
        /// Number of order rows; orders past the fourth are not drawn and cannot be moved or
        /// removed here.
        /// </summary>
        private const int Lines = 4;

        private static GameObject _root;
        private static GameObject _replant;
        private static GameObject _keep;
        private static GameObject _make;
        private static GameObject _add;
        private static GameObject _assign;
        private static Text _title;
        private static Text _radius;
        private static Text _item;
        private static Text _target;
        private static Text _workers;
        private static Text _pick;
        private static Text _status;
        /// <summary>
        /// Seconds until the next redraw; Tick counts it down, and handlers set it to 0.3 instead
        /// of calling Refresh themselves.
        /// </summary>
        private static float _refresh;

        /// <summary>
        /// The zone being shown; null means the window is closed, and Open and Close use it to pair
        /// the BlockInput calls.
        /// </summary>
        public static FieldMarker Current { get; private set; }

        public static void Open(FieldMarker f)
        {
            if (f == null || GUIManager.CustomGUIFront == null) return;
            // Widgets are built once and then only shown or hidden.
            if (_root == null) Build();
            // Input is blocked only when nothing was open, so switching from one zone to another
            // does not block twice and one Close undoes it.
            if (Current == null) GUIManager.BlockInput(true);
            // The draft is kept when the same zone is reopened and reset for a new one.
            if (Current != f)
            {
                // An empty string means nothing can be made; Refresh shows "(nothing grows here)"
                // and AddOrder does nothing.
                _output = Choices(f).FirstOrDefault() ?? "";
                _mode = OrderMode.Keep;
                _n = 100;
                _pickId = "";
            }
            Current = f;
            _root.SetActive(true);
            Refresh();
        }

        public static void Close()
        {
            // Hidden even when no zone is set; input is unblocked only if a zone was open.
            if (_root != null) _root.SetActive(false);
            if (Current == null) return;
            Current = null;
            GUIManager.BlockInput(false);
        }

        public static void Tick()
        {
            if (Current == null) return;
            // Closes once the marker is gone, is no longer a forest, or the Ui check says the
            // player is past the radius plus 8.
            if (_root == null || !Current.IsValid || !Current.IsForest
                || Ui.ShouldClose(Current.Position, Current.Radius + 8f))
            {
                Close();
                return;
            }
            _refresh -= Time.deltaTime;
            if (_refresh <= 0f) { _refresh = 0.5f; Refresh(); }
        }

        // The kinds standing here, most first, then the kinds marked to skip
        // or to plant, then those of the replant spots and the saplings.
        private static List<string> KindList(FieldMarker f)
        {
            // ParseSpot yields the kind of a replant spot, or null when the entry does not parse;
            // the coordinates are discarded.
            IEnumerable<string> named = f.Spots.Select(e =>
            {
                return ForestRules.ParseSpot(e, out string k, out float x, out float z) ? k : null;
            });
            List<Plant> saplings = Trees.ScanOf(f).Saplings;
            // Null sapling entries are dropped before asking their kind.
            IEnumerable<string> grown = saplings.Where(s => s != null)
                .Select(s => Trees.KindOfSapling(s.gameObject));
            // Distinct keeps each kind at its first place, so counted kinds lead. Example: counts
            // Beech 12 and Pine 3 with Birch skipped give Beech, Pine, Birch. Unknown kinds
            // (Trees.Of null) are removed before the cap of six.
            return Trees.KindsIn(f).OrderByDescending(kv => kv.Value).Select(kv => kv.Key)
                .Concat(f.SkipTrees).Concat(f.PlantTrees).Concat(named).Concat(grown)
                .Where(k => k != null && Trees.Of(k) != null)
                .Distinct().Take(Kinds).ToList();
        }

        // What this zone can make out of what it cuts, wood first, then by name.
        private static List<string> Choices(FieldMarker f)
        {
            List<string> skip = f.SkipTrees;
            // Products of skipped kinds are left out. Wood-like items (name containing "Wood" in
            // any case, RoundLog, ElderBark) sort first, then by name: Resin, FineWood, Wood and
            // PineCone become FineWood, Wood, PineCone, Resin.
            return KindList(f).Where(k => !skip.Contains(k)).SelectMany(k => Trees.Of(k).Products)
                .Distinct().OrderBy(i => i.IndexOf("Wood", StringComparison.OrdinalIgnoreCase) >= 0
                                        || i == "RoundLog" || i == "ElderBark" ? 0 : 1)
                .ThenBy(i => i).ToList();
        }

        // The living lumberjacks of this village.
        private static List<VillagerRecord> Lumberjacks(V.VillageBanner v)
        {
            // With no village there are no lumberjacks, so the worker picker shows "(none)".
            if (v == null) return new List<VillagerRecord>();
            // The role must equal "lumberjack" exactly, and dead villagers are skipped.
            return VillageHome.Load(v)
                .Where(p => p.IsAlive && p.Role == "lumberjack").ToList();
        }

        private static void Build()
        {
            _root = Ui.Panel("TXCV_ForestPanel", W, H);
            Transform p = _root.transform;

            _title = Ui.Label(p, "", 0f, 355f, W - 60f, 36f, 26, Ui.Orange, TextAnchor.MiddleCenter);
            Ui.Label(p, "Size", -235f, 315f, 90f, 30f, 17, Color.white, TextAnchor.MiddleRight);
            // The radius moves in steps of 2; no bounds are applied here, RequestRadius receives
            // the raw value.
            Ui.Button(p, "Radius -", -145f, 315f, 44f, () => Current?.RequestRadius(Current.Radius - 2), "-");
            _radius = Ui.Label(p, "", -70f, 315f, 100f, 30f, 18, Ui.Orange, TextAnchor.MiddleCenter);
            Ui.Button(p, "Radius +", 5f, 315f, 44f, () => Current?.RequestRadius(Current.Radius + 2), "+");

            Ui.Label(p, "Trees to cut (the kinds standing here)", 0f, 278f, W - 60f, 26f, 18, Ui.Orange, TextAnchor.MiddleLeft);
            for (int i = 0; i < Kinds; i++)
            {
                // A copy of the loop index is captured so each row's button acts on its own row;
                // the for variable itself is shared by all iterations.
                int idx = i;
                // Kind rows stack 34 apart downward from 246.
                _kindBtn[i] = Ui.Button(p, "Kind " + (i + 1), 0f, 246f - i * 34f, W - 60f,
                    () => ToggleKind(idx), "");
            }
            _replant = Ui.Button(p, "Replant", 0f, 30f, W - 60f,
                () => Current?.RequestReplant(!Current.Replant), "");

            Ui.Label(p, "Wood orders (top first)", 0f, -6f, W - 60f, 26f, 18, Ui.Orange, TextAnchor.MiddleLeft);
            for (int i = 0; i < Lines; i++)
            {
                int idx = i;
                // Order rows stack 30 apart downward from -38.
                float y = -38f - i * 30f;
                _lineText[i] = Ui.Label(p, "", -90f, y, W - 220f, 28f, 15, Color.white, TextAnchor.MiddleLeft);
                _lineUp[i] = Ui.Button(p, "Up " + (i + 1), 142f, y, 40f, () => MoveLine(idx, -1), "^");
                _lineDown[i] = Ui.Button(p, "Down " + (i + 1), 186f, y, 40f, () => MoveLine(idx, 1), "v");
                _lineRemove[i] = Ui.Button(p, "Remove " + (i + 1), 258f, y, 96f, () => Remove(idx), "Remove");
            }

            float orderY = -168f;
            Ui.Button(p, "Item <", -250f, orderY, 44f, () => CycleItem(-1), "<");
            _item = Ui.Label(p, "", -120f, orderY, 210f, 30f, 16, Ui.Orange, TextAnchor.MiddleCenter);
            Ui.Button(p, "Item >", 10f, orderY, 44f, () => CycleItem(1), ">");
            // The mode buttons change only the draft; nothing reaches the zone until Add.
            _keep = Ui.Button(p, "Order keep", 115f, orderY, 150f,
                () => { _mode = OrderMode.Keep; Refresh(); }, "Keep in stock");
            _make = Ui.Button(p, "Order make", 240f, orderY, 90f,
                () => { _mode = OrderMode.Make; Refresh(); }, "Make");

            Ui.Button(p, "N -10", -125f, orderY - 40f, 54f, () => AddN(-10), "-10");
            Ui.Button(p, "N -1", -70f, orderY - 40f, 44f, () => AddN(-1), "-1");
            _target = Ui.Label(p, "", -5f, orderY - 40f, 80f, 30f, 19, Ui.Orange, TextAnchor.MiddleCenter);
            Ui.Button(p, "N +1", 60f, orderY - 40f, 44f, () => AddN(1), "+1");
            Ui.Button(p, "N +10", 115f, orderY - 40f, 54f, () => AddN(10), "+10");
            _add = Ui.Button(p, "Add order", 235f, orderY - 40f, 120f, AddOrder, "Add");

            Ui.Label(p, "Lumberjacks", 0f, -250f, W - 60f, 26f, 18, Ui.Orange, TextAnchor.MiddleLeft);
            _workers = Ui.Label(p, "", 0f, -278f, W - 60f, 26f, 14, Color.white, TextAnchor.MiddleLeft);
            Ui.Button(p, "Worker <", -250f, -310f, 44f, () => CycleWorker(-1), "<");
            _pick = Ui.Label(p, "", -140f, -310f, 170f, 30f, 16, Ui.Orange, TextAnchor.MiddleCenter);
            Ui.Button(p, "Worker >", -30f, -310f, 44f, () => CycleWorker(1), ">");
            _assign = Ui.Button(p, "Assign", 130f, -310f, 240f, ToggleWorker, "Work here");
            _status = Ui.Label(p, "", 0f, -343f, W - 60f, 24f, 13, Ui.Soft, TextAnchor.MiddleLeft);
            Ui.Button(p, "Close", 0f, -372f, 140f, Close, "Close");
            _root.SetActive(false);
        }

        private static void ToggleKind(int i)
        {
            // The key is null on unused rows and on the "No trees" message row, so those clicks do
            // nothing.
            if (Current == null || _kindKey[i] == null) return;
            // The second argument is true exactly when the kind is currently skipped, the opposite
            // of the row's [x] mark.
            Current.RequestTree(_kindKey[i], Current.SkipTrees.Contains(_kindKey[i]));
            _refresh = 0.3f;
        }

        private static void CycleItem(int step)
        {
            List<string> opts = Choices(Current);
            if (opts.Count == 0) return;
            // IndexOf gives -1 when the drafted item is no longer offered (its kind was skipped),
            // and stepping then starts from the first choice.
            int at = Mathf.Max(0, opts.IndexOf(_output));
            // Wraps in both directions: with 5 choices at index 0, step -1 gives ((-1 % 5) + 5) %
            // 5 = 4.
            _output = opts[((at + step) % opts.Count + opts.Count) % opts.Count];
            StationOrder existing = Current.Orders.FirstOrDefault(o => o.Output == _output);
            // Choosing an item that already has an order loads its mode and target, so Add edits
            // that order.
            if (existing != null) { _mode = existing.Mode; _n = existing.Target; }
            Refresh();
        }

        private static void CycleWorker(int step)
        {
            List<VillagerRecord> men = Lumberjacks(Current?.Village);
            if (men.Count == 0) return;
            // An unknown or empty pick counts as index 0, then the same wrap as CycleItem applies.
            int at = Mathf.Max(0, men.FindIndex(p => p.Id == _pickId));
            _pickId = men[((at + step) % men.Count + men.Count) % men.Count].Id;
            Refresh();
        }

        private static void ToggleWorker()
        {
            if (Current == null || string.IsNullOrEmpty(_pickId)) return;
            // Adds the villager when not named for this zone, removes them when named.
            Current.RequestWorker(_pickId, !Current.Workers.Contains(_pickId));
            _refresh = 0.3f;
        }

        /// <summary>
        /// The target stays within 1 to 9999; from 5, pressing -10 gives 1.
        /// </summary>
        private static void AddN(int d) { _n = Mathf.Clamp(_n + d, 1, 9999); Refresh(); }

        private static void AddOrder()
        {
            // Adding and changing use the same request; the button only reads "Change" when an
            // order for the item exists.
            if (Current != null && !string.IsNullOrEmpty(_output))
            { Current.RequestOrder(_mode, _n, _output); _refresh = 0.3f; }
        }

        private static void MoveLine(int i, int d)
        {
            // The line is identified by its output item, not its row; d is -1 for up and 1 for
            // down, and Refresh hides Up on the first row and Down on the last.
            if (Current != null && _lineItem[i] != null)
            { Current.RequestMove(_lineItem[i], d); _refresh = 0.3f; }
        }

        private static void Remove(int i)
        {
            // An order is removed by asking for mode Off with target 0.
            if (Current != null && _lineItem[i] != null)
            { Current.RequestOrder(OrderMode.Off, 0, _lineItem[i]); _refresh = 0.3f; }
        }

        private static void Refresh()
        {
            if (Current == null) return;
            V.VillageBanner v = Current.Village;
            _title.text = "Forest" + (v != null ? " · " + v.VillageName : " (not in a village)");
            _radius.text = $"{Current.Radius:0} m";

            List<VillagerRecord> men = Lumberjacks(v);
            // Best axe tier among this village's loaded lumberjack bodies that have a pack, or -1
            // when none carries an axe.
            int tier = VillagerBody.All
                .Where(b => b != null && b.VillageId == v?.Id && b.Role == "lumberjack" && b.Pack != null)
                .ToList()
                .Select(b => Trees.BestAxe(b.Pack.GetInventory()))
                .Where(a => a != null)
                .Select(a => a.m_shared.m_toolTier)
                .DefaultIfEmpty(-1).Max();
            Dictionary<string, int> counts = Trees.KindsIn(Current);
            List<string> shown = KindList(Current);
            List<string> skip = Current.SkipTrees;
            for (int i = 0; i < Kinds; i++)
            {
                bool used = i < shown.Count;
                _kindBtn[i].SetActive(used);
                _kindKey[i] = used ? shown[i] : null;
                if (!used) continue;
                Trees.Kind k = Trees.Of(shown[i]);
                bool cut = !skip.Contains(k.Key);
                // The kind's seed is left out of the product list shown.
                string prod = string.Join(", ", k.Products.Where(p => p != k.Seed).Select(Stations.ItemName).ToArray());
                // For kinds needing a tier above 0, the warning shows only when an axe tier is
                // known and too low: best tier 1 against kind tier 2 warns, while -1 gives the
                // grey note.
                string note = k.Tier > 0
                    ? (tier >= 0 && tier < k.Tier
                        ? " <color=#ff9060>needs a " + ForestRules.TierName(k.Tier) + " axe</color>"
                        : " <color=#b0b0b0>(" + ForestRules.TierName(k.Tier) + " axe)</color>")
                    : "";
                // Kinds listed only from marks, spots or saplings show a count of 0.
                Ui.SetText(_kindBtn[i], (cut ? "<color=#9fdf7f>[x]</color>" : "[  ]")
                    + $" {k.Name} ×{(counts.TryGetValue(k.Key, out int c) ? c : 0)} · {prod}{note}");
            }
            if (shown.Count == 0)
            {
                // The first row is reused for the empty message, with a null key so a click on it
                // is ignored.
                _kindBtn[0].SetActive(true);
                _kindKey[0] = null;
                Ui.SetText(_kindBtn[0], "No trees in this zone.");
            }
            Ui.SetText(_replant, (Current.Replant ? "<color=#9fdf7f>[x]</color>" : "[  ]")
                + " Replant where trees were cut (seeds and a cultivator)");

            List<StationOrder> orders = Current.Orders;
            for (int i = 0; i < Lines; i++)
            {
                bool used = i < orders.Count;
                // Records which item each row holds so the Up, Down and Remove handlers act on it.
                _lineItem[i] = used ? orders[i].Output : null;
                _lineRemove[i].SetActive(used);
                _lineUp[i].SetActive(used && i > 0);
                _lineDown[i].SetActive(used && i < orders.Count - 1);
                if (!used) { _lineText[i].text = i == 0 ? "No wood orders yet. Add one below." : ""; continue; }
                StationOrder o = orders[i];
                // Keep orders show the village's chest count, while Make orders show how many were
                // made.
                int have = v != null ? Stations.CountInChests(v, o.Output) : 0;
                _lineText[i].text = o.Mode == OrderMode.Keep
                    ? $"{i + 1}. {Stations.ItemName(o.Output)}. Keep {o.Target}  <color=#b0b0b0>(have {have})</color>"
                    : $"{i + 1}. {Stations.ItemName(o.Output)}. Make {o.Target}  <color=#b0b0b0>({o.Made} made)</color>";
            }

            _item.text = string.IsNullOrEmpty(_output) ? "(nothing grows here)" : Stations.ItemName(_output);
            _target.text = _n.ToString();
            Ui.SetText(_keep, _mode == OrderMode.Keep ? "<color=#9fdf7f>[Keep in stock]</color>" : "Keep in stock");
            Ui.SetText(_make, _mode == OrderMode.Make ? "<color=#9fdf7f>[Make]</color>" : "Make");
            Ui.SetText(_add, orders.Any(o => o.Output == _output) ? "Change" : "Add");

            // Named for this zone, and named for none: the second work every zone.
            List<string> named = Current.Workers;
            List<string> forZone = men.Where(p => named.Contains(p.Id)).Select(p => p.Name).ToList();
            List<FieldMarker> all = v != null ? FieldWork.Forests(v) : new List<FieldMarker>();
            // A lumberjack counts as working every zone when none of the village's forest zones
            // names them.
            List<string> anywhere = men.Where(p => all.All(z => !z.Workers.Contains(p.Id))).Select(p => p.Name).ToList();
            _workers.text = men.Count == 0
                ? "<color=#ffb060>No lumberjack in this village yet. Give a villager the job, and give them an axe.</color>"
                : (forZone.Count > 0 ? $"Named for this zone are {string.Join(", ", forZone.ToArray())}." : "Nobody named for this zone.")
                + (anywhere.Count > 0 ? $" Working every zone (named nowhere) are {string.Join(", ", anywhere.ToArray())}." : "");
            // The pick falls back to the first lumberjack, or empty, once the picked one is gone.
            if (string.IsNullOrEmpty(_pickId) || men.All(p => p.Id != _pickId))
                _pickId = men.FirstOrDefault()?.Id ?? "";
            VillagerRecord pick = men.FirstOrDefault(p => p.Id == _pickId);
            _pick.text = pick != null ? pick.Name : "(none)";
            _assign.SetActive(pick != null);
            if (pick != null)
                Ui.SetText(_assign, named.Contains(pick.Id) ? "<color=#ff9060>Not here</color>" : "Work here");

            Trees.Scan s = Trees.ScanOf(Current);
            // Counts come from a fresh scan of the zone on each redraw.
            _status.text = $"Here now are {s.Trees.Count} trees, {s.Saplings.Count} saplings, {s.Logs.Count} logs, {s.Stumps.Count} stumps, {s.Drops.Count} lying about."
                + (Current.Replant ? $" Spots to replant {Current.Spots.Count}." : "");
        }

        /// <summary>
        /// Row widgets are filled by Build. _kindKey and _lineItem are rewritten by every Refresh,
        /// and null marks an unused row.
        /// </summary>
        private static readonly GameObject[] _kindBtn = new GameObject[Kinds];
        private static readonly string[] _kindKey = new string[Kinds];
        private static readonly Text[] _lineText = new Text[Lines];
        private static readonly GameObject[] _lineRemove = new GameObject[Lines];
        private static readonly GameObject[] _lineUp = new GameObject[Lines];
        private static readonly GameObject[] _lineDown = new GameObject[Lines];
        private static readonly string[] _lineItem = new string[Lines];

        /// <summary>
        /// Draft of the order editor: item, mode and target, sent only by AddOrder.
        /// </summary>
        private static OrderMode _mode = OrderMode.Keep;
        private static int _n = 100;
        private static string _output = "";
        /// <summary>
        /// Id of the lumberjack chosen in the worker picker, or empty when there is none.
        /// </summary>
        private static string _pickId = "";
    }
}
