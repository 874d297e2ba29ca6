/*
 * Shows one expedition board's window at a time: a static UI built once through Jotunn's
 * GUIManager, then shown and hidden. Open records the board in Current and blocks game input, Tick
 * must be called every frame to close the panel and to redraw it, and Close releases input again.
 * Every button changes the shared static state (biome index, length, the picked villager ids) and
 * then calls Refresh, which reloads the village's villagers, trips and reports and rewrites every
 * label. Send checks the picks against fresh data and passes them to ExpeditionHome.RequestStart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;
using UnityEngine.UI;

namespace MELVINEX.Village.Expeditions
{
    // The panel opened from an expedition board. One at a time.
    internal static class ExpeditionPanel
    {
        private static readonly Color Orange = new Color(1f, 0.63f, 0.24f);
        private static readonly Color Soft = new Color(0.85f, 0.85f, 0.85f);

        private static GameObject _root;
        private static Text _title, _biome, _biomeInfo, _length, _gear, _risk, _trips, _report;
        private static Text _teamTitle;
        /// <summary>
        /// Slot i of these three arrays belongs to the same member button. A null id in _memberIds
        /// marks a slot that cannot be picked. MaxShown is a const, so it can size them even though
        /// it is declared further down.
        /// </summary>
        private static readonly Text[] _memberLabels = new Text[MaxShown];
        private static readonly GameObject[] _memberButtons = new GameObject[MaxShown];
        private static readonly string[] _memberIds = new string[MaxShown];

        /// <summary>
        /// Ids of the villagers ticked for the next trip. Open and Send clear it, and Refresh
        /// prunes it against the team limit and the villagers' current state.
        /// </summary>
        private static readonly HashSet<string> _picked = new HashSet<string>();
        /// <summary>
        /// Index into Core.Expeditions.Biomes. Like _len, it is not reset by Open, so the panel
        /// reopens on the last choice.
        /// </summary>
        private static int _biomeIndex;
        private static ExpeditionLength _len = ExpeditionLength.Normal;
        /// <summary>
        /// Seconds left until Tick calls Refresh again.
        /// </summary>
        private static float _refresh;

        /// <summary>
        /// The board the panel is open for. Null means closed, and Open and Close use it to pair
        /// their BlockInput calls.
        /// </summary>
        public static ExpeditionBoard Current { get; private set; }

        public static void Open(ExpeditionBoard board)
        {
            // Without Jotunn's front canvas there is nothing to build on, so the panel does not
            // open.
            if (board == null || Jotunn.Managers.GUIManager.CustomGUIFront == null) return;
            // Built lazily on the first open and reused after that. The second check gives up if
            // the wood panel was not created.
            if (_root == null) Build();
            if (_root == null) return;
            // Input is blocked only on the change from closed to open. Switching boards while open
            // does not stack a second block that Close would never undo.
            if (Current == null) Jotunn.Managers.GUIManager.BlockInput(true);
            Current = board;
            // Picks belong to one visit, so they are cleared. Biome and length are kept.
            _picked.Clear();
            _refresh = 0f;
            _root.SetActive(true);
            Refresh();
        }

        public static void Close()
        {
            if (_root != null) _root.SetActive(false);
            // Hiding always happens, but input is released only if the panel was open. A second
            // Close does not unblock input twice.
            if (Current == null) return;
            Current = null;
            Jotunn.Managers.GUIManager.BlockInput(false);
        }

        // Called every frame it is open. Closes when you walk off, and keeps the numbers up to date.
        public static void Tick()
        {
            if (Current == null) return;
            var p = Player.m_localPlayer;
            // Closes if the board is gone, the player is missing or dead, more than 8 metres away,
            // pressed Escape, or has the game menu up.
            if (_root == null || !Current.IsValid || p == null || p.IsDead()
                || Vector3.Distance(p.transform.position, Current.transform.position) > 8f
                || ZInput.GetKeyDown(KeyCode.Escape) || Menu.IsVisible())
            {
                Close();
                return;
            }
            // Redraws twice a second so trip countdowns and villager states keep up. At 60 fps
            // that is about every 30 frames.
            _refresh -= Time.deltaTime;
            if (_refresh <= 0f)
            {
                _refresh = 0.5f;
                Refresh();
            }
        }

        // ---- Build ----

        private const float W = 620f;
        private const float H = 760f;
        private const int MaxShown = 8;

        private static void Build()
        {
            // One wood panel, W by H, centred on the screen. Every child below is placed as an
            // offset from its centre.
            _root = Jotunn.Managers.GUIManager.Instance.CreateWoodpanel(
                Jotunn.Managers.GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, W, H, false);
            _root.name = "TXCV_ExpeditionPanel";
            var t = _root.transform;

            _title = Label(t, "Expedition", 0, 340, 560, 40, 28, Orange, TextAnchor.MiddleCenter);

            Label(t, "Where", -225, 285, 120, 30, 18, Color.white, TextAnchor.MiddleLeft);
            // Adding Length - 1 instead of subtracting 1 keeps the modulo from going negative.
            // With six biomes, index 0 steps back to (0 + 5) % 6 = 5.
            Button(t, "Where <", -110, 285, 44, () => { _biomeIndex = (_biomeIndex + Core.Expeditions.Biomes.Length - 1) % Core.Expeditions.Biomes.Length; Refresh(); }, "<");
            _biome = Label(t, "", 40, 285, 230, 30, 18, Orange, TextAnchor.MiddleCenter);
            Button(t, "Where >", 190, 285, 44, () => { _biomeIndex = (_biomeIndex + 1) % Core.Expeditions.Biomes.Length; Refresh(); }, ">");
            _biomeInfo = Label(t, "", 0, 250, 580, 40, 13, Soft, TextAnchor.MiddleCenter);

            Label(t, "How long", -225, 215, 120, 30, 18, Color.white, TextAnchor.MiddleLeft);
            // Cycles the length through the enum values 0 to 2. Adding 2 modulo 3 steps back by
            // one, so 0 becomes 2.
            Button(t, "Length <", -110, 215, 44, () => { _len = (ExpeditionLength)(((int)_len + 2) % 3); Refresh(); }, "<");
            _length = Label(t, "", 40, 215, 230, 30, 18, Orange, TextAnchor.MiddleCenter);
            Button(t, "Length >", 190, 215, 44, () => { _len = (ExpeditionLength)(((int)_len + 1) % 3); Refresh(); }, ">");

            _teamTitle = Label(t, "Team (up to " + Core.Expeditions.MaxTeam + "; only villagers at home)",
                0, 175, 560, 26, 17, Orange, TextAnchor.MiddleLeft);
            for (int i = 0; i < MaxShown; i++)
            {
                // The lambda gets its own copy of the slot number. The loop variable is shared
                // across iterations, so capturing it would make every button toggle slot 8.
                int idx = i;
                // Two columns at x of -140 and 140, with rows 42 apart going down from y 135. Slot
                // 5 sits at x 140, y 135 - 2 * 42 = 51.
                float x = i % 2 == 0 ? -140f : 140f;
                float y = 135f - (i / 2) * 42f;
                _memberButtons[i] = Button(t, "Member " + (i + 1), x, y, 270, () => Toggle(idx), "");
                // The button's own child Text is kept so Refresh can rewrite it with a tick mark
                // and a status.
                _memberLabels[i] = _memberButtons[i].GetComponentInChildren<Text>();
            }

            _gear = Label(t, "", 0, -45, 580, 80, 13, Color.white, TextAnchor.UpperLeft);
            _risk = Label(t, "", 0, -97, 560, 26, 17, Orange, TextAnchor.MiddleLeft);
            Label(t, "Each villager takes their own pack (use a villager to open it). Best armour and weapon, 2 food a day, and the tools they carry decide what they bring back (a pickaxe for ore, an axe for wood, a rod and bait for fish). Gear comes back worn. Loot goes in this chest.",
                0, -135, 580, 46, 12, Soft, TextAnchor.UpperLeft);

            Label(t, "Out now", 0, -170, 560, 24, 16, Orange, TextAnchor.MiddleLeft);
            _trips = Label(t, "", 0, -203, 560, 40, 14, Color.white, TextAnchor.UpperLeft);

            Label(t, "Last report", 0, -238, 560, 24, 16, Orange, TextAnchor.MiddleLeft);
            _report = Label(t, "", 0, -287, 560, 70, 13, Color.white, TextAnchor.UpperLeft);

            Button(t, "Send", -120, -345, 220, Send, "Send the expedition");
            Button(t, "Close", 150, -345, 140, Close, "Close");

            // Stays hidden until Open shows it.
            _root.SetActive(false);
        }

        private static void Toggle(int i)
        {
            var id = _memberIds[i];
            // Slots that are empty or unavailable have no id, so clicking them does nothing.
            if (string.IsNullOrEmpty(id)) return;
            // Removing is always allowed. Adding stops once the team limit is reached, and with a
            // limit of 0 nothing can be added.
            if (_picked.Contains(id)) _picked.Remove(id);
            else if (_picked.Count < TeamLimit()) _picked.Add(id);
            Refresh();
        }

        // An expedition goes out as a crew, because two fight and farm better than one. On land that is up to
        // four. At sea it is what the boat holds, and you need the boat: without one nobody leaves.
        private static int TeamLimit()
        {
            // Land trips use the fixed MaxTeam.
            if (!Core.Expeditions.Biomes[_biomeIndex].Sea)
                return Core.Expeditions.MaxTeam;
            // At sea the limit is the Value of the first entry from ExpeditionGear.Boats, which
            // the panel also shows as the number aboard. With no board or no boat the limit is 0.
            var boats = Current != null ? ExpeditionGear.Boats(Current.Village) : null;
            return boats != null && boats.Count != 0 ? boats[0].Value : 0;
        }

        // A line per tool, from that biome's own table, so the player reads what they are likely to bring back
        // and what they need to bring to get it.
        private static string BringsBack(ExpeditionBiome b)
        {
            var lines = new List<string>();
            // Sections always come in this order. Each tool contributes at most three distinct
            // item names and is skipped when the biome has no loot for it.
            var order = new[] { GatherTool.Hunt, GatherTool.None, GatherTool.Pickaxe, GatherTool.Axe, GatherTool.Rod };
            for (int i = 0; i < order.Length; i++)
            {
                var tool = order[i];
                var names = b.Loot.Where(l => l.Tool == tool).Select(l => ExpeditionHome.ItemName(l.Prefab)).Distinct().Take(3).ToArray();
                if (names.Length == 0) continue;
                string how = tool == GatherTool.Hunt ? "Hunting" : tool == GatherTool.None ? "Picking" : "With a " + Core.Expeditions.ToolName(tool);
                lines.Add(how + " · " + string.Join(", ", names));
            }
            // The result is empty if the biome's loot table is empty.
            return string.Join(". ", lines.ToArray());
        }

        private static void Refresh()
        {
            if (Current == null || _root == null) return;
            var banner = Current.Village;
            // If the board has lost its village, the panel closes instead of drawing.
            if (banner == null) { Close(); return; }

            _title.text = "Expedition from " + banner.VillageName;

            var biome = Core.Expeditions.Biomes[_biomeIndex];
            bool unlocked = ExpeditionHome.Unlocked(biome);
            _biome.text = biome.Name;

            // The limit is read before the trim below so that it reflects the boat that is moored
            // now.
            int limit = TeamLimit();
            string boat = "";
            if (biome.Sea)
            {
                var boats = ExpeditionGear.Boats(banner);
                boat = boats.Count == 0
                    ? " <color=#ff8060>Needs a boat moored at the village.</color>"
                    : " By " + ExpeditionGear.BoatName(boats[0].Key) + " (" + boats[0].Value + " aboard).";
            }
            _biomeInfo.text = unlocked
                ? "Danger " + biome.Danger + " of 7." + boat + " " + BringsBack(biome) + "."
                : "<color=#ff8060>Too dangerous until " + ExpeditionHome.BossFor(biome) + " is defeated.</color>";

            _teamTitle.text = biome.Sea
                ? (limit == 0 ? "Team (no boat at the village)" : "Team (the boat takes " + limit + "; only villagers at home)")
                : "Team (up to " + Core.Expeditions.MaxTeam + "; only villagers at home)";
            // A smaller boat moved someone out. Do not leave them on the list to be quietly included.
            while (_picked.Count > limit && _picked.Count > 0)
                _picked.Remove(_picked.Last());

            _length.text = Core.Expeditions.LengthName(_len);

            var people = VillageHome.Load(banner);
            // Anyone still on a previous trip, or not there any more, cannot be in this one.
            _picked.RemoveWhere(id => !people.Any(p => p.Id == id && p.State == VillagerState.Home && p.Following == 0));

            // Only the first eight living villagers, in load order, get a row. Anyone further down
            // the list cannot be picked here.
            var living = people.Where(p => p.IsAlive).Take(MaxShown).ToList();
            for (int i = 0; i < MaxShown; i++)
            {
                if (i >= living.Count)
                {
                    _memberIds[i] = null;
                    _memberButtons[i].SetActive(false);
                    continue;
                }
                var p = living[i];
                _memberButtons[i].SetActive(true);
                bool available = p.State == VillagerState.Home && p.Following == 0;
                // Unavailable villagers are still listed with a status, but their slot gets no id,
                // so Toggle ignores it.
                _memberIds[i] = available ? p.Id : null;

                // Following a player is checked before state. A villager at home who is following
                // shows as out with a player.
                string how = p.Following != 0 ? "out with a player"
                    : p.State == VillagerState.Home ? (p.Role == "soldier" ? "soldier, " : "") + "gear " + VillagerPack.StatsOf(p.Pack).Tier.ToString("0.0")
                    : p.State == VillagerState.Away ? "on an expedition"
                    : p.State == VillagerState.Travelling ? "on the road"
                    : p.State == VillagerState.Injured ? "injured"
                    : "arriving";
                // Green [x] means picked, a blank box means free, and grey [-] means unavailable.
                string tick = _picked.Contains(p.Id) ? "<color=#9fdf7f>[x]</color>" : (available ? "[  ]" : "<color=#909090>[-]</color>");
                _memberLabels[i].supportRichText = true;
                _memberLabels[i].text = tick + " " + p.Name + " (" + how + ")";
            }

            // Team summary: each person's own pack is the source of truth, so show each one's gear and food.
            var team = people.Where(p => _picked.Contains(p.Id)).ToList();
            if (team.Count == 0)
            {
                _gear.text = "Pick who goes. Each one takes their own pack. Use a villager to give them armour, a weapon and food.";
                _risk.text = "";
            }
            else
            {
                // need is one villager's food for the chosen length. The displayed food is capped
                // at it, so with need 6 a pack holding 4 reads "4/6 (short)" and a pack holding 9
                // reads "6/6".
                int need = Core.Expeditions.FoodNeeded(1, _len);
                var stats = team.ToDictionary(p => p.Id, p => VillagerPack.StatsOf(p.Pack));
                var lines = team.Select(p =>
                {
                    string shortOf = stats[p.Id].Food < need ? " <color=#ffb060>(short)</color>" : "";
                    string what = " Gear " + stats[p.Id].Tier.ToString("0.0") + ", food " + Mathf.Min(stats[p.Id].Food, need) + "/" + need + shortOf + ", " + ExpeditionGear.Describe(ExpeditionGear.KitOf(VillagerPack.Load(p.Pack)), biome);
                    return p.Name + "." + what;
                }).ToArray();
                _gear.text = string.Join("\n", lines);
                {
                    // The duration is worked out for the whole team and shown in days. For
                    // example, 2400 seconds with a 1200 second day reads as about 2 days.
                    double want = Core.Expeditions.DurationSeconds(_len, VillageHome.DayLength, team);
                    _gear.text += "\nBack in " + Core.Expeditions.AboutDays(want / VillageHome.DayLength);
                }
                // Risk is shown only for unlocked biomes. Each member's tier and food ratio are
                // looked up by id. The ratio is clamped to 0–1, and a need of 0 counts as fully
                // fed rather than dividing by zero.
                _risk.text = unlocked
                    ? "Risk " + Core.Expeditions.RiskLabel(team, biome, _len,
                        id => stats[id].Tier,
                        id => need == 0 ? 1f : Mathf.Clamp01((float)stats[id].Food / need))
                    : "";
            }

            var trips = ExpeditionHome.Trips(banner);
            double now = VillageHome.Now;
            double day = VillageHome.DayLength;
            var tb = new StringBuilder();
            // Soonest return first. Unknown member ids show as "?", and time left never goes below
            // 0. 1800 seconds left with a 1200 second day reads "1.5 days".
            foreach (var g in trips.OrderBy(x => x.Until))
            {
                var names = Core.Expeditions.JoinNames(g.Members.Select(id => people.FirstOrDefault(p => p.Id == id)?.Name ?? "?").ToList());
                tb.Append(names + " · " + (Core.Expeditions.Biome(g.Biome)?.Name ?? g.Biome) + ", back in " + System.Math.Max(0, (g.Until - now) / day).ToString("0.0") + " days\n");
            }
            _trips.text = trips.Count == 0 ? "Nobody is out." : tb.ToString();

            var reports = ExpeditionHome.Reports(banner);
            // Only the first report in the list is shown.
            _report.text = reports.Count == 0 ? "No expedition has come back yet." : reports[0];
        }

        private static void Send()
        {
            var player = Player.m_localPlayer;
            if (Current == null || player == null) return;
            var banner = Current.Village;
            var biome = Core.Expeditions.Biomes[_biomeIndex];
            // The villagers are reloaded and the picks filtered again, because the picked set can
            // be up to half a second older than the village data.
            var team = VillageHome.Load(banner).Where(p => _picked.Contains(p.Id) && p.State == VillagerState.Home && p.Following == 0).ToList();
            if (team.Count == 0) { player.Message(MessageHud.MessageType.Center, "Pick who goes first."); return; }
            if (!ExpeditionHome.Unlocked(biome))
            {
                player.Message(MessageHud.MessageType.Center, "The " + biome.Name + " is too dangerous until " + ExpeditionHome.BossFor(biome) + " is defeated.");
                return;
            }
            // After the request the panel stays open. The picks are cleared, and the countdown is
            // set so the list redraws within half a second.
            ExpeditionHome.RequestStart(banner, Current.Key, biome.Key, _len, team.Select(p => p.Id).ToList());
            player.Message(MessageHud.MessageType.Center, Core.Expeditions.JoinNames(team.Select(p => p.Name).ToList()) + " set off for the " + biome.Name + ".");
            _picked.Clear();
            _refresh = 0.5f;
        }

        // ---- Helpers ----

        private static Text Label(Transform parent, string text, float x, float y, float w, float h,
            int size, Color color, TextAnchor anchor)
        {
            // Each label is a w by h box at (x, y) from the panel centre. Text wraps sideways and
            // is cut off at the bottom, and rich text is on so the colour tags render.
            var go = Jotunn.Managers.GUIManager.Instance.CreateText(text, parent, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), new Vector2(x, y), Jotunn.Managers.GUIManager.Instance.AveriaSerifBold,
                size, color, true, Color.black, w, h, false);
            var t = go.GetComponent<Text>();
            t.alignment = anchor;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            return t;
        }

        private static GameObject Button(Transform parent, string name, float x, float y, float w,
            UnityEngine.Events.UnityAction onClick, string shown)
        {
            // Buttons are always 34 high. name is only the GameObject's name, and shown is the
            // text the player sees.
            var go = Jotunn.Managers.GUIManager.Instance.CreateButton(shown, parent, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), new Vector2(x, y), w, 34);
            go.name = "TXCV_" + name;
            go.GetComponent<Button>().onClick.AddListener(onClick);
            return go;
        }
    }
}
