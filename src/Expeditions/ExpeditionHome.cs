using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;

namespace MELVINEX.Village.Expeditions;

using Expeditions = MELVINEX.Village.Core.Expeditions;

/// Expeditions, kept on the village ZDO. The board picks a biome and a team, the village's
/// owner checks the request and sends them off, and the trips and what they bring back
/// stay on the ZDO until they are resolved and collected.
internal static class ExpeditionHome
{
    public const string KeyTrips = "txcv_trips";
    public const string KeyDeliveries = "txcv_deliveries";
    public const string KeyReports = "txcv_reports";
    public const string RpcStart = "TXCV_Expedition";
    public const string RpcDelivered = "TXCV_Delivered";

    const char ReportSep = '\x1e';
    const int KeepReports = 20;

    static readonly System.Random Rng = new();

    public static void Register(ZNetView nview, VillageBanner b)
    {
        nview.Register<ZPackage>(RpcStart, (_, pkg) => { if (nview.IsOwner()) Start(b, pkg); });
        nview.Register<string>(RpcDelivered, (_, id) => { if (nview.IsOwner()) RemoveDelivery(b, id); });
    }

    // ---------- reading the ZDO ----------

    public static List<Expedition> Trips(VillageBanner b) =>
        ExpeditionCodec.Decode(b.Zdo?.GetString(KeyTrips, "") ?? "");

    static void SaveTrips(VillageBanner b, List<Expedition> list) =>
        b.Zdo.Set(KeyTrips, ExpeditionCodec.Encode(list));

    public static List<Delivery> Deliveries(VillageBanner b) =>
        DeliveryCodec.Decode(b.Zdo?.GetString(KeyDeliveries, "") ?? "");

    static void SaveDeliveries(VillageBanner b, List<Delivery> list) =>
        b.Zdo.Set(KeyDeliveries, DeliveryCodec.Encode(list));

    public static List<string> Reports(VillageBanner b)
    {
        var s = b.Zdo?.GetString(KeyReports, "") ?? "";
        return s.Length == 0 ? [] : [.. s.Split(ReportSep)];
    }

    static void AddReport(VillageBanner b, string report)
    {
        var list = Reports(b);
        list.Insert(0, report);
        while (list.Count > KeepReports)
            list.RemoveAt(list.Count - 1);
        b.Zdo.Set(KeyReports, string.Join(ReportSep.ToString(), list.ToArray()));
    }

    // ---------- questions the board asks ----------

    public static bool Unlocked(ExpeditionBiome biome) =>
        biome != null && (string.IsNullOrEmpty(biome.RequiredKey)
            || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(biome.RequiredKey));

    /// Who stands between here and it, for the warnings the board puts under a locked biome.
    public static string BossFor(ExpeditionBiome biome) => biome?.RequiredKey switch
    {
        "defeated_eikthyr" => "Eikthyr",
        "defeated_gdking" => "the Elder",
        "defeated_bonemass" => "Bonemass",
        "defeated_dragon" => "Moder",
        "defeated_goblinking" => "Yagluth",
        "defeated_queen" => "the Queen",
        _ => ""
    };

    // ---------- the departure ----------

    public static void RequestStart(VillageBanner b, string board, string biome,
        ExpeditionLength length, List<string> members)
    {
        var pkg = new ZPackage();
        pkg.Write(2);
        pkg.Write(board);
        pkg.Write(biome);
        pkg.Write((int)length);
        pkg.Write(string.Join(",", members.ToArray()));
        b.InvokeBannerRpc(RpcStart, pkg);
    }

    public static void ReportDelivered(VillageBanner b, string id) =>
        b.InvokeBannerRpc(RpcDelivered, id);

    static void Start(VillageBanner b, ZPackage pkg)
    {
        // Read the whole request before judging it: a garbled one gets an answer like any
        // other refusal.
        string board = "", biome = "";
        var length = ExpeditionLength.Normal;
        var names = new List<string>();
        string problem = null;
        try
        {
            var protocol = pkg.ReadInt();
            board = pkg.ReadString();
            biome = pkg.ReadString();
            // The length is clamped to 0..2, so an out-of-range value from the wire becomes the
            // nearest valid length instead of an unknown enum value.
            length = (ExpeditionLength)Mathf.Clamp(pkg.ReadInt(), 0, 2);
            // Empty entries and duplicate ids are dropped, so "a,,a" yields a team of one, and
            // Members holds each id only once.
            names = [.. pkg.ReadString().Split(',').Where(x => x.Length > 0).Distinct()];
            // The fields are still read when the protocol is old, so the refusal notice goes out
            // the same way as every other refusal.
            if (protocol < 2) problem = "the planner is out of date (update the mod)";
        }
        catch (Exception ex)
        {
            VillagePlugin.Log.LogWarning("Bad expedition request: " + ex.Message);
            problem = "the request was garbled";
        }

        var people = VillageHome.LoadWork(b);
        VillageHome.SyncPacks(b, people);
        // An id with no matching villager stays in the list as null, which the "not at home" check
        // below refuses.
        var team = names.Select(id => people.FirstOrDefault(v => v.Id == id)).ToList();

        var target = Expeditions.Biome(biome);
        if (problem == null && target == null) problem = "nobody knows the way there";
        else if (problem == null && !Unlocked(target))
            problem = "the " + target.Name + " is too dangerous until " + BossFor(target) + " is defeated";
        // The checks run in a fixed order and only the first problem found is reported; target is
        // known to be non-null here because the checks above would have set a problem otherwise.
        if (problem == null && (team.Count == 0 || team.Count > (target.Sea ? Expeditions.MaxBoatTeam : Expeditions.MaxTeam)))
            problem = $"a team needs 1 to {(target.Sea ? Expeditions.MaxBoatTeam : Expeditions.MaxTeam)} villagers";
        if (problem == null && team.Any(v => v == null || v.State != VillagerState.Home || v.Following != 0))
            problem = "someone in the team is not at home";
        if (problem == null && team.Any(v => FamilyRules.IsPregnant(v)
            || FamilyRules.IsChild(v, VillageHome.Now, VillageHome.DayLength)))
            problem = "children and pregnant women stay home";

        // Sea: the party sails on a boat moored in the village, and it must be able to
        // carry them. No boat, no expedition.
        Ship ship = null;
        if (problem == null && target.Sea)
        {
            var moored = ExpeditionGear.Boats(b);
            // Boats are ordered smallest first among those that can carry the team, so the party
            // takes the smallest boat that fits, leaving bigger ones moored.
            var capable = moored.Where(kv => kv.Value >= team.Count).OrderBy(kv => kv.Value).ToList();
            if (moored.Count == 0)
                problem = "the " + target.Name + " needs a boat moored at the village";
            else if (capable.Count == 0)
                problem = "the biggest boat here takes only " + moored[0].Value;
            else ship = capable[0].Key;
        }

        if (problem != null)
        {
            VillageNet.Notice("The expedition could not leave. "
                + char.ToUpperInvariant(problem[0]) + problem.Substring(1) + ".", b.Position);
            return;
        }

        var now = VillageHome.Now;
        var t = new Expedition
        {
            Id = NewId(),
            Biome = target.Key,
            Length = length,
            Members = names,
            StartedAt = now,
            Until = now + Expeditions.DurationSeconds(length, VillageHome.DayLength, team),
            Seed = Rng.Next(int.MinValue, int.MaxValue),
            Board = board
        };

        // Each one's gear and belly are fixed now. Eating comes out of the pack at once.
        var need = Expeditions.FoodNeeded(1, length);
        float g = 0, f = 0;
        foreach (var v in team)
        {
            var pack = VillagerPack.Load(v.Pack);
            var s = VillagerPack.StatsOf(v.Pack);
            var eaten = VillagerPack.Eat(pack, need);
            v.Pack = VillagerPack.Save(pack);
            // A member who ate 3 of a need of 4 gets 0.75; when nothing is needed, everyone counts
            // as fully fed.
            var food = need == 0 ? 1f : (float)eaten / need;
            var gear = s.Tier + SkillRules.ExpeditionTierBonus(SkillRules.CombatLevel(SkillRules.Decode(v.Skills)));
            t.MemberGear[v.Id] = gear;
            t.MemberFood[v.Id] = food;
            g += gear;
            f += food;
        }
        // team.Count is at least 1 here, since the size check refused an empty team.
        t.GearTier = g / team.Count;
        t.FoodRatio = f / team.Count;

        // The boat, once the party has been fed: its name for the notice, and its gear
        // held until it is back.
        var boatName = "";
        // The boat is taken only after every check has passed, so a refused request never takes a
        // boat off its mooring.
        if (ship != null)
        {
            boatName = ExpeditionGear.BoatName(ship);
            t.Boat = ExpeditionGear.TakeBoat(ship);
        }

        foreach (var v in team)
        {
            v.State = VillagerState.Away;
            v.StateUntil = t.Until;
        }
        // The people are saved before the trip is added; both writes go to the same ZDO within
        // this one owner-side call.
        VillageHome.Save(b, people);

        var trips = Trips(b);
        trips.Add(t);
        SaveTrips(b, trips);

        var teamNames = Expeditions.JoinNames(team.Select(v => v.Name).ToList());
        var days = (t.Until - now) / VillageHome.DayLength;
        VillagePlugin.Debug($"{b.VillageName}: expedition {t.Id} to {target.Name} ({length}), " +
            $"team {teamNames}, gear {t.GearTier:0.0}, food {t.FoodRatio:P0}, back at {t.Until:0}.");
        VillageNet.Notice($"{teamNames} set off for the {target.Name}"
            + (boatName.Length > 0 ? " in the " + boatName : "")
            + ". Back in " + Expeditions.AboutDays(days) + ".", b.Position);
        VillageSaga.Add(b, "expedition", $"{teamNames} set off for the {target.Name}"
            + (boatName.Length > 0 ? " in the " + boatName : "") + ".");
    }

    // ---------- coming back ----------

    /// Resolve any that are due.
    public static bool Tick(VillageBanner b)
    {
        var trips = Trips(b);
        var now = VillageHome.Now;
        // Comparing with >= means a trip with Until set to 0 by ReturnAllNow is due on the next
        // tick.
        var due = trips.Where(t => now >= t.Until).ToList();
        if (due.Count == 0) return false;

        var people = VillageHome.LoadWork(b);
        var permadeath = VillageConfig.Permadeath.Value;
        int newcomers = 0;

        foreach (var t in due)
        {
            // Only those still away.
            var team = t.Members.Select(id => people.FirstOrDefault(v => v.Id == id))
                .Where(v => v != null && v.State == VillagerState.Away).ToList();
            // A biome key that is no longer known falls back to the first biome, so the trip still
            // resolves.
            var biome = Expeditions.Biome(t.Biome) ?? Expeditions.Biomes[0];
            // What each one carries is read as the trip resolves.
            var kits = team.ToDictionary(v => v.Id, v => ExpeditionGear.KitOf(VillagerPack.Load(v.Pack)));
            var r = Expeditions.Resolve(t, team, permadeath, ItemName,
                (v, en) => ExpeditionGear.CanGather(kits[v.Id], en),
                v => ExpeditionGear.BaitFor(kits[v.Id], biome),
                (v, tool) => SkillFor(v, tool),
                v => HuntSkill(v));

            // Practice and the bait eaten; the kit wears.
            foreach (var v in team)
            {
                if (r.SkillGains.TryGetValue(v.Id, out var gains))
                {
                    var skills = SkillRules.Decode(v.Skills);
                    var better = new List<string>();
                    foreach (var kv in gains)
                    {
                        var was = SkillRules.Level(skills, kv.Key);
                        // Only raises that actually changed the level are reported; the skills are
                        // encoded back either way.
                        if (SkillRules.Raise(skills, kv.Key, kv.Value))
                        {
                            var after = SkillRules.Level(skills, kv.Key);
                            better.Add($"{SkillLabel(kv.Key)} {was:0} -> {after:0}");
                            VillagePlugin.Log.LogInfo($"[skill] {v.Name}: {kv.Key} {after:0} (expedition).");
                        }
                    }
                    v.Skills = SkillRules.Encode(skills);
                    if (better.Count > 0) r.Report.Add(v.Name + " got better at "
                        + string.Join(", ", better.ToArray()) + ".");
                }
                if (r.BaitUsed.TryGetValue(v.Id, out var used) && !string.IsNullOrEmpty(v.Pack))
                {
                    var inv = VillagerPack.Load(v.Pack);
                    ExpeditionGear.UseBait(inv, biome, used);
                    v.Pack = VillagerPack.Save(inv);
                }
                if (!string.IsNullOrEmpty(v.Pack))
                {
                    var inv = VillagerPack.Load(v.Pack);
                    // Wear comes before the extra damage for the fallen, and both come before a
                    // dead villager's pack is handed back as a delivery, so the delivery holds the
                    // worn items.
                    VillagerPack.Wear(inv, r.Outcome, Rng);
                    if (r.Fallen.Contains(v.Id))
                    {
                        var spoiled = VillagerPack.DamageOne(inv, Rng);
                        if (spoiled != null) r.Report.Add(v.Name + "'s "
                            + (Localization.instance != null
                                ? Localization.instance.Localize(spoiled.m_shared.m_name)
                                : spoiled.m_shared.m_name)
                            + " was badly damaged.");
                    }
                    v.Pack = VillagerPack.Save(inv);
                }

                if (r.Fallen.Contains(v.Id))
                {
                    if (permadeath)
                    {
                        v.State = VillagerState.Dead;
                        v.BedId = "";
                        // Their pack comes back to the board as a delivery.
                        if (!string.IsNullOrEmpty(v.Pack))
                        {
                            AddDelivery(b, new Delivery
                            {
                                Id = NewId(), Board = t.Board, Kit = v.Pack
                            });
                            v.Pack = "";
                        }
                    }
                    else
                    {
                        v.State = VillagerState.Injured;
                        // A fallen villager who survives because permadeath is off stays injured
                        // twice as long as an ordinary injury.
                        v.StateUntil = now + 2 * VillagerGen.InjuryDays(v, Rng.NextDouble())
                            * VillageConfig.InjuryDaysMultiplier.Value * VillageHome.DayLength;
                    }
                }
                else if (r.Injured.Contains(v.Id))
                {
                    v.State = VillagerState.Injured;
                    v.StateUntil = now + VillagerGen.InjuryDays(v, Rng.NextDouble())
                        * VillageConfig.InjuryDaysMultiplier.Value * VillageHome.DayLength;
                }
                else v.State = VillagerState.Home;

                // Those who ate on the way come home fed.
                if (t.FoodOf(v.Id) > 0.01f) v.LastMeal = Math.Max(v.LastMeal, now);
                v.BodyId = "";
            }

            // The boat comes home with the party (or what is left of it): its parked spot
            // again, knocked about a little where the sea took them.
            if (!string.IsNullOrEmpty(t.Boat))
            {
                var placed = ExpeditionGear.PutBack(t.Boat, r.Outcome);
                if (placed != null) r.Report.Add("The " + placed + " is back at its mooring"
                    + (r.Outcome is ExpeditionOutcome.Poor or ExpeditionOutcome.Disaster ? ", knocked about" : "") + ".");
            }

            // The kit comes home worn, together with the loot.
            var kitBack = WearKit(t.Kit, r.Outcome, Rng);
            // A delivery is added for every resolved trip, even one with no loot and no kit.
            AddDelivery(b, new Delivery { Id = NewId(), Board = t.Board, Items = r.Loot, Kit = kitBack });

            // The day number starts at 1, so for example now = 2.5 day lengths gives "Day 3".
            var day = (int)(now / VillageHome.DayLength) + 1;
            var diary = "Day " + day + ". ";
            // The structured part the screen animates: biome, length, outcome, names,
            // total items, loot. Then the plain report.
            var meta = $"§{biome.Key};{(int)t.Length};{(int)r.Outcome};"
                + $"{string.Join(",", team.Select(v => v.Name).ToArray())};"
                + $"{r.Loot.Sum(kv => kv.Value)};"
                + $"{string.Join(",", r.Loot.Select(kv => kv.Key + ":" + kv.Value).ToArray())}§";
            AddReport(b, meta + diary + string.Join("\n", r.Report.ToArray()));
            // The code uses r.Report[0] as the headline, so Resolve is relied on to always give at
            // least one line.
            VillageNet.NoticeImportant(r.Report[0], b.Position);
            VillageSaga.Add(b, "expedition", r.Report[0]);
            foreach (var line in r.Report.Skip(1)) VillagePlugin.Log.LogInfo("[notice] " + line);
            VillagePlugin.Debug($"{b.VillageName}: expedition {t.Id} back: {r.Outcome}, {r.Loot.Sum(kv => kv.Value)} items, " +
                $"injured {r.Injured.Count}, fallen {r.Fallen.Count}, survivor {r.Survivor}.");

            if (r.Survivor) newcomers++;
            // Only trips that are due are removed; the list is saved once after all of them are
            // handled.
            trips.Remove(t);
        }

        VillageHome.Save(b, people);
        SaveTrips(b, trips);

        // A wanderer can only join into a free bed; the rest move on.
        for (int i = 0; i < newcomers; i++)
            if (VillageHome.AddVillager(b, "expedition") == null)
                VillageNet.Notice("The wanderer they met found no free villager bed and moved on.", b.Position);
        return true;
    }

    /// A report split back into what can be asked of it.
    public class ReportView
    {
        public ExpeditionLength Length = ExpeditionLength.Normal;
        public ExpeditionOutcome Outcome = ExpeditionOutcome.Good;
        public string Biome = "";
        public string Names = "";
        public int Items;
        public List<KeyValuePair<string, int>> Loot = new();
        /// "Day 5", split off the text.
        public string Day = "";
        public string Text = "";
        public bool HasMeta;
    }

    /// Splits a report into its header, its day and its text.
    public static ReportView Parse(string report)
    {
        var p = new ReportView { Text = report ?? "" };
        var text = p.Text;
        if (text.StartsWith("§"))
        {
            // The search starts at 1, so the opening § is not taken as the closing one.
            var end = text.IndexOf('§', 1);
            if (end > 0)
            {
                // biome;length;outcome;names;total;prefab:n,prefab:n
                var head = text.Substring(1, end - 1).Split(';');
                // Fewer than five fields leaves HasMeta false, yet the header is still cut from
                // the text below.
                if (head.Length >= 5)
                {
                    p.Biome = head[0];
                    int.TryParse(head[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var len);
                    // Numbers that fail to parse become 0 and are cast without a range check.
                    p.Length = (ExpeditionLength)len;
                    int.TryParse(head[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var res);
                    p.Outcome = (ExpeditionOutcome)res;
                    p.Names = head[3].Replace(",", ", ");
                    int.TryParse(head[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out p.Items);
                    if (head.Length >= 6)
                        foreach (var kv in head[5].Split(','))
                        {
                            // LastIndexOf is used so a prefab name that contains ':' is still
                            // split at the count.
                            var i = kv.LastIndexOf(':');
                            if (i > 0 && int.TryParse(kv.Substring(i + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                                p.Loot.Add(new KeyValuePair<string, int>(kv.Substring(0, i), n));
                        }
                    p.HasMeta = true;
                }
                text = text.Substring(end + 1);
            }
        }

        if (text.StartsWith("Day "))
        {
            int i = 4;
            while (i < text.Length && char.IsDigit(text[i])) i++;
            // "Day 12. " and "Day 12: " both count; without digits, or without the space after the
            // mark, the prefix stays in the text.
            if (i > 4 && i + 1 < text.Length && (text[i] == '.' || text[i] == ':') && text[i + 1] == ' ')
            {
                p.Day = text.Substring(0, i);
                text = text.Substring(i + 2);
            }
        }
        p.Text = text;
        return p;
    }

    // ---------- the preview ----------

    public class Forecast
    {
        public double Success;

        /// The party's average gear.
        public float TeamGear;
        public double Hurt;
        public List<LootRange> Loot = [];
    }

    public class LootRange
    {
        public string Prefab, Name;

        /// How it is gathered, for the preview's plain line: "hunting", "mining".
        public string Source;
        public int Low, High;
        public double Chance;
    }

    /// Many resolutions of the same trip with different seeds, so the preview's numbers
    /// are what the expedition will probably do rather than one toss of the dice. Each
    /// thing is listed on its own with how often it showed up and how much of it.
    public static Forecast Predict(ExpeditionBiome biome, ExpeditionLength length,
        List<VillagerRecord> team, int runs = 300)
    {
        var f = new Forecast();
        // An empty team or an unknown biome gives a forecast of all zeros.
        if (team == null || team.Count == 0 || biome == null) return f;

        // The party's food comes from their packs, the gear from the packs and their
        // fighting skill.
        var need = Expeditions.FoodNeeded(1, length);
        var t = new Expedition { Biome = biome.Key, Length = length, Members = team.Select(v => v.Id).ToList() };
        float g = 0, fd = 0;
        foreach (var v in team)
        {
            var s = VillagerPack.StatsOf(v.Pack);
            // Unlike the departure, nothing is eaten here; the ratio is worked from what the packs
            // hold and capped at 1.
            var food = need == 0 ? 1f : Mathf.Clamp01((float)s.Food / need);
            var gear = s.Tier + SkillRules.ExpeditionTierBonus(SkillRules.CombatLevel(SkillRules.Decode(v.Skills)));
            t.MemberGear[v.Id] = gear;
            t.MemberFood[v.Id] = food;
            g += gear;
            fd += food;
        }
        t.GearTier = g / team.Count;
        t.FoodRatio = fd / team.Count;
        f.TeamGear = t.GearTier;

        var kits = team.ToDictionary(v => v.Id, v => ExpeditionGear.KitOf(VillagerPack.Load(v.Pack)));

        // The resolutions run on copies of the team.
        var sim = team.Select(v => new VillagerRecord
        {
            Id = v.Id, Name = v.Name, Traits = v.Traits, Strength = v.Strength,
            Role = v.Role, Skills = v.Skills, Pack = v.Pack, MaxHealth = v.MaxHealth
        }).ToList();
        var loot = new Dictionary<string, List<int>>();
        var toolOf = new Dictionary<string, GatherTool>();
        // When a prefab is listed more than once, the first entry's tool is the one used for its
        // label.
        foreach (var e in biome.Loot.Concat(biome.Rare))
            if (!toolOf.ContainsKey(e.Prefab)) toolOf[e.Prefab] = e.Tool;

        int good = 0, hurt = 0;
        // Gathering skill changes what the board promises, so the preview reads the
        // team's real skills (their packs' weapons for hunting), worked out once.
        var hunt = team.ToDictionary(v => v.Id, v => HuntSkill(v));
        var skillLv = new Dictionary<string, float>();
        foreach (var v in team)
        {
            var skills = SkillRules.Decode(v.Skills);
            foreach (GatherTool tool in Enum.GetValues(typeof(GatherTool)))
            {
                var skill = tool == GatherTool.Hunt
                    ? hunt[v.Id] : Expeditions.SkillOf(tool);
                skillLv[v.Id + "|" + (int)tool] = skill == null ? 0 : SkillRules.Level(skills, skill);
            }
        }
        // Bait is worked out once.
        var bait = team.ToDictionary(v => v.Id, v => ExpeditionGear.BaitFor(kits[v.Id], biome));
        for (int i = 0; i < runs; i++)
        {
            // Each run gets its own fixed seed, so the same team always gets the same preview.
            t.Seed = 7919 * (i + 1);
            // No item namer is passed and permadeath is off, so the runs tell hurt from fine but
            // never show deaths as final.
            var r = Expeditions.Resolve(t, sim, false, null,
                (v, en) => ExpeditionGear.CanGather(kits[v.Id], en),
                v => bait[v.Id],
                (v, tool) => skillLv.TryGetValue(v.Id + "|" + (int)tool, out var lv) ? lv : 0,
                v => hunt[v.Id]);
            if (r.Outcome is ExpeditionOutcome.Great or ExpeditionOutcome.Good) good++;
            // A run counts as hurt when anyone is hurt or falls, so Hurt is the share of runs in
            // which somebody was hurt, not a count of people.
            if (r.Injured.Count + r.Fallen.Count > 0) hurt++;
            var got = new Dictionary<string, int>();
            // Loot is summed per prefab within one run, so each run adds at most one entry to a
            // prefab's list.
            foreach (var kv in r.Loot) got[kv.Key] = got.TryGetValue(kv.Key, out var n) ? n + kv.Value : kv.Value;
            foreach (var kv in got)
            {
                if (!loot.TryGetValue(kv.Key, out var list)) loot[kv.Key] = list = new List<int>();
                list.Add(kv.Value);
            }
        }
        f.Success = (double)good / runs;
        f.Hurt = (double)hurt / runs;

        // Anything brought back in at least 15% of the runs, as a range from the lower to
        // the upper tenth of what came back.
        foreach (var kv in loot)
        {
            // Chance is the share of runs that brought the item; for example 60 of 300 gives 0.2,
            // which is kept.
            var chance = (double)kv.Value.Count / runs;
            if (chance < 0.15) continue;
            var s = kv.Value.OrderBy(x => x).ToList();
            // For 40 results, low is s[4] and high is s[36]; Min keeps the top index inside the
            // list.
            var low = s[(int)(s.Count * 0.1)];
            var high = s[Math.Min(s.Count - 1, (int)(s.Count * 0.9))];
            toolOf.TryGetValue(kv.Key, out var how);
            f.Loot.Add(new LootRange { Prefab = kv.Key, Name = ItemName(kv.Key),
                Source = how switch { GatherTool.Hunt => "hunting", GatherTool.Rod => "fishing",
                    GatherTool.Axe => "felling", GatherTool.Pickaxe => "mining", _ => "picking" },
                Low = low, High = high, Chance = chance });
        }
        // The list is sorted by chance times the sum of the range ends, roughly its expected
        // yield, so the common and plentiful items come first.
        f.Loot = [.. f.Loot.OrderByDescending(l => l.Chance * (l.Low + l.High))];
        return f;
    }

    // ---------- skills and gear ----------

    /// Which skill a member's hunting counts: the weapon in their pack that does the most
    /// damage, or their hands.
    static string HuntSkill(VillagerRecord v)
    {
        var inv = VillagerPack.Load(v.Pack);
        // If the pack cannot be loaded, inv is null and hunting counts as Unarmed.
        var weapon = inv?.GetAllItems()
            .Where(i => VillagerPack.WeaponTypes.Contains(i.m_shared.m_itemType)
                && i.m_shared.m_skillType != Skills.SkillType.None)
            .OrderByDescending(VillagerPack.CombatDamage)
            .FirstOrDefault();
        return weapon?.m_shared.m_skillType.ToString() ?? "Unarmed";
    }

    /// The word a skill is shown by in the reports.
    static string SkillLabel(string skill) => skill switch
    {
        "Pickaxes" => "mining",
        "WoodCutting" => "woodcutting",
        _ => skill.ToLowerInvariant()
    };

    /// The skill behind the finding, per kind (hunting counts the tool in hand).
    static float SkillFor(VillagerRecord v, GatherTool tool)
    {
        var skills = SkillRules.Decode(v.Skills);
        if (tool == GatherTool.Hunt) return SkillRules.Level(skills, HuntSkill(v));
        var skill = Expeditions.SkillOf(tool);
        return skill == null ? 0 : SkillRules.Level(skills, skill);
    }

    // ---------- the kit and the deliveries ----------

    /// The kit comes home worn; after a disaster, some of it is lost and the rest worn badly.
    static string WearKit(string kit, ExpeditionOutcome outcome, System.Random rng)
    {
        if (string.IsNullOrEmpty(kit)) return "";
        try
        {
            // The kit is loaded into a fresh 8x8 inventory; if loading fails, the kit is returned
            // unchanged rather than lost.
            var inv = new Inventory("kit", null, 8, 8);
            inv.Load(new ZPackage(kit));
            foreach (var item in inv.GetAllItems().ToList())
            {
                if (outcome == ExpeditionOutcome.Disaster && rng.NextDouble() < 0.5) { inv.RemoveItem(item); continue; }
                if (!item.m_shared.m_useDurability) continue;
                var fraction = outcome == ExpeditionOutcome.Disaster ? 0.4 : 0.1 + rng.NextDouble() * 0.15;
                // Durability never goes below 1, so wear alone never breaks an item; a disaster
                // takes off 40% of its maximum.
                item.m_durability = Mathf.Max(1f, item.m_durability - (float)(item.GetMaxDurability() * fraction));
            }
            var pkg = new ZPackage();
            inv.Save(pkg);
            return pkg.GetBase64();
        }
        catch (Exception ex)
        {
            VillagePlugin.Log.LogWarning("Couldn't read an expedition kit: " + ex.Message);
            return kit;
        }
    }

    static void AddDelivery(VillageBanner b, Delivery d)
    {
        var list = Deliveries(b);
        list.Add(d);
        SaveDeliveries(b, list);
    }

    static void RemoveDelivery(VillageBanner b, string id)
    {
        // Only when it is still there, so a retried RPC cannot write the same list twice.
        var list = Deliveries(b);
        if (list.RemoveAll(d => d.Id == id) > 0) SaveDeliveries(b, list);
    }

    /// End every expedition now, home with whatever they hold (the player's decision).
    public static int ReturnAllNow(VillageBanner b)
    {
        var trips = Trips(b);
        // Only the times are zeroed; the trips resolve on the next Tick, with whatever loot
        // Resolve gives them.
        foreach (var t in trips) t.Until = 0;
        SaveTrips(b, trips);
        var people = VillageHome.LoadWork(b);
        foreach (var v in people.Where(x => x.State == VillagerState.Away)) v.StateUntil = 0;
        VillageHome.Save(b, people);
        return trips.Count;
    }

    /// Item prefab to its localized name.
    public static string ItemName(string prefab)
    {
        var go = ObjectDB.instance?.GetItemPrefab(prefab);
        var item = go != null ? go.GetComponent<ItemDrop>() : null;
        return item == null || Localization.instance == null
            ? prefab : Localization.instance.Localize(item.m_itemData.m_shared.m_name);
    }

    /// <summary>
    /// The id is the first 10 hex digits of a new Guid.
    /// </summary>
    static string NewId() => Guid.NewGuid().ToString("N").Substring(0, 10);
}
