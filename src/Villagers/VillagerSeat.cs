using System;
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Village;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// Lets a villager board a ship. A ship carries no numbers for the ones aboard,
    /// so this keeps a record here: which ship, where in it, and which colliders
    /// to stop fighting. Placing him aboard is done only on the client that owns him.
    public class VillagerSeat : MonoBehaviour
    {
        /// <summary>
        /// Measured from the ship's own origin, not from its hull, so a long ship may need the
        /// villager nearer its middle than its ends.
        /// </summary>
        const float BoardRange = 20f;      // of the ship, to board it
        const float LeaveAfter = 6f;       // off the player's ship this long, he steps off

        VillagerBody _body;
        Rigidbody _rb;
        ZSyncAnimation _anim;
        Ship _ship;                         // null when off
        string _pose = "";                  // the chair's "attach" flag while seated
        bool _on;
        ZNetView _nview;

        // Where he sits: a free chair's own mount point, when there is one.
        // Otherwise a spot on the deck near the player, kept in the ship's own space.
        Transform _seat;
        Vector3 _deckLocal;

        // The ship's colliders his own are parted from, so his legs go where they
        // are told rather than through them. Restored when he leaves.
        readonly List<Collider> _ignored = new List<Collider>();
        float _offShipFor;

        public bool Seated { get { return _on; } }
        static readonly List<VillagerSeat> All = new List<VillagerSeat>();

        void Awake()
        {
            _body = GetComponent<VillagerBody>();
            _rb = GetComponent<Rigidbody>();
            _anim = GetComponent<ZSyncAnimation>();
            _nview = GetComponent<ZNetView>();
            All.Add(this);
        }
        void OnDestroy() { All.Remove(this); Unseat(false); }

        /// Called from the village's think: board, or step off.
        public void Think()
        {
            var leader = _body.Leader;
            // Only the local player's ship counts, so a villager led by someone else never boards
            // from this client.
            var ship = leader != null && leader == Player.m_localPlayer ? ShipOf(leader) : null;

            if (_on)
            {
                // Kept aboard while the player is on the same ship. The ship is
                // ground that moves, so "near the player" is the wrong test here.
                if (_ship != null && ship == _ship) { _offShipFor = 0; return; }
                // Think runs about every two seconds, so this counts in seconds only as long as
                // that pace holds; three missed calls reach LeaveAfter.
                _offShipFor += 2f;
                // A ship that is gone unseats him at once, without waiting out the six seconds.
                if (_offShipFor >= LeaveAfter || _ship == null) Unseat(true);
                return;
            }

            // Throwaway outs: only whether the leader holds a formation matters, and one that does
            // keeps his people off the ship.
            Vector3 _; float __;
            if (ship != null && Vector3.Distance(transform.position, ship.transform.position) < BoardRange
                && !SoldierFormation.HoldsOf(leader, out _, out __))
                Board(ship, leader);
        }

        // The ship the player is on: the one he sits on, or the one under his feet.
        static Ship ShipOf(Player p)
        {
            if (p.IsAttached() && p.GetAttachPoint() != null)
            {
                var moored = p.GetAttachPoint().GetComponentInParent<Ship>();
                if (moored != null) return moored;
            }
            return p.GetStandingOnShip() ?? Ship.GetLocalShip();
        }

        void Board(Ship ship, Player leader)
        {
            _ship = ship; _on = true; _offShipFor = 0;

            // The free chair nearest the player - its own mount point sits him and
            // sets his facing with the right offset and angle for that one. On a
            // modded ship it is still a chair, so it takes him too.
            var seat = ship.GetComponentsInChildren<Chair>()
                .Where(c => c.m_inShip && c.m_attachPoint != null && !Taken(c.m_attachPoint))
                .OrderBy(c => Vector3.Distance(c.m_attachPoint.position, leader.transform.position))
                .FirstOrDefault();

            if (seat != null) { _seat = seat.m_attachPoint; _pose = seat.m_attachAnimation ?? ""; }
            else
            {
                _seat = null; _pose = "";
                // Beside the player, on alternate sides for each villager already on
                // this deck, and a little above it.
                int n = All.Count(s => s != this && s._ship == ship);
                var world = leader.transform.position + leader.transform.right * ((n % 2 == 0 ? 1f : -1f) * (0.8f + 0.5f * (n / 2)));
                // Kept in the ship's space so the spot turns and moves with the hull.
                _deckLocal = ship.transform.InverseTransformPoint(world) + Vector3.up * 0.1f;
            }

            // Every pair of his collider and a solid ship collider is parted; the same ship
            // collider is listed once for each of his, and the duplicates only repeat the restore.
            foreach (var c in GetComponentsInChildren<Collider>())
                foreach (var s in ship.GetComponentsInChildren<Collider>())
                    if (c != null && s != null && !s.isTrigger) { Physics.IgnoreCollision(c, s, true); _ignored.Add(s); }

            // With no gravity he cannot fall through the deck between placements.
            if (_rb != null) _rb.useGravity = false;
            if (_pose.Length > 0 && _anim != null) _anim.SetBool(_pose, true);   // sits him down
            Place();
            VillagePlugin.Log.LogInfo("[ship] " + _body.VillagerName + " boarded " + (seat != null ? "a bench" : "the deck") + ".");
        }

        // Taken if another villager has that chair, or a player is on it.
        bool Taken(Transform seat)
        {
            // Another villager holding the same mount point counts as taken, so two are never sat
            // on one chair.
            if (All.Any(s => s != this && s._seat == seat)) return true;
            foreach (var p in Player.GetAllPlayers())
                if (p != null
                    && ((p.IsAttached() && p.GetAttachPoint() == seat) || Vector3.Distance(p.transform.position, seat.position) < 0.8f))
                    return true;
            return false;
        }

        void Unseat(bool stepOff)
        {
            // Nothing to undo: not aboard and no colliders parted, so a second call or the call
            // from OnDestroy does nothing.
            if (!_on && _ignored.Count == 0) return;
            if (_pose.Length > 0 && _anim != null) _anim.SetBool(_pose, false);   // stands up
            foreach (var c in GetComponentsInChildren<Collider>())
                foreach (var s in _ignored)
                    if (c != null && s != null) Physics.IgnoreCollision(c, s, false);
            _ignored.Clear();
            if (_rb != null) _rb.useGravity = true;
            _ship = null; _on = false; _seat = null; _pose = "";
            // Without stepOff he is released where he stands; that happens on destroy and when
            // ownership is lost.
            if (!stepOff || _body == null) return;

            // Ashore: beside the player, if there is land there.
            var leader = _body.Leader;
            var at = leader != null ? leader.transform.position + leader.transform.right * 1.2f : transform.position + Vector3.up;
            float h;
            // Lifted onto solid ground when there is any up to 1000 high, but never lowered below
            // where he was put.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out h, 1000)) at.y = Mathf.Max(at.y, h) + 0.2f;
            transform.position = at;
            if (_rb != null) { _rb.position = at; _rb.velocity = Vector3.zero; }
            VillagePlugin.Log.LogInfo("[ship] " + _body.VillagerName + " stepped off.");
        }

        // The ship is inertial, so this is re-set every step rather than parented,
        // and he is given the ship's own velocity at the point he stands on.
        void Place()
        {
            if (_ship == null) return;
            var at = _seat != null ? _seat.position : _ship.transform.TransformPoint(_deckLocal);
            var aim = _seat != null ? _seat.rotation : Quaternion.Euler(0, _ship.transform.eulerAngles.y, 0);
            transform.position = at;
            transform.rotation = aim;
            if (_rb != null)
            {
                _rb.position = at; _rb.rotation = aim;
                var sr = _ship.GetComponent<Rigidbody>();
                // Given the ship's velocity at that point, so physics carries him between
                // placements instead of leaving him behind.
                _rb.velocity = sr != null ? sr.GetPointVelocity(at) : Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
            }
        }

        bool Mine { get { return _nview != null && _nview.IsValid() && _nview.IsOwner(); } }
        // Re-placed every physics step while the ship moves - his body swims
        // otherwise, and that is a motion the player sees at once.
        void FixedUpdate() { if (_on && _ship != null && Mine) Place(); }

        // The ship, too, moves between the physics steps, so he is carried along
        // after it as well.
        void LateUpdate()
        {
            if (!_on) return;
            // A client that does not own him lets go; he is put ashore only when the ship itself
            // is gone.
            if (_ship == null || !Mine) { Unseat(_ship == null); return; }
            Place();
        }
    }
}
