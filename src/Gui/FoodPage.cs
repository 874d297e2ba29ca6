/*
 * Builds the Food page into a scroll area. It draws a header, then the food grid and the hungry
 * list if the banner has a pantry, then a link to the kitchen tab. FoodList counts item stacks in
 * the pantry chest and in the village's chests into two separate tallies, and hands lookups into
 * them to Group. Group lays out clickable cells that switch a food's allowed state through the
 * pantry and then call Book.Dirty. Hungry turns each living grown villager into a sorted row. Each
 * builder takes the current y and returns the y below what it drew, so they must run in this
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Food;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Villagers;
using UnityEngine;
using UnityEngine.UI;

namespace MELVINEX.Village.Gui
{
    /// <summary>
    /// The Food page: what the village eats, from where, and who is
    /// hungry.
    ///
    /// Villagers eat only from the pantry at the foot of the banner, and
    /// a food is allowed with a tap on it. Cooked food is listed above
    /// raw food. Food in other chests is counted on its own, with a
    /// warning when allowed food sits only there.
    ///
    /// The "Who is hungry" list is ordered by hunger, not by name: the
    /// hungry come first and the people who are away come last.
    /// </summary>
    internal class FoodPage : BookPage
    {
        /// <summary>
        /// True shows every listed food and false shows only allowed ones. It matches segment index
        /// 1 ("All") and is kept between builds, because Build reads it each time.
        /// </summary>
        private bool _allFoods = true;
        /// <summary>
        /// The scroll offset, which ScrollArea reads and writes through the lambdas below. OnShow
        /// puts it back to the top.
        /// </summary>
        private float _scroll;

        public override string Key => "food";
        public override string Title => "Food";
        public override void OnShow(object select) => _scroll = 0;

        /// <summary>
        /// The content width. Group splits it into nine columns of about 110.9 each, and the
        /// kitchen button's right edge lands on it (818 + 180 = 998).
        /// </summary>
        private const float DW = 998f;

        public override void Build(RectTransform c, Book book)
        {
            Village.VillageBanner v = book.Banner;
            // Only the banner's first pantry is used. When there is none, the page stops after the
            // header.
            Pantry pantry = Pantry.In(v).FirstOrDefault();
            ScrollArea scroll = ScrollArea.Make(c, "food", 0, 0, DW,
                620f, 620f, () => _scroll,
                s => _scroll = s, false);
            RectTransform d = scroll.Content;

            // Dead villagers are dropped here, and the same list feeds both the meal estimate and
            // the hungry list.
            List<VillagerRecord> people = VillageHome.Load(v).Where(x => x.IsAlive).ToList();

            float tw = Kit.Measure("Food", Kit.Bold, 30);
            Kit.Text(d, "title", "Food", 0, 0, tw + 4, 40, 30, Kit.Ink, Kit.Bold, TextAnchor.MiddleLeft);
            Kit.Text(d, "sub", "Villagers eat only from the pantry at the foot of the banner, " +
                "in the morning and the evening. Food in other chests isn't eaten.", 0, 40, DW, 22, 15, Kit.Ink, Kit.Medium, TextAnchor.MiddleLeft);
            Kit.Text(d, "sub2", "Soldiers eat two foods at a meal. Gluttons also eat at midday. " +
                "Injured villagers eat in bed.", 0, 62, DW, 20, 14, Kit.Hex("3e2a1a"), Kit.Medium, TextAnchor.MiddleLeft);
            Kit.Img(d, "h1", 0, 88, DW, 1, null, Kit.Brown);
            Kit.Img(d, "h2", 0, 90, DW, 1, null, Kit.Brown);

            // Starts below the double rule drawn at 88 and 90.
            float y = 104f;

            if (pantry == null)
            {
                Kit.Text(d, "np", "The village has no pantry.", 0, y, DW, 30, 16,
                    Kit.Muted, Kit.Medium, TextAnchor.MiddleLeft);
                // Fit is called on the early return too, so the scroll content is sized to the
                // short page.
                scroll.Fit(c, 0, 0, DW);
                return;
            }

            y = FoodList(d, y, v, pantry, people);
            y = Hungry(d, y + 10, people);
            y += 10;

            // --- Cooking goes elsewhere ---
            Kit.Img(d, "cr", 0, y, DW, 2, null, Kit.Brown);
            y += 10;
            Kit.Text(d, "cook", "A cook keeps the pantry full. Give them Keep orders in Work → Kitchen.",
                0, y, 808, 34, 15, Kit.Ink, Kit.Medium, TextAnchor.MiddleLeft);
            W.Button(d, "tokitchen", "Open the kitchen", 818, y, 180, 34, W.Style.Paper,
                () => book.ShowTab("work", "kitchen"), 14);

            scroll.Fit(c, 0, 0, DW);
        }

        /// <summary>The pantry's foods, and the food in the other chests.</summary>
        private float FoodList(RectTransform d, float y, Village.VillageBanner v, Pantry pantry, List<VillagerRecord> people)
        {
            HashSet<string> allowed = pantry.Allowed;
            Container pantryChest = pantry.Container;
            // A pantry with no container gives a null inventory, which CountInto skips, so every
            // pantry count reads zero.
            Inventory inside = pantryChest != null ? pantryChest.GetInventory() : null;
            var pantryCounts = new Dictionary<string, int>();
            var chestCounts = new Dictionary<string, int>();
            // Sums stack sizes per prefab, skipping null items and items with no prefab. For
            // example, stacks of 10 and 5 of one prefab give 15.
            void CountInto(Inventory inv, Dictionary<string, int> into)
            {
                if (inv == null) return;
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    string prefab = item != null ? Stations.PrefabOf(item) : "";
                    if (prefab.Length == 0) continue;
                    int n; into[prefab] = into.TryGetValue(prefab, out n) ? n + item.m_stack : item.m_stack;
                }
            }
            CountInto(inside, pantryCounts);
            // The food in the village's other chests, counted on its own.
            foreach (Container chest in Stations.Chests(v)) CountInto(chest != null ? chest.GetInventory() : null, chestCounts);

            // Lookups that return 0 for a prefab with no entry, so missing foods never throw.
            int Pantry(string p) => pantryCounts.TryGetValue(p, out int n) ? n : 0;
            int Chests(string p) => chestCounts.TryGetValue(p, out int n) ? n : 0;

            List<string> all = Foods.All;
            // Only foods that are both in Foods.All and allowed count toward the meals in the
            // pantry.
            int total = all.Where(allowed.Contains).Sum(Pantry);
            double now = VillageHome.Now;
            double dayLength = VillageHome.DayLength;
            // Away and Travelling villagers are left out of the estimate, but Arriving ones are
            // kept.
            List<VillagerRecord> present = people.Where(x => x.State != VillagerState.Away && x.State != VillagerState.Travelling).ToList();
            // Daily need per villager is MealsToEat for their role, times three for a Glutton and
            // two otherwise. If MealsToEat gave 1, a glutton plus one other would need 5, and 20
            // meals would read as 4 days.
            int need = present.Sum(x => FoodRules.MealsToEat(x.Role == "soldier") * (x.Traits.Contains("Glutton") ? 3 : 2));
            // With nobody present, need is 0 and days stays 0 rather than dividing by zero.
            float days = need > 0 ? (float)total / need : 0f;

            Kit.Img(d, "band", 0, y, DW, 34, null, Kit.A(Kit.Brown, 0.06f));
            W.Lozenge(d, 10, y + 13, total == 0 ? Kit.Red : days < 1 ? Kit.Orange : Kit.Green);
            // Three wordings: an empty pantry, a count alone when nobody is present, or a count
            // with days. Under one day it reads "less than a day".
            string summary = total == 0
                ? "<b>The pantry has no allowed food.</b> Villagers will go hungry."
                : present.Count == 0
                ? $"The pantry holds <b>{total} meals</b>."
                : $"The pantry holds <b>{total} meals</b>, about <b>{(days < 1 ? "less than a day" : Kit.F(days, "0.#") + " days")}</b> for {present.Count} villager{(present.Count == 1 ? "" : "s")}.";
            Kit.Text(d, "sum", summary, 28, y, DW - 30, 34, 16, Kit.Ink, Kit.Medium, TextAnchor.MiddleLeft);
            y += 46;

            HashSet<string> cooked = Foods.Cooked;
            // A food from Foods.All is listed if it is allowed, in the pantry, or in a chest. It
            // is also listed if a non-intermediate recipe makes it and every input of that recipe
            // is in the chests. The Allowed filter is then applied, and Foods.All order is kept.
            List<string> listed = all.Where(f => allowed.Contains(f) || Pantry(f) > 0 || Chests(f) > 0
                || Cooking.All.Any(x => x.Output == f && !x.Intermediate && x.Inputs.All(i => Chests(i.Key) > 0))).ToList()
                .Where(f => _allFoods || allowed.Contains(f)).ToList();
            // Both buttons pass a set of foods to RequestFoods: every food, or only the cooked
            // ones.
            W.Button(d, "allowall", "Allow all", 0, y, 120, 30, W.Style.Paper, () => { pantry.RequestFoods(all); Book.Dirty(); }, 14);
            W.Button(d, "onlycooked", "Only cooked", 130, y, 140, 30, W.Style.Paper, () => { pantry.RequestFoods(all.Where(cooked.Contains)); Book.Dirty(); }, 14);
            // The segment control's width is the two bold labels plus 48 of padding. It is
            // right-aligned at DW, and the SHOW label sits 60 to its left.
            float show = Kit.Measure("Allowed", Kit.Bold, 14) + Kit.Measure("All", Kit.Bold, 14) + 48;
            W.Segments(d, "fshow", new[] { "Allowed", "All" }, _allFoods ? 1 : 0, DW - show, y, 30,
                i => { _allFoods = i == 1; Book.Dirty(); }, 14, 12f);
            Kit.Text(d, "show", Kit.Spaced("SHOW"), DW - show - 60, y, 54, 30, 12, Kit.BrownMid, Kit.Bold, TextAnchor.MiddleRight);
            y += 40;

            // Allowed food that is only in other chests, out of the villagers' reach.
            if (allowed.Any(f => Pantry(f) == 0 && Chests(f) > 0))
            {
                Kit.Img(d, "warn", 0, y, DW, 28, null, Kit.A(Kit.Orange, 0.1f));
                W.Lozenge(d, 10, y + 10, Kit.Orange);
                Kit.Text(d, "wt", "Some allowed food is in other chests. Move it to " +
                    "the pantry, or give the cook a Keep order.", 28, y, DW - 30, 28, 15,
                    Kit.Ink, Kit.Medium, TextAnchor.MiddleLeft);
                y += 36;
            }

            if (listed.Count == 0)
            {
                Kit.Text(d, "nf", _allFoods ? "No food in the pantry or the chests yet."
                    : "No food allowed. Click Allow all, or show all foods and pick some.",
                    0, y, DW, 30, 16, Kit.Muted, Kit.Medium, TextAnchor.MiddleLeft);
                // Returns early, so neither group heading is drawn.
                return y + 40;
            }

            // Cooked foods come before raw ones, and each group keeps the listed order.
            y = Group(d, y, "Cooked", listed.Where(cooked.Contains).ToList(), pantry, allowed, Pantry, Chests);
            y = Group(d, y, "Raw", listed.Where(f => !cooked.Contains(f)).ToList(), pantry, allowed, Pantry, Chests);
            return y;
        }

        /// <summary>A heading and the foods under it, nine to a line.</summary>
        private static float Group(RectTransform d, float y, string label, List<string> foods,
            Pantry pantry, HashSet<string> allowed, Func<string, int> inPantry, Func<string, int> inChests)
        {
            // An empty group draws nothing, not even its heading.
            if (foods.Count == 0) return y;
            string upper = Kit.Spaced(label.ToUpperInvariant());
            float w = Kit.Measure(upper, Kit.Bold, 12);
            Kit.Text(d, "g", upper, 2, y + 2, w + 4, 18, 12, Kit.Red, Kit.Bold, TextAnchor.MiddleLeft);
            // The rule starts just past the heading text and ends 2 short of DW.
            Kit.Img(d, "gl", w + 14, y + 13, DW - w - 16, 1, null, Kit.Line);
            y += 26;

            // Each cell is drawn 4 narrower than its column, leaving a gap between cells.
            const float CW = DW / 9f, CH = 104f; // a little taller, so a food and a title can sit in it
            const int cols = 9;
            for (int i = 0; i < foods.Count; i++)
            {
                string f = foods[i];
                bool on = allowed.Contains(f);
                int q = inPantry(f), h = inChests(f);
                // Cells fill left to right, nine per row, and rows are 108 apart. Food 10 (i = 9)
                // starts the second row at x = 0, cy = y + 108.
                float x = (i % cols) * CW, cy = y + (i / cols) * (CH + 4);
                // An allowed food with none in the pantry is dimmed as well, since villagers can't
                // reach it.
                bool dimmed = !on || q == 0;
                Image cell = Kit.Img(d, "TXCV_food_" + f, x, cy, CW - 4, CH, null, Kit.Clear, true);
                // The 44-wide icon is centred in the cell.
                W.Slot(cell.transform, "s", (CW - 4 - 44f) / 2, 2, 44f, ExpeditionsPage.ItemIcon(f), "bowl", Kit.Ink, false, dimmed);
                if (on) // the tick marks an allowed food
                {
                    // The tick sits 14 right of the cell's centre, beside the icon.
                    Kit.Panel(cell.transform, "ck", (CW - 4) / 2 + 14, 0, 14, 14, Kit.Red, Kit.RedDark, 1, 2);
                    Kit.Text(cell.transform, "ckt", "✓", (CW - 4) / 2 + 14, 0, 14, 14, 11, Kit.Cream, Kit.Bold, TextAnchor.MiddleCenter);
                }
                Kit.Text(cell.transform, "n", Stations.ItemName(f), 0, 48, CW - 4, 30, 13,
                    dimmed ? Kit.Muted : Kit.Ink, Kit.Medium, TextAnchor.UpperCenter, true);
                Kit.Text(cell.transform, "c",  $"in pantry {q}", 0, 76, CW - 4, 14, 12,
                    dimmed ? Kit.Muted : Kit.Ink, Kit.Bold, TextAnchor.MiddleCenter);
                if (h > 0)
                    Kit.Text(cell.transform, "ch", $"chests {h}", 0, 90, CW - 4, 14, 11,
                        Kit.A(Kit.Muted, dimmed ? 0.7f : 1f), Kit.Medium, TextAnchor.MiddleCenter);

                // The prefab and the on state are captured at build time, so a click asks for the
                // opposite of what the cell showed.
                string prefab = f;
                Kit.Clickable(cell.gameObject, () => { pantry.RequestFood(prefab, !on); Book.Dirty(); }, cell);
                Tip.On(cell.gameObject, tip => WorkPage.TipText(tip, on
                    ? "Allowed. Villagers eat it. Click to stop."
                    : "Not allowed. Click to let villagers eat it."));
            }
            // The grid height is rounded up to whole rows. For example, 10 foods make 2 rows: 2 ×
            // 108 + 8 = 224 below y.
            return y + Mathf.CeilToInt((float)foods.Count / cols) * (CH + 4) + 8;
        }

        /// <summary>One eater on the hungry list.</summary>
        private class Eater
        {
            /// <summary>
            /// The villager this row describes.
            /// </summary>
            public VillagerRecord V;
            public FedLevel Level;
            public bool Low;       // fed, but their last meal was most of the way through their window
            public bool Away;
            /// <summary>
            /// The last meal time from VillageMood. A value of 0 or less shows as "Hasn't eaten
            /// yet".
            /// </summary>
            public double Last;
            /// <summary>
            /// Stays empty when there is nothing to add, and then the note column is skipped.
            /// </summary>
            public string Note = "";
        }

        /// <summary>Who is hungry, with what they have eaten. Worst first.</summary>
        private static float Hungry(RectTransform d, float y, List<VillagerRecord> people)
        {
            double now = VillageHome.Now, day = VillageHome.DayLength;
            List<Eater> rows = new List<Eater>();
            foreach (VillagerRecord v in people)
            {
                if (FamilyRules.IsChild(v, now, day)) continue; // children don't eat
                // Unlike the meal estimate in FoodList, Arriving counts as away here.
                bool away = v.State == VillagerState.Away || v.State == VillagerState.Travelling || v.State == VillagerState.Arriving;
                var e = new Eater { V = v, Away = away };
                double last = VillageMood.LastMeal(v);
                e.Last = last;
                bool glutton = v.Traits.Contains("Glutton");
                // The window runs from the last meal, or from when they joined or were born if that is later.
                double since = Math.Max(last, Math.Max(v.JoinedAt, v.BornAt));
                // IsHungry decides Hungry first. Otherwise a MealValue of 40 or more is WellFed
                // and below that is Fed.
                e.Level = VillageMood.IsHungry(v, last, now, day) ? FedLevel.Hungry
                    : v.MealValue >= 40 ? FedLevel.WellFed : FedLevel.Fed;
                // The window is one day, or 0.7 of a day for a Glutton, and Low means over 85% of
                // it has passed. With a day of 1000, that is after 850, or after 595 for a
                // Glutton. A since of 0 never counts as Low.
                e.Low = e.Level != FedLevel.Hungry && since > 0 && now - since > day * (glutton ? 0.7 : 1) * 0.85;
                // Away reasons take priority. A hungry villager gets HungerWhy, with "injured"
                // reworded. A fed villager who is injured still gets the bed note.
                if (away) e.Note = v.State == VillagerState.Arriving ? "on the way" : v.State == VillagerState.Away ? "on an expedition" : "on the road";
                else if (e.Level == FedLevel.Hungry) { string why = VillageMood.HungerWhy(v); e.Note = why == "injured" ? "injured, eats in bed" : why; }
                else if (v.State == VillagerState.Injured) e.Note = "injured, eats in bed";
                rows.Add(e);
            }
            // The ranks are 0 hungry, 1 running out, 2 fed, 3 well fed and 4 away, and names break
            // ties.
            rows = rows.OrderBy(e => e.Away ? 4 : e.Level == FedLevel.Hungry ? 0 : e.Low ? 1 : e.Level == FedLevel.Fed ? 2 : 3)
                .ThenBy(e => e.V.Name).ToList();
            // Away villagers are never counted as hungry, even when their level is Hungry.
            int hungry = rows.Count(e => !e.Away && e.Level == FedLevel.Hungry);

            Kit.Text(d, "sec", Kit.Spaced("WHO IS HUNGRY"), 0, y, 300, 20, 13, Kit.BrownMid, Kit.Bold, TextAnchor.MiddleLeft);
            // Drawn on the same line as the section title, aligned right.
            Kit.Text(d, "secr", Kit.Spaced((hungry == 0 ? "NOBODY" : hungry + " HUNGRY").ToUpperInvariant()), 0, y, DW, 20, 13,
                hungry > 0 ? Kit.Red : Kit.Muted, Kit.Bold, TextAnchor.MiddleRight);
            Kit.Img(d, "sr1", 0, y + 21, DW, 1, null, Kit.Brown);
            Kit.Img(d, "sr2", 0, y + 23, DW, 1, null, Kit.Brown);
            y += 30;

            if (rows.Count == 0) { Kit.Text(d, "nobody", "No grown villagers yet.", 0, y, DW, 28, 15, Kit.Muted, Kit.Medium, TextAnchor.MiddleLeft); return y + 34; }
            foreach (Eater e in rows)
            {
                string how; Color col;
                // The status label follows the same priority as the sort, so the rows and their
                // labels agree.
                if (e.Away) { how = "Away"; col = Kit.Muted; }
                else if (e.Level == FedLevel.Hungry) { how = "Hungry"; col = Kit.Red; }
                else if (e.Low) { how = "Running out"; col = Kit.Orange; }
                else if (e.Level == FedLevel.WellFed) { how = "Well fed"; col = Kit.Green; }
                else { how = "Fed"; col = Kit.Green; }
                Color name = e.Away ? Kit.Muted : Kit.Ink;
                Kit.Img(d, "rb", 0, y + 30f - 1, DW, 1, null, Kit.Faint);
                W.Lozenge(d, 8, y + 11, col);
                Kit.Text(d, "nm", e.V.Name, 26, y, 230, 30f, 15, name, Kit.Bold, TextAnchor.MiddleLeft);
                Kit.Text(d, "st", how, 260, y, 120, 30f, 15, col, Kit.Bold, TextAnchor.MiddleLeft);
                Kit.Text(d, "ate", e.Last > 0 ? "Ate " + Ago(now - e.Last, day) : "Hasn't eaten yet",
                    385, y, 230, 30f, 14, e.Away ? Kit.Muted : Kit.Hex("3e2a1a"), Kit.Medium, TextAnchor.MiddleLeft);
                if (e.Note.Length > 0) // capital letter and full stop
                {
                    // Capitalises the note and adds a full stop, so "on the road" becomes "On the
                    // road.".
                    string why = char.ToUpperInvariant(e.Note[0]) + e.Note.Substring(1) + ".";
                    Kit.Text(d, "why", why, 620, y, 378, 30f, 14, e.Away ? Kit.Muted : e.Level == FedLevel.Hungry ? Kit.Red : Kit.Hex("3e2a1a"), Kit.Medium, TextAnchor.MiddleLeft);
                }
                y += 30f;
            }
            return y + 6;
        }

        /// <summary>A villager's last meal, said how long ago.</summary>
        private static string Ago(double secs, double day)
        {
            // Converts elapsed time to in-game hours, treating one day as 24. With a day of 1200,
            // 150 gives 3 hours. Negative values are clamped to 0.
            double h = Math.Max(0, secs) / day * 24;
            if (h < 1) return "less than an hour ago";
            // Since h is at least 1 here, n is at least 1. For example, 1.4 gives "about 1 hour
            // ago".
            if (h < 36) { int n = (int)Math.Round(h); return "about " + n + " hour" + (n == 1 ? "" : "s") + " ago"; }
            // Math.Round rounds halves to even: 36 hours (1.5) gives 2 and 60 hours (2.5) also
            // gives 2. Here h is at least 36, so days is at least 2 and the plural always fits.
            int days = (int)Math.Round(h / 24);
            return "about " + days + " days ago";
        }
    }
}
