/*
 * Runs one villager's body in the world. Its lasting state sits in string-keyed ZDO fields, so
 * every machine reads the same looks, role, family, mood and skills, but only the owning machine
 * writes them. Other machines send RPCs, registered in Awake, that the owner applies. On the
 * owner, Update does the per-frame work (busy flags, pose, closing doors, keeping pace) and every
 * two seconds Think2s runs the day: it checks the village still wants the body, sets health and
 * speed, syncs gear, skills, comfort and sleep, then picks a meal, a gear fetch, the job or spare
 * tidying, following, sheltering and recovery from being stuck. Door steering (DoorLeg, RoomWalk)
 * ends in LieDown when the goal is the bed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using MELVINEX.Village.Core;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Village;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>A villager's body in the world. Looks, role, family, mood and skills live on the networked
    /// ZDO; the machine that owns it runs the villager's day: work, meals, sleep, doors, following and
    /// fighting.</summary>
    public class VillagerBody : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>Every villager body in the scene.</summary>
        public static readonly List<VillagerBody> All = new List<VillagerBody>();

        /// <summary>
        /// ZDO keys for every value the body shares between machines. The owner writes them and
        /// others read them, so a renamed key no longer finds what a saved body stored under the
        /// old one.
        /// </summary>
        public const string KeyVillager = "txcv_vid";
        public const string KeyVillage = "txcv_village";
        public const string KeyName = "txcv_vname";
        public const string KeyTraits = "txcv_traits";
        public const string KeyFemale = "txcv_female";
        public const string KeyHair = "txcv_hair";
        public const string KeyBeard = "txcv_beard";
        public const string KeySkin = "txcv_skin";
        public const string KeyHairColor = "txcv_haircol";
        public const string KeyHome = "txcv_home";
        public const string KeyLookDone = "txcv_look";
        /// <summary>
        /// Base maximum health before MaxHealthFor adds growth, food, soldier and age adjustments.
        /// </summary>
        public const string KeyMaxHealth = "txcv_maxhp";
        /// <summary>
        /// The bed's position; Vector3.zero stands for no bed throughout (HasBed, LieDown, Shelter,
        /// MeasureComfort).
        /// </summary>
        public const string KeyBed = "txcv_bed";
        public const string KeyRole = "txcv_role";
        /// <summary>
        /// Knocked-out flag read by Downed on every machine; SetDown writes it on the owner.
        /// </summary>
        public const string KeyDown = "txcv_down";
        public const string KeyFamily = "txcv_family";// "born;due;talents" in world time.
        public const string KeySlept = "txcv_slept";  // world time they last went to sleep.
        public const string KeySkills = "txcv_skills";
        public const string KeyComfort = "txcv_comfort";// how restful sleep is where they sleep.
        public const string KeyFollow = "txcv_follow";// 0 = working; otherwise the player id to follow.
        /// <summary>
        /// Set true by Setup and by RequestPackReady or its RPC.
        /// </summary>
        public const string KeyPackReady = "txcv_packready";
        /// <summary>
        /// Session id of the machine the body was lent to, with the world time of the loan in
        /// KeyLentAt; for 300 s after that time Update does not let the followed player claim the
        /// body.
        /// </summary>
        public const string KeyLentBy = "txcv_lentby";
        public const string KeyLentAt = "txcv_lentat";
        /// <summary>
        /// Mood defaults to 40 wherever it is read; KeyStrike is the matching not-working flag,
        /// written together with it.
        /// </summary>
        public const string KeyMood = "txcv_mood";
        public const string KeyStrike = "txcv_strike";
        /// <summary>
        /// Two round-trip doubles, "ageFrom;deathAge", written by RequestAge; AgeDays and ApplyGrey
        /// read only the first and need exactly two parts.
        /// </summary>
        public const string KeyAge = "txcv_age";
        public const string KeyTeach = "txcv_teach";
        /// <summary>
        /// Decoration count near the bed, written with KeyComfort by MeasureComfort.
        /// </summary>
        public const string KeyDecor = "txcv_decor";
        /// <summary>
        /// The one-line status SyncDoing shares for the hover text and panels.
        /// </summary>
        public const string KeyDoing = "txcv_doing";
        /// <summary>
        /// Lookup from a character to its body. Awake adds the entry and OnDestroy removes it, both
        /// with the keys cached in _keyCharacter.
        /// </summary>
        private static readonly RefMap<Character, VillagerBody> ByCharacter = new RefMap<Character, VillagerBody>();
        /// <summary>Same, keyed by the AI.</summary>
        private static readonly RefMap<BaseAI, VillagerBody> ByAi = new RefMap<BaseAI, VillagerBody>();
        /// <summary>
        /// Harmony field references into Humanoid's hair and beard item names. Awake and Setup set
        /// them to "Hair"+n and "Beard"+n, or "" when the index is 0, matching what ApplyLook
        /// shows.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, string> HairItem = AccessTools.FieldRefAccess<Humanoid, string>("m_hairItem");
        private static readonly AccessTools.FieldRef<Humanoid, string> BeardItem = AccessTools.FieldRefAccess<Humanoid, string>("m_beardItem");
        /// <summary>
        /// One of these is picked at random and shown as a chat bubble above the head on alt-use in
        /// Interact.
        /// </summary>
        private static readonly string[] Greetings =
        {
            "Good day!", "The fields need rain.", "Have you seen a troll? I haven't, and I'd like to keep it that way.",
            "This village grows by the day.", "Mind the bees.", "Skål!", "I heard wolves last night.", "A roof over my head, finally."
        };
        /// <summary>
        /// The AI's patrol centre. Think2s moves it to home, or to the bed's sleep spot while
        /// downed, and m_randomMoveRange bounds the wandering around it.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Vector3> SpawnPoint = AccessTools.FieldRefAccess<BaseAI, Vector3>("m_spawnPoint");
        /// <summary>
        /// The AI's current path, read only for logs by AiPathCount and Diag.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> AiPath = AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");
        /// <summary>
        /// Delegate to BaseAI's Flee(dt, from), used by Shelter to step back from an enemy when
        /// there is no bed to run to.
        /// </summary>
        private static readonly Func<BaseAI, float, Vector3, bool> FleeFrom = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, bool>>(
            AccessTools.Method(typeof(BaseAI), "Flee", new[] { typeof(float), typeof(Vector3) }), null, true);
        /// <summary>
        /// The components used as keys in Awake, kept so OnDestroy removes exactly the entries it
        /// added.
        /// </summary>
        private Character _keyCharacter;
        private BaseAI _keyAi;

        /// <summary>
        /// Both lookups find the body through the maps Awake fills.
        /// </summary>
        public static VillagerBody Of(Character c) => ByCharacter.Get(c);
        public static VillagerBody Of(BaseAI ai) => ByAi.Get(ai);

        /// <summary>How many steps the path holds — for the stuck log. -1 when there is no AI or path.</summary>
        internal static int AiPathCount(BaseAI ai) =>
            ai != null && AiPath(ai) is var p && p != null ? p.Count : -1;
        /// <summary>
        /// Network view that owns the ZDO; null or invalid makes Zdo null, and most members then do
        /// nothing.
        /// </summary>
        private ZNetView _nview;
        /// <summary>
        /// Seconds spent still (under 0.5 m a tick) while away from home, counted 2 s per Think2s
        /// tick by CheckStuck.
        /// </summary>
        private float _stuckFor;
        /// <summary>
        /// Seconds without getting 0.5 m closer to home than the best distance so far; -1 in the
        /// two distance fields means no reading yet.
        /// </summary>
        private float _noProgressFor;
        private float _lastHomeDist = -1f;
        private float _bestHomeDist = -1f;
        private Vector3 _lastPos;
        /// <summary>
        /// How many times CheckStuck has moved the body home; shown in Diag.
        /// </summary>
        public int Unstucks { get; private set; }
        private Humanoid _humanoid;
        private Container _pack;
        /// <summary>
        /// Signature of the last worn set. UpdateWorn rebuilds the worn copies only when a new
        /// signature differs from this one.
        /// </summary>
        private string _wornSig;
        /// <summary>
        /// Set after the first Think2s repairs an empty item array, so that check runs once per
        /// body.
        /// </summary>
        private bool _packChecked;
        /// <summary>
        /// Counts down to the next Think2s; ThinkSoon shortens it to 0.25 s.
        /// </summary>
        private float _timer;
        private MonsterAI _ai;
        /// <summary>The bed being used right now, if any.</summary>
        private Bed _sleepBed;
        /// <summary>
        /// Bed colliders set to ignore the body's colliders in LieDown; WakeUp turns every pair
        /// back on and clears the list.
        /// </summary>
        private readonly List<Collider> _bedIgnored = new List<Collider>();

        internal MonsterAI AI => _ai;
        /// <summary>
        /// Null whenever the network view is missing or invalid, so each reader below falls back to
        /// its default.
        /// </summary>
        public ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
        /// <summary>
        /// An empty id means the body has no village record yet; StillWanted then finds no match.
        /// </summary>
        public string VillagerId => Zdo?.GetString(KeyVillager, "") ?? "";
        public string VillageId => Zdo?.GetString(KeyVillage, "") ?? "";
        public string VillagerName => Zdo?.GetString(KeyName, "Villager") ?? "Villager";
        public Humanoid Humanoid => _humanoid;

        /// <summary>
        /// Held only on the machine that runs the body; other machines see the animator's
        /// attach_bed flag instead.
        /// </summary>
        public bool Lying { get; private set; }
        /// <summary>Put them in their bed: their colliders ignore the bed's, gravity off and the
        /// "attach_bed" pose on. Only the owner does this.</summary>
        public void LieDown()
        {
            // Guards in order: only the owner lies down, and soldiers, bodies facing a threat,
            // raids and the alarm all keep them up unless bed rest or being downed says otherwise.
            if (Lying || _nview == null || !_nview.IsOwner() || _humanoid == null) return;
            if (IsSoldier && !BedRest) return;
            if (Threat != null && !Downed) return;
            if ((Hiding || AlarmRinging) && !BedRest) return;
            Vector3 bed = Zdo.GetVec3(KeyBed, Vector3.zero);
            // No stored bed, nothing to lie in.
            if (bed == Vector3.zero) return;
            Vector3 here = transform.position;
            // Within 2.5 m across and 2 m up or down of the stored spot counts as at the bed; at 3
            // m away this returns and the caller's walking goes on.
            if (VillageRules.DistanceXZ(here.x, here.z, bed.x, bed.z) > 2.5f ||
                Mathf.Abs(here.y - bed.y) > 2f)
                return;                              // not at their bed: walk there first
            Bed bedComp = null;
            // The stored position is the bed's own transform position, so the search takes the
            // first Bed whose transform lies within 0.5 m of it among colliders in a 0.8 m sphere
            // just above.
            foreach (Collider c in Physics.OverlapSphere(bed + Vector3.up * 0.3f, 0.8f))
            {
                Bed b = c != null ? c.GetComponentInParent<Bed>() : null;
                if (b != null && Vector3.Distance(b.transform.position, bed) < 0.5f) { bedComp = b; break; }
            }
            // The bed's spawn point is the lying pose used by PlaceInBed, so a bed without one
            // cannot be used.
            if (bedComp == null || bedComp.m_spawnPoint == null) return;
            _sleepBed = bedComp;
            // Their own colliders must not meet the bed's, or it shoves them off.
            foreach (Collider mine in GetComponentsInChildren<Collider>())
                foreach (Collider theirs in bedComp.GetComponentsInChildren<Collider>())
                    if (mine != null && theirs != null && !theirs.isTrigger)
                    {
                        // Each bed collider is recorded once per own collider, so WakeUp can
                        // restore every pair that was turned off here.
                        Physics.IgnoreCollision(mine, theirs, true);
                        _bedIgnored.Add(theirs);
                    }
            var rb = GetComponent<Rigidbody>();
            // Gravity off and velocity zeroed so the body does not sink or slide while FixedUpdate
            // holds it on the spawn point.
            if (rb != null) { rb.useGravity = false; rb.velocity = Vector3.zero; }
            var sync = GetComponent<ZSyncAnimation>();
            if (sync != null) sync.SetBool("attach_bed", true);
            Lying = true;
            // World time of going to sleep, read by AsleepTonight and SleptLastNight on every
            // machine.
            Zdo.Set(KeySlept, (long)VillageHome.Now);
            PlaceInBed();
            VillagePlugin.Debug("[sleep] " + VillagerName + " went to sleep.");
        }

        /// <summary>Back up, standing beside the bed.</summary>
        public void WakeUp(string why)
        {
            // Recorded even when not lying; RoomWalk waits 5 s after this before squeezing the
            // body past furniture.
            _wokeAt = Time.time;
            // Already up: nothing to undo.
            if (!Lying) return;
            Lying = false;
            var sync = GetComponent<ZSyncAnimation>();
            if (sync != null) sync.SetBool("attach_bed", false);
            // Turns collisions back on for every own collider against each bed collider recorded
            // in LieDown.
            foreach (Collider mine in GetComponentsInChildren<Collider>())
                foreach (Collider theirs in _bedIgnored)
                    if (mine != null && theirs != null) Physics.IgnoreCollision(mine, theirs, false);
            _bedIgnored.Clear();
            var rb = GetComponent<Rigidbody>();
            // Gravity back on; it was switched off in LieDown.
            if (rb != null) rb.useGravity = true;
            // Stand up at the bed's sleeping spot.
            Vector3 bed = Zdo != null ? Zdo.GetVec3(KeyBed, Vector3.zero) : Vector3.zero;
            if (bed != Vector3.zero)
            {
                // Placed is noted before the move so WatchJumps reports the step out of bed with
                // this reason rather than as unexplained.
                Vector3 standAt = VillageHome.SleepSpot(bed) + Vector3.up * 0.1f;
                Placed("out of bed");
                transform.position = standAt;
                if (rb != null) rb.position = standAt;
            }
            _sleepBed = null;
            // An empty reason stays quiet; OnDestroy passes "".
            if (why.Length > 0) VillagePlugin.Debug("[sleep] " + VillagerName + " got up (" + why + ").");
        }

        /// <summary>
        /// Snaps the body onto the bed's spawn point, 5 cm up along the point's up axis, with the
        /// spawn rotation and zeroed rigidbody motion.
        /// </summary>
        private void PlaceInBed()
        {
            if (_sleepBed == null || _sleepBed.m_spawnPoint == null) return;
            Vector3 pos = _sleepBed.m_spawnPoint.position + _sleepBed.m_spawnPoint.up * 0.05f;
            Quaternion rot = _sleepBed.m_spawnPoint.rotation;
            Placed("into bed");
            transform.position = pos;
            transform.rotation = rot;
            var rb = GetComponent<Rigidbody>();
            if (rb != null) { rb.position = pos; rb.rotation = rot; rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            // Facing follows the bed, so the look direction does not turn the body back.
            if (_humanoid != null) _humanoid.SetLookDir(rot * Vector3.forward, 0);
        }

        /// <summary>
        /// Every physics step while lying, the body is put back on the bed. A destroyed bed or a
        /// lost ownership wakes them, since only the owner may hold the pose.
        /// </summary>
        private void FixedUpdate()
        {
            if (!Lying) return;
            if (_sleepBed == null || _nview == null || !_nview.IsOwner()) { WakeUp("the bed is gone"); return; }
            PlaceInBed();
        }

        /// <summary>Keep sleep in line with the day and the body's state.</summary>
        private void CheckSleep()
        {
            // A downed body is kept at 1 health or more so it stays down instead of dying; without
            // a bed it lies where it fell.
            if (Downed)
            {
                if (_humanoid != null && _humanoid.GetHealth() < 1f) _humanoid.SetHealth(1f);
                if (!HasBed) { var sync = GetComponent<ZSyncAnimation>(); if (sync != null) sync.SetBool("attach_bed", true); }
                return;
            }
            if (!Lying) return;
            // Reasons to get up, first match wins: morning, then danger, raid, alarm, following
            // and a soldier's duty; "" keeps them asleep. A pregnant sleeper on bed rest ignores
            // morning, raid, alarm and duty, but not danger or following.
            string wake = !BedTimeMine && !BedRest ? "morning"
                        : Threat != null ? "danger"              // leave the bed fighting
                        : Hiding && !BedRest ? "a raid"
                        : AlarmRinging && !BedRest ? "the alarm bell"
                        : Following ? "following" : IsSoldier && !BedRest ? "soldier" : "";
            if (wake.Length > 0) WakeUp(wake);
        }

        /// <summary>Mark this body as lent to this machine for a while, so followers do not take it over.</summary>
        internal void LendForPack()
        {
            // Marks this machine's session and the world time; Update then keeps the followed
            // player from claiming the body for 300 s.
            if (Zdo == null) return;
            Zdo.Set(KeyLentBy, ZDOMan.GetSessionID());
            Zdo.Set(KeyLentAt, ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : 0f);
        }

        /// <summary>Hand the body back to the machine that lent it. Only the owner does this.</summary>
        internal void GiveBackAfterPack()
        {
            // Clears the loan mark first; ownership goes back only when another session had lent
            // the body.
            if (Zdo == null || _nview == null || !_nview.IsOwner()) return;
            long from = Zdo.GetLong(KeyLentBy, 0);
            Zdo.Set(KeyLentBy, 0L);
            if (from == 0L || from == ZDOMan.GetSessionID()) return;
            // Handing ownership to the recorded session returns the running of the body to that
            // machine.
            Zdo.SetOwner(from);
            VillagePlugin.Debug("[pack] " + VillagerName + ": back to the machine that ran them.");
        }

        /// <summary>On a machine that does not own the body, a sleeper is turned to lie the way their bed does.</summary>
        private Animator _animatorCache;
        /// <summary>
        /// Time before which AlignInBedHere will not search for the bed again (2 s apart), and the
        /// bed it found.
        /// </summary>
        private float _seenBedAt;
        private Bed _seenBed;

        /// <summary>
        /// Reads the attach_bed flag the owner's animator sync shows on this machine and only
        /// copies the bed's rotation; position comes over the network.
        /// </summary>
        private void AlignInBedHere()
        {
            Animator anim = _animatorCache != null ? _animatorCache : _animatorCache = GetComponentInChildren<Animator>();
            if (anim == null || !anim.GetBool("attach_bed")) { _seenBed = null; return; }
            // The search runs only when no bed is known, at most every 2 s, and only within 3 m of
            // the stored bed.
            if (_seenBed == null && Time.time >= _seenBedAt)
            {
                _seenBedAt = Time.time + 2f;
                Vector3 bed = Zdo != null ? Zdo.GetVec3(KeyBed, Vector3.zero) : Vector3.zero;
                if (bed == Vector3.zero || Vector3.Distance(bed, transform.position) > 3f) return;
                foreach (Collider c in Physics.OverlapSphere(bed + Vector3.up * 0.3f, 0.8f))
                {
                    Bed b = c != null ? c.GetComponentInParent<Bed>() : null;
                    if (b != null && Vector3.Distance(b.transform.position, bed) < 0.5f) { _seenBed = b; break; }
                }
            }
            if (_seenBed != null && _seenBed.m_spawnPoint != null)
                transform.rotation = _seenBed.m_spawnPoint.rotation;
        }

        /// <summary>
        /// When the pose flag is next checked, what it was last set to, and when; -100 makes the
        /// first check send it.
        /// </summary>
        private float _poseAt;
        private bool _poseLie = true;
        private float _poseSetAt = -100f;

        /// <summary>Hold the lying pose steady: set it when it changes and again every ten seconds, since
        /// other game code may reset the animator flag. Only the owner does this.</summary>
        private void KeepPose()
        {
            if (Time.time < _poseAt) return;
            if (_nview == null || !_nview.IsOwner()) return;
            _poseAt = Time.time + 0.5f;
            // Lying in a bed, or downed with no bed, both show the lying pose.
            bool lie = Lying || (Downed && !HasBed);
            var sync = GetComponent<ZSyncAnimation>();
            if (sync == null) return;
            // Sent on a change, or again after 10 s to hold the flag.
            if (_poseLie != lie || Time.time - _poseSetAt > 10f)
            {
                sync.SetBool("attach_bed", lie);
                _poseLie = lie;
                _poseSetAt = Time.time;
                // Clear any sitting pose too, unless they are seated right now.
                if ((Seat == null || !Seat.Seated))
                {
                    foreach (string pose in SitPosesOn()) sync.SetBool(pose, false);
                }
            }
        }
        /// <summary>
        /// Sit flags known to the player animator; SitPosesOn keeps those this animator really has.
        /// </summary>
        private static readonly string[] SitPoses = { "attach_chair", "attach_sitship", "attach_throne", "attach_dragon", "attach_lox" };
        private static string[] _sitPosesOn;
        /// <summary>The sit-animation flags the animator actually has.</summary>
        private string[] SitPosesOn()
        {
            // Static, so the first body with a ready animator fills it for every body; an unready
            // animator returns an empty array without caching, so the next call tries again.
            if (_sitPosesOn != null) return _sitPosesOn;
            Animator anim = _animatorCache != null ? _animatorCache : _animatorCache = GetComponentInChildren<Animator>();
            if (anim == null || !anim.isInitialized || anim.parameters.Length == 0) return new string[0];
            var have = new HashSet<string>();
            foreach (AnimatorControllerParameter p in anim.parameters) if (p.type == AnimatorControllerParameterType.Bool) have.Add(p.name);
            // Only bool parameters count, since the poses are set with SetBool.
            return _sitPosesOn = SitPoses.Where(have.Contains).ToArray();
        }

        /// <summary>
        /// Null until first applied, so the first SyncBeard always acts.
        /// </summary>
        private bool? _beardShown;

        private void SyncBeard()
        {
            // Waits for ApplyLook, which sets KeyLookDone, so the first look comes from there.
            if (Zdo == null || !Zdo.GetBool(KeyLookDone)) return;
            bool should = !IsChild;
            if (_beardShown == should) return;
            var vis = GetComponent<VisEquipment>();
            if (vis == null) return;
            int beard = Zdo.GetInt(KeyBeard, 0);
            // A beard index of 0, or a child, shows no beard; otherwise the item is the stable
            // hash of "Beard" followed by the index.
            vis.SetBeardItem(beard > 0 && should ? ("Beard" + beard).GetStableHashCode() : 0);
            _beardShown = should;
        }

        /// <summary>
        /// Sets model, skin, hair colour and hair and beard items once per body; KeyLookDone in the
        /// ZDO stops it running again on any machine.
        /// </summary>
        private void ApplyLook()
        {
            var vis = GetComponent<VisEquipment>();
            if (vis == null || Zdo.GetBool(KeyLookDone)) return;
            vis.SetModel(Zdo.GetBool(KeyFemale) ? 1 : 0);
            float skin = Zdo.GetFloat(KeySkin, 0.3f);
            // Skin 0 is the light end and 1 the dark end; the default 0.3 and, for example, 0.5
            // gives (0.725, 0.655, 0.6).
            vis.SetSkinColor(Vector3.Lerp(new Vector3(1f, 0.95f, 0.9f), new Vector3(0.45f, 0.36f, 0.3f), skin));
            // An index outside the table is clamped to its ends.
            int colour = Mathf.Clamp(Zdo.GetInt(KeyHairColor, 0), 0, VillagerGen.HairColors.Length - 1);
            float[] c = VillagerGen.HairColors[colour];
            vis.SetHairColor(new Vector3(c[0], c[1], c[2]));
            int hair = Zdo.GetInt(KeyHair, 0);
            int beard = Zdo.GetInt(KeyBeard, 0);
            // Index 0 means no hair item.
            vis.SetHairItem(hair > 0 ? ("Hair" + hair).GetStableHashCode() : 0);
            vis.SetBeardItem(beard > 0 && !IsChild ? ("Beard" + beard).GetStableHashCode() : 0);
            _beardShown = !IsChild;
            Zdo.Set(KeyLookDone, true);
        }

        // ---------------------------------------------------------------- lifecycle

        private void Awake()
        {
            // The lookups are filled before the ZDO check, so even a body without a valid ZDO can
            // be found by character or AI.
            _keyCharacter = GetComponent<Character>();
            _keyAi = GetComponent<BaseAI>();
            ByCharacter.Set(_keyCharacter, this);
            ByAi.Set(_keyAi, this);
            _nview = GetComponent<ZNetView>();
            _humanoid = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _pack = GetComponent<Container>();
            // With no ZDO the body stays inert: no tasks, not added to All, and Update returns at
            // once.
            if (Zdo == null) return;
            // The headless server cannot see the villager, so vanilla's animation culling freezes it in the
            // pose nobody looked at. Turn culling off on a dedicated server only.
            if (VillageKeepAlive.Headless)
                foreach (Animator a in GetComponentsInChildren<Animator>(true))
                    a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // The helper objects are built only for a body with a ZDO; later code reaches them
            // with null checks in some places and without in others.
            Meal = new Food.MealTask(this);
            Outfit = new Outfitter(this);
            Mover = new VillagerMover(this);
            Helper = new HelperWork(this);
            // Reuses a VillagerSeat already on the prefab, otherwise adds one.
            Seat = GetComponent<VillagerSeat>() ?? gameObject.AddComponent<VillagerSeat>();
            All.Add(this);
            // Only the owning machine writes the ZDO.
            _nview.Register<Vector3>("TXCV_Home", (long sender, Vector3 home) => { if (_nview.IsOwner()) Zdo.Set(KeyHome, home); });
            _nview.Register<Vector3>("TXCV_Bed", (long sender, Vector3 bed) => { if (_nview.IsOwner()) Zdo.Set(KeyBed, bed); });
            _nview.Register<string>("TXCV_BodyRole", (long sender, string role) => { if (_nview.IsOwner()) Zdo.Set(KeyRole, role); });
            _nview.Register<bool>("TXCV_BodyDown", (long sender, bool down) => { if (_nview.IsOwner()) SetDown(down); });
            _nview.Register<string>("TXCV_Family", (long sender, string fam) => { if (_nview.IsOwner()) Zdo.Set(KeyFamily, fam); });
            _nview.Register<string>("TXCV_Age", (long sender, string a) => { if (_nview.IsOwner()) Zdo.Set(KeyAge, a); });
            _nview.Register<string>("TXCV_Teach", (long sender, string t) => { if (_nview.IsOwner()) Zdo.Set(KeyTeach, t); });
            _nview.Register<int, bool>("TXCV_Mood", (long sender, int mood, bool strike) => { if (_nview.IsOwner()) { Zdo.Set(KeyMood, mood); Zdo.Set(KeyStrike, strike); } });
            // Stored as "player|item|amount|0".
            _nview.Register<long, string, int>("TXCV_Fetch", (long sender, long player, string item, int amount) => { if (_nview.IsOwner()) Zdo.Set("txcv_fetch", player + "|" + item + "|" + amount + "|0"); });
            _nview.Register<string>("TXCV_BodyName", (long sender, string name) => { if (_nview.IsOwner() && !string.IsNullOrEmpty(name)) Zdo.Set(KeyName, name); });
            _nview.Register<long>("TXCV_Follow", (long sender, long player) => { if (_nview.IsOwner()) Zdo.Set(KeyFollow, player); });
            _nview.Register<bool>("TXCV_WantCart", (long sender, bool on) => { if (_nview.IsOwner()) Zdo.Set("txcv_wantcart", on); });
            _nview.Register("TXCV_PackReady", (long sender) => { if (_nview.IsOwner()) Zdo.Set(KeyPackReady, true); });
            // Meals are served on the owning machine; any other passes the call on once, marked as relayed.
            _nview.Register<int, string, string>("TXCV_Served", (long sender, int mode, string foods, string why) => { if (_nview.IsOwner()) Meal?.Served(mode, foods, why); else if (((mode & 4) == 0) && _nview.GetZDO().HasOwner()) _nview.InvokeRPC("TXCV_Served", mode | 4, foods, why); });
            if (_humanoid != null)
            {
                _humanoid.m_name = VillagerName;          // Valheim's character plates read this
                int hair = Zdo.GetInt(KeyHair, 0);
                int beard = Zdo.GetInt(KeyBeard, 0);
                // Also set by Setup; with index 0 the field is left empty.
                HairItem(_humanoid) = hair > 0 ? "Hair" + hair : "";
                BeardItem(_humanoid) = beard > 0 ? "Beard" + beard : "";
            }
        }

        /// <summary>
        /// The name is set again here after Awake, and only the owner applies the look, since
        /// ApplyLook writes the ZDO.
        /// </summary>
        private void Start()
        {
            if (Zdo == null) return;
            if (_humanoid != null) _humanoid.m_name = VillagerName;
            if (_nview.IsOwner()) ApplyLook();
        }

        private void OnDestroy()
        {
            // Everything Awake registered is undone; waking first would matter only while lying,
            // and WakeUp also restores bed collisions.
            ByCharacter.Remove(_keyCharacter, this);
            ByAi.Remove(_keyAi, this);
            All.Remove(this);
            if (_humanoid != null) DownedChars.Remove(_humanoid);
            if (Lying) WakeUp("");
        }

        /// <summary>Downed bodies on this machine, refreshed twice a second.</summary>
        internal static readonly HashSet<Character> DownedChars = new HashSet<Character>();

        /// <summary>
        /// Next time the DownedChars entry is refreshed, every 0.5 s.
        /// </summary>
        private float _downSeenAt;

        /// <summary>Knocked out and recovering; stored on the ZDO.</summary>
        public bool Downed => Zdo != null && Zdo.GetBool(KeyDown);

        public void RequestDown(bool down)
        {
            // No change and no valid view mean nothing to send; the owner applies directly, others
            // go through the RPC.
            if (Downed == down || _nview == null || !_nview.IsValid()) return;
            if (_nview.IsOwner()) SetDown(down);
            else _nview.InvokeRPC("TXCV_BodyDown", down);
        }

        /// <summary>Put the body down or bring it back up. Runs on the owner.</summary>
        internal void SetDown(bool down)
        {
            // Runs on the owner. Going down stops work, movement and following; getting up wakes
            // them, clears the pose and restores health.
            if (Zdo == null) return;
            Zdo.Set(KeyDown, down);
            if (down)
            {
                CancelWork("down");
                _ai?.StopMoving();
                if (_ai != null) _ai.SetFollowTarget(null);
                if (!HasBed)
                {
                    var sync = GetComponent<ZSyncAnimation>();
                    if (sync != null) sync.SetBool("attach_bed", true);
                }
                VillagePlugin.Debug("[down] " + VillagerName + " is down" + (HasBed ? "; going to bed" : " (no bed)") + ".");
            }
            else
            {
                if (Lying) WakeUp("recovered");
                var sync = GetComponent<ZSyncAnimation>();
                if (sync != null) sync.SetBool("attach_bed", false);
                // Health comes back to at least half of the maximum: 10 of 80 becomes 40, while 60
                // of 80 stays 60.
                if (_humanoid != null) _humanoid.SetHealth(Mathf.Max(_humanoid.GetHealth(), _humanoid.GetMaxHealth() * .5f));
                VillagePlugin.Debug("[down] " + VillagerName + " is up again.");
            }
        }

        private float _scaleAt;
        private float _paceAt;

        /// <summary>
        /// Runs on every machine: scale once a second, follow ownership, the downed set and jump
        /// watching. Everything after the ownership check runs only on the owner.
        /// </summary>
        private void Update()
        {
            if (Zdo == null) return;
            if (Time.time >= _scaleAt) { _scaleAt = Time.time + 1f; ApplyScale(); }
            // The player being followed takes the body over, unless it has been lent out lately.
            long followTo = FollowId;
            // Pinned while a loan is recorded and under 300 s of world time old.
            bool pinned = Zdo.GetLong(KeyLentBy, 0L) != 0L && ZNet.instance != null &&
                          ZNet.instance.GetTimeSeconds() - Zdo.GetFloat(KeyLentAt, 0f) < 300.0;
            // The followed player's own machine claims the body, so it is run next to that player.
            if (followTo != 0L && Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == followTo && !_nview.IsOwner() && !pinned)
                _nview.ClaimOwnership();
            if (Time.time >= _downSeenAt && _humanoid != null)
            {
                _downSeenAt = Time.time + 0.5f;
                // Every machine keeps this set, for all its bodies, twice a second.
                if (Downed) DownedChars.Add(_humanoid); else DownedChars.Remove(_humanoid);
            }
            WatchJumps();
            // Run elsewhere: only keep a sleeper facing the way their bed does.
            if (!_nview.IsOwner()) { AlignInBedHere(); return; }
            SyncBusy();
            KeepPose();
            // Recorded on the owner only.
            MoveRecorder.Sample(this);
            CloseDoorBehind();
            // Keep pace with the leader; speed comes from how they are fed.
            if (Following && Time.time >= _paceAt) { _paceAt = Time.time + .5f; ApplySpeed(_speedFactor); }
            // The spare tidying counts while it runs, otherwise the job.
            var task = Working;
            bool working = task != null && task.Active;
            // A task just finished: think again soon rather than waiting out the two seconds.
            if (_wasWorking && !working) ThinkSoon();
            _wasWorking = working;
            // Last time the job was active, for HasRoleWork.
            if (Job != null && Job.Active) _jobWorkAt = Time.time;

            // Think2s runs when the timer runs out, then the timer restarts at 2 s.
            _timer -= Time.deltaTime;
            if (_timer > 0) return;
            _timer = 2f;                         // a villager does not need a decision every frame

            // Timing of the whole think step, under one name for all bodies.
            long t0 = Perf.Now;
            try { Think2s(); }
            finally { Perf.Add("villager think (2 s)", t0); }
        }

        /// <summary>Asleep right now: it is bed time and they went to bed lately. Read from
        /// the networked ZDO, so every machine shows the same.</summary>
        public bool AsleepTonight => Zdo != null && VillageHome.BedTime &&
            VillageHome.Now - Zdo.GetLong(KeySlept, 0) < VillageHome.DayLength * 0.35;

        /// <summary>
        /// Next time StillWanted looks at the village record.
        /// </summary>
        private float _recordCheckAt;

        /// <summary>False when the village no longer wants the body — moved on, died, or the record is gone
        /// — in which case it is removed.</summary>
        private bool StillWanted()
        {
            // The record is checked every 10 s. A missing banner or banner ZDO keeps the body,
            // since nothing can be checked.
            if (Time.time < _recordCheckAt) return true;
            _recordCheckAt = Time.time + 10f;
            var village = VillageBanner.ById(VillageId);
            if (village == null || village.Zdo == null) return true;
            // Looks up this body's record among the village's villagers by id.
            var record = VillageHome.Peek(village).Find(x => x.Id == VillagerId);
            if (record != null && record.WantsBody) { _missingOnce = false; return true; }
            // One miss could be a list mid-merge: wait for the next check before removing.
            if (record == null && !_missingOnce) { _missingOnce = true; _recordCheckAt = Time.time + 4f; return true; }
            VillagePlugin.Log.LogInfo("[body] " + VillagerName + ": no longer wanted here (" +
                (record == null ? "not in the village" : record.State.ToString()) + "); removed.");
            // Destroying through ZNetScene removes the networked object as well as this copy.
            ZNetScene.instance.Destroy(gameObject);
            return false;
        }
        /// <summary>Health grows with a child's age, rises with food and, for soldiers, with the bosses
        /// defeated. Elders are frail.</summary>
        public static float MaxHealthFor(float baseHp, double bornAt, FedLevel fed, int mealHealth, bool soldier, bool elder)
        {
            // Growth first; a baseline of 0 or less comes back unchanged, and Think2s then leaves
            // max health as it is.
            float baseline = FamilyRules.GrowStat(baseHp, bornAt, VillageHome.Now, VillageHome.DayLength);
            if (baseline <= 0f) return baseline;
            // Food and a soldier's boss bonus are added before the elder factor, so an elder's
            // bonuses shrink with the rest.
            baseline += FoodRules.HealthBonus(fed, mealHealth);
            if (soldier) baseline += SoldierRules.BossHealth(VillageHome.BossesDefeated());
            if (elder) baseline *= AgeRules.ElderHealth;
            return baseline;
        }

        /// <summary>
        /// Set when the record was missing at the last check, so a second miss removes the body.
        /// </summary>
        private bool _missingOnce;
        private float _jobStillFor;
        private Vector3 _jobLastPos;

        private bool _wasWorking;
        private float _speedFactor = 1f;
        /// <summary>
        /// Role the current job was built for; a change makes Think2s drop and rebuild it.
        /// </summary>
        private string _jobRole = "";

        /// <summary>
        /// Order matters: the body must still be wanted, health and speed come before the tasks
        /// that use them, and a downed body stops after sleep and status are synced.
        /// </summary>
        private void Think2s()
        {
            if (!StillWanted()) return;
            // Held at level 1, whatever else changes it.
            if (_humanoid != null && _humanoid.GetLevel() != 1) _humanoid.SetLevel(1);
            ReadFamily();
            FedLevel fed = Meal.Level;
            float maxHealth = MaxHealthFor(Zdo.GetFloat(KeyMaxHealth, 0f), _bornAt, fed, Meal.MealHealth, IsSoldier, Elder);
            // Work speed: food, traits, pregnancy, mood and age.
            _speedFactor = FoodRules.WorkSpeed(fed, Meal.MealStamina) * TraitRules.WorkFactor((Zdo != null ? Zdo.GetString(KeyTraits, "") : "").Split(',')) * (Pregnant ? FamilyRules.PregnantWork : 1f) * MoodRules.WorkFactor(Mood) * (Elder ? AgeRules.ElderWork : 1f) * (HasTrait("Nimble") ? 1.05f : 1f) * (EarlyRiser ? 1.05f : 1f);
            // Kept between 0.6 and 1.4, so a product of 0.5 still works at 0.6.
            _speedFactor = Mathf.Clamp(_speedFactor, .6f, 1.4f);
            ApplyGrey();
            ApplyScale();
            ApplySpeed(_speedFactor);
            // Changes of half a point or less are ignored so it is not reset every tick; current
            // health is cut to a new lower maximum.
            if (_humanoid != null && maxHealth > 0f && Mathf.Abs(_humanoid.GetMaxHealth() - maxHealth) > .5f)
            {
                _humanoid.SetMaxHealth(maxHealth);
                if (_humanoid.GetHealth() > maxHealth) _humanoid.SetHealth(maxHealth);
            }

            // Soldiers fall back when badly hurt and return once healed.
            if (_humanoid != null && IsSoldier)
            {
                bool was = Retreating;
                // Uses the health fraction; the Max(1, ...) keeps an unset maximum from dividing
                // by zero.
                Retreating = DefenseRules.Retreating(was, _humanoid.GetHealth() / Mathf.Max(1f, _humanoid.GetMaxHealth()));
                if (Retreating != was)
                    VillagePlugin.Log.LogInfo("[defense] " + VillagerName + (Retreating ? " falls back to heal" : " is back in the fight") + " (" + _humanoid.GetHealth().ToString("0") + "/" + _humanoid.GetMaxHealth().ToString("0") + ").");
            }
            else Retreating = false;
            // Away from danger, those falling back or hiding heal slowly.
            if (_humanoid != null)
            {
                if (Retreating || Hiding)
                    if (Threat == null && _humanoid.GetHealth() < _humanoid.GetMaxHealth()) _humanoid.Heal(2, false);
            }

            // Pack first, then what they wear and wield inside it.
            if (!_packChecked)
            {
                _packChecked = true;
                // An empty byte array is no pack at all: store an empty one instead.
                var items = Zdo.GetByteArray(ZDOVars.s_items, null);
                if (items != null && items.Length == 0) SetPackData("");
            }
            long sub = Perf.Now;
            // Each step is timed under its own name.
            UpdateWorn();
            Perf.Add("villager/worn", sub);
            sub = Perf.Now;
            SyncSkills();
            Perf.Add("villager/skills", sub);
            sub = Perf.Now;
            MeasureComfort();
            Perf.Add("villager/comfort", sub);
            sub = Perf.Now;
            CheckSleep();
            Perf.Add("villager/sleep", sub);
            // Runs every tick, so reaching adulthood shows the beard.
            SyncBeard();                          // no beard while a child

            sub = Perf.Now;
            SyncDoing();
            Perf.Add("villager/doing", sub);

            // While downed: no work or meal, but someone in the household may still serve them in
            // bed.
            if (Downed)
            {
                // Unconscious: no work, no following, resting until they recover.
                CancelWork("down");
                if (Meal != null && Meal.Active) Meal.Cancel("down");
                // Too ill to cook for themselves, but a household member may still come to them.
                try { Meal?.ThinkInBed(); }
                catch (Exception ex) { VillagePlugin.Log.LogWarning(VillagerName + "'s meal in bed failed: " + ex.Message); }
                // Recovering means lying down: head to the bed and stay there.
                if (_ai != null && HasBed)
                {
                    // The patrol centre moves to the bed's sleep spot with a 1.5 m range, so the
                    // AI's idle wandering keeps them at the bed.
                    SpawnPoint(_ai) = VillageHome.SleepSpot(Zdo.GetVec3(KeyBed, Vector3.zero));
                    _ai.m_randomMoveRange = 1.5f;
                }
                return;
            }

            // Reading the role every tick lets a change, sent by RPC or set locally, take effect
            // on the next tick.
            string role = Role;
            // A new role stops whatever the old one was doing.
            if (role != _jobRole && Job != null)
            {
                Job.Cancel("job changed");
                Job = null;
                Spare?.Cancel("job changed");
                Spare = null;
            }
            // A walk test takes the body, so the job is stopped while one runs.
            if (Walk != null && Job != null && Job.Active) Job.Cancel("test walk");
            _jobRole = role;
            // Jobs are built by role name; an unknown role gets no job. A child joins the sorters
            // once Growth reaches FamilyRules.HelpsFrom.
            if (Job == null)
            {
                if (role == "tender") Job = new Jobs.TenderJob(this);
                else if (role == "farmer") Job = new Farming.FarmerJob(this);
                else if (role == "cook") Job = new Food.CookJob(this, false);
                else if (role == "alchemist") Job = new Food.CookJob(this, true);
                else if (role == "lumberjack") Job = new Forestry.LumberjackJob(this);
                else if (role == "fisher") Job = new Fishing.FisherJob(this);
                else if (role == "idle" || role == "sorter" || (role == "child" && Growth >= FamilyRules.HelpsFrom)) Job = new Jobs.SorterJob(this);
                else if (role == "keeper") Job = new Ranching.KeeperJob(this);
            }

            bool eaten = false;
            long subm = Perf.Now;
            // Packing food for a trip runs every tick, apart from the meal itself.
            try { Meal.PackForTrip(); }
            catch (Exception ex) { VillagePlugin.Log.LogWarning(VillagerName + "'s trip food failed: " + ex.Message); }
            // A meal is only thought about with no walk test; true means the meal took this tick.
            try { eaten = Walk == null && Meal.Think(); }
            catch (Exception ex) { VillagePlugin.Log.LogWarning(VillagerName + "'s meal failed: " + ex); Meal.Cancel(""); }
            finally { Perf.Add("villager/meal", subm); }
            // Fetching gear comes after food.
            bool outfitting = false;
            // Fetching gear waits for the meal; true means it took the tick, and its failure
            // cancels it.
            if (!eaten && Walk == null && Outfit != null)
                try { outfitting = Outfit.Think(Job != null && Job.Active); }
                catch (Exception ex) { VillagePlugin.Log.LogWarning(VillagerName + "'s gear fetch failed: " + ex); Outfit.Cancel(""); }
            bool sparing = false;
            // Work is only assigned while the villager is out of every household task.
            if (Job != null && !eaten && !outfitting && Walk == null)
            {
                // The first matching state wins: following, night, striking, evening, rest or
                // youth, fighting or hiding, unloading, then spare tidying, and only then the job
                // itself.
                try
                {
                    // Following stops the job but leaves it built, to resume later.
                    if (Following)
                    {
                        if (Job.Active) Job.Cancel("following");
                    }
                    else if (NightForWork) Job.Cancel("night");
                    else if (Striking)
                    {
                        if (Job.Active) Job.Cancel("too unhappy to work");
                    }
                    else if (VillageHome.Evening && !Job.Active && !(Spare != null && Spare.Active)) { }  // stay home in the evening unless already mid-task
                    else if (BedRest || (IsChild && Growth < FamilyRules.HelpsFrom))
                    {
                        if (Job.Active) Job.Cancel(BedRest ? "resting before the birth" : "a child");
                    }
                    else if ((IsFighter && !IsSoldier) || Hiding || Mustering)
                    {
                        Job.Cancel(Hiding ? "raid" : "");
                    }
                    else if (Helper != null && Helper.Busy)
                    {
                        if (Job.Active) Job.Cancel("unloading a cart");   // put it down to finish unloading
                    }
                    else if (Spare != null && Spare.Active)
                    {
                        // Tidying goes on until it is done.
                        sparing = true;
                        // Started spare tidying keeps running until it ends.
                        Spare.Think();
                    }
                    else
                    {
                        // Timed per role name.
                        long sj = Perf.Now;
                        Job.Think();
                        Perf.Add("job think/" + role, sj);
                        // A job with nothing to do hands the tick to spare tidying when the role
                        // allows it; the SorterJob is created once and reused.
                        if (!Job.Active && TidiesWhenFree)
                        {
                            if (Spare == null) Spare = new SorterJob(this);
                            sparing = true;
                            sj = Perf.Now;
                            Spare.Think();
                            Perf.Add("job think/spare", sj);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A throw from a job cancels both it and any tidying, so the next tick starts
                    // fresh.
                    VillagePlugin.Log.LogWarning(VillagerName + "'s job failed to think: " + ex);
                    Job.Cancel("");
                    Spare?.Cancel("");
                }
            }
            // Tidying not ticked this round is stopped, named after what took the tick.
            if (!sparing && Spare != null && Spare.Active) Spare.Cancel(eaten ? "eating" : outfitting ? "fetching gear" : "");
            // Home defaults to where they stand when the ZDO holds none.
            Vector3 home = Zdo.GetVec3(KeyHome, transform.position);
            bool mustering = Mustering;
            if (mustering)
            {
                CancelWork("the alarm bell");
                home = MusterSpot();
                if (Threat == null && !(_ai != null && (_ai.IsAlerted() || _ai.GetTargetCreature() != null)) && _ai != null)
                    if ((transform.position - home).sqrMagnitude > 6.25f)
                    {
                        if (_muster == null) _muster = new VillagerMover(this);
                        _muster.Toward(_ai, home);
                    }
            }
            // These ranges also set CheckStuck's near distance: range 6 gives 13 m, 8 gives 17 m,
            // and 1.5 gives the 4 m floor.
            if (_ai != null)
            {
                // Wander range: close by when mustering, a child, resting or at bed time; wider for soldiers.
                _ai.m_randomMoveRange = mustering || IsChild ? 1.5f : (IsSoldier ? 8f : (BedTimeMine || BedRest ? 1.5f : 6f));
            }
            sub = Perf.Now;
            // Following runs after the job choice, so it cancels any work the job just began.
            UpdateFollow(role);
            Perf.Add("villager/follow", sub);
            sub = Perf.Now;
            // The helper's failure cancels it and is logged; the tank's guarding comes after the
            // helper's turn.
            try { Helper?.Think(); }
            catch (Exception ex) { VillagePlugin.Log.LogWarning(VillagerName + "'s helping failed: " + ex); Helper?.Cancel(""); }
            // A tank soldier guards, after the helper has had its turn.
            if (IsSoldier && SoldierRole == SoldierRole.Tank) SoldierBrain.Guard(this);
            Perf.Add("villager/helper", sub);
            sub = Perf.Now;
            Seat?.Think();
            // Brave fighting needs the trait, a fighting weapon and a hostile within 20 m, and
            // excludes children, the pregnant, followers, soldiers and the downed; setting it
            // clears the per-frame fight cache.
            BraveFighting = HasTrait("Brave") && HasFightingWeapon && !IsChild && !Pregnant &&
                !Following && !IsSoldier && !Downed && FindEnemy(transform.position, 20f) != null;
            bool isFighter = IsFighter;           // brave choosing to fight counts, until nothing is near
            Perf.Add("villager/seat", sub);
            // Fighters and followers do not look for a threat to shelter from.
            sub = Perf.Now;
            // Threat is the nearest hostile within 20 m, left null for fighters and followers.
            Threat = !isFighter && !Following ? FindEnemy(transform.position, 20f) : null;
            Perf.Add("villager/threat", sub);
            // A non-soldier fighter drops work; soldiers keep their duty.
            if (isFighter && !IsSoldier)
                CancelWork(BraveFighting ? "a monster came near" : "the alarm bell");
            // A soldier alerted with nothing to fight gets a chance to stand down.
            StandDownWhenIdle();
            sub = Perf.Now;
            // Followers are handled by UpdateFollow's own stuck check.
            if (!Following) CheckStuck(home);
            Perf.Add("villager/stuck", sub);
            if (_ai != null)
            {
                // Persist the patrol centre only once it has clearly moved.
                if ((SpawnPoint(_ai) - home).sqrMagnitude > 0.25f)
                {
                    // Written to the AI and the ZDO only once home has moved more than 0.5 m (0.25
                    // squared), not every tick.
                    SpawnPoint(_ai) = home;
                    Zdo.Set(ZDOVars.s_spawnPoint, home);
                }
            }
        }

        // ---------------------------------------------------------------- follow

        /// <summary>What this body is doing right now and how long ago that was set.</summary>
        public string Branch
        {
            // Reads as the branch and seconds since it was set, such as "talking 3.2s ago".
            get { return _branch + " " + (Time.time - _branchAt).ToString("0.0") + "s ago"; }
            set { _branch = value; _branchAt = Time.time; }
        }

        /// <summary>The branch while it is fresh (set in the last 2 s), otherwise "none".</summary>
        public string BranchName => Time.time - _branchAt < 2f ? _branch : "none";

        private string _branch = "";
        private float _branchAt;
        /// <summary>
        /// Last time the job was active, set by Update; -1000 means never.
        /// </summary>
        private float _jobWorkAt = -1000f;

        private Animator _animator;

        /// <summary>Play an emote: "dance" is held for six seconds, the others are triggers.</summary>
        public void PlayEmote(string name)
        {
            // The animator is found on first use.
            if (_animator == null) _animator = GetComponentInChildren<Animator>();
            if (_animator == null || string.IsNullOrEmpty(name)) return;
            try
            {
                if (name == "dance")
                {
                    _animator.SetBool("emote_dance", true);
                    // Dance is a held bool, so LateUpdate ends it after six seconds with
                    // emote_stop.
                    _danceUntil = Time.time + 6f;
                }
                else _animator.SetTrigger("emote_" + name);
            }
            catch { }
        }

        private float _danceUntil = -1f;
        private void LateUpdate()
        {
            // Stops the dance once its time is up; -1 means none is running.
            if (_danceUntil > 0f && Time.time > _danceUntil && _animator != null)
            {
                _danceUntil = -1f;
                try { _animator.SetBool("emote_dance", false); _animator.SetTrigger("emote_stop"); } catch { }
            }
        }

        public VillagerSeat Seat { get; private set; }

        /// <summary>Who this villager is following — 0 means working.</summary>
        public long FollowId => Zdo != null ? Zdo.GetLong(KeyFollow, 0L) : 0L;
        /// <summary>
        /// Any non-zero id, even one for a player not present, counts as following.
        /// </summary>
        public bool Following => FollowId != 0L;
        /// <summary>Talking with another villager for a while.</summary>
        public bool Talking => _talkTo != null && Time.time < _talkUntil;
        /// <summary>The villager this one is talking to, if any.</summary>
        public VillagerBody TalkingTo => Talking ? _talkTo : null;
        private VillagerBody _talkTo;
        private float _talkUntil;
        /// <summary>
        /// Talking ends by time alone; nothing here clears _talkTo.
        /// </summary>
        public void StartTalk(VillagerBody other, float seconds) { _talkTo = other; _talkUntil = Time.time + seconds; }

        // What the villager is doing, for the villager details pane on every machine
        /// <summary>The world day, stored above the busy flags.</summary>
        private static int BusyDay => VillageHome.DayLength > 0 ? (int)(VillageHome.Now / VillageHome.DayLength) & 0x7FFFFF : 0;
        /// <summary>
        /// Busy flags use the low 8 bits, and the world day is stored above them; day 5 with the
        /// working flag gives 5 &lt;&lt; 8 | 2 = 1282. The day is masked to 23 bits so the shift
        /// stays inside an int.
        /// </summary>
        public const string KeyBusy = "txcv_busy";
        public const int BusyLying = 1;
        public const int BusyWorking = 2;
        public const int BusyEating = 4;
        public const int BusyTalking = 8;
        public const int BusyFire = 16;
        private float _busyAt;

        /// <summary>Valid and owned on this machine.</summary>
        public bool OwnedHere => _nview != null && _nview.IsValid() && _nview.IsOwner();
        /// <summary>
        /// Built from local state on the owner; other machines read the shared copy instead.
        /// </summary>
        private int BusyNow() { return (Lying ? BusyLying : 0) | (Job != null && Job.Active ? BusyWorking : 0) | (Meal != null && Meal.Active ? BusyEating : 0) | (Talking ? BusyTalking : 0) | (BranchName == "evening-fire" ? BusyFire : 0); }
        private void SyncBusy()
        {
            // Checked twice a second and written only when the value changed, so the ZDO is not
            // touched every frame.
            if (Time.time < _busyAt || Zdo == null) return;
            _busyAt = Time.time + .5f;
            int b = BusyNow() | (BusyDay << 8);
            if (b != Zdo.GetInt(KeyBusy, 0)) Zdo.Set(KeyBusy, b);
        }
        /// <summary>Busy with work right now. On other machines this reads the flags the owner shares.</summary>
        internal bool HasWork()
        {
            // Elsewhere only the shared working flag is visible; a lumberjack never counts,
            // neither here nor in the owner's check below.
            if (Zdo == null || Downed) return false;
            if (!OwnedHere) return Role != "lumberjack" && SeenBusy(BusyWorking);
            var j = Working;
            // A cook watching food on the fire, and a helper hauling, count as working.
            if (j != null && j.Active && !(j is Forestry.LumberjackJob)) return true;
            if (Helper != null && Helper.Busy) return true;             // hauling, which is plainly work
            var cook = Job as Food.CookJob;
            return cook != null && cook.Watching(out _);
        }

        /// <summary>Busy with their role: working now, or having worked within the given seconds.</summary>
        internal bool HasRoleWork(double recent)
        {
            if (Zdo == null || Downed) return false;
            // Elsewhere this is the shared flag, without the recent-work window.
            if (!OwnedHere) return SeenBusy(BusyWorking);
            if (Job != null && Job.Active) return true;
            if (_jobWorkAt > 0f && Time.time - _jobWorkAt <= recent) return true;
            var cook = Job as Food.CookJob;
            return cook != null && cook.Watching(out _);                            // the fire's food is still cooking
        }

        /// <summary>Whether the body shows any of the given busy flags. For a body run elsewhere, a lying
        /// flag written on an earlier day is ignored.</summary>
        public bool SeenBusy(int flags)
        {
            // Owner reads live state; others read the shared int, and a lying flag from an earlier
            // day is dropped: value 5 << 8 | 1 read on day 6 loses its lying bit.
            int b = OwnedHere ? BusyNow() : (Zdo != null ? Zdo.GetInt(KeyBusy, 0) : 0);
            if (!OwnedHere && (b >> 8) != BusyDay) b &= ~BusyLying;
            return (b & flags) != 0;
        }

        /// <summary>Their place around the feast, when the village holds one: 4 or 7 m from the centre.</summary>
        public bool FeastSpot(out Vector3 spot, out Vector3 centre)
        {
            // Both outs are zero when there is no feast.
            spot = centre = Vector3.zero;
            var village = VillageBanner.ById(VillageId);
            if (village == null || !VillageSocial.FeastNow(village, out _, out _, out centre)) return false;
            // The id's hash picks the place: its low bit chooses 4 or 7 m and the rest an angle. A
            // hash of 725 is odd, so 7 m, and 362 % 360 puts it at 2 degrees.
            int h = VillagerId.GetHashCode() & int.MaxValue;
            float dist = (h & 1) == 0 ? 4f : 7f;
            float a = ((h >> 1) % 360) * Mathf.Deg2Rad;
            spot = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * dist;
            // Dropped onto the ground height at that point.
            if (ZoneSystem.instance != null) spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            return true;
        }

        // ---------------------------------------------------------------- role -> body

        public bool IsSoldier => Role == "soldier";

        /// <summary>
        /// Worked out through FightNow, so IsFighter and Hiding agree within a frame.
        /// </summary>
        public bool IsFighter
        {
            get { FightNow(); return _fighter; }
        }
        private bool _fighter;
        private bool _hiding;
        private bool _brave;

        /// <summary>The fight flags are worked out at most once per frame.</summary>
        private int _fightFrame = -1;
        /// <summary>
        /// Cached per frame. Setting BraveFighting or Retreating and a pack change set _fightFrame
        /// to -1, which forces the next call to work it out again.
        /// </summary>
        private void FightNow()
        {
            int f = Time.frameCount;
            if (f == _fightFrame) return;
            bool following = Following;
            bool alarm = AlarmRinging;
            _fighter = DefenseRules.Fighter(Pregnant, IsChild, following, IsSoldier,
                HasFightingWeapon, BraveFighting, Retreating, alarm, alarm && RaidOn, HasWeapon);
            // Followers never hide.
            _hiding = !following && DefenseRules.Hides(_fighter, alarm, Retreating);
            _fightFrame = f;
        }

        /// <summary>Taking shelter instead of fighting.</summary>
        public bool Hiding
        {
            get { FightNow(); return _hiding; }
        }
        /// <summary>A brave villager with a weapon fights what comes near.</summary>
        public bool BraveFighting { get { return _brave; } private set { if (value != _brave) { _brave = value; _fightFrame = -1; } } }

        /// <summary>Whether their traits include this one.</summary>
        public bool HasTrait(string t)
        {
            // The set is rebuilt only when the ZDO string changes; entries are trimmed because
            // Setup joins traits with ", ".
            string raw = Zdo != null ? Zdo.GetString(KeyTraits, "") : "";
            if (raw != _traitsRaw)
            {
                _traitsRaw = raw;
                _traits = new HashSet<string>(raw.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
            }
            return _traits.Contains(t);
        }
        private string _traitsRaw;
        private HashSet<string> _traits = new HashSet<string>();
        public bool EarlyRiser => HasTrait("Early riser");
        public bool Glutton => HasTrait("Glutton");
        /// <summary>Bed time for this villager, by the time of day and whether they rise early.</summary>
        public bool BedTimeMine => EnvMan.instance != null && VillageRules.BedTime(EnvMan.instance.GetDayFraction(), EarlyRiser);

        /// <summary>Too dark to work; early risers start at first light.</summary>
        public bool NightForWork => EnvMan.IsNight() && (!EarlyRiser || EnvMan.instance == null || !VillageRules.EarlyWork(EnvMan.instance.GetDayFraction()));

        /// <summary>
        /// Seconds a pack reading stays valid; a change to the inventory voids it at once.
        /// </summary>
        private const float PackAge = 2f;
        private float _packAt = -10f;
        /// <summary>
        /// The most damaging item that FightsWith accepts, or null with no pack or none found.
        /// </summary>
        private ItemDrop.ItemData BestFightingWeapon()
        {
            Container p = _pack;
            Inventory inv = p != null ? p.GetInventory() : null;
            if (inv == null) return null;
            return inv.GetAllItems().Where(FightsWith).OrderByDescending(VillagerPack.CombatDamage).FirstOrDefault();
        }
        public bool HasFightingWeapon { get { ReadPack(); return _packFighting; } }
        private bool _packFighting;
        /// <summary>
        /// A weapon type with a weapon skill, excluding pickaxes, tamed-only items and fishing
        /// rods.
        /// </summary>
        private static bool FightsWith(ItemDrop.ItemData i)
        {
            return VillagerPack.WeaponTypes.Contains(i.m_shared.m_itemType) && i.m_shared.m_skillType != global::Skills.SkillType.Pickaxes &&
                i.m_shared.m_skillType != global::Skills.SkillType.None && !i.m_shared.m_tamedOnly && !Fishing.FisherJob.IsRod(i);
        }
        /// <summary>
        /// Broader than FightsWith: anything that counts as a weapon except tamed-only items and
        /// tools.
        /// </summary>
        private static bool ArmedWith(ItemDrop.ItemData i)
        {
            return i.IsWeapon() && !i.m_shared.m_tamedOnly && i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool;
        }
        public bool HasWeapon { get { ReadPack(); return _packArmed; } }
        private bool _packArmed;

        /// <summary>
        /// Re-subscribes when the inventory object changes and forces a new read; otherwise it
        /// reads at most every two seconds.
        /// </summary>
        private void ReadPack()
        {
            Inventory inv = _pack != null ? _pack.GetInventory() : null;
            if (inv != _packInv)
            {
                if (_packInv != null) _packInv.m_onChanged -= PackChanged;
                if (inv != null) inv.m_onChanged += PackChanged;
                _packInv = inv;
                _packAt = -10f;
            }
            if (Time.time - _packAt < PackAge) return;
            _packAt = Time.time;
            // Both flags start false and are set as soon as one item qualifies.
            _packArmed = _packFighting = false;
            if (inv == null) return;
            foreach (ItemDrop.ItemData i in inv.GetAllItems())
            {
                if (!_packArmed && ArmedWith(i)) _packArmed = true;
                if (!_packFighting && FightsWith(i)) _packFighting = true;
            }
        }
        private Inventory _packInv;
        /// <summary>
        /// A pack change voids both the pack reading and the fight cache.
        /// </summary>
        private void PackChanged() { _packAt = -10f; _fightFrame = -1; }

        /// <summary>Gathering at the banner; not in use, so always false.</summary>
        public bool Mustering => false;
        private VillagerMover _muster;
        /// <summary>
        /// Spreads villagers 3 to 5 m around the banner by hash. A hash of 1000 gives 280 degrees
        /// and 1000 / 360 = 2, so 2 % 20 / 10 adds 0.2 m, for 3.2 m.
        /// </summary>
        public Vector3 MusterSpot()
        {
            var village = VillageBanner.ById(VillageId);
            if (village == null) return transform.position;
            int h = (VillagerId ?? "").GetHashCode() & int.MaxValue;
            float a = (h % 360) * Mathf.Deg2Rad;
            float dist = 3f + (h / 360 % 20) / 10f;        // 3–5 m around the banner, not all on each other
            var p = village.Position + new Vector3(Mathf.Cos(a) * dist, 0f, Mathf.Sin(a) * dist);
            // Raised to the solid height when the zone system finds one.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out float gy))
                p.y = gy;
            return p;
        }

        /// <summary>The village banner's alarm bell and raid state.</summary>
        public bool AlarmRinging { get { var v = VillageBanner.ById(VillageId); return v != null && v.Alarm; } }
        /// <summary>
        /// False when the village banner cannot be found.
        /// </summary>
        public bool RaidOn { get { var v = VillageBanner.ById(VillageId); return v != null && v.Raid; } }
        private bool _retreating;
        /// <summary>A soldier falling back to heal.</summary>
        public bool Retreating
        {
            get { return _retreating; }
            private set { if (value != _retreating) { _retreating = value; _fightFrame = -1; } }
        }
        /// <summary>
        /// Set by Think2s; null for fighters and followers.
        /// </summary>
        public Character Threat { get; private set; }

        public Player Leader { get; private set; }

        /// <summary>What stands in the way of teleporting: named so the refusal says what to put away
        /// ("" if there is nothing to refuse).</summary>
        public bool CanTeleport(out string what)
        {
            // The first item not allowed to teleport names the refusal, localized where
            // localization is up.
            what = "";
            Inventory inv = _pack != null ? _pack.GetInventory() : null;
            var blocked = inv == null ? null : inv.GetAllItems().FirstOrDefault(i => !i.m_shared.m_teleportable);
            if (blocked == null) return true;
            what = Localization.instance != null ? Localization.instance.Localize(blocked.m_shared.m_name) : blocked.m_shared.m_name;
            return false;
        }

        /// <summary>Ask the body's owner to follow this player. Networked, so the follow happens
        /// wherever the character is being run.</summary>
        public void RequestFollow(long playerId)
        {
            // Sent to the owner; 0 puts them back to work, since FollowId 0 means working.
            if (_nview != null && _nview.IsValid()) _nview.InvokeRPC("TXCV_Follow", playerId);
        }

        private Vector3 _followCheckPos;
        private float _followStillSince;

        private void UpdateFollow(string role)
        {
            // Runs on the owner from Think2s. It resolves the leader, lets go of the helper when
            // following ends, and otherwise cancels work, keeps the AI's follow target and moves a
            // stuck or distant follower to the leader.
            if (_ai == null) return;
            long id = FollowId;
            bool hadLeader = Leader != null;
            // Only players present now count; a follower whose player left has a follow id but no
            // leader.
            Leader = id != 0 ? Player.GetAllPlayers().FirstOrDefault(p => p != null && p.GetPlayerID() == id) : null;
            // Ending a follow frees the helper's hold.
            if (id == 0 && hadLeader) Helper?.Release();
            // No living leader clears the AI target and does nothing more.
            if (Leader == null || Leader.IsDead())
            {
                if (_ai.GetFollowTarget() != null) _ai.SetFollowTarget(null);
                return;
            }
            CancelWork("following");
            if (_ai.GetFollowTarget() != Leader.gameObject) _ai.SetFollowTarget(Leader.gameObject);
            float distLeader = Vector3.Distance(transform.position, Leader.transform.position);
            Vector3 moved = transform.position - _followCheckPos;
            // Progress is moving 0.5 m since the last reset or being within 8 m of the leader;
            // either resets the stillness timer.
            if (moved.sqrMagnitude > 0.25f || distLeader < 8f)
            {
                _followCheckPos = transform.position;
                _followStillSince = Time.time;
            }
            else if (Time.time - _followStillSince > 10f && !Leader.IsTeleporting() &&
                (Seat == null || !Seat.Seated))
            {
                // Not covering ground for 10 s while following: stuck, so put them beside the leader.
                Vector3 standAt; float standYaw;
                // After 10 s without progress, not seated and the leader not teleporting, they are
                // put 3 m behind the leader unless a soldier formation gives them a spot.
                if (!SoldierFormation.HoldsOf(Leader, out standAt, out standYaw))
                {
                    Vector3 beside = Leader.transform.position - Leader.transform.forward * 3f;
                    float by;
                    // Dropped onto the solid height, 0.2 m above it, when the zone system finds
                    // one.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(beside, out by, 1000)) beside.y = by + 0.2f;
                    VillagePlugin.Log.LogInfo("[follow] " + VillagerName + " was stuck " + distLeader.ToString("0") + " m from " +
                        Leader.GetPlayerName() + " for 10 s; moved beside them.");
                    Placed("moved beside the player they follow (stuck)");
                    MoveTo(beside);
                    _followCheckPos = beside;
                    _followStillSince = Time.time;
                    return;
                }
            }
            // Over 60 m behind also puts them 3 m behind the leader, unless the helper is coming
            // back or pulling a cart or they are seated.
            if (distLeader > 60f && !Leader.IsTeleporting() &&
                (Helper == null || (!Helper.Returning && !Helper.PullingCart)) &&
                (Seat == null || !Seat.Seated))
            {
                // Far behind: catch up with the player.
                Vector3 standAt; float standYaw;
                if (!SoldierFormation.HoldsOf(Leader, out standAt, out standYaw))
                {
                    Vector3 beside = Leader.transform.position - Leader.transform.forward * 3f;
                    float by;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(beside, out by, 1000)) beside.y = by + 0.2f;
                    Placed("caught up with the player they follow");
                    MoveTo(beside);
                    VillagePlugin.Debug("[follow] " + VillagerName + " caught up with " +
                        Leader.GetPlayerName() + " (" + distLeader.ToString("0") + " m behind).");
                }
            }
        }

        /// <summary>A hostile within 15 m, checked at most once a second.</summary>
        public bool EnemyNear
        {
            get
            {
                // Looked up at most once a second; the answer in between is the last one.
                if (Time.time >= _enemyNearAt)
                {
                    _enemyNearAt = Time.time + 1f;
                    _enemyNear = FindEnemy(transform.position, 15f) != null;
                }
                return _enemyNear;
            }
        }
        private float _enemyNearAt = -100f;
        private bool _enemyNear;

        /// <summary>A soldier left alerted with nothing to fight and no alarm stands down after a while.</summary>
        private float _alertIdleSince = -1f;
        private void StandDownWhenIdle()
        {
            // Any state that can stand down resets the idle timer: not a soldier, following, alarm
            // or raid, or not alerted.
            if (_ai == null || !IsSoldier || Following || AlarmRinging || RaidOn || !_ai.IsAlerted()) { _alertIdleSince = -1f; return; }
            bool mob = _ai.GetTargetCreature() != null;
            bool near = FindEnemy(transform.position, 20f) != null;
            // A target or a hostile within 20 m keeps them alert and resets the timer.
            if (mob || near) { _alertIdleSince = -1f; return; }
            if (_alertIdleSince < 0f) _alertIdleSince = Time.time;
            // SoldierRules decides from the idle time how long to wait before standing down.
            if (!SoldierRules.StandDown(true, mob, near, Time.time - _alertIdleSince)) return;
            _alertIdleSince = -1f;
            VillagerTargets.StandDown(_ai);
            VillagePlugin.Debug("[soldier] " + VillagerName + " stands down (alerted with nothing to fight).");
        }

        /// <summary>
        /// The nearest hostile strictly inside the range; bestD shrinks with each find, so later
        /// matches must be nearer.
        /// </summary>
        public Character FindEnemy(Vector3 around, float range)
        {
            Character best = null;
            float bestD = range;
            // Whether they are leading an animal changes what counts as hostile.
            bool leading = Ranching.AnimalLead.IsLeading(this);
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                float d = Vector3.Distance(c.transform.position, around);
                if (d >= bestD) continue;
                if (!VillageDefense.IsHostile(c, this, leading)) continue;
                bestD = d;
                best = c;
            }
            return best;
        }

        /// <summary>Every hostile within range of a spot.</summary>
        public System.Collections.Generic.List<Character> EnemiesNear(Vector3 around, float range)
        {
            // Unlike FindEnemy, collects every match, nearest or not, in the order the characters
            // are listed.
            var found = new System.Collections.Generic.List<Character>();
            bool leading = Ranching.AnimalLead.IsLeading(this);
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || Vector3.Distance(c.transform.position, around) >= range) continue;
                if (VillageDefense.IsHostile(c, this, leading)) found.Add(c);
            }
            return found;
        }

        /// <summary>Drop the work and take shelter at home, or step back from the danger without a bed.</summary>
        public bool Shelter(MonsterAI ai, float dt)
        {
            // Work and any meal stop first. True means the movement was handled here; false means
            // no bed and no enemy, so the caller decides.
            CancelWork(Threat != null ? "danger" : "raid");
            if (Meal != null && Meal.Active) Meal.Cancel("danger");
            var enemy = Threat;
            // Walk when there is no enemy and run when there is.
            _humanoid.SetWalk(enemy == null);
            Vector3 bed = Zdo.GetVec3(KeyBed, Vector3.zero);
            // A child without a bed uses their living mother's bed.
            if (bed == Vector3.zero && IsChild) bed = MotherBed();   // no bed of their own
            if (bed != Vector3.zero)
            {
                var spot = VillageHome.SleepSpot(bed);
                // Crossing doors into the house comes first.
                if (SteerThroughDoor(ai, spot))
                {
                    return true;
                }
                // More than 0.7 m from the sleeping spot keeps them moving, running while an enemy
                // is present.
                if (VillageRules.DistanceXZ(transform.position.x, transform.position.z, spot.x, spot.z) > 0.7f)
                {
                    if (Mover != null) Mover.Toward(ai, spot);
                    else VillagerStroll.MoveToPoint(ai, spot, 0.5f);
                    if (enemy != null) _humanoid.SetWalk(false);
                    return true;
                }
                ai.StopMoving();                                 // home, and safe
                return true;
            }
            if (enemy == null) return false;
            // With no bed, they back away from the enemy.
            FleeFrom(ai, dt, enemy.transform.position);          // no bed: step back from the danger
            return true;
        }

        /// <summary>Bedless children shelter at their mother's bed.</summary>
        private Vector3 _motherBed;
        /// <summary>
        /// The mother's bed, looked up at most every 10 s; zero means none found.
        /// </summary>
        private float _motherBedAt = -100f;
        private Vector3 MotherBed()
        {
            if (Time.time - _motherBedAt < 10f) return _motherBed;
            _motherBedAt = Time.time;
            _motherBed = Vector3.zero;
            var village = VillageBanner.ById(VillageId);
            if (village == null) return _motherBed;
            var all = VillageHome.Peek(village);
            var me = all.Find(x => x.Id == VillagerId);
            // The mother must be recorded and alive, and her bed position must resolve.
            var mother = me != null && me.MotherId.Length > 0 ? all.Find(x => x.Id == me.MotherId && x.IsAlive) : null;
            if (mother != null && VillageHome.TryBedPos(mother.BedId, out var b)) _motherBed = b;
            return _motherBed;
        }

        // ---------------------------------------------------------------- getting unstuck

        private float _placedAt = -100f;
        private string _placedWhy = "";
        private Vector3 _jumpPos;
        private float _jumpAt;
        private long _jumpOwner;
        private float _jumpLogAt = -100f;
        /// <summary>
        /// Count of jumps across all bodies on this machine.
        /// </summary>
        public static int Jumps;

        private void MoveTo(Vector3 spot)
        {
            PlaceAt(spot);
        }

        /// <summary>Note why the body is about to be moved, for the jump log.</summary>
        internal void Placed(string why)
        {
            _placedAt = Time.time;
            _placedWhy = why;
        }

        /// <summary>Count and log sudden jumps in position, with the likeliest reason.</summary>
        private void WatchJumps()
        {
            // Samples every 0.5 s. Span is the time since the last sample, since _jumpAt - 0.5 is
            // when the last one was taken.
            if (Time.time < _jumpAt) return;
            float span = Time.time - (_jumpAt - 0.5f);
            _jumpAt = Time.time + 0.5f;
            Vector3 pos = transform.position;
            long owner = Zdo != null ? Zdo.GetOwner() : 0L;
            if (_jumpPos != Vector3.zero)
            {
                float moved = Vector3.Distance(pos, _jumpPos);
                // A jump is over 4 m or 12 m/s: in a normal 0.5 s sample the limit is 6 m, after a
                // 1 s hitch 12 m.
                if (moved > Mathf.Max(4f, 12f * span))
                {
                    Jumps++;
                    // Reasons in order: a move noted by Placed, a change of owner, a body run
                    // elsewhere, else unexplained.
                    string why = Time.time - _placedAt < 1.5f ? _placedWhy
                        : owner != _jumpOwner ? "the body passed to another machine"
                        : !_nview.IsOwner() ? "run on another machine (its position came over the network)"
                        : "unexplained";
                    // Logs at most once every 5 s, while Jumps counts every one.
                    if (Time.time - _jumpLogAt > 5f)
                    {
                        _jumpLogAt = Time.time;
                        VillagePlugin.Log.LogInfo(string.Format("[jump] {0} moved {1:0.0} m in {2:0.0} s from ({3:0.0}, {4:0.0}) to ({5:0.0}, {6:0.0}): {7}. owner here={8} lying={9} down={10} following={11}.",
                            VillagerName, moved, span, _jumpPos.x, _jumpPos.z, pos.x, pos.z, why, _nview.IsOwner(), Lying, Downed, Following));
                    }
                }
            }
            _jumpPos = pos;
            _jumpOwner = owner;
        }

        /// <summary>
        /// Moves the transform, the rigidbody and the ZDO position together, so the AI and other
        /// machines see the new spot at once.
        /// </summary>
        private void PlaceAt(Vector3 spot)
        {
            transform.position = spot;
            var rb = GetComponent<Rigidbody>();
            if (rb != null) { rb.position = spot; rb.velocity = Vector3.zero; }
            Zdo?.SetPosition(spot);
        }

        /// <summary>Send a villager home who has stood still on a job for 20 s, or away from home still
        /// for 12 s or getting no closer for 45 s.</summary>
        private void CheckStuck(Vector3 home)
        {
            // In these branches standing still is expected, so every counter and marker is
            // cleared.
            string branch = _branch ?? "";
            if (branch == "talking" || branch == "evening-fire" || branch == "cook-wait" || branch == "work-pause" || branch == "asleep" || branch == "down" || branch == "line")
            {
                _jobStillFor = 0f;
                _jobLastPos = Vector3.zero;
                _stuckFor = 0f;
                _noProgressFor = 0f;
                _lastHomeDist = -1f;
                _bestHomeDist = -1f;
                _lastPos = Vector3.zero;
                return;
            }
            var work = Working;
            // Counts only while working, unalerted and alive with the mover walking. Each
            // two-second tick under 0.5 m of movement and over 2.5 m from the target adds 2 s; 10
            // such ticks reach 20 s and send them home.
            if (_ai != null && !_ai.IsAlerted() && _humanoid != null && !_humanoid.IsDead() && work != null && work.Active && Mover != null && Mover.Active)
            {
                Vector3 pos = transform.position;
                Vector3 target = work.Target;
                bool still = _jobLastPos != Vector3.zero && Vector3.Distance(pos, _jobLastPos) < 0.5f &&
                    VillageRules.DistanceXZ(pos.x, pos.z, target.x, target.z) > 2.5f;
                _jobStillFor = still ? _jobStillFor + 2f : 0f;
                _jobLastPos = pos;
                if (_jobStillFor >= 20f)
                {
                    work.Cancel("stuck");
                    MoveHome(home);
                    Unstucks++;
                    VillagePlugin.Log.LogInfo(string.Format("[unstuck] {0} was stuck while working ({1:0} m from the job); moved home. {2}",
                        VillagerName, VillageRules.DistanceXZ(pos.x, pos.z, target.x, target.z), Diag()));
                    _jobStillFor = 0f;
                    _jobLastPos = Vector3.zero;
                }
            }
            else
            {
                _jobStillFor = 0f;
                _jobLastPos = Vector3.zero;
            }
            // Any state where being away from home is normal clears the home counters, including
            // work within the last 12 s.
            if (_ai == null || _ai.IsAlerted() || _humanoid == null || _humanoid.IsDead() || (work != null && work.Active) ||
                (Meal != null && Meal.Active) || Hiding || Threat != null || Lying || Walk != null || Time.time - WorkedAt < 12f)
            {
                _stuckFor = 0f;
                _noProgressFor = 0f;
                _lastHomeDist = -1f;
                _bestHomeDist = -1f;
                return;
            }
            Vector3 here = transform.position;
            float dist = VillageRules.DistanceXZ(here.x, here.z, home.x, home.z);
            // Near home is 1.2 m at bed time or rest, otherwise twice the wander range plus one
            // with a 4 m floor.
            float near = (BedTimeMine && !IsSoldier) || BedRest ? 1.2f : Mathf.Max(4f, _ai.m_randomMoveRange * 2f + 1f);
            if (dist <= near)
            {
                _stuckFor = 0f;
                _noProgressFor = 0f;
                _lastHomeDist = dist;
                _bestHomeDist = dist;
                _lastPos = here;
                return;
            }
            // Stillness counts 2 s per tick under 0.5 m of movement.
            bool stillHere = _lastPos != Vector3.zero && Vector3.Distance(here, _lastPos) < 0.5f;
            _stuckFor = stillHere ? _stuckFor + 2f : 0f;
            // Progress must beat the best distance so far by 0.5 m; from 20 m, 19.6 m adds 2 s,
            // 19.4 m resets.
            if (_bestHomeDist < 0f || dist < _bestHomeDist - 0.5f)
            {
                _bestHomeDist = dist;
                _noProgressFor = 0f;
            }
            else _noProgressFor += 2f;
            _lastHomeDist = dist;
            _lastPos = here;
            // Moved home after 12 s still or 45 s without getting closer.
            if (_stuckFor < 12f && _noProgressFor < 45f) return;
            MoveHome(home);
            Unstucks++;
            VillagePlugin.Log.LogInfo(string.Format("[unstuck] {0} at ({1:0.0}, {2:0.0}) was stuck {3:0} m from home ({4}); moved home. {5}",
                VillagerName, here.x, here.z, dist,
                _stuckFor >= 12f ? string.Format("still for {0:0} s", _stuckFor) : string.Format("no closer for {0:0} s", _noProgressFor), Diag()));
            _stuckFor = 0f;
            _noProgressFor = 0f;
            _lastHomeDist = -1f;
            _bestHomeDist = -1f;
            _lastPos = Vector3.zero;
        }

        /// <summary>Put the body at home: on the spot itself at bed time, otherwise a valid point nearby.</summary>
        private void MoveHome(Vector3 home)
        {
            // At bed time or rest, onto the spot itself; otherwise a valid navmesh point within 3
            // m, or failing that a spot up to 1.5 m off on the solid ground.
            Vector2 r = UnityEngine.Random.insideUnitCircle * 1.5f;
            Vector3 spot = home + new Vector3(r.x, 0f, r.y);
            if (BedTimeMine || BedRest) spot = home + Vector3.up * 0.1f;
            else if (Pathfinding.instance != null && Pathfinding.instance.FindValidPoint(out Vector3 valid, home, 3f, Pathfinding.AgentType.Humanoid))
                spot = valid;
            else if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out float gy, 1000))
                spot.y = gy + 0.1f;
            // A reason noted by the caller in the last 0.1 s, such as by Recall, is kept.
            if (Time.time - _placedAt > 0.1f) Placed("moved home (stuck)");
            transform.position = spot;
            var rb = GetComponent<Rigidbody>();
            if (rb != null) { rb.position = spot; rb.velocity = Vector3.zero; }
            Zdo?.SetPosition(spot);
        }

        /// <summary>Call the villager home now, taking the body over if need be.</summary>
        public void Recall(Vector3 home)
        {
            // Takes ownership so the move and job cancel happen here, then clears the stuck
            // counters so the move is not counted again.
            if (_nview == null || !_nview.IsValid()) return;
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            Job?.Cancel("called home");
            Placed("brought home (recalled)");
            MoveHome(home);
            _stuckFor = 0f;
            _noProgressFor = 0f;
            _lastHomeDist = -1f;
            _bestHomeDist = -1f;
            _lastPos = Vector3.zero;
        }

        /// <summary>A one-line account of the body's AI state, for the logs.</summary>
        public string Diag()
        {
            if (_ai == null || _humanoid == null) return "no ai";
            Vector3 home = Zdo != null ? Zdo.GetVec3(KeyHome, transform.position) : transform.position;
            Vector3 pos = transform.position;
            List<Vector3> path = AiPath(_ai);
            Character target = _ai.GetTargetCreature();
            // Only equipped copies that are weapons or tools, joined with "+".
            string hand = string.Join("+", _wornCopies
                .Where(i => _humanoid.IsItemEquiped(i) && (VillagerPack.WeaponTypes.Contains(i.m_shared.m_itemType) || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool))
                .Select(i => i.m_shared.m_name).ToArray());
            return string.Format("alerted={0} target={1} path={2} walk={3} ",
                       _ai.IsAlerted(), target != null ? target.m_name : "none", path != null ? path.Count : -1, _humanoid.GetWalk()) +
                   string.Format("follow={0} hand={1} threat={2} vel={3:0.0} home={4:0.0}m at ({5:0.0} {6:0.0} {7:0.0}) stuck={8:0}s unstucks={9} branch={10} room={11}->{12}",
                       Leader != null ? Leader.GetPlayerName() : FollowId != 0L ? "?" : "no", hand, Threat != null ? Threat.m_name : "none",
                       _humanoid.GetVelocity().magnitude, VillageRules.DistanceXZ(pos.x, pos.z, home.x, home.z), home.x, home.y, home.z,
                       _stuckFor, Unstucks, Branch, _roomAt, _roomFor);
        }

        // ---------------------------------------------------------------- gear

        private readonly List<ItemDrop.ItemData> _wornCopies = new List<ItemDrop.ItemData>();
        /// <summary>
        /// A soldier kit's scale for ranged hits, shown in the log; 1 for everyone else.
        /// </summary>
        public float ProxyScale { get; private set; } = 1f;

        private static bool InHand(ItemDrop.ItemData i) => VillagerPack.WeaponTypes.Contains(i.m_shared.m_itemType);

        /// <summary>Wear copies of what the pack holds: a soldier's kit, or the tool their role needs.</summary>
        private void UpdateWorn()
        {
            // Builds the list of what to wear from the pack, then turns it into equipped copies in
            // the body's own inventory when the signature changes.
            if (_humanoid == null || _pack == null || _pack.GetInventory() == null) return;
            List<ItemDrop.ItemData> worn;
            if (IsSoldier)
            {
                // Soldiers wear their kit and learn their soldier role and scale from it; changes
                // are logged.
                worn = SoldierKit.WornFor(_pack.GetInventory(), out SoldierRole role, out float scale);
                if (role != SoldierRole || Mathf.Abs(scale - ProxyScale) > 0.01f)
                    VillagePlugin.Log.LogInfo("[soldier] " + VillagerName + ": " + SoldierRules.Name(role) +
                        (Mathf.Abs(scale - 1f) > 0.01f ? string.Format(" (ranged hits x{0:0.00})", scale) : "") + ".");
                SoldierRole = role;
                ProxyScale = scale;
            }
            else
            {
                worn = VillagerPack.Worn(_pack.GetInventory());
                SoldierRole = SoldierRole.Fighter;
                ProxyScale = 1f;
                if (Role == "fisher")
                {
                    // A fisher's hands are cleared for the first rod found.
                    var rod = _pack.GetInventory().GetAllItems().FirstOrDefault(Fishing.FisherJob.IsRod);
                    if (rod != null) { worn.RemoveAll(InHand); worn.Add(rod); }
                }
                // A follower whose AI has a target wields the pack's best fighting weapon.
                var weapon = Following && _ai != null && _ai.GetTargetCreature() != null ? BestFightingWeapon() : null;
                if (weapon != null)
                {
                    worn.RemoveAll(InHand);
                    worn.Add(weapon);
                }
                else if (Following && Helper != null && Helper.Held != null &&
                         _pack.GetInventory().GetAllItems().Any(i => i.m_shared.m_name == Helper.Held.m_shared.m_name))
                {
                    // Otherwise a follower holds the pack's copy of what the helper holds, matched
                    // by name.
                    var held = _pack.GetInventory().GetAllItems().First(i => i.m_shared.m_name == Helper.Held.m_shared.m_name);
                    worn.RemoveAll(InHand);
                    worn.Add(held);
                }
                else if (Role == "lumberjack")
                {
                    // A lumberjack takes the best axe.
                    var axe = Forestry.Trees.BestAxe(_pack.GetInventory());
                    if (axe != null) { worn.RemoveAll(InHand); worn.Add(axe); }
                }
                else if (Role == "farmer")
                {
                    // Sorting on the bool puts usable cultivators first: those with no durability
                    // or over 0.5 of it.
                    var cultivator = _pack.GetInventory().GetAllItems().Where(Farming.Crops.IsCultivator)
                        .OrderByDescending(i => !i.m_shared.m_useDurability || i.m_durability > 0.5f).FirstOrDefault();
                    if (cultivator != null) { worn.RemoveAll(InHand); worn.Add(cultivator); }
                }
            }
            // Sleeping or downed bodies hold nothing: weapons, shields, torches and tools are
            // removed.
            if (Lying || Downed)
                worn.RemoveAll(i => InHand(i) || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ||
                    i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool);
            // A soldier in role 2 wearing one item whose drop prefab is X, quality 3, variant 0
            // gives "S2;X@3/0".
            string sig = (IsSoldier ? "S" + (int)SoldierRole + ";" : "") + string.Join(";", worn.Select(i =>
                (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) + "@" + i.m_quality + "/" + i.m_variant).ToArray());
            if (sig == _wornSig) return;
            _wornSig = sig;
            Inventory inv = _humanoid.GetInventory();
            // Old copies are unequipped and taken out before new ones go in.
            foreach (var copy in _wornCopies)
            {
                _humanoid.UnequipItem(copy, false);
                inv.RemoveItem(copy);
            }
            _wornCopies.Clear();
            if (_ai != null) _ai.m_minAttackInterval = 0.3f;
            // Whatever the body's own inventory holds and can equip is worn too.
            foreach (var item in inv.GetAllItems().ToList())
                if (item.IsEquipable() && !_humanoid.IsItemEquiped(item)) _humanoid.EquipItem(item, false);
            foreach (var item in worn)
            {
                // Copies are single items tuned for combat; only those the inventory accepts are
                // tracked and worn.
                var copy = item.Clone();
                copy.m_stack = 1;
                SoldierCombat.Tune(copy);
                if (inv.AddItem(copy))
                {
                    _wornCopies.Add(copy);
                    _humanoid.EquipItem(copy, false);
                }
            }
        }

        /// <summary>
        /// A body without a role reads as idle.
        /// </summary>
        public string Role => Zdo?.GetString(KeyRole, "idle") ?? "idle";
        public SoldierRole SoldierRole { get; private set; }
        public string RoleLabel => !IsSoldier ? Roles.Name(Role) : Roles.Name(Role) + " (" + SoldierRules.Name(ShownRole) + ")";
        /// <summary>The soldier role their pack makes them, as shown in the hover.</summary>
        public SoldierRole ShownRole => _pack != null && _pack.GetInventory() != null ? SoldierKit.RoleOf(_pack.GetInventory()) : SoldierRole;

        /// <summary>
        /// Nothing sent when the role is already set.
        /// </summary>
        public void RequestRole(string role)
        {
            if (Role == role) return;
            if (_nview.IsOwner()) Zdo.Set(KeyRole, role);
            else _nview.InvokeRPC("TXCV_BodyRole", role);
        }

        public void ShowRole(string role)
        {
            RequestRole(role);
        }

        /// <summary>
        /// Always sent through the RPC, even on the owner; the handler ignores an empty name.
        /// </summary>
        public void RequestName(string name)
        {
            if (_nview != null && _nview.IsValid()) _nview.InvokeRPC("TXCV_BodyName", name);
        }

        public void RequestPackReady()
        {
            if (_nview == null || !_nview.IsValid()) return;
            if (_nview.IsOwner()) Zdo.Set(KeyPackReady, true);
            else _nview.InvokeRPC("TXCV_PackReady");
        }

        public string PackSummary()
        {
            // No pack or inventory reads "empty".
            if (_pack == null || _pack.GetInventory() == null) return "empty";
            return VillagerPack.Summary(StatsNow());
        }

        public Container Pack => _pack;

        /// <summary>The pack's saved inventory as base64; "" when there is none.</summary>
        public string PackData
        {
            // Converts the ZDO's item bytes to base64; no array or an empty one gives "".
            get
            {
                byte[] data = Zdo?.GetByteArray(ZDOVars.s_items, null);
                if (data == null || data.Length == 0) return "";
                return Convert.ToBase64String(data);
            }
        }

        /// <summary>
        /// "" or null stores a saved empty inventory of the pack's size instead of no bytes at all.
        /// </summary>
        public void SetPackData(string pack)
        {
            if (Zdo == null) return;
            byte[] data;
            if (string.IsNullOrEmpty(pack))
            {
                var pkg = new ZPackage();
                new Inventory("Pack", null, VillagerPack.Width, VillagerPack.Height).Save(pkg);
                data = pkg.GetArray();
            }
            else data = Convert.FromBase64String(pack);
            Zdo.Set(ZDOVars.s_items, data);
        }

        // ---------------------------------------------------------------- work

        internal IVillagerJob Job { get; private set; }
        internal SorterJob Spare { get; private set; }
        /// <summary>The spare tidying while it runs, otherwise the job.</summary>
        internal IVillagerJob Working => Spare != null && Spare.Active ? Spare : Job;
        /// <summary>
        /// Last time work was done, read by CheckStuck, which skips the home check for 12 s after
        /// it.
        /// </summary>
        internal float WorkedAt = -100f;
        internal float WorkPendingUntil = -100f;

        /// <summary>Idle workers tidy, except sorters, soldiers, children and a cook watching the fire.</summary>
        private bool TidiesWhenFree
        {
            get
            {
                // Work must exist and not be sorting, and soldiers and children do not tidy.
                if (Job == null || Job is SorterJob || IsSoldier || IsChild) return false;
                var cook = Job as Food.CookJob;
                return cook == null || !cook.Watching(out _);
            }
        }

        internal void ThinkSoon()
        {
            // Only ever shortens the wait, to 0.25 s.
            if (_timer > 0.25f) _timer = 0.25f;
        }

        /// <summary>
        /// True while a door crossing is underway in DoorLeg.
        /// </summary>
        internal bool Crossing => _crossUntil > 0f;

        internal void CancelWork(string why)
        {
            // Only active tasks are cancelled; a built job stays for later.
            if (Job != null && Job.Active) Job.Cancel(why);
            if (Spare != null && Spare.Active) Spare.Cancel(why);
        }

        internal VillagerMover Mover { get; private set; }
        internal HelperWork Helper { get; private set; }

        public void RequestWantCart(bool on)
        {
            if (_nview != null && _nview.IsValid()) _nview.InvokeRPC("TXCV_WantCart", on);
        }

        internal WalkTest Walk { get; set; }
        internal readonly Queue<KeyValuePair<Vector3, string>> WalkQueue = new Queue<KeyValuePair<Vector3, string>>();

        /// <summary>
        /// Pops the next queued walk test, or ends testing when the queue is empty.
        /// </summary>
        internal void NextWalk()
        {
            if (WalkQueue.Count == 0) { Walk = null; return; }
            var next = WalkQueue.Dequeue();
            Walk = new WalkTest(this, next.Key, next.Value);
        }

        public int DoorOpens { get; private set; }
        internal Food.MealTask Meal { get; private set; }
        internal Outfitter Outfit { get; private set; }

        /// <summary>
        /// Base speeds and the values last written; -1 makes the first call take the humanoid's
        /// speeds as the base.
        /// </summary>
        private float _baseWalk;
        private float _baseSpeed;
        private float _baseRun;
        private float _setWalk = -1f;
        private float _setSpeed = -1f;
        private float _setRun = -1f;

        /// <summary>Scale the speeds by the work factor; a follower keeps up with their leader.</summary>
        private void ApplySpeed(float f)
        {
            // A speed differing from the last written value was changed elsewhere and becomes the
            // new base.
            if (_humanoid == null) return;
            // Speeds changed by something else become the new base.
            if (Mathf.Abs(_humanoid.m_walkSpeed - _setWalk) > 0.001f || Mathf.Abs(_humanoid.m_speed - _setSpeed) > 0.001f ||
                Mathf.Abs(_humanoid.m_runSpeed - _setRun) > 0.001f)
            {
                _baseWalk = _humanoid.m_walkSpeed;
                _baseSpeed = _humanoid.m_speed;
                _baseRun = _humanoid.m_runSpeed;
            }
            // Run 7 and factor 1.2 give 8.4.
            float run = _baseRun * f;
            float speed = _baseSpeed * f;
            // A follower keeps up: 10 m behind a leader with run speed 7, run is the largest of 7,
            // 8.4 and 7 x 1.25 = 8.75.
            if (Following && Leader != null)
            {
                float dist = Vector3.Distance(transform.position, Leader.transform.position);
                float leaderRun = Mathf.Max(Leader.m_runSpeed, 7f);
                run = Mathf.Max(_baseRun, run, leaderRun * (dist > 8f ? 1.25f : 1.05f));
                speed = Mathf.Max(_baseSpeed, speed, Leader.m_speed);
            }
            _humanoid.m_walkSpeed = _setWalk = _baseWalk * f;
            _humanoid.m_speed = _setSpeed = speed;
            _humanoid.m_runSpeed = _setRun = run;
        }

        public void RequestBed(Vector3 bed)
        {
            // Within 0.1 m of the stored bed counts as the same and sends nothing.
            if ((Zdo.GetVec3(KeyBed, Vector3.zero) - bed).sqrMagnitude < 0.01f) return;
            if (_nview.IsOwner()) Zdo.Set(KeyBed, bed);
            else _nview.InvokeRPC("TXCV_Bed", bed);
        }

        // ---------------------------------------------------------------- doors and fires

        private Door _openedDoor;
        private float _openedAt;
        private int _doorSideBeforeOpen;
        private VillagerHouses.Gate _openedGate;
        private Vector3 _crossTo;
        private VillagerHouses.Gate _crossGate;
        /// <summary>
        /// Deadline for the current crossing, -1 when none; _crossSide is the sign that counts as
        /// past the doorway.
        /// </summary>
        private float _crossUntil = -1f;
        private int _crossSide = 1;
        /// <summary>
        /// Last time a door was opened or closed here; DoorLeg pauses 1.5 s after it.
        /// </summary>
        private float _doorActionAt = -10f;
        /// <summary>
        /// Room ids of the body and of the target, 0 meaning outdoors.
        /// </summary>
        private int _roomAt;
        private int _roomFor;
        private Vector3 _roomForPoint;
        private float _roomCheckAt;
        private Fireplace _fire;
        private float _fireLookAt;
        private float _fireSince;
        private int _fireDay = -1;
        private static int _ringMask;
        /// <summary>
        /// For each fire, when its ring was checked and how many seats were blocked; shared by all
        /// bodies.
        /// </summary>
        private static readonly Dictionary<Fireplace, KeyValuePair<float, int>> RingSeen = new Dictionary<Fireplace, KeyValuePair<float, int>>();
        private bool _pullsCart;
        private float _cartCheckAt;
        private float _resWaitSince;
        private float _resWaitLast;
        private Vector3 _roomWalkPos;
        private float _roomWalkAt;
        private Vector3 _roomStep;
        private Vector3 _roomStepFor;
        private float _roomStepAt;
        private bool _roomStepOk;
        private VillagerHouses.Gate _squeezeGate;
        private int _squeezeDetours;
        private VillagerHouses.Gate _doorWaitGate;
        private float _doorWaitSince;
        private bool _doorWaitLogged;
        private Vector3 _navNear;
        private float _navD;
        private float _navAt;
        private float _wokeAt = -100f;

        /// <summary>
        /// Passes through doors between rooms but leaves walking inside the target's room to the
        /// caller.
        /// </summary>
        public bool SteerIndoorWork(BaseAI ai, Vector3 target)
        {
            return DoorLeg(ai, target, false);
        }

        internal bool SteerThroughDoor(BaseAI ai, Vector3 target, VillagerDoors.Route route = null, bool steerInside = true)
        {
            // Let go of a cart before heading in for the night or a raid.
            if (_crossUntil < 0f && (VillageHome.BedTime || Hiding || BedRest) && PullsCart() && (Helper == null || !Helper.PullingCart))
            {
                // At bed time, rest or a raid, any cart attached to them is let go of, unless the
                // helper is pulling it.
                foreach (Vagon cart in SceneCache.All<Vagon>(1f))
                    if (cart != null && cart.IsAttached(_humanoid))
                    {
                        Carts.Detach(cart);
                        VillagePlugin.Debug("[door] " + VillagerName + " let go of the cart to go home.");
                    }
                // Forces PullsCart to check again at its next call.
                _cartCheckAt = 0f;
            }
            return DoorLeg(ai, target, steerInside);
        }

        /// <summary>Spend the evening at the feast or by the village fire; once a day this becomes a memory.</summary>
        public bool EveningFire(BaseAI ai)
        {
            // Not in the evening, following, downed, resting, hiding, alarm, or a soldier without
            // a feast or during a raid: no fire, and the time spent resets.
            if (!VillageHome.Evening || Following || Downed || BedRest || Hiding || AlarmRinging ||
                (IsSoldier && (RaidOn || !FeastSpot(out _, out _))))
            {
                _fireSince = -1f;
                return false;
            }
            // A feast takes the place of the fire: walk to their spot within 1.2 m and face the
            // centre.
            if (FeastSpot(out Vector3 spot, out Vector3 centre))
            {
                Vector3 at = transform.position;
                if (SteerIndoorWork(ai, spot)) return true;
                if (VillageRules.DistanceXZ(at.x, at.z, spot.x, spot.z) > 1.2f) { Mover.Toward(ai, spot); return true; }
                ai.StopMoving();
                _humanoid.SetLookDir((centre - at).normalized, 0.5f);
                return true;
            }
            // The fire is looked up again every 10 s or as soon as it goes out.
            if (Time.time >= _fireLookAt || _fire == null || !_fire.IsBurning())
            {
                _fireLookAt = Time.time + 10f;
                _fire = FindFire();
            }
            if (_fire == null) return false;
            Vector3 fire = _fire.transform.position;
            Vector3 pos = transform.position;
            float ring = FireRing(_fire);
            // The low 16 bits of the id's hash give a fixed seat around the ring; 0x8000 puts them
            // on the far side at half a turn.
            float angle = (VillagerId.GetHashCode() & 0xFFFF) / 65535f * Mathf.PI * 2f;
            Vector3 seat = fire + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring;
            if (ZoneSystem.instance != null) seat.y = ZoneSystem.instance.GetGroundHeight(seat);
            if (SteerIndoorWork(ai, seat)) return true;
            // Within 0.8 m of the seat, or within 4 m of the fire, counts as seated.
            if (VillageRules.DistanceXZ(pos.x, pos.z, seat.x, seat.z) > 0.8f && VillageRules.DistanceXZ(pos.x, pos.z, fire.x, fire.z) > 4f)
            {
                Mover.Toward(ai, seat);
                _fireSince = -1f;
                return true;
            }
            ai.StopMoving();
            _humanoid.SetLookDir((fire - pos).normalized, 0.5f);
            if (_fireSince < 0f) _fireSince = Time.time;
            int day = (int)(VillageHome.Now / VillageHome.DayLength);
            // Once per world day, after 30 s seated, a memory is sent to the village.
            if (_fireDay != day && Time.time - _fireSince > 30f)
            {
                _fireDay = day;
                int others = 0;
                foreach (VillagerBody other in All)
                    if (other != null && other != this &&
                        VillageRules.DistanceXZ(other.transform.position.x, other.transform.position.z, fire.x, fire.z) < 4f)
                        others++;
                // Company means at least two other bodies within 4 m of the fire.
                bool company = others >= 2;
                VillagerRemote.Send(VillageId, VillagerId, "memory",
                    VillageMood.MemoryArg("fire", "", company ? MoodRules.FireCompany : MoodRules.FireAlone, MoodRules.FireDays,
                        company ? "An evening by the fire with friends" : "An evening by the fire"), transform.position);
                VillagePlugin.Debug(string.Format("[mood] {0} spent the evening by the fire ({1} others).", VillagerName, others));
            }
            return true;
        }

        /// <summary>The best burning fire or hearth in the village: near the banner, outdoors, with free seats around it.</summary>
        private Fireplace FindFire()
        {
            var village = VillageBanner.ById(VillageId);
            if (village == null) return null;
            Fireplace best = null;
            float bestScore = float.MaxValue;
            foreach (Fireplace fp in SceneCache.All<Fireplace>(5f))
            {
                if (fp == null || !fp.IsBurning()) continue;
                // Lights, ovens and the like are skipped; the name must say fire or hearth.
                string name = Utils.GetPrefabName(fp.gameObject).ToLowerInvariant();
                if (name.Contains("torch") || name.Contains("sconce") || name.Contains("brazier") || name.Contains("oven") ||
                    name.Contains("lantern") || name.Contains("candle"))
                    continue;
                if (!name.Contains("fire") && !name.Contains("hearth")) continue;
                Vector3 at = fp.transform.position;
                float dist = VillageRules.DistanceXZ(at.x, at.z, village.Position.x, village.Position.z);
                // Fires outside the village radius are skipped.
                if (dist > village.Radius) continue;
                int blocked;
                // A ring count under 60 s old is reused; the cache is emptied once over 64
                // entries.
                if (RingSeen.TryGetValue(fp, out var seen) && Time.time - seen.Key < 60f) blocked = seen.Value;
                else
                {
                    blocked = BlockedRing(at, FireRing(fp));
                    if (RingSeen.Count > 64) RingSeen.Clear();
                    RingSeen[fp] = new KeyValuePair<float, int>(Time.time, blocked);
                }
                float score = dist + (VillagerHouses.Locate(at) != 0 ? 30f : 0f) + blocked * 10f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = fp;
                }
            }
            return best;
        }

        private static float FireRing(Fireplace fp)
        {
            // Bonfires get a 3.2 m ring, everything else 2.2 m.
            return fp != null && Utils.GetPrefabName(fp.gameObject).ToLowerInvariant().Contains("bonfire") ? 3.2f : 2.2f;
        }

        /// <summary>How many of eight seats around a fire are taken up by something solid.</summary>
        private static int BlockedRing(Vector3 fire, float ring)
        {
            // The layer mask is built once.
            if (_ringMask == 0) _ringMask = LayerMask.GetMask("Default", "static_solid", "piece");
            int blocked = 0;
            for (int i = 0; i < 8; i++)
            {
                // Eight seats at 45-degree steps; a capsule from 0.5 to 1.5 m above the ground
                // with radius 0.35 hitting anything solid blocks that seat.
                float a = i * Mathf.PI / 4f;
                Vector3 p = fire + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * ring;
                if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p);
                if (Physics.CheckCapsule(p + Vector3.up * 0.5f, p + Vector3.up * 1.5f, 0.35f, _ringMask, QueryTriggerInteraction.Ignore))
                    blocked++;
            }
            return blocked;
        }

        private bool PullsCart()
        {
            // Checked at most twice a second.
            if (Time.time < _cartCheckAt) return _pullsCart;
            _cartCheckAt = Time.time + 0.5f;
            _pullsCart = false;
            foreach (Vagon cart in SceneCache.All<Vagon>(1f))
                if (cart != null && cart.IsAttached(_humanoid)) { _pullsCart = true; break; }
            return _pullsCart;
        }

        /// <summary>Walk towards a target through the houses' doors: within a room walk the room, otherwise
        /// get to the next door, open it the right way and cross. False when no doors are involved.</summary>
        private bool DoorLeg(BaseAI ai, Vector3 target, bool steerInside)
        {
            Vector3 pos = transform.position;
            // Cart pullers do no door steering, unless they are already mid-crossing.
            if (_crossUntil < 0f && PullsCart()) return false;
            // Mid-crossing: keep walking through the doorway.
            if (_crossUntil > 0f && _crossGate != null && _crossGate.Door != null)
            {
                // How far past the door plane they are, toward the side they are crossing to.
                // Under 0.6 m they aim through the doorway's centre, after that at the point 1.8 m
                // beyond.
                float past = _crossGate.Route.Distance(pos) * _crossSide;
                if (Time.time < _crossUntil && past < 1.2f)
                {
                    _humanoid.SetWalk(true);
                    Vector3 step = _crossGate.Centre + _crossGate.Normal * (_crossGate.Route.Distance(pos) + _crossSide * 0.8f);
                    if (past > 0.6f) step = _crossTo;
                    step.y = pos.y;
                    ai.MoveTowards((step - pos).normalized, false);
                    VillagerDoors.Reserve(_crossGate.Door, this);
                    return true;
                }
                _crossUntil = -1f;
                // The crossing ends after 5 s or 1.2 m past. Over 1.1 m past, they shut the door
                // they opened if the doorway is clear and no one else holds it.
                if (past > 1.1f && _openedDoor != null && VillagerDoors.IsOpen(_openedDoor) &&
                    !VillagerDoors.Occupied(_crossGate.Route, this) && !VillagerDoors.ReservedByOther(_openedDoor, this))
                {
                    VillagerDoors.Close(_openedDoor);
                    VillagePlugin.Debug("[door] " + VillagerName + " shut the door behind them.");
                    _openedDoor = null;
                }
            }
            _crossUntil = -1f;
            // Rooms are located every 0.5 s, or at once when the target moved over 0.5 m.
            if (Time.time >= _roomCheckAt || (target - _roomForPoint).sqrMagnitude > 0.25f)
            {
                _roomCheckAt = Time.time + 0.5f;
                _roomForPoint = target;
                _roomAt = VillagerHouses.Locate(pos);
                _roomFor = VillagerHouses.Locate(target);
            }
            // In the same room, outdoors or when not steering inside leaves the walk to the
            // caller.
            if (_roomAt == _roomFor)
            {
                if (_roomAt == 0 || !steerInside) return false;
                float dist = VillageRules.DistanceXZ(pos.x, pos.z, target.x, target.z);
                bool toBed = (BedTimeMine && !IsSoldier) || BedRest;
                // Going to bed, they try to lie down within 2 m; within 0.6 m they stop either
                // way.
                if (toBed && dist < 2f)
                {
                    LieDown();
                    if (Lying) { ai.StopMoving(); return true; }
                }
                if (dist < 0.6f)
                {
                    ai.StopMoving();
                    if (toBed) LieDown();
                    return true;
                }
                RoomWalk(ai, _roomAt, target);
                return true;
            }
            // The next door on the way, and the side of it they are on; no door means the caller
            // walks.
            VillagerHouses.Gate gate = VillagerHouses.NextGate(_roomAt, _roomFor, out int side);
            if (gate == null || gate.Door == null) return false;
            VillagerDoors.Route route = gate.Route;
            // Approach point 1.1 m before the door on their side, exit point 1.4 m past it on the
            // other, both at floor height.
            Vector3 near = gate.Centre + gate.Normal * side * 1.1f;
            Vector3 far = gate.Centre - gate.Normal * side * 1.4f;
            near.y = far.y = gate.Floor;
            float plane = Mathf.Abs(route.Distance(pos));
            float toNear = VillageRules.DistanceXZ(pos.x, pos.z, near.x, near.z);
            _humanoid.SetWalk(true);
            Vector3 across = Vector3.Cross(Vector3.up, gate.Normal);
            // Sideways offset from the door's centre line.
            float offCentre = Mathf.Abs(Vector3.Dot(new Vector3(pos.x - gate.Centre.x, 0f, pos.z - gate.Centre.z), across));
            // At the door within 0.6 m of the approach point, or close enough by MoveRules and not
            // too far off-centre for the door's width.
            bool atDoor = toNear <= 0.6f || (MoveRules.AtDoor(toNear, plane, offCentre) && offCentre <= Mathf.Max(0.35f, gate.Width * 0.5f - 0.35f));
            if (!atDoor && Mover != null)
            {
                // Counts detours from when this door became the goal.
                if (_squeezeGate != gate)
                {
                    _squeezeGate = gate;
                    _squeezeDetours = Mover.Detours;
                }
                // Detouring again and again close to the door: squeeze through to it.
                if (Mover.Detours - _squeezeDetours >= 4 && toNear < (_roomAt != 0 ? 3f : 2.5f))
                {
                    // After four more detours within 3 m inside or 2.5 m outside, they are put on
                    // the approach point.
                    VillagePlugin.Log.LogInfo(string.Format("[door] {0} was wedged {1:0.0} m from a door {2}; squeezed past to it.",
                        VillagerName, toNear, _roomAt != 0 ? "inside" : "outside"));
                    Placed("squeezed to a door");
                    PlaceAt(near + Vector3.up * 0.05f);
                    _squeezeDetours = Mover.Detours;
                    ai.StopMoving();
                    return true;
                }
            }
            else _squeezeGate = null;
            // Not at the door yet: walk to the approach point, through the room when indoors.
            if (!atDoor)
            {
                _doorWaitGate = null;
                _navNear = near;
                _navD = toNear;
                _navAt = Time.time;
                if (_roomAt == 0 || !RoomWalk(ai, _roomAt, near))
                {
                    if (Mover != null) Mover.Toward(ai, near);
                    else VillagerStroll.MoveToPoint(ai, near, 0.5f);
                }
                return true;
            }
            // Waits 1.5 s after opening or closing a door so the door can move.
            if (Time.time - _doorActionAt < 1.5f)
            {
                ai.StopMoving();
                return true;
            }
            // The wait is timed per door, and logged once at 8 s.
            if (_doorWaitGate != gate)
            {
                _doorWaitGate = gate;
                _doorWaitSince = Time.time;
                _doorWaitLogged = false;
            }
            if (!_doorWaitLogged && Time.time - _doorWaitSince > 8f)
            {
                _doorWaitLogged = true;
                VillagePlugin.Log.LogInfo(string.Format("[door] {0} has been at the door ({1:0.0}, {2:0.0}) for 8 s: open={3} state={4} leaf={5} me={6} plane={7:0.00} reservedByOther={8} occupied={9} rooms {10}->{11}.",
                    VillagerName, gate.Centre.x, gate.Centre.z, VillagerDoors.IsOpen(gate.Door), VillagerDoors.State(gate.Door), VillagerDoors.LeafSide(route),
                    side, route.Distance(pos), VillagerDoors.ReservedByOther(gate.Door, this), VillagerDoors.Occupied(route, this), _roomAt, _roomFor));
            }
            // A closed door: wait if another villager holds it and they are over 0.7 m from the
            // plane, until 4 s have passed; otherwise take it and open it away from them.
            if (!VillagerDoors.IsOpen(gate.Door))
            {
                _doorActionAt = Time.time;
                if (VillagerDoors.ReservedByOther(gate.Door, this) && plane > 0.7f && !WaitedTooLong())
                {
                    ai.StopMoving();
                    return true;
                }
                VillagerDoors.Reserve(gate.Door, this);
                VillagerDoors.Open(gate.Door, far - near);
                VillagePlugin.Debug(string.Format("[door] {0} opened a door (room {1} -> {2}).", VillagerName, _roomAt, side > 0 ? gate.Back : gate.Front));
                _openedDoor = gate.Door;
                _openedAt = Time.time;
                _doorSideBeforeOpen = side;
                _openedGate = gate;
                DoorOpens++;
                ai.StopMoving();
                return true;
            }
            // Open towards them: shut it so it opens the other way.
            if (VillagerDoors.LeafSide(route) == side && Mathf.Abs(route.Distance(pos)) > 0.8f &&
                !VillagerDoors.ReservedByOther(gate.Door, this) && !VillagerDoors.Occupied(route, this))
            {
                // An open door swung toward them, with the doorway free, is shut; FlipFor comes
                // first when they opened it themselves.
                _doorActionAt = Time.time;
                if (_openedDoor == gate.Door) VillagerDoors.FlipFor(gate.Door);
                VillagerDoors.Close(gate.Door);
                VillagePlugin.Debug("[door] " + VillagerName + " shut the door to open it the other way.");
                ai.StopMoving();
                return true;
            }
            // An open door held by someone else is waited on in the same way.
            if (VillagerDoors.ReservedByOther(gate.Door, this) && plane > 0.7f && !WaitedTooLong())
            {
                ai.StopMoving();
                return true;
            }
            // Crossing: 5 s to get through, aiming 1.8 m past the door; the room check is forced
            // for the next call.
            VillagerDoors.Reserve(gate.Door, this);
            ai.MoveTowards((far - pos).normalized, false);
            _crossSide = -side;
            _crossTo = gate.Centre - gate.Normal * side * 1.8f;
            _crossTo.y = gate.Floor;
            _crossGate = gate;
            _crossUntil = Time.time + 5f;
            _doorWaitGate = null;
            _roomCheckAt = 0f;
            return true;
        }

        /// <summary>Walk inside a room by the house's steps; squeeze on when caught on furniture.
        /// False when the room gives no step and they walk straight instead.</summary>
        private bool RoomWalk(BaseAI ai, int room, Vector3 target)
        {
            Vector3 pos = transform.position;
            // The next step inside the room is worked out every 0.4 s, or when the target moved
            // over 0.5 m.
            if (Time.time >= _roomStepAt || (target - _roomStepFor).sqrMagnitude > 0.25f)
            {
                _roomStepAt = Time.time + 0.4f;
                _roomStepFor = target;
                _roomStepOk = VillagerHouses.NextStep(room, pos, target, out _roomStep);
            }
            _humanoid.SetWalk(true);
            // No step from the house: walk straight and return false.
            if (!_roomStepOk)
            {
                if (Mover != null) Mover.Toward(ai, target);
                else ai.MoveTowards((target - pos).normalized, false);
                _humanoid.SetWalk(true);
                return false;
            }
            Vector3 step = _roomStep - pos;
            step.y = 0f;
            // Within 0.1 m of the step, stop.
            if (step.sqrMagnitude < 0.01f)
            {
                ai.StopMoving();
                return true;
            }
            // Moving 0.2 m, or 10 s since the last reading, restarts the progress clock.
            if ((pos - _roomWalkPos).sqrMagnitude > 0.04f || Time.time - _roomWalkAt > 10f)
            {
                _roomWalkPos = pos;
                _roomWalkAt = Time.time;
            }
            else if (Time.time - _roomWalkAt > 2.5f && step.magnitude < 1.6f && Time.time - _wokeAt > 5f)
            {
                // Held 2.5 s within 1.6 m of the step, and not in the first 5 s after waking, they
                // are put on the step.
                VillagePlugin.Debug(string.Format("[door] {0} was caught on something inside at ({1:0.0}, {2:0.0}); squeezed on to ({3:0.0}, {4:0.0}).",
                    VillagerName, pos.x, pos.z, _roomStep.x, _roomStep.z));
                Placed("squeezed past something inside a house");
                PlaceAt(new Vector3(_roomStep.x, Mathf.Max(_roomStep.y, pos.y) + 0.05f, _roomStep.z));
                _roomWalkAt = Time.time;
                _roomStepAt = 0f;
                return true;
            }
            ai.MoveTowards(step.normalized, false);
            return true;
        }

        /// <summary>True once they have waited over 4 s on a door someone else holds.</summary>
        private bool WaitedTooLong()
        {
            // Calls more than 1 s apart start a new wait, so waits only add up over calls every
            // tick; true after 4 s.
            if (Time.time - _resWaitLast > 1f) _resWaitSince = Time.time;
            _resWaitLast = Time.time;
            return Time.time - _resWaitSince > 4f;
        }

        /// <summary>A detailed account of movement state, for the logs.</summary>
        public string NavNote()
        {
            var rb = GetComponent<Rigidbody>();
            var anim = GetComponentInChildren<Animator>();
            bool hum = _humanoid != null;
            return string.Format("ground {0:0.00} y {1:0.00} rbvel {2:0.00} constr {3} stagger {4} attack {5} anim {6} speeds w{7:0.0}/r{8:0.0}/s{9:0.0} attached {10} kin {11} grav {12} onground {13} lying {14}; at ({15:0.0} {16:0.0} {17:0.0}) dir {18} rooms {19}->{20}; approach ({21:0.0} {22:0.0} {23:0.0}) {24:0.0} m, {25:0.0} s ago; branch {26}; mover {27}; {28}",
                ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(transform.position) : 0f,
                transform.position.y,
                rb != null ? rb.velocity.magnitude : -1f,
                rb != null ? rb.constraints.ToString() : "-",
                hum && _humanoid.IsStaggering(),
                hum && _humanoid.InAttack(),
                anim != null && anim.GetBool("attach_bed"),
                hum ? _humanoid.m_walkSpeed : 0f,
                hum ? _humanoid.m_runSpeed : 0f,
                hum ? _humanoid.m_speed : 0f,
                hum && _humanoid.IsAttached(),
                rb != null && rb.isKinematic,
                rb != null && rb.useGravity,
                hum && _humanoid.IsOnGround(),
                Lying,
                transform.position.x, transform.position.y, transform.position.z,
                hum ? _humanoid.GetMoveDir().ToString("F2") : "-",
                _roomAt, _roomFor,
                _navNear.x, _navNear.y, _navNear.z, _navD, Time.time - _navAt,
                Branch,
                Mover != null ? Mover.Mode : "-",
                Diag());
        }

        /// <summary>Close the door they opened once they are through it, or long gone from it.</summary>
        private void CloseDoorBehind()
        {
            if (_openedDoor == null) return;
            if (!VillagerDoors.IsOpen(_openedDoor)) { _openedDoor = null; return; }
            Vector3 pos = transform.position;
            Vector3 door = _openedDoor.transform.position;
            float dist = VillageRules.DistanceXZ(pos.x, pos.z, door.x, door.z);
            // Uses the route from when it was opened when it still matches, otherwise the door's
            // own route.
            VillagerDoors.Route route = _openedGate != null && _openedGate.Door == _openedDoor ? _openedGate.Route : VillagerDoors.RouteForDoor(_openedDoor);
            // Through means on the other side and over 1.6 m from the door; 25 s open with them
            // over 2.5 m away also counts.
            bool through = route != null && route.SideOf(pos) != _doorSideBeforeOpen && dist > 1.6f;
            if (!through && !(Time.time - _openedAt > 25f && dist > 2.5f)) return;
            // Left open while someone stands in the doorway or another villager holds it.
            if (route != null && (VillagerDoors.Occupied(route, this) || VillagerDoors.ReservedByOther(_openedDoor, this))) return;
            VillagerDoors.Close(_openedDoor);
            VillagePlugin.Debug("[door] " + VillagerName + " closed the door behind them.");
            _openedDoor = null;
        }

        // ---------------------------------------------------------------- family and age

        private string _famRaw;
        private double _bornAt;
        private double _dueAt;
        private string _talents = "";
        private int _greyShown = -1;

        /// <summary>
        /// Parses "born;due;talents" only when the string changed. Missing or unreadable numbers
        /// become 0, and every part from the third on is kept as talents: "a;b;c;d" gives talents
        /// "c;d".
        /// </summary>
        private void ReadFamily()
        {
            string raw = Zdo != null ? Zdo.GetString(KeyFamily, "") : "";
            if (raw == _famRaw) return;
            _famRaw = raw;
            string[] parts = raw.Split(';');
            var inv = CultureInfo.InvariantCulture;
            _bornAt = parts.Length > 0 && double.TryParse(parts[0], NumberStyles.Float, inv, out double born) ? born : 0d;
            _dueAt = parts.Length > 1 && double.TryParse(parts[1], NumberStyles.Float, inv, out double due) ? due : 0d;
            _talents = parts.Length > 2 ? string.Join(";", parts.Skip(2)) : "";
        }

        /// <summary>A child for their first 30 days.</summary>
        public bool IsChild { get { ReadFamily(); return _bornAt > 0d && VillageHome.Now < _bornAt + FamilyRules.GrowDays * VillageHome.DayLength; } }
        /// <summary>
        /// Any due time above 0 counts as pregnant.
        /// </summary>
        public bool Pregnant { get { ReadFamily(); return _dueAt > 0d; } }
        /// <summary>In the last day and a half before the birth.</summary>
        public bool PregnantRest { get { ReadFamily(); return _dueAt > 0d && VillageHome.Now >= _dueAt - FamilyRules.BedRestDays * VillageHome.DayLength; } }
        /// <summary>
        /// Resting before the birth, or downed with a bed to rest in.
        /// </summary>
        public bool BedRest => PregnantRest || (Downed && HasBed);
        public bool HasBed => Zdo != null && Zdo.GetVec3(KeyBed, Vector3.zero) != Vector3.zero;
        public string Talents { get { ReadFamily(); return _talents; } }
        public float ChildScale { get { ReadFamily(); return FamilyRules.Scale(_bornAt, VillageHome.Now, VillageHome.DayLength); } }
        public float Growth { get { ReadFamily(); return FamilyRules.Growth(_bornAt, VillageHome.Now, VillageHome.DayLength); } }

        public int Mood => Zdo != null ? Zdo.GetInt(KeyMood, 40) : 40;
        public bool Striking => Zdo != null && Zdo.GetBool(KeyStrike);

        public void RequestMood(int mood, bool strike)
        {
            // Nothing sent when both values are already stored.
            if (Zdo == null || (Zdo.GetInt(KeyMood, 40) == mood && Zdo.GetBool(KeyStrike) == strike)) return;
            if (_nview.IsOwner())
            {
                Zdo.Set(KeyMood, mood);
                Zdo.Set(KeyStrike, strike);
            }
            else _nview.InvokeRPC("TXCV_Mood", mood, strike);
        }

        public void RequestAge(double ageFrom, double deathAge)
        {
            var inv = CultureInfo.InvariantCulture;
            // "R" keeps the doubles exact, and the invariant culture keeps the dot as decimal
            // separator for ReadFamily-style parsing elsewhere.
            string age = ageFrom.ToString("R", inv) + ";" + deathAge.ToString("R", inv);
            if (Zdo == null || Zdo.GetString(KeyAge, "") == age) return;
            if (_nview.IsOwner()) Zdo.Set(KeyAge, age);
            else _nview.InvokeRPC("TXCV_Age", age);
        }

        public void RequestTeach(string teach)
        {
            // Null is stored as "".
            if (Zdo == null || Zdo.GetString(KeyTeach, "") == (teach ?? "")) return;
            if (_nview.IsOwner()) Zdo.Set(KeyTeach, teach ?? "");
            else _nview.InvokeRPC("TXCV_Teach", teach ?? "");
        }

        /// <summary>Age in days; -1 when unknown.</summary>
        public double AgeDays
        {
            get
            {
                string[] parts = (Zdo?.GetString(KeyAge, "") ?? "").Split(';');
                // Unknown without exactly two parts or a readable first part.
                if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double from)) return -1d;
                return AgeRules.Age(from, VillageHome.Now, VillageHome.DayLength);
            }
        }

        public bool Elder => AgeRules.IsElder(AgeDays);

        /// <summary>Hair turns grey, then white, with age.</summary>
        private void ApplyGrey()
        {
            // No age stored, no change. Stage 0 keeps the hair colour, 1 goes 75% of the way to
            // grey, and anything higher is white.
            if ((Zdo?.GetString(KeyAge, "") ?? "").Split(';').Length != 2) return;
            int grey = AgeRules.Grey(AgeDays, VillagerId);
            if (grey == _greyShown) return;
            _greyShown = grey;
            var vis = GetComponent<VisEquipment>();
            if (vis == null) return;
            int colour = Mathf.Clamp(Zdo.GetInt(KeyHairColor, 0), 0, VillagerGen.HairColors.Length - 1);
            float[] c = VillagerGen.HairColors[colour];
            Vector3 hair = new Vector3(c[0], c[1], c[2]);
            Vector3 greying = new Vector3(0.62f, 0.62f, 0.6f);
            Vector3 white = new Vector3(0.88f, 0.88f, 0.86f);
            vis.SetHairColor(grey == 0 ? hair : grey == 1 ? Vector3.Lerp(hair, greying, 0.75f) : white);
        }

        public void RequestFamily(VillagerRecord v)
        {
            var inv = CultureInfo.InvariantCulture;
            // Same format Setup writes and ReadFamily parses.
            string fam = v.BornAt.ToString("R", inv) + ";" + v.DueAt.ToString("R", inv) + ";" + v.Talents;
            if (Zdo == null || Zdo.GetString(KeyFamily, "") == fam) return;
            if (_nview.IsOwner()) Zdo.Set(KeyFamily, fam);
            else _nview.InvokeRPC("TXCV_Family", fam);
        }

        /// <summary>
        /// Slept within 0.6 of a day, a wider window than AsleepTonight's 0.35.
        /// </summary>
        public bool SleptLastNight => Zdo != null && VillageHome.Now - Zdo.GetLong(KeySlept, 0L) < VillageHome.DayLength * 0.6;

        private void ApplyScale()
        {
            float scale = ChildScale;
            // Uniform scale from growth, written only when it differs by over 0.005.
            if (Mathf.Abs(transform.localScale.x - scale) > 0.005f) transform.localScale = new Vector3(scale, scale, scale);
        }

        public void RequestHome(Vector3 home)
        {
            if (_nview.IsOwner()) Zdo.Set(KeyHome, home);
            else _nview.InvokeRPC("TXCV_Home", home);
        }

        // ---------------------------------------------------------------- skills and comfort

        private Dictionary<string, SkillRules.Skill> _skills;
        private string _skillsRaw;
        private bool _skillsDirty;
        private bool _skillsUp;
        private float _skillsSentAt;
        private float _comfortAt;
        private float _doingAt;

        public Dictionary<string, SkillRules.Skill> Skills
        {
            get
            {
                // Decoded lazily and again whenever the ZDO string changes, so other machines see
                // the owner's skills.
                string raw = Zdo?.GetString(KeySkills, "") ?? "";
                if (_skills == null || raw != _skillsRaw)
                {
                    _skills = SkillRules.Decode(raw);
                    _skillsRaw = raw;
                }
                return _skills;
            }
        }

        public float SkillLevel(string skill)
        {
            return SkillRules.Level(Skills, skill);
        }

        /// <summary>Practice a skill, scaled by talent and teaching. Only the owner does this; the village
        /// record hears of it later (see SyncSkills).</summary>
        public void RaiseSkill(string skill, float amount)
        {
            // Only the owner raises skills; talent and teaching scale the amount before it is
            // added, and the encoded result is written back at once.
            if (Zdo == null || _nview == null || !_nview.IsOwner() || string.IsNullOrEmpty(skill)) return;
            var skills = Skills;
            amount *= FamilyRules.TalentFor(Talents, skill);
            amount *= AgeRules.Learn(Zdo.GetString(KeyTeach, ""), skill, SkillRules.Level(skills, skill));
            bool up = SkillRules.Raise(skills, skill, amount);
            _skillsRaw = SkillRules.Encode(skills);
            Zdo.Set(KeySkills, _skillsRaw);
            _skillsDirty = true;
            _skillsUp |= up;
            if (up)
            {
                int level = Mathf.FloorToInt(SkillRules.Level(skills, skill));
                VillagePlugin.Log.LogInfo(string.Format("[skill] {0}: {1} {2}.", VillagerName, SkillName(skill), level));
                // A notice goes out at every 25 levels, such as 25, 50 and 75; every level-up is
                // logged.
                if (level % 25 == 0)
                    VillageNet.NoticeSmall(string.Format("{0}'s {1} is now {2}.", VillagerName, SkillName(skill), level), transform.position);
            }
        }

        public static string SkillName(string skill)
        {
            // Display names for three skill ids; others are shown as they are.
            if (skill == "WoodCutting") return "Woodcutting";
            if (skill == "ElementalMagic") return "Elemental magic";
            if (skill == "BloodMagic") return "Blood magic";
            return skill;
        }

        /// <summary>Send changed skills to the village record: after 30 s when a level went up, otherwise after 5 minutes.</summary>
        private void SyncSkills()
        {
            // Sends after 30 s when a level went up since the last send, otherwise after 300 s.
            if (!_skillsDirty || Time.time - _skillsSentAt < (_skillsUp ? 30f : 300f)) return;
            FlushSkills();
        }

        /// <summary>
        /// Sends the encoded skills now if anything changed, and resets the timers.
        /// </summary>
        public void FlushSkills()
        {
            if (!_skillsDirty) return;
            _skillsDirty = false;
            _skillsUp = false;
            _skillsSentAt = Time.time;
            VillagerRemote.Send(VillageId, VillagerId, "skills", _skillsRaw ?? "", transform.position);
        }

        /// <summary>At bed time, once a minute near their bed, measure the comfort and decorations there.</summary>
        private void MeasureComfort()
        {
            // Once a minute at bed time, and only within 4 m of the bed.
            if (Time.time < _comfortAt || !VillageHome.BedTime) return;
            _comfortAt = Time.time + 60f;
            Vector3 bed = Zdo.GetVec3(KeyBed, Vector3.zero);
            if (bed == Vector3.zero || Vector3.Distance(transform.position, bed) > 4f) return;
            int comfort;
            // Valheim's own comfort rule for a bed spot; a throw skips this minute.
            try { comfort = SE_Rested.CalculateComfortLevel(true, bed); }
            catch { return; }
            int decor = VillageDecor.Around(bed);
            // Sent only on change; the decor default of -1 makes the first reading always go out.
            if (comfort == Zdo.GetInt(KeyComfort, 0) && decor == Zdo.GetInt(KeyDecor, -1)) return;
            Zdo.Set(KeyComfort, comfort);
            Zdo.Set(KeyDecor, decor);
            VillagerRemote.Send(VillageId, VillagerId, "comfort",
                comfort.ToString(CultureInfo.InvariantCulture) + "," + decor.ToString(CultureInfo.InvariantCulture), transform.position);
            VillagePlugin.Debug(string.Format("[comfort] {0}: home comfort {1}, decorations {2}.", VillagerName, comfort, decor));
        }

        public int Comfort => Zdo?.GetInt(KeyComfort, 0) ?? 0;
        public string DoingNow => Zdo?.GetString(KeyDoing, "") ?? "";

        /// <summary>Share a line on what they are doing, for the hover and the panels.</summary>
        private void SyncDoing()
        {
            // Every 2 s, the first matching line wins: strike, downed, bed rest, asleep, child,
            // gear, alarm, meal, tidying, following, the job's own status, else nothing to do.
            if (Time.time - _doingAt < 2f || Zdo == null) return;
            _doingAt = Time.time;
            string doing =
                Striking && !Lying && !Downed && (Meal == null || !Meal.Active) ? string.Format("Not working. Too unhappy (mood {0})", Mood)
                : Downed ? (!HasBed ? "Down, recovering where they fell (no bed)" : Lying ? "Down, recovering in bed" : "Down. Going to bed to recover")
                : PregnantRest ? (Lying ? "Resting in bed. The baby is due soon" : "Going to bed. The baby is due soon")
                : Lying ? "Asleep in bed"
                : IsChild && (Job == null || !Job.Active) ? (Growth < FamilyRules.HelpsFrom ? "Playing near home" : "Helping to tidy")
                : Outfit != null && Outfit.Active ? Outfit.Status
                : Mustering ? (Threat != null ? "Keeping away from a monster (alarm bell)" : "At the banner. The alarm bell rings")
                : Meal != null && Meal.Showing ? Meal.Status
                : Spare != null && Spare.Active ? "Tidying (nothing to do as " + Roles.Name(Role).ToLowerInvariant() + " now)"
                : Following ? (Helper != null && Helper.Status.Length > 0 ? Helper.Status : "Out with " + (Leader != null ? Leader.GetPlayerName() : "a player"))
                : Job != null && Job.Status.Length > 0 ? Job.Status
                : "Nothing to do";
            // Only the first letter is raised, and the ZDO is written only on change.
            if (doing.Length > 0) doing = char.ToUpperInvariant(doing[0]) + doing.Substring(1);
            if (doing != Zdo.GetString(KeyDoing, "")) Zdo.Set(KeyDoing, doing);
        }

        // ---------------------------------------------------------------- setup and interaction

        /// <summary>Write a villager record onto a new body.</summary>
        public void Setup(VillagerRecord v, string villageId, Vector3 home)
        {
            // Writes the record onto the ZDO of a new body, then the humanoid's name, looks and
            // full health, and applies the look.
            if (Zdo == null) return;
            Zdo.Set(KeyVillager, v.Id);
            Zdo.Set(KeyVillage, villageId);
            Zdo.Set(KeyName, v.Name);
            // Joined with ", ", which HasTrait trims when it reads them back.
            Zdo.Set(KeyTraits, string.Join(", ", v.Traits));
            Zdo.Set(KeyFemale, v.Female);
            Zdo.Set(KeyHair, v.HairIndex);
            Zdo.Set(KeyBeard, v.BeardIndex);
            Zdo.Set(KeySkin, v.SkinTone);
            Zdo.Set(KeyHairColor, v.HairColorIndex);
            Zdo.Set(KeyHome, home);
            Zdo.Set(KeyMaxHealth, (float)v.MaxHealth);
            // Meal state is carried over under fixed key names.
            Zdo.Set("txcv_meal", (long)v.LastMeal);
            Zdo.Set("txcv_mealv", v.MealValue);
            Zdo.Set("txcv_mealhp", v.MealHealth);
            Zdo.Set("txcv_mealst", v.MealStamina);
            Zdo.Set("txcv_mealei", v.MealEitr);
            // An empty pack in the record becomes a saved empty inventory.
            SetPackData(v.Pack);
            Zdo.Set(KeyPackReady, true);
            Zdo.Set(KeySkills, v.Skills ?? "");
            Zdo.Set("txcv_lumber", v.Lumber ?? "");
            var inv = CultureInfo.InvariantCulture;
            Zdo.Set(KeyFamily, v.BornAt.ToString("R", inv) + ";" + v.DueAt.ToString("R", inv) + ";" + v.Talents);
            Zdo.Set(KeyComfort, v.Comfort);
            if (_humanoid != null)
            {
                _humanoid.m_name = v.Name;
                HairItem(_humanoid) = v.HairIndex > 0 ? "Hair" + v.HairIndex : "";
                BeardItem(_humanoid) = v.BeardIndex > 0 ? "Beard" + v.BeardIndex : "";
                _humanoid.SetMaxHealth((float)v.MaxHealth);
                _humanoid.SetHealth((float)v.MaxHealth);
            }
            // Runs only where KeyLookDone is still unset.
            ApplyLook();
        }

        public string GetHoverText()
        {
            if (Zdo == null) return "";
            // Health rounds up, so 0.2 shows as 1.
            string health = _humanoid != null ? Mathf.CeilToInt(_humanoid.GetHealth()) + "/" + Mathf.CeilToInt(_humanoid.GetMaxHealth()) : "";
            // Gear tier from the pack's stats, cached for a second.
            float gear = _pack != null && _pack.GetInventory() != null ? StatsNow().Tier : 0f;
            int mood = Mood;
            // Below 20 red, below 40 orange, 60 and up green, otherwise neutral: 50 shows neutral.
            string colour = mood < 20 ? "#ff6050" : mood < 40 ? "#ffa040" : mood >= 60 ? "#9fdf7f" : "#e8dcc0";
            string moodText = string.Format(" · Mood <color={0}>{1} ({2}{3})</color>", colour, mood, MoodRules.Word(mood), Striking ? ", not working" : "");
            string doing = ChatterRules.Clean(Zdo.GetString(KeyDoing, ""));
            // Cut to 57 characters plus "...", so at most 60.
            if (doing.Length > 60) doing = doing.Substring(0, 57) + "...";
            string doingLine = doing.Length > 0
                ? "\n<color=" + (ProblemRules.IsProblem(doing) || Downed ? "#ffa040" : "#c8bca0") + ">" + doing + "</color>"
                : "";
            // Localize turns the $KEY_ tokens into the player's key names.
            return Localization.instance.Localize("<b>" + VillagerName + "</b>\nHealth " + health + " · Gear " + Gui.Kit.F(gear, "0.0") + moodText +
                "\n" + RoleLabel + FamilyNote + doingLine +
                "\n[<color=yellow><b>$KEY_Use</b></color>] Pack   [<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Village book");
        }

        public string GetHoverName()
        {
            return VillagerName;
        }

        private string FamilyNote
        {
            get
            {
                ReadFamily();
                double now = VillageHome.Now;
                double day = VillageHome.DayLength;
                // Pregnancy comes first; days left never show below 0.
                if (_dueAt > 0d)
                    return string.Format(" · <color=#e8a33d>pregnant</color> (due in {0:0.0} days)", Mathf.Max(0f, (float)((_dueAt - now) / day)));
                if (IsChild)
                    return string.Format(" · grows up in {0:0.0} days", Mathf.Max(0f, (float)((_bornAt + FamilyRules.GrowDays * day - now) / day)));
                return "";
            }
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        private VillagerPack.Stats _stats;
        private float _statsAt = -10f;

        private VillagerPack.Stats StatsNow()
        {
            // Pack stats are worked out at most once a second.
            if (_statsAt > Time.time - 1f && _stats != null) return _stats;
            _statsAt = Time.time;
            _stats = VillagerPack.StatsOf(VillagerPack.Save(_pack.GetInventory()));
            return _stats;
        }

        /// <summary>Use opens their pack; alt-use greets and opens the village book on them.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing.
            if (hold) return false;
            // Use opens the pack, named after the villager.
            if (!alt && _pack != null)
            {
                _pack.m_name = VillagerName + "'s pack";
                return _pack.Interact(user, false, false);
            }
            // Alt-use greets with a chat bubble 2.1 m up and turns them toward the user.
            if (Chat.instance != null)
            {
                string greeting = Greetings[UnityEngine.Random.Range(0, Greetings.Length)];
                Chat.instance.SetNpcText(gameObject, Vector3.up * 2.1f, 20f, 5f, "", greeting, false);
            }
            if (user != null) _humanoid?.SetLookDir(user.transform.position - transform.position, 0.5f);
            // Only the local player gets the book; if its page does not open, the villager panel
            // does.
            if (user == Player.m_localPlayer && !Gui.Pages.Open(VillageBanner.ById(VillageId), "village", VillagerId))
                VillagerPanel.Open(this);
            return true;
        }

        /// <summary>
        /// Items cannot be used on a villager.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
