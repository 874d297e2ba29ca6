using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;
using MELVINEX.Village.Jobs;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// The people's lives outside of work, driven by the village's
    /// once-a-second cycle. What it builds: a relation graph (bonds, friends,
    /// family, and at most one partner), talks between neighbours who are
    /// close and free, couples who court and wed, and feasts for weddings,
    /// births, bosses and new village levels. Relations live in fields on the
    /// villager record, feasts in a few fields on the village's own ZDO.
    /// </summary>
    internal static class VillageSocial
    {
        // The talk message: carries the village id, the two villager ids and
        // the lines spoken.
        public const string RpcTalk = "TXCV_Talk2";

        public const string RpcFeastFx = "TXCV_FeastFx";

        // ---- private, at the village, on its own ZDO (never on a bed) ----
        // The feasts in the plans, the feast under way and who came to it,
        // so a reload picks it back up.
        public const string KeyFeastNext = "txcv_feastnext";
        public const string KeyFeastNow = "txcv_feastnow";   // "kind|subject|end|x|y|z|ids"
        public const string KeyFeastAtt = "txcv_feastatt";   // comma-separated villager ids
        public const string KeyMigrated = "txcv_social_migrated";
        public const string KeyCourtDay = "txcv_courtday"; // which day courting already looked at
        public const string KeyBossKeys = "txcv_bosskeys";
        public const string KeyFeastLevel = "txcv_feastlevel";

        // How long a village waits between talks, how close two people stand
        // to talk (closer while working, farther while idle), and how long
        // one villager waits before talking again.
        const float TalkGapMin = 25f;
        const float TalkGapMax = 45f;
        const float TalkReach = 6f;
        const float IdleReach = 10f;
        const float VillagerGap = 150f;

        static readonly Dictionary<string, float> NextTalk = new Dictionary<string, float>();
        /// <summary>
        /// Keys "simDay|idA|idB" with ids sorted, so an evening pair bonds once per day; a new day
        /// gives a new key.
        /// </summary>
        static readonly HashSet<string> FireBonded = new HashSet<string>();
        static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Per-villager Time.time of their last talk; a villager must wait VillagerGap seconds
        /// after it. Cleared whole past 500 entries, which only lets some talk sooner.
        /// </summary>
        static readonly Dictionary<string, float> TalkedAt = new Dictionary<string, float>();
        /// <summary>
        /// Per unordered pair ("lowId|highId"), the Time.time their bond last grew from talking, so
        /// one pair gains at most once every 600 s. Cleared whole past 2000 entries.
        /// </summary>
        static readonly Dictionary<string, float> PairGrewAt = new Dictionary<string, float>();

        // The emotes a feast-goer plays, weighted toward a toast.
        static readonly string[] OneShots =
        {
            "toast", "cheer", "laugh", "toast", "thumbsup", "toast",
        };
        static readonly Dictionary<string, float> NextToast = new Dictionary<string, float>();
        static readonly Dictionary<VillagerBody, float> NextFx = new Dictionary<VillagerBody, float>();
        static float _fxAt;

        static bool Idle(VillagerBody x)
        {
            string s = x.DoingNow ?? "";
            return s.StartsWith("Nothing to do") || s.StartsWith("Tidying")
                || s.StartsWith("Playing") || s.StartsWith("Helping to tidy");
        }

        // One pass of the village's social life: returns whether anything
        // changed.
        public static bool Tick(VillageBanner b, List<VillagerRecord> list,
            Dictionary<string, VillageBeds.BedInfo> beds)
        {
            bool changed = false;
            double now = VillageHome.Now;
            double day = VillageHome.DayLength;
            List<VillagerRecord> living = list.Where(x => x.IsAlive).ToList();
            // Once per village, and never again: married couples that already
            // share a home, and partners and parents connected through the
            // families the beds already say, is what an old save has before
            // this pass ever looked at it.
            if (b.Zdo.GetInt(KeyMigrated, 0) == 0)
            {
                // Somewhere to judge from, or nothing to weigh: a story
                // waits for the beds rather than being read off an empty
                // list and never done again.
                if (beds.Count > 0 || !living.Any(x => x.BedId.Length > 0))
                {
                    b.Zdo.Set(KeyMigrated, 1);
                    changed |= Migrate(b, list, beds);
                }
            }
            changed |= Widows(list, now);
            List<VillagerBody> bodies = VillagerBody.All.Where(x => x != null && x.VillageId == b.Id && x.Zdo != null).ToList();
            changed |= Talk(b, living, bodies, now, day);
            if (VillageHome.Evening)
            {
                changed |= FireBonds(b, living, bodies, now, day);
            }
            changed |= Courting(b, living, bodies, beds, now, day);
            changed |= Feasts(b, list, living, bodies, now, day);
            return changed;
        }

        // A completed deed asks for a talk before the next one would come in
        // its own time, rather than asking everyone to wait the gap out.
        public static void TalkSoon(VillageBanner b)
        {
            NextTalk[b.Id] = 0f;
        }

        // One feast, now, for the dev commands that stand in for a real
        // night, boss or birth: announced to the village like the real thing
        // and taken by who is there to take it.
        public static void FeastNowForTest(VillageBanner b, string kind, string subject, float minutes)
        {
            var inv = CultureInfo.InvariantCulture;
            Vector3 at = FeastPlace(b);
            double end = VillageHome.Now + minutes * 60.0;
            b.Zdo.Set(KeyFeastNow, kind + "|" + subject + "|" + end.ToString("R", inv) + "|" +
                at.x.ToString("R", inv) + "|" + at.y.ToString("R", inv) + "|" + at.z.ToString("R", inv) + "|");
            b.Zdo.Set(KeyFeastAtt, "");
            VillageNet.Notice(FeastRules.Notice(kind, b.VillageName, subject), b.Position);
        }

        static VillagerRecord Rec(List<VillagerRecord> l, string id)
        {
            return l.FirstOrDefault(x => x.Id == id);
        }

        // The villager as spoken of: the first word of their name, so the
        // whole village does not hear a surname repeated in every passing.
        static string First(VillagerRecord v)
        {
            return (v.Name ?? "").Split(' ')[0];
        }

        // ===========================================================
        // Once, for an old save: the parents of a living child, and couples
        // who already share a house and are suited, are married.
        // ===========================================================
        static bool Migrate(VillageBanner b, List<VillagerRecord> list,
            Dictionary<string, VillageBeds.BedInfo> beds)
        {
            bool changed = false;
            double now = VillageHome.Now;
            double day = VillageHome.DayLength;
            List<VillagerRecord> living = list.Where(x => x.IsAlive).ToList();
            void Marry(VillagerRecord man, VillagerRecord woman, bool parents)
            {
                if (man == null || woman == null || man.PartnerState != SocialRules.StateNone || woman.PartnerState != SocialRules.StateNone) return;
                if (SocialRules.Related(man, woman)) return;
                // Parents are married as they are; a pair that only shares
                // a house must also be suited to each other.
                if (!parents && !SocialRules.Suited(woman, man,
                    AgeRules.Age(woman.AgeFrom, now, day), AgeRules.Age(man.AgeFrom, now, day),
                    FamilyRules.IsChild(woman, now, day), FamilyRules.IsChild(man, now, day), now, day))
                {
                    return;
                }
                man.Partner = woman.Id;
                woman.Partner = man.Id;
                man.PartnerState = woman.PartnerState = SocialRules.StateMarried;
                man.PartnerSince = woman.PartnerSince = now;
                SocialRules.Grow(man, woman, 60);
                changed = true;
                VillagePlugin.Log.LogInfo("[social] " + b.VillageName + ": " +
                    man.Name + " and " + woman.Name + " already share a home: married.");
            }
            foreach (VillagerRecord c in list.Where(x => x.MotherId.Length > 0 && x.FatherId.Length > 0))
            {
                Marry(Rec(living, c.FatherId), Rec(living, c.MotherId), true);
            }
            foreach (KeyValuePair<VillagerRecord, VillagerRecord> p in FamilyRules.Couples(VillageFamily.Houses(list, beds)))
            {
                Marry(p.Value, p.Key, false);
            }
            return changed;
        }

        // A partner who is gone, or who is not a partner back, leaves a
        // widow; two partners of the same sex are undone.
        static bool Widows(List<VillagerRecord> list, double now)
        {
            bool changed = false;
            foreach (VillagerRecord w in list.Where(x => x.IsAlive && x.PartnerState != SocialRules.StateNone))
            {
                VillagerRecord p = Rec(list, w.Partner);
                if (p == null || !p.IsAlive || p.Partner != w.Id || p.Female == w.Female)
                {
                    if (p != null && p.Female == w.Female)
                    {
                        VillagePlugin.Log.LogWarning("[social] " + w.Name +
                            " and " + p.Name + " were partners but are both " +
                            (w.Female ? "women" : "men") + "; undone.");
                        w.Partner = "";
                        w.PartnerState = SocialRules.StateNone;
                        changed = true;
                    }
                    else
                    {
                        SocialRules.Widow(w, now);
                        changed = true;
                    }
                }
            }
            return changed;
        }

        static bool CanChat(VillagerBody x)
        {
            return x.Zdo != null && !x.Downed && !x.Following && !x.Hiding && !x.AlarmRinging
                && !x.BedRest && !x.Talking && !x.SeenBusy(15);
        }

        // Someone owned here who is downed or busy with something another
        // system has them doing.
        static bool BusyHere(VillagerBody x)
        {
            return x.OwnedHere && (x.Downed || x.SeenBusy(7));
        }

        // A spare moment each: two who are close stop and say something
        // appropriate, and the village hears it. One pair per village at a
        // time, and a villager who has just talked waits a while before
        // talking again.
        static bool Talk(VillageBanner b, List<VillagerRecord> living, List<VillagerBody> bodies, double now, double day)
        {
            if (VillageHome.BedTime || EnvMan.IsNight())
            {
                return false;
            }
            if (NextTalk.TryGetValue(b.Id, out float t) && Time.time < t)
            {
                return false;
            }
            // Wait a while before looking again, even when no pair is found.
            NextTalk[b.Id] = Time.time + 20f;
            List<VillagerBody> mill = bodies.Where(x => CanChat(x)
                && (!TalkedAt.TryGetValue(x.VillagerId, out float a) || Time.time - a >= VillagerGap)).ToList();
            VillagerBody bodyA = null, bodyB = null;
            float bestScore = float.MinValue;
            for (int i = 0; i < mill.Count; i++)
            {
                for (int j = i + 1; j < mill.Count; j++)
                {
                    float d = Vector3.Distance(mill[i].transform.position, mill[j].transform.position);
                    bool idle = Idle(mill[i]) && Idle(mill[j]);
                    // Two idle villagers may talk from up to 10 m apart; if either is working the
                    // reach drops to 6 m.
                    if (d > (idle ? IdleReach : TalkReach)) continue;
                    VillagerRecord ra = Rec(living, mill[i].VillagerId), rb = Rec(living, mill[j].VillagerId);
                    if (ra == null || rb == null) continue;
                    // Half the bond, plus up to 30 random, minus the distance, plus 25 when both
                    // are idle. E.g. bond 40, roll 12, 4 m apart, both idle: 20 + 12 - 4 + 25 =
                    // 53, so idle pairs usually win over working ones.
                    float score = SocialRules.Bond(ra, rb) * 0.5f + (float)Rng.NextDouble() * 30f - d + (idle ? TalkGapMin : 0f);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bodyA = mill[i];
                        bodyB = mill[j];
                    }
                }
            }
            if (bodyA == null)
            {
                return false;
            }
            // A pair has begun talking, so the next begins from this point.
            NextTalk[b.Id] = Time.time + UnityEngine.Random.Range(TalkGapMin, TalkGapMax);
            VillagerRecord recA = Rec(living, bodyA.VillagerId), recB = Rec(living, bodyB.VillagerId);
            TalkFacts facts = Facts(b, recA, recB, bodyA, living, now, day);
            List<KeyValuePair<bool, string>> conv = Idle(bodyA) && Idle(bodyB)
                ? TalkRules.Conversation(facts, Facts(b, recB, recA, bodyB, living, now, day), Rng.Next(), 2 + Rng.Next(3))
                : TalkRules.Lines(facts, Rng.Next()).Select((x, i) => new KeyValuePair<bool, string>(i % 2 == 0, x)).ToList();
            if (conv.Count == 0)
            {
                return false;
            }
            TalkedAt[recA.Id] = TalkedAt[recB.Id] = Time.time;
            if (TalkedAt.Count > 500)
            {
                TalkedAt.Clear();
            }
            List<string> lines = conv.Select(x => x.Value).ToList();
            string payload = string.Join("\u001F", new[] { b.Id, recA.Id, recB.Id }
                .Concat(conv.Select(x => (x.Key ? "A" : "B") + x.Value)).ToArray());
            // When both bodies are owned here and no peer is within 40 m of either, nobody else
            // could see the talk, so it plays locally and no RPC is sent.
            if (bodyA.OwnedHere && bodyB.OwnedHere
                && VillageKeepAlive.NoPeerNear(bodyA.transform.position, 40f)
                && VillageKeepAlive.NoPeerNear(bodyB.transform.position, 40f))
            {
                OnTalk(0, payload);
            }
            else if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcTalk, payload);
            }
            // The ids are ordered so that A-with-B and B-with-A share one cooldown key.
            string pair = string.CompareOrdinal(recA.Id, recB.Id) < 0 ? recA.Id + "|" + recB.Id : recB.Id + "|" + recA.Id;
            if (!PairGrewAt.TryGetValue(pair, out float seen) || Time.time - seen >= 600f)
            {
                PairGrewAt[pair] = Time.time;
                SocialRules.Grow(recA, recB, SocialRules.TalkPoints);
            }
            if (PairGrewAt.Count > 2000)
            {
                PairGrewAt.Clear();
            }
            // A good talk is one feeling among others, remembered like any
            // other mood.
            VillageMood.Remember(recA, "talk", recB.Id, SocialRules.TalkMood, SocialRules.TalkDays, "A good talk with " + First(recB));
            VillageMood.Remember(recB, "talk", recA.Id, SocialRules.TalkMood, SocialRules.TalkDays, "A good talk with " + First(recA));
            VillagePlugin.Debug("[social] " + b.VillageName + ": " + recA.Name + " and " + recB.Name +
                " talk (" + string.Join(" / ", lines.ToArray()) + ").");
            return true;
        }

        // What one speaker knows when talking to another: who they are, what
        // they have lived through lately, and what the village saga says.
        static TalkFacts Facts(VillageBanner b, VillagerRecord a, VillagerRecord c, VillagerBody bodyA, List<VillagerRecord> living, double now, double day)
        {
            TalkFacts f = new TalkFacts
            {
                Speaker = a.Name, Listener = c.Name,
                SpeakerMood = a.Mood, ListenerMood = c.Mood,
                SpeakerRole = a.Role, ListenerRole = c.Role,
                SpeakerTraits = a.Traits, ListenerTraits = c.Traits,
                SpeakerElder = AgeRules.IsElder(AgeRules.Age(a.AgeFrom, now, day)),
                ListenerElder = AgeRules.IsElder(AgeRules.Age(c.AgeFrom, now, day)),
                SpeakerProblem = ProblemRules.IsProblem(bodyA.DoingNow) ? bodyA.DoingNow : "",
                SpeakerMemories = MoodRules.Decode(a.Memories).Where(m => m.Until > now && m.Kind != "talk").ToList(),
                Bond = SocialRules.Bond(a, c),
            };
            f.RecentSaga = VillageSaga.Of(b)
                .Where(e => now - e.At < 2 * day && e.Kind != "mood")
                .OrderByDescending(e => e.At).Select(e => e.Text).Take(3).ToList();
            // Gossip about a courting couple who are not the two talking.
            VillagerRecord g = living.FirstOrDefault(x => x.PartnerState == SocialRules.StateCourting && x.Female
                && x.Id != a.Id && x.Id != c.Id && x.Partner != a.Id && x.Partner != c.Id);
            if (g != null)
            {
                VillagerRecord h = Rec(living, g.Partner);
                if (h != null)
                {
                    f.Gossip = First(h) + " and " + First(g);
                }
            }
            return f;
        }

        // A talk on this machine: both stop to talk unless busy here, and the
        // lines are shown when the local player is near.
        public static void OnTalk(long sender, string payload)
        {
            string[] p = (payload ?? "").Split('\u001F');
            // The shortest valid payload is three ids and one line.
            if (p.Length < 4) return;
            VillagerBody bodyA = VillagerBody.All.FirstOrDefault(x => x != null && x.VillageId == p[0] && x.VillagerId == p[1]);
            VillagerBody bodyB = VillagerBody.All.FirstOrDefault(x => x != null && x.VillageId == p[0] && x.VillagerId == p[2]);
            if (bodyA == null || bodyB == null)
            {
                return;
            }
            List<string> lines = p.Skip(3).ToList();
            // Each line shows for 3.2 s, matching the wait in SayLines, plus 1.5 s of slack. E.g.
            // 4 lines: 4 × 3.2 + 1.5 = 14.3 s.
            float talkSeconds = lines.Count * 3.2f + 1.5f;
            // The lines still show when one of them is busy here; only the stopping to face each
            // other is skipped.
            if (!BusyHere(bodyA) && !BusyHere(bodyB))
            {
                bodyA.StartTalk(bodyB, talkSeconds);
                bodyB.StartTalk(bodyA, talkSeconds);
            }
            if (Player.m_localPlayer == null || !VillageConfig.ShowBubbles.Value)
            {
                return;
            }
            if (Vector3.Distance(Player.m_localPlayer.transform.position, bodyA.transform.position) > 30f)
            {
                return;
            }
            VillagePlugin.Instance.StartCoroutine(SayLines(bodyA, bodyB, lines));
        }

        static IEnumerator SayLines(VillagerBody a, VillagerBody c, List<string> lines)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];
                // A line marked "B" is the listener's and any other mark is the speaker's. An
                // empty line falls back to alternating by position.
                bool speaker = line.Length > 0 ? line[0] != 'B' : i % 2 == 0;
                if (line.Length > 0 && (line[0] == 'A' || line[0] == 'B'))
                {
                    line = line.Substring(1);
                }
                VillagerBody who = speaker ? a : c;
                if (who != null)
                {
                    VillagerFeelings.Say(who, line, 3.4f);
                }
                yield return new WaitForSeconds(3.2f);
            }
        }

        // Evenings: two who sit close together grow their bond, once a day
        // per pair.
        static bool FireBonds(VillageBanner b, List<VillagerRecord> living, List<VillagerBody> bodies, double now, double day)
        {
            // The whole-day index; e.g. now = 2.5 days' worth of seconds gives 2. Pair keys and
            // the courting check both use it.
            int simDay = (int)(now / day);
            bool changed = false;
            // Seen busy within 16 s but not within the last 1 s.
            List<VillagerBody> sitting = bodies.Where(x => x.SeenBusy(16)
                && !x.SeenBusy(1)).ToList();
            for (int i = 0; i < sitting.Count; i++)
            {
                for (int j = i + 1; j < sitting.Count; j++)
                {
                    if (Vector3.Distance(sitting[i].transform.position,
                        sitting[j].transform.position) <= 5f)
                    {
                        // A pair of ids is read as the same regardless of
                        // the order its two villagers are named in.
                        string key = simDay + "|" + string.Join("|",
                            new[] { sitting[i].VillagerId, sitting[j].VillagerId }
                                .OrderBy(x => x).ToArray());
                        if (FireBonded.Add(key))
                        {
                            if (FireBonded.Count > 3000)
                            {
                                FireBonded.Clear();
                            }
                            SocialRules.Grow(Rec(living, sitting[i].VillagerId),
                                Rec(living, sitting[j].VillagerId), SocialRules.FirePoints);
                            changed = true;
                        }
                    }
                }
            }
            return changed;
        }

        // Once a day, before evening, unwed grown-ups may start courting the
        // free one they are closest to; in the evening, couples ready to wed
        // are married when both are about and well.
        static bool Courting(VillageBanner b, List<VillagerRecord> living, List<VillagerBody> bodies,
            Dictionary<string, VillageBeds.BedInfo> beds, double now, double day)
        {
            bool changed = false;
            int simDay = (int)(now / day);
            // At most once per sim day, and only in daytime. The day is written first, so a pass
            // that starts no courtship is not retried.
            if (!VillageHome.BedTime && !VillageHome.Evening && b.Zdo.GetInt(KeyCourtDay, -1) != simDay)
            {
                b.Zdo.Set(KeyCourtDay, simDay);
                HashSet<string> ids = new HashSet<string>(living.Select(x => x.Id));
                foreach (VillagerRecord v in living)
                {
                    // Bonds with villagers no longer alive are dropped once a day.
                    string prune = SocialRules.Prune(v.Bonds, ids);
                    if (prune != v.Bonds)
                    {
                        v.Bonds = prune;
                        changed = true;
                    }
                }
                List<VillagerRecord> single = living.Where(x => x.State == VillagerState.Home && x.PartnerState == SocialRules.StateNone).ToList();
                // Women go in random order, so no one gets first pick every day. Each takes the
                // suitable man she is closest to, with a 50% chance of starting.
                foreach (VillagerRecord w in single.Where(x => x.Female).OrderBy(x => Rng.Next()))
                {
                    // The man's PartnerState is read fresh, so a man taken earlier in this loop is
                    // skipped.
                    VillagerRecord m = single.Where(x => !x.Female && x.PartnerState == SocialRules.StateNone
                        && SocialRules.CanCourt(w, x,
                            AgeRules.Age(w.AgeFrom, now, day), AgeRules.Age(x.AgeFrom, now, day),
                            FamilyRules.IsChild(w, now, day), FamilyRules.IsChild(x, now, day), now, day))
                        .OrderByDescending(x => SocialRules.Bond(w, x)).FirstOrDefault();
                    if (m != null && Rng.NextDouble() <= 0.5)
                    {
                        SocialRules.StartCourting(w, m, now);
                        changed = true;
                        VillageNet.NoticeSmall(First(m) + " and " + First(w) + " are courting.", b.Position);
                        VillageSaga.Add(b, "family", m.Name + " and " + w.Name + " began courting.");
                        VillagePlugin.Log.LogInfo("[social] " + b.VillageName + ": " + m.Name + " and " + w.Name +
                            " are courting (bond " + SocialRules.Bond(w, m) + ").");
                    }
                }
            }
            if (VillageHome.Evening)
            {
                foreach (VillagerRecord w in living.Where(x => x.Female && x.PartnerState == SocialRules.StateCourting).ToList())
                {
                    VillagerRecord m = Rec(living, w.Partner);
                    // Both must be in state 0, following no one and not downed. A couple that
                    // fails is tried again on a later evening tick.
                    if (SocialRules.ReadyToWed(w, m, now, day) && w.State == VillagerState.Home && m.State == VillagerState.Home
                        && w.Following == 0 && m.Following == 0
                        // Nobody who is downed.
                        && !bodies.Any(x => x.VillagerId == w.Id && x.Downed)
                        && !bodies.Any(x => x.VillagerId == m.Id && x.Downed))
                    {
                        SocialRules.Wed(w, m, now);
                        changed = true;
                        string couple = First(m) + " and " + First(w);
                        VillageSaga.Add(b, "family", m.Name + " and " + w.Name + " were married.");
                        VillagePlugin.Log.LogInfo("[social] " + b.VillageName + ": " + m.Name + " and " + w.Name +
                            " are married.");
                        Schedule(b, "wedding", couple, m.Id, w.Id);
                        // Only a warning is given. The couple's beds are not moved here.
                        if (!SameRoom(w, m, beds))
                        {
                            VillageNet.Notice(couple +
                                " are married. Give them two beds in one room with E on a villager bed.", b.Position);
                        }
                    }
                }
            }
            return changed;
        }

        // Whether the two beds stand in the same house room.
        static bool SameRoom(VillagerRecord w, VillagerRecord m, Dictionary<string, VillageBeds.BedInfo> beds)
        {
            int Room(string id)
            {
                // Room 0 stands for "no known room", so two bedless partners never count as
                // sharing one.
                if (id.Length <= 0 || !beds.TryGetValue(id, out VillageBeds.BedInfo info)
                    || info.Bed == null)
                {
                    return 0;
                }
                return VillagerHouses.Locate(VillageHome.SleepSpot(info.Bed.transform.position));
            }
            int r = Room(w.BedId);
            return r != 0 && r == Room(m.BedId);
        }

        // A couple who sleep in different rooms move into one room with two
        // free beds, preferring a room where fewer others must share and one
        // of their own rooms when it is as good.
        static bool Home(VillageBanner b, VillagerRecord w, VillagerRecord m,
            List<VillagerRecord> living, Dictionary<string, VillageBeds.BedInfo> beds, bool tell)
        {
            Dictionary<string, int> roomOf = new Dictionary<string, int>();
            foreach (KeyValuePair<string, VillageBeds.BedInfo> kv in beds)
            {
                // Ready beds plus the couple's own current beds, whatever their status, so that
                // staying put stays possible.
                if (kv.Value.Bed != null && (kv.Value.Status == BedStatus.Ready
                    || (kv.Key.Length > 0 && (kv.Key == w.BedId || kv.Key == m.BedId))))
                {
                    roomOf[kv.Key] = VillagerHouses.Locate(VillageHome.SleepSpot(kv.Value.Bed.transform.position));
                }
            }
            int Room(string bedId) { return bedId.Length > 0 && roomOf.TryGetValue(bedId, out int r) ? r : 0; }
            int wr = Room(w.BedId), mr = Room(m.BedId);
            if (wr != 0 && wr == mr)
            {
                return false;
            }
            HashSet<string> taken = new HashSet<string>(living.Where(x => x.BedId.Length > 0).Select(x => x.BedId));
            // Neither partner nor their children counts against a room.
            bool StaysPut(VillagerRecord x) { return x == w || x == m || x.MotherId == w.Id || x.FatherId == m.Id || x.MotherId == m.Id || x.FatherId == w.Id; }
            int bestRoom = 0;
            int bestCost = int.MaxValue;
            List<string> bestFree = null;
            foreach (IGrouping<int, KeyValuePair<string, int>> g in roomOf.Where(kv => kv.Value != 0).GroupBy(kv => kv.Value))
            {
                List<string> free = g.Select(kv => kv.Key).Where(k => !taken.Contains(k) || k == w.BedId || k == m.BedId).ToList();
                if (free.Count >= 2)
                {
                    // Each other occupant costs 10, and a room that is neither partner's costs 1
                    // extra. So the fewest outsiders wins first, and a tie goes to one of their
                    // own rooms. E.g. an empty stranger room costs 1 and the wife's room with one
                    // lodger costs 10, so the empty room wins.
                    int cost = living.Count(x => !StaysPut(x) && Room(x.BedId) == g.Key) * 10 + (g.Key == wr || g.Key == mr ? 0 : 1);
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        bestRoom = g.Key;
                        bestFree = free;
                    }
                }
            }
            string couple = First(m) + " and " + First(w);
            if (bestFree == null)
            {
                if (tell)
                {
                    VillageNet.Notice(couple + " need a house with two free beds to live together.", b.Position);
                }
                return false;
            }
            // If the chosen room is already one partner's, that partner keeps their bed and only
            // the other moves.
            if (bestRoom == wr)
            {
                m.BedId = bestFree.First(k => k != w.BedId);
            }
            else if (bestRoom == mr)
            {
                w.BedId = bestFree.First(k => k != m.BedId);
            }
            else
            {
                w.BedId = bestFree[0];
                m.BedId = bestFree[1];
            }
            VillageNet.NoticeSmall(couple + " moved in together.", b.Position);
            VillagePlugin.Log.LogInfo("[social] " + b.VillageName + ": " + couple +
                " moved in together (room " + bestRoom + ", " + (bestCost >= 10 ? "with others" : "their own") + ").");
            return true;
        }

        // ===========================================================
        // Feasts: read off the village, done by the people of it.
        // ===========================================================

        // Adds a feast to the village's saved queue.
        public static void Schedule(VillageBanner b, string kind, string subject, params string[] ids)
        {
            if (b?.Zdo == null) return;
            b.Zdo.Set(KeyFeastNext, FeastRules.Enqueue(
                b.Zdo.GetString(KeyFeastNext, ""), kind, subject, ids));
            VillagePlugin.Log.LogInfo("[feast] " + b.VillageName + ": a feast (" + kind + ", " +
                subject + ") for an evening; waiting " + b.Zdo.GetString(KeyFeastNext, "") + ".");
        }

        // The standing feast, if there is one and it has not run out.
        public static bool FeastNow(VillageBanner b, out string kind, out string subject, out Vector3 at)
        {
            kind = subject = "";
            at = Vector3.zero;
            string n = b?.Zdo?.GetString(KeyFeastNow, "") ?? "";
            if (n.Length == 0) return false;
            string[] s = n.Split('|');
            var inv = CultureInfo.InvariantCulture;
            // A feast that is malformed or past its end counts as no feast. Callers then treat a
            // stored string with no live feast as finished.
            if (s.Length < 6
                || !double.TryParse(s[2], NumberStyles.Float, inv, out double end)
                || VillageHome.Now > end) return false;
            kind = s[0];
            subject = s[1];
            // Position parse failures leave that axis at 0.
            float.TryParse(s[3], NumberStyles.Float, inv, out at.x);
            float.TryParse(s[4], NumberStyles.Float, inv, out at.y);
            float.TryParse(s[5], NumberStyles.Float, inv, out at.z);
            return true;
        }

        // The feasts: bosses newly felled and a new village level are
        // queued, a feast that has run out is remembered and cleared, the
        // next in the queue begins in the evening, and who stands at the
        // feast is counted as having come.
        static bool Feasts(VillageBanner b, List<VillagerRecord> list, List<VillagerRecord> living, List<VillagerBody> bodies, double now, double day)
        {
            bool changed = false;
            ZDO o = b.Zdo;
            HashSet<string> keys = new HashSet<string>(o.GetString(KeyBossKeys, "").Split(',').Where(x => x.Length > 0));
            if (ZoneSystem.instance != null)
            {
                // A world with bosses already beaten when this village is
                // first feasted does not feast them all at once: the
                // first pass just writes down which are beaten already,
                // and the list is gained on from there.
                bool firstLook = o.GetString(KeyBossKeys, "\x0001") == "\x0001";
                foreach (string key in VillageHome.BossKeys)
                {
                    if (ZoneSystem.instance.GetGlobalKey(key) && !keys.Contains(key))
                    {
                        keys.Add(key);
                        // Boss keys already set on the first look are recorded without a feast.
                        if (!firstLook) Schedule(b, "boss", BossName(key));
                    }
                }
                o.Set(KeyBossKeys, string.Join(",", keys.ToArray()));
            }
            // A village level it has not reached before.
            int known = o.GetInt(KeyFeastLevel, 0);
            // 0 means the level has never been recorded.
            if (known == 0)
            {
                // Recorded without being thrown, so only a later raise of
                // the level is worth a day of its own.
                o.Set(KeyFeastLevel, b.Level);
            }
            else if (b.Level > known)
            {
                o.Set(KeyFeastLevel, b.Level);
                Schedule(b, "level", b.Tier.Name.ToLowerInvariant());
            }
            // A feast that has run out: remembered and cleared.
            string storedFeast = o.GetString(KeyFeastNow, "");
            // A stored feast that FeastNow rejects has ended, or can't be read. Either way it is
            // closed out here exactly once, since both keys are cleared next.
            if (storedFeast.Length > 0 && !FeastNow(b, out _, out _, out _))
            {
                string[] f = storedFeast.Split('|');
                string kind = f[0], subject = f.Length > 1 ? f[1] : "";
                HashSet<string> ids = new HashSet<string>(
                    f.Length > 6 ? f[6].Split(',').Where(x => x.Length > 0) : Enumerable.Empty<string>());
                HashSet<string> att = new HashSet<string>(
                    o.GetString(KeyFeastAtt, "").Split(',').Where(x => x.Length > 0));
                o.Set(KeyFeastNow, "");
                o.Set(KeyFeastAtt, "");
                FeastRules.Mood(kind, out int m, out double until, out int boon, out double bonus);
                List<VillagerRecord> there = living.Where(x => att.Contains(x.Id)).ToList();
                foreach (VillagerRecord v in there)
                {
                    // One memory of it for each who came.
                    VillageMood.Remember(v, "feast", kind, m, until,
                        FeastRules.MemoryText(kind, subject));
                }
                if (boon > 0)
                {
                    // The parents of a birth and the couple of a wedding:
                    // the event they were there for, over their own.
                    foreach (VillagerRecord v in living.Where(x =>
                        kind == "wedding"
                            ? (ids.Contains(x.Id) && x.PartnerState == SocialRules.StateMarried)
                            : list.Any(c => ids.Contains(c.Id) && (c.MotherId == x.Id || c.FatherId == x.Id))))
                    {
                        VillageMood.Remember(v, "feast-special", kind, boon, bonus,
                            kind == "wedding" ? "Our wedding day" : "Our child is born");
                    }
                }
                // Everyone who came grows closer to everyone else who came.
                for (int i = 0; i < there.Count; i++)
                {
                    for (int j = i + 1; j < there.Count; j++)
                    {
                        SocialRules.Grow(there[i], there[j], SocialRules.FeastPoints);
                    }
                }
                changed = true;
                VillageHome.MarkStructural(b);
                VillagePlugin.Log.LogInfo("[feast] " + b.VillageName + ": the feast is over; " +
                    there.Count + " came.");
            }
            // The feast in the queue, if there is one and it is evening, and
            // never a second one while another is still under way.
            string queue = o.GetString(KeyFeastNext, "");
            // Run after the close-out above, so a feast that ends this tick can let the next one
            // start on the same tick.
            if (queue.Length > 0 && VillageHome.Evening && !FeastNow(b, out _, out _, out _))
            {
                var next = FeastRules.Dequeue(ref queue);
                o.Set(KeyFeastNext, queue);
                if (next != null)
                {
                    string kind = next.Kind;
                    string subject = next.Subject;
                    Vector3 at = FeastPlace(b);
                    // The feast lasts 0.11 of a day from its start.
                    double end = now + 0.11 * day;
                    var inv = CultureInfo.InvariantCulture;
                    o.Set(KeyFeastNow, kind + "|" + subject + "|" + end.ToString("R", inv) + "|" +
                        at.x.ToString("R", inv) + "|" + at.y.ToString("R", inv) + "|" + at.z.ToString("R", inv) + "|" + string.Join(",", next.Ids.ToArray()));
                    o.Set(KeyFeastAtt, "");
                    VillageNet.Notice(FeastRules.Notice(kind, b.VillageName, subject), b.Position);
                    VillageSaga.Add(b, "feast", FeastRules.Saga(kind, subject));
                    VillagePlugin.Log.LogInfo("[feast] " + b.VillageName + ": the feast for " + kind +
                        " (" + subject + ") begins at " + at + ".");
                }
            }
            // Who has come to it: a villager of this village who is free and
            // stands at the feast.
            if (FeastNow(b, out _, out _, out Vector3 feastAt))
            {
                // Attendance is a set, so a villager is counted once however many ticks they stand
                // there.
                HashSet<string> att = new HashSet<string>(o.GetString(KeyFeastAtt, "")
                    .Split(',').Where(x => x.Length > 0));
                bool added = false;
                foreach (VillagerBody x in bodies)
                {
                    if (x.SeenBusy(1) || VillageRules.DistanceXZ(x.transform.position.x, x.transform.position.z,
                            feastAt.x, feastAt.z) >= IdleReach)
                    {
                        continue;
                    }
                    added |= att.Add(x.VillagerId);
                }
                if (added)
                {
                    o.Set(KeyFeastAtt, string.Join(",", att.ToArray()));
                }
            }
            return changed;
        }

        static string BossName(string key)
        {
            switch (key)
            {
                case "defeated_eikthyr": return "Eikthyr";
                case "defeated_gdking": return "The Elder";
                case "defeated_bonemass": return "Bonemass";
                case "defeated_dragon": return "Moder";
                case "defeated_goblinking": return "Yagluth";
                case "defeated_queen": return "The Queen";
                case "defeated_fader": return "Fader";
                default: return "a great foe";
            }
        }

        // The nearest burning fire or hearth outside any house within 15 m
        // of the banner, or the banner itself when there is none.
        static Vector3 FeastPlace(VillageBanner b)
        {
            Vector3 v = b.Position;
            Fireplace best = null;
            // Only fires closer than 15 m count; each nearer one shrinks the limit.
            float bestDist = 15f;
            foreach (Fireplace f in Jobs.SceneCache.All<Fireplace>(5f))
            {
                if (f == null || !f.IsBurning()) continue;
                string name = Utils.GetPrefabName(f.gameObject).ToLowerInvariant();
                // The name must hold "fire" or "hearth", and torches and ovens are left out even
                // when they match.
                if ((!name.Contains("fire") && !name.Contains("hearth")) || name.Contains("torch") || name.Contains("oven")) continue;
                float d = VillageRules.DistanceXZ(f.transform.position.x, f.transform.position.z, v.x, v.z);
                if (d >= bestDist) continue;
                int room = VillagerHouses.Locate(f.transform.position);
                // Fires inside a house are skipped.
                if (room != 0)
                {
                    continue;
                }
                bestDist = d;
                best = f;
            }
            return best != null ? best.transform.position : v;
        }

        // On each client, once a second: villagers at a feast near the local
        // player play emotes, and now and then one raises a toast.
        public static void FeastVisuals()
        {
            // Throttled to once a second per client.
            if (Time.time < _fxAt || Player.m_localPlayer == null)
            {
                return;
            }
            _fxAt = Time.time + 1f;
            Vector3 play = Player.m_localPlayer.transform.position;
            foreach (VillageBanner b in VillageBanner.All)
            {
                // Only villages within 80 m of the local player are animated.
                if (b == null || !b.IsValid || Vector3.Distance(b.Position, play) > 80f)
                {
                    continue;
                }
                if (!FeastNow(b, out string kind, out string subject, out Vector3 at))
                {
                    continue;
                }
                foreach (VillagerBody x in VillagerBody.All)
                {
                    if (x == null || x.VillageId != b.Id || x.SeenBusy(1)
                        || VillageRules.DistanceXZ(x.transform.position.x, x.transform.position.z, at.x, at.z) > 9f)
                    {
                        continue;
                    }
                    // Someone on the move is not standing at the feast.
                    if (x.Humanoid != null && x.Humanoid.GetVelocity().magnitude > 0.6f) continue;
                    if (NextFx.TryGetValue(x, out float t) && Time.time < t) continue;
                    // Each villager waits 6 to 14 s between emotes, so they stay out of step.
                    NextFx[x] = Time.time + UnityEngine.Random.Range(6f, 14f);
                    // Entries for destroyed bodies are pruned only once the map passes 200
                    // entries.
                    if (NextFx.Count > 200)
                    {
                        foreach (VillagerBody k in NextFx.Keys.Where(k => k == null).ToList())
                        {
                            NextFx.Remove(k);
                        }
                    }
                    // Each on their own time: now and then a dance, otherwise
                    // one of the one-shots.
                    x.PlayEmote(UnityEngine.Random.value < 0.15f ? "dance" : OneShots[UnityEngine.Random.Range(0, OneShots.Length)]);
                    if (VillageConfig.ShowBubbles.Value && UnityEngine.Random.value < 0.35f
                        && Vector3.Distance(x.transform.position, play) < 30f)
                    {
                        // At most one toast line per village every two seconds.
                        if (!NextToast.TryGetValue(b.Id, out float u) || Time.time >= u)
                        {
                            NextToast[b.Id] = Time.time + 2f;
                            VillagerFeelings.Say(x, FeastRules.Toast(kind, subject, UnityEngine.Random.Range(0, 100)), 4f);
                        }
                    }
                }
            }
        }
    }
}
