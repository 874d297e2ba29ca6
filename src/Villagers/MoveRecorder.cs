// Movement & animation recorder. Logs every villager's actual movement,
// animator state and what it steers toward, to one CSV.
//
// What to read out of it:
//   - speed vs the animator's run/walk state,
//   - the runinplace flag (a run animation while barely moving),
//   - detours taken and gates opened,
//   - the branch and destination, so the glitch lands on an activity.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// Sample is called for each villager and throttles itself per villager to one CSV row every
    /// Every seconds. Rows collect in the Rows buffer and reach the file only through Flush, while
    /// Stats summarises the per-villager Track totals. Start has to run first, because Sample does
    /// nothing while On is false.
    /// </summary>
    internal static class MoveRecorder
    {
        /// <summary>
        /// Sampling interval in seconds. It is also the dt assumed for a villager's first sample
        /// and the unit that scales the run-in-place threshold.
        /// </summary>
        public const float Every = 0.5f;
        public static bool On { get; private set; }
        /// <summary>
        /// Time.time at Start; the CSV t column and the duration in Stats are both measured from
        /// it.
        /// </summary>
        private static float _startedAt;

        private class Track
        {
            public string Name;
            public Vector3 Last;
            public Vector3 StuckFrom;
            public bool InStuck, LastRip;
            public float Walked, Seconds;
            public int Samples, Stuck, RunInPlace, Jitter, JogNear, Teleports, High;
            /// <summary>
            /// Snapshots of the villager's own lifetime counters, so Stats can report only the
            /// detours and door openings made since recording began.
            /// </summary>
            public int DetoursAtStart, DoorsAtStart;            // read at the end
            public float StuckSeconds;
            /// <summary>
            /// -1 means there is no previous sample yet, or no open stuck window.
            /// </summary>
            public float LastAt = -1f, StuckSince = -1f;
            /// <summary>
            /// NaN means no heading has been measured yet. Starting LastReversal at -10 keeps the
            /// first reversal outside the 2 s jitter window.
            /// </summary>
            public float LastHeading = float.NaN, LastReversal = -10f;
            public readonly Dictionary<string, int> Branches = new Dictionary<string, int>();
        }
        /// <summary>
        /// Keyed by Unity instance ID and emptied only by Start.
        /// </summary>
        private static readonly Dictionary<int, Track> Tracks = new Dictionary<int, Track>();

        private static readonly StringBuilder Rows = new StringBuilder();
        private static string FilePath => Path.Combine(BepInEx.Paths.BepInExRootPath, "txcv_moves.csv");

        // BaseAI keeps its path and last find result in private fields; the CSV
        // logs whether the villager is still following one.
        private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> AiPath =
            AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");
        private static readonly AccessTools.FieldRef<BaseAI, bool> LastFindOk =
            AccessTools.FieldRefAccess<BaseAI, bool>("m_lastFindPathResult");

        /// <summary>
        /// Resets all tracks and overwrites the file with a header line. If that write fails, it is
        /// ignored and later Flush calls still append to the same path.
        /// </summary>
        public static void Start()
        {
            Tracks.Clear();
            // Drops rows a previous run never flushed, so they can't land under the new header.
            Rows.Length = 0;
            On = true;
            _startedAt = Time.time;
            try
            {
                File.WriteAllText(FilePath,
                    "t,name,x,y,z,branch,speed,vel,walk,alerted,tx,tz,tdist,above,flags,mode,path,pathok\n");
            }
            catch { }
            VillagePlugin.Log.LogInfo("[moverec] recording started.");
        }

        public static void Stop()
        {
            // Flushes before clearing On, so rows still buffered are written.
            Flush();
            On = false;
            VillagePlugin.Log.LogInfo("[moverec] recording stopped.");
        }

        public static void Flush()
        {
            if (Rows.Length == 0) return;
            try { File.AppendAllText(FilePath, Rows.ToString()); }
            catch (Exception e) { VillagePlugin.Log.LogWarning("[moverec] can't write: " + e.Message); }
            // The buffer is cleared even when the write failed, so those rows are dropped rather
            // than retried.
            Rows.Length = 0;
        }

        public static void Sample(VillagerBody b)
        {
            if (!On || b == null || b.Humanoid == null) return;
            int id = b.GetInstanceID();
            // A new track is created before the throttle check. With LastAt at -1, a villager's
            // first call always records a row.
            if (!Tracks.TryGetValue(id, out Track tr))
                Tracks[id] = tr = new Track { Name = b.VillagerName,
                    DetoursAtStart = b.Mover != null ? b.Mover.Detours : 0, DoorsAtStart = b.DoorOpens };
            // Throttle example: with the last sample at t=10.0, a call at 10.3 returns and a call
            // at 10.5 records.
            if (tr.LastAt >= 0 && Time.time - tr.LastAt < Every) return;

            Vector3 pos = b.transform.position;
            // On the first sample there is no previous time, so dt is Every and moved is 0.
            float dt = tr.LastAt < 0 ? Every : Time.time - tr.LastAt;
            var flags = new List<string>();

            float moved = tr.LastAt < 0 ? 0f : VillageRules.DistanceXZ(pos.x, pos.z, tr.Last.x, tr.Last.z);
            // The 0.01 floor keeps speed finite if dt were ever zero.
            float speed = moved / Mathf.Max(0.01f, dt);
            float vel = b.Humanoid.GetVelocity().magnitude;
            MonsterAI monster = b.GetComponent<MonsterAI>();
            bool alerted = monster != null && monster.IsAlerted();
            string branch = b.BranchName;

            // Where the point we actually steer toward is.
            bool steering = b.Mover != null && b.Mover.Active;
            // The destination is the mover's target while it steers, otherwise the walk's end
            // point, otherwise the home stored in the ZDO. Without any of these it falls back to
            // the current position, which gives tDist 0.
            Vector3 dest = steering ? b.Mover.Target
                : (b.Walk != null ? b.Walk.To : b.Zdo.GetVec3("txcv_home", pos));
            float tDist = VillageRules.DistanceXZ(pos.x, pos.z, dest.x, dest.z);
            float above = 0f;
            if (ZoneSystem.instance != null)
                above = pos.y - ZoneSystem.instance.GetGroundHeight(pos);

            if (tr.LastAt >= 0)
            {
                // A jump larger than 4 m, or 12 m/s × dt, counts as a teleport. At dt 0.5 the
                // limit is max(4, 6) = 6 m. Such a jump is kept out of Walked and out of the
                // heading checks.
                if (moved > Mathf.Max(4f, 12f * dt))
                {
                    tr.Teleports++; flags.Add("teleport");
                }
                else
                {
                    tr.Walked += moved;

                    // Moving fast by the animator while barely moving at all.
                    bool rip = vel > 0.5f && moved < 0.1f * (dt / Every);
                    if (rip && tr.LastRip) { tr.RunInPlace++; flags.Add("runinplace"); }
                    tr.LastRip = rip;

                    // Steps of 0.15 m or less leave the heading unchanged, so standing still
                    // doesn't produce reversals.
                    if (moved > 0.15f)
                    {
                        float heading = Mathf.Atan2(pos.x - tr.Last.x, pos.z - tr.Last.z) * Mathf.Rad2Deg;
                        if (!float.IsNaN(tr.LastHeading) &&
                            Mathf.Abs(Mathf.DeltaAngle(heading, tr.LastHeading)) > 120f && !alerted)
                        {
                            // A reversal is a heading change above 120°. Jitter needs two
                            // reversals less than 2 s apart, and reversals while alerted are
                            // ignored.
                            if (Time.time - tr.LastReversal < 2f) { tr.Jitter++; flags.Add("jitter"); }
                            tr.LastReversal = Time.time;
                        }
                        tr.LastHeading = heading;
                    }
                }
            }

            // Steering at a point that isn't where the villager is, when it
            // can't get there.
            bool chasing = steering || b.Walk != null;
            if (chasing && tDist > 1.5f && !alerted)
            {
                // Moving more than 0.4 m (in 3D) from the anchor restarts the stuck window.
                // Example: held within 0.4 m for over 3 s, the villager is counted and logged once
                // for that episode, then StuckSeconds adds dt on every later sample.
                if (tr.StuckSince < 0 || Vector3.Distance(pos, tr.StuckFrom) > 0.4f)
                {
                    tr.StuckSince = Time.time; tr.StuckFrom = pos; tr.InStuck = false;
                }
                else if (Time.time - tr.StuckSince > 3f)
                {
                    if (!tr.InStuck)
                    {
                        tr.Stuck++; tr.InStuck = true;
                        VillagePlugin.Log.LogInfo($"[moverec] {b.VillagerName} stuck at ({pos.x:0.0}, {pos.z:0.0}) " +
                            $"[{branch}], target {tDist:0.0} m away.");
                    }
                    tr.StuckSeconds += dt; flags.Add("stuck");
                }
            }
            else { tr.StuckSince = -1f; tr.InStuck = false; }

            // Running instead of walking though the target is close and there's
            // no threat.
            if (!b.Humanoid.GetWalk() && !alerted && vel > 0.5f
                && tDist < VillagerMover.WalkUnder && chasing && b.Threat == null)
            { tr.JogNear++; flags.Add("jognear"); }

            // Standing over 2.5 m above the ground height counts as high.
            if (above > 2.5f) { tr.High++; flags.Add("high"); }

            tr.Samples++; tr.Seconds += dt;
            // An empty branch name is recorded as "?" in both the CSV and the branch mix.
            string branchKey = string.IsNullOrEmpty(branch) ? "?" : branch;
            tr.Branches[branchKey] = (tr.Branches.TryGetValue(branchKey, out int bc) ? bc : 0) + 1;
            tr.Last = pos; tr.LastAt = Time.time;

            var inv = CultureInfo.InvariantCulture;
            // The path column is -1 when there is no MonsterAI and the count of path points
            // otherwise. pathok is 0 without a MonsterAI.
            var path = monster != null ? AiPath(monster) : null;
            bool pathOk = monster != null && LastFindOk(monster);
            // Invariant culture keeps decimals written with '.', so no comma can split a field.
            Rows.Append(string.Format(inv,
                "{0:0.0},{1},{2:0.00},{3:0.00},{4:0.00},{5},{6:0.00},{7:0.00},{8},{9},{10:0.0},{11:0.0},{12:0.0},{13:0.0},{14},{15},{16},{17}\n",
                Time.time - _startedAt, b.VillagerName, pos.x, pos.y, pos.z, branchKey,
                speed, vel, b.Humanoid.GetWalk() ? 1 : 0, alerted ? 1 : 0,
                dest.x, dest.z, tDist, above, string.Join(" ", flags.ToArray()),
                steering ? b.Mover.Mode : "", path != null ? path.Count : -1, pathOk ? 1 : 0));
            // Flushes once the buffer passes 20000 characters, bounding memory between explicit
            // flushes.
            if (Rows.Length > 20000) Flush();
        }

        public static List<string> Stats()
        {
            var lines = new List<string>();
            lines.Add($"Recording {(On ? "on" : "off")}, {Time.time - _startedAt:0} s.");
            foreach (var kv in Tracks)
            {
                var tr = kv.Value;
                var who = VillagerBody.All.FirstOrDefault(x => x != null && x.GetInstanceID() == kv.Key);
                // Detours and doors are differences from the snapshots. They are 0 when the
                // villager is no longer in VillagerBody.All.
                int detours = who != null && who.Mover != null ? who.Mover.Detours - tr.DetoursAtStart : 0;
                int doors = who != null ? who.DoorOpens - tr.DoorsAtStart : 0;
                // Branch shares are the samples per branch over all samples, largest first.
                // Example: 30 of 40 samples gives 75%. Max(1) avoids dividing by zero.
                string mix = string.Join(" ", tr.Branches.OrderByDescending(x => x.Value)
                    .Select(x => $"{x.Key} {100f * x.Value / Mathf.Max(1, tr.Samples):0}%").ToArray());
                lines.Add($"{tr.Name}: {tr.Seconds:0}s, walked {tr.Walked:0} m; " +
                    $"stuck {tr.Stuck}x ({tr.StuckSeconds:0}s), step-asides {detours}, " +
                    $"run-in-place {tr.RunInPlace}, jitter {tr.Jitter}, " +
                    $"jog near {tr.JogNear}, teleports {tr.Teleports}, high {tr.High}, doors {doors}; {mix}");
            }
            return lines;
        }
    }
}
