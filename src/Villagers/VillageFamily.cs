using System;
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;
using UnityEngine;

namespace MELVINEX.Village.Villagers;

// Having children. Every night the village checks its married couples; a pregnancy can start, gives
// the child an inherited bag of traits and talents, and a few days later gives birth. Children grow up
// by the clock and come work in the village like anyone else.
internal static class VillageFamily
{
    public static bool ForceNext;

    private static readonly Dictionary<string, bool> WasNight = new Dictionary<string, bool>();
    private static readonly System.Random Rng = new System.Random();

    public static bool Tick(VillageBanner b, List<VillagerRecord> list, Dictionary<string, VillageBeds.BedInfo> beds)
    {
        var changed = false;

        // A birth first: a mother whose time has come gives birth to a child that same day.
        var now = VillageHome.Now;
        var day = VillageHome.DayLength;
        // ToList copies the list first because births add to the list during the loop.
        foreach (var mother in list.Where(x => x.IsAlive && FamilyRules.IsPregnant(x) && now >= x.DueAt).ToList())
        {
            // A father who is no longer in the list gets a placeholder record. Names and the
            // chronicle still read sensibly, and the child keeps the original father id.
            var father = list.FirstOrDefault(x => x.Id == mother.PregnantBy)
                         ?? new VillagerRecord { Id = mother.PregnantBy, Name = "someone" };
            var child = FamilyRules.Child(mother, father, Rng.Next(int.MinValue, int.MaxValue), list.Select(x => x.Name).ToList(),
                                          VillagerPrefab.HairCount, VillagerPrefab.BeardCount, now);
            // Clearing the due time and father ends the pregnancy. The woman is no longer picked
            // up on the next tick, and LastBirthAt feeds the wait after a birth.
            mother.DueAt = 0;
            mother.PregnantBy = "";
            mother.LastBirthAt = now;
            list.Add(child);
            changed = true;
            VillagePlugin.Log.LogInfo($"[family] {b.VillageName}: {mother.Name} gave birth to {child.Name} ({(child.Female ? "a girl" : "a boy")}); " +
                                      $"traits {string.Join(", ", child.Traits)}, health {child.MaxHealth}, strength {child.Strength}, talents {child.Talents}.");
            VillageMood.OnBirth(list, child);
            VillageSocial.Schedule(b, "birth", child.Name.Split(' ')[0], child.Id);
            VillagerRecord twin = null;
            // About 3% of births are twins. A twin is only born if the village still has room
            // after the first child, and the first child is never held back.
            if (Rng.NextDouble() < FamilyRules.TwinChance && list.Count(x => x.IsAlive) < b.Tier.MaxVillagers)
            {
                twin = FamilyRules.Child(mother, father, Rng.Next(int.MinValue, int.MaxValue), list.Select(x => x.Name).ToList(),
                                         VillagerPrefab.HairCount, VillagerPrefab.BeardCount, now);
                list.Add(twin);
                VillageSocial.Schedule(b, "birth", twin.Name.Split(' ')[0], twin.Id);
                VillagePlugin.Log.LogInfo($"[family] {b.VillageName}: and a twin, {twin.Name}.");
            }
            // A single birth and twins get different notices. The twin's own schedule entry is
            // made above, but VillageMood.OnBirth runs only for the first child.
            if (twin == null)
            {
                VillageNet.Notice($"{mother.Name} and {father.Name} have a {(child.Female ? "daughter" : "son")}. {child.Name}!", b.Position);
                VillageSaga.Add(b, "birth", $"{child.Name} was born to {mother.Name} and {father.Name}.");
            }
            else
            {
                VillageNet.Notice($"Twins! {mother.Name} and {father.Name} have {child.Name} and {twin.Name}.", b.Position);
                VillageSaga.Add(b, "birth", $"The twins {child.Name} and {twin.Name} were born to {mother.Name} and {father.Name}.");
            }
        }

        // The young ones get the child role.
        foreach (var child in list.Where(x => x.IsAlive && x.Role != "child" && FamilyRules.IsChild(x, now, day)))
        {
            child.Role = "child";
            // Children do not follow anyone, so any following is dropped here.
            child.Following = 0;
            changed = true;
        }
        // They grow up.
        foreach (var grown in list.Where(x => x.IsAlive && x.Role == "child" && !FamilyRules.IsChild(x, now, day)))
        {
            grown.Role = "idle";
            changed = true;
            VillageNet.Notice($"{grown.Name} has grown up. Give them a job (and a bed of their own).", b.Position);
            VillageSaga.Add(b, "family", $"{grown.Name} grew up.");
            VillagePlugin.Log.LogInfo($"[family] {b.VillageName}: {grown.Name} has grown up.");
        }

        // A pregnancy can begin when the night ends, after the couples have slept.
        var night = VillageHome.BedTime;
        // Only the false-to-true change of night into day triggers conception. An unknown village
        // counts as not having been night, so the first tick after loading never conceives unless
        // forced.
        var wasNight = WasNight.TryGetValue(b.Id, out var prev) && prev;
        WasNight[b.Id] = night;
        if ((wasNight && !night && VillageConfig.Births.Value) || ForceNext)
            changed |= Conceive(b, list, beds, now, day);

        return changed;
    }

    // Everyone who has a bed, grouped by the house the bed stands in.
    public static List<List<VillagerRecord>> Houses(List<VillagerRecord> list, Dictionary<string, VillageBeds.BedInfo> beds)
    {
        var houses = new Dictionary<int, List<VillagerRecord>>();
        // Villagers with no bed id, or whose bed is missing or has no object, are left out and
        // can't conceive.
        foreach (var v in list.Where(x => x.IsAlive && x.BedId.Length > 0))
            if (beds.TryGetValue(v.BedId, out var bed) && bed.Bed != null)
            {
                var key = VillagerHouses.Locate(VillageHome.SleepSpot(bed.Bed.transform.position));
                // A key of 0 means the sleep spot is not inside any house, so the bed is skipped.
                if (key == 0) continue;
                if (!houses.TryGetValue(key, out var group)) houses[key] = group = new List<VillagerRecord>();
                group.Add(v);
            }
        return houses.Values.ToList();
    }

    // A married couple sharing a house, both having slept there, in a comfortable enough home, happy
    // enough and allowed by the family rules, may start a child (due in 3 days).
    private static bool Conceive(VillageBanner b, List<VillagerRecord> list, Dictionary<string, VillageBeds.BedInfo> beds, double now, double day)
    {
        var changed = false;
        // A pregnant woman is counted twice, once herself and once for her unborn child. This
        // keeps two conceptions from filling the last free place.
        var alive = list.Count(x => x.IsAlive) + list.Count(x => x.IsAlive && FamilyRules.IsPregnant(x)); // a child on the way counts towards the cap
        var grouped = Houses(list, beds);
        // Married couples, plus any couple sharing a house when forced.
        var pairs = FamilyRules.MarriedCouples(grouped);
        if (ForceNext) // an admin wish: bring two together without waiting for their clocks
            pairs.AddRange(FamilyRules.Couples(grouped).Where(p => !pairs.Any(q => q.Key == p.Key)));
        foreach (var couple in pairs)
        {
            var woman = couple.Key;
            var man = couple.Value;
            // Forced pairs skip the marriage, fertility, sleep, crowding and mood checks. Comfort
            // and CanConceive still apply.
            if (!ForceNext && !SocialRules.Married(woman, man)) continue;
            if (!ForceNext && !SocialRules.Fertile(AgeRules.Age(woman.AgeFrom, now, day))) continue;
            var herBody = Body(woman.Id);
            var hisBody = Body(man.Id);
            var both = herBody != null && hisBody != null && herBody.SleptLastNight && hisBody.SleptLastNight;
            if (!ForceNext && !both) // both bodies must be loaded and confirmed in bed
            {
                VillagePlugin.Log.LogInfo($"[family] {b.VillageName}: {woman.Name} and {man.Name} share a house but didn't both sleep there ({(herBody == null || hisBody == null ? "not loaded" : "not in bed")}).");
                continue;
            }
            // Only the more comfortable partner's value counts. Comfort 7 and 9 passes, while 7
            // and 7 does not.
            if (Math.Max(woman.Comfort, man.Comfort) < FamilyRules.MinComfort) // a child grows up under a roof, not under a tarp
            {
                VillagePlugin.Log.LogInfo($"[family] {b.VillageName}: {woman.Name} and {man.Name}'s house is too plain for a child (comfort {Math.Max(woman.Comfort, man.Comfort)}, {FamilyRules.MinComfort} needed).");
                continue;
            }
            if (!FamilyRules.CanConceive(woman, man, now, day, true, alive, b.Tier.MaxVillagers))
            {
                VillagePlugin.Log.LogInfo($"[family] {b.VillageName}: {woman.Name} and {man.Name} can't have a child now (one is away, hurt, a child, she is expecting or just gave birth, or the village is full: {alive}/{b.Tier.MaxVillagers}).");
                continue;
            }
            if (!ForceNext && FamilyRules.Little(list, now, day) >= FamilyRules.MaxLittleFor(b.Level))
            {
                VillagePlugin.Log.LogInfo($"[family] {b.VillageName}: {woman.Name} and {man.Name} wait; the village already has {FamilyRules.MaxLittleFor(b.Level)} little ones.");
                continue;
            }
            var moodFactor = MoodRules.BirthFactor(woman.Mood, man.Mood); // happy couples start families; miserable ones don't
            if (!ForceNext && moodFactor <= 0)
            {
                VillagePlugin.Log.LogInfo($"[family] {b.VillageName}: {woman.Name} and {man.Name} are too unhappy for a child (mood {woman.Mood} / {man.Mood}).");
                continue;
            }
            // The chance is 15% scaled by the mood factor, so a factor of 1 gives 0.15 and a
            // factor of 2 gives 0.30. A factor of about 6.7 or more makes conception certain.
            if (!ForceNext && Rng.NextDouble() >= FamilyRules.ConceiveChance * moodFactor)
            {
                VillagePlugin.Log.LogInfo($"[family] {b.VillageName}: {woman.Name} and {man.Name} spent the night together; no child this time.");
                continue;
            }
            woman.DueAt = now + FamilyRules.PregnancyDays * day;
            woman.PregnantBy = man.Id;
            // Each new pregnancy raises the count right away, so later couples in the same pass
            // see the cap as it now stands.
            alive++;
            changed = true;
            VillagePlugin.Log.LogInfo($"[family] {b.VillageName}: {woman.Name} is pregnant by {man.Name} (due in {FamilyRules.PregnancyDays:0} days).");
            VillageNet.Notice($"{woman.Name} is pregnant! The father is {man.Name}.", b.Position);
            VillageSaga.Add(b, "family", $"{woman.Name} is expecting a child by {man.Name}.");
        }
        // This is cleared only here, after a full conceive pass. A forced request stays set across
        // ticks until it runs, and it also makes that tick's conception run even in daytime or
        // with births turned off.
        ForceNext = false;
        return changed;
    }

    /// <summary>
    /// This returns the first loaded body with the id, or null when the villager is not loaded. It
    /// checks each entry for null first.
    /// </summary>
    private static VillagerBody Body(string id)
    {
        foreach (var x in VillagerBody.All)
            if (x != null && x.VillagerId == id) return x;
        return null;
    }
}
