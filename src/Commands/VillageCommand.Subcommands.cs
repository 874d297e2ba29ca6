/*
 * Runs the village console command: Run lowercases the first word and either handles it directly
 * or, for most listed words, finds the loaded VillageBanner at the player's position and passes it
 * to InVillage. The handlers resolve their target with shared helpers: a villager by name prefix
 * through Named, Body or Some, the hovered object or else the nearest one for beds, field markers,
 * stations and pantries, and a village by list number or name part through Pick. Changes to
 * networked objects go through Own, which claims the ZNetView first, and the hunger, meal and
 * lumber catch-up edits refuse to run unless this machine owns the banner's ZDO. Numbers are read
 * with the invariant culture through Num. The debug switch can also compare two redraw signatures
 * of the open Book, two seconds apart, in a coroutine.
 */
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
    /// <summary>
    /// Besides being the list of options the command offers, Run's default branch checks against
    /// it: a word missing here prints Help, while keepalive, serverstat, work, time and lumber
    /// still work because Run matches them before the default branch.
    /// </summary>
    public override List<string> CommandOptionList() => new()
    {
        "info", "here", "beds", "hover", "panel", "goto", "rename", "color", "mark",
        "villagers", "arrive", "heal", "injure", "remove", "return", "trips", "sleepspots", "fields",
        "fieldpanel", "move", "alarm", "sit", "sail", "follow", "clearmonsters",
        "ai", "formation", "hold", "indoor", "forest", "skills", "fish", "water", "rally", "give", "take", "wear", "chests", "moverec", "walk", "clearnests", "door",
        "path", "pantry", "cook", "hungry", "meals", "fieldorder", "orderpanel", "role",
        "stations", "order", "clear", "pins", "debug", "prefabs"
    };

    public override void Run(string[] args)
    {
        var c = Console.instance;
        var p = Player.m_localPlayer;
        // With no arguments sub is empty, which is not in the option list, so the default branch
        // prints Help.
        string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        // Cases guarded by "when p != null" fall through to default when there is no local player;
        // that word is listed, but no banner can be found, so the player reads "Stand inside a
        // loaded village first."
        switch (sub)
        {
            case "info": Info(c, p); break;
            case "here" when p != null: Here(c, p); break;
            case "hover":
                var h = Hovered<Hoverable>(p);
                c.Print(h != null ? h.GetHoverName() + ": " + h.GetHoverText() : "Nothing under the crosshair.");
                break;
            case "goto" when p != null:
                // The remaining words are joined, so a village name with spaces works; Pick takes
                // a list number or a part of the name.
                var to = args.Length > 1 ? Pick(string.Join(" ", args.Skip(1))) : null;
                if (to == null) { c.Print("No such village ('melvinex_village info' lists them)."); break; }
                // A few metres off the banner, so the player does not land in it.
                p.TeleportTo(to.Pos + new Vector3(3f, 0f, 3f), p.transform.rotation, true);
                c.Print("Going to " + to.Name + ".");
                break;
            case "sail" when p != null: Sail(c, p); break;
            case "indoor" when p != null: c.Print("Indoors here: " + VillagerDoors.Indoors(p.transform.position) + "."); break;
            case "door" when p != null: DoorRoute(c, p, args); break;
            case "water" when p != null:
                // The search radius is the second word, 25 m when it is missing or not a number.
                var spots = Fishing.FisherJob.ShoreSpotsAround(p.transform.position, (float)Num(args, 1, 25));
                c.Print(spots.Count + " shore spot(s) around you.");
                foreach (var s in spots) c.Print($"stand {Fmt(s.Key)}, float {Fmt(s.Value)}");
                break;
            case "formation":
                if (args.ElementAtOrDefault(1) == "pick") Gui.FormationWheel.PickForTest();
                else Gui.FormationWheel.OpenForTest((int)Num(args, 1, -1));
                break;
            case "hold":
                // A second word turns hold on unless it is "off"; with no second word the current
                // state flips.
                SoldierFormation.SetHold(args.Length > 1 ? args[1] != "off" : !SoldierFormation.Holding);
                break;
            case "moverec":
                if (args.ElementAtOrDefault(1) == "start") MoveRecorder.Start();
                else if (args.ElementAtOrDefault(1) == "stop") MoveRecorder.Stop();
                // The recorder's stats print after any start or stop, and also when neither was
                // asked for.
                foreach (var line in MoveRecorder.Stats()) c.Print(line);
                break;
            case "pins":
                VillageNet.RequestNow();
                c.Print("Asked the server for the village list. " + VillageNet.DebugState());
                c.Print(VillageMap.DebugState());
                break;
            case "debug": DebugSwitch(c, args); break;
            case "keepalive":
                if (args.Length > 1) VillageKeepAlive.Ask(c, string.Join(" ", args.Skip(1)));
                else VillageKeepAlive.Print(c);
                break;
            case "serverstat": VillageKeepAlive.Ask(c, args.ElementAtOrDefault(1) == "reset" ? "statreset" : "stat"); break;
            case "work":
                // With no player, or outside a loaded village, the report gets a null banner.
                foreach (var line in VillageWork.Report(p != null ? VillageBanner.FindAt(p.transform.position) : null)) c.Print(line);
                break;
            case "time":
                if (args.ElementAtOrDefault(1) == "reset") Perf.Reset();
                foreach (var line in Perf.Report()) c.Print(line);
                // The day count is Now divided by DayLength, shown to two decimals: 4500 s into a
                // 1800 s day length prints 2.50.
                c.Print($"Game day {VillageHome.Now / VillageHome.DayLength:0.00}, meal now: {MealNames(VillageHome.DayFraction)}.");
                break;
            case "prefabs": Prefabs(c, args); break;
            case "forest": LumberSetup(c, p, args); break;
            case "lumber":
                // Only "lumber trees" and "lumber axe" share the forest setup; every other lumber
                // word, or none, goes to the report and rate tools.
                if (args.Length > 1 && (args[1] == "trees" || args[1] == "axe")) LumberSetup(c, p, args);
                else Lumber(c, p, args);
                break;
            default:
                if (!CommandOptionList().Contains(sub)) { c.Print(Help); break; }
                // The rest work on the village the player stands in.
                var b = p != null ? VillageBanner.FindAt(p.transform.position) : null;
                if (b == null) c.Print("Stand inside a loaded village first.");
                else InVillage(c, p, b, sub, args);
                break;
        }
    }

    /// <summary>
    /// Reached only from Run's default branch, so b is a loaded banner that contains p, and p is
    /// not null.
    /// </summary>
    private static void InVillage(Console c, Player p, VillageBanner b, string sub, string[] args)
    {
        switch (sub)
        {
            case "beds": Beds(c, b, args); break;
            case "panel": VillagePanel.Open(b); break;
            case "rename":
                if (args.Length < 2) { c.Print("Usage. melvinex_village rename <name>"); break; }
                b.RequestRename(string.Join(" ", args.Skip(1)));
                c.Print("Asked to rename " + b.VillageName + ".");
                break;
            case "color": Recolor(c, b, args); break;
            case "mark":
                var bed = BedNear(p, b);
                if (bed == null) { c.Print("No bed in this village."); break; }
                // The mark flips: a bed already marked for villagers is unmarked, and an unmarked
                // one is marked.
                bool mark = !VillageBeds.IsMarked(bed);
                VillageBeds.RequestMark(bed, mark);
                c.Print($"The bed at {Fmt(bed.transform.position)} is {(mark ? "now" : "no longer")} for villagers.");
                break;
            case "villagers": ListVillagers(c, b); break;
            case "arrive": case "heal": case "injure": case "remove": case "return": case "clear":
                string arg = string.Join(" ", args.Skip(1));
                // Only injure and remove need a name; the others may be sent with an empty
                // argument.
                if ((sub == "injure" || sub == "remove") && arg.Length == 0) { c.Print("Usage. melvinex_village " + sub + " <name>"); break; }
                b.RequestAdmin(sub, arg);
                c.Print($"Sent '{sub} {arg}' to {b.VillageName}; the machine running it logs the answer ([admin]).");
                break;
            case "trips": Trips(c, b); break;
            case "sleepspots": SleepSpots(c, p, b, args); break;
            case "fields": Fields(c, b); break;
            case "fieldpanel":
                var zone = Marker(p);
                if (zone == null) c.Print("Stand in a field or forest zone, or look at its marker.");
                else Forestry.ForestPanel.Open(zone);
                break;
            // fieldorder targets the hovered or nearest field marker that contains the player,
            // order the hovered or nearest station; each lambda passes the parsed order to that
            // target's own request method.
            case "fieldorder": Order(c, args, Marker(p), (m, o, n, item) => m.RequestOrder(o, n, item)); break;
            case "order": Order(c, args, Station(p, b), (s, o, n, item) => Jobs.Stations.RequestOrder(s, o, n, item)); break;
            case "orderpanel":
                var st = Station(p, b);
                if (st == null) c.Print("No station in this village.");
                else Jobs.StationPanel.Open(st);
                break;
            case "stations":
                foreach (var s in Jobs.Stations.In(b))
                    c.Print($"{Jobs.Stations.Name(s)} at {Fmt(s.transform.position)}: queued {Jobs.Stations.Queued(s)}, fuel {Jobs.Stations.Fuel(s):0}; orders: "
                        + string.Join("; ", Jobs.Stations.Orders(s).Select(o => StationOrderList.Describe(o, Jobs.Stations.ItemName))));
                break;
            case "move": Move(c, b, args); break;
            case "alarm":
                // Same rule as hold: any second word but "off" raises the alarm, and no word flips
                // the current state.
                bool on = args.Length > 1 ? args[1] != "off" : !b.Alarm;
                b.RequestAlarm(on);
                c.Print("Alarm " + (on ? "raised" : "ended") + " in " + b.VillageName + ".");
                break;
            case "rally":
                // A zero rally point means the village centre again.
                b.RequestRally(args.ElementAtOrDefault(1) == "clear" ? Vector3.zero : p.transform.position);
                c.Print("Rally point set.");
                break;
            case "sit":
                foreach (var v in Bodies(b)) c.Print(v.VillagerName + (v.Seat != null && v.Seat.Seated ? " is seated." : " is not seated."));
                break;
            case "follow": Follow(c, p, b, args); break;
            case "clearmonsters":
                c.Print($"Removed {Clear(Character.GetAllCharacters().Where(x => x != null && VillageDefense.IsHostile(x)), b)} hostile creature(s) from {b.VillageName}.");
                break;
            case "clearnests":
                // Valheim's nests and bone piles are its SpawnAreas.
                c.Print($"Removed {Clear(Jobs.SceneCache.All<SpawnArea>(), b)} nest(s) from {b.VillageName}.");
                break;
            case "ai":
                // With no name every loaded body of the village reports; with a name only that
                // villager, or nobody if it is unknown or not loaded.
                foreach (var v in Some(c, b, args)) c.Print(v.VillagerName + ": " + v.Diag());
                break;
            case "path":
                foreach (var v in Some(c, b, args)) c.Print($"{v.VillagerName}: path {VillagerBody.AiPathCount(v.AI)} steps; {v.NavNote()}");
                break;
            case "skills": SkillList(c, b, args); break;
            case "fish": Fish(c, p, b, args); break;
            case "give": case "take": GiveTake(c, p, b, args, sub == "give"); break;
            case "wear": Wear(c, b, args); break;
            case "chests":
                foreach (var ch in Jobs.Stations.Chests(b))
                    c.Print($"{Localization.instance.Localize(ch.m_name)} at {Fmt(ch.transform.position)}, {ch.GetInventory().GetAllItems().Count} stacks"
                        + (Armory.Is(ch) ? ", armory" : "") + (Jobs.ChestAccess.IsBannerChest(ch) ? ", banner or pantry chest" : ""));
                break;
            case "walk":
                var walker = Body(c, b, args);
                if (walker == null) break;
                // The queue is read where the body's AI runs, so this machine takes the body over;
                // the walk is logged as "[walk]".
                Own(walker);
                walker.WalkQueue.Enqueue(new KeyValuePair<Vector3, string>(p.transform.position, "to " + p.GetPlayerName()));
                // A new walk starts only when none is under way; otherwise this point waits in the
                // queue behind the current one.
                if (walker.Walk == null) walker.NextWalk();
                c.Print(walker.VillagerName + " walks to where you stand.");
                break;
            case "pantry":
                var pantry = Nearest(Food.Pantry.In(b), p);
                if (pantry == null) c.Print("No pantry in this village.");
                else Food.PantryPanel.Open(pantry);
                break;
            case "cook":
                foreach (var v in Bodies(b).Where(x => x.Role == Roles.Cook)) c.Print(v.VillagerName + ": " + (v.Job != null ? v.Job.Status : "no job"));
                c.Print(Food.Cooking.All.Count + " dishes known.");
                break;
            case "hungry": Hungry(c, b, args); break;
            case "meals": Meals(c, b, args); break;
            case "role":
                var rec = Named(c, b, args, out _);
                if (rec == null) break;
                // The role is the third word, lowercased, and must match an entry of Roles.All
                // before the RPC is sent.
                string role = args.ElementAtOrDefault(2)?.ToLowerInvariant();
                if (Array.IndexOf(Roles.All, role) < 0) { c.Print("Usage. melvinex_village role <villager> <" + string.Join("|", Roles.All) + ">"); break; }
                // The change is asked of the banner by RPC, carrying the villager's id and the
                // role word.
                b.InvokeBannerRpc(VillageHome.RpcRole, rec.Id, role);
                c.Print("Asked for " + rec.Name + " to be " + Roles.Name(role) + ".");
                break;
        }
    }

    private static void Here(Console c, Player p)
    {
        var pos = p.transform.position;
        // The index is into the server's list of centres and names, so the player can be inside a
        // village whose banner is not loaded; a negative index means no centre was within the
        // configured radius.
        int i = VillageRules.NearestVillage(pos.x, pos.z, VillageNet.AllCentres(out var names), VillageConfig.VillageRadius.Value);
        var b = VillageBanner.FindAt(pos);
        // A known village with no loaded banner is told apart from no village at all.
        if (b == null) { c.Print(i >= 0 ? "In " + names[i] + ", whose banner is not loaded here." : "Not in a village."); return; }
        var beds = VillageBeds.Summarize(b, true);
        c.Print($"{b.VillageName}, level {b.Level}, radius {b.Radius:0} m; you are {Vector3.Distance(pos, b.Position):0} m from the banner. "
            + $"{VillageHome.Alive(VillageHome.Peek(b))} of {b.Tier.MaxVillagers} villagers.");
        c.Print($"{VillageRules.BedSummary(beds.Ready, beds.VillagerBeds)}, {beds.PlayerBeds} players' beds, {beds.OtherBeds} other beds.");
        c.Print(VillageHome.WandererStatus(b, out _));
    }

    private static void Beds(Console c, VillageBanner b, string[] args)
    {
        if (args.ElementAtOrDefault(1) == "roof")
        {
            // The roof test switch flips, and the listing below still follows.
            VillageBeds.TestIgnoreRoof = !VillageBeds.TestIgnoreRoof;
            c.Print("Test: every marked bed counts as sheltered: " + (VillageBeds.TestIgnoreRoof ? "on" : "off") + ".");
        }
        var beds = VillageBeds.BedsIn(b);
        if (beds.Count == 0) c.Print("No beds in this village.");
        foreach (var x in beds)
            c.Print($"{x.Distance:0} m {x.Direction}: {VillageRules.Describe(x.Status)}" + (x.OwnerName.Length > 0 ? " (" + x.OwnerName + ")" : ""));
    }

    private static void Recolor(Console c, VillageBanner b, string[] args)
    {
        // The second colour keeps the banner's current one when not given; ParseColor gives a
        // negative value for a word it cannot read, which triggers the usage text.
        int c1 = VillageRules.ParseColor(args.ElementAtOrDefault(1)), c2 = args.Length > 2 ? VillageRules.ParseColor(args[2]) : b.Color2;
        if (c1 < 0 || c2 < 0)
        {
            c.Print("Usage. melvinex_village color <main> [second], each a number or one of "
                + string.Join(", ", VillageRules.Palette.Select(x => x.Name)));
            return;
        }
        b.RequestColors(c1, c2);
        c.Print($"{b.VillageName} is now {VillageRules.ColorName(c1)}/{VillageRules.ColorName(c2)}.");
    }

    private static void ListVillagers(Console c, VillageBanner b)
    {
        var list = VillageHome.LoadWork(b);
        if (list.Count == 0) c.Print("Nobody lives here yet.");
        foreach (var v in list)
        {
            var body = BodyOf(v);
            // Roster fields always print; the body's branch, activity, job and pack only when its
            // body is loaded on this machine.
            c.Print($"{v.Name}, {Roles.Name(v.Role)}, {v.State}" + (body == null ? ", not loaded here"
                : $", {body.BranchName}, {body.DoingNow}, job {(body.Job != null ? body.Job.Status : "none")}, pack {PackItems(body)}"));
        }
    }

    private static void Trips(Console c, VillageBanner b)
    {
        var trips = Expeditions.ExpeditionHome.Trips(b);
        var list = VillageHome.Peek(b);
        if (trips.Count == 0) c.Print("No expedition is out.");
        foreach (var t in trips)
            c.Print($"{t.Biome}, {Core.Expeditions.TripText(t.Length)}: "
                + string.Join(", ", t.Members.Select(id => list.FirstOrDefault(v => v.Id == id)?.Name ?? "?"))
                + $"; back in {LumberRules.GameHours(t.Until - VillageHome.Now, VillageHome.DayLength):0.#} game hours.");
    }

    private static void SleepSpots(Console c, Player p, VillageBanner b, string[] args)
    {
        // "forget" clears the stored sleep spots and stops there, without listing a bed.
        if (args.ElementAtOrDefault(1) == "forget") { VillageHome.ForgetSleepSpots(); c.Print("Sleep spots forgotten."); return; }
        var bed = BedNear(p, b);
        if (bed == null) { c.Print("No bed in this village."); return; }
        c.Print($"The bed at {Fmt(bed.transform.position)} is lain in from {Fmt(VillageHome.SleepSpot(bed.transform.position))}.");
        // Each candidate spot around the bed prints with what blocks it, or "free" when
        // SpotBlocker returns null.
        foreach (var s in VillageHome.SleepCandidates(bed)) c.Print(Fmt(s) + ": " + (VillageHome.SpotBlocker(s, bed) ?? "free"));
    }

    private static void Fields(Console c, VillageBanner b)
    {
        foreach (var f in Farming.FieldWork.Fields(b))
        {
            Farming.FieldWork.Counts(b, out int growing, out int ready, out int empty);
            c.Print($"Crops {string.Join(", ", f.Crops)}; {growing} growing, {ready} ready, {empty} empty spots.");
        }
        // Valid non-forest markers of this village come first, then the village's forest zones
        // from FieldWork.
        foreach (var m in Farming.FieldMarker.All.Where(x => x != null && x.IsValid && !x.IsForest && x.Village == b).Concat(Farming.FieldWork.Forests(b)))
            c.Print($"{(m.IsForest ? "Forest" : "Field")} at {Fmt(m.Position)}, radius {m.Radius:0} m, {m.Orders.Count} order(s), {m.Workers.Count} worker(s).");
    }

    // fieldorder and order: <keep|make|off> <count> <item> for the field marker or station given.
    private static void Order<T>(Console c, string[] args, T at, Action<T, OrderMode, int, string> send) where T : class
    {
        // The usage prints when there is no target, fewer than four words, or a mode that does not
        // parse case-insensitively: "order make 5 Bronze" gives mode make, count 5, item "Bronze".
        if (at == null || args.Length < 4 || !Enum.TryParse(args[1], true, out OrderMode mode))
        { c.Print("Usage. melvinex_village " + args[0] + " <keep|make|off> <count> <item>, at or looking at the field or station."); return; }
        // An unreadable count becomes 0.
        int n = (int)Num(args, 2, 0);
        send(at, mode, n, args[3]);
        c.Print("Order sent: " + StationOrders.Describe(mode, n, args[3]) + ".");
    }

    private static void Move(Console c, VillageBanner b, string[] args)
    {
        var rec = Named(c, b, args, out var body);
        if (rec == null) return;
        var to = args.Length > 2 ? Pick(string.Join(" ", args.Skip(2))) : null;
        // The target must be a different village; naming this one's own id prints the usage.
        if (to == null || to.Id == b.Id) { c.Print("Usage. melvinex_village move <villager> <other village's name or number>"); return; }
        // The move starts from the body's position when it is loaded here, else from the banner.
        VillagerRemote.Send(b.Id, rec.Id, VillagerRemote.Move, to.Id, body != null ? body.transform.position : b.Position);
        c.Print("Asked for " + rec.Name + " to move to " + to.Name + ".");
    }

    // As the villager panel's follow button: a follower goes home, anyone else follows you.
    private static void Follow(Console c, Player p, VillageBanner b, string[] args)
    {
        var body = Body(c, b, args);
        if (body == null) return;
        // A villager already following anyone is sent home (0); anyone else follows the local
        // player.
        long to = body.FollowId != 0 ? 0 : p.GetPlayerID();
        // Going home also drops the villager's wish for a cart.
        if (to == 0) body.RequestWantCart(false);
        body.RequestFollow(to);
        // The follow id travels as an invariant-culture string, so "0" means home on every
        // machine.
        VillagerRemote.Send(body.VillageId, body.VillagerId, VillagerRemote.Follow, to.ToString(CultureInfo.InvariantCulture), body.transform.position);
        c.Print(body.VillagerName + (to != 0 ? " follows you." : " goes back home."));
    }

    // Only villagers following the local player board, when the player's ship is near them.
    private static void Sail(Console c, Player p)
    {
        // Only loaded bodies whose FollowId is the local player's id count.
        var mine = VillagerBody.All.Where(x => x != null && x.FollowId == p.GetPlayerID()).ToList();
        if (mine.Count == 0) c.Print("No villager follows you.");
        foreach (var v in mine) c.Print(v.VillagerName + (v.Seat != null && v.Seat.Seated ? " is aboard." : " is ashore."));
    }

    private static void DoorRoute(Console c, Player p, string[] args)
    {
        var bed = Hovered<Bed>(p);
        // A hovered bed gives that bed's door route; otherwise the route is looked up from where
        // the player stands.
        var r = bed != null ? VillagerDoors.RouteFor(bed.transform.position) : VillagerDoors.RouteForPoint(p.transform.position);
        if (r == null || r.Door == null) { c.Print("No door found."); return; }
        c.Print($"Door at {Fmt(r.Centre)}, floor {VillagerDoors.FloorOf(r.Door):0.0}, inside {Fmt(r.Inside)}, outside {Fmt(r.Outside)}, open {VillagerDoors.IsOpen(r.Door)}.");
        // "open" opens the found door, passing the direction from the player to the door.
        if (args.ElementAtOrDefault(1) == "open") VillagerDoors.Open(r.Door, r.Door.transform.position - p.transform.position);
    }

    private static void SkillList(Console c, VillageBanner b, string[] args)
    {
        var list = Some(c, b, args);
        // skills <villager> <skill> <amount> practises first; only the body's owner can.
        if (list.Count == 1 && args.Length > 3) list[0].RaiseSkill(args[2], (float)Num(args, 3, 0));
        foreach (var v in list)
            c.Print(v.VillagerName + ": " + string.Join(", ", v.Skills.Keys.Select(k => VillagerBody.SkillName(k) + " " + v.SkillLevel(k).ToString("0.#", CultureInfo.InvariantCulture))));
    }

    private static void Fish(Console c, Player p, VillageBanner b, string[] args)
    {
        var pantry = Nearest(Food.Pantry.In(b), p);
        // The rule changes only when a pantry exists and the second word is a FishMode name; the
        // keep count defaults to the pantry's current one.
        if (pantry != null && args.Length > 1 && Enum.TryParse(args[1], true, out FishMode mode))
            pantry.RequestFish(mode, (int)Num(args, 2, pantry.FishKeep));
        // The status line prints in every case, showing the rule after any change.
        c.Print($"{Fishing.FisherJob.ShoreSpots(b).Count} shore spot(s) near {b.VillageName}. "
            + (pantry != null ? $"Fishing rule {pantry.FishMode}, keep {pantry.FishKeep} (fish off|keep|always [keep])." : "No pantry."));
    }

    private static void GiveTake(Console c, Player p, VillageBanner b, string[] args, bool give)
    {
        var body = Body(c, b, args);
        if (body == null) return;
        // Body has already printed its own message when it returns null; this usage is only for a
        // missing item word.
        if (args.Length < 3) { c.Print("Usage. melvinex_village " + args[0] + " <villager> <item> [count]"); return; }
        var pack = body.Pack != null ? body.Pack.GetInventory() : null;
        if (pack == null) { c.Print("No pack."); return; }
        // The pack's owner edits it, so this machine claims the body before items move either way.
        Own(body);
        // give moves from the player's inventory into the pack, take the reverse; the count
        // defaults to 1.
        int n = MoveItems(give ? p.GetInventory() : pack, give ? pack : p.GetInventory(), args[2], (int)Num(args, 3, 1));
        c.Print($"Moved {n} {args[2]} " + (give ? "to " : "from ") + body.VillagerName + ". Pack: " + PackItems(body));
    }

    private static void Wear(Console c, VillageBanner b, string[] args)
    {
        var body = Body(c, b, args);
        var pack = body != null && body.Pack != null ? body.Pack.GetInventory() : null;
        // Body already reported an unknown or unloaded villager, so "No pack." prints only for a
        // found body without one.
        if (pack == null) { if (body != null) c.Print("No pack."); return; }
        // wear <villager> <great|good|poor|disaster> wears the pack as an expedition with that outcome would.
        if (args.Length > 2)
        {
            if (!Enum.TryParse(args[2], true, out ExpeditionOutcome outcome)) { c.Print("Usage. melvinex_village wear <villager> [great|good|poor|disaster]"); return; }
            Own(body);
            // A fresh Random each call, so repeated wear commands give different results.
            VillagerPack.Wear(pack, outcome, new System.Random());
            // The farmer job is told the pack changed after its gear was worn down.
            Farming.FarmerJob.InventoryChanged(pack);
        }
        c.Print(body.VillagerName + " wears " + string.Join(", ", VillagerPack.Worn(pack).Select(Jobs.Stations.PrefabOf)) + ". Pack: " + PackItems(body));
    }

    private static void Hungry(Console c, VillageBanner b, string[] args)
    {
        // The roster and the body both change here, so only the banner's owner may do it.
        if (!b.Zdo.IsOwner()) { c.Print("Only the machine running the village can do this (you are not the banner's owner)."); return; }
        var rec = Named(c, b, args, out var body);
        if (rec == null) return;
        // A last meal over a day back reads as hungry; the body's copy is set too, since the later
        // of the two counts.
        long last = (long)Math.Max(1, VillageHome.Now - VillageHome.DayLength - 1);
        rec.LastMeal = last;
        rec.MealValue = StarveMealValue;
        // The roster record changed, so the village is marked for a structural save.
        VillageHome.MarkStructural(b);
        if (body != null)
        {
            // The body's ZDO is written next, so this machine claims the body first.
            Own(body);
            body.Zdo.Set(Food.MealTask.KeyMeal, last);
            body.Zdo.Set(Food.MealTask.KeyMealValue, StarveMealValue);
            body.Meal?.Forget();
            // The pending meal is dropped and tried again, so the body sees the hunger now.
            body.Meal?.Retry();
        }
        c.Print(rec.Name + " is hungry now.");
    }

    private static void Meals(Console c, VillageBanner b, string[] args)
    {
        if (args.Length < 2)
        {
            // With no hours given only the current meal window and any noted catch-up print.
            var noted = OfflineCatchUp.NotedMeals(b);
            c.Print("Meal now: " + MealNames(VillageHome.DayFraction) + ". " + (noted != null ? noted.Count + " villagers' last meals noted for a catch-up." : "No catch-up noted."));
            return;
        }
        double hours = Num(args, 1, 0);
        bool apply = args.ElementAtOrDefault(2) == "apply";
        // Zero, negative or unreadable hours print the usage.
        if (hours <= 0) { c.Print("Usage. melvinex_village meals [<game hours> [apply]]"); return; }
        // A dry run works anywhere; applying the catch-up needs the banner's owner.
        if (apply && !b.Zdo.IsOwner()) { c.Print("Only the machine running the village can do this (you are not the banner's owner)."); return; }
        // The same call plans or applies, depending on apply, and also hands back lumber results
        // that print after the meal lines.
        var plan = OfflineCatchUp.Away(b, hours, apply, out var lumber);
        c.Print($"{(apply ? "Caught up on" : "A catch-up of")} {hours:0.#} game hours: {plan.Served} meals served, {plan.Missed} missed.");
        foreach (var line in Food.MealsOffline.Lines(plan)) c.Print(line);
        foreach (var r in lumber) c.Print(Forestry.LumberOffline.Line(r));
    }

    private static void DebugSwitch(Console c, string[] args)
    {
        // Same toggle rule: any word but "off" turns logging on, no word flips it.
        VillageConfig.DebugLogging.Value = args.Length > 1 ? args[1] != "off" : !VillageConfig.DebugLogging.Value;
        c.Print($"Debug logging {(VillageConfig.DebugLogging.Value ? "on" : "off")}. Bodies: {BodyIndex.DebugState()}. Saves in the last minute: {VillageHome.SavesLastMinute()}.");
        if (!Gui.Book.IsOpen) return;
        // With the Book open, its redraw signature is taken now and again in two seconds, and
        // the parts that moved are logged ("[sig]").
        Gui.Book.SigParts = new List<string>();
        Gui.Book.Instance.SignatureNow();
        var first = Gui.Book.SigParts;
        Gui.Book.SigParts = null;
        // The second signature is taken by the coroutine, two seconds later, and compared with
        // this one.
        VillagePlugin.Instance.StartCoroutine(SigLater(first));
    }

    private static void Prefabs(Console c, string[] args)
    {
        string text = string.Join(" ", args.Skip(1));
        if (text.Length == 0 || ZNetScene.instance == null) { c.Print("Usage. melvinex_village prefabs <text>"); return; }
        // Prefab names containing the text, ignoring case, sorted by name.
        var names = ZNetScene.instance.m_prefabs.Where(x => x != null && x.name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            .Select(x => x.name).OrderBy(x => x).ToList();
        c.Print(names.Count + " prefab(s): " + string.Join(", ", names));
    }

    /// <summary>
    /// The invariant culture makes "2.5" read the same on every locale; a missing or unreadable
    /// word gives the fallback.
    /// </summary>
    private static double Num(string[] args, int i, double fallback) =>
        args.Length > i && double.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : fallback;

    /// <summary>
    /// The villager of this village whose name starts with args[1] (see Villager), and the body
    /// when it is loaded here.
    /// </summary>
    private static VillagerRecord Named(Console c, VillageBanner b, string[] args, out VillagerBody body)
    {
        // Named takes the roster once, the work list, and the lookup reads it through the Roster
        // struct.
        var z = new Roster { list = VillageHome.LoadWork(b) };
        // The first roster entry whose name starts with args[1], ignoring case: "al" picks
        // whichever of Alva or Alrik comes first in the list.
        var rec = args.Length > 1 ? Villager(args[1], ref z) : null;
        body = rec != null ? BodyOf(rec) : null;
        if (rec == null) c.Print(args.Length > 1 ? "No villager '" + args[1] + "' here." : "Usage. melvinex_village " + args[0] + " <villager> ...");
        return rec;
    }

    /// <summary>
    /// Only bodies with a ZDO count, matched by villager id.
    /// </summary>
    private static VillagerBody BodyOf(VillagerRecord v) => VillagerBody.All.FirstOrDefault(x => x != null && x.Zdo != null && x.VillagerId == v.Id);

    /// <summary>
    /// Returns null both for an unknown name and for a villager not loaded here, printing a message
    /// in either case.
    /// </summary>
    private static VillagerBody Body(Console c, VillageBanner b, string[] args)
    {
        var rec = Named(c, b, args, out var body);
        if (rec != null && body == null) c.Print(rec.Name + " is not loaded here.");
        return body;
    }

    private static List<VillagerBody> Bodies(VillageBanner b) => VillagerBody.All.Where(x => x != null && x.Zdo != null && x.VillageId == b.Id).ToList();

    // The named villager's body, or every loaded body of the village when no name is given.
    private static List<VillagerBody> Some(Console c, VillageBanner b, string[] args)
    {
        if (args.Length < 2) return Bodies(b);
        var one = Body(c, b, args);
        return one != null ? new List<VillagerBody> { one } : new List<VillagerBody>();
    }

    /// <summary>
    /// GetComponentInParent finds the component when the crosshair is on one of the object's child
    /// parts.
    /// </summary>
    private static T Hovered<T>(Player p) where T : class
    {
        var go = p != null ? p.GetHoverObject() : null;
        return go != null ? go.GetComponentInParent<T>() : null;
    }

    /// <summary>
    /// Ordered by distance to the player; an empty or all-null sequence gives null.
    /// </summary>
    private static T Nearest<T>(IEnumerable<T> all, Player p) where T : Component =>
        all.Where(x => x != null).OrderBy(x => Vector3.Distance(x.transform.position, p.transform.position)).FirstOrDefault();

    // The bed, field marker or station looked at, else the nearest one.
    private static Bed BedNear(Player p, VillageBanner b) => Hovered<Bed>(p) ?? Nearest(VillageBeds.BedsIn(b).Select(x => x.Bed), p);

    /// <summary>
    /// Falls back only to valid markers that contain the player's position, so standing outside
    /// every zone gives null.
    /// </summary>
    private static Farming.FieldMarker Marker(Player p) => Hovered<Farming.FieldMarker>(p)
        ?? Nearest(Farming.FieldMarker.All.Where(x => x != null && x.IsValid && x.Contains(p.transform.position)), p);

    /// <summary>
    /// Stations are Smelters: the hovered one, else the nearest of the village.
    /// </summary>
    private static Smelter Station(Player p, VillageBanner b) => Hovered<Smelter>(p) ?? Nearest(Jobs.Stations.In(b), p);

    // Edits and removals are made by the machine that owns the object, as in LumberSetup.
    private static void Own(Component x)
    {
        var nv = x.GetComponent<ZNetView>();
        // Ownership is claimed only for a valid view that this machine does not own yet.
        if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
    }

    // Destroys those within the village radius plus 5 m, the area VillageDefense.EnemiesIn counts.
    private static int Clear<T>(IEnumerable<T> all, VillageBanner b) where T : Component
    {
        int n = 0;
        // The matches are copied to a list first, since destroying objects changes what the source
        // enumerates.
        foreach (var x in all.Where(y => y != null).ToList())
        {
            var pos = x.transform.position;
            // Distance is measured on the ground plane only; for a 30 m radius anything up to 35 m
            // from the banner goes, and nothing is removed when there is no ZNetScene.
            if (ZNetScene.instance == null || VillageRules.DistanceXZ(pos.x, pos.z, b.Position.x, b.Position.z) > b.Radius + 5f) continue;
            Own(x);
            ZNetScene.instance.Destroy(x.gameObject);
            n++;
        }
        return n;
    }

    // Moves up to n of a prefab, stack by stack; each part is a copy of its stack, so quality and
    // wear go along. Equipped gear stays, and moving stops when the receiver has no room.
    private static int MoveItems(Inventory from, Inventory to, string prefab, int n)
    {
        int moved = 0;
        // Equipped items are skipped and the prefab name matches ignoring case; the list is a copy
        // because stacks are removed inside the loop.
        foreach (var it in from.GetAllItems().Where(i => !i.m_equipped
            && string.Equals(Jobs.Stations.PrefabOf(i), prefab, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            // Example: n = 25 with stacks of 20 and 10 moves 20, then 5; a third stack gets k = 0
            // and the loop stops.
            int k = Math.Min(n - moved, it.m_stack);
            // A full receiver ends the loop instead of trying the next stack.
            if (k <= 0 || !to.CanAddItem(it, k)) break;
            var part = it.Clone();
            part.m_stack = k;
            to.AddItem(part);
            from.RemoveItem(it, k);
            moved += k;
        }
        return moved;
    }

    internal static string MealNames(double end)
    {
        // A negative day fraction, or a window with no meal, gives "none".
        string meal = end >= 0 ? FoodRules.MealWindow(end, false) : "";
        return meal.Length > 0 ? meal + " meal" : "none";
    }

    /// <summary>The command's hold on a village's roster list, passed to the lookups.</summary>
    private struct Roster { public List<VillagerRecord> list; }

    /// <summary>
    /// StartsWith ignoring case; the first match in roster order wins.
    /// </summary>
    private static VillagerRecord Villager(string name, ref Roster z) => z.list.FirstOrDefault(x => x.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase));

    private static void LumberSetup(Console c, Player p, string[] args)
    {
        var inv = CultureInfo.InvariantCulture;
        // Unlike the in-village commands, this takes the nearest valid loaded banner even when the
        // player is outside it.
        var banner = p == null ? null
            : VillageBanner.All.Where(x => x != null && x.IsValid).OrderBy(
                x => Vector3.Distance(x.Position, p.transform.position)).FirstOrDefault();
        if (banner == null) { c.Print("No village loaded."); return; }
        if (args.Length > 1 && args[1] == "trees")
        {
            // Defaults to 5 trees of "Beech1".
            int want = args.Length > 2 && int.TryParse(args[2], NumberStyles.Integer, inv, out var cnt) ? cnt : 5;
            string prefab = args.Length > 3 ? args[3] : "Beech1";
            var pb = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (pb == null) { c.Print("No prefab '" + prefab + "'."); return; }
            // Forest zones of that banner, largest first, so the biggest zone fills before smaller
            // ones.
            var zones = Farming.FieldMarker.All.Where(x => x != null && x.IsValid && x.IsForest
                && x.Village == banner).OrderByDescending(x => x.Radius).ToList();
            if (zones.Count == 0) { c.Print("No forest zone in this village."); return; }
            int made = 0, blocked = 0;
            foreach (var z in zones)
            {
                if (made >= want) break;
                // Each zone gets up to ten tries per wanted tree; the loop leaves once enough are
                // placed.
                for (int s = 0; s < want * 10 && made < want; s++)
                {
                    // The angle grows 2.399 rad per try and the distance grows with the square
                    // root of the try, so points fan out over the disc, capped 1 m inside the
                    // zone's edge: try 4 lands at 2 + 1.6 × 2 = 5.2 m.
                    float a = s * 2.399f, rr = Mathf.Min(z.Radius - 1f, 2f + 1.6f * Mathf.Sqrt(s));
                    var pos = z.Position + new Vector3(Mathf.Cos(a) * rr, 0, Mathf.Sin(a) * rr);
                    if (ZoneSystem.instance == null) break;
                    // Trees stand on the ground height at that point.
                    pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                    // A 0.9 m sphere one metre above the ground that touches any tree counts the
                    // spot as blocked.
                    if (Physics.OverlapSphere(pos + Vector3.up, 0.9f).Any(col => col.GetComponentInParent<TreeBase>() != null))
                    { blocked++; continue; }
                    UnityEngine.Object.Instantiate(pb, pos, Quaternion.Euler(0, a * 57f, 0));
                    made++;
                }
                // The count is running across zones, not per zone.
                c.Print($"Forest zone at {Fmt(z.Position)} (radius {z.Radius:0}). {made} placed so far. blocked {blocked}.");
            }
            c.Print($"Placed {made} {prefab}.");
            return;
        }
        if (args.Length < 3)
        { c.Print("Usage. melvinex_village forest trees [count] [prefab]  or  forest axe <villager> <item|none> [durability]"); return; }
        // Here the villager name must match exactly, ignoring case, not just its start.
        var v = VillagerBody.All.FirstOrDefault(x => x != null && x.VillageId == banner.Id
            && string.Equals(x.VillagerName, args[2], StringComparison.OrdinalIgnoreCase));
        if (v == null) { c.Print("No villager '" + args[2] + "' here."); return; }
        // The pack is the body's own Container.
        var pack = v.GetComponent<Container>()?.GetInventory();
        if (pack == null) { c.Print("No pack."); return; }
        var nview = v.GetComponent<ZNetView>();
        if (nview != null && !nview.IsOwner()) nview.ClaimOwnership();
        // Every axe-skill item is removed first, so "none" simply leaves the villager without an
        // axe.
        foreach (var it in pack.GetAllItems().Where(i => i.m_shared.m_skillType == Skills.SkillType.Axes).ToList())
            pack.RemoveItem(it);
        if (args.Length > 3 && args[3] != "none")
        {
            var pref = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(args[3]) : null;
            if (pref == null) { c.Print("No item '" + args[3] + "'."); return; }
            pack.AddItem(pref, 1);
            // The new axe is taken as the last axe-skill item in the pack, the one just added.
            var it = pack.GetAllItems().LastOrDefault(i => i.m_shared.m_skillType == Skills.SkillType.Axes);
            // The farmer job is told of the change only when a durability was set.
            if (it != null && args.Length > 4 && float.TryParse(args[4], NumberStyles.Float, inv, out var dura)) { it.m_durability = dura; Farming.FarmerJob.InventoryChanged(pack); }
        }
        c.Print(v.VillagerName + " now has " + (args.Length > 3 ? args[3] : "none")
            + (args.Length > 4 ? " at " + args[4] : "") + ".");
    }

    private static void Lumber(Console c, Player p, string[] args)
    {
        // With no second word this prints the report.
        string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "report";
        var inv = CultureInfo.InvariantCulture;
        if (sub == "limits")
        {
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
            // Hours must be a positive invariant-culture number.
            if (args.Length < 3 || !double.TryParse(args[2], NumberStyles.Float, inv, out var hours) || hours <= 0)
            { c.Print("Usage. melvinex_village lumber away <game hours>"); return; }
            if (!owner) { c.Print("Only the machine running the village can do this (you are not the banner's owner)."); return; }
            // The catch-up runs for real, filling the chests, so it is reserved for the banner's
            // owner.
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
            var records = VillageHome.LoadWork(banner);
            // Prefix match on the lowercased name, like Named, but over the work list loaded here.
            var rec = records.FirstOrDefault(x => x.Name.ToLowerInvariant().StartsWith(args[2].ToLowerInvariant()));
            if (rec == null) { c.Print("No such villager."); return; }
            var wb = VillagerBody.All.FirstOrDefault(x => x != null && x.Zdo != null && x.VillagerId == rec.Id);
            // The body's stored copy wins when it is not empty; otherwise the roster record's text
            // is decoded.
            var st = LumberLearn.Decode(wb != null && wb.Zdo.GetString("txcv_lumber", "").Length > 0
                ? wb.Zdo.GetString("txcv_lumber", "") : rec.Lumber);
            // "rate <name> clear" clears all rates with an empty key; "<prefab> clear" clears one;
            // "<prefab> <perHour>" sets it.
            if (args[3].ToLowerInvariant() == "clear") st.Clear("");
            else if (args.Length > 4 && args[4].ToLowerInvariant() == "clear") st.Clear(args[3]);
            else if (args.Length > 4 && double.TryParse(args[4], NumberStyles.Float, inv, out var per))
                st.SetRate(args[3], per);
            else { c.Print("Usage. melvinex_village lumber rate <name> <prefab> <perHour>|clear"); return; }
            // The roster record gets the new text first, then the body's copy is written under its
            // ownership, so both agree.
            rec.Lumber = st.Encode();
            VillageHome.MarkMinor(banner);
            if (wb != null)
            {
                wb.GetComponent<ZNetView>().ClaimOwnership();
                wb.Zdo.Set("txcv_lumber", rec.Lumber);
            }
            c.Print(rec.Name + " learnt rates now [" + (rec.Lumber.Length > 0 ? rec.Lumber : "nothing") + "]");
            return;
        }

        double now = VillageHome.Now, at = Forestry.LumberOffline.SimAt(banner), day = VillageHome.DayLength,
            pending = Forestry.LumberOffline.PendingFrom(banner);
        // A simulated time of zero or less reads as never noted, and a negative pending time as no
        // gap waiting.
        c.Print($"{banner.VillageName} · {(owner ? "you run it" : "run by another machine")} · last simulated "
            + (at > 0 ? LumberRules.GameHours(now - at, day).ToString("0.##", inv) + " game hours ago" : "never noted")
            + (pending >= 0 ? $" · a gap of {LumberRules.GameHours(now - pending, day):0.#} h waits to be caught up on" : ""));
        var trees = Forestry.LumberOffline.TreesOf(banner);
        c.Print("Forest zones " + Farming.FieldWork.Forests(banner).Count + " · standing trees "
            + LumberRules.Standing(trees) + " (" + (trees.Count > 0
                ? string.Join(", ", trees.Select(t => t.Count + " " + ForestRules.Name(t.Kind) + " tier " + t.Tier)) : "none")
            + ") · wood they give " + string.Join(", ", LumberRules.WoodFrom(trees)));
        // Chest room is asked for each wood kind the trees give, plus plain Wood.
        var room = Forestry.LumberOffline.RoomFor(banner, LumberRules.WoodFrom(trees).Concat(new[] { "Wood" }));
        c.Print("Chest room " + string.Join(", ", room.Select(kv => kv.Value + " " + kv.Key)));
        // The owner reads the work list, other machines the plain Load.
        var list = owner ? VillageHome.LoadWork(banner) : VillageHome.Load(banner);
        // The run covers the last day, from Now minus DayLength up to Now.
        var results = Forestry.LumberOffline.Run(banner, list, now - day, now, false);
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
        // Villages are numbered from 1, the numbers that goto and move accept.
        int i = 1;
        foreach (var v in VillageNet.Known)
        {
            string dist = p != null ? $", {Vector3.Distance(p.transform.position, v.Pos):0} m away" : "";
            c.Print($"{i++}. {v.Name} at {Fmt(v.Pos)} ({VillageRules.ColorName(v.Color1)}/{VillageRules.ColorName(v.Color2)}{dist})");
        }
        // The hint prints only once the server list has arrived and is empty.
        if (VillageNet.HaveList && VillageNet.Known.Count == 0)
            c.Print("No villages yet: build a Village Banner (hammer, Misc tab, needs a workbench).");
        c.Print($"Loaded banners here: {VillageBanner.All.Count}.");
    }

    private static VillageInfo Pick(string what)
    {
        var list = VillageNet.Known;
        // A whole number is a 1-based list position, so "2" is the second village and "0" or one
        // past the end is null; an all-digit name is therefore read as a number.
        if (int.TryParse(what, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
            return n >= 1 && n <= list.Count ? list[n - 1] : null;
        // Otherwise the first village whose name contains the text, ignoring case.
        return list.FirstOrDefault(v => v.Name.ToLowerInvariant().Contains(what.ToLowerInvariant()));
    }

    // What a villager is carrying: count and prefab per stack, with condition for gear.
    private static string PackItems(VillagerBody b)
    {
        var inv = b.Pack != null ? b.Pack.GetInventory() : null;
        // No pack and an empty pack both print "empty".
        if (inv == null || inv.GetAllItems().Count == 0) return "empty";
        // Gear that uses durability shows current and maximum, for example "1 AxeBronze (87/200)".
        return string.Join(", ", inv.GetAllItems().Select(i => i.m_stack + " "
            + Jobs.Stations.PrefabOf(i) + (i.m_shared.m_useDurability
                ? $" ({i.m_durability:0}/{i.GetMaxDurability():0})" : "")));
    }

    private static string Fmt(Vector3 v) => $"({v.x:0.0}, {v.y:0.0}, {v.z:0.0})";

    private static System.Collections.IEnumerator SigLater(List<string> first)
    {
        // Real time, so the wait holds even when game time is paused or scaled.
        yield return new WaitForSecondsRealtime(2f);
        Gui.Book.SigParts = new List<string>();
        // If the Book closed meanwhile, Instance is null, nothing is collected and the second list
        // stays empty.
        Gui.Book.Instance?.SignatureNow();
        var second = Gui.Book.SigParts;
        Gui.Book.SigParts = null;
        // Parts are compared by position up to the longer list; a missing part shows as "-", so an
        // added or dropped part is logged too.
        for (int i = 0; i < Mathf.Max(first.Count, second.Count); i++)
        {
            string a = i < first.Count ? first[i] : "-", b = i < second.Count ? second[i] : "-";
            if (a != b) VillagePlugin.Log.LogInfo($"[sig] part {i}: {a} -> {b}");
        }
        VillagePlugin.Log.LogInfo($"[sig] {first.Count} / {second.Count} parts compared.");
    }
}
