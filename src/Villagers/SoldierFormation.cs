using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using MELVINEX.Village.Core;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Village;
using CoreRules = MELVINEX.Village.Core.FormationRules;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// Player orders for the squad the player walks with: which formation to keep and
    /// whether to hold the ground the player marked. The orders are written to the
    /// player's ZDO, and every member's slot is worked out from them once a frame.
    /// Village guards form a shield wall of their own while their village's alarm is up.
    /// </summary>
    internal static class SoldierFormation
    {
        /// <summary>
        /// This client's own formation choice; other players' choices are read from their ZDOs
        /// through Of.
        /// </summary>
        public static Formation Mine { get; private set; } = Formation.Free;

        // Kept on the player so every member reads the same orders.
        public const string KeyFormation = "txcv_form";
        public const string KeyHold = "txcv_hold";
        public const string KeyHoldPos = "txcv_holdp";
        public const string KeyHoldYaw = "txcv_holdy";

        static readonly System.Reflection.MethodInfo SetAlerted =
            AccessTools.Method(typeof(MonsterAI), "SetAlerted", new System.Type[] { typeof(bool) });

        // ---- the player's own orders -------------------------------------------

        static Vector3 _holdPos;
        static float _holdYaw;
        static float _nextPush;

        public static bool Holding { get; private set; }

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            ConfigEntry<KeyboardShortcut> key = VillageConfig.HoldKey;
            // The key toggles the hold. A shortcut with no main key turns it off, and it is
            // ignored while chat, a menu, the inventory or the large map is open.
            if (key != null && key.Value.MainKey != KeyCode.None && key.Value.IsDown() && !Typing())
                SetHold(!Holding);

            // A ZDO does not announce itself, so the orders are written back every couple of seconds.
            if (Time.time >= _nextPush) { _nextPush = Time.time + 2f; Push(p); }
        }

        public static void Set(Formation f)
        {
            Mine = f;
            Player me = Player.m_localPlayer;
            if (me == null) return;
            Push(me);

            int n = VillagerBody.All.Count(b => b != null && b.IsSoldier && b.FollowId == me.GetPlayerID());
            me.Message(MessageHud.MessageType.Center,
                CoreRules.Name(f) + " formation" + (n == 0 ? "\n<size=18>(no soldiers with you)</size>" : ""));
            VillagePlugin.Log.LogInfo("[formation] " + me.GetPlayerName() + ": " + CoreRules.Name(f)
                                   + " (" + n + " soldiers with them).");
        }

        public static void SetHold(bool on)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;

            Holding = on;
            if (on)
            {
                _holdPos = me.transform.position;
                _holdYaw = me.transform.eulerAngles.y;
            }
            Push(me);

            int n = VillagerBody.All.Count(b => b != null && b.IsSoldier && b.FollowId == me.GetPlayerID());
            me.Message(MessageHud.MessageType.Center,
                (on ? "Soldiers. Hold this position" : "Soldiers. Follow me") + " (" + CoreRules.Name(Mine) + ")"
                + (n == 0 ? "\n<size=18>(no soldiers with you)</size>" : ""));
            VillagePlugin.Log.LogInfo("[formation] " + me.GetPlayerName() + ": "
                                   + (on ? "hold at (" + _holdPos.x.ToString("0.0") + ", " + _holdPos.z.ToString("0.0")
                                        + ") facing " + _holdYaw.ToString("0") : "follow")
                                   + " (" + n + " soldiers).");
        }

        // Writes the player's orders to his ZDO, where every member's client reads them.
        static void Push(Player me)
        {
            ZNetView nv = me.GetComponent<ZNetView>();
            // Only the owner of the player's ZDO writes to it; on any other client this does
            // nothing.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            ZDO z = nv.GetZDO();

            // Each value is written only when it differs from what is stored, so an unchanged
            // order is not set again every two seconds.
            if (z.GetInt(KeyFormation, 0) != (int)Mine) z.Set(KeyFormation, (int)Mine);
            if (z.GetBool(KeyHold, false) != Holding) z.Set(KeyHold, Holding);
            // The facing is sent only together with a new holding spot; turning on the same spot
            // does not send a new facing.
            if (Holding && z.GetVec3(KeyHoldPos, Vector3.zero) != _holdPos)
            { z.Set(KeyHoldPos, _holdPos); z.Set(KeyHoldYaw, _holdYaw); }
        }

        // ---- reading the leader's orders ---------------------------------------

        // The spot and facing recorded where the leader pressed the key, if he is
        // holding. Read back through the ZDO so any member's client knows it too.
        public static bool HoldsOf(Player p, out Vector3 at, out float yaw)
        {
            at = Vector3.zero; yaw = 0f;
            ZNetView nv = p != null ? p.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid() || !nv.GetZDO().GetBool(KeyHold, false)) return false;
            // If no spot has been stored yet, the leader's current position stands in for it.
            at = nv.GetZDO().GetVec3(KeyHoldPos, p.transform.position);
            yaw = nv.GetZDO().GetFloat(KeyHoldYaw, 0f);
            return true;
        }

        // Where a member's job keeps it: the leader's holding spot when he is holding,
        // otherwise the leader himself.
        public static Vector3 GuardPoint(VillagerBody b)
        {
            if (b.Leader == null) return b.transform.position;
            Vector3 at; float yaw;
            return HoldsOf(b.Leader, out at, out yaw) ? at : b.Leader.transform.position;
        }

        static bool Typing()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            return Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
                   || InventoryGui.IsVisible() || StoreGui.IsVisible()
                   || (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large);
        }

        public static Formation Of(Player p)
        {
            ZNetView nv = p != null ? p.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return Formation.Free;
            int f = nv.GetZDO().GetInt(KeyFormation, 0);
            // Only stored values 0 to 3 map to a formation; anything else, or no value, reads as
            // Free.
            return f >= 0 && f <= 3 ? (Formation)f : Formation.Free;
        }

        // ---- one formation per leader, worked out once a frame -----------------

        public const float FoeNear = 15f;   // a body in the open this close to the leader turns the line toward it
        public const float FoeLost = 20f;   // beyond this it is let go
        public const float RangerLeash = 3f; // a bow gives up standing still if the body is this much past his slot
        public const float TrailStep = 0.5f; // the leader's trail gets a new point once he is this far from the last

        // Every soldier of this leader at once, and the formation they are to keep.
        // Slots are absolute spots rather than offsets from the leader, so the whole
        // line can be laid along the leader's trail without re-deriving it per body.
        class Leader
        {
            public float Yaw;
            public Formation Formation;
            public bool Hold;                 // he has pressed hold fast, and where he pressed it
            public Vector3 HoldAt;
            public float HoldYaw;
            public Character Foe;             // the body near the leader the line turns toward; null → none
            public float NextFoeLook;         // it is looked for on a half-second cadence, shared by every member
            public readonly List<Vector3> Trail = new List<Vector3>();   // where he has stood, newest first
            public float Frame = -1f;
            public readonly Dictionary<VillagerBody, Vector3> Slots = new Dictionary<VillagerBody, Vector3>();
            // Where free spots were left when the formation is off, held until the
            // leader lets go of his hold or sets it somewhere else.
            public readonly Dictionary<VillagerBody, Vector3> FreeSpots = new Dictionary<VillagerBody, Vector3>();
        }

        /// <summary>
        /// Keyed by player id, so each leader's squad has its own trail, foe and slots.
        /// </summary>
        static readonly Dictionary<long, Leader> Leaders = new Dictionary<long, Leader>();

        static Leader Update(Player p)
        {
            long id = p.GetPlayerID();
            Leader L;
            if (!Leaders.TryGetValue(id, out L))
                Leaders[id] = L = new Leader { Yaw = p.transform.eulerAngles.y };
            // Every member of the squad calls this each frame; only the first call in a frame
            // recomputes, and the rest get the same slots back, so the whole line is laid out from
            // one snapshot.
            if (L.Frame == Time.frameCount) return L;
            // Frame −1 marks a fresh Leader; Time.deltaTime there is the length of the
            // previous frame, not a frame we covered, so nothing is faded over it.
            float dt = L.Frame < 0f ? 0f : Time.deltaTime;
            L.Frame = Time.frameCount;

            {
                // The leader's own orders, read from his ZDO: a holding spot that pulls
                // the whole line in, or a formation that points the line where he points.
                bool hold = HoldsOf(p, out Vector3 at, out float holdYaw);
                // A spot that moved by more than 0.1 m (0.01 squared) counts as a new hold, so the
                // remembered free spots are dropped and taken again where the bodies now stand.
                if (hold != L.Hold || (hold && (at - L.HoldAt).sqrMagnitude > 0.01f))
                    L.FreeSpots.Clear();           // free spots resolve from a fresh at-hand

                L.Hold = hold; L.HoldAt = at; L.HoldYaw = holdYaw;
                Vector3 anchor = hold ? at : p.transform.position;
                if (!hold)
                {
                    // It moves with the leader. A column is laid along his own path, so the
                    // ground behind him is his footprints.
                    if (L.Trail.Count == 0 || Vector3.Distance(L.Trail[0], anchor) > TrailStep)
                    { L.Trail.Insert(0, anchor); if (L.Trail.Count > 80) L.Trail.RemoveAt(L.Trail.Count - 1); }
                    // A jump of more than 30 m (a portal, say): the line forgets the spots it
                    // walked over, so it cannot snap to a place he has long left.
                    if (L.Trail.Count > 0 && Vector3.Distance(L.Trail[0], anchor) > 30f)
                        L.Trail.Clear();
                    // The line's facing follows the leader's at a rate of 4 per second. At 60 fps,
                    // dt is about 0.017, so each frame closes about 7% of the gap, which keeps a
                    // quick turn from swinging the whole line at once.
                    L.Yaw = Mathf.LerpAngle(L.Yaw, p.transform.eulerAngles.y, Mathf.Clamp01(dt * 4f));
                }
                else L.Yaw = holdYaw;
                L.Formation = Of(p);

                L.Slots.Clear();
                List<VillagerBody> squad = VillagerBody.All
                    .Where(b => b != null && b.IsSoldier && b.FollowId == id
                                && b.Humanoid != null && !b.Humanoid.IsDead())
                    .OrderBy(b => b.VillagerId).ToList();
                if (L.Formation == Formation.Free)
                {
                    // With no formation and no hold, Slots stays empty, so SlotOf returns null and
                    // Steer leaves the body to its normal following.
                    if (!hold) return L;      // nothing to give back
                    // Where it found them, for as long as the hold lasts.
                    foreach (VillagerBody b in squad)
                    { if (!L.FreeSpots.TryGetValue(b, out Vector3 spot)) L.FreeSpots[b] = spot = b.transform.position;
                      L.Slots[b] = spot; }
                    return L;
                }

                // Roles off the squad itself, so bow men sit behind and a healer in the
                // middle.
                CoreRules.Slot?[] slots = CoreRules.Slots(
                    L.Formation, squad.Select(b => b.SoldierRole).ToList());
                // While holding, no foe is looked for; the line stays on the held spot and facing.
                Character foe = hold ? null : FoeOf(L, p, squad);

                // Someone is there: the whole line faces them, set back far enough that
                // its front rank stands just short of them.
                if (foe != null)
                {
                    Vector3 fp = foe.transform.position;
                    Vector3 toward = fp - p.transform.position;
                    toward.y = 0f;
                    if (toward.sqrMagnitude < 0.01f) toward = p.transform.forward;
                    toward.Normalize();

                    float far = 0f;
                    foreach (CoreRules.Slot? s0 in slots) if (s0.HasValue) far = Mathf.Max(far, s0.Value.Forward);
                    // Far enough back that the whole line can face him from where it stands.
                    anchor = fp - toward * (far + 1.2f);
                    anchor.y = fp.y;
                    L.Yaw = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
                }

                // The path a column uses: on foot that is the leader's trail, holding or
                // facing a foe it is the anchor alone.
                List<float> tx = L.Trail.Select(v => v.x).ToList();
                List<float> tz = L.Trail.Select(v => v.z).ToList();
                // With no trail yet, or with a fixed anchor, the column's path is the anchor
                // alone, so PointAlong extends it along moveDir.
                if (tx.Count == 0 || hold || foe != null)
                { tx.Clear(); tz.Clear(); tx.Add(anchor.x); tz.Add(anchor.z); }
                // moveDir points backwards from the line's facing; the column is laid out behind
                // its front along it.
                Vector3 moveDir = hold ? Quaternion.Euler(0f, holdYaw, 0f) * Vector3.back
                    : foe != null ? Quaternion.Euler(0f, L.Yaw, 0f) * Vector3.back
                    : -p.transform.forward;
                // A ring with nobody to face is laid out unturned; anything else faces the line's way.
                float layYaw = (L.Formation == Formation.Ring && foe == null) ? 0f : L.Yaw;

                for (int i = 0; i < squad.Count; i++)
                {
                    // A body the formation gives no slot is left out of Slots, and SlotOf then
                    // returns null for it.
                    if (slots[i] == null) continue;
                    float wx, wz;
                    if (L.Formation == Formation.Column)
                        // Nose to tail along the path, measured backwards from its front.
                        CoreRules.PointAlong(tx, tz, -slots[i].Value.Forward,
                            moveDir.x, moveDir.z, out wx, out wz);
                    else
                    { CoreRules.ToWorld(slots[i].Value, layYaw, out float lx, out float lz);
                      wx = anchor.x + lx; wz = anchor.z + lz; }
                    Vector3 s = new Vector3(wx, anchor.y, wz);
                    // The slot drops onto the ground only when the ground is within 6 m of the
                    // anchor's height, so a cliff or a roof below or above does not pull it away.
                    if (ZoneSystem.instance != null
                        && ZoneSystem.instance.GetSolidHeight(s, out float sy, 1000)
                        && Mathf.Abs(sy - anchor.y) < 6f) s.y = sy;
                    L.Slots[squad[i]] = s;
                }
                return L;
            }
        }

        // The enemy near the leader the line turns toward: kept until it dies or gets
        // past FoeLost, and looked for again every half second through the first member.
        static Character FoeOf(Leader L, Player p, List<VillagerBody> squad)
        {
            Vector3 from = p.transform.position;
            if (L.Foe != null && (L.Foe.IsDead()
                || Vector3.Distance(L.Foe.transform.position, from) > FoeLost))
                L.Foe = null;
            if (L.Foe == null && squad.Count > 0 && Time.time >= L.NextFoeLook)
            { L.NextFoeLook = Time.time + 0.5f; L.Foe = squad[0].FindEnemy(from, FoeNear); }
            return L.Foe;
        }

        // The body a member's own leader is turning the line on, if any. It is the
        // leader's own sight, read by every member of the squad, so the whole line
        // makes the same decision.
        public static Character FoeOf(VillagerBody b)
        {
            // Holding or in Free formation, there is no line foe, even if one is still remembered.
            return b.Leader != null && Leaders.TryGetValue(b.Leader.GetPlayerID(), out Leader L)
                   && !L.Hold && L.Formation != Formation.Free ? L.Foe : null;
        }

        public static Vector3? SlotOf(VillagerBody b, out Formation f)
        {
            f = Formation.Free;
            if (b.Leader == null || b.Leader.IsDead()) return null;
            Leader L = Update(b.Leader);
            f = L.Formation;
            return L.Slots.TryGetValue(b, out Vector3 s) ? s : (Vector3?)null;
        }

        // Returns whether the formation now controls this body's movement. Engaging is
        // allowed near the body's own slot, so a soldier can hit a monster that wanders
        // into the formation without abandoning the order.
        public static bool Steer(VillagerBody b, MonsterAI ai)
        {
            Vector3? target = SlotOf(b, out Formation f);
            if (target == null) return false;
            Vector3 slot = target.Value;
            Vector3 pos = b.transform.position;

            bool hold = HoldsOf(b.Leader, out Vector3 holdAt, out float holdYaw);
            Character foe = ai.GetTargetCreature();
            if (foe != null && foe.IsDead()) foe = null;
            float fromSlot = VillageRules.DistanceXZ(pos.x, pos.z, slot.x, slot.z);

            switch (b.SoldierRole)
            {
                case SoldierRole.Ranger:
                    if (Shoot(b, ai, foe, fromSlot)) { b.Branch = "formation-shoot"; return false; }
                    break;
                case SoldierRole.Healer:
                    // A healer keeps its place in the line with nothing to hit.
                    return Hold(b, ai, slot, f);
                default:
                    // Only what is close to the body's own slot.
                    if (Engage(b, ai, foe, slot, f == Formation.Free ? CoreRules.EngageFree : CoreRules.EngageFromSlot))
                    { b.Branch = hold ? "hold-fight" : "formation-fight"; return false; }
                    break;
            }
            return Hold(b, ai, slot, f);
        }

        static readonly Dictionary<int, float> NextLook = new Dictionary<int, float>();

        // Whether this body may look around for a target this frame; each body looks
        // at most every 0.3 s.
        static bool LookNow(VillagerBody b)
        {
            int id = b.GetInstanceID();
            if (NextLook.TryGetValue(id, out float at) && Time.time < at) return false;
            NextLook[id] = Time.time + 0.3f;
            return true;
        }

        static void Aim(MonsterAI ai, Character c)
        {
            Target(ai) = c;
            // SetAlerted is looked up by reflection; if it was not found the call is skipped, and
            // any failure inside it is ignored so the aim still stands.
            try { SetAlerted?.Invoke(ai, new object[] { true }); }
            catch { }
        }

        // Keep the body's own target only while it is within reach of the slot. Now and
        // then it looks around the slot for a better one and switches to it.
        static bool Engage(VillagerBody b, MonsterAI ai, Character t, Vector3 slot, float reach)
        {
            bool keep = t != null
                        && VillageRules.DistanceXZ(t.transform.position.x, t.transform.position.z, slot.x, slot.z) < reach
                        && !SoldierCombat.OutOfReach(t);
            Character best = LookNow(b) ? SoldierCombat.Pick(b, slot, reach, SquadOf(b)) : null;
            // Something else: switch the aim if it is not already that.
            if (best != null && best != t) { Aim(ai, best); return true; }
            if (keep || best != null) return true;
            if (t != null) Target.Invoke(ai) = null;
            return false;
        }

        // A bow man only lets a shot go when he stands close to his slot and somebody
        // is within his weapon's reach.
        static bool Shoot(VillagerBody b, MonsterAI ai, Character t, float fromSlot)
        {
            // A bow man more than RangerLeash (3 m) from his slot does not shoot; he walks back
            // first.
            if (fromSlot >= RangerLeash) return false;
            ItemDrop.ItemData w = b.Humanoid.GetCurrentWeapon();
            // A weapon with an AI range of 2 m or less, or no weapon, falls back to FoeLost (20 m)
            // as the reach.
            float reach = w != null && w.m_shared.m_aiAttackRange > 2f ? w.m_shared.m_aiAttackRange : FoeLost;
            Vector3 from = b.transform.position;
            bool keep = t != null && Vector3.Distance(from, t.transform.position) <= reach;
            Character best = LookNow(b) ? SoldierCombat.Pick(b, from, reach, SquadOf(b)) : null;
            // Another body in range: switch the aim to it if it is not already.
            if (best != null && best != t) { Aim(ai, best); return true; }
            return keep || best != null;
        }

        static List<VillagerBody> SquadOf(VillagerBody b) =>
            VillagerBody.All.Where(o => o != null && o.IsSoldier && (
                // Following: his squad is everybody who walks with the same player,
                // since the formation's slots are that player's to point.
                b.Following ? o.Leader == b.Leader
                // Guarding a village: the squad is everyone who guards THAT
                // village, whoever walks with whom.
                : !o.Following && o.VillageId == b.VillageId)).ToList();

        // Keeps the body on its slot, facing the foe the line turns on, outward on a
        // ring, the held facing, or the leader's way. Following a moving leader, the
        // leader's speed is handed on so the body keeps up.
        static bool Hold(VillagerBody b, MonsterAI ai, Vector3 slot, Formation f)
        {
            Player leader = b.Leader;
            bool hold = HoldsOf(leader, out Vector3 holdAt, out float holdYaw);
            Vector3 centre = hold ? holdAt : leader.transform.position;
            // A held line ignores the leader's foe and keeps the held facing.
            Character foe = hold ? null : FoeOf(b);
            Vector3 face = foe != null ? foe.transform.position - b.transform.position
                : f == Formation.Ring ? b.transform.position - centre
                : hold ? Quaternion.Euler(0f, holdYaw, 0f) * Vector3.forward
                : leader.transform.forward;
            float faceYaw = Yaw(face, b.transform.eulerAngles.y);
            return HoldAt(b, ai, slot, faceYaw,
                hold ? "hold" : foe != null ? "formation-advance" : "formation",
                hold || foe != null ? 0f : leader.GetVelocity().magnitude);
        }

        // A body counts as arrived within ArriveAt of its slot and only leaves it past
        // LeaveAt, so it does not jitter on the edge.
        public const float ArriveAt = 0.6f;
        public const float LeaveAt = 1.3f;

        // The bodies that have arrived at their slots.
        static readonly HashSet<int> AtSlot = new HashSet<int>();

        static bool HoldAt(VillagerBody b, MonsterAI ai, Vector3 slot, float faceYaw, string branch, float pace = 0f)
        {
            Vector3 pos = b.transform.position;
            Humanoid self = b.Humanoid;
            int id = b.GetInstanceID();
            float fromSlot = VillageRules.DistanceXZ(pos.x, pos.z, slot.x, slot.z);

            // Worked example: a body comes to rest once it is under 0.6 m from its slot and only
            // starts moving again past 1.3 m, so a slot drifting by a few tenths does not make him
            // step back and forth.
            if (AtSlot.Contains(id) ? fromSlot < LeaveAt : fromSlot < ArriveAt)
            {
                // At his own spot: face the line's way, or the target if he has one.
                AtSlot.Add(id);
                ai.StopMoving();
                Vector3 face = Quaternion.Euler(0f, faceYaw, 0f) * Vector3.forward;
                Character tgt = ai.GetTargetCreature();
                if (tgt != null) face = tgt.transform.position - pos;
                face.y = 0f;
                if (face.sqrMagnitude > 0.01f) self.SetLookDir(face, 0.5f);
                b.Branch = branch;
                return true;
            }
            AtSlot.Remove(id);

            // Runs when far from the slot or when the leader is running.
            bool run = fromSlot > 3f || pace > 5f;
            Vector3 toSlot = slot - pos;
            toSlot.y = 0f;
            // Within 8 m and with nothing between him and the slot he walks straight at it;
            // otherwise he uses pathfinding.
            if (fromSlot < 8f && !TenderJob.Blocked(pos, slot))
            {
                // He walks slowly only in the last 1.5 m when not running and the leader is nearly
                // standing still (pace under 1).
                self.SetWalk(!run && fromSlot < 1.5f && pace < 1f);
                ai.MoveTowards(toSlot.normalized, run);
                b.Branch = branch + "-go";
            }
            else
            {
                // Far off or with something in the way: find a path there.
                self.SetWalk(false);
                VillagerStroll.RunToPoint(ai, slot, 0.5f);
                b.Branch = branch + "-path";
            }
            return true;
        }

        // ---- villages ----------------------------------------------------------

        // The village squad's formation: a shield wall at the village's rally point,
        // facing the nearest hostile inside the village, the raid, or away from the
        // village. There is no leader to follow here, so the anchor is moved 2.5 m a
        // second toward its goal.
        class Squad
        {
            public Vector3 Anchor;
            public float Yaw;
            public bool Formed;
            public Character Enemy;              // the hostile the line is turned toward
            public float LastAt = -10f;          // last update; a gap longer than 2 s forms the line anew
            public float Frame = -1f;            // frame of the last recompute
            public readonly Dictionary<VillagerBody, Vector3> Slots = new Dictionary<VillagerBody, Vector3>();
        }

        static readonly Dictionary<string, Squad> Squads = new Dictionary<string, Squad>();

        static bool OnGuard(VillagerBody b) => b != null && b.IsSoldier && !b.Following && !b.Retreating
                                               && b.Humanoid != null && !b.Humanoid.IsDead()
                                               && (b.Seat == null || !b.Seat.Seated);

        static Squad UpdateVillage(VillageBanner v)
        {
            Squad S;
            if (!Squads.TryGetValue(v.Id, out S)) Squads[v.Id] = S = new Squad();
            if (S.Frame == Time.frameCount) return S;
            // If this village was not updated for over 2 s, the alarm had lapsed or nobody was on
            // guard, so the line forms again at the rally point.
            if (Time.time - S.LastAt > 2f) S.Formed = false;    // nobody was guarding here: the line starts over
            S.LastAt = Time.time;
            // A fresh or re-formed line uses dt 0 on its first frame, so it does not move or turn
            // over the time it was absent.
            float dt = S.Frame < 0f || !S.Formed ? 0f : Time.deltaTime;
            S.Frame = Time.frameCount;

            Vector3 rally = v.Rally;
            if (!S.Formed) { S.Anchor = rally; S.Formed = true; S.Yaw = Yaw(rally - v.Position, 0f); }

            // The hostile inside the village footprint nearest to the rally point.
            S.Enemy = null;
            float near = float.MaxValue;
            // Hostiles count up to 5 m beyond the village radius, measured from the village centre
            // on the ground plane.
            float reach = v.Radius + 5f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                Vector3 tp = c.transform.position;
                if (VillageRules.DistanceXZ(tp.x, tp.z, v.Position.x, v.Position.z) > reach) continue;
                if (!VillageDefense.IsHostile(c, null, false)) continue;
                float d = VillageRules.DistanceXZ(tp.x, tp.z, rally.x, rally.z);
                if (d < near) { near = d; S.Enemy = c; }
            }
            Vector3 goal = rally;
            Vector3 aim;
            if (S.Enemy != null)
            {
                // The line steps toward a point short of the enemy, so it meets it there.
                Vector3 tp = S.Enemy.transform.position;
                CoreRules.VillageGoal(rally.x, rally.z, tp.x, tp.z, out float gx, out float gz);
                goal = new Vector3(gx, rally.y, gz);
                aim = tp - S.Anchor;
            }
            else
            {
                // Nothing to hit: face where people are coming from, which is the raid
                // for a raid and away from the village otherwise.
                RandomEvent re = RandEventSystem.instance != null
                    ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
                aim = re != null && v.Raid ? re.m_pos - rally : rally - v.Position;
            }
            // Steps toward the goal at a walking pace rather than jumping, so the line
            // moves as a whole instead of snapping onto the new mark.
            S.Anchor = Vector3.MoveTowards(new Vector3(S.Anchor.x, goal.y, S.Anchor.z), goal, CoreRules.March * dt);
            // The wall turns toward its aim at a rate of 3 per second, eased like the leader's
            // line.
            S.Yaw = Mathf.LerpAngle(S.Yaw, Yaw(aim, S.Yaw), Mathf.Clamp01(dt * 3f));

            S.Slots.Clear();
            // In a fixed order, so the rank and its slots do not reshuffle between frames.
            List<VillagerBody> on = VillagerBody.All.Where(b => OnGuard(b) && b.VillageId == v.Id)
                .OrderBy(b => b.VillagerId).ToList();
            CoreRules.Slot?[] slots = CoreRules.Slots(
                Formation.ShieldWall, on.Select(b => b.SoldierRole).ToList());
            for (int i = 0; i < on.Count; i++)
            {
                float wx, wz;
                CoreRules.ToWorld(slots[i].Value, S.Yaw, out wx, out wz);
                Vector3 s = new Vector3(S.Anchor.x + wx, S.Anchor.y, S.Anchor.z + wz);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(s, out float sy, 1000)) s.y = sy;
                S.Slots[on[i]] = s;
            }
            return S;
        }

        /// <summary>
        /// A direction under about 0.1 m across the ground has no reliable heading, so the given
        /// fallback yaw is used.
        /// </summary>
        static float Yaw(Vector3 dir, float otherwise) =>
            dir.x * dir.x + dir.z * dir.z < 0.01f ? otherwise : Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;

        // Steers a guard toward the line while the alarm is up. Returns whether it is
        // in the line (so the normal steering is suspended).
        public static bool SteerVillage(VillagerBody b, MonsterAI ai)
        {
            VillageBanner v = VillageBanner.ById(b.VillageId);
            if (v == null || !v.Alarm || !OnGuard(b)) return false;
            Squad S = UpdateVillage(v);
            if (!S.Slots.TryGetValue(b, out Vector3 slot)) return false;

            Character t = ai.GetTargetCreature();
            if (t != null && t.IsDead()) t = null;
            Vector3 pos = b.transform.position;
            float fromSlot = VillageRules.DistanceXZ(pos.x, pos.z, slot.x, slot.z);
            if (b.SoldierRole == SoldierRole.Ranger)
            {
                // Shooting only from close to his own place in the line.
                if (Shoot(b, ai, t, fromSlot)) { b.Branch = "line-shoot"; return false; }
            }
            else if (b.SoldierRole != SoldierRole.Healer
                     && Engage(b, ai, t, slot, CoreRules.EngageInVillage))
            {
                b.Branch = "line-fight";
                // A fighter that engages is released from the line for this frame.
                return false;              // Healers never chase a monster off the line
            }
            // Guards hold the wall's own facing, with no leader pace to pass on.
            return HoldAt(b, ai, slot, S.Yaw, "line", 0f);
        }

        // Where a guard's line job thinks it is placing him, read back for the panel.
        public static string Describe(VillagerBody b)
        {
            if (!b.Following)
            {
                VillageBanner v = VillageBanner.ById(b.VillageId);
                if (v == null || !v.Alarm) return "no alarm";
                Squad S = UpdateVillage(v);
                if (!S.Slots.TryGetValue(b, out Vector3 slot)) return "not in the line";
                Vector3 p = b.transform.position;
                return "line at (" + S.Anchor.x.ToString("0.0") + ", " + S.Anchor.z.ToString("0.0") + ") facing "
                   + S.Yaw.ToString("0") + ", slot (" + slot.x.ToString("0.0") + ", " + slot.z.ToString("0.0") + ") "
                   + VillageRules.DistanceXZ(p.x, p.z, slot.x, slot.z).ToString("0.0") + " m away"
                   + (S.Enemy != null ? ", enemy " + S.Enemy.m_name : "");
            }
            Vector3? target = SlotOf(b, out Formation f);
            bool holds = HoldsOf(b.Leader, out Vector3 holdAt, out float holdYaw);
            if (!target.HasValue)
                return f == Formation.Free ? "free, following" : CoreRules.Name(f) + ". No slot";
            if (holds)
                return CoreRules.Name(f) + ", holding. Slot (" + target.Value.x.ToString("0.0") + ", "
                   + target.Value.z.ToString("0.0") + "), "
                   + VillageRules.DistanceXZ(b.transform.position.x, b.transform.position.z, target.Value.x, target.Value.z).ToString("0.0")
                   + " m away";
            Vector3 ap = b.transform.position;
            return CoreRules.Name(f) + ". Slot (" + target.Value.x.ToString("0.0") + ", " + target.Value.z.ToString("0.0")
                   + "), " + VillageRules.DistanceXZ(ap.x, ap.z, target.Value.x, target.Value.z).ToString("0.0") + " m away";
        }

        static readonly AccessTools.FieldRef<MonsterAI, Character> Target =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        internal static void Sweep(bool reset)
        {
            // A reset forgets every look time and every arrival; otherwise only look times already
            // past are dropped.
            if (reset) { NextLook.Clear(); AtSlot.Clear(); return; }
            StaticSweep.DropWhere(NextLook, (id, t) => Time.time >= t);
        }
    }
}
