/*
 * Builds the Storage page of the book by summing every stack in the village chests into one entry
 * per prefab, filtering the entries by the search text and choosing a selected item. The entries
 * are laid out as a scrollable grid of category sections, and a detail column beside it lists the
 * chests that hold the selection. Those chests can be lit with Glow, and a bring request can be
 * sent. Bring picks the nearest free caretaker and hands the request to SorterJob. The instance
 * fields keep search, scroll, selection and bring settings between rebuilds, and each click
 * changes them and then calls Book.Dirty so the page is built again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Expeditions;
using MELVINEX.Village.Farming;
using MELVINEX.Village.Food;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Villagers;
using UnityEngine;
using UnityEngine.UI;

namespace MELVINEX.Village.Gui
{
    // What is in the chests. Everything the villagers have pulled into
    // storage is here, counted, grouped, searchable, and Bring asks for it back.
    internal class StoragePage : BookPage
    {
        public override string Key { get { return "storage"; } }
        public override string Title { get { return "Storage"; } }

        /// <summary>
        /// Trimmed search text. Empty means no filter.
        /// </summary>
        private string _search = "";
        /// <summary>
        /// Grid scroll offset. It is reset to zero whenever the search text changes, so the new
        /// results start at the top.
        /// </summary>
        private float _scroll;
        /// <summary>
        /// Prefab of the selected item, or empty for none. Build replaces it when it no longer
        /// appears in any chest.
        /// </summary>
        private string _sel = "";
        /// <summary>
        /// Count set with the amount widget. It is used only while _bringMode is 1.
        /// </summary>
        private int _amount = 5;
        /// <summary>
        /// Bring mode: 0 brings one, 1 brings _amount, and 2 brings the whole total. Mode 1 is
        /// capped by the total where want is computed.
        /// </summary>
        private int _bringMode = 1;

        /// <summary>
        /// The order here sets the order of the grid sections. Every string GroupOf returns appears
        /// in this list, so every entry lands in some section.
        /// </summary>
        private static readonly string[] Groups = { "Materials", "Ores & metals", "Food", "Potions & meads", "Seeds", "Gear", "Other" };

        /// <summary>
        /// One per prefab. Count is summed over all stacks in all chests, while the name, group and
        /// icon come from the first stack met.
        /// </summary>
        private class Entry
        {
            public string Prefab, Name, Group;
            public int Count;
            public Sprite Icon;
        }

        /// <summary>
        /// The tests run in order and the first match wins. Food is checked before the consumable
        /// type, and the name tests come before the Material type, so an ore that is also a
        /// material goes to Ores &amp; metals. A crop seed counts as a seed only when it differs
        /// from the crop's product. Anything that matches no test and is not Material, Trophy or
        /// Misc ends in Gear.
        /// </summary>
        private static string GroupOf(ItemDrop.ItemData d, string prefab)
        {
            var t = d.m_shared.m_itemType;
            var p = prefab.ToLowerInvariant();
            if (Food.Foods.IsFood(d)) return "Food";
            if (t == ItemDrop.ItemData.ItemType.Consumable) return "Potions & meads";
            if (p.Contains("seed") || p.EndsWith("cone") || Crops.All.Any(c => c.Plan.Seed == prefab && c.Plan.Seed != c.Plan.Product)) return "Seeds";
            // Example: prefab "CopperOre" lowercases to "copperore", which ends with "ore" and so
            // returns "Ores & metals" if it passed the food, consumable and seed tests.
            if (p.EndsWith("ore") || p.Contains("scrap") || p == "copper" || p == "tin" || p == "bronze" || p == "iron"
                || p == "silver" || p == "blackmetal" || p.StartsWith("flametal") || p.Contains("nails")) return "Ores & metals";
            if (t == ItemDrop.ItemData.ItemType.Material) return "Materials";
            if (t == ItemDrop.ItemData.ItemType.Trophy || t == ItemDrop.ItemData.ItemType.Misc) return "Other";
            return "Gear";
        }

        public override void Build(RectTransform c, Book book)
        {
            var v = book.Banner;
            var chests = Stations.Chests(v);
            var all = new Dictionary<string, Entry>();
            foreach (var ch in chests)
                foreach (ItemDrop.ItemData it in ch.GetInventory().GetAllItems())
                {
                    var prefab = Stations.PrefabOf(it);
                    // Stacks whose prefab cannot be resolved are left out of every count.
                    if (prefab.Length == 0) continue;
                    if (!all.TryGetValue(prefab, out var e)) all[prefab] = e = new Entry { Prefab = prefab, Name = Localization.instance.Localize(it.m_shared.m_name), Group = GroupOf(it, prefab), Icon = it.GetIcon() };
                    e.Count += it.m_stack;
                }
            // Filtering happens after counting, so `all` still holds every item while `entries`
            // holds only the matches. Matching is case-insensitive on the localized name.
            var entries = all.Values.Where(e => _search.Length == 0 || e.Name.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // A selection is kept while any chest holds it, even when the search hides it.
            // Otherwise the most numerous visible entry is chosen, or empty when nothing matches.
            if (_sel.Length == 0 || !all.ContainsKey(_sel)) _sel = entries.OrderByDescending(e => e.Count).FirstOrDefault()?.Prefab ?? "";

            // Search
            W.Input(c, "search", _search, 0, 0, 560, 40, 16, Kit.Medium, s => { _search = s.Trim(); _scroll = 0; Book.Dirty(); }, null, 0, false, TextAnchor.MiddleLeft);
            // The placeholder is drawn only while the field is empty.
            if (_search.Length == 0) Kit.Text(c, "ph", "Search the chests", 40, 0, 300, 40, 16, Kit.Muted, Kit.Medium, TextAnchor.MiddleLeft);
            Icons.Draw(c, "search", 12, 10, 20, Kit.Brown);

            // Items by group, eight per row across the grid's width.
            var cw = 542f / 8f;
            float total = 0;
            // Drawers are collected with their heights first so that the full content height is
            // known before the scroll area is made.
            var blocks = new List<Action<RectTransform, float>>();
            var heights = new List<float>();
            foreach (var g in Groups)
            {
                var items = entries.Where(e => e.Group == g).OrderBy(e => e.Name).ToList();
                if (items.Count == 0) continue;
                var label = g;
                blocks.Add((r, y0) =>
                {
                    var txt = Kit.Spaced(label.ToUpperInvariant());
                    var w = Kit.Measure(txt, Kit.Bold, 12);
                    Kit.Text(r, "g", txt, 2, y0 + 2, w + 4, 18, 12, Kit.Red, Kit.Bold, TextAnchor.MiddleLeft);
                    Kit.Img(r, "gl", w + 14, y0 + 13, 542 - w - 16, 1, null, Kit.Line);
                });
                heights.Add(26);
                // Items are split into rows of eight. For example, 19 items give rows starting at
                // 0, 8 and 16, which makes three rows.
                for (var i = 0; i < items.Count; i += 8)
                {
                    var chunk = items.Skip(i).Take(8).ToList();
                    blocks.Add((r, y0) =>
                    {
                        for (var k = 0; k < chunk.Count; k++)
                        {
                            var e = chunk[k];
                            var sel = e.Prefab == _sel;
                            var slot = Kit.Img(r, "TXCV_item_" + e.Prefab, k * cw, y0, cw - 4, 70, sel ? Kit.Box(Kit.A(Kit.Red, 0.1f), Kit.Red, 2, 3) : Kit.Box(Kit.Clear, Kit.Clear, 0, 3), Color.white, true);
                            W.Slot(slot.transform, "s", (cw - 4 - 44) / 2f, 4, 44, e.Icon, null, Kit.Ink, false);
                            Kit.Text(slot.transform, "n", e.Count.ToString(), 0, 50, cw - 4, 18, 14, Kit.Ink, Kit.Bold, TextAnchor.MiddleCenter);
                            var pp = e.Prefab; var nm = e.Name;
                            // Clicking a cell only selects the item and does not bring anything.
                            Kit.Clickable(slot.gameObject, () => { _sel = pp; Book.Dirty(); }, slot);
                            Tip.On(slot.gameObject, h => { var b = Kit.Measure(nm, Kit.Bold, 14) + 20; var n = Kit.Rect(h, "nt", (cw - 4) / 2 - b / 2, 2, b, 28); Kit.Img(n, "bg", 0, 0, b, 28, Kit.Box(Kit.Ink, Kit.Ink, 0, 3), Color.white, false); Kit.Text(n, "t", nm, 0, 0, b, 28, 14, Kit.Cream, Kit.Bold, TextAnchor.MiddleCenter); });
                        }
                    });
                    heights.Add(76);
                }
                // Must equal the heights added above. For 19 items that is 26 + ceil(19/8) × 76 =
                // 26 + 3 × 76 = 254.
                total += 26 + Mathf.Ceil(items.Count / 8f) * 76;
            }
            // The scroll position is read and written through _scroll, so it survives each
            // rebuild.
            var grid = ScrollArea.Make(c, "grid", 0, 52, 542, 568, total, () => _scroll, s => _scroll = s, false);
            float y = 0;
            // Each block is drawn at the running y, so the last block ends at exactly total.
            for (var b = 0; b < blocks.Count; b++) { blocks[b](grid.Content, y); y += heights[b]; }
            grid.Apply();
            // Tells empty chests apart from a search that matched nothing.
            if (entries.Count == 0)
                Kit.Text(c, "none", all.Count == 0 ? "The village chests are empty." : "Nothing matches.", 0, 70, 560, 30, 16, Kit.Muted, Kit.Medium, TextAnchor.MiddleLeft);

            // Detail and bring
            float dx = 588, dw = 1012 - dx;
            Kit.Img(c, "div", dx - 14, 0, 1, 620, null, Kit.Faint);
            // With no selection the detail column stays empty apart from the divider.
            if (_sel.Length == 0 || !all.TryGetValue(_sel, out var sel2)) return;
            W.Slot(c, "big", dx, 0, 92, sel2.Icon, null, Kit.Ink, false);
            Kit.Text(c, "nm", sel2.Name, dx + 104 + 2, 10, dw - 180, 36, 28, Kit.Ink, Kit.Bold, TextAnchor.MiddleLeft);
            Kit.Text(c, "gr", sel2.Group, dx + 104 + 2, 48, dw - 180, 22, 15, Kit.BrownMid, Kit.Medium, TextAnchor.MiddleLeft);
            Kit.Text(c, "tot", sel2.Count.ToString(), dx, 4, dw, 44, 32, Kit.Red, Kit.Bold, TextAnchor.MiddleRight);
            Kit.Text(c, "totl", Kit.Spaced("TOTAL"), dx, 46, dw, 18, 12, Kit.BrownMid, Kit.Bold, TextAnchor.MiddleRight);

            float hy = 112;
            Kit.Img(c, "r1", dx, hy - 8, dw, 2, null, Kit.Brown);
            Kit.Text(c, "ih", Kit.Spaced("IN THESE CHESTS"), dx, hy, 200, 24, 13, Kit.BrownMid, Kit.Bold, TextAnchor.MiddleLeft);
            // The six chests holding the most of it, each one able to be glowed.
            var holders = chests.Where(ch => Stations.Count(ch.GetInventory(), _sel) > 0).OrderByDescending(ch => Stations.Count(ch.GetInventory(), _sel)).Take(6).ToList();
            // Lights each listed chest for 30 s at 1.4 above it. Glow.Show on a chest that is
            // already glowing only resets its end time.
            W.Button(c, "hall", "Highlight all", dx + dw - 120, hy, 120, 24, W.Style.Paper, () => { foreach (var ch in holders) Glow.Show(ch, 30, 1.4f); Book.Dirty(); }, 13);
            hy += 32;
            foreach (var ch in holders)
            {
                Kit.Img(c, "cr", dx, hy + 35, dw, 1, null, Kit.Faint);
                Icons.Draw(c, "chest", dx + 4, hy + 6, 24, Kit.Brown);
                Kit.Text(c, "cn", ChestName(v, ch), dx + 38, hy, dw - 220, 36, 15, Kit.Ink, Kit.Medium, TextAnchor.MiddleLeft);
                Kit.Text(c, "cc", Stations.Count(ch.GetInventory(), _sel).ToString(), dx, hy, dw - 160, 36, 15, Kit.Ink, Kit.Bold, TextAnchor.MiddleRight);
                var target = ch;
                // While a glow remains, the button shows the seconds left rounded up and has no
                // click action.
                var left = Glow.Left(ch);
                if (left > 0)
                    W.Button(c, "glow", $"Glowing · {Mathf.CeilToInt(left)} s", dx + dw - 150, hy + 3, 150, 30, W.Style.Gold, null, 13);
                else W.Button(c, "hl", "Highlight", dx + dw - 150, hy + 3, 150, 30, W.Style.Paper, () => { Glow.Show(target, 30, 1.4f); Book.Dirty(); }, 13);
                hy += 38;
            }

            // Bring
            hy += 14;
            Kit.Img(c, "r2", dx, hy, dw, 2, null, Kit.Brown);
            Kit.Text(c, "bh", Kit.Spaced("BRING TO ME"), dx, hy + 8, 200, 24, 13, Kit.BrownMid, Kit.Bold, TextAnchor.MiddleLeft);
            hy += 42;
            var one = Kit.Img(c, "TXCV_bring_one", dx, hy, 40, 40, Kit.Box(_bringMode == 0 ? Kit.Red : Kit.Paper, Kit.Brown, 1.5f, 3), Color.white, true);
            Kit.Text(one.transform, "t", "1", 0, 0, 40, 40, 16, _bringMode == 0 ? Kit.Cream : Kit.Ink, Kit.Bold, TextAnchor.MiddleCenter);
            Kit.Clickable(one.gameObject, () => { _bringMode = 0; Book.Dirty(); }, one);
            W.Amount(c, "bring_n", dx + 44, hy, _amount, n => { _amount = n; _bringMode = 1; Book.Dirty(); }, 40);
            if (_bringMode == 1) Kit.Panel(c, "bsel", dx + 44 - 1, hy - 1, 134, 42, Kit.Clear, Kit.Red, 2, 3);
            var all1 = Kit.Img(c, "TXCV_bring_all", dx + 44 + 136, hy, 50, 40, Kit.Box(_bringMode == 2 ? Kit.Red : Kit.Paper, Kit.Brown, 1.5f, 3), Color.white, true);
            Kit.Text(all1.transform, "t", "All", 0, 0, 50, 40, 15, _bringMode == 2 ? Kit.Cream : Kit.Ink, Kit.Bold, TextAnchor.MiddleCenter);
            Kit.Clickable(all1.gameObject, () => { _bringMode = 2; Book.Dirty(); }, all1);
            // Example: with a total of 3 and _amount 5, mode 1 gives min(5, 3) = 3, mode 2 gives
            // 3, and mode 0 gives 1. The value is fixed when the page is built.
            var want = _bringMode == 0 ? 1 : _bringMode == 2 ? sel2.Count : Mathf.Min(_amount, sel2.Count);
            // The click uses the prefab and amount shown at build time, even if _sel changes
            // later.
            var selPrefab = _sel;
            W.Button(c, "bring", "Bring", dx + dw - 110, hy - 1, 110, 42, W.Style.Red, () => Bring(v, selPrefab, want), 15, true, true);
            hy += 54;
            // Lists at most two villagers of this village who currently have a fetch. Fetching is
            // called once to filter and again to read its out values.
            foreach (var b in VillagerBody.All.Where(b => b != null && b.VillageId == v.Id && SorterJob.Fetching(b, out _, out _, out _, out _)).Take(2))
            {
                SorterJob.Fetching(b, out _, out var p, out var n, out var g);
                Kit.Panel(c, "act", dx, hy, dw, 28, Kit.A(Kit.Navy, 0.08f), Kit.A(Kit.Navy, 0.3f));
                W.Lozenge(c, dx + 10, hy + 10, Kit.Navy);
                // The status reads "on the way" once the last out value reaches n, and "fetching"
                // before that.
                Kit.Text(c, "at", $"<b>{b.VillagerName}</b> is bringing {n} {Stations.ItemName(p)} · <color={Kit.Rich(Kit.Navy)}>{(g >= n ? "on the way" : "fetching")}</color>", dx + 26, hy, dw - 30, 28, 14, Kit.Ink, Kit.Medium, TextAnchor.MiddleLeft);
                hy += 34;
            }
            Kit.Text(c, "nt", "The nearest caretaker fetches it and brings it to you.", dx, hy + 2, dw, 22, 14, Kit.Hex("3e2a1a"), Kit.Medium, TextAnchor.MiddleLeft);
        }

        // Which chest this is: by the nearest station within five metres,
        // else by its distance and direction from the banner.
        private static string ChestName(Village.VillageBanner v, Container ch)
        {
            var p = ch.transform.position;
            var own = Localization.instance.Localize(ch.m_name);
            // An expedition board is named directly, before any station search.
            if (ch.GetComponent<ExpeditionBoard>() != null) return "Expedition board";
            string near = null;
            // Only stations strictly closer than 5 m qualify. Crafting stations and village
            // stations compete on one shared best distance, and the closest of either kind wins.
            var best = 5f;
            foreach (var s in SceneCache.All<CraftingStation>(2))
            {
                if (s == null) continue;
                var d = Vector3.Distance(s.transform.position, p);
                if (d < best) { best = d; near = Localization.instance.Localize(s.m_name).ToLowerInvariant(); }
            }
            foreach (var f in Stations.In(v))
            {
                var d = Vector3.Distance(f.transform.position, p);
                if (d < best) { best = d; near = Stations.Name(f).ToLowerInvariant(); }
            }
            if (near != null) return own + " by the " + near;
            // The distance ignores height. A chest 12.4 m out reads "Chest, 12 m" plus the compass
            // direction, and anything under 4 m reads "by the banner".
            var dist = VillageRules.DistanceXZ(v.Position.x, v.Position.z, p.x, p.z);
            if (dist >= 4) return $"{own}, {dist:0} m {VillageRules.Compass(v.Position.x, v.Position.z, p.x, p.z)}";
            return own + " by the banner";
        }

        private static void Bring(Village.VillageBanner v, string prefab, int amount)
        {
            var me = Player.m_localPlayer;
            // With no local player or a non-positive amount, nothing is requested.
            if (me == null || amount <= 0) return;
            var holders = Stations.Chests(v).Where(ch => Stations.Count(ch.GetInventory(), prefab) > 0).ToList();
            // Distances are measured from the first chest holding the item in Stations.Chests
            // order, or from the player when no chest holds it.
            var from = holders.Count > 0 ? holders[0].transform.position : me.transform.position;
            var people = VillageHome.Load(v);
            // A caretaker must be of this village, idle or a sorter, not following, not lying, not
            // already fetching, and marked Home in the saved villager list. The nearest one to
            // `from` is picked.
            var who = VillagerBody.All.Where(b => b != null && (object)b.Zdo != null && b.VillageId == v.Id
                && (b.Role == "idle" || b.Role == "sorter") && !b.Following && !b.Lying
                && !SorterJob.Fetching(b, out _, out _, out _, out _)
                && people.Any(p => p.Id == b.VillagerId && p.State == VillagerState.Home))
                .OrderBy(b => Vector3.Distance(b.transform.position, from)).FirstOrDefault();
            if (who == null) { me.Message(MessageHud.MessageType.Center, "No caretaker free right now. Villagers with no other job are caretakers. They tidy and fetch."); return; }
            // Passes the player's ID along with the prefab and amount. The message below only
            // reports the choice.
            SorterJob.RequestFetch(who, me.GetPlayerID(), prefab, amount);
            me.Message(MessageHud.MessageType.Center, $"{who.VillagerName} goes to fetch {amount} {Stations.ItemName(prefab)}.");
            // Rebuilds the page after the request has been handed over.
            Book.Dirty();
        }
    }
}
