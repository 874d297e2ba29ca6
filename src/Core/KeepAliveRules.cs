using System;
using System.Collections.Generic;
using System.Linq;

namespace MELVINEX.Village.Core
{
    /// <summary>One village as the turn system sees it: NearestPeer is 3.4e38 where no player is within earshot, times are seconds on the turn clock (it restarts with the world), -1 is never, Score -1 is unknown until a farm has answered.</summary>
    public class KeepAliveVillage
    {
        public string Id = "";
        public string Name = "";
        public float NearestPeer = float.MaxValue;
        public bool Raid;
        /// <summary>Last time the village was simulated, -1 if never.</summary>
        public double LastSim = -1;
        /// <summary>Last time the village had work to do.</summary>
        public double WorkAt;
        /// <summary>Last time the village had nothing to do.</summary>
        public double IdleWorkAt = -1;
        /// <summary>When the rest after being too heavy ends, -1 if not resting.</summary>
        public double RestUntil = -1;
        /// <summary>How long the rest after the last heavy visit was, for doubling it.</summary>
        public double RestFor;
        /// <summary>Last heavy visit.</summary>
        public double HeavyAt = -1;
        /// <summary>Outputs waiting to be made there, -1 unknown so far.</summary>
        public int Score = -1;
        public string ScoreWhy = "";
        public double ScoreAt;
        /// <summary>Last time such a farm had nothing waiting, -1 never.</summary>
        public double IdleScoreAt = -1;
        /// <summary>Last time the farm had something waiting to be made.</summary>
        public double ScoreBusyAt = -1;
        public int Fake = -1;

        public double FakeAt;
    }

    /// <summary>Pure rules of the turn system, kept apart from the game hooks so they can be tested.</summary>
    public static class KeepAliveRules
    {
        /// <summary>A village inside this of a player is played live, never simulated.</summary>
        public const float CoverRange = 200f;
        /// <summary>A village simulates only clear of this; between the two it does nothing, so one hovering at the edge cannot make it alternate.</summary>
        public const float ClearRange = 260f;
        /// <summary>How long work is remembered after its last hour.</summary>
        public const double WorkRecent = 180d;
        /// <summary>Grace at the start of a visit before a lack of work counts.</summary>
        public const double Warmup = 30d;
        /// <summary>How long without work before a visit is released.</summary>
        public const double IdleLeave = 120d;
        /// <summary>Shortest a visit lasts.</summary>
        public const double MinStay = 180d;
        /// <summary>A heavy visit this close to the last doubles the rest.</summary>
        public const double HeavyAgainWithin = 7200d;
        /// <summary>A rest never grows past this.</summary>
        public const double LongestRest = 14400d;

        public static bool Covered(KeepAliveVillage v)
        {
            return v.NearestPeer <= CoverRange;
        }

        public static bool Clear(KeepAliveVillage v)
        {
            return v.NearestPeer > ClearRange;
        }

        /// <summary>Whether the village had work for the citizens in the last three minutes of its hours.</summary>
        public static bool HadWork(KeepAliveVillage v)
        {
            // Work is counted only if it was seen after the last idle mark and within 180 seconds
            // of the last simulation.
            return v.WorkAt > 0 && v.WorkAt > v.IdleWorkAt && v.LastSim >= 0 && v.LastSim - v.WorkAt <= WorkRecent;
        }

        /// <summary>Whether the village is overdue to have its hours put through; true before it has ever been.</summary>
        public static bool CheckDue(KeepAliveVillage v, double now, double checkEvery)
        {
            return v.LastSim < 0 || now - v.LastSim >= checkEvery;
        }

        public static bool ScoreKnown(KeepAliveVillage v)
        {
            return v.Score >= 0 && v.ScoreAt > 0;
        }

        /// <summary>Whether a simulation for this village would do something: by its farms' count once known, else by whether it had work last time.</summary>
        public static bool WantsWork(KeepAliveVillage v)
        {
            if (!ScoreKnown(v)) return HadWork(v);
            // A known score counts only if it is newer than the last idle report.
            return v.Score > 0 && v.ScoreAt > v.IdleScoreAt;
        }

        /// <summary>How much a village wants to be simulated, for picking it when two are eligible: its farms' count of outputs waiting to be made, 0 for nothing waiting, 1 for work known but not counted.</summary>
        public static int Rank(KeepAliveVillage v)
        {
            if (!WantsWork(v)) return 0;
            // Rank 1 places an uncounted busy village below any counted one with two or more
            // outputs waiting.
            return ScoreKnown(v) ? v.Score : 1;
        }

        /// <summary>Whether the village wants a turn: it has work, or its check is due.</summary>
        public static bool WantsTurn(KeepAliveVillage v, double now, double checkEvery)
        {
            return WantsWork(v) || CheckDue(v, now, checkEvery);
        }

        /// <summary>Counts a farm's answer as recent work when the work it saw is since the given start.</summary>
        public static void NoteScore(KeepAliveVillage v, double visitStart, double now)
        {
            // Only a positive answer given during this visit refreshes ScoreBusyAt.
            if (v.ScoreAt >= visitStart && v.Score > 0) v.ScoreBusyAt = now;
        }

        /// <summary>Whether a cleared, claimed village may be handed a turn right now.</summary>
        public static bool Eligible(KeepAliveVillage v, double now, double checkEvery)
        {
            return Clear(v) && !v.Raid && !Resting(v, now) && WantsTurn(v, now, checkEvery);
        }

        public static bool Resting(KeepAliveVillage v, double now)
        {
            return v.RestUntil > now;
        }

        /// <summary>Puts a village to rest for being too heavy a visit; a further one within HeavyAgainWithin doubles it, taking the rest the village had, and it is never longer than LongestRest.</summary>
        public static void RestHeavy(KeepAliveVillage v, double now, double restSeconds)
        {
            double rest = restSeconds;
            // The rest doubles only with an earlier heavy visit and a positive last rest; from
            // 600, a quick repeat gives 1200.
            if (v.HeavyAt >= 0 && now - v.HeavyAt <= HeavyAgainWithin && v.RestFor > 0)
                rest = v.RestFor * 2;
            if (rest > LongestRest) rest = LongestRest;
            if (rest < 0) rest = 0;

            v.HeavyAt = now;
            v.RestFor = rest;
            v.RestUntil = now + rest;
        }

        /// <summary>The village most worth a turn among the given: highest rank, least recent turn next, ties by id; null when none is eligible.</summary>
        public static KeepAliveVillage Next(IList<KeepAliveVillage> all, string current, double now, double checkEvery)
        {
            KeepAliveVillage best = null;
            // The current village is skipped, so one village never gets two turns back to back
            // here.
            int bestRank = 0;
            foreach (var v in all)
            {
                if (v == null || v.Id == current || !Eligible(v, now, checkEvery)) continue;

                int rank = Rank(v);
                if (best == null || rank > bestRank
                    || (rank == bestRank && (v.LastSim < best.LastSim || (v.LastSim == best.LastSim && string.CompareOrdinal(v.Id, best.Id) < 0))))
                {
                    best = v;
                    bestRank = rank;
                }
            }

            return best;
        }

        public enum Verdict
        {
            Stay,
            PlayerNear,
            Raid,
            Idle,
            Heavy
        }

        /// <summary>Whether the village played live that just ran should be released now; <paramref name="heavy"/> is whether the server called the visit too heavy, which ends it whatever else happened.</summary>
        public static Verdict Judge(KeepAliveVillage cur, double visitStart, double now, bool heavy)
        {
            // The order sets which reason is logged: a nearby player wins over a raid, and a raid
            // over heavy.
            if (Covered(cur)) return Verdict.PlayerNear;
            if (cur.Raid) return Verdict.Raid;
            if (heavy) return Verdict.Heavy;
            // Heavy ends a visit even inside MinStay; idleness cannot.
            if (now - visitStart < MinStay) return Verdict.Stay;

            // The last sign of work counts from the end of the warm-up; a farm that answered
            // this visit can only move it earlier.
            double fresh = cur.WorkAt;
            // A farm that answered zero this visit leaves ScoreBusyAt stale, so fresh drops to 0
            // and the warm-up end decides.
            if (cur.ScoreAt >= visitStart && ScoreKnown(cur)) fresh = Math.Min(fresh, cur.ScoreBusyAt >= visitStart ? cur.ScoreBusyAt : 0);
            // With a visit at 100 and no later work, from is 130, so the visit ends from 250, once
            // MinStay has passed at 280.
            double from = fresh > visitStart + Warmup ? fresh : visitStart + Warmup;
            if (now - from >= IdleLeave) return Verdict.Idle;

            return Verdict.Stay;
        }

        /// <summary>The releasing verdict in words for the log.</summary>
        public static string Why(Verdict v)
        {
            switch (v)
            {
                case Verdict.PlayerNear: return "a player is near";
                case Verdict.Raid: return "a raid is on";
                case Verdict.Idle: return "nothing to do";
                case Verdict.Heavy: return "too heavy for the server";
            }
            return "work to do";
        }
    }
}
