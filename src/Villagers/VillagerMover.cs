using System.Collections.Generic;
using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// Getting from here to there when there might be a cart, a fence or a fire in the way.
    ///
    /// Walk when the goal is close, run when it is not; go straight at it when it is
    /// near and the line is clear, otherwise hand it to the pathfinder. Out of a fire
    /// first, out of her own pen through its gate, round a wagon in the way, and a
    /// step aside when she has stood still too long. After GiveUpAfter seconds without
    /// getting closer the goal is reported as given up.
    /// </summary>
    internal class VillagerMover
    {
        // Walk rather than run on legs shorter than this.
        public const float WalkUnder = 14f;

        // Inside this, a clear straight line is taken without the pathfinder.
        public const float StraightUnder = 6f;

        // Not moving 0.4 m in this many seconds counts as wedged.
        public const float WedgedAfter = 3f;

        // How long the first step aside lasts; later ones grow from it.
        public const float DetourFor = 1.5f;
        /// <summary>
        /// The body she steers; position, Humanoid and name all come from it.
        /// </summary>
        private readonly VillagerBody _body;
        private Vector3 _lastTarget;

        // Wedged check: where we were, and since when.
        private Vector3 _checkPos;

        // Giving up for real: when we stopped getting closer, and how close we were.
        // "Closer" compares distances rather than times, so an animal winded from
        // running - or simply held up somewhere slow - gets the same chance as one
        // who never stopped.
        public const float GiveUpAfter = 15f;
        /// <summary>
        /// Closest leg length seen for the current goal, and the time it was reached; reset
        /// whenever the goal changes.
        /// </summary>
        private float _best;
        private float _bestAt;
        /// <summary>
        /// Time the wedged check started; pushed into the future while a step-aside runs so the
        /// detour itself is not counted as standing still.
        /// </summary>
        private float _checkAt;
        private Vector3 _detour;
        private float _detourUntil;
        private bool _blocked;
        /// <summary>
        /// Step-asides used on this goal; picks the kind of the next one and lengthens each in
        /// turn.
        /// </summary>
        private int _tries;
        /// <summary>
        /// Capped at 12 crumbs, each over a metre from the one before, so the trail covers roughly
        /// the last dozen metres.
        /// </summary>
        private readonly List<Vector3> _crumbs = new List<Vector3>();    // where we've been
        /// <summary>
        /// Starts at -1 so the first straight-line check measures at once.
        /// </summary>
        private float _blockedAt = -1f;

        /// <summary>
        /// The way back out - the latest crumb at least 2.5 m behind her. Not the
        /// spot she is standing on, which is where she is wedged.
        /// </summary>
        private Vector3 BackPoint(Vector3 p)
        {
            var dists = new List<double>();
            foreach (var q in _crumbs)
                dists.Add(Vector3.Distance(q, p));
            // A negative index means no crumb is far enough back, and she falls back to where she
            // stands.
            int i = MoveRules.BackCrumb(dists, 2.5);
            return i < 0 ? p : _crumbs[i];
        }

        /// <summary>
        /// What the last pass did: fire, gate, detour, cart, straight or path.
        /// </summary>
        public string Mode { get; private set; } = "";
        /// <summary>
        /// Starts far in the past so Active is false and the first Toward counts as a fresh goal.
        /// </summary>
        private float _lastCall = -10f;

        // The pen she is walking out through, or null.
        private MELVINEX.Village.Ranching.Pasture _pen;
        /// <summary>
        /// Starts in the past so the first GateOut looks the pen up straight away.
        /// </summary>
        private float _penAt = -10f;
        /// <summary>
        /// Kept apart from _pen because _pen is re-detected each second, while phase 2 must keep
        /// the pen she opened even after she has left it.
        /// </summary>
        private MELVINEX.Village.Ranching.Pasture _gatePen;

        // Gate-through: go out of the pen she is walking out of until she is OUTSIDE
        // its fence, and only then aim at the goal.
        private float _gateAt;
        private int _gatePhase;                      // 0 clear, 1 opening the gate, 2 walking out

        public VillagerMover(VillagerBody body) { _body = body; }

        /// <summary>Where we are currently walking to.</summary>
        public Vector3 Target { get; private set; }

        /// <summary>
        /// Toward is called every pass, so a half-second gap means the walk lapsed and the next
        /// call starts a fresh goal.
        /// </summary>
        public bool Active => Time.time - _lastCall < 0.5f;

        /// <summary>How many times the walk test's backstop had to step her aside.</summary>
        public int Detours { get; private set; }

        /// <summary>
        /// True once we have given up on reaching the goal - we stopped getting
        /// any closer in our time rather than in one attempt. A walk test reports
        /// it so the sweep moves to the next building instead of sitting on this
        /// one.
        /// </summary>
        public bool GaveUp { get; private set; }

        /// <summary>Between two points with no flame in it.</summary>
        public static bool ThroughFire(Vector3 a, Vector3 b)
        {
            // Sampled every half metre along the ground; a leg shorter than that is never tested
            // and reports no fire.
            float len = VillageRules.DistanceXZ(a.x, a.z, b.x, b.z);
            for (float d = .5f; d < len; d += .5f)
                if (EffectArea.IsPointInsideArea(Vector3.Lerp(a, b, d / len), EffectArea.Type.Burning, .4f) != null)
                    return true;
            return false;
        }

        /// <summary>
        /// p, or the nearest point up to two and a half metres along dir that the fire
        /// does not hold. Five steps and no more: a furnace that covers even the gaps
        /// between buildings must not be able to walk a villager off.
        /// </summary>
        public static Vector3 OutOfFire(Vector3 p, Vector3 dir)
        {
            dir.y = 0f;
            // With no horizontal direction there is nowhere to step, so p is returned unchanged.
            if (dir.sqrMagnitude < .01f) return p;
            dir.Normalize();
            for (int i = 0; i < 5 && EffectArea.IsPointInsideArea(p, EffectArea.Type.Burning, .5f) != null; i++)
                p += dir * .5f;
            return p;
        }

        /// <summary>A wagon between us and the goal, and which side to pass it on.</summary>
        public static bool CartAhead(Vector3 p, Vector3 target, out Vector3 dir)
        {
            dir = Vector3.zero;
            var to = target - p; to.y = 0f;
            float len = to.magnitude;
            // Within half a metre of the goal the direction is too unstable to judge a cart
            // against.
            if (len < .5f) return false;
            var ahead = to / len;
            foreach (var w in MELVINEX.Village.Jobs.SceneCache.All<Vagon>(2f))
            {
                if (w == null) continue;
                var v = w.transform.position;
                var rel = v - p; rel.y = 0f;
                if (rel.sqrMagnitude > 25f) continue;     // five metres is time enough to decide
                if (Mathf.Abs(v.y - p.y) > 2.5f) continue;
                float along = Vector3.Dot(rel, ahead);
                // Only a wagon from just behind her to at most 3 m ahead, and no further than a
                // metre past the goal, counts.
                if (along < -.3f || along > Mathf.Min(3f, len + 1f)) continue;
                // Half-width starts at 1.3 m and grows to the widest solid collider plus 0.5 m;
                // e.g. a 2 m extent gives 2.5 m.
                float half = 1.3f;
                foreach (var c in w.GetComponentsInChildren<Collider>())
                    if (c != null && !c.isTrigger)
                        half = Mathf.Max(half, Mathf.Max(c.bounds.extents.x, c.bounds.extents.z) + .5f);
                if (VillageRules.DistanceXZ(target.x, target.z, v.x, v.z)
                    < half + DetourFor) continue;           // the destination is right on it
                var side = Vector3.Cross(Vector3.up, ahead);
                float off = Vector3.Dot(rel, side);
                if (Mathf.Abs(off) > half) continue;        // already clear of its track
                var away = off >= 0f ? -side : side;   // step off on our side
                // Mostly sideways with a little forward, so she keeps gaining while she clears the
                // wagon.
                dir = (away * 1.2f + ahead * .4f).normalized;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The built pasture enclosing p, if any - so a walk out of it becomes a walk
        /// through its door. Bounded to walking distance and to the SHAPE, so a
        /// villager genuinely outside is left alone.
        /// </summary>
        public static MELVINEX.Village.Ranching.Pasture PastureAt(Vector3 p)
        {
            foreach (var pen in MELVINEX.Village.Ranching.Pasture.All)
            {
                if (pen == null || !pen.IsValid || pen.Door == null || pen.Kind == null) continue;
                // A cheap distance cut before the shape test, over 26 m from the pen's position.
                if (Vector3.Distance(pen.Position, p) > 26f) continue;
                var sh = pen.Current;
                if (sh != null && sh.Closed && sh.Contains(p)) return pen;
            }
            return null;
        }

        /// <summary>
        /// Walk to the gate while she is still in the pen, open it, then head for the
        /// spot beyond it and shut it behind her. True while we are leading - the rest
        /// of the steering must not give a second opinion on a deliberate exit.
        /// </summary>
        private bool GateOut(BaseAI ai, Vector3 p, Vector3 target)
        {
            var h = _body.Humanoid;
            // PHASE 2 - past the gate, still shy of the point beyond the wall: head for it
            // DIRECTLY. Handing the pathfinder the goal leaves it free to corner-cut back
            // INSIDE the pen.
            if (_gatePhase == 2)
            {
                var gateShape = _gatePen != null && _gatePen.IsValid ? _gatePen.Current : null;
                var beyond = gateShape != null ? gateShape.Outside : p;
                // Leave the gate-through when she has ARRIVED at the point beyond the wall OR
                // has been at this for a few seconds: a gate-through that loses her must
                // end - closing the gate and handing back to the pathfinder - rather than
                // spinning there through her whole mission.
                if (gateShape == null
                    || VillageRules.DistanceXZ(p.x, p.z, beyond.x, beyond.z) < 0.6f
                    || Time.time - _gateAt > 6f)
                {
                    // The gate is left open while she is leading an animal, so it can follow her
                    // through.
                    if (_gatePen != null && _gatePen.IsValid && _gatePen.Door != null
                        && !MELVINEX.Village.Ranching.AnimalLead.IsLeading(_body))
                        VillagerDoors.Close(_gatePen.Door);
                    _gatePhase = 0;
                    _gatePen = null;
                    // Setting _penAt to now delays the next pen lookup by a second, so she is not
                    // caught again by the pen she just left.
                    _pen = null; _penAt = Time.time;   // re-detect clear, no sticking
                    return false;
                }
                var dh = beyond - p; dh.y = 0f;
                h.SetWalk(true);
                ai.MoveTowards(dh.normalized, false);
                return true;
            }
            // PHASE 0/1 need the pen she is standing in; it does not change second to
            // second, so it is looked up once a second.
            if (Time.time - _penAt > 1f) { _penAt = Time.time; _pen = MELVINEX.Village.Ranching.Pasture.All.Count > 0 ? PastureAt(p) : null; }
            // The Count check skips the scan when no pastures exist.
            if (_pen == null) { _gatePhase = 0; return false; }   // not in a pen
            var sh = _pen.Current;
            // A goal inside the same pen needs no gate, so the ordinary steering takes over.
            if (sh == null || !sh.Closed || sh.Contains(target)) { _gatePhase = 0; return false; }  // not leaving it
            var inside = sh.Inside;
            // PHASE 0 - walk to the inside of the gate.
            if (VillageRules.DistanceXZ(p.x, p.z, inside.x, inside.z) > 0.8f)
            {
                h.SetWalk(true);
                VillagerStroll.MoveToPoint(ai, inside, 0.4f);
                return true;                                     // keep walking in
            }
            // PHASE 1 - in, at the gate: hold still and open it.
            ai.StopMoving();
            // Stopping first keeps her standing at the inside of the gate while it opens.
            if (!VillagerDoors.IsOpen(_pen.Door))
            {
                // The open direction runs from outside to inside, the way she is standing.
                VillagerDoors.Open(_pen.Door, sh.Inside - sh.Outside);
                _gateAt = Time.time; _gatePhase = 1;
                return true;
            }
            // Held 1.2 s after opening; a gate found already open skips this and moves to phase 2
            // at once.
            if (_gatePhase == 1 && Time.time - _gateAt < 1.2f)
                return true;                                     // let it swing open
            _gatePhase = 2;                                      // gate open: to the outside-walk
            _gatePen   = _pen;
            _gateAt    = Time.time;
            return true;
        }

        /// <summary>
        /// Steer toward a destination; called every pass while she walks there.
        /// </summary>
        /// <param name="target">Where we are trying to be.</param>
        public void Toward(BaseAI ai, Vector3 target)
        {
            var p = _body.transform.position;
            // A goal moved by more than 1 m counts as new; smaller drift keeps the clocks running.
            bool fresh = !Active || (target - _lastTarget).sqrMagnitude > 1f;
            _lastCall = Time.time;
            Target = target;

            float legLen = VillageRules.DistanceXZ(p.x, p.z, target.x, target.z);
            if (fresh)
            {
                _lastTarget = target; _checkPos = p; _checkAt = Time.time; _detourUntil = 0f;
                _blockedAt = -1f;
                // The giving-up clock restarts with each goal.
                _best = legLen; _bestAt = Time.time; GaveUp = false;
                _tries = 0;   // a new goal earns a fresh allowance of detours
            }

            // Where we have been, so a wedge test has somewhere to go back to. A crumb
            // every metre; the trail is kept short, because a villager who has WALKED for
            // a while ends up next to stale crumbs that would drag her the way she came.
            if (_crumbs.Count == 0 || Vector3.Distance(_crumbs[_crumbs.Count - 1], p) > 1f)
            {
                _crumbs.Add(p);
                // Oldest crumb dropped first, keeping only the latest 12.
                if (_crumbs.Count > 12) _crumbs.RemoveAt(0);
            }

            // Getting no closer, in distances and not times: no half-metre gain in
            // GiveUpAfter seconds and she gives up on this goal.
            if (legLen < _best - .5f) { _best = legLen; _bestAt = Time.time; }
            else if (Time.time - _bestAt > GiveUpAfter && !GaveUp)
            {
                // Set once per goal; movement continues, and the caller decides whether to stop.
                GaveUp = true;
                VillagePlugin.Log.LogInfo($"[move] {_body.VillagerName}: can't get closer than {_best:0.0} m to " +
                                          $"({target.x:0.0}, {target.z:0.0}) in {GiveUpAfter:0} s; giving up.");
            }

            var hum = _body.Humanoid;

            // Safety first: out of a fire before anything else.
            var fire = EffectArea.IsPointInsideArea(p, EffectArea.Type.Burning, 0.3f);
            if (fire != null)
            {
                var away = p - fire.transform.position; away.y = 0f;
                // Standing right on the fire's centre gives no direction, so she backs away from
                // the goal instead.
                if (away.sqrMagnitude < 0.01f) away = p - target;
                away.y = 0f;
                hum.SetWalk(true);
                ai.MoveTowards(away.normalized, false);
                Mode = "fire";
                return;
            }

            // Pass THROUGH a pen's own door rather than be bounced back by its fence.
            if (GateOut(ai, p, target)) { Mode = "gate"; return; }

            // Already stepping aside - keep going until it is done (see DetourFor).
            if (Time.time < _detourUntil)
            {
                hum.SetWalk(true);
                ai.MoveTowards(_detour, false);
                Mode = "detour";
                return;
            }

            // Stuck: not moving for WedgedAfter seconds - step aside.
            if (Vector3.Distance(p, _checkPos) > 0.4f) { _checkPos = p; _checkAt = Time.time; }
            else if (Time.time - _checkAt > WedgedAfter)
            {
                var dir = target - p; dir.y = 0f;
                var side = Vector3.Cross(Vector3.up, dir.normalized);
                // Depending on the try: back up the crumb trail, or go round to one side
                // or the other, always leaning away from the goal.
                int phase = MoveRules.WedgeTry(_tries++);
                var toBack = BackPoint(p) - p; toBack.y = 0f;
                // Backing up is used only when the back crumb is over half a metre away; otherwise
                // she goes to a side.
                if (phase == 1 && toBack.sqrMagnitude > 0.25f)
                    _detour = toBack.normalized;                       // back up the trail
                else
                    _detour = ((phase == 2 ? -side : side) - dir.normalized * 0.5f).normalized;
                // The chosen way is tested 1.8 m out; if it crosses fire the mirror side, then the
                // trail, then straight back are tried in turn.
                if (ThroughFire(p, p + _detour * 1.8f))   // never a way INTO a fire
                {
                    var other = ((phase == 2 ? side : -side) - dir.normalized * 0.5f).normalized;
                    _detour = !ThroughFire(p, p + other * 1.8f) ? other
                              : toBack.sqrMagnitude > .25f ? toBack.normalized
                              : -dir.normalized;   // into no one's path is still a move
                }
                // Each time a detour fails to free her, the next one lasts longer than
                // the one before, growing no further after the fourth try.
                float allowed = DetourFor * (1f + Mathf.Min(_tries - 1, 3) * 0.6f);
                _detourUntil = Time.time + allowed;
                // The wedged clock resumes only once the detour ends, so standing still is timed
                // from then.
                _checkAt = Time.time + allowed;
                Detours++;
                VillagePlugin.Debug($"[move] {_body.VillagerName}: wedged at ({p.x:0.0}, {p.z:0.0}) " +
                          $"on the way to ({target.x:0.0}, {target.z:0.0}) [{Mode}, path {VillagerBody.AiPathCount(ai)}, branch {_body.Branch}]; stepping aside.");
                return;
            }

            // A wagon across the way: go PAST it on a line that misses it, rather than walk
            // at it. The destination was checked to lie well clear of it.
            if (CartAhead(p, target, out var round)) { hum.SetWalk(true); ai.MoveTowards(round, false); Mode = "cart"; return; }

            // Walk when there is no hurry, run once it is far enough.
            hum.SetWalk(legLen < WalkUnder);

            // Straight at it when the way is clear.
            if (legLen < StraightUnder)
            {
                // Measured a few times a second, not once a pass: a reading under
                // 0.3 s old is still a reading.
                if (Time.time - _blockedAt > 0.3f)
                {
                    _blockedAt = Time.time;
                    // Cached for 0.3 s, so a newly blocked line may be walked at for up to that
                    // long.
                    _blocked = MELVINEX.Village.Jobs.TenderJob.Blocked(p, target)
                               || ThroughFire(p, target);   // a flame always counts as in the way
                }
                if (!_blocked)
                {
                    ai.MoveTowards((target - p).normalized, false);
                    Mode = "straight";
                    return;
                }
            }
            // Reached on long legs and on short ones whose straight line is blocked or burning.
            VillagerStroll.MoveToPoint(ai, target, 0.4f);   // the pathfinder
            Mode = "path";
        }
    }
}
