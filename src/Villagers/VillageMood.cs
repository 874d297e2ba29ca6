using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using MELVINEX.Village.Village;
using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// Mood of every villager, the effects it has on them, and their life: older ones
    /// pass their skill on and die of old age at bedtime.
    /// </summary>
    internal static class VillageMood
    {
        /// <summary>
        /// Last tick time per banner id, from Time.time; it holds one entry per village ticked and
        /// is never pruned.
        /// </summary>
        static readonly Dictionary<string, float> LastAt = new Dictionary<string, float>();

        /// <summary>Recomputes everyone's mood, ages them and lets them pass skill on. True if the catalog changed.</summary>
        public static bool Tick(VillageBanner b, List<VillagerRecord> list, Dictionary<string, VillageBeds.BedInfo> beds)
        {
            // At most one recompute every 10 seconds per village; an early call returns false
            // without touching anything.
            if (LastAt.TryGetValue(b.Id, out float prev) && Time.time - prev < 10f) return false;
            LastAt[b.Id] = Time.time;

            bool changed = false;
            double now = VillageHome.Now, day = VillageHome.DayLength;
            List<VillagerRecord> living = list.Where(x => x.IsAlive).ToList();

            // Household of every villager by id, and the number of Cheerful living ones.
            Dictionary<string, List<VillagerRecord>> houseOf = new Dictionary<string, List<VillagerRecord>>();
            foreach (List<VillagerRecord> house in VillageFamily.Houses(list, beds))
                foreach (VillagerRecord x in house) houseOf[x.Id] = house;
            int cheerful = living.Count(x => x.Traits.Contains("Cheerful"));

            // Age, death of old age and handing skills on, as their own pass.
            changed |= Ageing(b, list, living, houseOf, now, day);

            // Establish ties between those who live together.
            try { changed |= VillageSocial.Tick(b, list, beds); }
            catch (Exception e) { VillagePlugin.Log.LogWarning($"[social] {b.VillageName}: {e}"); }

            // Rebuilt because Ageing may have killed someone, and the dead must not count as
            // family, friends or strangers below.
            living = list.Where(x => x.IsAlive).ToList();
            foreach (VillagerRecord v in living)
            {
                // Only those at home, injured or arriving get a new mood; everyone else keeps
                // their stored mood and strike flag.
                if (v.State != VillagerState.Home && v.State != VillagerState.Injured
                    && v.State != VillagerState.Arriving) continue;
                MoodResult mr = MoodRules.Compute(Inputs(b, v, living, houseOf, cheerful, now, day), now);
                // Children never strike, whatever their score; Striking is given the current flag
                // so it can hold the state between ticks.
                bool strike = MoodRules.Striking(v.Striking, mr.Score) && !FamilyRules.IsChild(v, now, day);
                if (strike != v.Striking)
                {
                    // The first negative reason names the cause in the notice, with "unhappy" when
                    // there is none.
                    string top = mr.Reasons.Where(x => x.Key < 0)
                        .Select(x => x.Value.ToLowerInvariant()).FirstOrDefault() ?? "unhappy";
                    VillageNet.Notice(strike
                        ? $"{v.Name} is too unhappy to work ({top})."
                        : $"{v.Name} is back at work.", b.Position);
                    VillageSaga.Add(b, "mood", strike
                        ? $"{v.Name} stopped working, too unhappy ({top})."
                        : $"{v.Name} went back to work.");
                }
                // Memories that have run out stop tilting the mood.
                List<MoodMemory> ms = MoodRules.Decode(v.Memories);
                // Expired memories are pruned even when the mood itself does not change.
                if (ms.RemoveAll(m => m.Until <= now) > 0)
                {
                    v.Memories = MoodRules.Encode(ms);
                    changed = true;
                }
                if (mr.Score != v.Mood || strike != v.Striking)
                {
                    v.Mood = mr.Score;
                    v.Striking = strike;
                    changed = true;
                }
                // The body is told every tick, not only on change, so a body that spawned since
                // the last tick still picks up the mood.
                VillagerBody body = Body(v.Id);
                if (body != null) body.RequestMood(v.Mood, v.Striking);
            }
            return changed;
        }

        /// <summary>
        /// When they last ate: the record's stamp, or the body's own when it is later.
        /// </summary>
        public static double LastMeal(VillagerRecord v)
        {
            // The later of the two stamps wins, so a meal seen only by the body still counts.
            double meal = v.LastMeal;
            foreach (VillagerBody b in VillagerBody.All)
                if (b != null && b.Zdo != null && b.VillagerId == v.Id)
                { meal = Math.Max(meal, b.Zdo.GetLong("txcv_meal", 0)); break; }
            return meal;
        }

        public static bool IsHungry(VillagerRecord v, double now, double day) =>
            IsHungry(v, LastMeal(v), now, day);

        public static bool IsHungry(VillagerRecord v, double lastMeal, double now, double day)
        {
            // With no meal yet, joining or birth starts the clock; all three at zero means never
            // hungry.
            double clockFrom = Math.Max(lastMeal, Math.Max(v.JoinedAt, v.BornAt));
            // A Glutton gets hungry after 0.7 of a day instead of a whole one, e.g. 1680 instead
            // of 2400 when a day is 2400.
            return clockFrom > 0d && now - clockFrom > day * (v.Traits.Contains("Glutton") ? FoodRules.GluttonHungry : 1d);
        }

        /// <summary>Why someone is hungry, as their body reports it; "injured" when it says nothing and they are.</summary>
        public static string HungerWhy(VillagerRecord v)
        {
            VillagerBody body = null;
            foreach (VillagerBody b in VillagerBody.All)
                if (b != null && b.VillagerId == v.Id) { body = b; break; }
            string why = body?.Zdo?.GetString("txcv_hungerwhy", "") ?? "";
            if (why.Length == 0 && v.State == VillagerState.Injured) why = "injured";
            return why;
        }

        /// <summary>
        /// The inputs to this villager's mood, from the banner and the catalog.
        /// </summary>
        public static MoodInputs Inputs(VillageBanner b, VillagerRecord v, List<VillagerRecord> living,
            Dictionary<string, List<VillagerRecord>> houseOf, int cheerful, double now, double day)
        {
            bool child = FamilyRules.IsChild(v, now, day);
            MoodInputs i = new MoodInputs
            {
                Child = child, HasBed = v.BedId.Length > 0 | child,
                Comfort = v.Comfort, Decor = v.Decor,
                Hungry = IsHungry(v, now, day), HungryWhy = IsHungry(v, now, day) ? HungerWhy(v) : "",
                Glutton = v.Traits.Contains("Glutton"),
                VillageLevel = b.Level, Cheerful = v.Traits.Contains("Cheerful"),
                CheerfulOthers = cheerful - (v.Traits.Contains("Cheerful") ? 1 : 0),
                WiseElder = living.Any(x => !ReferenceEquals(x, v) && x.State == VillagerState.Home
                    && AgeRules.IsElder(AgeRules.Age(x.AgeFrom, now, day))),
                Memories = MoodRules.Decode(v.Memories)
            };

            // Family anywhere among the living, not only those in the same household.
            List<VillagerRecord> family = living.Where(x => !ReferenceEquals(x, v) && IsFamily(v, x, living)).ToList();
            // Family is sought among all the living, so a relative in another house still counts
            // for HasFamily.
            i.HasFamily = family.Count > 0;
            // A child counts their living mother as family at home.
            if (child)
                i.FamilyAtHome = family.Any(x => x.Id == v.MotherId) ? 1 : 0;

            // Strangers and family at home only count for adults who have a household; a child
            // keeps only the mother check above.
            if (!child && houseOf != null && houseOf.TryGetValue(v.Id, out List<VillagerRecord> house))
            {
                i.Strangers = house.Count(x => !ReferenceEquals(x, v) && !family.Contains(x));
                // Living children of this villager count on top of relatives in the house, even
                // when they sleep elsewhere.
                i.FamilyAtHome = house.Count(x => !ReferenceEquals(x, v) && family.Contains(x))
                                 + living.Count(x => FamilyRules.IsChild(x, now, day)
                                                     && (x.MotherId == v.Id || x.FatherId == v.Id));
            }
            i.Soldier = v.Role == "soldier";
            // Friends who are also family are left out so no one is counted twice.
            i.Friends = SocialRules.FriendsOf(v, living).Count(x => !family.Contains(x));
            VillagerRecord partner = living.FirstOrDefault(x => x.Id == v.Partner);
            // Only the first word of the partner's name is passed; PartnerState 2 is married, 1
            // courting.
            if (partner != null && v.PartnerState == SocialRules.StateMarried) i.Married = partner.Name.Split(' ')[0];
            else if (partner != null && v.PartnerState == SocialRules.StateCourting) i.Courting = partner.Name.Split(' ')[0];
            return i;
        }

        /// <summary>
        /// Ages everyone, makes elders stop heavy labour and die peacefully at bedtime,
        /// and has elders pass their skills on to their household and family.
        /// </summary>
        static bool Ageing(VillageBanner b, List<VillagerRecord> list, List<VillagerRecord> living,
            Dictionary<string, List<VillagerRecord>> houseOf, double now, double day)
        {
            bool changed = false;
            foreach (VillagerRecord v in living)
            {
                // Zero means the age start is not set yet; it is filled in once and kept.
                if (v.AgeFrom == 0d)
                {
                    // From when they were born, or when the village raised them; older
                    // records take their arrival age. -1 keeps zero meaning unset.
                    v.AgeFrom = v.BornAt > 0d ? v.BornAt : now - AgeRules.ArrivalAge(v.Id) * day;
                    // An age start that works out to exactly zero is stored as -1 so it is not
                    // recomputed next tick.
                    if (v.AgeFrom == 0d) v.AgeFrom = -1d;
                    changed = true;
                }
                double age = AgeRules.Age(v.AgeFrom, now, day);
                // Only those at home and not following anyone are moved off heavy work, so a job
                // in progress is not cut short.
                if (AgeRules.IsElder(age) && AgeRules.Heavy(v.Role) && v.State == VillagerState.Home && v.Following == 0L)
                {
                    string was = Roles.Name(v.Role).ToLowerInvariant();
                    v.Role = "idle";
                    changed = true;
                    VillageNet.Notice($"{v.Name} is getting old and stops working as a {was}. Give them lighter work.", b.Position);
                    VillageSaga.Add(b, "family", $"{v.Name} grew old and left the work of a {was}.");
                }
                // Old age: peacefully at bedtime, at most one death a night per village.
                if (AgeRules.DiesNow(age, v.Id) && v.State == VillagerState.Home
                    && v.Following == 0L && VillageHome.BedTime && !DiedTonight(b))
                {
                    VillagerBody body = Body(v.Id);
                    // With no body loaded they may die at once; with one, only after it has slept
                    // tonight or SeenBusy(1) reports true.
                    bool rested = body == null || body.SeenBusy(1) || body.AsleepTonight;
                    if (rested)
                    {
                        // Their pack is dropped at the bed, else at the body, else at the banner,
                        // half a unit up.
                        Vector3 where = VillageHome.TryBedPos(v.BedId, out Vector3 bedAt) ? bedAt
                                      : body != null ? body.transform.position : b.Position;
                        if (!string.IsNullOrEmpty(v.Pack)) VillagerPack.DropAll(v.Pack, where + Vector3.up * 0.5f);
                        v.Pack = "";
                        v.State = VillagerState.Dead;
                        v.BedId = "";
                        v.BodyId = "";
                        changed = true;
                        int years = (int)age;
                        // Grief is recorded before the notices, while the others are still alive
                        // in the list.
                        OnFell(list, v, died: true);
                        VillageNet.NoticeImportant($"{v.Name} died peacefully in their sleep, old and well loved ({years} days).", b.Position);
                        VillageSaga.Add(b, "death", $"{v.Name} died of old age, {years} days old.");
                        VillagePlugin.Log.LogInfo($"[age] {b.VillageName}: {v.Name} died of old age at {age:0.0} days.");
                        // The time of the death is kept per banner so that DiedTonight blocks
                        // another one.
                        LastOldDeath[b.Id] = now;
                    }
                }
            }

            // Give every living body its age and what the elders around it know.
            List<VillagerRecord> alive = list.Where(x => x.IsAlive).ToList();
            foreach (VillagerRecord v in alive)
            {
                VillagerBody body = Body(v.Id);
                if (body == null) continue;
                body.RequestAge(v.AgeFrom, AgeRules.DeathAge(v.Id));
                // Elders of the household, the parents, and a child's family teach;
                // for each skill the best level any of them knows counts.
                List<VillagerRecord> elders = alive.Where(x => !ReferenceEquals(x, v) && AgeRules.IsElder(
                    AgeRules.Age(x.AgeFrom, now, day))
                    && ((houseOf.TryGetValue(v.Id, out List<VillagerRecord> h) && h.Contains(x))
                        || x.Id == v.MotherId || x.Id == v.FatherId || (FamilyRules.IsChild(v, now, day) && IsFamily(v, x, alive))))
                    .ToList();
                // For each skill the highest level among the teaching elders is kept, e.g. levels
                // 20 and 35 for one skill give 35.
                Dictionary<string, double> best = new Dictionary<string, double>();
                foreach (VillagerRecord e in elders)
                    foreach (KeyValuePair<string, SkillRules.Skill> s in SkillRules.Decode(e.Skills ?? ""))
                        if (!best.TryGetValue(s.Key, out double l) || s.Value.Level > l) best[s.Key] = s.Value.Level;
                body.RequestTeach(AgeRules.Teaches(best));
            }
            return changed;
        }

        /// <summary>True when two people are related, close enough for their happiness to count.</summary>
        public static bool IsFamily(VillagerRecord a, VillagerRecord b, List<VillagerRecord> all)
        {
            // No one is their own family, and a missing record is no one's.
            if (a == null || b == null || ReferenceEquals(a, b)) return false;
            // One is the other's parent, or they share one.
            if (a.MotherId == b.Id || a.FatherId == b.Id
                || b.MotherId == a.Id || b.FatherId == a.Id) return true;
            // Empty parent ids are skipped so that two people with no mother on record are not
            // taken for siblings.
            if ((a.MotherId.Length > 0 && a.MotherId == b.MotherId)
                || (a.FatherId.Length > 0 && a.FatherId == b.FatherId)) return true;
            // A pregnancy makes the two family before any child exists.
            if (a.PregnantBy == b.Id || b.PregnantBy == a.Id) return true;

            // Wedded, or parents of the same child.
            if (SocialRules.Married(a, b)) return true;
            // Sharing a child, living or dead, makes two people family even when they are not
            // married.
            return all.Any(c => (c.MotherId == a.Id && c.FatherId == b.Id)
                             || (c.MotherId == b.Id && c.FatherId == a.Id));
        }

        /// <summary>Why a villager feels the way they do right now, worst first.</summary>
        public static MoodResult Explain(VillageBanner b, VillagerRecord v)
        {
            // Reads the list without loading it for work, so explaining a mood writes nothing
            // back.
            List<VillagerRecord> list = VillageHome.Peek(b);
            List<VillagerRecord> living = list.Where(x => x.IsAlive).ToList();
            Dictionary<string, List<VillagerRecord>> houseOf = new Dictionary<string, List<VillagerRecord>>();
            try
            {
                Dictionary<string, VillageBeds.BedInfo> beds = new Dictionary<string, VillageBeds.BedInfo>();
                foreach (VillageBeds.BedInfo x in VillageBeds.BedsIn(b)) beds[VillageHome.IdOf(x.Bed)] = x;
                foreach (List<VillagerRecord> h in VillageFamily.Houses(list, beds))
                    foreach (VillagerRecord x in h) houseOf[x.Id] = h;
            }
            catch { }
            // The stored record is used when there is one, so a stale copy held by the caller does
            // not skew the answer.
            VillagerRecord stored = living.FirstOrDefault(x => x.Id == v.Id) ?? v;
            return MoodRules.Compute(Inputs(b, stored, living,
                houseOf.Count > 0 ? houseOf : null, living.Count(x => x.Traits.Contains("Cheerful")),
                VillageHome.Now, VillageHome.DayLength), VillageHome.Now);
        }

        /// <summary>Remembers something that happened to a villager.</summary>
        public static void Remember(VillagerRecord v, string kind, string subject, int points, double days, string text)
        {
            List<MoodMemory> ms = MoodRules.Decode(v.Memories);
            double now = VillageHome.Now;
            MoodRules.Remember(ms, new MoodMemory
            {
                Kind = kind, Subject = subject ?? "", Points = points,
                Until = now + days * VillageHome.DayLength, Text = text
            }, now);
            // The memory list lives only in the encoded string, so it must be written back after
            // every change.
            v.Memories = MoodRules.Encode(ms);
        }

        /// <summary>A villager has fallen: the dead are grieved for, and a badly hurt one worries their family.</summary>
        public static void OnFell(List<VillagerRecord> list, VillagerRecord v, bool died)
        {
            string who = FirstName(v);
            foreach (VillagerRecord o in list.Where(o => o.IsAlive && !ReferenceEquals(o, v)))
            {
                // Family gets a stronger, longer grief; the rest of the village a milder one. A
                // hurt villager only worries family.
                bool fam = IsFamily(v, o, list);
                if (died)
                    Remember(o, "death", v.Id, fam ? MoodRules.FamilyDeath : MoodRules.VillagerDeath,
                        fam ? MoodRules.DeathDays : MoodRules.VillagerDeathDays,
                        fam ? "Mourning " + who : who + " died");
                else if (fam)
                    Remember(o, "down", v.Id, MoodRules.FamilyDown, MoodRules.DownDays, who + " was badly hurt");
            }
        }

        /// <summary>Tells a family and the village about a new child.</summary>
        public static void OnBirth(List<VillagerRecord> list, VillagerRecord child)
        {
            string who = FirstName(child);
            foreach (VillagerRecord o in list.Where(o => o.IsAlive && !ReferenceEquals(o, child)))
            {
                bool fam = IsFamily(child, o, list);
                Remember(o, "birth", child.Id, fam ? MoodRules.FamilyBirth : MoodRules.VillageBirth,
                    fam ? MoodRules.BirthDays : MoodRules.VillageBirthDays,
                    fam ? who + " was born" : "A child was born (" + who + ")");
            }
        }

        /// <summary>A raid on the village: everyone at home is shaken by it.</summary>
        public static void OnRaid(VillageBanner b)
        {
            // Loads the list for work and saves it back itself, unlike the other events, which
            // change a list the caller saves.
            List<VillagerRecord> list = VillageHome.LoadWork(b);
            foreach (VillagerRecord v in list.Where(o => o.IsAlive && o.State == VillagerState.Home))
                Remember(v, "raid", "", MoodRules.Raid, MoodRules.RaidDays, "Monsters attacked the village");
            VillageHome.Save(b, list);
        }

        /// <summary>
        /// A body relayed a memory: kind|subject|points|days|text. Assaults are remembered
        /// by the victim, and everyone in the same family is shaken for them.
        /// </summary>
        public static void FromBody(List<VillagerRecord> list, VillagerRecord v, string arg)
        {
            string[] p = (arg ?? "").Split('|');
            // Numbers parse with the invariant culture, to match MemoryArg; a malformed or short
            // argument is dropped whole.
            if (p.Length < 5 || !int.TryParse(p[2], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int points)
                || !double.TryParse(p[3], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double days)) return;
            Remember(v, p[0], p[1], points, days, p[4]);
            // Family get a fixed hit memory whose subject pairs the attacker with the victim, so
            // different victims stay apart.
            if (p[0] == "hit")
                foreach (VillagerRecord o in list.Where(o => o.IsAlive && !ReferenceEquals(o, v) && IsFamily(v, o, list)))
                    Remember(o, "hit", p[1] + "/" + v.Id, MoodRules.FamilyHit, MoodRules.HitDays,
                        p[1] + " hit " + FirstName(v));
        }

        /// <summary>Encodes a memory for a body to relay: kind|subject|points|days|text.</summary>
        public static string MemoryArg(string kind, string subject, int points, double days, string text) =>
            $"{kind}|{(subject ?? "").Replace("|", "/")}|{points}|{days.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}|"
            + (text ?? "").Replace("|", "/");

        static string FirstName(VillagerRecord v) => (v.Name ?? "").Split(' ')[0];

        static readonly Dictionary<string, double> LastOldDeath = new Dictionary<string, double>();

        /// <summary>
        /// Half a day since the last old-age death counts as the same night.
        /// </summary>
        static bool DiedTonight(VillageBanner b) =>
            LastOldDeath.TryGetValue(b.Id, out double when) && VillageHome.Now - when < VillageHome.DayLength * 0.5;

        static VillagerBody Body(string id)
        {
            foreach (VillagerBody b in VillagerBody.All)
                if (b != null && b.VillagerId == id) return b;
            return null;
        }
    }
}
