/*
 * Builds the village book's work page: a scrolling list of every workplace on the left, and the
 * chosen one's page on the right. On each render, Build calls Places to gather stations, the
 * kitchen, brewing, fishing, the farm, forests, pastures and hives into Place records. Each record
 * carries a Detail delegate that draws its right-hand page. The selection is a place key in _sel,
 * set by OnShow from the object a banner was opened on or by clicking a row; it falls back to the
 * first place when its key is gone. Settings change through the owning object's Request calls, and
 * most clicks end with Book.Dirty so the page draws again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Farming;
using MELVINEX.Village.Forestry;
using MELVINEX.Village.Core;
using MELVINEX.Village.Food;
using MELVINEX.Village.Ranching;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Villagers;
using UnityEngine;
using UnityEngine.UI;

namespace MELVINEX.Village.Gui
{
    // What the village's people do, and what each place's workers produce.
    // Left: every place, each with its workers and its state. Right: the
    // chosen place, with its orders and settings.
    internal class WorkPage : BookPage
    {
        /// <summary>
        /// Matches the "work" key that the forest page's village button passes to Pages.Open to
        /// reopen this page for another village.
        /// </summary>
        public override string Key => "work";
        public override string Title => "Work";

        /// <summary>
        /// Scroll offsets of the two areas, held on the page so they survive each rebuild;
        /// ScrollArea reads and writes them through the getter and setter lambdas in Build.
        /// _detailScroll goes back to 0 whenever a different place is chosen.
        /// </summary>
        private float _listScroll, _detailScroll;

        /// <summary>
        /// Used as the width of captions, hover tips and some labels, not of the list column, which
        /// Build draws 292 wide.
        /// </summary>
        private const float ListW = 300;
        /// <summary>
        /// The detail column starts at 342 and is 670 wide, so it reaches 1012; the divider at 314
        /// sits between it and the 292-wide list.
        /// </summary>
        private const float DX = 342;
        private const float DW = 670;

        /// The selected place's key.
        string _sel = "";

        /// The amount the fisher keeps in stock, once read from the pantry.
        int _fishKeep = -1;
        /// <summary>
        /// The pantry that _fishKeep was read from; when the fisher page shows a different pantry,
        /// Fisher reads the stock again.
        /// </summary>
        Pantry _fishPantry;

        /// <summary>A banner opens directly on the place it was clicked on.</summary>
        public override void OnShow(object select)
        {
            // Each branch turns the clicked object into the same key Places builds for its row, so
            // Build can find it. Any other object leaves the selection as it was.
            if (select is string key && key.Length > 0)
            {
                _sel = key == "shore" ? "fishing" : key;  // the old row's key
                _detailScroll = 0;
            }
            else if (select is Smelter smelter)
            {
                // A station's key is "st:" plus its network id, the form Places uses for station
                // rows.
                _sel = "st:" + Id(smelter);
                _detailScroll = 0;
            }
            else if (select is FieldMarker field)
            {
                // Only forest markers have rows of their own; any other field marker opens the
                // single farm row.
                _sel = field.IsForest ? "forest:" + Id(field) : "farm";
                _detailScroll = 0;
            }
            else if (select is Pasture pasture)
            {
                _sel = "pasture:" + Id(pasture);
                _detailScroll = 0;
            }
            else if (select is Pantry)
            {
                // A pantry opens the kitchen row and a fermenter the brewing row.
                _sel = "kitchen";
                _detailScroll = 0;
            }
            else if (select is Fermenter)
            {
                _sel = "brewing";
                _detailScroll = 0;
            }
        }

        /// <summary>
        /// Gives the string of an object's ZDO uid, or an empty string when the object has no
        /// ZNetView or the view is not valid. Place keys are built from it, so two renders of the
        /// same object give the same key.
        /// </summary>
        internal static string Id(Component c)
        {
            var v = c != null ? c.GetComponent<ZNetView>() : null;
            return v != null && v.IsValid() ? v.GetZDO().m_uid.ToString() : "";
        }

        public override void Build(RectTransform card, Book book)
        {
            var v = book.Banner;
            // Perf.Now and Perf.Add bracket each stage, so the places, the list, the detail and
            // the fit are timed under their own names.
            var t0 = Perf.Now;
            var places = Places(v);
            Perf.Add("ui/work:places", t0);
            t0 = Perf.Now;
            // When the chosen key is no longer among the places, the first place is chosen
            // instead. With no places at all the key stays as it was and the empty message shows.
            if (places.Count > 0 && places.All(p => p.Key != _sel)) _sel = places[0].Key;

            // Left, the places.
            // Every row is 44 tall so the whole column can be measured first and
            // scrolled if there are many of them.
            var listH = 0f; string lastGroup = null;
            // A caption is counted each time the group changes from the row before, so a group's
            // rows must come together, which is how Places adds them. Example: a group of two and
            // a group of three give 2 captions of 22 and 5 rows of 44, 264 in all.
            foreach (var p in places)
            {
                if (p.Group != lastGroup) { listH += 22; lastGroup = p.Group; }
                listH += 44;
            }
            // The list is given its full measured height up front, so it knows how far it can
            // scroll.
            var list = ScrollArea.Make(card, "places", 0, 0, 292, 620, listH, () => _listScroll, s => _listScroll = s);
            // This second pass must add the same 22 and 44 steps as the measuring loop, or rows
            // would fall outside the measured height.
            float y = 0; lastGroup = null;
            foreach (var p in places)
            {
                if (p.Group != lastGroup)
                {
                    var cap = Kit.Spaced(p.Group.ToUpperInvariant());
                    var cw = Kit.Measure(cap, Kit.Bold, 12);
                    Kit.Text(list.Content, "g", cap, 10, y + 2, cw + 4, 18, 12, Kit.Red, Kit.Bold);
                    // The rule starts 10 past the caption's measured width and is shortened by
                    // that width, so it always ends at x 282.
                    Kit.Img(list.Content, "gl", 10 + cw + 10, y + 13, 262 - cw, 1, null, Kit.Line);
                    y += 22; lastGroup = p.Group;
                }
                bool on = p.Key == _sel;
                // The chosen row gets a faint red fill and a red border; other rows get a clear
                // box of the same rounded shape.
                var row = Kit.Img(list.Content, "TXCV_place_" + p.Key, 0, y, 288, 42, on ? Kit.Box(Kit.A(Kit.Red, 0.09f), Kit.Red, 1.5f, 3) : Kit.Box(Kit.Clear, Kit.Clear, 0, 3));
                Icons.Draw(row.transform, p.Icon, 10, 8, 26, Kit.Ink);
                Kit.Text(row.transform, "n", p.Name, 46, 3, 170, 20, 16, Kit.Ink, Kit.Bold);
                // The state goes in the corner, not next to the name: at this width
                // the two collide.
                Kit.Text(row.transform, "s", p.Sub, 46, 22, 170, 16, 13, Kit.Hex("3e2a1a"), Kit.Medium);
                // The state label spans the row less 10 and is anchored right, so it sits in the
                // row's right corner whatever its length.
                Kit.Text(row.transform, "st", p.State, 0, 0, 278, 42, 14, p.StateColor, Kit.Bold, TextAnchor.MiddleRight);
                // Each handler captures its own row's key.
                var key = p.Key;
                // The chosen row gets no click handler. Clicking another row selects it, scrolls
                // the detail back to the top and asks for a redraw.
                if (!on) Kit.Clickable(row.gameObject, () => { _sel = key; _detailScroll = 0; Book.Dirty(); }, row);
                y += 44;
            }
            list.Apply();

            // Right: the chosen place.
            Perf.Add("ui/work:list", t0);
            var t1 = Perf.Now;
            // A 1-wide line at x 314, between the list and the detail.
            Kit.Img(card, "div", 314, 0, 1, 620, null, Kit.Faint);
            // The detail area starts with a content height of 620, the same as its view. Its real
            // height is only known once the place has drawn itself, and Fit is called after that.
            var scroll = ScrollArea.Make(card, "detail", DX, 0, DW, 620, 620, () => _detailScroll, s => _detailScroll = s);
            var d = scroll.Content;
            // Null only when there are no places, since the earlier check otherwise moved _sel to
            // the first one.
            var shown = places.FirstOrDefault(p => p.Key == _sel);
            if (shown == null)
            {
                Kit.Text(d, "none", "No workplaces yet. Build a smelter, kiln, windmill or spinning wheel, hoe some ground, set a field marker to Forest or close a fence with a gate, and they show up here.", 0, 0, DW, 120, 18, Kit.Muted, Kit.Medium, TextAnchor.UpperLeft, true);
                // Returns before Fit runs and before the detail timing is recorded.
                return;
            }
            // The Place's Detail delegate draws into the scroll content; each one captures the
            // object its row was built from.
            shown.Detail(d, book);
            Perf.Add("ui/work:detail", t1);
            var t2 = Perf.Now;
            scroll.Fit(card, DX, 0, 666);
            Perf.Add("ui/work:fit", t2);
        }

        // ---------------------------------------------------------------- the list

        class Place
        {
            /// <summary>
            /// Key must match what OnShow makes for the same object. Group decides the caption
            /// above the row, Sub fills the row's second line and State its right corner.
            /// </summary>
            public string Key, Group, Name, Sub, State;
            public string Icon;              // an Icons name, drawn before the row's name
            public Color StateColor;
            /// <summary>
            /// Draws the place's right-hand page into the given content; it is only called for the
            /// chosen place, once per render.
            /// </summary>
            public Action<RectTransform, Book> Detail;
        }

        /// <summary>Whether anyone of a role in this village is on an active job.</summary>
        static bool Busy(Village.VillageBanner v, string role) =>
            VillagerBody.All.Any(b => b != null && b.Role == role && b.VillageId == v.Id && b.Job != null && b.Job.Active);

        /// <summary>The living villagers of a role, by name.</summary>
        static List<string> NamesOf(Village.VillageBanner v, string role) =>
            VillageHome.Load(v).Where(x => x.IsAlive && x.Role == role).Select(x => x.Name).ToList();

        /// <summary>"Cooked by A, B", or what to say when there is nobody.</summary>
        static string ByLine(string verb, List<string> names, string nobody) =>
            names.Count > 0 ? verb + " by " + string.Join(", ", names.ToArray()) : nobody;

        /// <summary>
        /// Builds the rows fresh on each render, in the order they are listed: stations, food and
        /// drink, the farm, forests, pastures, then hives.
        /// </summary>
        List<Place> Places(Village.VillageBanner v)
        {
            var ps = new List<Place>();
            // Living villagers are loaded once here and read by the local Alive helper, so the
            // food, farm, forest and pasture rows do not load them again.
            var people = VillageHome.Load(v).Where(x => x.IsAlive).ToList();
            List<string> Alive(string role) =>
                people.Where(x => x.Role == role).Select(x => x.Name).ToList();
            // Builds a Food and drink row. Its state is "No worker" when nobody living has the
            // role; otherwise it is "Working" while one of them has an active job in this village,
            // and "Idle" if not. The colour follows the same choice.
            Place FoodPlace(string key, string name, string icon, string role, string verb, string nobody, Action<RectTransform, Book> detail)
            {
                var names = Alive(role);
                bool busy = Busy(v, role);
                return new Place { Key = key, Group = "Food and drink", Name = name, Icon = icon,
                    Sub = ByLine(verb, names, nobody),
                    State = names.Count == 0 ? "No worker" : busy ? "Working" : "Idle",
                    StateColor = names.Count == 0 ? Kit.Red : busy ? Kit.Green : Kit.Muted,
                    Detail = detail };
            }
            var stations = Jobs.Stations.In(v);
            // Stations are sorted by display name, so the list order holds steady between renders.
            foreach (var st in stations.OrderBy(x => Jobs.Stations.Name(x)))
            {
                var orders = Jobs.Stations.Orders(st);
                // A station counts as working whenever it has anything queued, whoever is near it.
                bool busy = Jobs.Stations.Queued(st) > 0;
                // A tender is named when their active job targets a point within 4 of the station,
                // or when they stand within 3 of it.
                var tenders = WorkingAt(st.transform.position, 4f, "tender");
                // The second line names the tenders there now. With none, it gives the order
                // count, such as "1 order" or "3 orders", or "no orders".
                ps.Add(new Place { Key = "st:" + Id(st), Group = "Stations", Name = Jobs.Stations.Name(st), Icon = StationIcon(st),
                    Sub = tenders.Count > 0 ? string.Join(", ", tenders.ToArray()) : orders.Count == 0 ? "no orders" : $"{orders.Count} order{(orders.Count == 1 ? "" : "s")}",
                    State = busy ? "Working" : "Idle", StateColor = busy ? Kit.Green : Kit.Muted,
                    Detail = (d, b) => Station(d, b, st) });
            }

            // The kitchen and brewing both need a pantry, which holds their orders.
            var pantry = Pantry.In(v).FirstOrDefault();
            // Without a pantry neither the kitchen nor the brewing row appears, and a selection of
            // either falls back to the first place.
            if (pantry != null)
            {
                // Both rows are built from the same pantry; their pages split its orders by role.
                ps.Add(FoodPlace("kitchen", "Kitchen", "pantry", "cook", "Cooked", "no cook", (d, b) => Kitchen(d, b, pantry)));
                ps.Add(FoodPlace("brewing", "Brewing", "bottle", "alchemist", "Brewed", "no alchemist", (d, b) => Brewing(d, b, pantry)));
            }

            // Fishing, always: its page says when a pantry is missing.
            {
                // The fishing page looks the pantry up again each time, so a pantry built later
                // shows there without reselecting.
                ps.Add(FoodPlace("fishing", "Fishing", "fish", "fisher", "Fished", "no fisher", (d, b) => Fishing(d, b, v)));
            }

            // Farming is one row for all hoed ground in the village. Its state is "No worker"
            // without a living farmer, "Idle" when no crop is chosen, and "Working" otherwise.
            var farm = Farm.Of(v);
            var crops = farm.Crops;
            var farmers = Alive("farmer");
            ps.Add(new Place { Key = "farm", Group = "Farm", Name = "Farming", Icon = "carrot",
                Sub = crops.Count > 0 ? string.Join(", ", crops.Select(Jobs.Stations.ItemName).ToArray()) : "no crops picked",
                State = farmers.Count == 0 ? "No worker" : crops.Count == 0 ? "Idle" : "Working",
                StateColor = farmers.Count == 0 ? Kit.Red : crops.Count == 0 ? Kit.Muted : Kit.Green,
                Detail = (d, b) => FarmDetail(d, b, v) });

            // One place per forest marker: trees are not on a farm, so they stand
            // apart, with their own settings.
            var lumberjacks = Alive("lumberjack");
            // Each forest marker of the village gets a row, named by its direction from the
            // banner; its state only asks whether any lumberjack is alive.
            foreach (var zone in FieldWork.Forests(v))
            {
                ps.Add(new Place { Key = "forest:" + Id(zone), Group = "Forests", Name = ForestName(v, zone), Icon = "forest",
                    Sub = lumberjacks.Count > 0 ? string.Join(", ", lumberjacks.ToArray()) : "no lumberjack",
                    State = lumberjacks.Count == 0 ? "No worker" : "Working",
                    StateColor = lumberjacks.Count == 0 ? Kit.Red : Kit.Green,
                    Detail = (d, b) => Forest(d, b, v, zone) });
            }

            // Every pasture's row names all living keepers, not only those at that pasture.
            var keepers = Alive("keeper");
            foreach (var pasture in Pasture.In(v))
            {
                // A pasture with no kind yet is called "Empty pasture" and gets the boar icon.
                var kind = pasture.Kind;
                ps.Add(new Place { Key = "pasture:" + Id(pasture), Group = "Pastures",
                    Name = (kind?.Name ?? "Empty") + " pasture", Icon = PastureIcon(kind),
                    Sub = keepers.Count > 0 ? string.Join(", ", keepers.ToArray()) : "no keeper",
                    State = keepers.Count == 0 ? "No worker" : "Working",
                    StateColor = keepers.Count == 0 ? Kit.Red : Kit.Green,
                    Detail = (d, b) => PastureDetail(d, b, v, pasture) });
            }

            // Beehives are not a pasture, but the keeper tends them and they are
            // where the village's honey comes from, so one row covers them all.
            var hives = KeeperJob.Hives(v);
            // The Bees row only appears when at least one hive is found, and its Detail keeps this
            // render's list of hives.
            if (hives.Count > 0)
                ps.Add(new Place { Key = "hives", Group = "Bees", Name = "Beehives", Icon = "hive",
                    Sub = $"{hives.Count} hive{(hives.Count == 1 ? "" : "s")}",
                    State = keepers.Count == 0 ? "No worker" : "Working",
                    StateColor = keepers.Count == 0 ? Kit.Red : Kit.Green,
                    Detail = (d, b) => Hives(d, b, v, hives) });
            return ps;
        }

        /// <summary>The icon for a station's row, from its prefab name.</summary>
        static string StationIcon(Smelter s)
        {
            // The name is lower-cased and tested for substrings in a fixed order, so a name
            // holding both "kiln" and "windmill" gets the kiln icon. A name that matches none is
            // drawn as a smelter.
            var key = Utils.GetPrefabName(s.gameObject).ToLowerInvariant();
            return key.Contains("kiln") ? "kiln" : key.Contains("windmill") ? "windmill" : key.Contains("spinning") ? "wheel" : "smelter";
        }

        /// <summary>The icon for a pasture's kind of animal.</summary>
        static string PastureIcon(Animals.Kind k)
        {
            // A null kind gives an empty key, which falls through every test to the boar icon.
            // Both "hen" and "chicken" give the hen, and the order of the tests decides names that
            // match more than one.
            var key = k?.Key.ToLowerInvariant() ?? "";
            return key.Contains("wolf") ? "wolf" : key.Contains("hen") || key.Contains("chicken") ? "hen"
                : key.Contains("lox") ? "lox" : key.Contains("asksvin") ? "lizard" : "boar";
        }

        /// <summary>What to call a forest marker: named from the village by
        /// direction, so three of them are three lines and not three
        /// "Forest"s. A marker within six metres of the banner is the
        /// "Village forest".</summary>
        internal static string ForestName(Village.VillageBanner v, FieldMarker f)
        {
            // Distance is measured on the ground plane only, so height does not change the name.
            var p = f.Position;
            float d = MELVINEX.Village.Core.VillageRules.DistanceXZ(p.x, p.z, v.Position.x, v.Position.z);
            // Example: a marker 4 away is the "Village forest"; one 40 away for which Compass
            // gives "NE" is the "North-east forest".
            if (d < 6f) return "Village forest";
            // Compass is asked from the banner towards the marker, so the word says on which side
            // of the village the forest lies.
            string dir = MELVINEX.Village.Core.VillageRules.Compass(v.Position.x, v.Position.z, p.x, p.z);
            // The compass's letters, spelled out for people who are not reading one.
            dir = dir == "N" ? "North" : dir == "S" ? "South" : dir == "E" ? "East" : dir == "W" ? "West"
                : dir == "NE" ? "North-east" : dir == "NW" ? "North-west" : dir == "SE" ? "South-east" : dir == "SW" ? "South-west" : dir;
            // Any compass value other than the eight spelled out is used as it stands.
            return $"{dir} forest";
        }

        /// <summary>Which people of a role are at a workplace right now: on a
        /// job aimed at it, or standing near it.</summary>
        internal static List<string> WorkingAt(Vector3 at, float r, string role)
        {
            var names = new List<string>();
            // Goes over every villager body in the scene, not only this village's. A body counts
            // when its active job targets a point within r of the place, or when it stands within
            // three quarters of r; with r at 4 those are 4 and 3.
            foreach (var b in VillagerBody.All)
            {
                // Bodies without a ZDO are skipped along with nulls and other roles.
                if (b == null || b.Zdo == null || b.Role != role) continue;
                // Working at it now includes walking to it and walking home.
                if (b.Job != null && b.Job.Active && Vector3.Distance(b.Job.Target, at) <= r
                    || Vector3.Distance(b.transform.position, at) <= r * 0.75f)
                    names.Add(b.VillagerName);
            }
            // Distinct drops a name that appears twice, as two bodies with the same name would
            // give.
            return names.Distinct().ToList();
        }

        /// <summary>The working line at the foot of every place's page.</summary>
        internal static float WorkersLine(Transform d, float y, List<string> here, string nobodyNote = null)
        {
            // A two-high rule across the detail width, then the caption, then either the names of
            // those present or "Nobody here right now" with the note after a dot when one is
            // given.
            Kit.Img(d, "wr", 0, y, DW, 2, null, Kit.Brown);
            Kit.Text(d, "wl", Kit.Spaced("WORKERS"), 0, y + 8, 120, 22, 12, Kit.BrownMid, Kit.Bold);
            string line = here.Count > 0 ? $"Working here now. <b>{string.Join(", ", here.ToArray())}</b>"
                : "Nobody here right now" + (nobodyNote != null ? " · " + nobodyNote : "");
            Kit.Text(d, "wv", line, 96, y + 8, DW - 96, 22, 16, Kit.Ink, Kit.Medium);
            // Callers carry on 36 below where the line started.
            return y + 36;
        }

        // --------------------------------------------------- the page's own tools

        internal static float Header(Transform d, string title, string state, Color stateColor, string sub, float rightReserve = 0)
        {
            // The state tag goes 14 to the right of the measured title width, so it follows the
            // title whatever its length.
            float w = Kit.Measure(title, Kit.Bold, 30);
            Kit.Text(d, "title", title, 0, 0, w + 4, 40, 30, Kit.Ink, Kit.Bold);
            if (state != null) W.StateTag(d, state, w + 14, 11, stateColor);
            // rightReserve narrows the subtitle so it does not run under something at the right,
            // such as the station's fuel gauge at x 500 with a reserve of 190.
            if (sub != null) Kit.Text(d, "sub", sub, 0, 40, DW - rightReserve, 22, 16, Kit.Ink, Kit.Medium);
            // The double rule sits at 66 and 68, under the 40-high title and the 22-high subtitle;
            // callers continue at the 82 returned.
            Kit.Img(d, "h1", 0, 66, DW, 1, null, Kit.Brown);
            Kit.Img(d, "h2", 0, 68, DW, 1, null, Kit.Brown);
            return 82;
        }

        /// <summary>A caption line, with an optional note on the right. Returns y below.</summary>
        internal static float Section(Transform d, string label, float y, string right = null)
        {
            // The caption is upper-cased and spaced out. The optional right note spans the whole
            // detail width but is anchored right.
            Kit.Text(d, "sec", Kit.Spaced(label.ToUpperInvariant()), 0, y, ListW, 20, 13, Kit.BrownMid, Kit.Bold);
            if (right != null) Kit.Text(d, "secr", Kit.Spaced(right.ToUpperInvariant()), 0, y, DW, 20, 13, Kit.Muted, Kit.Bold, TextAnchor.MiddleRight);
            return y + 24;
        }

        /// <summary>The double rule under a caption, in the kit's colour.</summary>
        internal static void DoubleRule(Transform d, float y, float w = DW)
        {
            Kit.Img(d, "d1", 0, y, w, 1, null, Kit.Brown);
            Kit.Img(d, "d2", 0, y + 2, w, 1, null, Kit.Brown);
        }

        /// <summary>Lets a label shrink its words to fit its box, down to a smallest size.</summary>
        static void FitIn(Text t, int min)
        {
            // Best fit shrinks the text from its current size down to min, so a long item name
            // stays inside its cell; wrapping with truncation keeps it within the box's height.
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            t.resizeTextMaxSize = t.fontSize;
            t.resizeTextMinSize = min;
            t.resizeTextForBestFit = true;
            t.lineSpacing = 0.9f;
        }

        /// <summary>A hover tip's dark box, sized to its words.</summary>
        internal static void TipText(RectTransform host, string text)
        {
            // The box starts 10 high. Its height is then set from the text's preferred height plus
            // 14, so it grows to however many lines the tip wraps to at 280 wide.
            var box = Kit.Rect(host, "tt", 0, 4, ListW, 10);
            float h = Kit.Text(box, "t", text, 10, 7, 280, 10, 14, Kit.Cream, Kit.Medium, TextAnchor.UpperLeft, true).preferredHeight + 14;
            box.sizeDelta = new Vector2(ListW, h);
            // The background is added last but moved to the first sibling, so it draws behind the
            // text.
            Kit.Img(box, "bg", 0, 0, ListW, h, Kit.Box(Kit.Ink, Kit.Ink, 0, 3)).transform.SetAsFirstSibling();
        }

        /// <summary>What an order list picks from and keeps between renders.</summary>
        readonly Dictionary<string, NewOrder> _new = new Dictionary<string, NewOrder>();
        /// <summary>
        /// _new holds each station's draft order under its place key, and _kNew holds the kitchen's
        /// and brewing's drafts under "c" and "a". Both live as long as the page object does, so a
        /// half-set order survives each redraw.
        /// </summary>
        readonly Dictionary<string, NewOrder> _kNew = new Dictionary<string, NewOrder>();
        /// <summary>
        /// A draft starts as Keep, with 20 of an output not yet chosen.
        /// </summary>
        class NewOrder { public string Output = ""; public OrderMode Mode = OrderMode.Keep; public int N = 20; }
        /// <summary>
        /// Returns the station's draft, creating it on first use. If the drafted output is not
        /// among the station's outputs now, the first output takes its place; with no outputs it is
        /// left as it was.
        /// </summary>
        NewOrder NewFor(string key, List<string> outputs)
        {
            if (!_new.TryGetValue(key, out var n)) _new[key] = n = new NewOrder();
            if (outputs.Count > 0 && !outputs.Contains(n.Output)) n.Output = outputs[0];
            return n;
        }

        // ----------------------------------------------------------- a workplace

        void Station(RectTransform d, Book book, Smelter s)
        {
            var v = book.Banner;
            var chests = Jobs.Stations.Chests(v);
            var orders = Jobs.Stations.Orders(s);
            int queued = Jobs.Stations.Queued(s);
            int waiting = Jobs.Stations.Waiting(s);
            string fuel = Jobs.Stations.FuelName(s);

            // With anything queued, the subtitle shows the queue and, when some are waiting, a red
            // count ready to collect, as in "3 queued · 2 ready to collect". Otherwise it says
            // there are no orders, or that the orders wait for what they need.
            string doing = queued > 0
                ? $"{queued} queued" + (waiting > 0 ? $" · <b><color={Kit.Rich(Kit.Red)}>{waiting} ready to collect</color></b>" : "")
                : orders.Count == 0 ? "No orders yet" : "Waiting for what it needs";
            // A reserve of 190 keeps the subtitle clear of the fuel gauge when the station takes
            // fuel.
            float y = Header(d, Jobs.Stations.Name(s), queued > 0 ? "Working" : "Idle",
                queued > 0 ? Kit.Green : Kit.Hex("6b5a44"), doing, fuel.Length > 0 ? 190 : 0);

            // The fuel the station has.
            if (fuel.Length > 0)
            {
                // cap is at least 1, so the fill fraction never divides by zero. Example: 10 fuel
                // of 20 fills 168 × 0.5 = 84 of the bar; fuel above cap is clamped to a full bar.
                float have = Jobs.Stations.Fuel(s), cap = Mathf.Max(1, s.m_maxFuel);
                Kit.Text(d, "fl", Kit.Spaced(Jobs.Stations.ItemName(fuel).ToUpperInvariant()), 500, 14, 170, 18, 13, Kit.BrownMid, Kit.Bold);
                Kit.Text(d, "fv", $"{Mathf.FloorToInt(have)} / {Mathf.RoundToInt(cap)}", 500, 14, 170, 18, 16, Kit.Ink, Kit.Bold, TextAnchor.MiddleRight);
                Kit.Panel(d, "fb", 500, 37, 170, 10, Kit.A(Kit.Brown, 0.14f), Kit.Hex("8a6a48"), 1, 5);
                // The fill is only drawn for fuel above zero, inset 1 inside the 170-wide frame.
                if (have > 0) Kit.Panel(d, "ff", 501, 38, 168 * Mathf.Clamp01(have / cap), 8, Kit.Ink, Kit.Ink, 0, 4);
            }

            // The orders, as rows that can be moved, raised and dropped.
            y = Section(d, "Orders", y, "Top runs first");
            if (orders.Count == 0)
            {
                Kit.Panel(d, "empty", 0, y, DW, 60, Kit.Clear, Kit.Faint, 1.5f, 3);
                Kit.Text(d, "et", "No orders yet. Add the first order below.", 0, y, DW, 60, 16, Kit.Brown, Kit.Medium, TextAnchor.MiddleCenter);
                y += 72;
            }
            // Each order row is 58 high. Its moves and its removal do not touch the list here;
            // they ask the station for the change, and the click redraws the page.
            for (int i = 0; i < orders.Count; i++)
            {
                var o = orders[i];
                // Stock is what the village chests hold, which a Keep order measures its progress
                // against.
                int stock = Jobs.Stations.CountInChests(chests, o.Output);
                OrderRow(d, y, i, orders.Count, o,
                    stock: stock,
                    up: () => Jobs.Stations.RequestMove(s, o.Output, -1),
                    down: () => Jobs.Stations.RequestMove(s, o.Output, 1),
                    remove: () => Jobs.Stations.RequestOrder(s, OrderMode.Off, 0, o.Output));
                y += 58;
            }
            y += 14;

            // The new order: what to make, whether to keep it in stock or make a number, how much.
            var outputs = Jobs.Stations.Outputs(s);
            // The draft is keyed by the station's place key, so each station keeps its own.
            var n = NewFor("st:" + Id(s), outputs);
            Kit.Text(d, "noh", Kit.Spaced("NEW ORDER"), 0, y, ListW, 20, 13, Kit.BrownMid, Kit.Bold);
            DoubleRule(d, y + 21);
            y += 34;
            float nx = 0;
            // Only the first seven outputs are offered, 90 apart, so the last 80-wide cell ends at
            // 620.
            foreach (var o in outputs.Take(7))
            {
                bool on = o == n.Output;
                int stock = Jobs.Stations.CountInChests(chests, o);
                var cell = Kit.Img(d, "TXCV_out_" + o, nx, y, 80, 94, on ? Kit.Box(Kit.A(Kit.Red, 0.1f), Kit.Red, 2f, 3) : Kit.Box(Kit.Clear, Kit.Clear, 0, 3));
                W.Slot(cell.transform, "ic", 18, 6, 44, ExpeditionsPage.ItemIcon(o), "ingot");
                Kit.Text(cell.transform, "n", Jobs.Stations.ItemName(o), 0, 52, 80, 18, 14, Kit.Ink, Kit.Medium, TextAnchor.MiddleCenter);
                Kit.Text(cell.transform, "s", stock.ToString(), 0, 70, 80, 18, 14, stock > 0 ? Kit.Ink : Kit.Muted, Kit.Bold, TextAnchor.MiddleCenter);
                // The chosen cell gets no click handler.
                if (!on) Kit.Clickable(cell.gameObject, () =>
                {
                    n.Output = o;
                    // Picking an order that is already running loads its numbers too,
                    // so the second click shows what it keeps and what it asked for.
                    var existing = Jobs.Stations.Orders(s).FirstOrDefault(x => x.Output == o);
                    // Without an existing order only the output changes, and the mode and amount
                    // last set are kept.
                    if (existing != null) { n.Mode = existing.Mode; n.N = existing.Target; }
                    Book.Dirty();
                }, cell);
                nx += 90;
            }
            // 104 covers the 94-high cells and a gap.
            y += 104;
            // The same button adds and changes an order: the station is asked for one with the
            // draft's mode, amount and output. exists only changes the button's words.
            OrderControls(d, y, "st", n,
                add: () => { Jobs.Stations.RequestOrder(s, n.Mode, n.N, n.Output); Book.Dirty(); },
                exists: orders.Any(o => o.Output == n.Output));
            y += 56;

            // What the chosen order is made from, and who runs the station.
            string input = Jobs.Stations.InputFor(s, n.Output);
            // Holds the chosen order's input and, for a station that burns fuel, the fuel; empty
            // names are skipped when drawing.
            var want = new List<string> { input };
            if (fuel.Length > 0) want.Add(fuel);
            Kit.Img(d, "sband", 0, y, DW, 30, null, Kit.A(Kit.Brown, 0.06f));
            Kit.Text(d, "sl", Kit.Spaced("IN THE VILLAGE CHESTS"), 10, y, 220, 30, 12, Kit.BrownMid, Kit.Bold);
            float sx = 200;
            foreach (var name in want.Where(x => !string.IsNullOrEmpty(x)))
            {
                var icon = ExpeditionsPage.ItemIcon(name);
                if (icon != null) { var im = Kit.Img(d, "si", sx, y + 5, 20, 20, icon); im.preserveAspect = true; }
                var cell = $"{Jobs.Stations.ItemName(name)} <b>{Jobs.Stations.CountInChests(chests, name)}</b>";
                Kit.Text(d, "st", cell, sx + 24, y, 160, 30, 14, Kit.Ink, Kit.Medium);
                // Each entry moves the next one along by its icon, its measured text and a gap of
                // 16, so the entries sit side by side whatever their lengths.
                sx += 24 + Kit.Measure(cell, Kit.Medium, 14) + 16;
            }
            y += 42;
            // The note names every living tender of the village, while the line's main text names
            // only those at this station now.
            var tenders = VillageHome.Load(v).Where(p => p.IsAlive && p.Role == "tender").Select(p => p.Name).ToList();
            WorkersLine(d, y, WorkingAt(s.transform.position, 4f, "tender"),
                tenders.Count == 0 ? "no station tender in the village yet" : "the tenders are " + string.Join(", ", tenders.ToArray()));
        }

        /// <summary>One order row: its number, item, mode and progress, with the moves and the removal.</summary>
        internal static void OrderRow(Transform d, float y, int i, int count, StationOrder o,
            int stock, Action up, Action down, Action remove, string extra = null)
        {
            // A row is 58 high: a faint rule at its foot, the number, the icon, the name with its
            // mode, a progress bar, then the move arrows and the cross at the right.
            Kit.Img(d, "ob", 0, y + 57, DW, 1, null, Kit.Faint);
            Kit.Text(d, "on", (i + 1).ToString(), 6, y, 18, 58, 15, Kit.Muted, Kit.Bold);
            W.Slot(d, "oi", 38, y + 7, 44, ExpeditionsPage.ItemIcon(o.Output), "ingot");
            Kit.Text(d, "onm", Jobs.Stations.ItemName(o.Output), 96, y + 8, 170, 22, 17, Kit.Ink, Kit.Bold);
            Kit.Text(d, "omd", o.Mode == OrderMode.Keep ? $"Keep in stock {o.Target}" : $"Make {o.Target}", 96, y + 30, 170, 20, 14, Kit.Hex("3e2a1a"), Kit.Medium);

            // Progress is the chest stock for a Keep order and the count made for a Make order.
            // Example: Keep 20 with 15 in stock reads "15 of 20", with the bar three quarters
            // full.
            int have = o.Mode == OrderMode.Keep ? stock : o.Made;
            float bx = 280, bw = 298;
            // A caller's extra text, such as the mead line, replaces the progress words but not
            // the bar.
            Kit.Text(d, "opt", extra ?? (o.Mode == OrderMode.Keep ? $"{have} of {o.Target}" : $"{o.Made} made of {o.Target}"), bx, y + 8, bw, 20, 14, Kit.Ink, Kit.Bold, TextAnchor.MiddleRight);
            // A target of 0 gives an empty bar rather than a division by zero.
            W.Progress(d, bx, y + 32, bw, o.Target > 0 ? (float)have / o.Target : 0f, Kit.Red);

            float rx = 592;
            // The first row has no up arrow and the last has no down arrow, so a single order has
            // neither.
            if (i > 0)
            {
                var u = Kit.Img(d, "TXCV_up_" + o.Output, rx, y + 7, 28, 20, Kit.Box(Kit.Paper, Kit.Brown));
                W.Chevron(u.transform, 14, 10f, Kit.Ink, true);
                Kit.Clickable(u.gameObject, () => { up(); Book.Dirty(); }, u);
            }
            if (i < count - 1)
            {
                var dn = Kit.Img(d, "TXCV_down_" + o.Output, rx, y + 30, 28, 20, Kit.Box(Kit.Paper, Kit.Brown));
                W.Chevron(dn.transform, 14, 9f, Kit.Ink);
                Kit.Clickable(dn.gameObject, () => { down(); Book.Dirty(); }, dn);
            }
            var x = Kit.Img(d, "TXCV_remove_" + o.Output, 634, y + 14, 30, 30, Kit.Box(Kit.Clear, Kit.Hex("8a6a48"), 1.5f, 15));
            // Two thin bars, centred at 15,-15 in the 30-wide round box and turned 45 and -45
            // degrees, draw the cross.
            for (int k = 0; k < 2; k++)
            {
                var bar = Kit.Rect(x.transform, "x", 0, 0, 13, 1.5f);
                bar.pivot = new Vector2(0.5f, 0.5f);
                bar.anchoredPosition = new Vector2(15, -15);
                bar.localRotation = Quaternion.Euler(0, 0, k == 0 ? 45 : -45);
                bar.gameObject.AddComponent<Image>().color = Kit.Brown;
            }
            Kit.Clickable(x.gameObject, () => { remove(); Book.Dirty(); }, x);
        }

        /// <summary>The keep/make switch and the amount for a new order or a change of one.
        /// <paramref name="keepLabel"/> names what Keep means: in a station it keeps the
        /// item in the chests, in the kitchen it keeps it in the pantry.</summary>
        internal static void OrderControls(Transform d, float y, string name, object state,
            Action add, bool exists, string keepLabel = "Keep in stock")
        {
            // state must be a NewOrder passed in as object; anything else fails this cast. The
            // mode switch writes straight into it and redraws.
            var n = (NewOrder)state;
            W.Segments(d, name + "_mode", new[] { keepLabel, "Make" }, n.Mode == OrderMode.Make ? 1 : 0, 0, y, h: 40,
                pick: i => { n.Mode = i == 1 ? OrderMode.Make : OrderMode.Keep; Book.Dirty(); });
            // The amount's label starts where the switch ends, at whatever
            // size the words draw at.
            float ax = Kit.Measure(keepLabel, Kit.Bold, 15) + Kit.Measure("Make", Kit.Bold, 15) + 56 + 18;
            // Example: if keepLabel measures 110 and "Make" measures 45, the amount's label starts
            // at 110 + 45 + 74 = 229 and its field at 309.
            Kit.Text(d, "al", Kit.Spaced("AMOUNT"), ax, y, 80, 40, 13, Kit.BrownMid, Kit.Bold);
            W.Amount(d, name + "_n", ax + 80, y, n.N, set: v => { n.N = v; Book.Dirty(); });
            // The button stays at x 520 whatever the labels measure. It reads "Change order" when
            // the drafted output already has an order.
            W.Button(d, name + "_add", exists ? "Change order" : "Add order", 520, y - 1, 150, 42, W.Style.Red, add);
        }
        /// <summary>
        /// Hands out a page's station draft as the object OrderControls takes.
        /// </summary>
        static object NewState(WorkPage p, string key, List<string> outs) => p.NewFor(key, outs);

        // ------------------------------------------------------ kitchen and brewing

        void Kitchen(RectTransform d, Book book, Pantry pantry)
        {
            var v = book.Banner;
            // Living villagers are loaded once and passed on to Orders for its workers line.
            var people = VillageHome.Load(v).Where(x => x.IsAlive).ToList();
            var cooks = people.Where(x => x.Role == "cook").Select(x => x.Name).ToList();
            bool busy = Busy(v, "cook");
            float y = Header(d, "Kitchen", busy ? "Working" : "Idle", busy ? Kit.Green : Kit.Hex("6b5a44"),
                ByLine("Cooked", cooks, "No cook") + " · the cook fills the pantry");
            // The Food page button opens the book's "food" tab; its tip says what that page holds.
            Tip.On(W.Button(d, "tofood", "Food page", 550, 4, 120, 30, W.Style.Paper, () => book.ShowTab("food", null), 14, false).gameObject,
                h => TipText(h, "What villagers may eat, and who is hungry."));
            Orders(d, y, v, pantry, false, people);
        }

        void Brewing(RectTransform d, Book book, Pantry pantry)
        {
            var v = book.Banner;
            var people = VillageHome.Load(v).Where(x => x.IsAlive).ToList();
            bool busy = Busy(v, "alchemist");
            // The subtitle sums up the fermenters inside the village, which are found again on
            // each draw.
            float y = Header(d, "Brewing", busy ? "Working" : "Idle", busy ? Kit.Green : Kit.Hex("6b5a44"), FermenterLine(Fermenters(v)));
            Orders(d, y, v, pantry, true, people);
        }

        /// <summary>The pantry's order list for the cook or the alchemist, the
        /// dishes that can be ordered, and who works it.</summary>
        void Orders(Transform d, float y, Village.VillageBanner v, Pantry pantry, bool alch, List<VillagerRecord> people)
        {
            var chests = Jobs.Stations.Chests(v);
            // What the village has of an item: the chests and the pantry together.
            int Have(string p) => Jobs.Stations.CountInChests(chests, p)
                + (pantry.Container != null ? Jobs.Stations.Count(pantry.Container.GetInventory(), p) : 0);
            // The pantry holds cook and alchemist orders together. Each page shows only the orders
            // whose output belongs to its role, in the pantry's order.
            var orders = pantry.Orders.Where(o => Cooking.ForAlchemist(o.Output) == alch).ToList();
            y = Section(d, alch ? "Brew orders" : "Cook orders", y, "Top runs first");
            // Fermenters are only looked up for brewing, where the mead rows count them.
            var ferm = alch ? Fermenters(v) : null;
            if (orders.Count == 0)
            {
                Kit.Panel(d, "empty", 0, y, DW, 60, Kit.Clear, Kit.Faint, 1.5f, 3);
                Kit.Text(d, "et", alch ? "No brews ordered. Pick one below." : "No dishes ordered. Pick one below.", 0, y, DW, 60, 16, Kit.Brown, Kit.Medium, TextAnchor.MiddleCenter);
                y += 72;
            }
            for (int i = 0; i < orders.Count; i++)
            {
                var o = orders[i];
                // The dish is the recipe for this output that is not an intermediate step. It can
                // be null, which skips both the mead line and the missing warning.
                var dish = Cooking.All.FirstOrDefault(x => x.Output == o.Output && !x.Intermediate);
                string extra = null;
                // A mead's row counts its base and the fermenters working on it.
                if (alch && dish != null && dish.Kind == CookKind.Fermenter)
                {
                    // The base is a fermenter recipe's first input. Fermenters count as working on
                    // it when they hold that item and are not ready. Example: "Base 4 · Fermenting
                    // 2 · Ready 3/10".
                    string baseItem = dish.Inputs.Count > 0 ? dish.Inputs[0].Key : "";
                    int fermenting = ferm.Count(f => f.Content == baseItem && !f.Ready);
                    extra = $"Base {Have(baseItem)} · Fermenting {fermenting} · Ready {(o.Mode == OrderMode.Keep ? Have(o.Output) : o.Made)}/{o.Target}";
                }
                OrderRow(d, y, i, orders.Count, o, Have(o.Output),
                    () => pantry.RequestMove(o.Output, -1),
                    () => pantry.RequestMove(o.Output, 1),
                    () => pantry.RequestOrder(OrderMode.Off, 0, o.Output), extra);
                y += 58;
                // An order is behind when its Keep stock or its Make count is under target; a
                // missing ingredient is only looked for then.
                bool behind = o.Mode == OrderMode.Keep ? Have(o.Output) < o.Target : o.Made < o.Target;
                string missing = dish != null && behind ? MissingFor(dish, Have) : null;
                // A warning strip adds 30 to the row's height.
                if (missing != null)
                {
                    Kit.Img(d, "warn", 0, y, DW, 26, null, Kit.A(Kit.Red, 0.08f));
                    W.Lozenge(d, 50, y + 9f, Kit.Red);
                    Kit.Text(d, "wt", "Missing <b><color=" + Kit.Rich(Kit.Red) + ">" + Jobs.Stations.ItemName(missing) + "</color></b> for " + Jobs.Stations.ItemName(o.Output) + " (0 in the chests)", 66, y, 600, 26, 14, Kit.Ink, Kit.Medium);
                    y += 30;
                }
            }
            y += 10;

            // The dishes to pick from: what can be made first, then what is missing something.
            Kit.Text(d, "nd", Kit.Spaced(alch ? "NEW BREW" : "NEW DISH"), 0, y, ListW, 20, 13, Kit.BrownMid, Kit.Bold);
            DoubleRule(d, y + 21);
            y += 32;
            // Candidates are the role's outputs that have a non-intermediate recipe. The cook is
            // not shown a dish that lacks something and has none of any input, while the alchemist
            // sees all. A stable sort puts dishes with nothing missing first, then the list is cut
            // to 10 brews or 14 dishes.
            var options = Cooking.Outputs.Where(o => Cooking.ForAlchemist(o) == alch)
                .Select(o => new { o, dish = Cooking.All.FirstOrDefault(x => x.Output == o && !x.Intermediate) })
                .Where(x => x.dish != null)
                .Select(x => new { x.o, x.dish, miss = MissingFor(x.dish, Have), any = x.dish.Inputs.Any(k => Have(k.Key) > 0) })
                .Where(x => alch || x.miss == null || x.any)
                .OrderBy(x => x.miss != null ? 1 : 0)
                .Take(alch ? 10 : 14).ToList();
            string slot = alch ? "a" : "c";
            // Drafts start at 10 for a dish and 5 for a brew.
            if (!_kNew.TryGetValue(slot, out var n)) _kNew[slot] = n = new NewOrder { N = alch ? 5 : 10 };
            // If the drafted output is not among the options, it moves to the first option with
            // nothing missing, or to the first option when every one lacks something.
            if (options.Count > 0 && options.All(x => x.o != n.Output))
                n.Output = options.FirstOrDefault(x => x.miss == null)?.o ?? options[0].o;
            if (options.Count == 0)
            {
                Kit.Text(d, "no", alch ? "Nothing to brew with what the chests hold." : "Nothing to cook with what the chests hold.", 0, y, DW, 26, 15, Kit.Muted, Kit.Medium);
                y += 34;
            }
            // Seven dish cells or five brew cells to a row. Example: 670 / 7 is about 95.7 per
            // cell and 670 / 5 is 134; each cell is drawn 6 narrower for the gap.
            int per = alch ? 5 : 7;
            float cw = DW / per, ch = 84;
            for (int i = 0; i < options.Count; i++)
            {
                var opt = options[i];
                bool on = opt.o == n.Output;
                bool lacking = opt.miss != null;
                // Cells run left to right and wrap. Example: the ninth dish (i = 8) sits in row 1,
                // column 1, 88 below the first row.
                float cx = i % per * cw, cy = y + i / per * (ch + 4);
                var cell = Kit.Img(d, "TXCV_dish_" + opt.o, cx, cy, cw - 6, ch, on ? Kit.Box(Kit.A(Kit.Red, 0.1f), Kit.Red, 2f, 3) : Kit.Box(Kit.Clear, Kit.Clear, 0, 3));
                W.Slot(cell.transform, "s", (cw - 6 - 34) / 2, 3, 34, ExpeditionsPage.ItemIcon(opt.o), "bottle", Kit.Ink, false, lacking);
                FitIn(Kit.Text(cell.transform, "n", Jobs.Stations.ItemName(opt.o), 2, 38, cw - 10, 18, 12, lacking ? Kit.Muted : Kit.Ink, Kit.Medium, TextAnchor.MiddleCenter), 9);
                // The second line shows the first missing ingredient in red, or the village's
                // count of the dish.
                FitIn(Kit.Text(cell.transform, "c", lacking ? "No " + Jobs.Stations.ItemName(opt.miss).ToLowerInvariant() : Have(opt.o).ToString(), 2, 56, cw - 10, 26, 11, lacking ? Kit.Red : Kit.Ink, Kit.Bold, TextAnchor.MiddleCenter), 8);
                var output = opt.o;
                // Unlike the station cells, every cell here is clickable, the chosen one included.
                // Picking an output that already has an order loads its mode and amount.
                Kit.Clickable(cell.gameObject, () =>
                {
                    n.Output = output;
                    var existing = pantry.Orders.FirstOrDefault(z => z.Output == output);
                    if (existing != null) { n.Mode = existing.Mode; n.N = existing.Target; }
                    Book.Dirty();
                }, cell);
                // The hover tip gives Cooking.How for the dish.
                Tip.On(cell.gameObject, h => TipText(h, Cooking.How(opt.dish)));
            }
            // The grid's height in whole rows of 88, plus a gap. Example: 10 brews at 5 a row take
            // 2 rows, 184 in all.
            y += Mathf.CeilToInt((float)options.Count / per) * (ch + 4) + 8;
            // Add does nothing when no output is drafted. The Keep label says pantry for the cook
            // and stock for the alchemist.
            OrderControls(d, y, alch ? "brew" : "dish", n,
                add: () => { if (n.Output.Length > 0) pantry.RequestOrder(n.Mode, n.N, n.Output); Book.Dirty(); },
                exists: pantry.Orders.Any(o => o.Output == n.Output),
                keepLabel: alch ? "Keep in stock" : "Keep in pantry");
            y += 56;

            string role = alch ? "alchemist" : "cook";
            // This workers line lists every living villager of the role, not who is present,
            // unlike WorkersLine.
            var names = people.Where(p => p.Role == role).Select(p => p.Name).ToList();
            Kit.Img(d, "wr", 0, y, DW, 2, null, Kit.Brown);
            Kit.Text(d, "wl", Kit.Spaced("WORKERS"), 0, y + 8, 120, 22, 12, Kit.BrownMid, Kit.Bold);
            Kit.Text(d, "wv", names.Count > 0 ? "<b>" + string.Join(", ", names.ToArray()) + "</b>" : alch ? "No alchemist yet." : "No cook yet.", 96, y + 8, DW - 96, 22, 16, Kit.Ink, Kit.Medium);
        }

        /// <summary>The first ingredient a dish lacks, or null. A fermenter or oven
        /// dish whose base is not in stock names what the base is made of.</summary>
        static string MissingFor(Cooking.Dish dish, Func<string, int> have)
        {
            // Example: a mead whose base is out of stock is checked against the recipe that makes
            // the base, so the warning names what the base lacks. If no such recipe is known, the
            // mead's own inputs are checked.
            var step = dish;
            if ((dish.Kind == CookKind.Fermenter || dish.Kind == CookKind.Oven) && dish.Inputs.Count > 0 && have(dish.Inputs[0].Key) == 0)
            {
                var before = Cooking.StepFor(dish.Inputs[0].Key);
                if (before != null) step = before;
            }
            // Returns the first input with less than one in stock; amounts above one are not
            // compared.
            foreach (var input in step.Inputs)
                if (have(input.Key) < 1) return input.Key;
            return null;
        }

        /// <summary>
        /// One fermenter's state. Content is the held item's name, "?" when its hash matches no
        /// conversion, or empty when it holds nothing. Left is the seconds until done, never below
        /// zero.
        /// </summary>
        class FermInfo
        {
            public bool Ready;
            public double Left;
            public string Content = "";
        }

        /// <summary>The fermenters inside the village: what each holds and how long it has left.</summary>
        static List<FermInfo> Fermenters(Village.VillageBanner v)
        {
            var list = new List<FermInfo>();
            // With no network instance there is no world time to measure against, so the list is
            // empty.
            if (ZNet.instance == null) return list;
            foreach (var f in Jobs.SceneCache.All<Fermenter>(2f))
            {
                if (f == null) continue;
                var at = f.transform.position;
                // Only fermenters within the village radius, measured on the ground plane, are
                // counted.
                if (MELVINEX.Village.Core.VillageRules.DistanceXZ(at.x, at.z, v.Position.x, v.Position.z) > v.Radius) continue;
                var view = f.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                // The stored content is a hash. It is matched against the stable hash of each
                // conversion's input name to recover the item.
                int content = view.GetZDO().GetInt(ZDOVars.s_content, 0);
                var info = new FermInfo();
                if (content != 0 && f.m_conversion != null)
                {
                    var conv = f.m_conversion.FirstOrDefault(c => c != null && c.m_from != null && c.m_from.name.GetStableHashCode() == content);
                    info.Content = conv != null ? conv.m_from.name : "?";
                    long start = view.GetZDO().GetLong(ZDOVars.s_startTime, 0L);
                    // The start is stored as ticks, and a missing start counts as age 0. Age is
                    // the world time since then in seconds, and the fermenter is ready once age
                    // passes its duration.
                    double age = start == 0L ? 0d : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
                    info.Ready = age > f.m_fermentationDuration;
                    info.Left = Math.Max(0d, f.m_fermentationDuration - age);
                }
                // Empty fermenters are still added, so the total counts them.
                list.Add(info);
            }
            return list;
        }

        /// <summary>The brewing page's subtitle: how many fermenters, and what they are doing.</summary>
        static string FermenterLine(List<FermInfo> ferm)
        {
            if (ferm.Count == 0) return "No fermenter in the village yet (meads need one, under a roof).";
            // Empty means no content, so a fermenter holding "?" counts as fermenting or ready,
            // not empty.
            int fermenting = ferm.Count(f => f.Content.Length > 0 && !f.Ready);
            int ready = ferm.Count(f => f.Ready);
            int empty = ferm.Count(f => f.Content.Length == 0);
            // Names the fermenter nearest done. Example: with a day and a half left it reads
            // "ready in 1.5 days"; under half a day it reads "less than half a day".
            var next = ferm.Where(f => f.Content.Length > 0 && !f.Ready).OrderBy(f => f.Left).FirstOrDefault();
            string when = next != null
                ? " (" + Jobs.Stations.ItemName(next.Content) + ", ready in " + (next.Left / VillageHome.DayLength < 0.5
                    ? "less than half a day"
                    : Kit.F(next.Left / VillageHome.DayLength, "0.#") + " days") + ")"
                : "";
            // Example: "3 fermenters · 1 fermenting · 1 ready · 1 empty", with the nearest one's
            // item and time after "fermenting".
            return $"{ferm.Count} fermenter{(ferm.Count == 1 ? "" : "s")} · {fermenting} fermenting{when} · {ready} ready · {empty} empty";
        }

        // ----------------------------------------------------------------- fishing

        void Fishing(RectTransform d, Book book, Village.VillageBanner v)
        {
            // The pantry is looked up again on each draw, so the row can exist before the pantry
            // does.
            var pantry = Pantry.In(v).FirstOrDefault();
            bool busy = Busy(v, "fisher");
            float y = Header(d, "Fishing", busy ? "Working" : "Idle", busy ? Kit.Green : Kit.Hex("6b5a44"),
                ByLine("Fished", NamesOf(v, "fisher"), "No fisher") + " · from the shore nearest the village");
            // Without a pantry only this note is shown, since the fisher's settings are stored on
            // it.
            if (pantry == null)
            {
                Kit.Text(d, "np", "The village has no pantry yet. Build one to set what the fisher does.", 0, y, DW, 30, 16, Kit.Muted, Kit.Medium);
                return;
            }
            Fisher(d, y, v, pantry);
        }

        /// <summary>The fisher's mode and stock, stored on the pantry, and who fishes.</summary>
        void Fisher(Transform d, float y, Village.VillageBanner v, Pantry pantry)
        {
            // -1 means not read yet. The stock is read from each pantry once it is shown, and from
            // then on the page's own value is what it sends to that pantry.
            if (_fishKeep < 0 || _fishPantry != pantry) { _fishKeep = pantry.FishKeep; _fishPantry = pantry; }
            var mode = pantry.FishMode;
            y = Section(d, "The fisher", y);
            // The segment index is cast straight to FishMode, so the three labels must stay in the
            // enum's order. Changing the mode sends the page's keep amount with it.
            W.Segments(d, "fish", new[] { "Off", "Keep fish in stock", "Always fish" }, (int)mode, 0, y, 40,
                i => { pantry.RequestFish((FishMode)i, _fishKeep); Book.Dirty(); }, 15, 16f);
            // The amount only shows in Keep mode, and each change sends it to the pantry at once,
            // along with Keep.
            if (mode == FishMode.Keep)
            {
                Kit.Text(d, "al", Kit.Spaced("KEEP"), 0, y + 56, 80, 40, 13, Kit.BrownMid, Kit.Bold);
                W.Amount(d, "fishn", 70, y + 56, _fishKeep, set: n => { _fishKeep = n; pantry.RequestFish(FishMode.Keep, n); Book.Dirty(); });
                Kit.Text(d, "fl", "fish in the village chests", 214, y + 56, ListW, 40, 15, Kit.Ink, Kit.Medium);
            }
            // 112 covers the switch and the keep row, whether or not the keep row is drawn.
            y += 112;
            Kit.Text(d, "note", "The fisher fishes from the shore nearest the village where fish that take their bait swim. Needs a rod in their pack and bait (pack or chests). The catch goes to the village chests.", 0, y, DW, 60, 15, Kit.Hex("3e2a1a"), Kit.Medium, TextAnchor.UpperLeft, true);
            y += 70;
            // Fisher bodies come from the whole scene, not only this village. Each shows its name
            // and what it reports doing, or "out of sight" when that is empty.
            var doing = VillagerBody.All.Where(b => b != null && b.Role == "fisher")
                .Select(b => "<b>" + b.VillagerName + "</b> · " + (b.DoingNow.Length > 0 ? b.DoingNow : "out of sight")).ToList();
            var fishers = VillageHome.Load(v).Where(p => p.IsAlive && p.Role == "fisher").ToList();
            Kit.Img(d, "wr", 0, y, DW, 2, null, Kit.Brown);
            Kit.Text(d, "wl", Kit.Spaced("WORKERS"), 0, y + 8, 120, 22, 12, Kit.BrownMid, Kit.Bold);
            // With no living fisher a hint is shown; with fishers but no bodies to read, only
            // their names.
            Kit.Text(d, "wv", fishers.Count == 0 ? "No fisher in the village yet. Give someone the Fisher job."
                : doing.Count > 0 ? string.Join("   ", doing.ToArray())
                : string.Join(", ", fishers.Select(f => f.Name).ToArray()), 96, y + 8, DW - 96, 44, 16, Kit.Ink, Kit.Medium, TextAnchor.UpperLeft, true);
        }

        // ---------------------------------------------------------------- the farm

        void FarmDetail(RectTransform d, Book book, Village.VillageBanner v)
        {
            var farm = Farm.Of(v);
            var crops = farm.Crops;
            var farmers = VillageHome.Load(v).Where(p => p.IsAlive && p.Role == "farmer").ToList();
            // The state is "No worker" without a living farmer, "Working" when a farmer is within
            // the village radius of the banner, and "Idle" otherwise. Injured farmers get "(down)"
            // in the subtitle.
            float y = Header(d, "Farming", farmers.Count == 0 ? "No worker" : WorkingAt(v.Position, v.Radius, "farmer").Count > 0 ? "Working" : "Idle",
                farmers.Count == 0 ? Kit.Red : WorkingAt(v.Position, v.Radius, "farmer").Count > 0 ? Kit.Green : Kit.Hex("6b5a44"),
                "All hoed ground in the village · " + (farmers.Count > 0
                    ? "worked by " + string.Join(", ", farmers.Select(f => f.Name + (f.State == VillagerState.Injured ? " (down)" : "")).ToArray())
                    : "no farmer yet"));
            FieldWork.Counts(v, out int growing, out int ripe, out int empty);
            Kit.Img(d, "band", 0, y, DW, 30, null, Kit.A(Kit.Brown, 0.06f));
            W.Lozenge(d, 10, y + 11f, Kit.Green);
            Kit.Text(d, "cnt", $"<b>{growing}</b> growing · <b>{ripe}</b> ready · <b>{empty}</b> empty hoed spots", 28, y, 640, 30, 15, Kit.Ink, Kit.Medium);
            y += 44;
            // Seed counts come only from the seed chests picked out of the village chests.
            var chests = Jobs.Stations.SeedChests(v, Jobs.Stations.Chests(v));

            // What the seed chests hold, and what each crop is planted from.
            int Have(string p) => Jobs.Stations.CountInChests(chests, p);
            // Crops.For answers for this farm's position; a null answer is treated below as a crop
            // that does not grow here.
            Crops.Info InfoOf(string product) => Crops.For(product, farm.Position, Have);
            int Seeds(string product)
            {
                var info = InfoOf(product);
                if (info == null) return 0;
                // How many plantings the chests afford: the least, over the cost items, of each
                // count divided by its amount, or the seed's count when there is no cost. Example:
                // costs of 2 and 1 with 5 and 1 held give min(2, 1) = 1.
                return info.Cost.Count != 0 ? info.Cost.Min(k => Have(k.Key) / Mathf.Max(1, k.Value)) : Have(info.Plan.Seed);
            }
            string SeedName(string product)
            {
                var info = InfoOf(product);
                // A crop's seed is named from its first cost item, or from the plan's seed when
                // there is no cost.
                return info != null ? Jobs.Stations.ItemName(info.Cost.Count == 0 ? info.Plan.Seed : info.Cost[0].Key) : "";
            }
            // Whether the seed a crop needs is itself a crop the farm can grow.
            bool FromOtherCrop(string product)
            {
                var info = InfoOf(product);
                string want = info == null ? "" : info.Cost.Count == 0 ? info.Plan.Seed : info.Cost[0].Key;
                // True when the seed is another product the farm can grow and can plant now, as
                // carrots are grown for seed; a crop that is its own seed never counts.
                return want != product && InfoOf(want) != null && Seeds(want) > 0;
            }
            // NoSeed is what the red warnings below test.
            bool NoSeed(string product) => Seeds(product) == 0 && !FromOtherCrop(product);
            // Affordable needs every cost item in full, or at least one seed; it picks the crops
            // that do not grow here but could be paid for.
            bool Affordable(Crops.Info info) => info.Cost.Count != 0
                ? info.Cost.All(k => Have(k.Key) >= k.Value)
                : Have(info.Plan.Seed) > 0;

            // Chosen crops, each with a button that drops it.
            y = Section(d, "Crops", y);
            float cx = 0;
            if (crops.Count == 0) Kit.Text(d, "nc", "No crops yet. Pick them below.", 0, y, DW, 34, 16, Kit.Muted, Kit.Medium);
            // Crops are drawn as pills that wrap to a new line, 40 lower, when the next one would
            // pass the detail's width.
            foreach (var c in crops)
            {
                // A pill, so the crop's name can be as long as it is.
                float chipW = 30 + Kit.Measure(Jobs.Stations.ItemName(c), Kit.Bold, 15) + 34;
                // Example: a name measuring 60 gives a pill 124 wide, with 30 for the icon and 34
                // for the cross.
                if (cx + chipW > DW) { cx = 0; y += 40; }
                Kit.Panel(d, "chip", cx, y, chipW, 34, Kit.Paper, Kit.Brown, 1.5f, 3);
                var icon = ExpeditionsPage.ItemIcon(c);
                if (icon != null) { var im = Kit.Img(d, "ci", cx + 6, y + 7, 20, 20, icon); im.preserveAspect = true; }
                Kit.Text(d, "cl", Jobs.Stations.ItemName(c), cx + 30, y, chipW - 60, 34, 15, Kit.Ink, Kit.Bold);
                var x = Kit.Img(d, "TXCV_crop_x_" + c, cx + chipW - 28, y + 7, 20, 20, Kit.Box(Kit.Clear, Kit.Hex("8a6a48"), 1.5f, 10));
                for (int k = 0; k < 2; k++)
                {
                    var bar = Kit.Rect(x.transform, "x", 0, 0, 9, 1.5f);
                    bar.pivot = new Vector2(0.5f, 0.5f);
                    bar.anchoredPosition = new Vector2(10, -10);
                    bar.localRotation = Quaternion.Euler(0, 0, k == 0 ? 45 : -45);
                    bar.gameObject.AddComponent<Image>().color = Kit.Brown;
                }
                // Removing sends the whole remaining list, without this crop, as the new choice.
                Kit.Clickable(x.gameObject, () => { farm.RequestCrops(crops.Where(z => z != c).ToArray()); Book.Dirty(); }, x);
                cx += chipW + 10;
            }
            y += crops.Count > 0 ? 44 : 34;

            // A chosen crop with no seed in the chests, and none the farm can grow, says so.
            foreach (var c in crops.Where(NoSeed).Take(2))
            {
                // At most two warnings are drawn, one for each chosen crop with no seed and no
                // crop to grow it from.
                Kit.Img(d, "warn", 0, y, DW, 26, null, Kit.A(Kit.Red, 0.08f));
                W.Lozenge(d, 10, y + 9f, Kit.Red);
                Kit.Text(d, "wt", $"No <b><color={Kit.Rich(Kit.Red)}>{SeedName(c)}</color></b> in the chests", 28, y, 640, 26, 14, Kit.Ink, Kit.Medium);
                y += 30;
            }
            Kit.Text(d, "note", "Farmers share the hoed ground in the village among these crops and replant what they harvest; they grow the seeds they need themselves (seed carrots for carrot seeds). They never hoe.", 0, y, DW, 40, 15, Kit.Hex("3e2a1a"), Kit.Medium, TextAnchor.UpperLeft, true);
            y += 46;

            // Replanting, per crop: how much of each harvest is kept back to make
            // seed, in steps of ten; the rest is for the village.
            if (crops.Count > 0)
            {
                Kit.Text(d, "rh", Kit.Spaced("KEPT FOR SEED"), 0, y, ListW, 20, 13, Kit.BrownMid, Kit.Bold);
                Kit.Text(d, "rs", "Share of each harvest used to make more seeds. The rest is for the village", 150, y, 520, 20, 12, Kit.Muted, Kit.Medium, TextAnchor.MiddleRight);
                DoubleRule(d, y + 21);
                y += 30;
                foreach (var c in crops)
                {
                    int share = farm.Reinvest(c);
                    var icon = ExpeditionsPage.ItemIcon(c);
                    if (icon != null) { var im = Kit.Img(d, "ri", 0, y + 5, 20, 20, icon); im.preserveAspect = true; }
                    Kit.Text(d, "rn", Jobs.Stations.ItemName(c), 26, y, 130, 30, 14, Kit.Ink, Kit.Medium);
                    // Ten pans; clicking the first one again when it is the only
                    // one lit sets the share back to nothing.
                    for (int k = 1; k <= 10; k++)
                    {
                        int set = k * 10;
                        // A pan is lit once the share reaches its step, so a share of 30 lights
                        // the first three.
                        var pan = Kit.Img(d, "TXCV_reinvest_" + c + "_" + set, 160 + (k - 1) * 28, y + 6, 26, 18,
                            Kit.Box(share >= set ? Kit.A(Kit.Green, 0.55f) : Kit.A(Kit.Brown, 0.08f), Kit.Brown, 1f, 2));
                        // Example: with a share of 30 the first pan sets 10; with a share of
                        // exactly 10 it sets 0 instead, so the share can be turned off.
                        int s = set == 10 && share == 10 ? 0 : set;
                        Kit.Clickable(pan.gameObject, () => { farm.RequestReinvest(c, s); Book.Dirty(); }, pan);
                    }
                    int budget = farm.SeedBudget(c);
                    // The share turns red at 0%, and the amount kept back from harvests is added
                    // in muted text when above zero.
                    Kit.Text(d, "rv", $"<b>{share}%</b>{(budget > 0 ? $"   <color={Kit.Rich(Kit.Muted)}>{budget} kept</color>" : "")}", 448, y, 160, 30, 14, share == 0 ? Kit.Red : Kit.Ink, Kit.Medium);
                    y += 32;
                }
                y += 10;
            }

            // The crops that can be added: those the chests can plant here, then
            // those the chests could plant but that don't grow here.
            Kit.Text(d, "ah", Kit.Spaced("ADD FROM THE CHESTS AND THE PANTRY"), 0, y, 420, 20, 13, Kit.BrownMid, Kit.Bold);
            DoubleRule(d, y + 21);
            y += 32;
            // Products grown only to make seed are left out of the choices.
            var seedProducts = new HashSet<string>(Crops.All.Where(Crops.IsSeedCrop).Select(c => c.Plan.Product));
            // Choices are crops that do not regrow, need hoed ground and are not seed crops.
            var candidates = Crops.All.Where(c => !c.Plan.Regrows && c.NeedsCultivated && !seedProducts.Contains(c.Plan.Product)).ToList();
            // Options are products already chosen, products the chests can plant, and products
            // whose seed the farm can grow.
            var options = candidates.Select(c => c.Plan.Product).Distinct()
                .Where(p => crops.Contains(p) || Seeds(p) > 0 || FromOtherCrop(p)).ToList();
            // Addable products are the rest: those that do not grow here but whose seed the chests
            // could pay for. They come after the options and only carry a tip.
            var addable = candidates.Where(c => !options.Contains(c.Plan.Product) && InfoOf(c.Plan.Product) == null && Affordable(c))
                .Select(c => c.Plan.Product).Distinct().ToList();
            if (options.Count == 0 && addable.Count == 0)
                Kit.Text(d, "noseed", "No seeds in the village chests or the pantry yet.", 0, y, DW, 26, 15, Kit.Muted, Kit.Medium);
            float fx = 0;
            foreach (var c in options.Concat(addable))
            {
                // Cells are 62 wide at a pitch of 68 and wrap to a new row 104 lower.
                if (fx + 62 > DW) { fx = 0; y += 68 + 36; }
                bool inChests = options.Contains(c);
                bool on = crops.Contains(c);
                int seeds = inChests ? Seeds(c) : 0;
                var cell = Kit.Img(d, "TXCV_addcrop_" + c, fx, y, 62, 92,
                    on ? Kit.Box(Kit.A(Kit.Red, 0.1f), Kit.Red, 2f, 3)
                       : Kit.Box(Kit.Clear, Kit.Clear, 0, 3));
                // A cell with no seeds is drawn dimmed.
                W.Slot(cell.transform, "s", 9, 4, 44, ExpeditionsPage.ItemIcon(c), "carrot", Kit.Ink, false, seeds == 0);
                if (on)
                {
                    Kit.Panel(cell.transform, "ck", 44, 0, 14, 14, Kit.Red, Kit.RedDark, 1, 2);
                    Kit.Text(cell.transform, "ckt", "✓", 44, 0, 14, 14, 11, Kit.Cream, Kit.Bold, TextAnchor.MiddleCenter);
                }
                Kit.Text(cell.transform, "n", Jobs.Stations.ItemName(c), 0, 50, 62, 26, 12, seeds == 0 ? Kit.Muted : Kit.Ink, Kit.Medium, TextAnchor.UpperCenter, true);
                Kit.Text(cell.transform, "c", inChests ? seeds.ToString() : "-", 0, 74, 62, 16, 13, seeds == 0 ? Kit.Muted : Kit.Ink, Kit.Bold, TextAnchor.MiddleCenter);
                if (!inChests)
                {
                    // A crop that doesn't grow here says where it does.
                    string where = BiomeNames(candidates.Where(x => x.Plan.Product == c)
                        .Aggregate(Heightmap.Biome.None, (b, x) => b | x.Biomes));
                    // The tip joins the biomes of every plan for the product, so two plans in
                    // different biomes give "the A or the B".
                    Tip.On(cell.gameObject, h => TipText(h, where.Length > 0
                        ? Jobs.Stations.ItemName(c) + " doesn't grow here. It only grows in " + where + "."
                        : Jobs.Stations.ItemName(c) + " doesn't grow here."));
                    fx += 68;
                }
                else
                {
                    // Clicking a chosen crop drops it and clicking any other adds it at the end;
                    // either way the whole new list is sent.
                    Kit.Clickable(cell.gameObject, () => { farm.RequestCrops(on ? crops.Where(z => z != c).ToArray() : crops.Concat(new[] { c }).ToArray()); Book.Dirty(); }, cell);
                    // A card with no seed whose seed the farm can grow says the farmer grows it first.
                    bool grows = seeds == 0 && FromOtherCrop(c);
                    Tip.On(cell.gameObject, h => TipText(h, grows
                        ? "No " + SeedName(c) + " yet. The farmer grows them first from what is in the chests."
                        : $"Planted from {SeedName(c)}. {seeds} in the chests and the pantry."));
                    fx += 68;
                }
            }
            y += 68 + 36;
            // Who is in the field now, and which farmer is down.
            var working = WorkingAt(v.Position, v.Radius, "farmer");
            // The note names the first injured farmer, if there is one.
            WorkersLine(d, y, working, farmers.Any(f => f.State == VillagerState.Injured) ? farmers.First(f => f.State == VillagerState.Injured).Name + " is down" : null);
        }

        /// <summary>The biomes in a set, written out: "the Meadows, the Swamp or the Plains".</summary>
        static string BiomeNames(Heightmap.Biome b)
        {
            var names = new List<string>();
            foreach (Heightmap.Biome flag in System.Enum.GetValues(typeof(Heightmap.Biome)))
            {
                int bit = (int)flag;
                // Skips None and every value with more than one bit set, so only single biomes are
                // named.
                if (bit == 0 || (bit & (bit - 1)) != 0) continue;
                if (((int)b & bit) == 0) continue;
                string n = flag.ToString();
                // Names joined up in the enum get a space; the others are used as written.
                n = n == "BlackForest" ? "Black Forest" : n == "DeepNorth" ? "Deep North" : n == "AshLands" ? "Ashlands" : n;
                names.Add("the " + n);
            }
            if (names.Count == 0) return "";
            // Example: one biome gives "the A", two give "the A or the B", and three give "the A,
            // the B or the C".
            return names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1).ToArray()) + " or " + names.Last();
        }

        // -------------------------------------------------------------- a forest

        void Forest(RectTransform d, Book book, Village.VillageBanner v, FieldMarker zone)
        {
            var lumberjacks = VillageHome.Load(v).Where(p => p.IsAlive && p.Role == "lumberjack").ToList();
            // Lumberjacks count as here when their job targets a point within the zone's radius
            // plus 4, or they stand within three quarters of that.
            List<string> here = WorkingAt(zone.Position, zone.Radius + 4, "lumberjack");
            // What a lumberjack out there is doing right now.
            string doing = VillagerBody.All.Where(b => b != null && b.Role == "lumberjack" && here.Contains(b.VillagerName))
                .Select(b => b.DoingNow.ToLowerInvariant()).FirstOrDefault(s => s.Length > 0);
            // The subtitle adds the first non-empty activity, lower-cased, of a lumberjack who is
            // here.
            float y = Header(d, ForestName(v, zone), lumberjacks.Count == 0 ? "No worker" : here.Count > 0 ? "Working" : "Idle",
                lumberjacks.Count == 0 ? Kit.Red : here.Count > 0 ? Kit.Green : Kit.Hex("6b5a44"),
                (lumberjacks.Count > 0 ? "Worked by " + string.Join(", ", lumberjacks.Select(f => f.Name).ToArray()) : "No lumberjack yet")
                    + (doing != null ? " · " + doing : ""));

            // The zone's radius, where the lumberjack looks for trees.
            Kit.Text(d, "zr", Kit.Spaced("ZONE RADIUS"), 0, y, 110, 34, 13, Kit.BrownMid, Kit.Bold);
            float r = zone.Radius;
            var rm = Kit.Img(d, "TXCV_zr_minus", 120, y, 30, 34, Kit.Box(Kit.Paper, Kit.Brown));
            Kit.Text(rm.transform, "m", "−", 0, 0, 30, 34, 18, Kit.Ink, Kit.Bold, TextAnchor.MiddleCenter);
            // Each click moves the radius by 2, held between FieldMarker.MinRadius and
            // MaxForestRadius. The step starts from the radius read when the page was drawn.
            Kit.Clickable(rm.gameObject, () => { zone.RequestRadius(Mathf.Max(FieldMarker.MinRadius, r - 2f)); Book.Dirty(); }, rm);
            Kit.Panel(d, "zrv", 152, y, 60, 34, Kit.PaperLight, Kit.Brown, 1.5f, 3);
            Kit.Text(d, "zrt", $"{r:0} m", 152, y, 60, 34, 16, Kit.Ink, Kit.Bold, TextAnchor.MiddleCenter);
            var rp = Kit.Img(d, "TXCV_zr_plus", 214, y, 30, 34, Kit.Box(Kit.Paper, Kit.Brown));
            Kit.Text(rp.transform, "p", "+", 0, 0, 30, 34, 18, Kit.Ink, Kit.Bold, TextAnchor.MiddleCenter);
            Kit.Clickable(rp.gameObject, () => { zone.RequestRadius(Mathf.Min(FieldMarker.MaxForestRadius, r + 2)); Book.Dirty(); }, rp);
            Kit.Text(d, "zrn", $"up to {FieldMarker.MaxForestRadius:0} m", 256, y, 120, 34, 14, Kit.Muted, Kit.Medium);
            y += 46;

            // Which village the work goes to, with a button to hand it to the next one.
            var villages = zone.Candidates();
            Kit.Text(d, "vl", Kit.Spaced("VILLAGE"), 0, y, 110, 34, 13, Kit.BrownMid, Kit.Bold);
            float dist = MELVINEX.Village.Core.VillageRules.DistanceXZ(zone.Position.x, zone.Position.z, v.Position.x, v.Position.z);
            Kit.Text(d, "vn", $"<b>{v.VillageName}</b> · {dist:0} m{(zone.VillageChosen ? "" : " · the nearest")}", 120, y, ListW, 34, 15, Kit.Ink, Kit.Medium);
            // With more than one candidate, the button names the village after this one in the
            // list, wrapping round to the first. A village missing from the list gives index -1,
            // so the first is named.
            if (villages.Count > 1)
            {
                var next = villages[(villages.FindIndex(b => b == v) + 1) % villages.Count];
                W.Button(d, "TXCV_forest_village", $"Work for {next.VillageName}", 430, y, 240, 34, W.Style.Paper, () =>
                {
                    // After handing the zone over, the book reopens on the other village's work
                    // page with this marker selected, which OnShow turns into its forest key.
                    zone.RequestVillage(next.Id);
                    Pages.Open(next, "work", zone);
                });
            }
            y += 46;

            // What is in the zone.
            var scan = Trees.ScanOf(zone);
            Kit.Img(d, "band", 0, y, DW, 30, null, Kit.A(Kit.Brown, 0.06f));
            W.Lozenge(d, 10, y + 11f, Kit.Green);
            Kit.Text(d, "cnt", $"<b>{scan.Trees.Count}</b> trees · <b>{scan.Logs.Count}</b> logs · <b>{scan.Saplings.Count}</b> saplings", 28, y, ListW, 30, 15, Kit.Ink, Kit.Medium);
            // The cart, when one is out.
            string cart = CartLine(v);
            // The cart note only shows when CartLine finds a cart.
            if (cart != null)
            {
                Kit.Img(d, "csep", 340, y + 6, 1, 18, null, Kit.Faint);
                Icons.Draw(d, "cart", 352, y + 5, 20, Kit.Ink);
                Kit.Text(d, "cart", cart, 378, y, 290, 30, 15, Kit.Ink, Kit.Medium);
            }
            y += 44;

            // Trees, one tile per kind: whether to fell it, and whether to plant
            // it where its saplings grow.
            y = Section(d, "Trees", y);
            // The best tool tier among the axes in this village's lumberjacks' packs, or -1 when
            // none is found. Example: axes of tiers 1 and 2 give 2.
            int axeTier = VillagerBody.All.Where(b => b != null && b.VillageId == v.Id && b.Role == "lumberjack" && b.Pack != null).ToList()
                .Select(b => Trees.BestAxe(b.Pack.GetInventory())).Where(a => a != null)
                .Select(a => a.m_shared.m_toolTier).DefaultIfEmpty(-1).Max();
            var present = Trees.KindsIn(zone);
            var felled = zone.SkipTrees;
            var planted = zone.PlantTrees;
            var vchests = Jobs.Stations.Chests(v);
            int SeedsOf(Trees.Kind k) => k.Seed.Length > 0 ? Jobs.Stations.CountInChests(vchests, k.Seed) : 0;
            // Tree kinds are taken in this order: those in the zone, most numerous first; then
            // those set not to be felled; then those set to be planted; then kinds whose saplings
            // grow here and have seeds in the chests. Unknown kinds drop out, repeats go, and at
            // most six are kept.
            var keys = present.OrderByDescending(kv => kv.Value).Select(kv => kv.Key)
                .Concat(felled).Concat(planted)
                .Concat(Trees.Kinds.Values.Where(k => k.Sapling != null && Trees.GrowsAt(k, zone.Position) && SeedsOf(k) > 0).Select(k => k.Key))
                .Where(k => Trees.Of(k) != null).Distinct().Take(6).ToList();
            if (keys.Count == 0) Kit.Text(d, "nt", "No trees in this zone, and no tree seeds in the chests.", 0, y, DW, 26, 15, Kit.Muted, Kit.Medium);
            // Six tiles to a row with 10 between them.
            float tw = (DW - 50) / 6;
            // Tiles are (670 − 50) / 6, about 103.3 wide, so six of them with five gaps of 10 fill
            // the width.
            for (int i = 0; i < keys.Count; i++)
            {
                var k = Trees.Of(keys[i]);
                // SkipTrees lists the kinds not to fell, so the Fell switch is on when a kind is
                // not in it.
                bool on = !felled.Contains(k.Key);
                // A kind is marked as needing a better axe only when some lumberjack's axe is
                // known and its tier is below the tree's. With no axe found, every kind shows its
                // switch.
                bool axe = axeTier >= 0 && axeTier < k.Tier;
                bool plants = planted.Contains(k.Key);
                bool grows = k.Sapling != null && Trees.GrowsAt(k, zone.Position);
                float x = i * (tw + 10);
                var cell = Kit.Img(d, "TXCV_tree_" + k.Key, x, y, tw, 120,
                    on && !axe ? Kit.Box(Kit.A(Kit.Red, 0.06f), Kit.Red, 1.5f, 3) : Kit.Box(Kit.A(Kit.PaperLight, 0.4f), Kit.Faint, 1.5f, 3));
                W.Slot(cell.transform, "s", (tw - 30) / 2, 6, 30, null, "tree", axe ? Kit.Muted : Kit.Green, false, axe);
                Kit.Text(cell.transform, "n", k.Name, 0, 38, tw, 16, 14, axe ? Kit.Muted : Kit.Ink, Kit.Bold, TextAnchor.MiddleCenter);
                int n = present.TryGetValue(k.Key, out var c) ? c : 0;
                Kit.Text(cell.transform, "c", $"{n} in zone", 0, 53, tw, 14, 12, Kit.Muted, Kit.Medium, TextAnchor.MiddleCenter);
                // A tree the lumberjacks' axes can't cut says so instead of the switch.
                if (axe) Kit.Text(cell.transform, "l", "Needs a " + ForestRules.TierName(k.Tier) + " axe", 0, 72, tw, 14, 11, Kit.Red, Kit.Bold, TextAnchor.MiddleCenter);
                else
                {
                    Kit.Text(cell.transform, "fl", "Fell", 6, 70, tw / 2, 18, 12, Kit.Ink, Kit.Medium, TextAnchor.MiddleRight);
                    W.Switch(cell.transform, "sw_" + k.Key, on, tw / 2 + 10, 72,
                        set: fell => { zone.RequestTree(k.Key, fell); Book.Dirty(); });
                }
                // The Plant switch and its tip only appear for kinds with a sapling that grows at
                // the zone.
                if (grows)
                {
                    Kit.Text(cell.transform, "pl", "Plant", 6, 94, tw / 2, 18, 12, Kit.Ink, Kit.Medium, TextAnchor.MiddleRight);
                    W.Switch(cell.transform, "pw_" + k.Key, plants, tw / 2 + 10, 96,
                        set: plant => { zone.RequestPlant(k.Key, plant); Book.Dirty(); });
                    Tip.On(cell.gameObject, h => TipText(h, $"The lumberjack plants {k.Name.ToLowerInvariant()} in free ground of the zone, with {Jobs.Stations.ItemName(k.Seed)} from the chests ({SeedsOf(k)} there)."));
                }
            }
            // 134 covers the 120-high tiles and a gap.
            y += 134;

            // Replanting saplings of the kind that was felled.
            Kit.Panel(d, "rp", 0, y, DW, 34, Kit.A(Kit.PaperLight, 0.5f), Kit.Faint, 1f, 3);
            // Replant is a single switch for the whole zone.
            W.Switch(d, "replant", zone.Replant, 10, y + 10, set: replant => { zone.RequestReplant(replant); Book.Dirty(); });
            Kit.Text(d, "rpl", "<b>Replant</b>   saplings of the same kind", 44, y, 620, 34, 15, Kit.Ink, Kit.Medium);
            y += 46;

            // Only the lumberjacks counted here, within the radius used above, are named.
            WorkersLine(d, y, here);
        }

        /// <summary>What the village's cart is carrying; null when there is no
        /// cart out.</summary>
        static string CartLine(Village.VillageBanner v)
        {
            // Returns on the first cart in the scene cache whose ZDO has a non-empty "txcv_cartby"
            // string and which has an inventory.
            foreach (var cart in Jobs.SceneCache.All<Vagon>(2f))
            {
                if (cart == null) continue;
                var view = cart.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || view.GetZDO().GetString("txcv_cartby", "").Length == 0) continue;
                var c = cart.m_container;
                if (c == null || c.GetInventory() == null) continue;
                var inv = c.GetInventory();
                // Capacity is the inventory's slots, width times height. The cart reads empty at
                // 0, full at capacity and loading in between. Example: 12 of 32 gives "Cart
                // loading (12 of 32)".
                int items = inv.GetAllItems().Count, cap = inv.GetWidth() * inv.GetHeight();
                return $"Cart {(items == 0 ? "empty" : items >= cap ? "full, on its way" : "loading")} ({items} of {cap})";
            }
            return null;
        }

        // ------------------------------------------------------------- a pasture

        void PastureDetail(RectTransform d, Book book, Village.VillageBanner v, Pasture p)
        {
            var kind = p.Kind;
            // Timed in parts: the fence's shape, the keepers and the herd.
            var sw = Perf.Now; var shape = p.Seen; Perf.Add("ui/pasture:shape", sw);
            sw = Perf.Now; var keepers = WorkingAt(p.Position, 24, "keeper"); Perf.Add("ui/pasture:keepers", sw);
            // The herd is only read for a closed fence with a kind; otherwise it is empty and
            // nothing is counted.
            sw = Perf.Now; var herd = kind != null && shape.Closed ? p.Herd(shape, kind) : new List<Character>(); Perf.Add("ui/pasture:herd", sw);
            // Animals with a Growup component count as young, and the rest as adults.
            var adults = herd.Where(c => c.GetComponent<Growup>() == null).ToList();
            var young = herd.Where(c => c.GetComponent<Growup>() != null).ToList();

            // While the fence is open the state is a red "Open", and the subtitle is the fence's
            // problem with its first letter raised. Otherwise keepers within 24 decide between
            // Working and Idle.
            float y = Header(d, (kind?.Name ?? "Empty") + " pasture",
                !shape.Closed ? "Open" : keepers.Count > 0 ? "Working" : "Idle",
                !shape.Closed ? Kit.Red : keepers.Count > 0 ? Kit.Green : Kit.Hex("6b5a44"),
                shape.Closed ? $"{adults.Count} adult{(adults.Count == 1 ? "" : "s")} · {young.Count} young" : "Not a pasture yet. " + (shape.Problem.Length > 0 ? char.ToUpperInvariant(shape.Problem[0]) + shape.Problem.Substring(1) : "") + ".");

            // What the pasture keeps.
            Kit.Panel(d, "kb", 0, y, DW, 38, Kit.A(Kit.PaperLight, 0.5f), Kit.Faint, 1f, 3);
            W.Slot(d, "ki", 6, y + 3f, 32, null, PastureIcon(kind));
            // The kind is described as chosen from the animals inside while any herd is found, and
            // as chosen by hand otherwise.
            Kit.Text(d, "kn", kind != null ? $"<b>{kind.Name}</b>   <color={Kit.Rich(Kit.Muted)}>{(herd.Count > 0 ? "chosen from the animals inside" : "chosen by hand")}</color>" : "Choose the animals it holds", 48, y, 510, 38, 16, Kit.Ink, Kit.Medium);
            // Change toggles _kindPicker, which is held on the page rather than for each pasture.
            W.Button(d, "kchange", "Change", 574, y + 5, 90, 28, W.Style.Outline, () => { _kindPicker = !_kindPicker; Book.Dirty(); }, 13);
            y += 44;
            // Opting it out stays less prominent than its page.
            Kit.Text(d, "offt", "Not meant for animals? Make it a plain gate. Shift + E on the gate makes it a pasture again.", 0, y, 510, 34, 14, Kit.Muted, Kit.Medium, TextAnchor.MiddleLeft, true);
            W.Button(d, "TXCV_poff", "Not a pasture", 520, y + 3, 144, 28, W.Style.Outline, () => { p.RequestOff(true); Book.Dirty(); }, 13);
            y += 42;

            // "Change" opens a choice of the known animals.
            if (_kindPicker)
            {
                // At most eight known animals are offered.
                var types = Animals.All.Take(8).ToList();
                // The picker hangs from the right: its panel starts at 662 less 58 per animal, and
                // each 54-wide cell at 666 less 58 per animal still to come. Example: four animals
                // give a panel from 430 to 670, with cells at 434, 492, 550 and 608.
                Kit.Panel(d, "kp", 662 - types.Count * 58, y - 4, types.Count * 58 + 8, 62, Kit.Hex("f8f0dc"), Kit.Brown, 1.5f, 3);
                for (int i = 0; i < types.Count; i++)
                {
                    var t = types[i];
                    bool on = kind != null && t.Key == kind.Key;
                    var cap = Kit.Img(d, "TXCV_kind_" + t.Key, 666 - (types.Count - i) * 58, y, 54, 54, on ? Kit.Box(Kit.A(Kit.Red, 0.1f), Kit.Red, 1.5f, 3) : Kit.Box(Kit.Clear, Kit.Clear, 0, 3));
                    Icons.Draw(cap.transform, PastureIcon(t), 13, 3f, 28, Kit.Ink);
                    Kit.Text(cap.transform, "n", t.Name, 0, 33, 54, 18, 11, Kit.Ink, Kit.Medium, TextAnchor.MiddleCenter);
                    var key = t.Key;
                    // Choosing a kind also closes the picker.
                    Kit.Clickable(cap.gameObject, () => { p.RequestKind(key); _kindPicker = false; Book.Dirty(); }, cap);
                }
                y += 66;
            }

            // The area and its limit, the keeper's fetching, and the food order.
            if (kind != null && shape.Closed)
            {
                // The limit comes from PastureRules.Capacity, given the kind's maximum and range
                // and the fence's area.
                int cap = Core.PastureRules.Capacity(kind.MaxCreatures, kind.Range, shape.Area);
                Kit.Img(d, "band", 0, y, DW, 30, null, Kit.A(Kit.Brown, 0.06f));
                W.Lozenge(d, 10, y + 11f, Kit.Green);
                Kit.Text(d, "area", $"Area <b>{shape.Area:0} m²</b> · limit <b>{cap}</b> · keeps the best pair to breed, culls the other adults", 28, y, 640, 30, 15, Kit.Ink, Kit.Medium);
                y += 42;

                // The bring-ins: the keeper fetching wild animals into a
                // closed pasture one at a time.
                var hunter = VillagerBody.All.FirstOrDefault(b => b != null && b.Job is KeeperJob hj && hj.Fetching && hj.Pasture == p);
                // A keeper whose keeper job is fetching for this pasture is named with its status;
                // otherwise a note gives how far away the keeper looks, 150. The count asked for
                // is added to either line.
                string fetch = p.FetchAsked > 0 ? $" · <b>{p.FetchAsked}</b> more asked for" : "";
                string fb = hunter != null ? $"<b>{hunter.VillagerName}</b> · {hunter.Job.Status}{fetch}"
                    : $"The keeper brings wild {kind.Name.ToLowerInvariant()}s from up to {150f:0} m away while there is no breeding pair" + fetch;
                Kit.Text(d, "fetch", fb, 0, y, 520, 34, 15, Kit.Ink, Kit.Medium, TextAnchor.MiddleLeft, true);
                // Fetch one asks for one more animal.
                W.Button(d, "fetchone", "Fetch one", 530, y + 2, 140, 30, W.Style.Outline, () => { p.RequestFetch(1); Book.Dirty(); }, 13);
                y += 42;

                // The food, in order of choice: a click puts one first, the tick
                // switches it on or off, and at least one stays on.
                var order = p.FoodOrder(kind);
                y = Section(d, "Food", y, "first choice first · click to put first");
                // Cells are 96 wide at a pitch of 104, and 678 / 104 gives 6 to a row.
                const float CW = 96; int per = Mathf.Max(1, (int)(678 / (CW + 8)));
                sw = Perf.Now;
                var chests = Jobs.Stations.Chests(v);
                Perf.Add("ui/pasture:chests", sw);
                sw = Perf.Now;
                for (int i = 0; i < order.Count; i++)
                {
                    var key = order[i].Key;
                    bool on = order[i].Value;
                    // Example: the seventh food (i = 6) starts the second row, 84 lower.
                    float fx = i % per * (CW + 8), fy = y + i / per * 84;
                    var cell = Kit.Img(d, "TXCV_food_" + key, fx, fy, CW, 76, on ? Kit.Box(Kit.A(Kit.PaperLight, 0.6f), i == 0 ? Kit.Red : Kit.Faint, i == 0 ? 2f : 1.5f, 3) : Kit.Box(Kit.A(Kit.Brown, 0.05f), Kit.Faint, 1f, 3));
                    Kit.Text(cell.transform, "n", (i + 1).ToString(), 6, 4, 20, 16, 12, on ? Kit.Red : Kit.Muted, Kit.Bold);
                    W.Slot(cell.transform, "ic", CW / 2 - 16, 4, 32, ExpeditionsPage.ItemIcon(key), "meat", on ? Kit.Ink : Kit.Muted);
                    Kit.Text(cell.transform, "nm", Jobs.Stations.ItemName(key), 2, 38, CW - 4, 16, 12, on ? Kit.Ink : Kit.Muted, Kit.Medium, TextAnchor.MiddleCenter);
                    Kit.Text(cell.transform, "ct", $"{Jobs.Stations.CountInChests(chests, key)} in chests", 2, 54, CW - 4, 16, 11, Kit.Muted, Kit.Medium, TextAnchor.MiddleCenter);
                    int ix = i;
                    // A click reads the order afresh, moves that food to the front and switches it
                    // on, then sends the whole list.
                    Kit.Clickable(cell.gameObject, () => { var o = p.FoodOrder(kind); var x = o[ix]; o.RemoveAt(ix); o.Insert(0, new KeyValuePair<string, bool>(x.Key, true)); p.RequestFoods(o); Book.Dirty(); }, cell);
                    var tick = Kit.Img(cell.transform, "TXCV_foodon_" + key, CW - 24, 4, 20, 20, Kit.Box(on ? Kit.Green : Kit.Clear, Kit.Brown, 1.5f, 3));
                    Kit.Text(tick.transform, "t", on ? "✓" : "", 0, 0, 20, 20, 13, Kit.Cream, Kit.Bold, TextAnchor.MiddleCenter);
                    // The tick flips one food, and the change is only sent if at least one food
                    // stays on, so unticking the last one does nothing.
                    Kit.Clickable(tick.gameObject, () => { var o = p.FoodOrder(kind); var x = o[ix]; o[ix] = new KeyValuePair<string, bool>(x.Key, !x.Value); if (o.Any(z => z.Value)) { p.RequestFoods(o); Book.Dirty(); } }, tick);
                }
                // Whole rows of 84. Example: seven foods give (7 + 5) / 6 = 2 rows, 174 with the
                // gap.
                y += (order.Count + per - 1) / per * 84 + 6;
                Perf.Add("ui/pasture:food", sw);
            }

            // The herd: the best two are the breeding pair, the rest are culled
            // weakest first.
            y = Section(d, "Herd", y, $"{adults.Count} adults");
            // Adults are sorted by level, highest first. The top two are the breeding pair, and
            // the rest are culled from the lowest level up. Example: levels 3, 2, 2, 1, 1 pair the
            // 3 with the first 2, and the cull list starts with a level 1, marked NEXT.
            var by = adults.OrderByDescending(c => c.GetLevel()).ToList();
            var pair = by.Take(2).ToList();
            var cull = adults.Count > 2 ? by.Skip(2).OrderBy(c => c.GetLevel()).ToList() : new List<Character>();
            float cw = Mathf.Min(108, 105);
            // Only the six highest-level adults get a card.
            var shown = by.Take(6).ToList();
            for (int i = 0; i < shown.Count; i++)
            {
                var c = shown[i];
                bool inPair = pair.Contains(c);
                bool toCull = cull.Contains(c);
                bool next = cull.Count > 0 && cull[0] == c;
                var tame = c.GetComponent<Tameable>();
                bool hungry = tame != null && tame.IsHungry();
                float x = i * (cw + 8);
                Kit.Panel(d, "hc", x, y, cw, 122, inPair ? Kit.A(Kit.Red, 0.08f) : Kit.A(Kit.PaperLight, 0.5f), inPair ? Kit.Red : Kit.Faint, inPair ? 2f : 1.5f, 3);
                Icons.Draw(d, PastureIcon(kind), x + cw / 2 - 16, y + 8f, 32, Kit.Ink);
                // Level 1 has no stars, and each level above adds one.
                int stars = c.GetLevel() - 1;
                Kit.Text(d, "st", stars > 0 ? new string('★', stars) : "No stars", x, y + 44, cw, 18, stars > 0 ? 14 : 12, stars > 0 ? Kit.GoldBorder : Kit.Muted, Kit.Bold, TextAnchor.MiddleCenter);
                // The tag prefers breeding pair, then cull, then hungry.
                string tag = inPair ? "Breeding pair" : toCull ? "To cull" : hungry ? "Hungry" : "Adult";
                var tc = inPair ? Kit.Red : toCull ? Kit.Red : hungry ? Kit.Orange : Kit.Muted;
                Kit.Panel(d, "tg", x + 6, y + 70, cw - 12, 18, Kit.Clear, tc, 1, 2);
                Kit.Text(d, "tgt", tag, x + 6, y + 70, cw - 12, 18, 11, tc, Kit.Bold, TextAnchor.MiddleCenter);
                // The next one to cull gets a NEXT badge; any other hungry animal to cull gets a
                // hungry note instead.
                if (next)
                {
                    Kit.Panel(d, "nx", x + cw / 2 - 20, y + 94, 40, 16, Kit.Red, Kit.Red, 0, 2);
                    Kit.Text(d, "nxt", Kit.Spaced("NEXT"), x + cw / 2 - 20, y + 94, 40, 16, 10, Kit.Cream, Kit.Bold, TextAnchor.MiddleCenter);
                }
                else if (hungry && toCull && !inPair)
                {
                    Kit.Text(d, "hg", "hungry", x, y + 94, cw, 16, 11, Kit.Orange, Kit.Bold, TextAnchor.MiddleCenter);
                }
            }
            if (shown.Count == 0) Kit.Text(d, "nh", "No adults inside.", 0, y, DW, 26, 15, Kit.Muted, Kit.Medium);
            y += shown.Count > 0 ? 134 : 34;

            // The young, counted apart from the adults, beside what the pasture
            // gave lately.
            const float youngPitch = 54;
            float youngW = 48;
            float labelW = 200, colW = 323;
            Kit.Text(d, "yh", Kit.Spaced("YOUNG"), 0, y, labelW, 18, 13, Kit.BrownMid, Kit.Bold);
            Kit.Text(d, "yc", $"{young.Count}", 0, y, colW, 18, 13, Kit.Muted, Kit.Bold, TextAnchor.MiddleRight);
            Kit.Img(d, "yr", 0, y + 20, colW, 1, null, Kit.Brown);
            // At most six young are drawn, 54 apart, while the count at the right gives them all.
            for (int i = 0; i < young.Count && i < 6; i++)
            {
                Kit.Panel(d, "yb", i * youngPitch, y + 28, youngW, 50, Kit.A(Kit.PaperLight, 0.5f), Kit.Faint, 1.5f, 3);
                Icons.Draw(d, PastureIcon(kind), i * youngPitch + 12, y + 31f, 24, Kit.Ink);
                Kit.Text(d, "yn", "Young", i * youngPitch, y + 58, youngW, 16, 11, Kit.Ink, Kit.Medium, TextAnchor.MiddleCenter);
            }
            if (young.Count == 0) Kit.Text(d, "ny", "None yet.", 0, y + 28, colW, 22, 14, Kit.Muted, Kit.Medium);

            // What came out of it lately.
            float rx = colW + 24;
            Kit.Text(d, "rh", Kit.Spaced("RECENTLY COLLECTED"), rx, y, 260, 18, 13, Kit.BrownMid, Kit.Bold);
            Kit.Text(d, "rd", Kit.Spaced("LAST 3 DAYS"), rx, y, colW, 18, 11, Kit.Muted, Kit.Bold, TextAnchor.MiddleRight);
            Kit.Img(d, "rr", rx, y + 20, colW, 1, null, Kit.Brown);
            var got = p.CollectedLately;
            int gi = 0;
            // The three items collected most lately are shown, 106 apart.
            foreach (var g in got.OrderByDescending(x => x.Value).Take(3))
            {
                W.Slot(d, "gs", rx + gi * 106, y + 30, 32, ExpeditionsPage.ItemIcon(g.Key), "meat");
                Kit.Text(d, "gn", Jobs.Stations.ItemName(g.Key), rx + gi * 106 + 38, y + 28, 66, 18, 13, Kit.Ink, Kit.Medium);
                Kit.Text(d, "gc", g.Value.ToString(), rx + gi * 106 + 38, y + 44, 66, 18, 14, Kit.Ink, Kit.Bold);
                gi++;
            }
            if (got.Count == 0) Kit.Text(d, "ng", "Nothing yet.", rx, y + 28, colW, 22, 14, Kit.Muted, Kit.Medium);
            y += 88;

            // Houses inside the fence: each can be taken out of the pasture or
            // put back.
            var removed = p.RemovedRooms;
            // The buildings section only appears when the fence holds houses or some have been
            // taken out.
            if (shape.Rooms.Count > 0 || removed.Count > 0)
            {
                y = Section(d, "Buildings", y);
                // j runs on across both lists, so each house's text and button get their own
                // names.
                int j = 0;
                // Up to four houses inside and four taken out are listed, each by its distance and
                // compass direction from the pasture's position.
                foreach (var r in shape.Rooms.Take(4))
                {
                    var at = r.Value;
                    string desc = $"A house {MELVINEX.Village.Core.VillageRules.DistanceXZ(p.Position.x, p.Position.z, at.x, at.z):0} m {MELVINEX.Village.Core.VillageRules.Compass(p.Position.x, p.Position.z, at.x, at.z)} of the gate is part of the pasture";
                    Kit.Text(d, "bh" + j, desc, 0, y, 480, 32, 15, Kit.Ink, Kit.Medium);
                    // Take out and Put back send the house's position, with true to take it out
                    // and false to put it back.
                    W.Button(d, "TXCV_pasture_out" + j, "Take out", 490, y + 2, 180, 28, W.Style.Paper, () => { p.RequestRoom(at, true); Book.Dirty(); });
                    y += 36; j++;
                }
                foreach (var at in removed.Take(4))
                {
                    string desc = $"A house {MELVINEX.Village.Core.VillageRules.DistanceXZ(p.Position.x, p.Position.z, at.x, at.z):0} m {MELVINEX.Village.Core.VillageRules.Compass(p.Position.x, p.Position.z, at.x, at.z)} of the gate is kept out of the pasture";
                    Kit.Text(d, "bo" + j, desc, 0, y, 480, 32, 15, Kit.Muted, Kit.Medium);
                    W.Button(d, "TXCV_pasture_in" + j, "Put back", 490, y + 2, 180, 28, W.Style.Paper, () => { p.RequestRoom(at, false); Book.Dirty(); });
                    y += 36; j++;
                }
                y += 8;
            }

            WorkersLine(d, y, keepers);
        }
        bool _kindPicker;

        // ------------------------------------------------------------- the hives

        void Hives(RectTransform d, Book book, Village.VillageBanner v, List<Beehive> hives)
        {
            // The honey ready is summed over every hive through KeeperJob.Honey.
            int honey = hives.Sum(KeeperJob.Honey);
            // The chest count uses the first hive's honey item, or is 0 when it has none.
            int chest = hives.Count > 0 && hives[0].m_honeyItem != null ? Jobs.Stations.CountInChests(v, hives[0].m_honeyItem.name) : 0;
            // Keepers count as here within 30 of the first hive only.
            var keepersHere = hives.Count > 0 ? WorkingAt(hives[0].transform.position, 30, "keeper") : new List<string>();
            float y = Header(d, "Beehives", keepersHere.Count > 0 ? "Working" : "Idle",
                keepersHere.Count > 0 ? Kit.Green : Kit.Hex("6b5a44"),
                honey > 0 ? "Honey ready to collect" : "Waiting for the bees");
            Kit.Img(d, "band", 0, y, DW, 30, null, Kit.A(Kit.Brown, 0.06f));
            W.Lozenge(d, 10, y + 11f, Kit.Green);
            Kit.Text(d, "cnt", $"<b>{hives.Count}</b> hive{(hives.Count == 1 ? "" : "s")} · honey ready <b>{honey}</b> (to collect) · Honey in the chests <b>{chest}</b>", 28, y, 640, 30, 15, Kit.Ink, Kit.Medium);
            y += 44;
            // Up to eight hives are drawn, four to a row, 170 across and 66 down.
            for (int i = 0; i < hives.Count && i < 8; i++)
            {
                var h = hives[i];
                // cap is at least 1, so a hive with no maximum still draws one pip and reads full
                // once it holds any honey.
                int s = KeeperJob.Honey(h), cap = Mathf.Max(1, h.m_maxHoney);
                float x = i % 4 * 170, yy = y + (i / 4) * 66;
                bool full = s >= cap;
                Kit.Panel(d, "hb", x, yy, 162, 56, full ? Kit.Hex("f3e3b4") : Kit.A(Kit.PaperLight, 0.5f), full ? Kit.GoldBorder : Kit.Faint, 1.5f, 3);
                W.Slot(d, "hi", x + 8, yy + 8, 40, null, "hive");
                Kit.Text(d, "hn", $"Hive {i + 1}", x + 56, yy + 4, 100, 20, 15, Kit.Ink, Kit.Bold);
                // One pip per unit of capacity, up to six, with the pips below the honey held
                // filled in.
                for (int k = 0; k < cap && k < 6; k++)
                    Kit.Panel(d, "hl", x + 56 + k * 12, yy + 28, 10, 10, k < s ? Kit.GoldBorder : Kit.Clear, Kit.GoldBorder, 1, 1);
                // The count follows the pips. Example: with a capacity of 4 it starts 56 + 48 + 6
                // = 110 into the card.
                Kit.Text(d, "hv", $"{s} / {cap}", x + 56 + Mathf.Min(cap, 6) * 12 + 6, yy + 24, 60, 18, 13, Kit.Ink, Kit.Bold);
                Kit.Text(d, "hs", full ? "Full · ready to collect" : s > 0 ? "Ready to collect" : "Filling", x + 56, yy + 38, 104, 16, 11, Kit.Muted, Kit.Medium);
            }
            // Example: five hives take two rows, 132, plus a gap of 10.
            y += Mathf.CeilToInt(Mathf.Min(8, hives.Count) / 4f) * 66 + 10;
            WorkersLine(d, y, keepersHere, null);
        }
    }
}
