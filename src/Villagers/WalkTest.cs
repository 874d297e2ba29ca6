using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// One measured walk: a villager walks to a point, and the log reports how long
    /// it took and how far she walked compared with the straight line.
    /// </summary>
    internal class WalkTest
    {
        public const float Timeout = 120f;   // seconds from the start of the walk

        private readonly VillagerBody _body;
        public readonly Vector3 To;
        public readonly string Label;
        private readonly Vector3 _from;
        private readonly float _start;
        private readonly int _detoursAtStart;
        private Vector3 _last;
        private float _walked;
        private bool _steered;

        /// <summary>
        /// Counted from construction, whether or not she has moved.
        /// </summary>
        public bool TimedOut => Time.time - _start > Timeout;

        public WalkTest(VillagerBody body, Vector3 to, string label)
        {
            _body = body;
            To = to;
            Label = label ?? "";
            // Distance walked is summed pass by pass in the XZ plane from this start.
            _from = _last = body.transform.position;
            _start = Time.time;
            // Detours accumulate on the mover for her lifetime; only the rise since this walk
            // began is reported.
            _detoursAtStart = body.Mover.Detours;
        }

        /// <summary>False once the walk has ended - arrived, timed out, or given up.</summary>
        public bool Steer(BaseAI ai)
        {
            var p = _body.transform.position;
            _walked += VillageRules.DistanceXZ(p.x, p.z, _last.x, _last.z);
            _last = p;

            float left = VillageRules.DistanceXZ(p.x, p.z, To.x, To.z);
            float straight = VillageRules.DistanceXZ(_from.x, _from.z, To.x, To.z);

            // GaveUp is only honoured after this walk has steered once, since the mover may still
            // hold the flag from a previous goal.
            if (left < 1f || TimedOut || _steered && _body.Mover.GaveUp)
            {
                ai.StopMoving();
                // Within 1 m counts as arrived, even if the walk also timed out.
                bool arrived = left < 1f;
                float took = Time.time - _start;
                VillagePlugin.Log.LogInfo(
                    $"[walk] {_body.VillagerName} {(arrived ? "arrived" : "FAILED")} {Label}: {took:0.0}s, " +
                    $"walked {_walked:0.0} m for {straight:0.0} m straight (x{(straight > 0.1f ? _walked / straight : 1f):0.00}), " +
                    $"{_body.Mover.Detours - _detoursAtStart} step-asides" +
                    (arrived ? "" : $", {left:0.0} m short at ({p.x:0.0}, {p.z:0.0})") + ".");
                return false;
            }

            _body.Mover.Toward(ai, To);
            _steered = true;
            return true;
        }
    }
}
