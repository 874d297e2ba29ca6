/*
 * Moves a headless server's reference position from village to village, so each village with no
 * player near it is simulated, raids included. The plugin calls Tick every frame. Tick samples the
 * frame rate through Measure, and every two seconds it refreshes the per-village memory from the
 * known village list and each village's ZDO. It then lets KeepAliveRules decide whether to stay,
 * leave or pick a village, and acts through Run or Leave, both of which move via MoveTo. A
 * Game.FixedUpdate postfix re-applies the chosen position each physics step. Console commands run
 * Act on the server, directly or over routed RPCs from a client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Food;
using MELVINEX.Village.Villagers;
using UnityEngine;

namespace MELVINEX.Village.Village
{
    /// <summary>
    /// Keeps every village alive on a dedicated server while no player is near.
    ///
    /// By default the dedicated server runs villages and raids only near a connected player.
    /// This moves the server's reference position from village to village, so every village in the list is
    /// run together with its raids. A village is only run while no connected player is near it,
    /// so walking up to one hands it over to the player as usual.
    /// </summary>
    internal static class VillageKeepAlive
    {
        /// <summary>
        /// Routed RPC names. A client sends Act with a command text, and the server answers with
        /// Say. Ask takes no text and is answered with the plain status.
        /// </summary>
        private const string RpcAsk = "TXCV_KeepAliveAsk";
        private const string RpcSay = "TXCV_KeepAliveSay";
        private const string RpcAct = "TXCV_KeepAliveAct";
        /// <summary>
        /// Seconds between decision passes in Tick. Measure still runs on every frame.
        /// </summary>
        private const float TickEvery = 2.0f;
        /// <summary>
        /// Metres added to a village's radius when testing whether a random event's position counts
        /// as that village's raid.
        /// </summary>
        private const float RaidMargin = 30f;
        /// <summary>
        /// Cache for the graphics check: -1 means not checked yet, 1 means no graphics device, 0
        /// means one exists.
        /// </summary>
        private static int _noGraphics = -1;

        /// <summary>
        /// True on a dedicated server, or when running without a graphics device.
        /// </summary>
        public static bool Headless
        {
            get
            {
                // Only the device type is cached. The dedicated check below is asked on each call
                // because ZNet.instance changes from world to world.
                if (_noGraphics < 0)
                {
                    _noGraphics = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ? 1 : 0;
                }
                return _noGraphics == 1 || (ZNet.instance != null && ZNet.instance.IsDedicated());
            }
        }

        /// <summary>
        /// The ZNet instance seen on the last Tick. A different instance means a different world,
        /// which triggers Reset so village ids from the old world are not carried over.
        /// </summary>
        private static ZNet _net;
        /// <summary>
        /// _origin is the far-off idle position the server returns to between visits. It is set on
        /// the first active pass, and _haveOrigin keeps Leave from moving there before that.
        /// </summary>
        private static bool _haveOrigin;
        private static Vector3 _origin;
        /// <summary>
        /// Id of the village being run, or null when none is. HoldPosition, Measure, Tick and the
        /// status texts all branch on it.
        /// </summary>
        private static string _current;
        /// <summary>
        /// Network time in seconds when the current visit began. It is handed to KeepAliveRules and
        /// shown as the visit length.
        /// </summary>
        private static double _visitStart;
        /// <summary>
        /// Position of the current village, copied in Run so HoldPosition needs no dictionary
        /// lookup each step.
        /// </summary>
        private static Vector3 _currentPos;
        /// <summary>
        /// Countdown to the next decision pass. Admin commands set it to zero to force a pass on
        /// the next frame.
        /// </summary>
        private static float _timer;
        /// <summary>
        /// Admin-set pretended frame rates, one for while a village runs and one for idle. A value
        /// of zero or less means the real frame time is used.
        /// </summary>
        private static float _fakeRun;
        private static float _fakeIdle;

        /// <summary>
        /// Why keep-alive is inactive, or empty when a pass reached the village logic. Status shows
        /// it.
        /// </summary>
        private static string _off = "";
        /// <summary>
        /// Why no village may start because the idle frame rate is too low, or empty otherwise. It
        /// also serves as the flag that keeps the blocked message from being logged on every pass.
        /// </summary>
        private static string _blocked = "";
        private static readonly ServerLoad Load = new ServerLoad();
        /// <summary>
        /// Realtime at which the next server stats log is due, or -1 when none is scheduled.
        /// </summary>
        private static float _statsAt = -1f;

        // A memory and a position for every village on the server.
        private static readonly Dictionary<string, MELVINEX.Village.Core.KeepAliveVillage> Mem = new Dictionary<string, MELVINEX.Village.Core.KeepAliveVillage>();
        /// <summary>
        /// Position per village id. It is filled and pruned together with Mem in Refresh, and Run
        /// and the raid command read it.
        /// </summary>
        private static readonly Dictionary<string, Vector3> Where = new Dictionary<string, Vector3>();
        /// <summary>
        /// Reflection handle to RandEventSystem's private m_forcedEvent field. It is null when the
        /// field does not exist, and Refresh then treats forced events as absent.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<RandEventSystem, RandomEvent> _forcedEvent = HarmonyLib.AccessTools.Field(typeof(RandEventSystem), "m_forcedEvent") != null
            ? HarmonyLib.AccessTools.FieldRefAccess<RandEventSystem, RandomEvent>("m_forcedEvent")
            : null;

        /// <summary>
        /// Keep the server's reference position at the village while one is being run.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Game), "FixedUpdate")]
        private static class HoldPosition
        {
            /// <summary>
            /// Runs after every Game.FixedUpdate while a village is being run. Anything that moved
            /// the reference position during the step is overridden. A server with its own local
            /// player is skipped, since its position follows that player.
            /// </summary>
            private static void Postfix()
            {
                if (_current == null)
                {
                    return;
                }
                if (ZNet.instance == null || !ZNet.instance.IsServer() || Player.m_localPlayer != null)
                {
                    return;
                }
                ZNet.instance.SetReferencePosition(_currentPos);
            }
        }

        /// <summary>Register the keep-alive RPCs.</summary>
        [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
        private static class Register
        {
            private static void Postfix()
            {
                // Each call uses the null-conditional operator, so a missing routed RPC system
                // skips registration instead of throwing.
                ZRoutedRpc.instance?.Register(RpcAsk, OnAsk);
                ZRoutedRpc.instance?.Register<string>(RpcSay, OnSay);
                ZRoutedRpc.instance?.Register<string>(RpcAct, OnAct);
            }
        }

        /// <summary>True when no connected player is within range of the position.</summary>
        public static bool NoPeerNear(Vector3 pos, float range)
        {
            ZNet net = ZNet.instance;
            // Off the server the answer is always false, so a client never treats a village as
            // free to simulate.
            if (net == null || !net.IsServer())
            {
                return false;
            }
            // With no connected peers NearestPeer returns float.MaxValue, which is larger than any
            // finite range, so an empty server counts as nobody near.
            return NearestPeer(net.GetConnectedPeers(), pos) > range;
        }

        private static float NearestPeer(List<ZNetPeer> peers, Vector3 pos)
        {
            // Starts at float.MaxValue, so an empty list or a list of only nulls reads as no
            // player anywhere. Status prints "no player" for that value.
            float nearest = float.MaxValue;
            foreach (ZNetPeer peer in peers)
            {
                if (peer == null)
                {
                    continue;
                }
                // Only X and Z are compared, so height makes no difference. Each peer's reference
                // position is used as that player's location.
                float dist = VillageRules.DistanceXZ(peer.m_refPos.x, peer.m_refPos.z, pos.x, pos.z);
                if (dist < nearest)
                {
                    nearest = dist;
                }
            }
            return nearest;
        }

        /// <summary>Forget everything about the previous world.</summary>
        private static void Reset()
        {
            // Clears the visit, the timers, the reasons and both village dictionaries. The idle
            // origin is set again on the next active pass.
            _haveOrigin = false;
            _current = null;
            _timer = 0f;
            _off = "";
            _blocked = "";
            _statsAt = -1f;
            Mem.Clear();
            Where.Clear();
        }

        /// <summary>Called from the plugin once it is up.</summary>
        public static void Tick()
        {
            ZNet net = ZNet.instance;
            // A null ZNet means the world was left. Reset runs once on that change and not on
            // every following frame.
            if (net == null)
            {
                if (_net != null)
                {
                    _net = null;
                    Reset();
                }
                return;
            }
            if (net != _net)
            {
                _net = net;
                Reset();
            }

            // Measured every frame, before anything below can leave the village.
            if (net.IsServer())
            {
                Measure();
            }

            // Uses scaled frame time for the countdown. The rest of Tick runs once every TickEvery
            // seconds, or right away after _timer is zeroed.
            _timer -= Time.deltaTime;
            if (_timer > 0f)
            {
                return;
            }
            _timer = TickEvery;

            // The first reason that matches wins. For example, a listen server with a local player
            // reports "the server has its own player" even if the setting is off. Any reason
            // leaves the current village and returns to idle.
            string why = !net.IsServer() ? "not the server"
                : Player.m_localPlayer != null ? "the server has its own player"
                : !Headless ? "not a dedicated server"
                : !VillageConfig.KeepAlive.Value ? "off in the settings"
                : "";
            if (why.Length > 0)
            {
                _off = why;
                if (_current != null)
                {
                    Leave(net, "turned off", true);
                }
                return;
            }
            if (!_haveOrigin)
            {
                // A fixed point a million metres out on X and Z. Leave returns the reference
                // position there, away from every village.
                _origin = new Vector3(1000000f, 0f, 1000000f);
                _haveOrigin = true;
            }

            List<ZNetPeer> peers = net.GetConnectedPeers();
            // With nobody connected no village is run, and the current one is left and the
            // position goes back to idle.
            if (peers.Count == 0)
            {
                _off = "nobody is online";
                if (_current != null)
                {
                    Leave(net, "nobody is online", true);
                }
                return;
            }
            // _off is cleared only once a pass gets this far, so Status reports keep-alive as on
            // only for a server that is really choosing villages.
            _off = "";

            double now = net.GetTimeSeconds();
            // Refresh runs before any judgement, so nearest-player distances, raid flags and work
            // scores are current for this pass.
            Refresh(peers, now);

            // Config minutes converted to seconds. For example, 10 minutes gives 600 seconds
            // between check visits.
            double checkEvery = VillageConfig.KeepAliveCheckMinutes.Value * 60.0;

            List<MELVINEX.Village.Core.KeepAliveVillage> all = new List<MELVINEX.Village.Core.KeepAliveVillage>(Mem.Values);

            // Id of the village left during this pass, passed to KeepAliveRules.Next with the
            // candidates. It stays null when no village was being run.
            string promised = null;

            if (_current != null)
            {
                // Refresh removes villages that have dropped out of the list, so the current one
                // can disappear between passes.
                if (!Mem.TryGetValue(_current, out MELVINEX.Village.Core.KeepAliveVillage mine))
                {
                    Leave(net, "the village is gone", true);
                }
                else
                {
                    float t = Time.realtimeSinceStartup;

                    // Load.Heavy is asked with realtime, the same clock Measure samples with,
                    // while the visit times use network time.
                    MELVINEX.Village.Core.KeepAliveRules.Verdict verdict = MELVINEX.Village.Core.KeepAliveRules.Judge(mine, _visitStart, now, Load.Heavy(t));
                    if (verdict == MELVINEX.Village.Core.KeepAliveRules.Verdict.Stay)
                    {
                        // On a Stay verdict the position is re-applied in case something moved it,
                        // and the pass ends without looking at other villages.
                        if (net.GetReferencePosition() != _currentPos)
                        {
                            net.SetReferencePosition(_currentPos);
                        }
                        return;
                    }

                    promised = mine.Id;
                    MELVINEX.Village.Core.KeepAliveVillage next;
                    if (verdict == MELVINEX.Village.Core.KeepAliveRules.Verdict.Heavy)
                    {
                        // Reads, for example, "too heavy for the server, 18 FPS, 40 when idle", or
                        // "not measured" in place of the idle number.
                        string reason = "too heavy for the server, " + Load.RunAverage(t).ToString("0") + " FPS, " + IdleFps() + " when idle";
                        // Records the rest on the village with the configured length in seconds.
                        // The village's RestFor is what gets logged below.
                        MELVINEX.Village.Core.KeepAliveRules.RestHeavy(mine, now, VillageConfig.KeepAliveRestMinutes.Value * 60.0);
                        // A heavy village is always left back to idle, and this pass returns
                        // without starting another one.
                        Leave(net, reason, true);
                        VillagePlugin.Log.LogInfo("[keepalive] " + mine.Name + " rests for " + Minutes(mine.RestFor) + ".");
                        return;
                    }

                    // An idle village has its current work and score marked as already answered.
                    if (verdict == MELVINEX.Village.Core.KeepAliveRules.Verdict.Idle)
                    {
                        // These markers are cleared to -1 again by Run and by Refresh when a
                        // player covers the village.
                        mine.IdleWorkAt = mine.WorkAt;
                        mine.IdleScoreAt = mine.ScoreAt;
                    }
                    // A successor is looked for only while the baseline is acceptable. When one is
                    // found, Leave skips the return to idle and the reference position stays put
                    // until Run below moves it straight on.
                    next = Load.BaselineTooLow ? null : MELVINEX.Village.Core.KeepAliveRules.Next(all, promised, now, checkEvery);
                    Leave(net, MELVINEX.Village.Core.KeepAliveRules.Why(verdict), next == null);
                }
            }

            // This only blocks starting a visit. A village judged Stay has already returned above.
            if (Load.BaselineTooLow)
            {
                string blockedWhy = "the server runs at " + Load.Baseline.ToString("0")
                    + " FPS with no village, under the " + VillageConfig.KeepAliveMinFps.Value.ToString("0") + " FPS limit";
                // Logged only when the blocked state begins, because _blocked stays set for the
                // passes that follow.
                if (_blocked.Length == 0)
                {
                    VillagePlugin.Log.LogInfo("[keepalive] Running no village (" + blockedWhy + ").");
                }

                _blocked = blockedWhy;
                return;
            }
            _blocked = "";

            // Also reached when nothing was being run, which is how the first visit of a session
            // gets chosen.
            MELVINEX.Village.Core.KeepAliveVillage picked = MELVINEX.Village.Core.KeepAliveRules.Next(all, promised, now, checkEvery);
            if (picked != null)
            {
                Run(net, picked, now);
            }
        }

        /// <summary>The idle baseline in words.</summary>
        private static string IdleFps()
        {
            // The negated test treats NaN as well as negatives as not measured.
            if (!(Load.Baseline >= 0f))
            {
                return "not measured";
            }
            return Load.Baseline.ToString("0");
        }

        /// <summary>
        /// Record how fast the server runs this frame, and log the server stats when the interval is up.
        /// A pretended rate takes the place of whatever this frame took.
        /// </summary>
        private static void Measure()
        {
            bool running = _current != null;
            float fake = running ? _fakeRun : _fakeIdle;
            // A pretended rate replaces this frame's delta. For example, a pretended 20 FPS gives
            // dt 0.05 s whatever the frame really took. Which pretend applies depends on whether a
            // village is being run.
            float dt = fake > 0f ? 1f / fake : Time.unscaledDeltaTime;
            float t = Time.realtimeSinceStartup;
            // Settings are copied in every frame, so a changed limit takes effect without a
            // restart. MaxDrop is a fraction, so a setting of 30 becomes 0.3.
            Load.Limit = VillageConfig.KeepAliveMinFps.Value;
            Load.MaxDrop = VillageConfig.KeepAliveMaxDrop.Value / 100f;
            Load.Sample(t, dt, running);

            float every = VillageConfig.ServerStatsLogMinutes.Value * 60f;
            // An interval of zero or less, or a machine with graphics, turns stats logging off and
            // drops any schedule.
            if (every <= 0f || !Headless)
            {
                _statsAt = -1f;
                return;
            }
            // The first log is due one full interval after logging turns on, so it never reports a
            // partial interval.
            if (_statsAt < 0f)
            {
                _statsAt = t + every;
                return;
            }
            if (t < _statsAt)
            {
                return;
            }

            _statsAt = t + every;
            foreach (string line in ServerStat())
            {
                VillagePlugin.Log.LogInfo("[serverstat] " + line);
            }
            // The Perf counters are reset after each log, so each report covers one interval.
            MELVINEX.Village.Perf.Reset();
        }

        /// <summary>Record each village's state and position, and let go of the ones that are gone.</summary>
        private static void Refresh(List<ZNetPeer> peers, double now)
        {
            // Ids present in this list, used after the loop to drop villages that no longer exist.
            HashSet<string> seen = new HashSet<string>();

            // The vanilla event running now, and the one being asked for. Their
            // position is the position of the village's raid.
            RandomEvent current = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
            // The forced event is read only when both the event system and the reflected field
            // exist.
            RandomEvent forced = RandEventSystem.instance != null && _forcedEvent != null ? _forcedEvent(RandEventSystem.instance) : null;
            foreach (VillageInfo v in VillageNet.Known)
            {
                // Entries without an id are skipped, so they never enter Mem.
                if (string.IsNullOrEmpty(v.Id))
                {
                    continue;
                }
                seen.Add(v.Id);
                if (!Mem.TryGetValue(v.Id, out MELVINEX.Village.Core.KeepAliveVillage m))
                {
                    // New entries start with only their id set. Every other field comes from what
                    // follows and from later passes.
                    Mem[v.Id] = m = new MELVINEX.Village.Core.KeepAliveVillage { Id = v.Id };
                }
                m.Name = v.Name;
                Where[v.Id] = v.Pos;

                // Stored per village for KeepAliveRules.Covered and the status lines.
                m.NearestPeer = NearestPeer(peers, v.Pos);

                // The village's own radius plus a margin, so a raid near its edge counts.
                float reach = VillageTiers.Radius(v.Level, VillageConfig.VillageRadius.Value) + RaidMargin;
                m.Raid = Near(current, v.Pos, reach) || Near(forced, v.Pos, reach);

                // The work state the village writes on its ZDO.
                ZDOID zid = v.Zid;
                // When the ZDO is not available, the work values from the last pass where it was
                // are kept.
                ZDO zdo = ZDOMan.instance != null && zid != ZDOID.None ? ZDOMan.instance.GetZDO(zid) : null;
                if (zdo != null)
                {
                    // Defaults when a key is missing: WorkAt 0 reads as never worked, and Score -1
                    // as unknown.
                    m.WorkAt = zdo.GetLong("txcv_workat", 0L);
                    m.Score = zdo.GetInt("txcv_workscore", -1);
                    m.ScoreAt = zdo.GetLong("txcv_workscoreat", 0L);
                    m.ScoreWhy = zdo.GetString("txcv_workwhy", "");
                }

                // An admin's pretended score stands in for the real one.
                if (m.Fake >= 0)
                {
                    // A Fake of -1 means none. The pretended values are reapplied on every pass,
                    // so they win over whatever the ZDO holds.
                    m.Score = m.Fake;
                    m.ScoreAt = m.FakeAt;
                    m.ScoreWhy = "set by an admin";
                }

                // A player in reach is already running the village.
                if (MELVINEX.Village.Core.KeepAliveRules.Covered(m))
                {
                    // While a player covers the village it counts as simulated now, and its idle
                    // markers are cleared, so its work is weighed afresh once the player goes.
                    m.LastSim = now;
                    m.IdleWorkAt = -1.0;
                    m.IdleScoreAt = -1.0;
                }
                else if (m.Id == _current)
                {
                    // The village being run has LastSim kept current, and its score is noted
                    // against the time this visit started.
                    m.LastSim = now;
                    MELVINEX.Village.Core.KeepAliveRules.NoteScore(m, _visitStart, now);
                }
            }

            // A village left out of the list is gone, but only once a list has come down.
            if (VillageNet.HaveList)
            {
                // Without a received list, an empty Known would wipe every entry. The keys are
                // copied first because removing from a Dictionary while enumerating it throws.
                foreach (string id in new List<string>(Mem.Keys))
                {
                    if (!seen.Contains(id))
                    {
                        Mem.Remove(id);
                        Where.Remove(id);
                    }
                }
            }
        }

        private static bool Near(RandomEvent e, Vector3 pos, float reach)
        {
            // A null event is never near. The test is horizontal only, like NearestPeer.
            return e != null && VillageRules.DistanceXZ(e.m_pos.x, e.m_pos.z, pos.x, pos.z) <= reach;
        }

        /// <summary>Move the server's reference position to the village and start measuring its load.</summary>
        private static void Run(ZNet net, MELVINEX.Village.Core.KeepAliveVillage v, double now)
        {
            // A village without a known position is not run, and nothing changes.
            if (!Where.TryGetValue(v.Id, out Vector3 pos))
            {
                return;
            }
            _current = v.Id;
            _visitStart = now;
            _currentPos = pos;
            // Log wording: a village that wants work with a known score gets its described score,
            // one that wants work without a score gets "work to do", and any other gets "a check".
            string want = MELVINEX.Village.Core.KeepAliveRules.WantsWork(v) ? MELVINEX.Village.Core.KeepAliveRules.ScoreKnown(v) ? MELVINEX.Village.Core.WorkScoreRules.Describe(v.Score, v.ScoreWhy) : "work to do" : "a check";

            // Clears the idle and busy markers, so this visit is judged from a fresh start.
            v.IdleWorkAt = -1.0;
            v.IdleScoreAt = -1.0;
            v.ScoreBusyAt = -1.0;
            MoveTo(net, pos);
            // Starts a new run window in Load at the current realtime, so Load.Heavy weighs frames
            // from this visit only.
            Load.NewRun(Time.realtimeSinceStartup);
            VillagePlugin.Log.LogInfo("[keepalive] Running " + v.Name + " (no player near, " + want + ").");
        }

        /// <summary>Leave the current village, saving its villagers first, and optionally move back to the idle position.</summary>
        private static void Leave(ZNet net, string why, bool backToIdle)
        {
            // Save the villagers while they are still loaded here.
            string from = _current;
            // Looked up before _current is cleared, so the log line can name the village.
            string name = from != null && Mem.TryGetValue(from, out MELVINEX.Village.Core.KeepAliveVillage cur) ? cur.Name : "a village";
            try
            {
                // Skills are flushed only for bodies this server simulates that belong to the
                // village being left. VillageHome.FlushAll is called for every home.
                foreach (VillagerBody b in VillagerBody.All)
                {
                    if (b != null && b.OwnedHere && b.VillageId == from)
                    {
                        b.FlushSkills();
                    }
                }
                VillageHome.FlushAll();
            }
            catch (Exception ex)
            {
                // A failed save is logged and leaving goes on, so an exception here does not keep
                // the server at one village.
                VillagePlugin.Log.LogWarning("[keepalive] Saving " + name + " before leaving failed. " + ex.Message);
            }
            if (from != null && Mem.TryGetValue(from, out MELVINEX.Village.Core.KeepAliveVillage left) && net != null)
            {
                // The departure time becomes the village's last simulated time.
                left.LastSim = net.GetTimeSeconds();
            }
            // Once _current is null, HoldPosition stops re-applying the village position.
            _current = null;
            // With backToIdle false the reference position stays at the old village until Run
            // moves it.
            if (backToIdle && _haveOrigin && net != null)
            {
                MoveTo(net, _origin);
            }

            VillagePlugin.Log.LogInfo("[keepalive] Leaving " + name + " (" + why + ")." + (backToIdle ? " Back to idle." : ""));
        }

        /// <summary>
        /// Move the reference position. Lets go of the persistent objects this server owns around the old position
        /// that the new position does not keep active.
        /// </summary>
        private static void MoveTo(ZNet net, Vector3 to)
        {
            Vector3 from = net.GetReferencePosition();
            // Nothing to release when the position is unchanged, for example when going back to
            // idle while already idle.
            if (from == to)
            {
                return;
            }

            int freed = 0;
            try
            {
                if (ZDOMan.instance != null)
                {
                    List<ZDO> old = new List<ZDO>();
                    // One zone wider than the near simulation distance around the old position.
                    SimulationDistance s = net.GetSyncedSimulationDistance();
                    // Collects objects in the zones around the old position, one zone wider than
                    // the near simulation distance, with the far distance given as 0.
                    ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(from), new SimulationDistance(s.NearSimulationDistance + 1, 0, s.IsClassic), old, null);
                    long sid = ZDOMan.GetSessionID();
                    foreach (ZDO z in old)
                    {
                        // An object is released only if it is persistent, owned by this session
                        // and outside the active area of the new position. Objects that stay in
                        // range keep their owner.
                        if (z != null && z.Persistent && z.GetOwner() == sid && !ZNetScene.InActiveArea(z.GetPosition(), to))
                        {
                            z.SetOwner(0L);
                            freed++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failure is logged, and the move below still happens.
                VillagePlugin.Log.LogWarning("[keepalive] Letting go of the old area failed. " + ex.Message);
            }

            net.SetReferencePosition(to);
            VillagePlugin.Debug("[keepalive] Reference position " + Fmt(from) + " to " + Fmt(to) + ". Let go of " + freed + " objects.");
        }

        // ---------------------------------------------------------------- console

        /// <summary>The keep-alive state and every known village, in lines.</summary>
        public static List<string> Status()
        {
            List<string> lines = new List<string>();
            ZNet net = ZNet.instance;
            if (net == null)
            {
                lines.Add("Not in a world.");
                return lines;
            }

            double now = net.GetTimeSeconds();
            // Before its first pass a client has an empty _off too, so it prints as "not started
            // yet" instead of as on.
            bool active = _off.Length == 0 && net.IsServer();
            lines.Add(active ? "Keep-alive is on." : "Keep-alive is idle (" + (_off.Length > 0 ? _off : "not started yet") + ").");
            if (_current != null && Mem.TryGetValue(_current, out MELVINEX.Village.Core.KeepAliveVillage cur))
            {
                lines.Add("Running " + cur.Name + " for " + Minutes(now - _visitStart) + ". It stays while there is work.");
            }
            // Predicts the next pick the same way Tick does, with the current village handed in as
            // the promised id.
            MELVINEX.Village.Core.KeepAliveVillage next = MELVINEX.Village.Core.KeepAliveRules.Next(new List<MELVINEX.Village.Core.KeepAliveVillage>(Mem.Values), _current, now, VillageConfig.KeepAliveCheckMinutes.Value * 60.0);
            if (next != null)
            {
                lines.Add("Next pick " + next.Name + " (" + (MELVINEX.Village.Core.KeepAliveRules.WantsWork(next) ? MELVINEX.Village.Core.KeepAliveRules.ScoreKnown(next) ? MELVINEX.Village.Core.WorkScoreRules.Describe(next.Score, next.ScoreWhy) : "work to do" : "a check") + ").");
            }
            else if (_current != null && Mem.ContainsKey(_current))
            {
                lines.Add("No other village is waiting. Reference position " + Fmt(net.GetReferencePosition()) + ".");
            }
            else
            {
                lines.Add("Running no village" + (_blocked.Length > 0 ? " (" + _blocked + ")" : "") + ". Reference position " + Fmt(net.GetReferencePosition()) + ".");
            }
            lines.Add(LoadLine());
            double interval = VillageConfig.KeepAliveCheckMinutes.Value * 60.0;
            foreach (MELVINEX.Village.Core.KeepAliveVillage v in Mem.Values)
            {
                // Three cases: a player covers the village, a player is connected but out of
                // reach, or the distance is still float.MaxValue and no player is reported.
                string reach = MELVINEX.Village.Core.KeepAliveRules.Covered(v) ? "a player " + v.NearestPeer.ToString("0") + " m away runs it" : v.NearestPeer < float.MaxValue ? "nearest player " + v.NearestPeer.ToString("0") + " m" : "no player";
                string worked = v.WorkAt <= 0.0 ? "never worked" : "last work " + Minutes(now - v.WorkAt) + " ago";
                string looked = v.LastSim < 0.0 ? "not run since the server started" : "last run " + Minutes(now - v.LastSim) + " ago";
                // "already done" marks a score no newer than the one recorded as answered when the
                // village last went idle.
                string score = !MELVINEX.Village.Core.KeepAliveRules.ScoreKnown(v) ? "no work score yet" : MELVINEX.Village.Core.WorkScoreRules.Describe(v.Score, v.ScoreWhy) + ", " + (v.Fake >= 0 ? "set by an admin" : "written " + Minutes(now - v.ScoreAt) + " ago") + (v.ScoreAt <= v.IdleScoreAt ? ", already done" : "");
                string turn = MELVINEX.Village.Core.KeepAliveRules.Eligible(v, now, interval) ? (MELVINEX.Village.Core.KeepAliveRules.WantsWork(v) ? ". Wants a turn (work)" : ". Wants a turn (check)") : "";
                string rest = MELVINEX.Village.Core.KeepAliveRules.Resting(v, now) ? ". Resting after being too heavy, " + Minutes(v.RestUntil - now) + " left" : "";
                lines.Add("  " + v.Name + ". " + score + ". " + reach + ". " + worked + ". " + looked + (v.Raid ? ". Raid on" : "") + rest + turn + ".");
            }
            if (Mem.Count == 0)
            {
                lines.Add("  No villages known yet.");
            }
            return lines;
        }

        private static string Minutes(double s)
        {
            // Below 90 seconds the value is shown in seconds, with negatives shown as 0. Otherwise
            // it is shown in whole minutes, for example 600 seconds as "10 min".
            return s < 90.0 ? Math.Max(0.0, s).ToString("0") + " s" : (s / 60.0).ToString("0") + " min";
        }

        private static string Fmt(Vector3 p)
        {
            // Shows only X and Z, the two axes the distance checks use.
            return "(" + p.x.ToString("0") + " " + p.z.ToString("0") + ")";
        }

        private static string LoadLine()
        {
            float now = Time.realtimeSinceStartup;
            float min = VillageConfig.KeepAliveMinFps.Value;
            // LastMinute returns false until a minute's worth of data exists. Its third value, the
            // worst frame, is not needed here.
            string fpsLine = Load.LastMinute(out float fps, out float low, out _) ? "Server " + fps.ToString("0") + " FPS (lowest " + low.ToString("0") + ") over the last minute" : "Server FPS not measured yet";
            // A minimum of zero or less means no limit is shown. Otherwise the effective limit is
            // printed next to the two settings it comes from.
            string limit = min > 0f ? "limit " + Load.EffectiveLimit.ToString("0") + " FPS while running a village (at least " + min.ToString("0") + ", at most " + VillageConfig.KeepAliveMaxDrop.Value.ToString("0") + "% below idle)" : "no FPS limit";
            string running = "";
            if (_current != null)
            {
                float fps15 = Load.RunAverage(now);
                running = fps15 >= 0f ? ". With this village " + fps15.ToString("0") + " FPS (15 s)" : ". With this village not measured yet";
                double low15 = Load.LowSeconds(now);
                if (low15 > 0.0)
                {
                    running += ", under the limit for " + low15.ToString("0") + " s (leaves at 30 s)";
                }
            }
            // Each pretended side shows its rate, or "real" when that side is measured.
            string fake = _fakeRun > 0f || _fakeIdle > 0f ? ". Pretending " + (_fakeRun > 0f ? _fakeRun.ToString("0") : "real") + " FPS running and " + (_fakeIdle > 0f ? _fakeIdle.ToString("0") : "real") + " when idle" : "";
            return fpsLine + ", " + IdleFps() + " when idle, " + limit + running + fake + ".";
        }

        /// <summary>The measured state of the server, without the list of every village.</summary>
        public static List<string> ServerStat()
        {
            List<string> lines = new List<string>();
            ZNet net = ZNet.instance;
            if (net == null)
            {
                lines.Add("Not in a world.");
                return lines;
            }
            if (Load.LastMinute(out float fps, out float low, out float worst))
            {
                // Frame time from the average rate, for example 50 FPS gives 20.0 ms. The 0.01
                // floor avoids dividing by zero.
                float frame = 1000f / Math.Max(0.01f, fps);
                lines.Add("Server FPS " + fps.ToString("0") + " average and " + low.ToString("0") + " lowest over the last minute, idle baseline " + IdleFps() + ". Frame " + frame.ToString("0.0") + " ms average, " + worst.ToString("0") + " ms worst.");
            }
            else
            {
                lines.Add("Server FPS not measured yet, idle baseline " + IdleFps() + ".");
            }
            if (_fakeRun > 0f || _fakeIdle > 0f)
            {
                lines.Add(LoadLine());
            }
            float min = VillageConfig.KeepAliveMinFps.Value;
            lines.Add(min > 0f ? "Lowest FPS while running a village " + Load.EffectiveLimit.ToString("0") + " (at least " + min.ToString("0") + ", at most " + VillageConfig.KeepAliveMaxDrop.Value.ToString("0") + "% below idle; rest " + VillageConfig.KeepAliveRestMinutes.Value.ToString("0") + " min)." : "No FPS limit while running a village.");
            lines.AddRange(MELVINEX.Village.Perf.PerFrame(8));

            // Counts every loaded villager body and, of those, the ones this server simulates.
            int nviews = ZNetScene.instance != null ? ZNetScene.instance.NrOfInstances() : 0;
            int bodies = 0;
            int owned = 0;
            foreach (VillagerBody b in VillagerBody.All)
            {
                if (b != null)
                {
                    bodies++;
                    if (b.OwnedHere)
                    {
                        owned++;
                    }
                }
            }
            lines.Add("Objects instantiated here " + nviews.ToString() + " (ZNetViews). Villager bodies simulated here " + owned.ToString() + " (" + bodies.ToString() + " loaded).");

            double now = net.GetTimeSeconds();
            if (_current != null && Mem.TryGetValue(_current, out MELVINEX.Village.Core.KeepAliveVillage cur))
            {
                lines.Add("Running " + cur.Name + " for " + Minutes(now - _visitStart) + ".");
            }
            else
            {
                // The inactive reason is shown before the blocked reason when both are set.
                lines.Add("Running no village" + (_off.Length > 0 ? " (" + _off + ")" : _blocked.Length > 0 ? " (" + _blocked + ")" : "") + ".");
            }
            int resting = 0;
            foreach (MELVINEX.Village.Core.KeepAliveVillage v in Mem.Values)
            {
                if (MELVINEX.Village.Core.KeepAliveRules.Resting(v, now))
                {
                    resting++;
                    lines.Add("  " + v.Name + " rests after being too heavy, " + Minutes(v.RestUntil - now) + " left.");
                }
            }
            if (resting == 0)
            {
                lines.Add("No village on a rest.");
            }
            return lines;
        }

        public static void Print(Console c)
        {
            // Same as asking for "status".
            Ask(c, "status");
        }

        /// <summary>Command: run it here on the server, or ask the server from a client.</summary>
        public static void Ask(Console c, string what)
        {
            if (ZNet.instance == null)
            {
                c.Print("Not in a world.");
                return;
            }
            // On the server the command runs locally with admin rights, since its console belongs
            // to the host.
            if (ZNet.instance.IsServer())
            {
                foreach (string line in Act(what, true))
                {
                    c.Print(line);
                }
                return;
            }
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            // The server runs the command in OnAct and sends the reply back, which OnSay prints
            // here.
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcAct, what);
            c.Print("Asked the server.");
        }

        /// <summary>This server's own state, turned into words here, and the admin commands.</summary>
        private static List<string> Act(string what, bool admin)
        {
            // Lowercased and split on spaces, with empty entries dropped. Empty or null input
            // becomes the "status" verb.
            string[] words = (what ?? "").Trim().ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length > 0 ? words[0] : "status";
            if (verb == "status")
            {
                return Status();
            }
            if (verb == "stat")
            {
                return ServerStat();
            }

            // Lists only bodies this server simulates. It is read-only, so no admin check is
            // needed.
            if (verb == "bodies")
            {
                List<string> lines = new List<string>();
                foreach (VillagerBody b in VillagerBody.All)
                {
                    if (b != null && b.OwnedHere)
                    {
                        MonsterAI monsterAI = b.GetComponent<MonsterAI>();
                        MealTask meal = b.Meal;
                        Character target = monsterAI != null ? monsterAI.GetTargetCreature() : null;
                        lines.Add(b.VillagerName + ". " + b.BranchName + ", alerted " + (monsterAI != null && monsterAI.IsAlerted()) + ", target " + (target != null ? target.m_name : "none") + ", meal " + (meal != null ? meal.Level.ToString() + (meal.Active ? " going" : "") + (meal.Status.Length > 0 ? " (" + meal.Status.Replace(":", "") + ")" : "") : "none") + ", job " + (b.Job != null ? b.Job.Status.Replace(":", "") : "none"));
                    }
                }
                if (lines.Count == 0)
                {
                    lines.Add("The server runs no villager bodies now.");
                }
                return lines;
            }

            List<string> reply = new List<string>();
            // Every verb below changes server state and needs admin rights.
            if (!admin)
            {
                reply.Add("Only an admin can do that on the server.");
                return reply;
            }
            double now = ZNet.instance.GetTimeSeconds();
            if (verb == "statreset")
            {
                MELVINEX.Village.Perf.Reset();
                reply.Add("The server's perf counters are reset.");
            }
            else if (verb == "fakefps")
            {
                bool idle = words.Length > 1 && words[1] == "idle";
                // The value word follows "idle" when present. For example, "fakefps idle 20" reads
                // words[2], while "fakefps 20" reads words[1].
                string value = words.Length > (idle ? 2 : 1) ? words[idle ? 2 : 1] : "";
                float n = 0;
                // "off" leaves n at 0, and Measure ignores pretended rates of zero, so real
                // measuring resumes.
                if (value != "off" && (!float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n) || n <= 0f))
                {
                    reply.Add("Use fakefps n, fakefps off, fakefps idle n or fakefps idle off.");
                }
                else
                {
                    if (idle)
                    {
                        _fakeIdle = n;
                    }
                    else
                    {
                        _fakeRun = n;
                    }
                    // Drops Load's samples for the side that changed, so old frames do not mix
                    // with the new rate.
                    Load.Forget(idle ? "idle" : "run");
                    reply.Add(n > 0f ? "The server now pretends " + n.ToString("0") + " FPS " + (idle ? "with no village running" : "while it runs a village") + "." : "The server measures its real FPS " + (idle ? "with no village running" : "while it runs a village") + " again.");
                    reply.Add(idle ? "The idle baseline is measured again (needs 10 s with no village)." : "A village is left after 15 s to fill the average plus 30 s under the limit.");
                }
            }
            else if (verb == "rest")
            {
                int resting = 0;
                foreach (MELVINEX.Village.Core.KeepAliveVillage v in Mem.Values)
                {
                    // Resting villages are counted for the reply before the rest fields are
                    // cleared on every village.
                    if (MELVINEX.Village.Core.KeepAliveRules.Resting(v, now))
                    {
                        resting++;
                    }
                    v.RestUntil = -1.0;
                    v.HeavyAt = -1.0;
                    v.RestFor = 0.0;
                }
                reply.Add("Rests cleared (" + resting + " village" + (resting == 1 ? "" : "s") + " resting), and the doubling is forgotten.");
            }
            else if (verb == "score")
            {
                if (words.Length < 3)
                {
                    reply.Add("Use keepalive score <village> <n> or keepalive score <village> clear.");
                }
                else
                {
                    string value = words[words.Length - 1];
                    // The name is every word between the verb and the last word. For example,
                    // "score old mill 3" gives the name "old mill" and the value "3".
                    string vname = string.Join(" ", words, 1, words.Length - 2);
                    MELVINEX.Village.Core.KeepAliveVillage m = null;
                    foreach (MELVINEX.Village.Core.KeepAliveVillage v in Mem.Values)
                    {
                        if ((v.Name ?? "").ToLowerInvariant() == vname)
                        {
                            m = v;
                            break;
                        }
                    }
                    // With no exact name match, the first village whose name or id starts with the
                    // text is used.
                    if (m == null)
                    {
                        foreach (MELVINEX.Village.Core.KeepAliveVillage v in Mem.Values)
                        {
                            if ((v.Name ?? "").ToLowerInvariant().StartsWith(vname) || v.Id.ToLowerInvariant().StartsWith(vname))
                            {
                                m = v;
                                break;
                            }
                        }
                    }
                    if (m == null)
                    {
                        reply.Add("No village called " + vname + " is known.");
                    }
                    else if (value == "clear" || value == "off")
                    {
                        m.Fake = -1;
                        reply.Add(m.Name + " uses its real work score again.");
                        // Zeroing the timer makes the next frame run a decision pass with the
                        // changed score.
                        _timer = 0f;
                    }
                    else if (int.TryParse(value, out int n) && n >= 0)
                    {
                        m.Fake = n;
                        m.FakeAt = now;
                        // Clears IdleScoreAt so the pretended score is not treated as already
                        // answered.
                        m.IdleScoreAt = -1.0;
                        reply.Add("The server now pretends " + m.Name + " has work " + n + ".");
                        _timer = 0f;
                    }
                    else
                    {
                        reply.Add("Use keepalive score <village> <n> or keepalive score <village> clear.");
                    }
                }
            }
            else if (verb == "raid")
            {
                string vname = words.Length > 1 ? words[1] : "";
                // The event used when none is named.
                string raid = words.Length > 2 ? words[2] : "army_eikthyr";
                if (vname == "stop")
                {
                    if (RandEventSystem.instance != null)
                    {
                        RandEventSystem.instance.ResetRandomEvent();
                    }
                    _timer = 0f;
                    reply.Add("Stopped the raid.");
                }
                else
                {
                    // Matched by name prefix only. An empty name matches the first village in the
                    // dictionary.
                    MELVINEX.Village.Core.KeepAliveVillage v = Mem.Values.FirstOrDefault(x => x.Name != null && x.Name.ToLowerInvariant().StartsWith(vname));
                    if (v == null || !Where.TryGetValue(v.Id, out Vector3 pos))
                    {
                        reply.Add("No village called " + vname + ".");
                    }
                    else if (RandEventSystem.instance == null)
                    {
                        reply.Add("No event system.");
                    }
                    else
                    {
                        RandEventSystem.instance.SetRandomEventByName(raid, pos);
                        _timer = 0f;
                        reply.Add("Started " + raid + " at " + v.Name + ".");
                    }
                }
            }
            else if (verb == "check")
            {
                foreach (MELVINEX.Village.Core.KeepAliveVillage v in Mem.Values)
                {
                    if (!MELVINEX.Village.Core.KeepAliveRules.Covered(v) && v.Id != _current)
                    {
                        // A LastSim of -1 is what Status shows as "not run since the server
                        // started". Covered villages and the current one keep theirs.
                        v.LastSim = -1.0;
                    }
                }
                _timer = 0f;
                reply.Add("Every village no player is near is due for a check visit now (" + Mem.Count + " known). The current one is not left for it.");
            }
            else
            {
                reply.Add("Unknown. Use keepalive, keepalive fakefps n|off, keepalive fakefps idle n|off, keepalive rest clear, keepalive check, keepalive raid <village> [event]|stop, keepalive score <village> <n|clear>, serverstat or serverstat reset.");
            }

            // Every admin reply, including errors and unknown verbs, ends with the full status.
            reply.AddRange(Status());
            return reply;
        }

        /// <summary>The server itself, or a peer whose host is on the admin list.</summary>
        private static bool IsAdmin(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return false;
            }
            // A sender with this server's own session id counts as admin.
            if (sender == ZDOMan.GetSessionID())
            {
                return true;
            }
            // The peer's host name from its socket is checked against the admin list. An unknown
            // peer or an empty host name is refused.
            string host = net.GetPeer(sender)?.m_socket?.GetHostName();
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }
            return net.IsAdmin(host);
        }

        /// <summary>This server's answer to the client who asked.</summary>
        private static void OnAsk(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            // Lines are joined with newlines for the single string parameter, and OnSay splits
            // them again.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcSay, string.Join("\n", Status().ToArray()));
        }

        /// <summary>This server's answer to a console command a client asked it to run.</summary>
        private static void OnAct(long sender, string what)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            string text;
            try
            {
                // Exceptions become reply text, so the client always gets an answer.
                text = string.Join("\n", Act(what, IsAdmin(sender)).ToArray());
            }
            catch (Exception ex)
            {
                text = "The server failed to do it. " + ex.Message.Replace(":", "");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcSay, text);
        }

        /// <summary>Print a reply in this client's own console, one line at a time.</summary>
        private static void OnSay(long sender, string text)
        {
            if (Console.instance == null)
            {
                return;
            }
            // A null or empty text prints one empty line.
            foreach (string line in (text ?? "").Split('\n'))
            {
                Console.instance.Print(line);
            }
        }
    }
}
