using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;

namespace MELVINEX.Village.Commands;

internal partial class VillageCommand : ConsoleCommand
{
    public override List<string> CommandOptionList() => new()
    {
        "info", "here", "beds", "hover", "panel", "goto", "rename", "color", "mark",
        "villagers", "arrive", "heal", "injure", "remove", "return", "trips", "sleepspots", "fields",
        "fieldpanel", "move", "alarm", "sit", "sail", "follow", "clearmonsters",
        "ai", "formation", "hold", "indoor", "forest", "skills", "fish", "water", "rally", "give", "take", "wear", "chests", "moverec", "walk", "clearnests", "door",
        "path", "pantry", "cook", "hungry", "meals", "fieldorder", "orderpanel", "role",
        "stations", "order", "clear", "pins", "debug", "prefabs"
    };

    internal static string MealNames(double end)
    {
        // A negative end means no meal window and yields "none".
        string meal = end >= 0 ? FoodRules.MealWindow(end, false) : "";
        return meal.Length > 0 ? meal + " meal" : "none";
    }
    /// <summary>
    /// Returns the first villager whose name starts with the given text, ignoring case, so a short
    /// prefix can match several and list order decides.
    /// </summary>
    /// <summary>The command's hold on a village's roster list, passed to the lookups.</summary>
    private struct Z { public List<VillagerRecord> list; }

    private static VillagerRecord Villager(string name, ref Z z) => z.list.FirstOrDefault(x => x.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase));

    private static void LumberSetup(Console c, Player p, string[] args)
    {
        var inv = CultureInfo.InvariantCulture;
        // Uses the banner nearest the player, not the one the player stands in; with no player
        // there is no banner.
        var banner = p == null ? null
            : VillageBanner.All.Where(x => x != null && x.IsValid).OrderBy(
                x => Vector3.Distance(x.Position, p.transform.position)).FirstOrDefault();
        if (banner == null) { c.Print("No village loaded."); return; }
        if (args[1] == "trees")
        {
            // A missing or unparsable count falls back to five trees.
            int want = int.TryParse(args[2], NumberStyles.Integer, inv, out var cnt) ? cnt : 5;
            string prefab = args.Length > 3 ? args[3] : "Beech1";
            var pb = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (pb == null) { c.Print("No prefab '" + prefab + "'."); return; }
            // Largest forest zones first, so trees go where there is most room before smaller
            // zones are tried.
            var zones = Farming.FieldMarker.All.Where(x => x != null && x.IsValid && x.IsForest
                && x.Village == banner).OrderByDescending(x => x.Radius).ToList();
            if (zones.Count == 0) { c.Print("No forest zone in this village."); return; }
            int made = 0, blocked = 0;
            foreach (var z in zones)
            {
                if (made >= want) break;
                // Tries at most ten spots per wanted tree in each zone, so a crowded zone gives up
                // instead of looping; the outer loop then moves to the next, smaller zone.
                for (int s = 0; s < want * 10 && made < want; s++)
                {
                    // Golden-angle spiral: each step turns about 137.5 degrees and the radius
                    // grows with the square root of s, so points spread evenly from the zone
                    // centre outward. The radius stays one metre inside the zone edge; at s = 4 it
                    // is 2 + 1.6 * 2 = 5.2 m.
                    float a = s * 2.399f, rr = Mathf.Min(z.Radius - 1f, 2f + 1.6f * Mathf.Sqrt(s));
                    var pos = z.Position + new Vector3(Mathf.Cos(a) * rr, 0, Mathf.Sin(a) * rr);
                    if (ZoneSystem.instance == null) break;
                    pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                    // A spot is skipped when any tree already stands within 0.9 m of a point one
                    // metre above the ground there.
                    if (Physics.OverlapSphere(pos + Vector3.up, 0.9f).Any(col => col.GetComponentInParent<TreeBase>() != null))
                    { blocked++; continue; }
                    // The yaw reuses the spiral angle in radians times 57, close to degrees, so
                    // neighbouring trees face different ways.
                    UnityEngine.Object.Instantiate(pb, pos, Quaternion.Euler(0, a * 57f, 0));
                    made++;
                }
                c.Print($"Forest zone at {Fmt(z.Position)} (radius {z.Radius:0}). {made} placed so far. blocked {blocked}.");
            }
            c.Print($"Placed {made} {prefab}.");
            return;
        }
        var v = VillagerBody.All.FirstOrDefault(x => x != null && x.VillageId == banner.Id
            && string.Equals(x.VillagerName, args[2], StringComparison.OrdinalIgnoreCase));
        if (v == null) { c.Print("No villager '" + args[2] + "' here."); return; }
        var pack = v.GetComponent<Container>()?.GetInventory();
        if (pack == null) { c.Print("No pack."); return; }
        var z0 = v.GetComponent<ZNetView>();
        // Takes ownership of the villager before editing the pack, so the changes are made by the
        // owning machine.
        if (z0 != null && !z0.IsOwner()) z0.ClaimOwnership();
        // Copies the axe list before removing, since removing while walking the live item list
        // would change it mid-loop.
        foreach (var it in pack.GetAllItems().Where(i => i.m_shared.m_skillType == Skills.SkillType.Axes).ToList())
            pack.RemoveItem(it);
        // "none" or no item argument leaves the villager with no axe at all.
        if (args.Length > 3 && args[3] != "none")
        {
            var pref = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(args[3]) : null;
            if (pref == null) { c.Print("No item '" + args[3] + "'."); return; }
            pack.AddItem(pref, 1);
            // The new axe is taken to be the last axe stack after adding; the durability is only
            // set when a fifth argument parses.
            var it = pack.GetAllItems().LastOrDefault(i => i.m_shared.m_skillType == Skills.SkillType.Axes);
            if (it != null && args.Length > 4 && float.TryParse(args[4], NumberStyles.Float, inv, out var dura)) it.m_durability = dura;
        }
        c.Print(v.VillagerName + " now has " + (args.Length > 3 ? args[3] : "none")
            + (args.Length > 4 ? " at " + args[4] : "") + ".");
    }

    private static void Lumber(Console c, Player p, string[] args)
    {
        string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "report";
        var inv = CultureInfo.InvariantCulture;
        if (sub == "limits")
        {
            // These figures are printed as text only; changing the rules elsewhere will not update
            // them.
            c.Print($"Catch-up share {0.5} of the learnt rate · gaps under 300 s ignored · last simulated time written every 30 s");
            c.Print("Default rate 10 Wood an hour (times the share) until 1 h are learnt · learning forgets over 48 h · one store counts at most 200 an hour");
            c.Print("At most 60 wood a day per lumberjack, 3 days' worth per catch-up · 1 blow per wood, the axe wears that times the share");
            c.Print($"Waits 20 s after taking the village over, up to 60 s for the forest zones · one game hour is {LumberRules.HourSeconds(VillageHome.DayLength):0} s");
            return;
        }
        var banner = p != null ? VillageBanner.FindAt(p.transform.position) : null;
        if (banner == null || banner.Zdo == null) { c.Print("Stand inside a loaded village first."); return; }
        bool owner = banner.Zdo.IsOwner();

        if (sub == "away")
        {
            if (args.Length < 3 || !double.TryParse(args[2], NumberStyles.Float, inv, out var hours) || hours <= 0)
            { c.Print("Usage. melvinex_village lumber away <game hours>"); return; }
            // Catching up is refused on other machines, since only the banner's owner writes the
            // village's records.
            if (!owner) { c.Print("Only the machine running the village can do this (you are not the banner's owner)."); return; }
            var done = Forestry.LumberOffline.Away(banner, hours);
            c.Print($"Caught up on {hours:0.#} game hours for {done.Count} lumberjack(s). Wood goes into the chests now (see the log and the saga).");
            foreach (var r in done)
            {
                string line = Forestry.LumberOffline.Line(r);
                c.Print(line);
                VillagePlugin.Log.LogInfo("[lumberjack] away " + line);
            }
            return;
        }

        // lumber rate <name> <prefab> <perHour> or ... <prefab> clear or ... clear. Writes only this
        // jack's own record and the copy on the villager's body.
        if (sub == "rate")
        {
            if (args.Length < 4)
            { c.Print("Usage. melvinex_village lumber rate <name> <prefab> <perHour>|clear  or  rate <name> clear"); return; }
            if (!owner) { c.Print("Only the machine running the village can do this (you are not the banner's owner)."); return; }
            var werk = VillageHome.LoadWork(banner);
            // Matches by name prefix, so the first record in saved order wins when several share
            // it.
            var rec = werk.FirstOrDefault(x => x.Name.ToLowerInvariant().StartsWith(args[2].ToLowerInvariant()));
            if (rec == null) { c.Print("No such villager."); return; }
            var wb = VillagerBody.All.FirstOrDefault(x => x != null && x.Zdo != null && x.VillagerId == rec.Id);
            // The copy on the villager's body wins when it is non-empty; otherwise the saved work
            // record is used.
            var st = LumberLearn.Decode(wb != null && wb.Zdo.GetString("txcv_lumber", "").Length > 0
                ? wb.Zdo.GetString("txcv_lumber", "") : rec.Lumber);
            // "clear" as the third argument wipes every learnt rate; "clear" after a prefab wipes
            // only that prefab.
            if (args[3].ToLowerInvariant() == "clear") st.Clear("");
            else if (args.Length > 4 && args[4].ToLowerInvariant() == "clear") st.Clear(args[3]);
            else if (args.Length > 4 && double.TryParse(args[4], NumberStyles.Float, inv, out var per))
                st.SetRate(args[3], per);
            else { c.Print("Usage. melvinex_village lumber rate <name> <prefab> <perHour>|clear"); return; }
            // Writes the record first and marks the village changed, then mirrors it onto the body
            // so both copies agree.
            rec.Lumber = st.Encode();
            VillageHome.MarkMinor(banner);
            if (wb != null)
            {
                // Ownership is claimed before setting the body's value so the write is made by the
                // owner.
                wb.GetComponent<ZNetView>().ClaimOwnership();
                wb.Zdo.Set("txcv_lumber", rec.Lumber);
            }
            c.Print(rec.Name + " learnt rates now [" + (rec.Lumber.Length > 0 ? rec.Lumber : "nothing") + "]");
            return;
        }

        // A pending value below zero means no gap is waiting, and an "at" of zero or less means no
        // simulated time was noted yet.
        double now = VillageHome.Now, at = Forestry.LumberOffline.SimAt(banner), day1 = VillageHome.DayLength,
            pending = Forestry.LumberOffline.PendingFrom(banner);
        c.Print($"{banner.VillageName} · {(owner ? "you run it" : "run by another machine")} · last simulated "
            + (at > 0 ? LumberRules.GameHours(now - at, day1).ToString("0.##", inv) + " game hours ago" : "never noted")
            + (pending >= 0 ? $" · a gap of {LumberRules.GameHours(now - pending, day1):0.#} h waits to be caught up on" : ""));
        var trees = Forestry.LumberOffline.TreesOf(banner);
        c.Print("Forest zones " + Farming.FieldWork.Forests(banner).Count + " · standing trees "
            + LumberRules.Standing(trees) + " (" + (trees.Count > 0
                ? string.Join(", ", trees.Select(t => t.Count + " " + ForestRules.Name(t.Kind) + " tier " + t.Tier)) : "none")
            + ") · wood they give " + string.Join(", ", LumberRules.WoodFrom(trees)));
        // Plain Wood is always counted in chest room, even when no standing tree gives it.
        var room = Forestry.LumberOffline.RoomFor(banner, LumberRules.WoodFrom(trees).Concat(new[] { "Wood" }));
        c.Print("Chest room " + string.Join(", ", room.Select(kv => kv.Value + " " + kv.Key)));
        // Only the owner loads the working list; others read the saved one.
        var list = owner ? VillageHome.LoadWork(banner) : VillageHome.Load(banner);
        // A dry run over the last game day; the false flag keeps this report from applying its
        // results, while "away" is the one that delivers wood.
        var results = Forestry.LumberOffline.Run(banner, list, now - day1, now, false);
        if (results.Count == 0) c.Print("No lumberjacks in this village.");
        c.Print("What a catch-up of 1 day would give each (chest room shared in this order)");
        foreach (var r in results)
        {
            string line = Forestry.LumberOffline.Line(r);
            c.Print(line);
            VillagePlugin.Log.LogInfo("[lumberjack] report " + line);
        }
    }

    private static void Info(Console c, Player p)
    {
        c.Print($"MELVINEX Village {"0.12.6"}. Banner stand-in: {BannerPrefab.BaseUsed ?? "none"}. Radius {VillageConfig.VillageRadius.Value:0} m, min distance {VillageConfig.MinDistanceBetweenVillages.Value:0} m, beds need fire: {VillageConfig.BedsNeedFire.Value}.");
        if (!VillageNet.HaveList) c.Print("No village list from the server yet ('melvinex_village pins' asks again).");
        int i = 1;
        foreach (var v in VillageNet.Known)
        {
            string dist = p != null ? $", {Vector3.Distance(p.transform.position, v.Pos):0} m away" : "";
            c.Print($"{i++}. {v.Name} at {Fmt(v.Pos)} ({VillageRules.ColorName(v.Color1)}/{VillageRules.ColorName(v.Color2)}{dist})");
        }
        if (VillageNet.HaveList && VillageNet.Known.Count == 0)
            c.Print("No villages yet: build a Village Banner (hammer, Misc tab, needs a workbench).");
        c.Print($"Loaded banners here: {VillageBanner.All.Count}.");
    }

    private static VillageInfo Pick(string what)
    {
        var list = VillageNet.Known;
        // A number picks by its 1-based place in the known list, and out of range gives null
        // rather than a name search; other text matches any name containing it.
        if (int.TryParse(what, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
            return n >= 1 && n <= list.Count ? list[n - 1] : null;
        return list.FirstOrDefault(v => v.Name.ToLowerInvariant().Contains(what.ToLowerInvariant()));
    }

    // What a villager is carrying: count and prefab per stack, with condition for gear.
    private static string PackItems(VillagerBody b)
    {
        var inv = b.Pack != null ? b.Pack.GetInventory() : null;
        // Both a missing pack and an empty one report "empty".
        if (inv == null || inv.GetAllItems().Count == 0) return "empty";
        return string.Join(", ", inv.GetAllItems().Select(i => i.m_stack + " "
            + Jobs.Stations.PrefabOf(i) + (i.m_shared.m_useDurability
                ? $" ({i.m_durability:0}/{i.GetMaxDurability():0})" : "")));
    }

    private static string Fmt(Vector3 v) => $"({v.x:0.0}, {v.y:0.0}, {v.z:0.0})";

    /// <summary>
    /// Compares the signature parts captured earlier with a second capture two real seconds later,
    /// logging each part that differs; a side with fewer parts shows "-".
    /// </summary>
    private static System.Collections.IEnumerator SigLater(List<string> first)
    {
        // Real time is used, so the wait still ends while the game is paused or time-scaled.
        yield return new WaitForSecondsRealtime(2f);
        // Setting SigParts to a fresh list before the call collects the parts, and resetting it to
        // null afterwards ends collecting.
        Gui.Book.SigParts = new List<string>();
        Gui.Book.Instance?.SignatureNow();
        var second = Gui.Book.SigParts;
        Gui.Book.SigParts = null;
        for (int i = 0; i < Mathf.Max(first.Count, second.Count); i++)
        {
            string a = i < first.Count ? first[i] : "-", b = i < second.Count ? second[i] : "-";
            if (a != b) VillagePlugin.Log.LogInfo($"[sig] part {i}: {a} -> {b}");
        }
        VillagePlugin.Log.LogInfo($"[sig] {first.Count} / {second.Count} parts compared.");
    }
}
