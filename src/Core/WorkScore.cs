using System;
using System.Collections.Generic;
using System.Text;

namespace MELVINEX.Village.Core
{
    /// <summary>One named piece of a village's work score: "blast furnace 5".</summary>
    public class WorkPart
    {
        public int Points;
        public string Label = "";

        public WorkPart() { }
        public WorkPart(string label, int points) { Label = label ?? ""; Points = points; }
    }

    /// <summary>
    /// How alive a village is.  Pure functions, no Unity: the simulation measures
    /// the world and these rules value it.
    /// </summary>
    public static class WorkScoreRules
    {
        // Stations first, the workers after.
        public const int StationWork = 5;         // an assigned station is at work / producing
        public const int StationBusy = 3;         // assigned, but starved or full
        public const int Cook = 3;
        public const int Farmer = 2;
        public const int Keeper = 1;
        public const int Caretaker = 1;
        public const int Fisher = 1;
        /// <summary>
        /// Lumberjack has no case in Worker, so this value is never returned there.
        /// </summary>
        public const int Lumberjack = 0;          // descriptive only
        /// <summary>
        /// Both are in the same time unit as Refresh, the unit ShouldWrite compares.
        /// </summary>
        public const double Every = 30.0;
        public const double JobRecent = 60.0;
        public const double Refresh = 600.0;      // an unchanged record is written again after this

        /// <summary>One station's part: full when it works, less when it is
        /// processing but cannot work, nothing otherwise.</summary>
        public static int Station(bool hasOrders, bool tenderAvailable,
            bool canWork, bool processing)
        {
            // Without orders or someone to tend it, a station scores nothing, however it is
            // running.
            if (!hasOrders || !tenderAvailable)
            {
                return 0;                       // idle
            }
            if (canWork)
            {
                return StationWork;
            }
            // Only reached when it cannot work; processing but starved or full earns the smaller
            // part.
            if (processing)
            {
                return StationBusy;             // starved/full
            }
            return 0;
        }

        /// <summary>
        /// A resident's worker part for their trade, or 0 when they have nothing to do
        /// or the trade does not score.
        /// </summary>
        public static int Worker(string role, bool hasWork)
        {
            // Checked before the role, so any trade without work scores 0.
            if (!hasWork)
            {
                return 0;                       // nothing to do = not a worker
            }
            switch (role)
            {
                case "cook":
                case "alchemist":
                    return Cook;                // alchemy shares the cook's rank
                case "farmer":
                    return Farmer;
                case "keeper":
                    return Keeper;
                case "idle":
                case "sorter":
                    return Caretaker;
                case "fisher":
                    return Fisher;
                default:
                    return 0;
            }
        }

        /// <summary>The worker part's name: "caretaker" for idle and sorter,
        /// "keeper" for keeper, otherwise the role itself ("worker" when none).</summary>
        public static string WorkerLabel(string role)
        {
            // Idle and sorter share the caretaker label just as they share Caretaker points.
            if (role == "idle" || role == "sorter") { return "caretaker"; }
            if (role == "keeper") { return "keeper"; }
            return String.IsNullOrEmpty(role) ? "worker" : role;
        }

        /// <summary>Sum of the points; null rows and rows without points add nothing.  Pure.</summary>
        public static int Total(IEnumerable<WorkPart> parts)
        {
            int sum = 0;
            if (parts != null)
            {
                foreach (WorkPart part in parts)
                {
                    // Zero or negative parts are left out so a single bad row cannot pull the
                    // total down.
                    if (part != null && part.Points > 0)
                    {
                        sum += part.Points;
                    }
                }
            }
            return sum;
        }

        /// <summary>
        /// Parts with points, largest first, labels as tiebreak.
        /// Pure.
        /// </summary>
        public static List<WorkPart> Sorted(IEnumerable<WorkPart> parts)
        {
            List<WorkPart> kept = new List<WorkPart>();
            if (parts != null)
            {
                foreach (WorkPart part in parts)
                {
                    if (part != null && part.Points > 0)
                    {
                        kept.Add(part);
                    }
                }
            }
            kept.Sort(delegate (WorkPart a, WorkPart b)
            {
                if (a.Points != b.Points)
                {
                    return b.Points.CompareTo(a.Points);        // largest first
                }
                // Ordinal label order makes equal-point ties come out the same on every machine
                // and culture.
                return string.CompareOrdinal(a.Label, b.Label);
            });
            return kept;
        }

        /// <summary>What a patrol's line spends its words on: "blast furnace 5,
        /// cook 3", largest first (ties by label), nothing when nothing works.
        /// Pure.</summary>
        public static string Breakdown(IEnumerable<WorkPart> parts)
        {
            StringBuilder text = new StringBuilder();
            foreach (WorkPart part in Sorted(parts))
            {
                if (text.Length > 0)
                {
                    text.Append(", ");
                }
                // Labels are cleaned here because the breakdown is stored and compared in
                // ShouldWrite.
                text.Append(Clean(part.Label)).Append(' ').Append(part.Points);
            }
            return text.ToString();
        }

        /// <summary>How a score with its breakdown reads: "work 8
        /// (blast furnace 5, cook 3)", bare "work 2" without a breakdown, "no
        /// work" at zero.  Pure.</summary>
        public static string Describe(int score, string breakdown)
        {
            // A zero or negative score reads "no work" even when a breakdown was passed.
            if (score <= 0)
            {
                return "no work";
            }
            return string.IsNullOrEmpty(breakdown)
                ? "work " + score
                : "work " + score + " (" + breakdown + ")";
        }

        /// <summary>A label made safe for the record: delimiters (and line breaks)
        /// become spaces, letters are lowercased and the result is trimmed.
        /// Empty in, "work" out.  Pure.</summary>
        public static string Clean(string label)
        {
            if (String.IsNullOrEmpty(label))
            {
                return "work";
            }
            StringBuilder safe = new StringBuilder(label.Length);
            foreach (char chr in label)
            {
                safe.Append(
                    chr == ':' || chr == ',' || chr == '\n' || chr == '(' || chr == ')' ? ' ' :
                    char.ToLowerInvariant(chr));
            }
            string trimmed = safe.ToString().Trim();
            // A label made only of delimiters and spaces trims to nothing and falls back to
            // "work".
            return trimmed.Length > 0 ? trimmed : "work";
        }

        /// <summary>A record is written on a change, on the first measurement
        /// since it was owned, when it was never written, or when the stored
        /// one has sat past Refresh.  Pure.</summary>
        public static bool ShouldWrite(int score, string breakdown, int oldScore, string oldBreakdown,
            double now, double writtenAt, bool firstSinceOwned)
        {
            // Null and empty breakdowns count as equal, so a missing old record alone does not
            // force a write.
            if (firstSinceOwned || score != oldScore || (breakdown ?? "") != (oldBreakdown ?? ""))
            {
                return true;
            }
            // A writtenAt of zero or below means never written; otherwise an unchanged record
            // written at 100 is written again from 700 on.
            return writtenAt <= 0.0 || now - writtenAt >= Refresh;
        }
    }
}
