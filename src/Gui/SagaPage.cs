using System;
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;

namespace MELVINEX.Village.Gui
{
    // =========================================================================================
    // SagaPage — the journal of a village's life, one line per event, grouped by the in-game
    // day they happened. The stat page says what the village is like *now*; this is what it
    // did on the way — who arrived, who died, when it was struck off. Every event is recorded
    // against the village that owns it (VillageSaga).
    // =========================================================================================
    internal class SagaPage : BookPage
    {
        public override string Key { get { return "saga"; } }
        public override string Title { get { return "Saga"; } }

        // The scroll position is the page's own state, so the journal keeps its place between builds.
        private float _scroll;

        // Colour keyed to what happened, so a long scroll scans before it is read.
        private static readonly Dictionary<string, Color> KindColor = new Dictionary<string, Color>
        {
            { "death", Kit.Red }, { "down", Kit.Red }, { "raid", Kit.Red },
            { "mood", Kit.Orange },
            { "birth", Kit.Green }, { "family", Kit.Green },
            { "arrival", Kit.Blue }, { "move", Kit.Blue },
            { "expedition", Kit.Navy },
            { "level", Kit.GoldBorder },
        };

        public override void Build(RectTransform c, Book book)
        {
            VillageBanner banner = book.Banner;
            Kit.Text(c, "title", "The saga of " + banner.VillageName, 0, 0, 700, 40, 28, Kit.Ink, Kit.Bold);

            // Reversed in place below; this is safe only if Of returns a copy rather than the
            // stored log.
            List<SagaEntry> entries = VillageSaga.Of(banner);
            Kit.Text(c, "sub", entries.Count == 0
                    ? "Nothing told yet. The saga starts now."
                    : $"{entries.Count} things remembered, newest first.",
                0, 40, 700, 26, 16, Kit.Muted, Kit.Medium);
            Kit.Img(c, "rule", 0, 72, 998, 1, null, Kit.Brown);

            // With no entries the page has no scroll area at all.
            if (entries.Count == 0) return;

            // The log is append-only, so reversing it puts the newest entries first. Rows are
            // collected with their heights before they are drawn, so the scroll area can be
            // sized to the total.
            entries.Reverse();
            List<Action<RectTransform, float>> stack = new List<Action<RectTransform, float>>();
            List<float> heights = new List<float>();
            // -1 starts below any real day, so the first entry always gets a day header.
            int lastDay = -1;
            double dayLength = VillageHome.DayLength;
            foreach (SagaEntry e in entries)
            {
                int day = SagaRules.Day(e.At, dayLength);
                if (day != lastDay)
                {
                    lastDay = day;
                    // Copied into a local so each header lambda keeps its own day.
                    int d = day;
                    stack.Add((r, y) => Kit.Text(r, "day", Kit.Spaced("DAY " + d), 0, y + 8, 300, 24, 14, Kit.BrownMid, Kit.Bold));
                    heights.Add(36f);
                }
                // Also copied for the lambda, which runs after the loop has moved on.
                SagaEntry entry = e;
                // Kinds not in the table fall back to Muted.
                Color col = KindColor.TryGetValue(e.Kind, out Color k) ? k : Kit.Muted;
                stack.Add((r, y) =>
                {
                    W.Lozenge(r, 10f, y + 15f, col);   // the journal's bullet
                    Kit.Text(r, "line", entry.Text, 30, y, 952, 30, 17, Kit.Ink, Kit.Medium, TextAnchor.MiddleLeft, true);
                });
                // Fixed 32 px rows: a wrapped line that runs longer overflows into the next row
                // rather than growing it.
                heights.Add(32f);
            }
            // Total height sizes the scroll content before anything is drawn.
            float total = heights.Sum();
            ScrollArea area = ScrollArea.Make(c, "saga", 0, 84, 994, 536, total, () => _scroll, s => _scroll = s, false);
            float y0 = 0;
            // Each row draws at the running sum of the heights before it, in the same order they
            // were added.
            for (int i = 0; i < stack.Count; i++) { stack[i](area.Content, y0); y0 += heights[i]; }
            area.Apply();
        }
    }
}
