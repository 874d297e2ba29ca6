/*
 * Builds the expeditions page of the village book: a destination list and trip-length picker on
 * the left, and team cards, a forecast readout, expected loot, the trips already out and the send
 * button on the right. Every click handler changes an instance field (_biome, _len, _picked,
 * _report, _reports) and calls Book.Dirty(); the next Build or BuildOverlay reads those fields
 * again. That is how selection and scroll position survive a rebuild. The forecast comes from
 * ExpeditionHome.Predict and is cached in _forecast under a key that only changes when biome,
 * length or team changes. BuildOverlay draws the reports scroll only while _reports is set, by
 * OnShow("reports") or the Reports button.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using MELVINEX.Village.Core;
using MELVINEX.Village.Expeditions;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;
using UnityEngine.UI;

namespace MELVINEX.Village.Gui
{
    /// <summary>Send parties out and read what came back.</summary>
    internal class ExpeditionsPage : BookPage
    {
        public override string Key { get { return "expeditions"; } }
        public override string Title { get { return "Expeditions"; } }

        /// <summary>
        /// Index into the list that Ordered() returns, not a biome key. It starts at 1, so the
        /// second destination is selected first, and Build clamps it whenever that list changes
        /// length.
        /// </summary>
        private int _biome = 1;
        private ExpeditionLength _len = ExpeditionLength.Normal;
        /// <summary>
        /// Ids of the villagers ticked for the next trip. Build prunes it each time, so it never
        /// holds anyone who has left, died or become unavailable.
        /// </summary>
        private readonly HashSet<string> _picked = new HashSet<string>();
        /// <summary>
        /// Scroll offsets are stored here because the scroll areas are rebuilt on every Build. They
        /// read and write these fields through the getter and setter lambdas.
        /// </summary>
        private float _teamScroll;
        /// <summary>
        /// _reports opens the reports overlay, and _report is the selected row in that overlay's
        /// list.
        /// </summary>
        private bool _reports;
        private int _report;
        /// <summary>
        /// The empty key, together with a null _forecast, makes the first ForecastFor call always
        /// run a prediction.
        /// </summary>
        private string _forecastKey = "";
        private ExpeditionHome.Forecast _forecast;
        private float _lootScroll;
        private float _listScroll;

        /// <summary>
        /// Only the exact string "reports" opens the overlay. Any other select value, including
        /// null, closes it.
        /// </summary>
        public override void OnShow(object select) { _reports = select as string == "reports"; }

        /// <summary>
        /// Biome keys mapped to icon names. A key that is not listed falls back to the "meadows"
        /// icon where it is drawn.
        /// </summary>
        private static readonly Dictionary<string, string> BiomeIcon = new Dictionary<string, string>
        {
            { "meadows", "meadows" }, { "blackforest", "forest" }, { "swamp", "swamp" },
            { "mountain", "mountains" }, { "plains", "plains" }, { "ocean", "ocean" },
            { "mistlands", "mist" }, { "ashlands", "ash" },
        };

        /// <summary>
        /// Static cache shared by every page instance, keyed by pack string and holding the stats
        /// and the gear description. PackInfo fills it and clears it when it grows past 200
        /// entries.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<VillagerPack.Stats, string>> Packs =
            new Dictionary<string, KeyValuePair<VillagerPack.Stats, string>>();

        /// <summary>
        /// Picks the board that belongs to this village and stands closest to its banner. It
        /// returns null when the village has none, and a null board disables sending and triggers
        /// the "build a board" notes.
        /// </summary>
        private static ExpeditionBoard BoardOf(VillageBanner v)
        {
            return ExpeditionBoard.All.Where(x => x != null && x.Village == v)
                .OrderBy(x => Vector3.Distance(x.transform.position, v.Position)).FirstOrDefault();
        }

        private static IEnumerable<ExpeditionBiome> Ordered()
        {
            // Sea biomes get sort key 5.5, so they sit after danger 5 and before danger 6. OrderBy
            // is stable, so biomes with equal danger keep the order they have in
            // Core.Expeditions.Biomes.
            return Core.Expeditions.Biomes.OrderBy(b => b.Sea ? 5.5 : b.Danger);
        }

        public override void Build(RectTransform c, Book book)
        {
            VillageBanner v = book.Banner;
            // Only living villagers are listed, so dead ones never get a card and their ids are
            // pruned from _picked.
            var people = VillageHome.Load(v).Where(p => p.IsAlive).ToList();
            List<ExpeditionBiome> biomes = Ordered().ToList();
            // Keeps the stored index valid if fewer biomes are listed than when it was chosen.
            _biome = Mathf.Clamp(_biome, 0, biomes.Count - 1);
            ExpeditionBiome biome = biomes[_biome];
            bool open = ExpeditionHome.Unlocked(biome);
            // The team limit depends on the selected biome, so switching destination can shrink
            // it.
            int limit = TeamLimit(v, biome);

            // First drops picks whose villager is gone or no longer Available. It then trims the
            // set down to the limit, removing whichever id the HashSet enumerates last. For
            // example, moving from a land biome (limit 4) to a sea biome with a 2-seat boat cuts
            // four picks to two, and a sea biome with no boat (limit 0) empties the set.
            _picked.RemoveWhere(id => people.All(p => p.Id != id || !Available(p)));
            while (_picked.Count > limit && _picked.Count > 0) _picked.Remove(_picked.Last());

            // ---- left: the destination column ----
            float y = 0;
            Kit.Text(c, "dh", Kit.Spaced("DESTINATION"), 10, y, 200, 20, 13, Kit.BrownMid, Kit.Bold);
            Kit.Text(c, "dg", Kit.Spaced("GEAR"), 10, y, 240, 20, 13, Kit.BrownMid, Kit.Bold, TextAnchor.MiddleRight);
            DoubleRule(c, 0, y + 21, 260);
            y += 26;

            // One row per biome. A row is 52 tall when it carries a subtitle (the boss to defeat
            // if locked, the boat note for sea) and 44 otherwise.
            for (int k = 0; k < biomes.Count; k++)
            {
                ExpeditionBiome bi = biomes[k];
                bool locked = !ExpeditionHome.Unlocked(bi);
                bool sel = k == _biome;
                string sub = locked ? "Defeat " + ExpeditionHome.BossFor(bi) : (bi.Sea ? BoatNote(v) : null);
                float h = sub != null ? 52 : 44;
                // Copied into a local so each row's click delegate captures its own index and not
                // the shared loop variable.
                int idx = k;

                Image row = Kit.Img(c, "TXCV_biome_" + bi.Key, 0, y, 260, h,
                    sel ? Kit.Box(Kit.A(Kit.Red, 0.09f), Kit.Red, 1.5f, 3f) : Kit.Box(Kit.Clear, Kit.Clear, 0, 3f));
                Color ink = locked ? Kit.Muted : (sel ? Kit.Red : Kit.Ink);
                string icon;
                // Centres the 28-pixel icon vertically, e.g. (44 − 28) / 2 = 8 for a plain row.
                Icons.Draw(row.transform, BiomeIcon.TryGetValue(bi.Key, out icon) ? icon : "meadows", 10, (h - 28) / 2, 28, locked ? Kit.Muted : Kit.Ink);
                Kit.Text(row.transform, "n", bi.Name, 48f, sub != null ? 6 : 0, 160, sub != null ? 22 : h, 17, ink, Kit.Bold);
                if (sub != null) Kit.Text(row.transform, "nt", sub, 48f, 27, 170, 18, 13, locked ? Kit.Muted : Kit.Hex("3e2a1a", 1f), Kit.Medium);
                if (locked) Lock(row.transform, 202, h / 2 - 8);
                // Sea rows show no danger number, because their cost is set by the boat rather
                // than by gear.
                Kit.Text(row.transform, "g", bi.Sea ? "" : bi.Danger.ToString("0.0", CultureInfo.InvariantCulture), 0, 0, 250, h,
                    17, locked ? Kit.Muted : Kit.Ink, Kit.Bold, TextAnchor.MiddleRight);
                // The selected row gets no click handler, so clicking it again does not rebuild
                // the page.
                if (!sel) Kit.Clickable(row.gameObject, delegate { _biome = idx; Book.Dirty(); }, row);
                y += h + 2;
            }

            // trip length
            y += 16;
            Kit.Text(c, "tl", Kit.Spaced("TRIP LENGTH"), 2, y, 200, 18, 13, Kit.BrownMid, Kit.Bold);
            y += 26;
            // lens and named are parallel arrays, so index k gives a length and its caption.
            ExpeditionLength[] lens = { ExpeditionLength.Short, ExpeditionLength.Normal, ExpeditionLength.Long };
            string[] named = { "half a day", "one day", "two days" };
            // (260 − 2 × 6) / 3 = 82.67, so three buttons with two 6-pixel gaps fill the column
            // width exactly.
            float lw = 82.666664f;  // 3 wide across the same 260
            for (int k = 0; k < 3; k++)
            {
                bool sel = _len == lens[k];
                ExpeditionLength len = lens[k];
                Image b = Kit.Img(c, "TXCV_len_" + len, k * (lw + 6), y, lw, 56,
                    sel ? Kit.Box(Kit.Red, Kit.RedDark, 1.5f, 3f) : Kit.Box(Kit.Paper, Kit.Brown, 1.5f, 3f));
                Kit.Text(b.transform, "a", len.ToString(), 0, 8, lw, 22, 16, sel ? Kit.Cream : Kit.Ink, Kit.Bold, TextAnchor.MiddleCenter);
                Kit.Text(b.transform, "b", named[k], 0, 29, lw, 18, 13, sel ? Kit.Cream : Kit.Hex("3e2a1a", 1f), Kit.Medium, TextAnchor.MiddleCenter);
                if (!sel) Kit.Clickable(b.gameObject, delegate { _len = len; Book.Dirty(); }, b);
            }

            // ---- right: team, then the pregame readout ----
            float tx = 288, tw = 1012 - tx;
            y = 0;
            Kit.Text(c, "th", Kit.Spaced("TEAM"), tx, y, 200, 20, 13, Kit.BrownMid, Kit.Bold);
            Kit.Text(c, "tc", string.Format("<color={0}>{1}</color> / {2}", Kit.Rich(Kit.Red), _picked.Count, limit),
                tx, y, tw, 20, 13, Kit.BrownMid, Kit.Bold, TextAnchor.MiddleRight);
            DoubleRule(c, tx, y + 21, tw);
            y += 32;

            const float teamH = 228;
            // Three cards per row with two 12-pixel gaps: (724 − 24) / 3 ≈ 233.3 each.
            float cardW = (tw - 24) / 3;
            int rows = Mathf.CeilToInt(people.Count / 3f);
            // Content height is the number of rows of 108-pixel cards plus 12-pixel gaps, but
            // never less than the visible 228. For example, 7 people need 3 rows, so 3 × 108 + 2 ×
            // 12 = 348. That exceeds 228, so the area narrows by 12 for a scrollbar and each card
            // loses 4.
            float inner = Mathf.Max(teamH, rows * 108 + (rows - 1) * 12);
            ScrollArea team = ScrollArea.Make(c, "team", tx, y, tw - (inner > teamH ? 12 : 0), teamH, inner,
                () => _teamScroll, s => _teamScroll = s);
            if (people.Count == 0) Kit.Text(team.Content, "none", "Nobody lives here yet.", 0, 10, 400, 30, 17, Kit.Muted, Kit.Medium);
            for (int k = 0; k < people.Count; k++)
                Card(team.Content, people[k], (k % 3) * (cardW + 12), (k / 3) * 120, cardW - (inner > teamH ? 4 : 0), limit);
            y += teamH + 16;

            // Kept in the order of people, not the order of clicks, so the forecast key and the
            // "set off" message follow village order.
            List<VillagerRecord> chosen = people.Where(p => _picked.Contains(p.Id)).ToList();
            ExpeditionHome.Forecast f = ForecastFor(biome, chosen);

            Kit.Img(c, "band", tx, y, tw, 80, null, Kit.A(Kit.Brown, 0.06f), false);
            Kit.Img(c, "bt", tx, y, tw, 1f, null, Kit.Faint, false);
            Kit.Img(c, "bb", tx, y + 79, tw, 1f, null, Kit.Faint, false);
            Kit.Text(c, "tg", Kit.Spaced("TEAM GEAR"), tx + 14, y + 12, 190, 18, 13, Kit.BrownMid, Kit.Bold);

            // A dash stands in for the gear value until someone is picked.
            string gv = chosen.Count > 0 ? f.TeamGear.ToString("0.0", CultureInfo.InvariantCulture) : "–";
            float gearW = Kit.Measure(gv, Kit.Bold, 34);
            // Gear is drawn in red when it falls more than half a point under the biome's danger.
            // For example, danger 3.0 with team gear 2.4 is red, and gear 2.6 is not.
            Kit.Text(c, "tgv", gv, tx + 14, y + 30, gearW + 4, 40, 34, chosen.Count > 0 && f.TeamGear < biome.Danger - 0.5f ? Kit.Red : Kit.Ink, Kit.Bold);
            Kit.Text(c, "tgr", biome.Sea ? "by boat" : "vs " + Kit.F(biome.Danger, "0.0") + " recommended", tx + 14 + gearW + 10, y + 38, 160, 26, 15, Kit.Hex("3e2a1a", 1f), Kit.Medium);

            // f.Success is a 0–1 fraction, so 0.62 becomes 62. With no team the percentage is
            // forced to 0 whatever the forecast holds.
            int pct = chosen.Count > 0 ? Mathf.RoundToInt((float)f.Success * 100f) : 0;
            // Bands are below 40 for Risky, 40–74 for Fair and 75 and above for Good. For example,
            // 62 gives band 1, which is drawn in brown with the "Fair" label.
            int col = pct < 40 ? 0 : (pct < 75 ? 1 : 2);
            Color[] mark = { Kit.Red, Kit.Hex("8a5a12", 1f), Kit.Blue };
            Color fill = chosen.Count == 0 ? Kit.Muted : mark[col];
            Color[] bar = { Kit.Red, Kit.GoldBorder, Kit.Blue };

            float hx = tx + 14 + 190 + 24;
            Kit.Text(c, "ch", chosen.Count > 0 ? pct + "%" : "–", hx, y, 104, 80, 46, fill, Kit.Bold, TextAnchor.MiddleRight);
            float bx = hx + 104 + 18, bw = tx + tw - 14 - bx;
            Kit.Text(c, "scl", Kit.Spaced("SUCCESS CHANCE"), bx, y + 12, 200, 18, 13, Kit.BrownMid, Kit.Bold);
            Kit.Text(c, "scb", chosen.Count == 0 ? "Pick a team" : new[] { "Risky", "Fair", "Good" }[col],
                bx, y + 12, bw, 18, 14, fill, Kit.Bold, TextAnchor.MiddleRight);
            // The three tinted zones cover 40%, 35% and 25% of the bar, which are the same cut
            // points as the bands in col. The two tick marks below sit at 0.4 and 0.75.
            Kit.Img(c, "z1", bx + 1, y + 37, (bw - 2) * 0.4f, 12, null, Kit.A(Kit.Red, 0.16f), false);
            Kit.Img(c, "z2", bx + 1 + (bw - 2) * 0.4f, y + 37, (bw - 2) * 0.35f, 12, null, new Color(0.73f, 0.47f, 0.12f, 0.2f), false);
            Kit.Img(c, "z3", bx + 1 + (bw - 2) * 0.75f, y + 37, (bw - 2) * 0.25f, 12, null, Kit.A(Kit.Blue, 0.14f), false);
            // The fill's width is the percentage of the inner bar width, coloured by the same
            // band.
            if (pct > 0) Kit.Img(c, "mf", bx + 1, y + 37, (bw - 2) * pct / 100f, 12, null, bar[col], false);
            Kit.Img(c, "m1", bx + bw * 0.4f, y + 37, 1f, 12, null, Kit.A(Kit.Ink, 0.35f), false);
            Kit.Img(c, "m2", bx + bw * 0.75f, y + 37, 1f, 12, null, Kit.A(Kit.Ink, 0.35f), false);
            Kit.Panel(c, "mb", bx, y + 36, bw, 14, Kit.Clear, Kit.Hex("8a6a48", 1f), 1f, 7f, false);

            if (chosen.Count > 0)
            {
                // Trip duration in seconds is turned into days by dividing by the day length, and
                // AboutDays words it.
                string hurt = string.Format("Risk of someone hurt. <b><color={0}>{1}%</color></b> · back in {2}",
                    Kit.Rich(Kit.Red), Mathf.RoundToInt((float)f.Hurt * 100f),
                    Core.Expeditions.AboutDays(Core.Expeditions.DurationSeconds(_len, VillageHome.DayLength, chosen) / VillageHome.DayLength));
                Kit.Text(c, "hr", hurt, bx, y + 54, bw, 20, 14, Kit.Hex("3e2a1a", 1f), Kit.Medium);
            }
            y += 96;

            // ---- loot ----
            Kit.Text(c, "lh", Kit.Spaced("EXPECTED LOOT"), tx, y, 300, 20, 13, Kit.BrownMid, Kit.Bold);
            DoubleRule(c, tx, y + 21, tw);
            y += 32;

            // When the team is empty, this line says what to do or why the biome is closed.
            if (chosen.Count == 0)
                Kit.Text(c, "ln", open ? "Pick who goes to see what they would likely bring back." : "The " + biome.Name + " is too dangerous until " + ExpeditionHome.BossFor(biome) + " is defeated.",
                    tx, y, tw, 24, 16, Kit.Muted, Kit.Medium);

            // Four across, fixed columns so the list lines up rather than flowing.
            float cw = (tw - 36) / 4;
            float lootTop = y;
            // The loot area fills the space down to 552. (count + 3) / 4 is a ceiling division, so
            // 5 items need 2 rows and 112 pixels of content.
            float lootH = 552 - lootTop;
            int lootRows = (f.Loot.Count + 3) / 4;
            ScrollArea loot = ScrollArea.Make(c, "loot", tx, lootTop, tw - 10, lootH,
                lootRows * 56, () => _lootScroll, s => _lootScroll = s);
            for (int k = 0; k < f.Loot.Count; k++)
            {
                ExpeditionHome.LootRange lr = f.Loot[k];
                float ix = (k % 4) * (cw + 12);
                float iy = (k / 4) * 56f;
                RectTransform lp = loot.Content;
                W.Slot(lp, "loot_" + lr.Prefab, ix, iy, 44, ItemIcon(lr.Prefab), "ore", Kit.Ink);
                Kit.Text(lp, "lnm", lr.Name, ix + 54, iy + 2, cw - 54, 20, 16, Kit.Ink, Kit.Bold);

                // Shows one number when the range is fixed, for example "3", and "2–5" otherwise.
                // The source text is placed just after the measured width of the range.
                string range = lr.Low == lr.High ? lr.Low.ToString() : lr.Low + "–" + lr.High;
                float rw = Kit.Measure(range, Kit.Bold, 15);
                Kit.Text(lp, "lr", range, ix + 54, iy + 22, rw + 2, 20, 15, Kit.Red, Kit.Bold);
                Kit.Text(lp, "ls", lr.Source, ix + 54 + rw + 6, iy + 23, cw - 60 - rw, 20, 13, Kit.Brown, Kit.Medium);
            }
            // Called after all loot entries are added to the content.
            loot.Apply();

            // ---- who is out, and the way to send them ----
            float redY = 568;
            DoubleRule(c, 0, redY - 12, 1012);

            IReadOnlyList<Expedition> trips = ExpeditionHome.Trips(v);
            // Shows at most two trips, soonest return first, joined with "; ". A member no longer
            // among the living shows as "?", and an unknown biome key is shown raw.
            string outNow = trips.Count == 0 ? "Nobody is out." : string.Join("; ", trips.OrderBy(t => t.Until).Take(2).Select(t =>
            {
                var names = t.Members.Select(id => people.FirstOrDefault(p => p.Id == id)?.Name ?? "?").ToList();
                return Core.Expeditions.JoinNames(names) + ", " + (Core.Expeditions.Biome(t.Biome)?.Name ?? t.Biome) + ", back " + Back(t.Until);
            }).ToArray());
            W.Lozenge(c, 0, redY + 18, Kit.Blue);
            Kit.Text(c, "out", "<b><color=" + Kit.Rich(Kit.Blue) + ">Out now.</color></b> " + outNow, 22, redY, 560, 52, 18, Kit.Ink, Kit.Medium);

            string sendText = "Send the expedition";
            ExpeditionBoard board = BoardOf(v);
            // The button is sized to its spaced, upper-cased label plus 52 pixels of padding.
            float sw = Kit.Measure(Kit.Spaced(sendText.ToUpperInvariant()), Kit.Bold, 17) + 52;
            // Sending needs a board, an unlocked biome, at least one pick and a non-zero limit.
            // The limit is only zero for a sea biome with no boat.
            bool can = board != null && open && chosen.Count > 0 && limit > 0;
            // The send callback captures this Build's chosen list and biome.
            RectTransform send = W.Button(c, "send", sendText, 1012 - sw, redY + 1, sw, 50, W.Style.Red, () => Send(v, board, biome, chosen), 17, true, can);
            if (!can)
            {
                // The reasons are checked in the same order as in can, so the tip names the first
                // condition that fails.
                string why = board == null ? "Build an expedition board in the village first." : !open ? "Defeat " + ExpeditionHome.BossFor(biome) + " first." :
                    limit <= 0 ? "Needs a boat moored in the village." : "Pick who goes first. Click them under Team.";
                Tip.On(send.gameObject, delegate(RectTransform host) { TextTip(host, why, -340 + sw); });
            }
            // Opening the reports always selects the first report.
            W.Button(c, "reports", "Reports", 1012 - sw - 14 - 120, redY + 4, 120, 44, W.Style.Paper, delegate { _reports = true; _report = 0; Book.Dirty(); }, 15, true);
            if (board == null)
                Kit.Text(c, "nob", "Build an expedition board in the village to send trips.", 1012 - sw - 14 - 120 - 380, redY, 370, 52, 14, Kit.Red, Kit.Medium, TextAnchor.MiddleRight);
        }

        /// <summary>
        /// The single rule for who may go: idle, not following a player, not pregnant and not a
        /// child. Build uses it to prune picks, and Card uses it to grey out a card.
        /// </summary>
        private static bool Available(VillagerRecord p)
        {
            return p.State == VillagerState.Idle && p.Following == 0 && !FamilyRules.IsPregnant(p) && !FamilyRules.IsChild(p, VillageHome.Now, VillageHome.DayLength);
        }

        /// <summary>
        /// Land trips always take up to 4. Sea trips take as many as the first boat listed for the
        /// village has seats, or 0 when there is none.
        /// </summary>
        private static int TeamLimit(VillageBanner v, ExpeditionBiome biome)
        {
            // One boat carries its own crew, so a boat caps the team.
            if (!biome.Sea) return 4;
            List<KeyValuePair<Ship, int>> boats = ExpeditionGear.Boats(v);
            return boats.Count > 0 ? boats[0].Value : 0;
        }

        /// <summary>
        /// Describes the same first boat that TeamLimit counts, so the note and the limit agree.
        /// </summary>
        private static string BoatNote(VillageBanner v)
        {
            List<KeyValuePair<Ship, int>> boats = ExpeditionGear.Boats(v);
            return boats.Count > 0 ? string.Format("By {0}, {1} seats", ExpeditionGear.BoatName(boats[0].Key), boats[0].Value) : "Needs a moored boat";
        }

        /// <summary>
        /// Days left until the return time, clamped at 0. Under 0.15 reads "very soon", under 0.75
        /// "later today" and under 1.5 "tomorrow"; anything longer is rounded, so 2.6 gives "in 3
        /// days". Math.Round rounds halves to even, so 2.5 gives "in 2 days".
        /// </summary>
        private static string Back(double until)
        {
            double d = Math.Max(0, (until - VillageHome.Now) / VillageHome.DayLength);
            return d < 0.15 ? "very soon" : d < 0.75 ? "later today" : d < 1.5 ? "tomorrow" : string.Format("in {0} days", Math.Round(d));
        }

        private ExpeditionHome.Forecast ForecastFor(ExpeditionBiome biome, List<VillagerRecord> team)
        {
            // The key joins the biome key, the length as a number, and each member's id with hash
            // codes of their pack and skills strings. A change of gear or skills therefore forces
            // a new prediction, while an unchanged team reuses the cached one.
            string key = biome.Key + (int)_len + string.Join(",", team.Select(p => p.Id + ":" + (p.Pack ?? "").GetHashCode() + ":" + (p.Skills ?? "").GetHashCode()).ToArray());
            if (key != _forecastKey || _forecast == null)
            {
                // The key is stored before predicting, so a prediction that throws is not retried
                // until the inputs change.
                _forecastKey = key;
                try { _forecast = ExpeditionHome.Predict(biome, _len, team, 300); }
                catch (Exception e) { VillagePlugin.Log.LogWarning("[ui] forecast: " + e.Message); _forecast = new ExpeditionHome.Forecast(); }
            }
            return _forecast;
        }

        private static KeyValuePair<VillagerPack.Stats, string> PackInfo(string pack)
        {
            // A null pack is treated as the empty string, so it shares one cache entry with it.
            pack = pack ?? "";
            KeyValuePair<VillagerPack.Stats, string> cached;
            if (Packs.TryGetValue(pack, out cached)) return cached;
            // Once more than 200 packs are cached, the whole cache is emptied before the new entry
            // is added.
            if (Packs.Count > 200) Packs.Clear();
            return Packs[pack] = new KeyValuePair<VillagerPack.Stats, string>(
                VillagerPack.StatsOf(pack), ExpeditionGear.Describe(ExpeditionGear.KitOf(VillagerPack.Load(pack)), null));
        }

        /// <summary>One villager's card. Those who cannot go are greyed out and
        /// say why.</summary>
        private void Card(RectTransform parent, VillagerRecord p, float x, float y, float w, int limit)
        {
            // A card's clickability and its tick both come from these two checks. The "sorter"
            // role is drawn with the idle icon.
            bool free = Available(p);
            bool chosen = _picked.Contains(p.Id);
            string icon = Icons.ForJob(p.Role == "sorter" ? "idle" : p.Role);

            // Unavailable villagers get a faint, dashed card that returns early, so it has no
            // click handler and cannot be picked.
            if (!free)
            {
                Kit.Panel(parent, "card", x, y, w, 108, Kit.Clear, Kit.Faint, 1.5f, 3f, false);
                W.Dashed(parent, x, y, w, Kit.Clear);
                Icons.Draw(parent, icon, x + 12, y + 10, 32, Kit.Hex("6b5a44", 1f));
                Kit.TextFit(parent, "n", p.Name, x + 52, y + 8, w - 60, 24, 19, 14, Kit.Hex("6b5a44", 1f), Kit.Bold, TextAnchor.MiddleLeft);
                Kit.Text(parent, "r", Roles.Name(p.Role), x + 52, y + 31, w - 60, 18, 14, Kit.Hex("6b5a44", 1f), Kit.Medium);
                bool pregnant = FamilyRules.IsPregnant(p);
                bool child = FamilyRules.IsChild(p, VillageHome.Now, VillageHome.DayLength);
                // The order decides the reason shown when several apply. Injured comes first, then
                // away, following, pregnant, child and arriving, and "On the road" covers every
                // other non-idle case.
                string why = p.State == VillagerState.Injured ? "Down" : p.State == VillagerState.Away ? "On expedition" :
                    p.Following != 0 ? "Following" : pregnant ? "Pregnant" :
                    child ? "Child" : p.State == VillagerState.Arriving ? "Arriving" : "On the road";
                W.Tag(parent, why, x + 12, y + 60, p.State == VillagerState.Injured ? Kit.Red : Kit.Blue, p.State == VillagerState.Injured);

                string note = p.State == VillagerState.Injured ? "Down, recovering in bed" : p.State == VillagerState.Away ? "On a trip, back " + Back(p.StateUntil) :
                    p.Following != 0 ? "Out with a player" : pregnant ? "Stays home until the baby is born" : child ? "Too young for a trip" :
                    p.State == VillagerState.Arriving ? "Walking into the village" : "On the road";
                Kit.Text(parent, "why", note, x + 12, y + 80, w - 20, 20, 14, Kit.Brown, Kit.Medium);
                return;
            }

            // Ticked cards get a red border and tint.
            Image card = Kit.Img(parent, "TXCV_member_" + p.Name, x, y, w, 108,
                chosen ? Kit.Box(Kit.A(Kit.Red, 0.08f), Kit.Red, 2f, 3f) : Kit.Box(Kit.A(Kit.PaperLight, 0.5f), Kit.Faint, 1.5f, 3f));
            Transform cp = card.transform;

            Kit.Panel(cp, "box", 12, 16, 20, 20, chosen ? Kit.Red : Kit.Paper, chosen ? Kit.RedDark : Kit.Brown, 1.5f, 3f, false);
            if (chosen) Kit.Text(cp, "tick", "✓", 12, 16, 20, 20, 15, Kit.Cream, Kit.Bold, TextAnchor.MiddleCenter);
            Icons.Draw(cp, icon, 40, 10, 32, Kit.Ink);
            Kit.TextFit(cp, "n", p.Name, 80, 8, w - 150, 24, 19, 14, Kit.Ink, Kit.Bold, TextAnchor.MiddleLeft);
            Kit.TextFit(cp, "r", Roles.Name(p.Role), 80, 31, w - 150, 18, 13, 11, Kit.Hex("3e2a1a", 1f), Kit.Medium, TextAnchor.MiddleLeft);

            KeyValuePair<VillagerPack.Stats, string> info = PackInfo(p.Pack);
            VillagerPack.Stats kit = info.Key;
            Kit.Text(cp, "gl", Kit.Spaced("GEAR"), 0, 8, w - 12, 14, 12, Kit.BrownMid, Kit.Bold, TextAnchor.MiddleRight);
            Kit.Text(cp, "gv", kit.Tier.ToString("0.0", CultureInfo.InvariantCulture), 0, 22, w - 12, 32, 30, Kit.Ink, Kit.Bold, TextAnchor.MiddleRight);

            string desc = info.Value; // the sim's reading of what the bag holds
            float tx = 12;
            var pr = new List<KeyValuePair<string, string>>();
            // Tool slots are found by substring in the lower-cased description. "pickaxe" is
            // removed before looking for "axe", so a pickaxe alone does not also show an axe.
            string d0 = desc.ToLowerInvariant();
            if (d0.Contains("pickaxe")) pr.Add(new KeyValuePair<string, string>("pick", "pickaxe"));
            if (d0.Replace("pickaxe", "").Contains("axe")) pr.Add(new KeyValuePair<string, string>("axe", "axe"));
            if (d0.Contains("rod")) pr.Add(new KeyValuePair<string, string>("rod", "rod"));
            // Each tool slot is 30 wide and moves the text start 34 to the right.
            foreach (KeyValuePair<string, string> e in pr) { W.Slot(cp, "tool", tx, 68, 30, null, e.Key, Kit.Ink); tx += 34; }
            // The description fills whatever width the slots leave. An empty description falls
            // back to the food count, or "no tools".
            Kit.Text(cp, "pk", desc.Length > 0 ? Cap(desc) : (kit.Food > 0 ? "food " + kit.Food : "no tools"), tx + 4, 68, w - (tx) - 12, 30, 14, Kit.Ink, Kit.Medium);

            // The id is copied so the delegate does not capture the whole record.
            string id = p.Id;
            Kit.Clickable(card.gameObject, delegate
            {
                // Clicking toggles the pick. Adding is refused once the limit is reached, and a
                // limit of 0 gets the no-boat message instead of "At most N go."
                if (_picked.Contains(id)) _picked.Remove(id);
                else if (_picked.Count < limit) _picked.Add(id);
                else Player.m_localPlayer?.Message(MessageHud.MessageType.Center, limit == 0 ? "No boat for this trip." : string.Format("At most {0} go.", limit));
                Book.Dirty();
            }, card);
        }

        /// <summary>
        /// Upper-cases only the first character and leaves the empty string as it is.
        /// </summary>
        private static string Cap(string s) { return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }

        /// <summary>
        /// Sends the picked ids with the board and biome keys and the current length. The local
        /// player is then told who set off, and the picks are cleared so the page starts empty.
        /// </summary>
        private void Send(VillageBanner v, ExpeditionBoard board, ExpeditionBiome biome, List<VillagerRecord> team)
        {
            Player pl = Player.m_localPlayer;
            if (pl == null || board == null || team.Count == 0) return;
            ExpeditionHome.RequestStart(v, board.Key, biome.Key, _len, team.Select(p => p.Id).ToList());
            pl.Message(MessageHud.MessageType.Center, Core.Expeditions.JoinNames(team.Select(p => p.Name).ToList()) + " set off for the " + biome.Name + ".");
            _picked.Clear();
            Book.Dirty();
        }

        /// <summary>
        /// Two 1-pixel brown lines, 2 pixels apart, used under each heading.
        /// </summary>
        private static void DoubleRule(Transform c, float x, float y, float w)
        {
            Kit.Img(c, "d1", x, y, w, 1f, null, Kit.Brown, false);
            Kit.Img(c, "d2", x, y + 2, w, 1f, null, Kit.Brown, false);
        }

        /// <summary>
        /// A small padlock drawn from an outlined shackle over a filled body.
        /// </summary>
        private static void Lock(Transform p, float x, float y)
        {
            Kit.Panel(p, "shackle", x + 3, y, 8, 10, Kit.Clear, Kit.Muted, 2, 4, false);
            Kit.Panel(p, "body", x, y + 7, 14, 9, Kit.Muted, Kit.Muted, 0, 2, false);
        }

        /// <summary>
        /// Returns null when the ObjectDB is not ready, the prefab is unknown, it has no ItemDrop,
        /// or the item has no icons.
        /// </summary>
        public static Sprite ItemIcon(string prefab)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            if (d == null || d.m_itemData.m_shared.m_icons == null || d.m_itemData.m_shared.m_icons.Length == 0) return null;
            return d.m_itemData.GetIcon();
        }

        public override void BuildOverlay(RectTransform o, Book book)
        {
            // Draws nothing unless the reports overlay is open.
            if (!_reports) return;
            // While the overlay is open, Escape closes it and returns true.
            book.OnEscape = delegate { _reports = false; Book.Dirty(); return true; };

            IReadOnlyList<ExpeditionHome.ReportView> reps = ExpeditionHome.Reports(book.Banner).Select(ExpeditionHome.Parse).ToList();
            // A dimming layer reaching well past the page on every side. Clicking it closes the
            // overlay.
            Image dim = Kit.Img(o, "dim", -400, -200, 2084, 1152, null, new Color(0.08f, 0.05f, 0.02f, 0.5f));
            Kit.Clickable(dim.gameObject, delegate { _reports = false; Book.Dirty(); }, dim);

            const float w = 1000, h = 608, innerW = 832, innerH = 500;
            float x = 176, top = 72;
            RectTransform p = Kit.Rect(o, "reports", x, top, w, h);
            Kit.Img(p, "shadow", 6, 22, 912, 590, Kit.Box(new Color(0, 0, 0, 0.35f), Kit.Clear, 0, 24), Color.white, false);
            Kit.Img(p, "vellum", 16, 14, 900, 580, Kit.HGradient(Kit.Vellum, Kit.VellumEdge, 0.8f));
            Kit.Img(p, "edge", 16, 14, 900, 580, Kit.Box(Kit.Clear, Kit.Brown, 2, 0), Color.white, false);

            var ins = Kit.Rect(p, "c", 50, 56, innerW, innerH);
            Kit.Text(ins, "t", "Reports", 0, 0, 400, 38, 28, Kit.Ink, Kit.Bold);
            DoubleRule(ins, 0, 38, innerW);

            if (reps.Count == 0)
                Kit.Text(ins, "none", "No expedition has come back yet.", 0, 60, 500, 30, 18, Kit.Muted, Kit.Medium);

            // Keeps the selection inside the list. Mathf.Max stops the upper bound going negative
            // when there are no reports.
            _report = Mathf.Clamp(_report, 0, Mathf.Max(0, reps.Count - 1));
            const float listTop = 56, listW = 296;
            RectTransform list = null;
            float lh = 0;
            // The list height is summed from the same row heights the loop below uses: 80 with
            // meta, 60 without, plus an 8 gap. For example, two meta rows and one plain row need
            // 88 + 88 + 68 = 244.
            for (int k = 0; k < reps.Count; k++) lh += (reps[k].HasMeta ? 80 : 60) + 8;

            if (reps.Count > 0)
            {
                ScrollArea area = ScrollArea.Make(ins, "list", 0, listTop, listW, innerH - listTop - 4, lh,
                    () => _listScroll, s => _listScroll = s);
                list = area.Content;
                float ry = 0;
                for (int j = 0; j < reps.Count; j++)
                {
                    ExpeditionHome.ReportView rv = reps[j];
                    bool sel = j == _report;
                    float rh = rv.HasMeta ? 80 : 60;
                    int idx = j;
                    Image row = Kit.Img(list, "TXCV_report_" + j, 0, ry, listW - 6, rh,
                        sel ? Kit.Box(Kit.A(Kit.Red, 0.09f), Kit.Red, 1.5f, 3f) : Kit.Box(Kit.Clear, Kit.Line, 1, 3f));
                    Kit.Text(row.transform, "d", rv.Day.Length > 0 ? rv.Day : "Earlier", 14, 8, 160, 22, 18, Kit.Ink, Kit.Bold);
                    // A report without meta counts as good, though it shows no tag.
                    bool good = !rv.HasMeta || rv.Outcome == ExpeditionOutcome.Great || rv.Outcome == ExpeditionOutcome.Good;
                    if (rv.HasMeta)
                    {
                        // Any outcome other than Great, Good or Poor is labelled Disaster.
                        string tag = rv.Outcome == ExpeditionOutcome.Great ? "Great trip" : rv.Outcome == ExpeditionOutcome.Good ? "Good trip" :
                            rv.Outcome == ExpeditionOutcome.Poor ? "Poor trip" : "Disaster";
                        float tagW = Kit.Measure(Kit.Spaced(tag.ToUpperInvariant()), Kit.Bold, 12) + 12;
                        W.Tag(row.transform, tag, listW - 20 - tagW, 10, good ? Kit.Blue : Kit.Red, !good);
                        Kit.Text(row.transform, "p", Core.Expeditions.Biome(rv.Biome)?.Name ?? rv.Biome, 14, 32, 260, 20, 16, Kit.Hex("3e2a1a", 1f), Kit.Bold);
                        Kit.Text(row.transform, "tm", rv.Names, 14, 52, 260, 20, 15, Kit.Hex("3e2a1a", 1f), Kit.Medium);
                    }
                    else
                    {
                        Kit.Text(row.transform, "fl", First(rv.Text), 14, 30, 262, 24, 15, Kit.Hex("3e2a1a", 1f), Kit.Medium);
                    }
                    if (!sel) Kit.Clickable(row.gameObject, delegate { _report = idx; Book.Dirty(); }, row);
                    ry += rh + 8;
                }
                area.Apply();

                // The right pane shows the report selected in the list.
                var r = reps[_report];
                const float px = 324;
                float pw = innerW - px;
                Kit.Img(ins, "sep", px - 24, listTop, 1f, innerH - listTop - 4, null, Kit.Faint, false);
                string head = (r.Day.Length > 0 ? r.Day : "Report") + (r.HasMeta ? " · " + (Core.Expeditions.Biome(r.Biome)?.Name ?? r.Biome) : "");
                Kit.Text(ins, "dt", head, px, listTop, pw, 32, 24, Kit.Ink, Kit.Bold);
                float iy = listTop + 46;
                if (r.HasMeta)
                {
                    iy = InfoRow(ins, "Team", r.Names, px, iy, pw);
                    string tag = r.Outcome == ExpeditionOutcome.Great ? "Great trip" : r.Outcome == ExpeditionOutcome.Good ? "Good trip" :
                        r.Outcome == ExpeditionOutcome.Poor ? "Poor trip" : "Disaster";
                    // Outcomes at or below Good in enum order are blue, and the rest are red.
                    iy = InfoRow(ins, "Result", "<b><color=" + Kit.Rich(r.Outcome <= ExpeditionOutcome.Good ? Kit.Blue : Kit.Red) + ">" + tag + "</color></b>", px, iy, pw);
                    iy = InfoRow(ins, "Length", Core.Expeditions.TripText(r.Length), px, iy, pw);
                    iy += 14;
                }
                if (r.Loot.Count > 0)
                {
                    Kit.Text(ins, "bl", Kit.Spaced("BROUGHT BACK"), px, iy, pw, 18, 13, Kit.BrownMid, Kit.Bold);
                    iy += 24;
                    // Slots are 58 apart. With pw = 832 − 324 = 508, (508 + 8) / 58 ≈ 8.9, which
                    // gives 8 per row. The Max keeps at least one per row.
                    int perRow = Mathf.Max(1, Mathf.FloorToInt((pw + 8) / 58));
                    for (int k = 0; k < r.Loot.Count; k++)
                    {
                        KeyValuePair<string, int> kv = r.Loot[k];
                        float ix = px + (k % perRow) * 58, rowY = (k / perRow) * 58;
                        var slot = W.Slot(ins, "rl_" + kv.Key, ix, iy + rowY, 50, ItemIcon(kv.Key), "ore", Kit.Ink);
                        Kit.Text(slot.transform, "rn", kv.Value.ToString(), 0, 30, 46, 18, 14, Kit.Ink, Kit.Bold, TextAnchor.MiddleRight);
                        // The tip's delegate captures kv, a loop-local copy, so each slot names
                        // its own item.
                        Tip.On(slot.gameObject, delegate(RectTransform host) { NameTip(host, kv.Key, kv.Value); });
                    }
                    // Moves below however many slot rows were drawn, plus 10.
                    iy += Mathf.CeilToInt(r.Loot.Count / (float)perRow) * 58 + 10;
                }
                // When the loot is shown as slots, the "brought back" lines are removed from the
                // text so the items are not listed twice.
                string body = r.Loot.Count > 0 ? string.Join("\n", r.Text.Split('\n').Where(l => !l.StartsWith("Brought back:") && !l.StartsWith("They brought back ")).ToArray()) : r.Text;
                Kit.Text(ins, "body", body, px, iy, pw, innerH - iy, 16, Kit.Ink, Kit.Medium, TextAnchor.UpperLeft, true);
            }

            Kit.Img(p, "rodT", 0, 0, w - 68, 28, Kit.Rod(28), Color.white, false);
            Kit.Img(p, "rodB", 0, h - 28, w - 68, 28, Kit.Rod(28), Color.white, false);
            Image seal = Kit.Img(p, "TXCV_closeReports", w - 56, 32, 48, 48, Kit.Seal(Kit.RedBright, Kit.Hex("7a1a10", 1f), 48), Color.white);
            // The close seal's X: two 18×2 bars centred on the 48-pixel seal and rotated ±45°.
            for (int leg = 0; leg < 2; leg++)
            {
                RectTransform sk = Kit.Rect(seal.transform, "x" + leg, 0, 0, 18, 2);
                sk.pivot = new Vector2(0.5f, 0.5f);
                sk.anchoredPosition = new Vector2(24, -24);
                sk.localRotation = Quaternion.Euler(0, 0, leg == 0 ? 45 : -45);
                Image bar = sk.gameObject.AddComponent<Image>();
                bar.color = Kit.Hex("f6e6c8", 1f);
                bar.raycastTarget = false;
            }
            Kit.Clickable(seal.gameObject, delegate { _reports = false; Book.Dirty(); }, seal);
        }

        /// <summary>A dark tip holding a longer note, as tall as its text.</summary>
        private static void TextTip(RectTransform host, string text, float x)
        {
            // Starts 10 tall and is resized once the wrapped text's preferred height is known.
            RectTransform tip = Kit.Rect(host, "dt", x, 4, 320, 10);
            float th = Kit.Text(tip, "t", text, 12, 10, 296, 10, 14, Kit.Cream, Kit.Medium, TextAnchor.UpperLeft, true).preferredHeight + 20;
            tip.sizeDelta = new Vector2(320, th);
            // The background is added last but moved to first sibling, so it draws behind the
            // text.
            Kit.Img(tip, "bg", 0, 0, 320, th, Kit.Box(Kit.Ink, Kit.Ink, 0, 3), Color.white, false).transform.SetAsFirstSibling();
        }

        /// <summary>Name of a brought back item, shown over its slot.</summary>
        private static void NameTip(RectTransform host, string prefab, int n)
        {
            string name = Stations.ItemName(prefab);
            // The tip is as wide as the item name plus 24 pixels of padding.
            float w = Kit.Measure(name, Kit.Bold, 15) + 24;
            RectTransform tip = Kit.Rect(host, "nt", 0, 4, w, 28);
            Kit.Img(tip, "bg", 0, 0, w, 28, Kit.Box(Kit.Ink, Kit.Ink, 0, 3), Color.white, false);
            Kit.Text(tip, "t", name, 0, 0, w, 28, 15, Kit.Cream, Kit.Bold, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Takes the first line, shortened to 38 characters plus an ellipsis when it is over 40. A
        /// text starting with a newline is not split, because nl must be above 0.
        /// </summary>
        private static string First(string text)
        {
            int nl = text.IndexOf('\n');
            string s = nl > 0 ? text.Substring(0, nl) : text;
            return s.Length > 40 ? s.Substring(0, 38) + "…" : s;
        }

        /// <summary>
        /// Draws a label and a value with a dotted rule under them, and returns the y of the next
        /// row, 28 lower.
        /// </summary>
        private static float InfoRow(Transform c, string label, string value, float x, float y, float w)
        {
            Kit.Text(c, "il", Kit.Spaced(label.ToUpperInvariant()), x, y, 90, 28, 13, Kit.BrownMid, Kit.Bold);
            Kit.Text(c, "iv", value, x + 90, y, w - 90, 28, 16, Kit.Ink, Kit.Medium);
            W.Dotted(c, x, y + 27, w, Kit.Hex("a88d60", 1f));
            return y + 28;
        }
    }
}
