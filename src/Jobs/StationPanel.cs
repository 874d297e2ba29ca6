/*
 * Shows and edits the production orders of one fuel-and-input machine at a time, keeping all its
 * state in static fields. Open builds the widgets once, sets the machine as Current and, when the
 * machine changes, resets the draft order. Tick closes the panel when the machine's ZDO is gone or
 * Village.Ui.ShouldClose says so, and otherwise redraws it every half second. Buttons never edit
 * the order list directly: they send requests through Stations and shorten the refresh timer, so
 * the result appears on the next Refresh. Refresh rebuilds every label from Stations, the village
 * chests and the village's living tenders.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using MELVINEX.Village.Core;
using MELVINEX.Village.Villagers;
using UnityEngine;
using UnityEngine.UI;
using Color = UnityEngine.Color;

namespace MELVINEX.Village.Jobs
{
    /// <summary>
    /// The panel for a furnace, kiln, or smelter that a village owns: the rule
    /// for that machine, how many are in it and waiting, and who tends it.
    /// </summary>
    internal static class StationPanel
    {
        /// <summary>
        /// The machine on show, or null when the panel is closed; Open and Close use the change
        /// between null and non-null to pair BlockInput(true) with BlockInput(false).
        /// </summary>
        public static Smelter Current { get; private set; }

        /// <summary>How many orders the list shows.</summary>
        private const int Lines = 8;

        /// <summary>
        /// These five arrays are parallel and indexed by list row; _lineItem holds the output of
        /// the order Refresh last drew in that row, or null, so a row button acts on whatever order
        /// is shown there.
        /// </summary>
        private static readonly Text[] _lineText = new Text[Lines];
        private static readonly GameObject[] _lineRemove = new GameObject[Lines];
        private static readonly GameObject[] _lineUp = new GameObject[Lines];
        private static readonly GameObject[] _lineDown = new GameObject[Lines];
        private static readonly string[] _lineItem = new string[Lines];

        private const float W = 600f;
        private const float H = 640f; // room for the order list above the new-order block

        /// <summary>
        /// Created once by Build and only hidden by Close, so later opens reuse the same widgets.
        /// </summary>
        private static GameObject _root;
        private static Text _title, _item, _target, _status, _who, _stock;
        private static GameObject _keep, _make, _add;
        /// <summary>
        /// Seconds left until the next Refresh; Tick counts it down.
        /// </summary>
        private static float _refresh;
        /// <summary>
        /// Draft for the new-order block: its mode, its count (Add keeps it within 1 to 9999) and
        /// its output item, which is empty when the machine lists no outputs.
        /// </summary>
        private static OrderMode _mode = OrderMode.Keep;
        private static int _n = 20;
        private static string _output;

        public static void Open(Smelter s)
        {
            // Without the front canvas nothing can be built, so the call does nothing.
            if (s == null || GUIManager.CustomGUIFront == null) return;
            if (_root == null) Build();
            // Input is blocked only when going from closed to open, so switching machines while
            // the panel is open does not block it a second time.
            if (Current == null) GUIManager.BlockInput(true);
            if (Current != s)
            {
                // A different machine: preset what it is making and its order.
                _output = Stations.Outputs(s).FirstOrDefault() ?? "";
                _mode = OrderMode.Keep; _n = 20;
            }
            Current = s;
            _root.SetActive(true);
            Refresh();
        }

        public static void Close()
        {
            if (_root != null) _root.SetActive(false);
            // An already closed panel returns here, so BlockInput(false) runs only after a
            // matching BlockInput(true).
            if (Current == null) return;
            Current = null;
            GUIManager.BlockInput(false);
        }

        public static void Tick()
        {
            if (Current == null) return;
            // The ShouldClose check gets the machine's position and 8 as its limit.
            if (_root == null || Stations.Zdo(Current) == null
                || Village.Ui.ShouldClose(Current.transform.position, 8f))
            {
                Close(); return;
            }
            _refresh -= Time.deltaTime;
            // Handlers set the timer to 0.3 so a requested change shows sooner than the usual 0.5
            // second cycle.
            if (_refresh <= 0f) { _refresh = 0.5f; Refresh(); }
        }

        private static void Build()
        {
            _root = Village.Ui.Panel("TXCV_StationPanel", W, H);
            Transform root = _root.transform;
            _title = Village.Ui.Label(root, "", 0f, 285f, 540f, 40f, 26, Village.Ui.Orange, TextAnchor.MiddleCenter);

            // The order list: this machine's jobs in the order they are done.
            Village.Ui.Label(root, "Orders (done from the top down)", 0f, 245f, 540f, 26f, 18, Village.Ui.Orange, TextAnchor.MiddleLeft);
            for (int i = 0; i < Lines; i++)
            {
                // Each lambda captures its own copy; capturing i would make every row's buttons
                // act on index Lines.
                int idx = i;
                // Rows step 32 units down from 212, so the eighth row sits at 212 - 7*32 = -12,
                // just above the new-order block at -60.
                float y = 212f - i * 32f;
                _lineText[i] = Village.Ui.Label(root, "", -85f, y, 380f, 30f, 15, Color.white, TextAnchor.MiddleLeft);
                _lineUp[i] = Village.Ui.Button(root, "Up " + (i + 1), 132f, y, 40f, () => MoveLine(idx, -1), "^");
                _lineDown[i] = Village.Ui.Button(root, "Down " + (i + 1), 176f, y, 40f, () => MoveLine(idx, +1), "v");
                _lineRemove[i] = Village.Ui.Button(root, "Remove " + (i + 1), 248f, y, 96f, () => Remove(idx), "Remove");
            }

            const float block = -60f;
            Village.Ui.Label(root, "New order", 0f, block, 540f, 26f, 18, Village.Ui.Orange, TextAnchor.MiddleLeft);

            Village.Ui.Button(root, "Item <", -230f, block - 40f, 44f, () => CycleItem(-1), "<");
            _item = Village.Ui.Label(root, "", -115f, block - 40f, 180f, 30f, 17, Village.Ui.Orange, TextAnchor.MiddleCenter);
            Village.Ui.Button(root, "Item >", 0f, block - 40f, 44f, () => CycleItem(+1), ">");
            _keep = Village.Ui.Button(root, "Order keep", 105f, block - 40f, 150f, () => { _mode = OrderMode.Keep; Refresh(); }, "Keep in stock");
            _make = Village.Ui.Button(root, "Order make", 230f, block - 40f, 90f, () => { _mode = OrderMode.Make; Refresh(); }, "Make");

            Village.Ui.Label(root, "How many", -215f, block - 82f, 120f, 30f, 17, Color.white, TextAnchor.MiddleLeft);
            Village.Ui.Button(root, "N -10", -115f, block - 82f, 54f, () => Add(-10), "-10");
            Village.Ui.Button(root, "N -1", -60f, block - 82f, 44f, () => Add(-1), "-1");
            _target = Village.Ui.Label(root, "", 5f, block - 82f, 80f, 30f, 19, Village.Ui.Orange, TextAnchor.MiddleCenter);
            Village.Ui.Button(root, "N +1", 70f, block - 82f, 44f, () => Add(1), "+1");
            Village.Ui.Button(root, "N +10", 125f, block - 82f, 54f, () => Add(10), "+10");

            _add = Village.Ui.Button(root, "Add order", 225f, block - 82f, 120f, AddOrder, "Add order");

            _stock = Village.Ui.Label(root, "", 0f, block - 118f, 540f, 26f, 14, Village.Ui.Soft, TextAnchor.MiddleLeft);
            _status = Village.Ui.Label(root, "", 0f, block - 150f, 540f, 26f, 14, Color.white, TextAnchor.MiddleLeft);
            _who = Village.Ui.Label(root, "", 0f, block - 185f, 540f, 44f, 14, Village.Ui.Soft, TextAnchor.UpperLeft);
            Village.Ui.Button(root, "Close", 0f, -285f, 140f, Close, "Close");
            _root.SetActive(false);
        }

        /// <summary>Pages through what this machine makes.</summary>
        private static void CycleItem(int step)
        {
            List<string> outs = Stations.Outputs(Current);
            if (outs.Count == 0) return;
            // IndexOf gives -1 when the draft item is not in the list, and Max turns that into 0,
            // so paging then starts from the first output.
            int at = Mathf.Max(0, outs.IndexOf(_output));
            // The double modulo keeps the index in range when stepping backwards, for example at 0
            // with 3 outputs and step -1: ((0 - 1) % 3 + 3) % 3 = 2.
            _output = outs[((at + step) % outs.Count + outs.Count) % outs.Count];

            // Show what this machine has on the books.
            StationOrder existing = Stations.Orders(Current).FirstOrDefault(o => o.Output == _output);
            // When the chosen item already has an order, the draft takes its mode and target, so
            // the button turns into Change and starts from the current values.
            if (existing != null) { _mode = existing.Mode; _n = existing.Target; }
            Refresh();
        }

        private static void Add(int d)
        {
            // From 5, pressing -10 gives -5, which is clamped to 1.
            _n = Mathf.Clamp(_n + d, 1, 9999);
            Refresh();
        }

        private static void AddOrder()
        {
            if (Current == null || string.IsNullOrEmpty(_output)) return;
            // Adding and changing use the same request; whether a new order results or an old one
            // is updated is left to Stations.
            Stations.RequestOrder(Current, _mode, _n, _output);
            _refresh = 0.3f;
        }

        private static void MoveLine(int i, int delta)
        {
            if (Current == null || string.IsNullOrEmpty(_lineItem[i])) return;
            Stations.RequestMove(Current, _lineItem[i], delta);
            _refresh = 0.3f;
        }

        private static void Remove(int i)
        {
            if (Current == null || string.IsNullOrEmpty(_lineItem[i])) return;
            // A removal is sent as an order for that output with mode Off and count 0.
            Stations.RequestOrder(Current, OrderMode.Off, 0, _lineItem[i]);
            _refresh = 0.3f;
        }

        private static void Refresh()
        {
            if (Current == null) return;
            var v = Village.VillageBanner.FindAt(Current.transform.position);
            _title.text = Stations.Name(Current) + (v != null ? " · " + v.VillageName : "");

            List<StationOrder> orders = Stations.Orders(Current);
            List<Container> chests = v != null ? Stations.Chests(v) : new List<Container>();
            for (int i = 0; i < Lines; i++)
            {
                // Unused rows hide all their buttons, the first row has no Up and the last order
                // has no Down.
                bool have = i < orders.Count;
                _lineItem[i] = have ? orders[i].Output : null;
                _lineRemove[i].SetActive(have);
                _lineUp[i].SetActive(have && i > 0);
                _lineDown[i].SetActive(have && i < orders.Count - 1);
                if (!have)
                {
                    // Only row 0 shows the empty-list hint, so the message appears once.
                    _lineText[i].text = i == 0 ? "No orders yet. Add one below." : "";
                    continue;
                }
                StationOrder o = orders[i];
                int inStock = Stations.CountInChests(chests, o.Output);
                string input = Stations.InputFor(Current, o.Output);
                // The in-machine figure counts the order's input item, not its output.
                int queued = Stations.QueuedOf(Current, input);
                // Keep orders compare chest stock with the target, and Make orders show how many
                // have been made.
                _lineText[i].text = o.Mode == OrderMode.Keep
                    ? (i + 1) + ". " + Stations.ItemName(o.Output) + ". Keep " + o.Target
                      + " in stock  <color=#b0b0b0>(have " + inStock + ", " + queued + " in)</color>"
                    : (i + 1) + ". " + Stations.ItemName(o.Output) + ". Make " + o.Target
                      + "  <color=#b0b0b0>(" + o.Made + " made, " + queued + " in)</color>";
            }

            _item.text = Stations.ItemName(_output);
            _target.text = _n.ToString();
            Village.Ui.SetText(_keep, _mode == OrderMode.Keep ? "<color=#9fdf7f>[Keep in stock]</color>" : "Keep in stock");
            Village.Ui.SetText(_make, _mode == OrderMode.Make ? "<color=#9fdf7f>[Make]</color>" : "Make");
            // Matches the draft against existing orders by output item only, the same key
            // CycleItem uses to load an order.
            bool editing = orders.Any(o => o.Output == _output);
            Village.Ui.SetText(_add, editing ? "Change" : "Add order");

            // An empty fuel name leaves out the fuel count in the chest line and the fuel level in
            // the status line.
            string chosenInput = Stations.InputFor(Current, _output), fuel = Stations.FuelName(Current);
            _stock.text = v != null
                ? "In the village chests " + Stations.CountInChests(chests, _output) + " " + Stations.ItemName(_output)
                  + ", " + Stations.CountInChests(chests, chosenInput) + " " + Stations.ItemName(chosenInput)
                  + (fuel.Length > 0 ? ", " + Stations.CountInChests(chests, fuel) + " " + Stations.ItemName(fuel) : "")
                : "";

            // Waiting is shown as "ready" only when it is above zero.
            _status.text = "In the " + Stations.Name(Current) + " " + Stations.Queued(Current) + " queued"
                + (fuel.Length > 0 ? ", fuel " + Stations.Fuel(Current).ToString("0") : "")
                + (Stations.Waiting(Current) > 0 ? ", " + Stations.Waiting(Current) + " ready" : "");

            // Tenders are the living villagers with role "tender" in the village found at the
            // machine's position; with no village, the list is empty and the hint text is shown.
            var tenders = v != null ? VillageHome.Load(v).Where(p => p.IsAlive && p.Role == "tender")
                .Select(p => p.Name).ToList() : new List<string>();
            _who.text = tenders.Count > 0
                ? "Station tenders are " + string.Join(", ", tenders.ToArray())
                  + ". They take from any chest in the village and store each item in a chest that already has it."
                : "No station tender in this village yet. Give a villager the job.";
        }
    }
}
