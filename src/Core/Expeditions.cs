using System;
using System.Collections.Generic;
using System.Globalization;

namespace MELVINEX.Village.Core
{
    // A run the villagers make on their own. They come back and say what
    // they found -- and it is a roll, so a run is still worth sending your
    // best people on. Pure rules, nothing here knows about Valheim.
    public static class Expeditions
    {
        public static readonly ExpeditionBiome[] Biomes = new ExpeditionBiome[]
        {
            new ExpeditionBiome { Key = "meadows", Name = "Meadows", Danger = 1, RequiredKey = "",
                Loot = new[] { E("Wood",4,8,30,GatherTool.Axe), E("Stone",3,6,20), E("Flint",2,4,15),
                               E("Raspberry",3,6,10), E("Mushroom",2,4,8), E("LeatherScraps",2,4,10,GatherTool.Hunt),
                               E("DeerHide",1,2,10,GatherTool.Hunt), E("Feathers",2,5,8,GatherTool.Hunt), E("Resin",2,4,8),
                               E("Fish1",1,3,10,GatherTool.Rod), E("RawMeat",1,3,12,GatherTool.Hunt),
                               E("DeerMeat",1,3,10,GatherTool.Hunt), E("NeckTail",1,3,8,GatherTool.Hunt) },
                Rare = new[] { E("Honey",2,4,3), E("QueenBee",1,1,1) } },
            new ExpeditionBiome { Key = "blackforest", Name = "Black Forest", Danger = 2,
                                  RequiredKey = "defeated_eikthyr",
                Loot = new[] { E("RoundLog",3,6,18,GatherTool.Axe), E("CopperOre",2,5,15,GatherTool.Pickaxe),
                               E("TinOre",2,5,12,GatherTool.Pickaxe), E("Blueberries",3,6,10), E("Thistle",2,4,6),
                               E("CarrotSeeds",2,4,6), E("BoneFragments",2,5,8,GatherTool.Hunt),
                               E("TrollHide",1,2,5,GatherTool.Hunt), E("Coins",5,20,10,GatherTool.Hunt),
                               E("GreydwarfEye",2,5,8,GatherTool.Hunt), E("Fish5",1,2,8,GatherTool.Rod),
                               E("DeerMeat",1,3,8,GatherTool.Hunt), E("RawMeat",1,2,6,GatherTool.Hunt) },
                Rare = new[] { E("SurtlingCore",1,2,3), E("AmberPearl",1,1,2), E("Ruby",1,1,1) } },
            new ExpeditionBiome { Key = "swamp", Name = "Swamp", Danger = 3,
                                  RequiredKey = "defeated_gdking",
                Loot = new[] { E("IronScrap",2,5,18,GatherTool.Pickaxe), E("ElderBark",3,6,12,GatherTool.Axe),
                               E("Guck",1,3,6), E("Bloodbag",1,3,8,GatherTool.Hunt), E("Entrails",2,4,8,GatherTool.Hunt),
                               E("Ooze",2,4,8,GatherTool.Hunt), E("TurnipSeeds",2,4,6),
                               E("WitheredBone",1,2,4,GatherTool.Hunt), E("Coins",10,30,10,GatherTool.Hunt) },
                Rare = new[] { E("Ruby",1,2,2), E("Chain",1,2,2,GatherTool.Hunt), E("SurtlingCore",2,3,2) } },
            new ExpeditionBiome { Key = "mountain", Name = "Mountain", Danger = 4,
                                  RequiredKey = "defeated_bonemass",
                Loot = new[] { E("SilverOre",2,4,15,GatherTool.Pickaxe), E("WolfPelt",1,3,10,GatherTool.Hunt),
                               E("WolfFang",1,3,8,GatherTool.Hunt), E("Obsidian",3,6,10,GatherTool.Pickaxe),
                               E("Crystal",1,3,8,GatherTool.Pickaxe), E("FreezeGland",1,3,8,GatherTool.Hunt),
                               E("WolfMeat",1,3,10,GatherTool.Hunt), E("OnionSeeds",2,4,6), E("Coins",15,40,10,GatherTool.Hunt),
                               E("Fish4_cave",1,2,6,GatherTool.Rod) },
                Rare = new[] { E("SilverNecklace",1,1,2,GatherTool.Hunt), E("TrophyFenring",1,1,1,GatherTool.Hunt) } },
            new ExpeditionBiome { Key = "plains", Name = "Plains", Danger = 5,
                                  RequiredKey = "defeated_dragon",
                Loot = new[] { E("BlackMetalScrap",2,4,15,GatherTool.Hunt), E("Barley",3,6,10), E("Flax",3,6,10),
                               E("Needle",2,5,8,GatherTool.Hunt), E("LoxPelt",1,2,6,GatherTool.Hunt),
                               E("LoxMeat",1,3,10,GatherTool.Hunt), E("Tar",2,4,8), E("Cloudberry",3,6,8),
                               E("Coins",20,50,10,GatherTool.Hunt), E("Fish7",1,2,6,GatherTool.Rod) },
                Rare = new[] { E("GoblinTotem",1,1,2,GatherTool.Hunt), E("Ruby",2,2,2), E("AmberPearl",2,3,2) } },
            new ExpeditionBiome { Key = "mistlands", Name = "Mistlands", Danger = 6,
                                  RequiredKey = "defeated_goblinking",
                Loot = new[] { E("YggdrasilWood",3,6,12,GatherTool.Axe), E("Softtissue",2,4,8,GatherTool.Pickaxe),
                               E("Carapace",2,4,10,GatherTool.Hunt), E("Mandible",1,2,6,GatherTool.Hunt),
                               E("BlackMarble",3,6,10,GatherTool.Pickaxe), E("ScaleHide",1,2,6,GatherTool.Hunt),
                               E("HareMeat",1,3,8,GatherTool.Hunt), E("ChickenMeat",1,2,6,GatherTool.Hunt),
                               E("MushroomJotunPuffs",2,4,8), E("MushroomMagecap",2,4,6),
                               E("Coins",30,60,10,GatherTool.Hunt), E("Fish12",1,2,6,GatherTool.Rod) },
                Rare = new[] { E("BlackCore",1,1,2), E("DvergrKeyFragment",1,2,2) } },
            new ExpeditionBiome { Key = "ashlands", Name = "Ashlands", Danger = 7,
                                  RequiredKey = "defeated_queen",
                Loot = new[] { E("Blackwood",3,6,12,GatherTool.Axe), E("Grausten",3,6,12,GatherTool.Pickaxe),
                               E("FlametalOreNew",1,3,10,GatherTool.Pickaxe), E("CharredBone",2,4,8,GatherTool.Hunt),
                               E("AskHide",1,2,6,GatherTool.Hunt), E("AsksvinMeat",1,3,8,GatherTool.Hunt),
                               E("MushroomSmokePuff",2,4,6), E("Vineberry",2,4,6), E("Coins",40,80,10,GatherTool.Hunt),
                               E("Fish11",1,2,6,GatherTool.Rod) },
                Rare = new[] { E("MoltenCore",1,1,2), E("CelestialFeather",1,2,2) } },
            new ExpeditionBiome { Key = "ocean", Name = "Ocean", Danger = 4, RequiredKey = "", Sea = true,
                Loot = new[] { E("SerpentMeat",2,5,20,GatherTool.Hunt), E("SerpentScale",2,5,20,GatherTool.Hunt),
                               E("Chitin",3,8,20,GatherTool.Pickaxe), E("Fish3",1,3,10,GatherTool.Rod),
                               E("Fish6",1,3,10,GatherTool.Rod), E("Fish8",1,2,8,GatherTool.Rod) },
                Rare = new[] { E("TrophySerpent",1,1,2,GatherTool.Hunt) } },
        };

        private static LootEntry E(string p, int min, int max, int w, GatherTool tool = GatherTool.None)
        {
            return new LootEntry(p, min, max, w, tool);
        }

        public static ExpeditionBiome Biome(string key)
        {
            foreach (ExpeditionBiome b in Biomes)
                if (string.Equals(b.Key, key, StringComparison.OrdinalIgnoreCase)) return b;
            return null;
        }

        // Seats in a boat. The known boats have their own count; anything
        // else counts its seats plus one, from one up to six.
        public static int BoatSeats(string prefab, int seats)
        {
            switch (prefab)
            {
                case "Raft":              return 1;
                case "Karve":             return 2;
                case "VikingShip":        return 4;
                case "VikingShip_Ashlands": return 6;
            }
            // A seat count is clamped: -3 seats gives 1, 10 seats gives 6, 2 seats gives 3.
            return Math.Max(1, Math.Min(6, 1 + Math.Max(0, seats)));
        }
        public const int MaxTeam = 4;       // on foot
        public const int MaxBoatTeam = 6;   // on the biggest boat

        public static string ToolName(GatherTool t)
        {
            switch (t)
            {
                case GatherTool.Hunt:    return "hunting";
                case GatherTool.Rod:     return "rod and bait";
                case GatherTool.Axe:     return "axe";
                case GatherTool.Pickaxe: return "pickaxe";
            }
            return "anyone";
        }

        public static double Days(ExpeditionLength l)
        {
            switch (l) { case ExpeditionLength.Normal: return 1.0; case ExpeditionLength.Short: return 0.5; }
            return 2.0;
        }
        const GatherTool PickT = GatherTool.Pickaxe, Axe = GatherTool.Axe,
                         Rod = GatherTool.Rod, Hunt = GatherTool.Hunt;

        // A longer run risks more: half a day four fifths of a day's risk,
        // two days 1.6 times.
        private static double RiskFactor(ExpeditionLength l)
        {
            switch (l) { case ExpeditionLength.Normal: return 1.0; case ExpeditionLength.Short: return 0.8; }
            return 1.6;
        }
        // Rolls on the travel table a trip is worth: half a day two, a day
        // five, two days twelve.
        private static int LootRolls(ExpeditionLength l)
        {
            switch (l) { case ExpeditionLength.Normal: return 5; case ExpeditionLength.Short: return 2; }
            return 12;
        }

        // Rare finds that only come home from a great trip.
        public static readonly string[] GreatOnly =
            new[] { "BlackCore", "MoltenCore", "DvergrKeyFragment" };
        public static bool OnlyOnGreat(string prefab)
        {
            return Array.IndexOf(GreatOnly, prefab) >= 0;
        }

        // How a trip's length reads in the report.
        public static string TripText(ExpeditionLength l)
        {
            switch (l)
            {
                case ExpeditionLength.Normal: return "a day";
                case ExpeditionLength.Short:  return "half a day";
            }
            return "two days";
        }

        // About how long a trip is, to a tenth of a day.
        public static string AboutDays(double days)
        {
            // Rounding away from zero makes 0.45 read 0.5, not 0.4; "day" is singular only when
            // the rounded value is 1.
            double rounded = Math.Round(days * 10, MidpointRounding.AwayFromZero) / 10;
            return "about " + rounded.ToString("0.#", CultureInfo.InvariantCulture)
                   + (Math.Abs(rounded - 1) < 0.01 ? " day" : " days");
        }

        public static string LengthName(ExpeditionLength l)
        {
            switch (l) { case ExpeditionLength.Normal: return "normal (one day)"; case ExpeditionLength.Short: return "short (half a day)"; }
            return "long (two days)";
        }

        // Two meals a villager a day, rounded up.
        public static int FoodNeeded(int members, ExpeditionLength l)
        {
            // Example: 3 members on a short trip need ceil(3*0.5*2) = 3 meals; a long trip needs
            // 12.
            return (int)Math.Ceiling(members * Days(l) * 2);
        }

        // How long the team is away, in real seconds. A team that is all
        // Nimble -- and has anyone in it -- comes back a tenth sooner.
        public static double DurationSeconds(ExpeditionLength l, double dayLength,
                                             IList<VillagerRecord> team)
        {
            // Starts true only with a non-empty team, so an empty team is never counted as nimble.
            bool nimble = team.Count > 0;
            foreach (VillagerRecord v in team)
                if (!v.Traits.Contains("Nimble")) { nimble = false; break; }
            return Days(l) * dayLength * (nimble ? 0.9 : 1.0);
        }

        // What a team's gear is worth: the armour per member and the best
        // weapon's damage, each placed on its steps, averaged. 0 for a bare
        // team, up to 8.
        static readonly int[] ArmorSteps  = { 0, 6, 16, 28, 44, 62, 80, 96, 112 };
        static readonly int[] DamageSteps = { 0, 15, 25, 35, 55, 75, 95, 115, 135 };
        /// <summary>
        /// Linear between steps, capped at the last index. Armor 11 is 1 + (11-6)/(16-6) = 1.5;
        /// anything at or above 112 is 8.
        /// </summary>
        static float Step(float value, int[] steps)
        {
            for (int i = steps.Length - 1; i >= 0; i--)
                if (value >= steps[i])
                {
                    if (i == steps.Length - 1) return i;
                    return i + (value - steps[i]) / (steps[i + 1] - steps[i]);
                }
            return 0f;
        }
        public static float GearTier(float armorPerMember, float bestWeaponDamage)
        {
            // Negative inputs count as zero. Example: armor 11 (1.5) and damage 30 (2.5) average
            // to a gear tier of 2.
            return (Step(Math.Max(0f, armorPerMember), ArmorSteps)
                  + Step(Math.Max(0f, bestWeaponDamage), DamageSteps)) / 2f;
        }

        // A lone villager is a quarter more likely hurt; a pair is the
        // baseline; a trio a tenth less; a bigger team a fifth less.
        public static double TeamFactor(int teamSize)
        {
            // A team of 1 or less, including 0, gets 1.25; anything from 4 up gets 0.8.
            if (teamSize > 1) switch (teamSize)
            {
                case 3: return 0.9;
                case 2: return 1.0;
                default: return 0.8;
            }
            return 1.25;
        }
        // A soldier at least as well geared as the biome is dangerous covers
        // a twelfth of the chance of being hurt; one a tier below a
        // twenty-fourth; below that, nothing.
        public static double EscortShare(float soldierGear, int danger)
        {
            // Gear is compared with the danger itself: Plains danger 5 needs gear 5 for the full
            // share, 4 for half.
            if (soldierGear >= danger) return 1.0 / 12;
            if (soldierGear >= danger - 1) return 1.0 / 24;
            return 0;
        }
        public const double MaxEscortCover = 0.25;
        // The cover the other soldiers on the team give a villager, never
        // more than a quarter.
        public static double EscortCover(VillagerRecord villager, IList<VillagerRecord> team, int danger,
                                         Func<string, float> gear)
        {
            double sum = 0;
            foreach (VillagerRecord other in team)
                if (other != villager && other.Role == "soldier")
                    sum += EscortShare(gear(other.Id), danger);
            return Math.Min(MaxEscortCover, sum);
        }
        // Chance a member comes back hurt. The biome's danger raises it;
        // gear, strength, the Brave trait and being a soldier lower it. A
        // longer trip, a smaller team, short food and clumsiness raise it;
        // a bigger team, escorts and nimbleness lower it.
        public static double HurtChance(VillagerRecord v, ExpeditionBiome b,
                                        ExpeditionLength l, float gearTier, float foodRatio,
                                        int teamSize = 2, double escortCover = 0)
        {
            // mult is how far the member sits above the danger; each point of it takes 0.09 off a
            // 0.15 base. Gear 2, strength 5, nothing else, in the Swamp (3): mult -1, chance 0.24
            // before the other factors.
            double mult = gearTier + (v.Strength - 5) * 0.15
                        + (v.Traits.Contains("Brave") ? 0.5 : 0) + (v.Role == "soldier" ? 0.5 : 0) - b.Danger;
            double chance = 0.15 - 0.09 * mult;
            chance *= RiskFactor(l);
            chance *= TeamFactor(teamSize);
            // The cover is clamped again here because callers may pass any value.
            chance *= 1 - Math.Max(0, Math.Min(MaxEscortCover, escortCover));
            // No food at all raises the chance by 60%; a full ration or more adds nothing.
            chance *= 1 + 0.6 * (1 - Clamp01(foodRatio));
            if (v.Traits.Contains("Clumsy")) chance *= 1.3;
            if (v.Traits.Contains("Nimble")) chance *= 0.8;
            // Whatever the factors, the result stays between MinHurt and 0.9.
            return Math.Max(MinHurt, Math.Min(0.9, chance));
        }

        // The floor of the probability to be hurt, whatever the gear,
        // strength, nerve or food.
        public const double MinHurt = 0.04;

        // Chance a badly outmatched villager falls and may not come back --
        // a tier and a half below the biome's danger or more -- and the
        // Hardy trait helps.
        public static double FallChance(VillagerRecord v, ExpeditionBiome b, float gearTier)
        {
            double gap = b.Danger - gearTier;
            // Only a gap of 1.5 or more counts; then it starts at 0.04. Gear 1 in the Mountain (4)
            // is a gap of 3, so 0.16, or 0.096 if Hardy.
            if (gap < 1.5) return 0;
            double chance = 0.08 * (gap - 1);
            if (v.Traits.Contains("Hardy")) chance *= 0.6;
            // Capped at 0.6, reached at a gap of 8.5.
            return Math.Min(0.6, chance);
        }

        private static double Clamp01(double x)
        {
            if (x < 0) return 0;
            if (x > 1) return 1;
            return x;
        }

        // canGather, when given, says whether a member may gather an entry
        // that needs a tool. bait, when given, is how many worms a member
        // has; each fish caught uses one. skill, when given, is a member's
        // level with a tool (0-100) and scales the amount. huntSkill, when
        // given, names the skill a kill trains. Without them the rolled
        // amounts stand.
        public static ExpeditionResult Resolve(Expedition e, IList<VillagerRecord> team,
                                               bool permadeath, Func<string, string> itemName = null,
                                               Func<VillagerRecord, LootEntry, bool> canGather = null,
                                               Func<VillagerRecord, int> bait = null,
                                               Func<VillagerRecord, GatherTool, float> skill = null,
                                               Func<VillagerRecord, string> huntSkill = null)
        {
            var result = new ExpeditionResult();
            // Seeding from the run means the same run always resolves to the same hurts, finds, xp
            // and wanderer, as long as the number and order of rng calls below stay fixed. Adding,
            // removing or reordering a draw changes every later result for the same seed.
            var rng = new Random(e.Seed);  // the run's own seed: a given run is reproducible
            // An unknown biome key falls back to the first entry, Meadows.
            ExpeditionBiome biome = Biome(e.Biome) ?? Biomes[0];
            Func<string, float> gearOf = e.GearOf;
            int hurt = 0;
            foreach (VillagerRecord v in team)
            {
                if (rng.NextDouble() < HurtChance(v, biome, e.Length, gearOf(v.Id), e.FoodOf(v.Id),
                                                  team.Count,
                                                  EscortCover(v, team, biome.Danger, gearOf)))
                {
                    if (rng.NextDouble() < FallChance(v, biome, gearOf(v.Id))) result.Fallen.Add(v.Id);
                    else result.Injured.Add(v.Id);
                    // Counts everyone who came back hurt or fallen; safe below is the rest of the
                    // team.
                    ++hurt;
                }
                else rng.NextDouble();
            }
            int safe = team.Count - hurt;
            // An empty team is a disaster, so the disaster wanderer chance of zero and quality 0.2
            // apply. A team that all came back hurt, with nobody fallen, is Poor, not Disaster.
            if (team.Count == 0) result.Outcome = ExpeditionOutcome.Disaster;
            else if (result.Fallen.Count > 0 && safe == 0) result.Outcome = ExpeditionOutcome.Disaster;
            else if (hurt == 0) result.Outcome = ExpeditionOutcome.Great;
            else if (safe * 2 >= team.Count) result.Outcome = ExpeditionOutcome.Good;
            else result.Outcome = ExpeditionOutcome.Poor;

            // Quality scales every member's pulls: a Good normal trip gives round(5*0.8) = 4 pulls
            // each, a hurt member on it round(5*0.8*0.5) = 2.
            double quality = result.Outcome == ExpeditionOutcome.Great ? 1d
                           : result.Outcome == ExpeditionOutcome.Good ? 0.8
                           : result.Outcome == ExpeditionOutcome.Poor ? 0.5 : 0.2;
            var haul = new Dictionary<string, int>();
            var fetchOrder = new List<string>();
            foreach (VillagerRecord v in team)
            {
                bool wentShort = result.Injured.Contains(v.Id) || result.Fallen.Contains(v.Id);
                // Math.Round rounds half to even: a Poor short trip is 2*0.5 = 1 pull, but hurt it
                // is 0.5, which rounds to 0, and a disaster normal trip hurt gives round(0.5) = 0
                // too.
                int pulls = (int)Math.Round(LootRolls(e.Length) * quality
                                            * (wentShort ? 0.5 : 1.0));
                // Strong adds a pull only to members who came back unhurt.
                int extra = v.Traits.Contains("Strong") && !wentShort ? 1 : 0;
                int rolls = pulls + extra;
                // A keen eye and a longer run make a rare find likelier.
                double tail = 0.04 +
                              (v.Traits.Contains("Keen-eyed") ? 0.06 : 0) +
                              (e.Length == ExpeditionLength.Long ? 0.05 : 0);
                var common = Usable(biome.Loot, v, canGather);
                var rare = Usable(biome.Rare, v, canGather);
                // Great-only finds are dropped from the rare table before any pull, so a lesser
                // trip can never bring them; when nothing rare is left, the pull falls back to the
                // common table.
                if (result.Outcome != ExpeditionOutcome.Great) rare = Array.FindAll(rare,
                    delegate(LootEntry x) { return !OnlyOnGreat(x.Prefab); });
                // Without a bait source, fishing is not capped: int.MaxValue worms never run out.
                int worms = bait != null ? Math.Max(0, bait(v)) : int.MaxValue;
                int wormUse = 0;
                for (int i = 0; i < rolls; i++)
                {
                    LootEntry find = rng.NextDouble() < tail ? (Pick(rare, rng) ?? Pick(common, rng))
                                                             : Pick(common, rng);
                    if (find == null) continue;
                    // Next's upper bound is exclusive, so Max + 1 makes Max itself reachable.
                    int amount = rng.Next(find.Min, find.Max + 1);
                    if (skill != null)
                        amount = (int)Math.Round(amount * SkillYield(find.Tool,
                                                                     skill(v, find.Tool)));
                    // A fish catch is cut to the worms left, after the skill bonus; once they run
                    // out a fish pull gives nothing and is skipped before it reaches the haul or
                    // gives xp. Example: 4 fish with 3 worms keeps 3, uses all 3.
                    if (find.Tool == GatherTool.Rod)
                    {
                        amount = Math.Min(amount, worms);
                        worms -= amount;
                        wormUse += amount;
                        if (amount <= 0) continue;
                    }
                    // fetchOrder keeps the first-found order, so the report lists loot in the
                    // order it was caught, not dictionary order.
                    if (!haul.ContainsKey(find.Prefab)) { haul[find.Prefab] = 0; fetchOrder.Add(find.Prefab); }
                    haul[find.Prefab] += amount;
                    // Hunting trains whatever huntSkill names for the member; without it hunting
                    // gives no xp. Plain finds have no skill, so they train nothing.
                    string sk = find.Tool == GatherTool.Hunt ? huntSkill != null ? huntSkill(v) : null
                                                             : SkillOf(find.Tool);
                    // A kill's xp depends only on danger, not on how much it dropped: Swamp (3)
                    // gives 3 + 1.5*2 = 6. Gathering gives half a point per item.
                    float xp = find.Tool == GatherTool.Hunt ? KillXp(biome.Danger) : GatherXp(amount);
                    if (sk != null && amount > 0 && xp > 0)
                    {
                        Dictionary<string, float> gains;
                        if (!result.SkillGains.TryGetValue(v.Id, out gains))
                            result.SkillGains[v.Id] = gains = new Dictionary<string, float>();
                        float was;
                        gains[sk] = (gains.TryGetValue(sk, out was) ? was : 0f) + xp;
                    }
                }
                if (wormUse > 0)
                    result.BaitUsed[v.Id] = wormUse;
            }
            foreach (string prefab in fetchOrder) result.Loot.Add(new KeyValuePair<string, int>(prefab, haul[prefab]));

            // A run that wasn't a disaster may meet a wanderer; the longer
            // out, the likelier.
            double survivorChance = result.Outcome == ExpeditionOutcome.Disaster ? 0d
                                  : e.Length == ExpeditionLength.Short ? 0.03
                                  : e.Length == ExpeditionLength.Normal ? 0.08 : 0.15;
            result.Survivor = rng.NextDouble() < survivorChance;

            // Names are looked up by id so report lines for ids not on the team still read as
            // "someone".
            var names = new Dictionary<string, string>();
            Func<string, string> N = delegate(string id)
            {
                string name;
                return names.TryGetValue(id, out name) ? name : "someone";
            };
            foreach (VillagerRecord v in team) names[v.Id] = v.Name;
            var teamNames = new List<string>(); foreach (VillagerRecord v in team) teamNames.Add(v.Name);
            string who = JoinNames(teamNames);
            result.Report.Add(who + " came back from the " + biome.Name + " after " + TripText(e.Length)
                + ". It was " + OutcomeText(result.Outcome) + ".");
            // The team's mean food ratio; with no team, the expedition's own.
            float food = 0;
            foreach (VillagerRecord v in team) food += e.FoodOf(v.Id);
            // food is the mean of each member's own ratio; the report treats anything under 0.99
            // as short and 0.01 or less as none.
            food = team.Count > 0 ? food / team.Count : e.FoodRatio;
            if (food < 0.99f)
                result.Report.Add(food <= 0.01f ? "They had no food with them." : "They ran short of food.");
            foreach (string id in result.Injured)
                result.Report.Add(N(id) + " was hurt and needs rest.");
            foreach (string id in result.Fallen)
                result.Report.Add(permadeath ? N(id) + " did not come back."
                                             : N(id) + " was carried back badly wounded.");
            if (result.Loot.Count > 0)
            {
                var parts = new List<string>();
                foreach (KeyValuePair<string, int> pair in result.Loot)
                    parts.Add(string.Format("{0} {1}", pair.Value, itemName != null ? itemName(pair.Key) : pair.Key));
                result.Report.Add("They brought back " + string.Join(", ", parts.ToArray()) + ".");
            }
            else result.Report.Add("They brought nothing back.");
            // Where nobody on the team could gather a tool's finds, say so.
            if (canGather != null && team.Count > 0)
                foreach (GatherTool needed in new[] { GatherTool.Pickaxe, GatherTool.Axe, GatherTool.Rod })
                {
                    bool asked = false, able = false;
                    foreach (LootEntry entry in biome.Loot)
                        if (entry.Tool == needed)
                        {
                            asked = true;
                            foreach (VillagerRecord v in team)
                                if (CanUseTool(v, needed) && canGather(v, entry)) able = true;
                        }
                    // The line appears only when the biome has finds for that tool and no member
                    // could gather any of them.
                    if (asked && !able) result.Report.Add(needed == GatherTool.Rod
                        ? "Nobody took a rod and bait for the fish of the " + biome.Name + "."
                        : needed == GatherTool.Axe
                            ? "No lumberjack with an axe good enough for the " + biome.Name + " went, so no wood."
                            : "Nobody took a " + ToolName(needed) + " good enough for the " + biome.Name + ".");
                }
            foreach (var burn in result.BaitUsed)
                result.Report.Add(string.Format("{0} used {1} bait.", N(burn.Key), burn.Value));
            if (result.Survivor) result.Report.Add("They met a wanderer on the way who wants to join the village.");
            return result;
        }

        // How skill changes what is got out: with a tool, the rolled amount
        // at skill 0 up to double at 100; hunting up to half again.
        public static double SkillYield(GatherTool tool, float level)
        {
            // Skill is clamped to 0-100 before it scales: level 50 with a pickaxe gives 1.5 times,
            // hunting at 50 gives 1.25 times.
            double s = Clamp01(level / 100.0);
            switch (tool)
            {
                case GatherTool.Hunt: return 1.0 + 0.5 * s;
                case GatherTool.None: return 1.0;
                default:              return 1.0 + s;
            }
        }

        public static float GatherXp(int amount) { return 0.5f * Math.Max(0, amount); }
        public static float KillXp(int danger) { return 3f + 1.5f * Math.Max(0, danger - 1); }
        public static bool CanUseTool(VillagerRecord v, GatherTool t)
        {
            // Only the axe is tied to a role; any member may use the other tools as far as this
            // check goes.
            return t != GatherTool.Axe || v.Role == "lumberjack";
        }
        public static string SkillOf(GatherTool tool)
        {
            switch (tool)
            {
                case GatherTool.Rod:     return "Fishing";
                case GatherTool.Axe:     return "WoodCutting";
                case GatherTool.Pickaxe: return "Pickaxes";
                default:                 return null;
            }
        }

        // Only what the villager can gather -- plain finds and hunting
        // always, a tool's finds only with a tool they can use.
        static LootEntry[] Usable(LootEntry[] table, VillagerRecord v,
                                  Func<VillagerRecord, LootEntry, bool> canGather)
        {
            if (table == null) return new LootEntry[0];
            // Without canGather every entry is allowed, tools included.
            if (canGather == null) return table;
            var kept = new List<LootEntry>();
            foreach (LootEntry entry in table)
                if (entry.Tool == GatherTool.None || entry.Tool == GatherTool.Hunt
                    || (CanUseTool(v, entry.Tool) && canGather(v, entry))) kept.Add(entry);
            return kept.ToArray();
        }

        // A weighted pick from a table; null when there is nothing to pick.
        static LootEntry Pick(LootEntry[] table, Random rng)
        {
            if (table == null || table.Length == 0) return null;
            int total = 0;
            // Negative weights count as zero, and when all weights are zero nothing is picked.
            foreach (LootEntry entry in table) total += Math.Max(0, entry.Weight);
            if (total <= 0) return null;
            int roll = rng.Next(total);
            foreach (LootEntry entry in table)
            {
                roll -= Math.Max(0, entry.Weight);
                // roll starts below the total, so the loop always returns; the last line only
                // covers a table changed while it is read.
                if (roll < 0) return entry;
            }
            // Never reached for a table that holds still.
            return table[table.Length - 1];
        }

        public static string OutcomeText(ExpeditionOutcome o)
        {
            switch (o)
            {
                case ExpeditionOutcome.Poor: return "a hard trip";
                case ExpeditionOutcome.Good: return "a good trip";
                case ExpeditionOutcome.Great: return "a great trip";
                default: return "a disaster";
            }
        }

        public static string JoinNames(List<string> names)
        {
            // An empty list reads "Nobody"; three names read "A, B and C".
            if (names.Count == 0) return "Nobody";
            if (names.Count == 1) return names[0];
            return string.Join(", ", names.GetRange(0, names.Count - 1).ToArray()) + " and " + names[names.Count - 1];
        }

        // The plan screen's own word for how chancy the run looks: the team's
        // mean hurt chance, and whether anyone is badly outmatched.
        public static string RiskLabel(IList<VillagerRecord> team, ExpeditionBiome b,
                                       ExpeditionLength l, float gearTier,
                                       float foodRatio)
        {
            // The same gear tier and food ratio apply to every member.
            return RiskLabel(team, b, l,
                             delegate(string id) { return gearTier; },
                             delegate(string id) { return foodRatio; });
        }
        public static string RiskLabel(IList<VillagerRecord> team, ExpeditionBiome b,
                                       ExpeditionLength l, Func<string, float> gear,
                                       Func<string, float> food)
        {
            if (team.Count == 0) return "no team";
            double sum = 0;
            bool outgunned = false;
            foreach (VillagerRecord v in team)
            {
                sum += HurtChance(v, b, l, gear(v.Id), food(v.Id), team.Count,
                                  EscortCover(v, team, b.Danger, gear));
                // Outmatched means anyone whose fall chance is above zero, that is, gear at least
                // 1.5 below the danger.
                if (FallChance(v, b, gear(v.Id)) > 0) outgunned = true;
            }
            double avg = sum / team.Count;
            // Bands on the mean hurt chance: below 0.12 low, below 0.30 some, below 0.55 high,
            // else very high.
            string label = avg < 0.12 ? "low risk" : avg < 0.30 ? "some risk" : avg < 0.55 ? "high risk" : "very high risk";
            return outgunned ? label + ", someone is badly outmatched" : label;
        }
    }
}
