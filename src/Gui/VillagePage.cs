/*
 * Builds the village tab of the book anew on each Build call: a header with the village name,
 * level badge, bell and recruit buttons, a band of notices, then a scrolling list of living
 * villagers grouped by job, with at most one card open under its row. The list is not drawn
 * directly: Build queues one builder closure per group header, row and card, each with its height,
 * sums the heights to size the ScrollArea, then runs the builders at running offsets so the open
 * card can be scrolled into view. Instance fields carry UI state from one build to the next: the
 * open card, the name being edited, each villager's group (cleared in OnShow) and each villager's
 * chosen destination village. Click handlers change one of those fields or send a request through
 * the banner, the villager's body or VillagerRemote, then call Book.Dirty(). The job, village and
 * mood pickers open as book popups, and the first two are placed by finding their control in the
 * scene by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;
using UnityEngine.UI;

namespace MELVINEX.Village.Gui
{
    /// <summary>
    /// The village tab of the book: the village header, a band of notices, and one row per
    /// living villager grouped by job, each with a card that opens underneath.
    /// </summary>
    internal class VillagePage : BookPage
    {
        public override string Key { get { return "village"; } }
        public override string Title { get { return "Village"; } }

        /// <summary>
        /// Column x positions inside the list, in the same units as ListW. CDoingW is the width of
        /// the doing text, so 302 + 334 = 636 ends before the job column at 652.
        /// </summary>
        private const float ListW = 998f;
        private const float CIcon = 6f;
        private const float CName = 66f;
        private const float CDoing = 302f;
        private const float CDoingW = 334f;
        private const float CJob = 652f;
        private const float CFollow = 812f;
        private const float CExp = 954f;

        /// <summary>
        /// Scroll offset of the villager list, read and written by the ScrollArea through the two
        /// lambdas in Build, so it persists from one build to the next.
        /// </summary>
        private float _scroll;
        /// <summary>
        /// Id of the villager whose card is open, or empty for none. OnShow and the row expander
        /// set it, and Build matches it against each listed id.
        /// </summary>
        private string _expanded = "";
        /// <summary>
        /// Id of the villager whose name is shown as an input field in their row, or empty when no
        /// row name is being edited.
        /// </summary>
        private string _renaming = "";
        /// <summary>
        /// True while the village name in the header is an input field instead of text.
        /// </summary>
        private bool _editingName;
        /// <summary>
        /// Villager id to the role of the group they are listed under. Groups fills it only for ids
        /// it has not seen, and OnShow clears it, so a job change moves a villager to a new group
        /// only the next time the page is shown.
        /// </summary>
        private readonly Dictionary<string, string> _listedAs = new Dictionary<string, string>();
        /// <summary>
        /// Villager id to an index into the list of other villages built in Card. Card treats a
        /// missing or out-of-range index as 0.
        /// </summary>
        private readonly Dictionary<string, int> _moveTo = new Dictionary<string, int>();
        /// <summary>
        /// Exact text of the hunger notices from the most recent Notices call, so Build can tell
        /// which notes, or which folded notes, should open the food tab. It is static and cleared
        /// at the start of each Notices call.
        /// </summary>
        private static readonly HashSet<string> FoodNotes = new HashSet<string>();

        /// <summary>
        /// Groups walks this array only, so a villager whose listed role is missing here gets no
        /// group and no row; a new role has to be added here to be listed.
        /// </summary>
        private static readonly string[] GroupOrder = new string[]
            { "soldier", "cook", "alchemist", "tender", "farmer", "lumberjack", "fisher", "keeper", "idle", "child" };

        /// <summary>
        /// Clearing _listedAs lets every villager be regrouped by their current role each time the
        /// tab is opened.
        /// </summary>
        public override void OnShow(object select)
        {
            _listedAs.Clear();
            // A villager clicked in the world arrives with their id: open their card and
            // scroll the list to them.
            string who = select as string;
            // Anything that is not a non-empty string leaves the previously open card and the
            // scroll as they were.
            if (who != null && who.Length > 0) { _expanded = who; _reveal = true; }
        }

        // Set when a card has just been opened, so the next build scrolls the list to it.
        private bool _reveal;

        public override void Build(RectTransform c, Book book)
        {
            // Everything below reads from this banner; the record list is loaded fresh on each
            // build.
            VillageBanner banner = book.Banner;
            // Only the living are listed.
            List<VillagerRecord> living = VillageHome.Load(banner).Where(x => x.IsAlive).ToList();

            // The header gets the living count, which drives both the recruit cost and the
            // villager count it shows.
            Header(c, book, banner, living.Count);

            // The band starts just below the header row, which is 62 tall.
            float bandY = 74f;
            List<KeyValuePair<string, Color>> notices = Notices(living);
            // One band for the whole village: everything worth telling, in colour, on one line.
            Kit.Img(c, "band", 0f, bandY, 1012f, 44f, null, Kit.A(Kit.Brown, 0.06f), false);
            Kit.Img(c, "bandT", 0f, bandY, 1012f, 1f, null, Kit.Faint, false);
            Kit.Img(c, "bandB", 0f, bandY + 43f, 1012f, 1f, null, Kit.Faint, false);
            // Running x of the next notice; each drawn note advances it.
            float nx = 14f;
            // The fallback note is only added when Notices found nothing, and the wanderer line is
            // appended after it, so "All is well" can sit beside a wanderer note.
            if (notices.Count == 0)
                notices.Add(living.Count == 0
                    ? new KeyValuePair<string, Color>("<b>Waiting for the first villager.</b>", Kit.Muted)
                    : new KeyValuePair<string, Color>("<b>All is well</b> in " + banner.VillageName + ".", Kit.Green));
            // An empty status adds no note; urgent turns the lozenge orange instead of muted.
            string wanderers = VillageHome.WandererStatus(banner, out bool urgent);
            if (wanderers.Length > 0) notices.Add(new KeyValuePair<string, Color>(wanderers, urgent ? Kit.Orange : Kit.Muted));

            for (int i = 0; i < notices.Count; i++)
            {
                KeyValuePair<string, Color> note = notices[i];
                // Width of the note text at size 18, used both for the fit test and for advancing
                // nx.
                float nw = Kit.Measure(note.Key, Kit.Medium, 18);
                // What does not fit folds into a "+N more" chip that lists the rest on hover.
                if (i > 0 && nx + 21f + 18f + nw > 902f)
                {
                    // The rest includes the note that did not fit, so the chip count is
                    // notices.Count - i.
                    List<string> rest = notices.Skip(i).Select(n => n.Key).ToList();
                    string more = string.Format("+{0} more", rest.Count);
                    float mw = Kit.Measure(more, Kit.Bold, 16);
                    Image chip = Kit.Img(c, "TXCV_more", nx + 6f, bandY + 8f, mw + 20f, 28f,
                        Kit.Box(Kit.A(Kit.PaperLight, 0.6f), Kit.Brown, 1.5f, 3f), Color.white, true);
                    Kit.Text(chip.transform, "t", more, 0f, 0f, mw + 20f, 28f, 16, Kit.Ink, Kit.Bold, TextAnchor.MiddleCenter);
                    // If any folded note is a hunger note, the whole chip opens the food tab and
                    // its tooltip says so; either way the loop ends, since the chip takes the end
                    // of the band.
                    if (rest.Any(FoodNotes.Contains))
                    {
                        Kit.Clickable(chip.gameObject, () => { book.ShowTab("food", null); }, chip);
                        Tip.On(chip.gameObject, hh => Describe(hh, string.Join("\n", rest.ToArray()) + "\nClick to see who is hungry and why.", -340f));
                        break;
                    }
                    Tip.On(chip.gameObject, hh => Describe(hh, string.Join("\n", rest.ToArray()), -340f));
                    break;
                }
                // Separators go between notes, never before the first.
                if (i > 0)
                {
                    Kit.Img(c, "nsep", nx, bandY + 12f, 1f, 20f, null, Kit.Faint, false);
                    nx += 21f;
                }
                // The coloured lozenge sits at nx and the note text starts 18 to its right.
                W.Lozenge(c, nx, bandY + 18f, note.Value);
                Text noteText = Kit.Text(c, "note", note.Key, nx + 18f, bandY, nw + 4f, 44f, 18, Kit.Ink, Kit.Medium, TextAnchor.MiddleLeft);
                // The match is on the exact string, which works because FoodNotes and the notice
                // texts come from the same Notices call in this build.
                if (FoodNotes.Contains(note.Key))
                {
                    noteText.gameObject.name = "TXCV_note_hungry";
                    Kit.Clickable(noteText.gameObject, () => { book.ShowTab("food", null); }, noteText);
                    Tip.On(noteText.gameObject, h => WorkPage.TipText(h, "Click to see who is hungry and why."));
                }
                // Advance past lozenge, text and a 20 gap; the next separator adds its own 21.
                nx += 18f + nw + 20f;
            }

            float headY = 130f;
            Kit.Text(c, "hV", Kit.Spaced("VILLAGER"), CName, headY, 220f, 28f, 15, Kit.BrownMid, Kit.Bold, TextAnchor.MiddleLeft);
            Kit.Text(c, "hD", Kit.Spaced("DOING NOW"), CDoing, headY, 300f, 28f, 15, Kit.BrownMid, Kit.Bold, TextAnchor.MiddleLeft);
            Kit.Text(c, "hJ", Kit.Spaced("JOB"), CJob, headY, 170f, 28f, 15, Kit.BrownMid, Kit.Bold, TextAnchor.MiddleLeft);
            // Two brown rules 2 apart form the double line under the column headings.
            Kit.Img(c, "dbl1", 0, headY + 27, ListW, 1, null, Kit.Brown);
            Kit.Img(c, "dbl2", 0, headY + 29, ListW, 1, null, Kit.Brown);

            float top = 166f;
            // The list view is 620 - 166 = 454 tall; taller content scrolls.
            float viewH = 620f - top;

            // Rows are queued grouped by job, with their heights, and the open card right
            // under its villager's row.
            List<Action<RectTransform, float>> add = new List<Action<RectTransform, float>>();
            // Parallel to add, index for index, so the placing loop can put each builder at the
            // sum of the heights before it.
            List<float> heights = new List<float>();
            // Running content height; at the end it is the full list height passed to the
            // ScrollArea.
            float y = 0f;
            // Both stay -1 when the open villager is not listed, for example after they died.
            float openTop = -1f;
            float openBottom = -1f;

            // Groups also records each new villager's group in _listedAs.
            foreach (KeyValuePair<string, List<VillagerRecord>> group in Groups(living, _listedAs))
            {
                // Copied into a local so each queued closure keeps its own label.
                string label = group.Key;
                add.Add((r, ry) => GroupHeader(r, label, ry));
                // Heights: 32 per group header, 62 per row, 446 for the open card, which paints
                // 440 and leaves a gap.
                heights.Add(32f);
                y += 32f;
                foreach (VillagerRecord x in group.Value)
                {
                    // The record and its body are captured per villager; the body is looked up
                    // once per build and may be null when the villager has no loaded body, in
                    // which case Row and Card fall back to the record.
                    VillagerRecord person = x;
                    VillagerBody body = BodyOf(x.Id);
                    add.Add((r, ry) => Row(r, book, banner, person, body, ry));
                    heights.Add(62f);
                    // openTop is taken before adding the row's height, so it marks the top of the
                    // row rather than the card.
                    if (person.Id == _expanded) openTop = y;
                    y += 62f;
                    // Example: the open villager is the second row of the first group. openTop =
                    // 32 + 62 = 94, then the row and card add 62 + 446, so openBottom = 602.
                    if (person.Id == _expanded)
                    {
                        float cardH = 446f;
                        add.Add((r, ry) => Card(r, book, banner, person, body, ry));
                        heights.Add(cardH); y += cardH;
                        openBottom = y;
                    }
                }
            }

            // With nobody living there are no rows to show, so the message replaces the list and
            // no ScrollArea is made.
            if (living.Count == 0)
            {
                Kit.Text(c, "empty", "Nobody lives here yet. Wanderers come to free villager beds (mark a bed with Shift + E), or recruit someone.",
                    CName, top + 20f, 800f, 60f, 18, Kit.Muted, Kit.Medium, TextAnchor.UpperLeft, true);
                return;
            }

            // The content height y tells the ScrollArea how far it can scroll; the getter and
            // setter tie its position to _scroll.
            ScrollArea area = ScrollArea.Make(c, "list", 0, top, ListW, viewH, y, () => _scroll, v => _scroll = v, true);
            float pos = 0f;
            // Runs each queued builder into the scroll content at its offset.
            for (int i = 0; i < add.Count; i++) { add[i](area.Content, pos); pos += heights[i]; }
            // Only a card opened since the last build and actually listed is brought into view,
            // using its row top and card bottom.
            if (_reveal && openTop >= 0) area.Reveal(openTop, openBottom);
            else area.Apply();
            // Cleared so later builds leave the user's scroll position alone.
            _reveal = false;
        }

        // --- Header -------------------------------------------------------------------

        private void Header(RectTransform c, Book book, VillageBanner v, int living)
        {
            float x = 0f;
            if (_editingName)
            {
                // The input fits the current name at size 38 plus 40, kept between 220 and 300: a
                // name measuring 150 gives 190, widened to 220.
                float w = Mathf.Clamp(Kit.Measure(v.VillageName, Kit.Uncial, 38) + 40, 220f, 300f);
                // On submit the edit ends first; the rename is requested only for a sanitized name
                // that is non-empty and differs from the current one.
                InputField f = W.Input(c, "vname", v.VillageName, 0f, 4f, w, 54f, 38, Kit.Uncial, s => {
                    _editingName = false;
                    string clean = VillageRules.SanitizeName(s);
                    if (!string.IsNullOrEmpty(clean) && clean != v.VillageName) v.RequestRename(clean);
                    Book.Dirty();
                }, Kit.Red, VillageRules.MaxNameLength, false, TextAnchor.MiddleLeft);
                // Focus and selection are set each build while editing, so typing goes straight
                // into the field.
                f.ActivateInputField();
                f.Select();
                // Escape leaves the edit. Enter submits, Escape cancels.
                book.OnEscape = () => { _editingName = false; Book.Dirty(); return true; };
                // The badge starts 14 to the right of the input.
                x = w + 14f;
            }
            else
            {
                float w = Kit.Measure(v.VillageName, Kit.Uncial, 44);
                Text t = Kit.Text(c, "TXCV_vname", v.VillageName, 0, 0, w + 6, 62, 44, Kit.Ink, Kit.Uncial, TextAnchor.MiddleLeft);
                // Text does not take clicks unless its raycast target is on.
                t.raycastTarget = true;
                Kit.Clickable(t.gameObject, () => { _editingName = true; Book.Dirty(); }, t);
                W.Quill(c, "rename", w + 10, 20, 22, () => { _editingName = true; Book.Dirty(); });
                // Name width, a 10 gap, the 22 wide quill and a 14 gap.
                x = w + 10 + 22 + 14;
            }

            // At the top level Check is skipped and why is set to a non-empty word, so ready is
            // false.
            bool top = v.Level >= VillageTiers.MaxLevel;
            string why = top ? "max" : VillageLevels.Check(v);
            // Check returns an empty string when every requirement for the next tier is met.
            bool ready = !top && why.Length == 0;
            string badge = Kit.Spaced(v.Tier.Name.ToUpperInvariant());
            float bw = Kit.Measure(badge, Kit.Bold, 15) + 24f;
            // Gold fill and border when ready, otherwise a clear box with a red outline.
            Image level = Kit.Img(c, "TXCV_level", x, 16f, bw, 30f,
                ready ? Kit.Box(Kit.GoldFill, Kit.GoldBorder, 1.5f, 0f) : Kit.Box(Kit.Clear, Kit.Red, 1.5f, 0f),
                Color.white, true);
            // Ready to grow reads as a glow, not a flat yellow sticker: a soft outline around it.
            if (ready) Kit.Img(c, "glow", x - 4f, 12f, bw + 8f, 38f,
                Kit.Box(Kit.A(Kit.GoldFill, 0.45f), Kit.A(Kit.GoldBorder, 0.4f), 3f, 3f), Color.white, false).transform.SetSiblingIndex(level.transform.GetSiblingIndex());
            // The glow above takes the badge's sibling index, which moves the badge one place
            // later so it draws over the glow; the badge text is a child of the badge and follows
            // it.
            Kit.Text(level.transform, "t", badge, 0, 0, bw, 30f, 15, ready ? Kit.GoldText : Kit.Red, Kit.Bold, TextAnchor.MiddleCenter);
            // The level badge explains itself on hover: the next tier, its cost and what is
            // still missing.
            if (!top) Tip.On(level.gameObject, host => LevelTip(host, v));
            // The tooltip is not attached at the top level, so LevelTip is never asked for a tier
            // past the last.
            x += bw + 14f;

            // The Upgrade button appears only when the badge is ready.
            if (ready)
                W.Button(c, "upgrade", "Upgrade", x, 11f, 110f, 40f, W.Style.Red, () => { VillageLevels.RequestUpgrade(v); Book.Dirty(); }, 15);

            // Cost depends on the living count passed in and the configured base cost.
            int cost = VillagerGen.RecruitCost(living, VillageConfig.RecruitBaseCost.Value);
            string coins = cost.ToString();
            // Sum of the button's parts: 14 padding, the label, a 10 gap, the 1 wide separator, a
            // 10 gap, the 15 wide coin, a 6 gap, the number and 14 padding.
            float rw = 14f + Kit.Measure(Kit.Spaced("RECRUIT"), Kit.Bold, 15) + 10f + 1f + 10f + 15f + 6f + Kit.Measure(coins, Kit.Bold, 16) + 14f;
            // Right-aligned so the button ends at the header's right edge, 1012.
            float rx = 1012f - rw;
            // Created with no label; the label, separator, coin and number are drawn into it
            // below, at offsets that match rw.
            RectTransform btn = W.Button(c, "recruit", "", rx, 11f, rw, 40f, W.Style.Red, () => Recruit(v));
            Kit.Text(btn, "rl", Kit.Spaced("RECRUIT"), 14f, 0f, 100f, 40, 15, Kit.Cream, Kit.Bold);
            float lx = 14f + Kit.Measure(Kit.Spaced("RECRUIT"), Kit.Bold, 15) + 10f;
            Kit.Img(btn, "sep", lx, 10f, 1f, 20f, null, Kit.A(Kit.Cream, 0.45f));
            Kit.Img(btn, "coin", lx + 11f, 12.5f, 15f, 15f, Kit.Box(Kit.Hex("d9a441"), Kit.Hex("5e3c0c"), 1.5f, 7.5f));
            // lx + 32 is the coin's 11 offset plus its 15 width plus the 6 gap.
            Kit.Text(btn, "rc", coins, lx + 32f, 0f, 60f, 40f, 16, Kit.Cream, Kit.Bold);

            // The label shows the action a click takes, and the click requests the opposite of the
            // current alarm.
            string bell = v.Alarm ? "All clear" : "Ring the bell";
            // 40 covers the left padding and bell icon before the label.
            float bellW = 40f + Kit.Measure(Kit.Spaced(bell.ToUpperInvariant()), Kit.Bold, 15) + 14f;
            // The bell button sits 14 to the left of the recruit button.
            float bx = rx - 14f - bellW;
            RectTransform bbtn = W.Button(c, "bell", "", bx, 11f, bellW, 40f, v.Alarm ? W.Style.Gold : W.Style.Outline,
                () => { v.RequestAlarm(!v.Alarm); Book.Dirty(); });
            Bell(bbtn, 14f, 11f);
            string bellTip = v.Alarm
                ? "Ends the alarm. Everyone goes back to work."
                : "Calls the village to arms. Soldiers and villagers with a weapon fight. Everyone else hides at home until the all clear.";
            Tip.On(bbtn.gameObject, h => Describe(h, bellTip, -160f));
            Kit.Text(bbtn, "bl", Kit.Spaced(bell.ToUpperInvariant()), 40f, 0f, bellW - 40, 40, 15, v.Alarm ? Kit.GoldText : Kit.Ink, Kit.Bold);

            // The count is living villagers.
            string count = "<b><color=" + Kit.Rich(Kit.Red) + ">" + living + " / " + v.Tier.MaxVillagers + "</color></b> villagers";
            float cw = Kit.Measure(count, Kit.Regular, 21);
            // Placed 14 to the left of the bell button by measuring the rich text.
            Kit.Text(c, "count", count, bx - 14 - cw, 0f, cw + 2, 62f, 21, Kit.Ink, Kit.Regular, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Draws a small bell from four pieces relative to x and y: the top knob, the rounded body,
        /// the rim and the clapper under it.
        /// </summary>
        private static void Bell(Transform p, float x, float y)
        {
            Kit.Img(p, "b0", x + 8, y, 2, 2, null, Kit.Ink);
            Kit.Img(p, "b1", x + 3, y + 2, 12, 11, Kit.Box(Kit.Clear, Kit.Ink, 1.5f, 5f));
            Kit.Img(p, "b2", x + 1, y + 13, 16, 1.5f, null, Kit.Ink);
            Kit.Img(p, "b3", x + 7, y + 15, 4, 3, Kit.Box(Kit.Ink, Kit.Ink, 0, 1.5f));
        }

        /// <summary>
        /// Builds the tooltip for the next tier: name, radius and size, then a cost table of what
        /// is needed and what is held. It is only attached below the top level, so Level + 1 is a
        /// real tier.
        /// </summary>
        private static void LevelTip(RectTransform host, VillageBanner v)
        {
            VillageTier next = VillageTiers.Of(v.Level + 1);
            List<Container> chests = Stations.Chests(v);
            int living = VillageHome.Alive(VillageHome.Load(v));
            // Without a local player only chest contents count toward what is held.
            Inventory pack = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;

            // Materials first, then the one non-material requirement: enough living villagers.
            var needed = next.Cost.Select(kv => new
            {
                name = Stations.ItemName(kv.Key),
                need = kv.Value,
                have = Stations.CountInChests(chests, kv.Key) + (pack != null ? Stations.Count(pack, kv.Key) : 0)
            }).ToList();
            // Appended after the materials so the villager requirement is always the last row.
            needed.Add(new { name = "Villagers living", need = next.MinVillagers, have = living });

            float w = 340, pad = 18;
            // Fixed parts plus 30 per row: with three materials and the villager row, 128 + 4 × 30
            // + 10 + 76 + 14 = 348.
            float height = 128 + needed.Count * 30 + 10 + 76 + 14;
            RectTransform tip = Kit.Rect(host, "lvtip", -10f, 12f, w, height);
            Kit.Img(tip, "shadow", 4, 8, w, height, Kit.Box(new Color(0.16f, 0.11f, 0.08f, 0.3f), Kit.Clear, 0, 8), Color.white, false);
            Kit.Panel(tip, "bg", 0, 0, w, height, Kit.Hex("f8f0dc"), Kit.Brown, 1.5f, 3, false);

            float y = 16f;
            Kit.Text(tip, "nl", Kit.Spaced("NEXT LEVEL"), pad, y, 300f, 18, 13, Kit.Red, Kit.Bold);
            y += 20;
            Kit.Text(tip, "nn", next.Name, pad, y, 300f, 30, 24, Kit.Ink, Kit.Bold);
            y += 30;
            Kit.Text(tip, "nd", string.Format("{0:0} m radius · up to {1} villagers",
                VillageTiers.Radius(next.Level, VillageConfig.VillageRadius.Value), next.MaxVillagers),
                pad, y, w - pad * 2, 22, 16, Kit.Ink, Kit.Medium);
            y += 34;
            Kit.Img(tip, "d1", pad, y, w - pad * 2, 1, null, Kit.Brown);
            Kit.Img(tip, "d2", pad, y + 2, w - pad * 2, 1, null, Kit.Brown);
            y += 3;

            // The three headings share one left x and differ in width and anchor: COST is
            // left-aligned, NEED ends at pad + 248 and HAVE at the right padding, so each number
            // column lines up under its heading.
            Kit.Text(tip, "c", Kit.Spaced("COST"), pad, y, 200f, 28, 12, Kit.BrownMid, Kit.Bold, TextAnchor.MiddleLeft);
            Kit.Text(tip, "n", Kit.Spaced("NEED"), pad, y, 248f, 28, 12, Kit.BrownMid, Kit.Bold, TextAnchor.MiddleRight);
            Kit.Text(tip, "h", Kit.Spaced("HAVE"), pad, y, w - pad * 2, 28, 12, Kit.BrownMid, Kit.Bold, TextAnchor.MiddleRight);
            Kit.Img(tip, "r", pad, y + 27, w - pad * 2, 1, null, Kit.Faint);
            y += 28;
            foreach (var t in needed)
            {
                Kit.Text(tip, "cn", t.name, pad, y, 200f, 30, 16, Kit.Ink, Kit.Medium, TextAnchor.MiddleLeft);
                Kit.Text(tip, "cv", t.need.ToString(), pad, y, 248f, 30, 16, Kit.Ink, Kit.Medium, TextAnchor.MiddleRight);
                // A count below what is needed is drawn in red.
                Kit.Text(tip, "ch", t.have.ToString(), pad, y, w - pad * 2, 30, 16, t.have >= t.need ? Kit.Ink : Kit.Red, Kit.Bold, TextAnchor.MiddleRight);
                Kit.Img(tip, "cr", pad, y + 29, w - pad * 2, 1, null, Kit.Hex("d6c39b"));
                y += 30;
            }
            y += 10;
            Kit.Text(tip, "foot", "Paid from the village chests or your inventory, chests first. When every cost is met the badge glows and the Upgrade button appears.",
                pad, y, w - pad * 2, 76, 14, Kit.BrownMid, Kit.Medium, TextAnchor.UpperLeft, true);
        }

        // Recruiting pays coins for a villager who walks in to a free villager bed. It needs
        // room in the village and a bed that is free now.
        private static void Recruit(VillageBanner v)
        {
            // Checks run in order: a local player, room under the tier's cap, a free villager bed,
            // then coins. The first failure shows a centre message and stops.
            Player p = Player.m_localPlayer;
            if (p == null) return;
            List<VillagerRecord> all = VillageHome.Load(v);
            if (VillageHome.Alive(all) >= v.Tier.MaxVillagers)
            {
                p.Message(MessageHud.MessageType.Center, v.VillageName + " is full. Upgrade the village first.");
                return;
            }
            if (VillageHome.FreeBeds(v, all).Count == 0)
            {
                p.Message(MessageHud.MessageType.Center, "No free villager bed. Mark a bed in a closed house with Shift + E.");
                return;
            }
            // The cost is worked out again from the current alive count rather than taken from the
            // header.
            int cost = VillagerGen.RecruitCost(VillageHome.Alive(all), VillageConfig.RecruitBaseCost.Value);
            Inventory inv = p.GetInventory();
            // Counts coins in the player's own inventory only, by the game's coin item name.
            int have = inv.CountItems("$item_coins");
            if (have < cost)
            {
                p.Message(MessageHud.MessageType.Center, "Recruiting costs " + cost + " coins. You have " + have + ".");
                return;
            }
            // Coins are taken before the request is sent; a zero cost takes nothing and changes
            // the message.
            if (cost > 0) inv.RemoveItem("$item_coins", cost);

            v.RequestRecruit("recruited");
            p.Message(MessageHud.MessageType.Center, cost > 0 ? "Recruited for " + cost + " coins. A villager is on the way." : "A villager is on the way.");
            Book.Dirty();
        }

        // One alert per thing that can go wrong, summarised.
        private static List<KeyValuePair<string, Color>> Notices(List<VillagerRecord> living)
        {
            List<KeyValuePair<string, Color>> notices = new List<KeyValuePair<string, Color>>();
            // Cleared so hunger text from an earlier build never matches.
            FoodNotes.Clear();
            List<string> ill = living.Where(x => x.State == VillagerState.Injured).Select(x => x.Name).ToList();
            List<string> abroad = living.Where(x => x.State == VillagerState.Away).Select(x => x.Name).ToList();
            List<string> road = living.Where(x => x.State == VillagerState.Travelling).Select(x => x.Name).ToList();
            double now = VillageHome.Now, day = VillageHome.DayLength;
            // Children are not counted as homeless, since the card shows them sleeping by their
            // mother.
            List<string> homeless = living.Where(x => x.BedId.Length == 0 && !FamilyRules.IsChild(x, now, day)).Select(x => x.Name).ToList();
            List<VillagerRecord> pregnant = living.Where(FamilyRules.IsPregnant).ToList();
            // Only villagers with a loaded body can show up here. A striking villager is left out,
            // as the strike line already names them, and only first names are used.
            List<string> unhappy = living.Where(x => { VillagerBody o = VillagerBody.All.FirstOrDefault(b => b != null && b.VillagerId == x.Id); return o != null && ProblemRules.IsProblem(o.DoingNow) && !x.Striking; }).Select(x => x.Name.Split(' ')[0]).ToList();
            // Workers refuse until they are back above 20.
            List<string> sullen = living.Where(x => x.Striking).Select(x => x.Name.Split(' ')[0]).ToList();

            // Everyone who should eat but will not, grouped by why, so each reason gets its
            // own line. These lines are clickable and lead to the food tab.
            foreach (IGrouping<string, VillagerRecord> g in living.Where(x => x.State != VillagerState.Away && VillageMood.IsHungry(x, now, day)).GroupBy(VillageMood.HungerWhy))
            {
                List<string> names = g.Select(x => x.Name.Split(' ')[0]).ToList();
                // The exact note text is also stored in FoodNotes so Build can make it clickable.
                string note = "<b><color=" + Kit.Rich(Kit.Orange) + ">" + Core.Expeditions.JoinNames(names) + "</color></b> " + (names.Count == 1 ? "is" : "are") + " hungry" + (g.Key.Length > 0 ? " (" + g.Key + ")" : "") + ".";
                FoodNotes.Add(note);
                notices.Add(new KeyValuePair<string, Color>(note, Kit.Orange));
            }
            if (sullen.Count > 0) notices.Add(new KeyValuePair<string, Color>("<b><color=" + Kit.Rich(Kit.Red) + ">" + Core.Expeditions.JoinNames(sullen) + "</color></b> too unhappy to work.", Kit.Red));
            if (unhappy.Count > 0) notices.Add(new KeyValuePair<string, Color>("<b><color=" + Kit.Rich(Kit.Red) + ">" + Core.Expeditions.JoinNames(unhappy) + "</color></b> " + (unhappy.Count == 1 ? "needs" : "need") + " something (in red below).", Kit.Red));
            if (ill.Count > 0) notices.Add(new KeyValuePair<string, Color>("<b><color=" + Kit.Rich(Kit.Red) + ">" + Core.Expeditions.JoinNames(ill) + " " + (ill.Count == 1 ? "is" : "are") + " down,</color></b> recovering in bed.", Kit.Red));
            if (abroad.Count > 0) notices.Add(new KeyValuePair<string, Color>("<b><color=" + Kit.Rich(Kit.Blue) + ">" + Core.Expeditions.JoinNames(abroad) + "</color></b> " + (abroad.Count == 1 ? "is" : "are") + " on an expedition.", Kit.Blue));
            if (road.Count > 0) notices.Add(new KeyValuePair<string, Color>("<b><color=" + Kit.Rich(Kit.Blue) + ">" + Core.Expeditions.JoinNames(road) + "</color></b> on the road.", Kit.Blue));
            foreach (VillagerRecord a in pregnant)
                notices.Add(new KeyValuePair<string, Color>("<b><color=" + Kit.Rich(Kit.Orange) + ">" + a.Name + "</color></b> is pregnant, due " + DueText(a.DueAt - now, day) + ".", Kit.Orange));
            if (homeless.Count > 0) notices.Add(new KeyValuePair<string, Color>("<b><color=" + Kit.Rich(Kit.Orange) + ">" + Core.Expeditions.JoinNames(homeless) + "</color></b> " + (homeless.Count == 1 ? "has" : "have") + " no bed.", Kit.Orange));
            return notices;
        }

        // --- One row per villager -----------------------------------------------------

        private static string DueText(double secs, double day)
        {
            double days = secs / day;
            if (days < 0.15) return "very soon";
            if (days < 0.75) return "today";
            if (days < 1.5) return "tomorrow";
            return "in " + Math.Round(days) + " days";
        }

        // Grouped by job in a fixed order, soldiers first. The group a villager is listed
        // under sticks once set, so the list does not reshuffle while the page is open.
        private static List<KeyValuePair<string, List<VillagerRecord>>> Groups(List<VillagerRecord> living, Dictionary<string, string> listedAs)
        {
            List<KeyValuePair<string, List<VillagerRecord>>> result = new List<KeyValuePair<string, List<VillagerRecord>>>();
            // A villager not yet listed goes under their role; sorters are listed as idle.
            foreach (VillagerRecord p in living)
                if (!listedAs.ContainsKey(p.Id)) listedAs[p.Id] = p.Role == "sorter" ? "idle" : p.Role;

            foreach (string role in GroupOrder)
            {
                // Indexing is safe because every living villager was given an entry just above.
                // Within a group, villagers are sorted by name.
                List<VillagerRecord> here = living.Where(x => listedAs[x.Id] == role).OrderBy(x => x.Name).ToList();
                if (here.Count == 0) continue;
                // Children get a fixed label; only soldiers and idle villagers take a plural "s",
                // and only when there are two or more.
                string name = role == "child" ? "Children" : Roles.Name(role) + (here.Count > 1 && (role == "soldier" || role == "idle") ? "s" : "");
                result.Add(new KeyValuePair<string, List<VillagerRecord>>(name, here));
            }
            return result;
        }

        /// <summary>
        /// Returns the first body in VillagerBody.All with a network object and this villager id,
        /// or null when none is loaded.
        /// </summary>
        private static VillagerBody BodyOf(string id)
        {
            foreach (VillagerBody b in VillagerBody.All) if (b != null && b.Zdo != null && b.VillagerId == id) return b;
            return null;
        }

        // A label over its group in bold red capitals, with a faint rule running off to the right.
        private static void GroupHeader(RectTransform r, string label, float y)
        {
            string text = Kit.Spaced(label.ToUpperInvariant());
            float w = Kit.Measure(text, Kit.Bold, 13);
            Kit.Text(r, "g", text, CIcon, y + 8f, w + 4, 22, 13, Kit.Red, Kit.Bold);
            // The rule starts 14 past the label and runs to ListW: a label 100 wide gives a rule
            // from 6 + 100 + 14 = 120, 998 - 6 - 120 = 872 long, at the label's middle height.
            Kit.Img(r, "gl", CIcon + w + 14f, y + 8f + 12f, ListW - CIcon - (CIcon + w + 14f), 1, null, Kit.Line);
        }

        /// <summary>
        /// Draws one 62 tall row: job icon, name or its input field, a tag, sex and traits, what
        /// they are doing, the job picker or grow-up time, and the Follow, Find and expand buttons.
        /// </summary>
        private void Row(RectTransform r, Book book, VillageBanner v, VillagerRecord p, VillagerBody body, float y)
        {
            // The faint rule at y + 61 is the bottom of the 62 tall row.
            Kit.Img(r, "rb", 0, y + 61f, ListW, 1, null, Kit.Faint);

            // Sorters show the idle icon, matching the group Groups lists them under.
            Icons.Draw(r, Icons.ForJob(p.Role == "sorter" ? "idle" : p.Role), 8f, y + 11f, 40f, Kit.Ink);

            // Click the name to edit it, the way the village name at the top works. The
            // rename goes through the village banner.
            if (_renaming == p.Id)
            {
                // On submit the edit ends first; a sanitized, non-empty, changed name is sent to
                // the banner as the TXCV_VName call with the villager id. The field allows up to
                // 20 characters.
                W.Input(r, "rename_" + p.Id, p.Name, CName, y + 8f, 200f, 32f, 20, Kit.Bold,
                    s => { _renaming = ""; string clean = VillageRules.SanitizeName(s); if (!string.IsNullOrEmpty(clean) && clean != p.Name) v.InvokeBannerRpc("TXCV_VName", p.Id, clean); Book.Dirty(); },
                    Kit.Red, 20, false, TextAnchor.MiddleLeft).ActivateInputField();
                // Escape drops the edit without renaming.
                book.OnEscape = () => { _renaming = ""; Book.Dirty(); return true; };
            }
            else
            {
                float nameW = Kit.Measure(p.Name, Kit.Bold, 22);
                Text t = Kit.Text(r, "TXCV_vn_" + p.Name, p.Name, CName, y + 6f, nameW + 4, 28, 22, Kit.Ink, Kit.Bold, TextAnchor.MiddleLeft);
                // The id is copied so the click closures keep this villager's id.
                string vid = p.Id;
                t.raycastTarget = true;
                Kit.Clickable(t.gameObject, () => { _renaming = vid; Book.Dirty(); }, t);
                // And a small pencil at the end of the name, so clicking it reads as editing
                // without putting words on every row for it.
                W.Quill(r, "vrename_" + p.Name, CName + nameW + 6, y + 11, 16, () => { _renaming = vid; Book.Dirty(); });
                // A short tag after the name, only where there is room.
                float tagLeft = CName + nameW + 6 + 16 + 4;
                string tag = TagOf(p, body, out bool filledTag, out Color tagColour);
                if (tag != null && tagLeft < CDoing - 26f) W.Tag(r, tag, tagLeft + 4, y + 11, tagColour, filledTag);
            }
            // Under the name: man, woman, boy or girl, then the traits.
            string sex = FamilyRules.IsChild(p, VillageHome.Now, VillageHome.DayLength)
                ? (p.Female ? "Girl" : "Boy") : (p.Female ? "Woman" : "Man");
            // The traits follow the sex word, each separated by three spaces.
            Kit.TextFit(r, "tr", sex + (p.Traits.Count > 0 ? "   " + string.Join("   ", p.Traits) : ""),
                CName, y + 34f, 220f, 22, 17, 13, Kit.Hex("3e2a1a"), Kit.Medium);

            // The same problem test Notices uses, so a villager named in the red notice shows red
            // bold text here.
            bool hasProblem = body != null && ProblemRules.IsProblem(body.DoingNow);
            Kit.Text(r, "doing", Doing(p, body), CDoing, y + 4f, CDoingW, 54f, 17,
                hasProblem ? Kit.Red : Kit.Ink, hasProblem ? Kit.Bold : Kit.Medium, TextAnchor.MiddleLeft, true);

            // Sorters are shown and offered as idle in the picker, the same as their group.
            string listedRole = p.Role == "sorter" ? "idle" : p.Role;
            string pid = p.Id;
            double now = VillageHome.Now, day = VillageHome.DayLength;
            bool child = FamilyRules.IsChild(p, now, day);
            if (child)
                // Children have no job to pick; the column says when they grow up.
                Kit.Text(r, "grow", "Grows up " + DueText(p.BornAt + FamilyRules.GrowDays * day - now, day), CJob, y + 12f, 170f, 38f, 15, Kit.Muted, Kit.Medium);
            else W.Select(r, "job_" + p.Name, Roles.Name(listedRole), CJob, y + 12f, 152f, 38f,
                () => JobPicker(book, v, pid, listedRole, body));

            // Follow works on a grown villager at home whose body is nearby; otherwise the
            // button is disabled and says why on hover.
            bool canFollow = body != null && p.State == VillagerState.Home && !child && !FamilyRules.IsPregnant(p);
            // Following counts from either the stored record or the live body.
            bool following = p.Following != 0 || (body != null && body.Following);
            // The button stays enabled while the villager is following, so they can always be sent
            // home, even when the conditions for starting to follow no longer hold.
            RectTransform btnFollow = W.Button(r, "follow_" + p.Name, following ? "Home" : "Follow", CFollow, y + 12f, 84f, 38f,
                following ? W.Style.Green : W.Style.Red, () => ToggleFollow(body), 14, true, canFollow || following);
            // A reason tooltip is attached only when the button is disabled.
            if (!canFollow && !following)
            {
                string noFollow = CantGo(p, body, child, "follow you");
                Tip.On(btnFollow.gameObject, h => Describe(h, noFollow, -330f));
            }

            // Find lights the villager up and says where they are.
            VillagerRecord f = p;
            // Gold while Glow still reports time left on this villager's glow.
            bool spot = body != null && Glow.Left(body) > 0f;
            W.Button(r, "find_" + p.Name, "Find", 900f, y + 12f, 52f, 38f,
                spot ? W.Style.Gold : W.Style.Outline, () => Find(v, f, body), 13, false, true);

            // Opening a card also sets _reveal so the next build scrolls to it; closing clears it.
            W.Expander(r, "exp_" + p.Name, CExp, y + 12f, _expanded == p.Id, () =>
            {
                _expanded = _expanded == pid ? "" : pid;
                _reveal = _expanded.Length > 0;
                Book.Dirty();
            });
        }

        // --- Expanded card: a full village sheet --------------------------------------

        // The reason a button will not work, read off the situation rather than guessed.
        private static string CantGo(VillagerRecord p, VillagerBody body, bool child, string what)
        {
            string name = p.Name.Split(' ')[0];
            switch (p.State)
            {
                case VillagerState.Injured: return name + " is down, recovering in bed.";
                case VillagerState.Away: return name + " is on an expedition.";
                case VillagerState.Travelling: return name + " is on the road.";
                case VillagerState.Arriving: return name + " is still on the way here.";
            }
            if (child) return name + " is a child. Children stay at home.";
            if (FamilyRules.IsPregnant(p)) return name + " is pregnant and stays at home.";
            if (p.Following != 0) return name + " is out with a player. Bring them home first.";
            if (body == null) return name + " is too far away to see. Go closer to " + (what == "follow you" ? "them" : "the village") + ".";
            return name + " can't " + what + " now.";
        }

        /// <summary>
        /// Spells out the eight compass abbreviations; any other value falls through to north-west.
        /// </summary>
        private static string CompassWord(string c)
        {
            if (c == "N") return "north"; if (c == "NE") return "north-east"; if (c == "E") return "east";
            if (c == "SE") return "south-east"; if (c == "S") return "south"; if (c == "SW") return "south-west";
            if (c == "W") return "west"; return "north-west";
        }

        /// <summary>
        /// Without a body, the message only says where the villager is by state. With one, it
        /// lights them up, has them say "Here!", reports distance and direction on the ground plane
        /// and closes the book. The message is shown only when there is a local player.
        /// </summary>
        private static void Find(VillageBanner v, VillagerRecord p, VillagerBody body)
        {
            Player me = Player.m_localPlayer;
            string name = p.Name.Split(' ')[0];
            string msg;
            if (body == null)
                msg = p.State == VillagerState.Away ? name + " is on an expedition." :
                    p.State == VillagerState.Travelling ? name + " is on the road." :
                    p.Following != 0 ? name + " is out with a player." : name + " is too far away to see.";
            else
            {
                Glow.Show(body, 30f, 2.6f);
                VillagerFeelings.Say(body, "Here!", 8f);
                Vector3 theirs = body.transform.position;
                // Without a local player the distance is measured from the village banner.
                Vector3 yours = me != null ? me.transform.position : v.Position;
                float dist = VillageRules.DistanceXZ(yours.x, yours.z, theirs.x, theirs.z);
                string doing = body.DoingNow;
                // Under 4 m reads "right here". Otherwise the current activity follows with its
                // first letter lowered, so "Chopping wood" becomes "(chopping wood)"; an empty
                // activity ends the sentence with a full stop.
                msg = dist < 4f ? name + " is right here." : name + " is " + dist.ToString("0") + " m " + CompassWord(VillageRules.Compass(yours.x, yours.z, theirs.x, theirs.z))
                    + (doing.Length > 0 ? " (" + char.ToLowerInvariant(doing[0]) + doing.Substring(1) + ")." : ".");
                // Close the book so you are not staring at the card while looking for them.
                Book.Close();
            }
            if (me != null) me.Message(MessageHud.MessageType.Center, msg);
        }

        // One short word after a villager's name for what sets them apart right now, or
        // null when there is nothing to say.
        private static string TagOf(VillagerRecord p, VillagerBody body, out bool filled, out Color c)
        {
            filled = false;
            c = Kit.Blue;
            switch (p.State)
            {
                case VillagerState.Injured: filled = true; c = Kit.Red; return "Down";
                case VillagerState.Away: return "On expedition";
                case VillagerState.Travelling: return "On the road";
                case VillagerState.Arriving: return "Arriving";
            }
            if (FamilyRules.IsPregnant(p)) { c = Kit.Orange; return "Pregnant"; }
            if (p.Following != 0) { c = Kit.Green; return "Following"; }
            if (body != null && body.Lying) { c = Kit.Muted; return "Asleep"; }
            return null;
        }

        /// <summary>
        /// The state sentences come first; for a villager at home the body's current activity is
        /// used, or "Out of sight" with no body and "Nothing to do" with a body that reports
        /// nothing.
        /// </summary>
        private static string Doing(VillagerRecord p, VillagerBody body)
        {
            double now = VillageHome.Now, day = VillageHome.DayLength;
            // In days on the village clock.
            string Left(double until)
            {
                // Time already passed clamps to 0, so an overdue return reads "very soon". Half a
                // day left, 0.5, reads "in about half a day".
                double d = Math.Max(0, (until - now) / day);
                return d < 0.15 ? "very soon" : d < 0.75 ? "in about half a day" : d < 1.5 ? "tomorrow" : "in about " + Math.Round(d) + " days";
            }
            switch (p.State)
            {
                case VillagerState.Injured: return "Down, recovering in bed, up " + Left(p.StateUntil);
                case VillagerState.Away: return "On an expedition, back " + Left(p.StateUntil);
                case VillagerState.Travelling: return "On the road, arrives " + Left(p.StateUntil);
                case VillagerState.Arriving: return "Walking into the village";
            }
            string s = body != null ? body.DoingNow : "";
            return s.Length > 0 ? s : (body == null ? "Out of sight (too far to see)" : "Nothing to do");
        }

        // The list of other villages to move someone to, opened under its picker and flipped
        // above it when it would run off the bottom of the book.
        private void VillageList(Book book, string who, List<VillageInfo> others, Action<int> pick)
        {
            book.Popup(host =>
            {
                // The popup is placed under the village picker control named for this villager, or
                // at a fixed spot when it cannot be found.
                Transform anchor = FindDeep(book, "TXCV_moveto_" + who);
                Vector2 pos = anchor != null ? book.BookPos((RectTransform)anchor, true) : new Vector2(800, 300);
                // At most ten villages are shown, 34 each plus 8: three villages give 110.
                float layH = Mathf.Min(others.Count, 10) * 34 + 8;
                // Flipped above when it would pass 732: at pos.y 650 with height 110, 760 > 732,
                // so it moves up by 150 to 500.
                if (pos.y + layH > 732f) pos.y -= layH + 40f;
                RectTransform list = Kit.Rect(host, "villages", pos.x, pos.y + 2f, 240f, layH);
                Kit.Img(list, "sh", 3, 6, 240f, layH, Kit.Box(new Color(0.16f, 0.11f, 0.08f, 0.3f), Kit.Clear, 0, 6), Color.white, false);
                Kit.Panel(list, "bg", 0, 0, 240f, layH, Kit.Hex("f8f0dc"), Kit.Brown, 1.5f, 3, false);
                float cy = 4f;
                for (int i = 0; i < others.Count && i < 10; i++)
                {
                    int idx = i;
                    Image row = Kit.Img(list, "TXCV_village_" + i, 4, cy, 232f, 32f, Kit.Box(Color.white, Color.white, 0, 2), Kit.Clear, true);
                    Kit.Text(row.transform, "t", others[i].Name, 12, 0, 210, 32, 16, Kit.Ink, Kit.Medium, TextAnchor.MiddleLeft);
                    Kit.Hover(row, Kit.A(Kit.Red, 0.001f), Kit.A(Kit.Red, 0.08f));
                    // idx is copied per row so each click reports its own index before the popup
                    // closes.
                    Kit.Clickable(row.gameObject, () => { pick(idx); book.ClosePopup(); }, row);
                    cy += 34f;
                }
            });
        }
        /// <summary>
        /// Maps a role to the skill key that decides it. Soldier maps to the marker "*weapon",
        /// which JobLevel reads as best weapon skill; roles with no skill return null.
        /// </summary>
        private static string JobSkill(string role)
        {
            if (role == "tender") return "Smelting";
            if (role == "farmer") return "Farming";
            if (role == "lumberjack") return "WoodCutting";
            if (role == "fisher") return "Fishing";
            if (role == "cook") return "Cooking";
            if (role == "alchemist") return "Alchemy";
            if (role == "keeper") return "Ranching";
            if (role == "soldier") return "*weapon";
            return null;
        }

        // A villager's level at the skill that decides a job, for the job picker. Level -1
        // when the role is not one a skill decides (Idle, Child).
        private static int JobLevel(VillagerRecord p, string role)
        {
            string skill = JobSkill(role);
            if (skill == null || p == null) return -1;
            // A null skills string decodes as empty, so every level reads from an empty set.
            Dictionary<string, SkillRules.Skill> have = SkillRules.Decode(p.Skills ?? "");
            // A soldier is as good as their best weapon.
            if (skill == "*weapon")
            {
                // The best level over all weapon skills, floored: Swords 12.7 and Bows 20.2 give
                // 20.
                float best = 0; foreach (string wpn in SkillRules.Weapons) best = Mathf.Max(best, SkillRules.Level(have, wpn));
                return Mathf.FloorToInt(best);
            }
            return Mathf.FloorToInt(SkillRules.Level(have, skill));
        }

        private void JobPicker(Book book, VillageBanner v, string villagerId, string current, VillagerBody body)
        {
            // The builder reloads the living villagers so the popup reflects current records, and
            // uses the villager id rather than the record Row had.
            book.Popup(host =>
            {
                List<VillagerRecord> living = VillageHome.Load(v).Where(x => x.IsAlive).ToList();
                VillagerRecord villager = living.FirstOrDefault(x => x.Id == villagerId);
                Transform anchor = FindDeep(book, "TXCV_job_" + (villager?.Name));
                Vector2 pos = anchor != null ? book.BookPos((RectTransform)anchor, true) : new Vector2(800, 300);
                // 34 per role plus 8 padding plus 26 for the SKILL heading: ten roles give 374.
                float listH = Roles.All.Length * 34 + 8 + 26;
                if (pos.y + listH > 732f) pos.y -= listH + 40f;
                // Kept from running past the right edge at 1274 by moving left.
                if (pos.x + 270 > 1274f) pos.x = 1274f - 270f;
                RectTransform list = Kit.Rect(host, "jobs", pos.x, pos.y + 2f, 270f, listH);
                Kit.Img(list, "sh", 3, 6, 270f, listH, Kit.Box(new Color(0.16f, 0.11f, 0.08f, 0.3f), Kit.Clear, 0, 6), Color.white, false);
                Kit.Panel(list, "bg", 0, 0, 270f, listH, Kit.Hex("f8f0dc"), Kit.Brown, 1.5f, 3, false);

                // The skill column, right-aligned over each number, so a run of levels reads as
                // a column rather than as unconnected digits.
                Kit.Text(list, "hs", Kit.Spaced("SKILL"), 0, 6, 256, 18, 11, Kit.BrownMid, Kit.Bold, TextAnchor.MiddleRight, false);

                float cy = 26f;
                // A villager no longer in the list is treated as not an elder and gets no levels.
                bool elder = villager != null && AgeRules.IsElder(AgeRules.Age(villager.AgeFrom, VillageHome.Now, VillageHome.DayLength));
                foreach (string role in Roles.All)
                {
                    string rr = role;
                    bool on = role == current;
                    // An elder is not offered heavy work.
                    if (elder && AgeRules.Heavy(role) && !on)
                    {
                        // A heavy role is drawn greyed with "too old" and gets no click handler;
                        // the current role is always offered, even when it is heavy.
                        RectTransform heavy = Kit.Img(list, "TXCV_role_" + role, 4, cy, 262f, 32f, Kit.Box(Color.white, Color.white, 0, 2), Kit.Clear, true).rectTransform;
                        Icons.Draw(heavy.transform, Icons.ForJob(role), 8, 6, 20f, Kit.Muted);
                        Kit.Text(heavy.transform, "t", Roles.Name(role), 36, 0, 150, 32, 16, Kit.Muted, Kit.Medium, TextAnchor.MiddleLeft);
                        Kit.Text(heavy.transform, "lv", "too old", 0, 0, 248, 32, 13, Kit.Muted, Kit.Medium, TextAnchor.MiddleRight);
                        Tip.On(heavy.gameObject, h => Describe(h, villager.Name + " is an elder. Lumberjacks and soldiers do heavy work, so elders leave it to younger villagers.", 280f));
                        cy += 34f;
                        continue;
                    }
                    Image item = Kit.Img(list, "TXCV_role_" + role, 4, cy, 262f, 32f, Kit.Box(Color.white, Color.white, 0, 2),
                        on ? Kit.A(Kit.Red, 0.12f) : Kit.Clear, true);
                    Icons.Draw(item.transform, Icons.ForJob(role), 8, 6, 20f, Kit.Ink);
                    Kit.Text(item.transform, "t", Roles.Name(role), 36, 0, 150, 32, 16, on ? Kit.Red : Kit.Ink,
                        on ? Kit.Bold : Kit.Medium, TextAnchor.MiddleLeft);
                    // -1 for roles no skill decides and when the villager is missing, so no number
                    // is drawn.
                    int level = JobLevel(villager, role);
                    if (level >= 0)
                    {
                        // Levels go down this column, and the best at this job in the village is
                        // starred. Empty for the jobs a skill does not decide.
                        int best = living.Max(x => JobLevel(x, role));
                        // Every villager who ties the best level gets a star, but a level of 0
                        // never does.
                        bool isBest = level > 0 && level >= best;
                        string lv = (isBest ? "★ " : "") + level;
                        Kit.Text(item.transform, "lv", lv, 0, 0, 248, 32, 16,
                            level == 0 ? Kit.Muted : isBest ? Kit.Red : Kit.Ink, Kit.Bold, TextAnchor.MiddleRight);
                    }
                    // The current role keeps its highlight as its resting colour.
                    Kit.Hover(item, on ? Kit.A(Kit.Red, 0.12f) : Kit.A(Kit.Red, 0.001f), Kit.A(Kit.Red, 0.08f));
                    Kit.Clickable(item.gameObject, () =>
                    {
                        // The role goes to the banner as the TXCV_Role call and, when the villager
                        // has a loaded body, straight to the body as well.
                        v.InvokeBannerRpc("TXCV_Role", villagerId, rr);
                        body?.RequestRole(rr);
                        book.ClosePopup();
                        Book.Dirty();
                    }, item);
                    string extra = "";
                    if (level >= 0)
                    {
                        // The first villager with the highest level names the best;
                        // OrderByDescending keeps list order among ties.
                        VillagerRecord best = living.OrderByDescending(x => JobLevel(x, role)).First();
                        int bestLevel = living.Max(x => JobLevel(x, rr));
                        extra = level < 0 ? "" : bestLevel > 0 ? "\n\nBest in the village is " + best.Name + " (" + bestLevel + ")." : "\n\nNobody has trained this yet.";
                    }
                    Tip.On(item.gameObject, h => Describe(h, Roles.Describe(rr) + extra, 280f));
                    cy += 34f;
                }
            });
        }

        // A floating panel beside another control that describes what it will do before it
        // is pressed. `x` moves the panel when its own control sits out towards that edge.
        private static void Describe(RectTransform host, string text, float x = 210f)
        {
            // Built in place and sized once from the measured text.
            RectTransform p = Kit.Rect(host, "dt", x, -36f, 320, 10f);
            Text t = Kit.Text(p, "t", text, 12, 10, 296f, 10f, 14, Kit.Cream, Kit.Medium, TextAnchor.UpperLeft, true);
            // Height is the wrapped text's preferred height plus 10 above and 10 below.
            float h = t.preferredHeight + 20f;
            p.sizeDelta = new Vector2(320f, h);
            // The background is moved to first sibling so it draws behind the text.
            Kit.Img(p, "bg", 0, 0, 320f, h, Kit.Box(Kit.Ink, Kit.Ink, 0, 3), Color.white, false).transform.SetAsFirstSibling();
        }

        private static Transform FindDeep(Book book, string name)
        {
            // Searches every rect transform in the scene; the first active one with the name wins.
            foreach (RectTransform rt in UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None))
                if (rt.name == name && rt.gameObject.activeInHierarchy) return rt;
            return null;
        }

        /// <summary>
        /// Toggles a body between following the local player and going home; it does nothing
        /// without a body or a player.
        /// </summary>
        private static void ToggleFollow(VillagerBody b)
        {
            Player p = Player.m_localPlayer;
            if (b == null || p == null) return;
            // A follow id of 0 means home: a body following anyone is sent home, otherwise it
            // follows this player.
            long followId = b.FollowId != 0 ? 0 : p.GetPlayerID();
            // Going home also drops the cart.
            if (followId == 0) b.RequestWantCart(false);
            b.RequestFollow(followId);
            // The change also goes to the village the villager belongs to.
            VillagerRemote.Send(b.VillageId, b.VillagerId, "follow", followId.ToString(System.Globalization.CultureInfo.InvariantCulture), b.transform.position);
            p.Message(MessageHud.MessageType.Center, followId != 0 ? b.VillagerName + " follows you." : b.VillagerName + " goes back home.");
            Book.Dirty();
        }

        // The open card: vitals, work, skills, equipment, home, family and moving to
        // another village.
        private void Card(RectTransform r, Book book, VillageBanner v, VillagerRecord p, VillagerBody body, float y)
        {
            // The card paints 440 of the 446 reserved for it in Build.
            Kit.Img(r, "cbg", 0, y, ListW, 440f, null, Kit.A(Kit.PaperLight, 0.75f));
            Kit.Img(r, "cbb", 0, y + 439f, ListW, 1, null, Kit.Faint);

            // The left column starts at 16; cy is the top of the card's content.
            float left = 16f, cy = y + 14f;

            // Gear score up top, from worn armour and the weapon.
            Inventory inv = body != null && body.Pack != null && body.Pack.GetInventory() != null ? body.Pack.GetInventory() : VillagerPack.Load(p.Pack);
            List<ItemDrop.ItemData> worn = VillagerPack.Worn(inv);
            // Armor adds up worn items that are not weapons; the first worn weapon supplies the
            // damage side of the rating.
            float gearScore = worn.Where(i => !VillagerPack.WeaponTypes.Contains(i.m_shared.m_itemType)).Sum(i => i.GetArmor());
            ItemDrop.ItemData weapon = worn.FirstOrDefault(i => VillagerPack.WeaponTypes.Contains(i.m_shared.m_itemType));
            float rating = Core.Expeditions.GearTier(gearScore, weapon != null ? VillagerPack.CombatDamage(weapon) : 0f);
            // The rating is shown with one decimal in invariant culture.
            W.Seal(r, rating.ToString("0.0", CultureInfo.InvariantCulture), left, cy, 88f, 36);

            Kit.Text(r, "gs", Kit.Spaced("GEAR SCORE"), left + 102, cy + 24, 130, 20, 15, Kit.Red, Kit.Bold);
            Kit.Text(r, "gsn", weapon != null ? Localization.instance.Localize(weapon.m_shared.m_name) : "no weapon", left + 102, cy + 44, 130, 20, 14, Kit.Muted, Kit.Medium);

            // Vitals.
            double last = Math.Max(p.LastMeal, Math.Max(p.JoinedAt, p.BornAt));
            FedLevel level = FoodRules.Level(VillageHome.Now, last, p.MealValue, VillageHome.DayLength, p.Traits.Contains("Glutton"));
            bool elder = AgeRules.IsElder(AgeRules.Age(p.AgeFrom, VillageHome.Now, VillageHome.DayLength));
            // Live health comes from the body's humanoid; without one both values are computed
            // from the record.
            float max = body != null && body.Humanoid != null
                ? body.Humanoid.GetMaxHealth()
                : VillagerBody.MaxHealthFor(p.MaxHealth, p.BornAt, level, p.MealHealth, p.Role == "soldier", elder);
            // Without a body, a villager who is down reads as 30% health.
            float health = body != null && body.Humanoid != null ? body.Humanoid.GetHealth()
                : p.State == VillagerState.Injured ? max * 0.3f : max;
            float bars = cy + 100f;
            // W.Bar returns the y below the bar, so each bar is stacked 8 under the one before. A
            // zero maximum gives an empty bar instead of a division by zero.
            bars = W.Bar(r, "Health", Mathf.CeilToInt(health) + " / " + Mathf.CeilToInt(max), max > 0 ? health / max : 0, left, bars, 230f, Kit.Red, Kit.Red)
                + 8f;

            // Food is what is left of the last meal, as time.
            double dayLen = VillageHome.DayLength * (p.Traits.Contains("Glutton") ? 0.7 : 1);
            // Fraction of the meal left: with a 1800 day a Glutton has 1260; 630 seconds after
            // eating leaves 0.5, which is 0.5 × 1260 / 1800 = 0.35 days, "lasts half a day".
            double foodLeft = level == FedLevel.Hungry || dayLen <= 0 ? 0 : Math.Max(0, 1 - (VillageHome.Now - last) / dayLen);
            double days = foodLeft * dayLen / VillageHome.DayLength;
            string lasts = level == FedLevel.Hungry ? "hungry" : days < 0.15 ? "running out" : days < 0.75 ? "lasts half a day" : "lasts about a day";
            bars = W.Bar(r, "Food", lasts, (float)foodLeft, left, bars, 230f, Kit.Hex("a8752a"), level == FedLevel.Hungry ? Kit.Red : Kit.Ink)
                + 8f;

            // Eitr reads 0 while hungry; otherwise the meal's eitr is shown as a full bar.
            int eitr = level == FedLevel.Hungry ? 0 : p.MealEitr;
            if (eitr > 0)
                W.Bar(r, "Eitr", eitr + " / " + eitr, 1f, left, bars, 230f, Kit.Hex("7a1a3a"), Kit.Ink);
            else W.Bar(r, "Eitr", "0 · no eitr food", 0f, left, bars, 230f, Kit.Clear, Kit.Muted, true);

            // The middle column starts at 16 + 230 + 28 = 258 and is 210 wide.
            float mid = left + 230f + 28f;
            float midW = 210f;
            Kit.Text(r, "wk", Kit.Spaced("WORK"), mid, y + 14f, midW, 18, 13, Kit.BrownMid, Kit.Bold);
            float stat = cy + 24f;

            // Work speed from food, traits, mood, pregnancy and age, kept within 60% to 140%.
            float speed = FoodRules.WorkSpeed(level, p.MealStamina) * TraitRules.WorkFactor(p.Traits) * MoodRules.WorkFactor(p.Mood)
                * (FamilyRules.IsPregnant(p) ? FamilyRules.PregnantWork : 1) * (elder ? AgeRules.ElderWork : 1f) * (p.Traits.Contains("Nimble") ? 1.05f : 1) * (p.Traits.Contains("Early riser") ? 1.05f : 1);
            // With factors of 1.2, 1.1 and 1.1 the product 1.452 is held to 1.4 and shows 140%.
            speed = Mathf.Clamp(speed, 0.6f, 1.4f);
            // A reason for the number, because an unexplained 76% reads as broken.
            string why = TraitRules.WorkNote(p.Traits);
            // The note is the traits' note if any, then elder, then pregnant; "hungry" is shown
            // only when none of these applies.
            if (why.Length == 0 && elder) why = "an elder";
            if (why.Length == 0 && FamilyRules.IsPregnant(p)) why = "pregnant";
            stat = W.StatRow(r, "Work speed", Mathf.RoundToInt(speed * 100) + "%", mid, stat, midW, why.Length > 0 ? why : level == FedLevel.Hungry ? "hungry" : null);
            // Strength grows with a child's age and is never shown below 1.
            stat = W.StatRow(r, "Strength", Mathf.Max(1, Mathf.RoundToInt(FamilyRules.GrowStat(p.Strength, p.BornAt, VillageHome.Now, VillageHome.DayLength))).ToString(), mid, stat, midW);
            // Counts item stacks against the grid's cells; no inventory shows 0 / 0.
            int carried = inv != null ? inv.GetAllItems().Count : 0, cells = inv != null ? inv.GetWidth() * inv.GetHeight() : 0;
            stat = W.StatRow(r, "Pack", carried + " / " + cells, mid, stat, midW);
            stat = W.StatRow(r, "Armor", Mathf.RoundToInt(gearScore).ToString(), mid, stat, midW);
            stat = W.StatRow(r, "Comfort", p.Comfort.ToString(), mid, stat, midW);
            stat = W.StatRow(r, "Meal", level == FedLevel.WellFed ? "well fed" : level == FedLevel.Hungry ? "hungry" : "fed", mid, stat, midW);
            // The villager's name in the control name: one mood button per villager.
            W.Button(r, "mood_" + p.Name, "Mood " + p.Mood + " · " + MoodRules.Word(p.Mood) + (p.Striking ? " · not working" : "") + "  ›",
                mid, stat + 8f, midW, 34f, p.Mood < 35 ? W.Style.Red : W.Style.Paper, () => MoodPage(book, v, p), 14, false);

            // Skills, the trained ones and the one the villager's job uses.
            float sk = mid + midW + 28f, skW = 982f - sk;
            Kit.Text(r, "sk", Kit.Spaced("SKILLS"), sk, y + 14f, 200f, 18f, 13, Kit.BrownMid, Kit.Bold);
            string jobSkill = JobSkill(p.Role);
            // Trained skills, plus the job's own skill even at level 0. AllSkills returns display
            // names, so the job skill is compared by display name too.
            List<KeyValuePair<string, int>> have = AllSkills(p).Where(x => x.Value > 0 || (jobSkill != null && x.Key == VillagerBody.SkillName(jobSkill))).ToList();
            if (have.Count == 0) Kit.Text(r, "skn", "Nothing trained yet. They learn by working.", sk, y + 14f + 24, skW, 24f, 14, Kit.Muted, Kit.Medium);
            // Three columns with 18 between: (486 - 36) / 3 = 150 each.
            float colW = (skW - 36f) / 3f;
            // Up to three columns of eight.
            for (int i = 0; i < have.Count && i < 24; i++)
                Skill(r, have[i].Key, have[i].Value, sk + (i / 8) * (colW + 18f), y + 14 + 24 + (i % 8) * 24, colW);

            // The equipment section starts 250 below the card top, under the skills.
            float gear = y + 14f + 236;
            W.Dashed(r, left, gear, 966f, Kit.Faint);
            gear += 12f;
            Kit.Text(r, "eq", Kit.Spaced("EQUIPMENT"), left, gear, 200, 18f, 13, Kit.BrownMid, Kit.Bold);
            float gx = left;
            // Worn gear, then tools and food still in the pack, eight at most.
            List<ItemDrop.ItemData> showGear = worn.Concat(inv.GetAllItems().Where(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool || VillagerPack.IsFood(i)).Where(i => !worn.Contains(i))).Take(8).ToList();
            if (showGear.Count == 0) Kit.Text(r, "eqn", "Nothing. Press E on them to open their pack.", left, gear + 30f, 400f, 24f, 15, Kit.Muted, Kit.Medium);
            foreach (ItemDrop.ItemData wt in showGear)
            {
                // Each item gets a 52 square slot 82 apart, with a stack count only when more than
                // one.
                Kit.Panel(r, "slot", gx + 10, gear + 24f, 52f, 52f, Kit.Paper, Kit.Brown, 1.5f, 3, false);
                Kit.Img(r, "icon", gx + 16, gear + 30f, 40f, 40f, wt.GetIcon(), Color.white).preserveAspect = true;
                if (wt.m_stack > 1)
                    Kit.Text(r, "st", wt.m_stack.ToString(), gx + 10, gear + 56f, 48, 18, 13, Kit.Ink, Kit.Bold,
                        TextAnchor.MiddleRight);
                Kit.Text(r, "en", Localization.instance.Localize(wt.m_shared.m_name), gx - 4, gear + 80f, 80, 44, 12, Kit.Ink, Kit.Medium, TextAnchor.UpperCenter, true);
                gx += 82f;
            }

            // Right edge for the right-aligned home and move controls.
            float right = 982f;
            // Home is a bed: how far from the village centre and which way. A child sleeps
            // by their mother.
            string bedText = "no bed";
            // Distance from the village centre and the raw compass abbreviation of the bed; with
            // no bed, or no position for it, the text stays "no bed".
            if (p.BedId.Length > 0 && VillageHome.TryBedPos(p.BedId, out Vector3 bp))
                bedText = "Bed " + VillageRules.DistanceXZ(v.Position.x, v.Position.z, bp.x, bp.z).ToString("0") + " m " + VillageRules.Compass(v.Position.x, v.Position.z, bp.x, bp.z);
            bool child = FamilyRules.IsChild(p, VillageHome.Now, VillageHome.DayLength);
            // A child's text always replaces the bed text, naming the mother or "their mother"
            // when she is not found.
            if (child) bedText = "sleeps by " + (VillageHome.Load(v).FirstOrDefault(x => x.Id == p.MotherId)?.Name.Split(' ')[0] ?? "their mother");
            float bedTextW = Kit.Measure(bedText, Kit.Medium, 16);
            // Both are right-aligned by measuring: the text ends at 982 and the HOME label ends 10
            // to its left.
            Kit.Text(r, "hv", bedText, right - bedTextW, gear + 18f, bedTextW + 2, 22, 16, Kit.Ink, Kit.Medium);
            Kit.Text(r, "hl", Kit.Spaced("HOME"), right - bedTextW - 10 - 60, gear + 18f, 60, 22, 13, Kit.BrownMid, Kit.Bold, TextAnchor.MiddleRight);

            // Family: who they are in the village.
            List<VillagerRecord> all = VillageHome.Load(v);
            // First name for an id, or "?" when no record matches.
            string Name(string id) => all.FirstOrDefault(x => x.Id == id)?.Name.Split(' ')[0] ?? "?";
            List<string> life = new List<string>();
            double age = AgeRules.Age(p.AgeFrom, VillageHome.Now, VillageHome.DayLength);
            bool isChild = FamilyRules.IsChild(p, VillageHome.Now, VillageHome.DayLength);
            life.Add(p.Female ? (isChild ? "a girl" : "a woman") : (isChild ? "a boy" : "a man"));
            // Age in whole days, left out when negative.
            if (age >= 0) life.Add((int)age + " days old" + (AgeRules.IsElder(age) ? " (an elder)" : ""));
            // Any other partner state adds nothing.
            if (p.Partner.Length > 0 && p.PartnerState == SocialRules.StateMarried) life.Add("married to " + Name(p.Partner));
            else if (p.Partner.Length > 0 && p.PartnerState == SocialRules.StateCourting) life.Add("courting " + Name(p.Partner));
            // Either parent id is enough; a missing parent shows as "?".
            if (p.MotherId.Length > 0 || p.FatherId.Length > 0)
                life.Add((p.Female ? "daughter" : "son") + " of " + Name(p.MotherId) + " and " + Name(p.FatherId));
            List<string> children = all.Where(x => x.MotherId == p.Id || x.FatherId == p.Id).Select(x => x.Name.Split(' ')[0]).ToList();
            if (children.Count > 0) life.Add("parent of " + string.Join(", ", children));
            if (FamilyRules.IsPregnant(p)) life.Add("pregnant by " + Name(p.PregnantBy) + ", due " + DueText(p.DueAt - VillageHome.Now, VillageHome.DayLength));
            // Only adults below the minimum comfort see this line.
            if (!FamilyRules.IsChild(p, VillageHome.Now, VillageHome.DayLength) && p.Comfort < FamilyRules.MinComfort)
                life.Add("home comfort " + p.Comfort + " (" + FamilyRules.MinComfort + " needed to have a child)");
            // Talents, by skill name.
            if (p.Talents.Length > 0) life.Add("a talent for " + string.Join(", ", p.Talents.Split(';').Select(t => VillagerBody.SkillName(t.Split('=')[0]))));
            if (life.Count > 0)
            {
                string famTxt = string.Join(" · ", life.ToArray());
                // The sex entry is always in life, so the text is never empty and its first letter
                // can be capitalized: "a woman · 34 days old" becomes "A woman · 34 days old".
                famTxt = char.ToUpperInvariant(famTxt[0]) + famTxt.Substring(1);
                Kit.Text(r, "fam", famTxt, 100, gear + 132, 880, 22, 15, Kit.Ink, Kit.Medium);
                Kit.Text(r, "faml", Kit.Spaced("FAMILY"), left, gear + 132, 80, 22, 13, Kit.BrownMid, Kit.Bold);
            }

            if (child) return; // Children stay in their village.

            // Move to another village: pick one of the known villages and send them. A
            // disabled Send button explains itself on hover.
            List<VillageInfo> others = VillageNet.Known.FindAll(k => k.Id != v.Id);
            float moveY = gear + 52;
            if (others.Count == 0)
            {
                Kit.Text(r, "mv0", "No other village to move to.", right - 300, moveY, 300, 38, 15, Kit.Muted, Kit.Medium, TextAnchor.MiddleRight);
            }
            else
            {
                // A stored pick that is missing or past the end of a shrunken list falls back to
                // the first village.
                if (!_moveTo.TryGetValue(p.Id, out int pick) || pick >= others.Count) pick = 0;
                VillageInfo to = others[pick];
                // Only a grown villager at home, not out with a player and not pregnant, can be sent.
                bool moveOk = p.State == VillagerState.Home && p.Following == 0 && !FamilyRules.IsPregnant(p) && !FamilyRules.IsChild(p, VillageHome.Now, VillageHome.DayLength);
                string pid = p.Id;
                RectTransform btnSend = W.Button(r, "move_" + p.Name, "Send", right - 84, moveY, 84f, 38f, W.Style.Outline,
                    () =>
                    {
                        // Ask whether the other village has room; an unknown answer still sends them.
                        bool? has = VillagerRemote.HasRoom(to.Id);
                        // Only a definite no blocks the move; no answer sends them with a hedged
                        // message.
                        if (has == false)
                        {
                            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, to.Name + " is full. Upgrade it first.");
                            return;
                        }
                        // The move is sent with the destination id, from the body's position or
                        // the village position without a body.
                        VillagerRemote.Send(v.Id, pid, "move", to.Id, body != null ? body.transform.position : v.Position);
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                            has == true ? p.Name + " sets off for " + to.Name + "." : p.Name + " will set off for " + to.Name + " if it has room.");
                        Book.Dirty();
                    }, 15, true, moveOk);
                if (!moveOk)
                {
                    string noMove = CantGo(p, body, false, "move");
                    Tip.On(btnSend.gameObject, h => Describe(h, noMove, -330f));
                }
                // The picker stores the chosen index in _moveTo for this villager and rebuilds.
                W.Select(r, "moveto_" + p.Name, to.Name, right - 84 - 12 - 170, moveY, 170f, 38f,
                    () => VillageList(book, p.Name, others, i => { _moveTo[pid] = i; Book.Dirty(); }));
                // Placed right to left: Send at 898, the picker at 716, and the label ending 12
                // before the picker.
                Kit.Text(r, "ml", Kit.Spaced("MOVE TO VILLAGE"), right - 84 - 12 - 170 - 12 - 180, moveY, 180f, 38f, 13, Kit.BrownMid, Kit.Bold, TextAnchor.MiddleRight);
            }
        }

        // Why a villager's mood is what it is, reason by reason, as a popup over the book.
        private static void MoodPage(Book book, VillageBanner v, VillagerRecord p)
        {
            book.Popup(host =>
            {
                MoodResult m = VillageMood.Explain(v, p);
                // 170 plus 32 per reason, at least one, capped at 640: five reasons give 330.
                float layH = 170 + Mathf.Max(1, m.Reasons.Count) * 32;
                layH = Mathf.Min(layH, 640f);
                // Centred vertically in 752: (752 - 330) / 2 = 211; the x is fixed.
                float px = 392f, ph = (752f - layH) / 2f;
                RectTransform pnl = Kit.Rect(host, "TXCV_moodpage", px, ph, 620f, layH);
                Kit.Img(pnl, "sh", 4, 8, 620f, layH, Kit.Box(new Color(0.16f, 0.11f, 0.08f, 0.35f), Kit.Clear, 0, 8), Color.white, false);
                // The panel takes the clicks so they do not reach the layer behind it.
                Kit.Panel(pnl, "bg", 0, 0, 620f, layH, Kit.PaperLight, Kit.Brown, 2f, 4f, false).raycastTarget = true;

                Kit.Text(pnl, "t", p.Name.Split(' ')[0] + "'s mood", 24f, 16f, 400f, 34f, 24, Kit.Ink, Kit.Bold);
                // Red under 20, orange under 40, green at 60 or more, ink between.
                Color c = m.Score < 20 ? Kit.Red : m.Score < 40 ? Kit.Orange : m.Score >= 60 ? Kit.Green : Kit.Ink;
                Kit.Text(pnl, "s", m.Score + " · " + MoodRules.Word(m.Score), 396f, 16f, 200f, 34f, 24, c, Kit.Bold, TextAnchor.MiddleRight);

                // A striking villager gets the strike line; otherwise the mood work factor as a
                // percent, with an extra clause under 30 or at 70 and above.
                string state = p.Striking ? "Not working until their mood is back to 20." :
                    "Works at " + Mathf.RoundToInt(MoodRules.WorkFactor(m.Score) * 100) + "% speed from mood" +
                    (m.Score < 30 ? "; too unhappy for a child, and an unhappy village draws no newcomers." : m.Score >= 70 ? "; happy villages draw newcomers sooner and have children more often." : ".");
                Kit.Text(pnl, "e", state, 24f, 54f, 572f, 44f, 15, Kit.Muted, Kit.Medium, TextAnchor.UpperLeft, true);
                W.Dashed(pnl, 24f, 100f, 572f, Kit.Faint);

                float ly = 112f;
                Kit.Text(pnl, "b", "Starts at " + MoodRules.Base, 24f, ly, 400f, 28f, 16, Kit.Muted, Kit.Medium);
                ly += 32;
                if (m.Reasons.Count == 0) Kit.Text(pnl, "n", "Nothing good or bad going on.", 24f, ly, 400f, 28f, 16, Kit.Muted, Kit.Medium);
                foreach (KeyValuePair<int, string> r in m.Reasons)
                {
                    // Reasons that would run into the Close button on a capped panel are dropped.
                    if (ly > layH - 40) break;
                    // Positive amounts get a "+"; negatives carry their own "-"; zero shows as "0"
                    // in red.
                    string amt = (r.Key > 0 ? "+" : "") + r.Key;
                    Kit.Text(pnl, "rp", amt, 24f, ly, 60f, 28f, 17, r.Key > 0 ? Kit.Green : Kit.Red, Kit.Bold);
                    Kit.Text(pnl, "rt", r.Value, 90f, ly, 500f, 28f, 16, Kit.Ink, Kit.Medium);
                    ly += 32;
                }
                W.Button(pnl, "moodclose", "Close", 496f, layH - 50f, 100f, 34f, W.Style.Outline, book.ClosePopup);
            });
        }

        // Every vanilla skill plus any others the villager has, highest level first, then by name.
        private static List<KeyValuePair<string, int>> AllSkills(VillagerRecord p)
        {
            Dictionary<string, SkillRules.Skill> have = SkillRules.Decode(p.Skills ?? "");
            List<string> names = new List<string>
            {
                "Swords", "Knives", "Clubs", "Polearms", "Spears", "Blocking",
                "Axes", "Bows", "Crossbows", "ElementalMagic", "BloodMagic", "Unarmed",
                "Pickaxes", "WoodCutting", "Jump", "Sneak", "Run", "Swim", "Fishing",
                "Cooking", "Farming", "Crafting", "Alchemy", "Smelting",
            };
            // Skills the villager has beyond the fixed list are added after it.
            foreach (string n in have.Keys) if (!names.Contains(n)) names.Add(n);
            // Keys become display names before sorting, so equal levels are ordered by display
            // name; levels are floored.
            return names.Select(n => new KeyValuePair<string, int>(VillagerBody.SkillName(n), Mathf.FloorToInt(SkillRules.Level(have, n))))
                .OrderByDescending(x => x.Value).ThenBy(x => x.Key).ToList();
        }

        // One skill as a row: its name, and the number in a tile, so the eye reads
        // down the right-hand edge to compare levels.
        private static void Skill(RectTransform r, string name, int level, float x, float y, float w)
        {
            int heat = level == 0 ? 0 : level < 15 ? 1 : level < 50 ? 2 : 3;
            Color[] ink = { Kit.Muted, Kit.Ink, Kit.Ink, Kit.Ink };
            // Level 0 untouched, then deepening reds; level 50 and up gets the darkest one.
            Color[] sealInk = { Kit.Hex("9c8a70"), Kit.Hex("b04a38"), Kit.Hex("9a2316"), Kit.Cream };
            Color[] sealFill = { Kit.Clear, Kit.Hex("d08a78"), Kit.Hex("a8321f"), Kit.Hex("7a0c06") };
            Color[] wash = { Kit.Clear, Kit.Clear, new Color(0.6f, 0.14f, 0.09f, 0.13f), new Color(0.48f, 0.05f, 0.02f, 0.2f) };
            if (heat >= 2) Kit.Img(r, "tint", x, y, w, 24f, null, wash[heat]);
            Kit.Text(r, "sn", name, x + 5, y, w - 40, 21f, 15, ink[heat], Kit.Medium, TextAnchor.MiddleLeft);
            // The level tile opposite the name.
            string digits = level.ToString();
            // The tile fits the digits plus 8 and ends 5 before the row's right edge.
            float tileW = Kit.Measure(digits, Kit.Bold, 15) + 8;
            // Only heat 3 gets a filled dark tile, which is why its digits are cream.
            if (heat == 3) Kit.Panel(r, "sb", x + w - 5 - tileW, y + 2, tileW, 18f, Kit.Hex("7a0c06"), Kit.Hex("7a0c06"), 0, 2, false);
            Kit.Text(r, "sv", digits, x + w - 5 - tileW, y + 1f, tileW, 20f, 15, sealInk[heat], Kit.Bold, TextAnchor.MiddleCenter);
            // And a faint bar underneath, full at level 50.
            Kit.Img(r, "st", x, y + 21, w, 3, null, Kit.A(Kit.Brown, 0.13f));
            // Bar width is w × level × 2 / 100, held at w: level 25 fills half, 50 and above fill
            // all.
            if (heat > 0) Kit.Img(r, "sbar", x, y + 21, w * Mathf.Min(1, level * 2 / 100f), 3, null, sealFill[heat]);
        }
    }
}
