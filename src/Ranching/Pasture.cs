using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Gui;

namespace MELVINEX.Village.Ranching
{
    /// <summary>
    /// A closed fence behind a gate, used as pasture. The gate carries in its ZDO the kind of
    /// animal, the keepers, the food order and the gateway's measured shape.
    /// </summary>
    internal class Pasture : MonoBehaviour
    {
        public const string KeyKind = "txcv_pkind";
        public const string KeyKeepers = "txcv_pkeepers";
        public const string KeyGateCentre = "txcv_gcentre";
        public const string KeyGateNormal = "txcv_gnormal";
        public const string KeyGateWidth = "txcv_gwidth";
        public const string KeyNoRooms = "txcv_pnorooms";
        public const string KeyFetch = "txcv_pfetch";
        public const string KeyGot = "txcv_pgot";

        private const string RpcKind = "TXCV_PastureKind";
        private const string RpcKeeper = "TXCV_PastureKeeper";
        private const string RpcGot = "TXCV_PastureGot";
        private const string RpcFetch = "TXCV_PastureFetch";
        private const string RpcNoRoom = "TXCV_PastureNoRoom";

        // ====================================================================================
        // The shape last found - kept for 15 seconds so it is not measured on every call
        // ====================================================================================

        private ZNetView _nview;

        private Shape _shape;

        /// <summary>The last shape worked out, less than 15 seconds old. Otherwise a new one.</summary>
        public Shape Current
        {
            get
            {
                // The shape is measured again once it is more than 15 seconds old, or after
                // Forget, RequestRoom or a room change has set it to null; between those, changes
                // to the fence are not seen.
                if (_shape == null || Time.time - _shape.At > 15f) _shape = Scan();
                return _shape;
            }
        }

        /// <summary>throw the saved shape away - the next one is worked out fresh</summary>
        public void Forget() { _shape = null; }

        /// <summary>the shape that was found - whether it closed or not</summary>
        public Shape Seen { get { return _shape ?? Current; } }

        public const string KeyOff = "txcv_poff";
        private const string RpcOff = "TXCV_PastureOff";

        private Shape Scan()
        {
            Vector3 centre; Vector3 n; float width;
            Shape s = new Shape { At = Time.time };
            if (!Gateway(out centre, out n, out width)) { s.Problem = "close the gate once so its shape can be measured"; return s; }
            if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");

            // The grid is a square of 2 * Reach / CellSize cells a side: 24 m and 0.5 m give 96 by
            // 96, so 9216 cells centred on the gateway.
            int w = Mathf.CeilToInt(2f * Reach / CellSize), h = w;
            Vector3 origin = new Vector3(centre.x - Reach, 0, centre.z - Reach);
            bool[] blocked = new bool[w * h];
            Vector3 side = Vector3.Cross(Vector3.up, n);
            float y = centre.y;
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++)
            {
                Vector3 p = new Vector3(origin.x + (i + 0.5f) * CellSize, 0, origin.z + (j + 0.5f) * CellSize);
                Vector3 r = p - centre; r.y = 0;
                // The cells across the gateway itself are blocked, the gate's width plus 0.1 m
                // either way and 0.3 m deep, so the fill cannot leak out through the opening and
                // the gate counts as fence whether it is open or shut.
                if (Mathf.Abs(Vector3.Dot(r, side)) <= width * 0.5f + 0.1f && Mathf.Abs(Vector3.Dot(r, n)) <= 0.3f) { blocked[j * w + i] = true; continue; }
                float g = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : y;
                // Ground more than 0.3 m under the water level counts as fence, so a pen may be
                // closed by water.
                if (ZoneSystem.instance != null && g < ZoneSystem.instance.m_waterLevel - 0.3f) { blocked[j * w + i] = true; continue; }
                // The box sits 0.85 m above the ground and reaches from 0.4 m to 1.3 m, so low
                // ground clutter is passed over and only something standing about chest high
                // blocks a cell.
                blocked[j * w + i] = Physics.CheckBox(new Vector3(p.x, g + 0.85f, p.z), new Vector3(0.24f, 0.45f, 0.24f), Quaternion.identity, _mask, QueryTriggerInteraction.Ignore);
            }

            List<int> best = null; int bestSign = 0;
            // The gateway does not say which side is inside, so both sides are filled from a point
            // 0.9 m off the gateway. A side whose fill fails is dropped, and of two closed sides
            // the smaller is taken as the pen.
            foreach (int sign in new[] { 1, -1 })
            {
                Vector3 inside = centre + n * sign * 0.9f;
                int ox = Mathf.FloorToInt((inside.x - origin.x) / CellSize), oy = Mathf.FloorToInt((inside.z - origin.z) / CellSize);
                // A null result from Fill means that side did not close within the grid or the
                // 20000-cell limit.
                List<int> f = PastureRules.Fill(w, h, (x, q) => blocked[q * w + x], ox, oy, 20000);
                if (f == null) continue;
                if (best == null || f.Count < best.Count) { best = f; bestSign = sign; }
            }
            // This runs after the first fill so a removed room is blocked only where it lies
            // inside the pasture; the fill is then done again from nothing, because blocking cells
            // can split the pen.
            RefillWithoutRemovedRooms(centre, n, origin, w, h, blocked, ref best, ref bestSign);

            s.Centre = centre; s.Origin = origin; s.W = w; s.H = h;
            if (best == null) { s.Problem = "there is a gap in its fence (or it reaches more than 24 m from its gate)"; return s; }
            // The normal is turned to point into the pasture, so Inside and Outside below land on
            // the right sides of the gate.
            s.Closed = true; s.Normal = n * bestSign; s.Cells = new bool[w * h];
            Vector3 sum = Vector3.zero;
            foreach (int c in best)
            {
                s.Cells[c] = true;
                Vector3 q = s.CellCentre(c); sum += q;
                // The room lookup uses the gate's height, not the ground's, since CellCentre
                // leaves y at zero.
                q.y = centre.y;
                int room = VillagerHouses.Locate(q);
                // Only the first cell found in each room is kept, as one point to reach that room
                // by.
                if (room != 0 && !s.Rooms.ContainsKey(room)) s.Rooms[room] = q;
            }
            // Each cell is 0.25 m², so a fill of 400 cells gives an area of 100 m².
            s.Area = best.Count * CellSize * CellSize;
            // Middle is the average of the cell centres, set onto the ground; in a pen shaped like
            // an L or a ring it can fall outside the pen.
            s.Middle = sum / best.Count; s.Middle.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(s.Middle) : centre.y;
            // Inside is 1.4 m into the pen and Outside 1.6 m out, both at the gate's height.
            s.Inside = centre + s.Normal * 1.4f; s.Outside = centre - s.Normal * 1.6f;
            s.Inside.y = s.Outside.y = centre.y;
            return s;
        }

        public const float Reach = 24f;
        public const float CellSize = 0.5f;
        private static int _mask;

        /// <summary>
        /// A room marked as removed is no part of the pasture: the cells of the fill that lie in it
        /// are blocked, and the fence is filled again.
        /// </summary>
        private void RefillWithoutRemovedRooms(Vector3 centre, Vector3 n, Vector3 origin, int w, int h, bool[] blocked, ref List<int> best, ref int bestSign)
        {
            // Points that are in no room (id 0) are dropped, so they remove nothing.
            HashSet<int> rooms = new HashSet<int>(RemovedRooms.Select(p => VillagerHouses.Locate(new Vector3(p.x, centre.y, p.z))).Where(r => r != 0));
            // With no closed fill or no removed rooms the first result stands as it is.
            if (best == null || rooms.Count == 0) return;
            bool removed = false;
            foreach (int c in best)
            {
                Vector3 q = new Vector3(origin.x + (c % w + 0.5f) * CellSize, centre.y,
                    origin.z + (c / w + 0.5f) * CellSize);
                if (!rooms.Contains(VillagerHouses.Locate(q))) continue;
                blocked[c] = true;
                removed = true;
            }
            if (!removed) return;
            // If every side now fails, best stays null and the pasture reads as not closed.
            best = null; bestSign = 0;
            foreach (int sign in new[] { 1, -1 })
            {
                Vector3 inside = centre + n * sign * 0.9f;
                int ox = Mathf.FloorToInt((inside.x - origin.x) / CellSize),
                    oy = Mathf.FloorToInt((inside.z - origin.z) / CellSize);
                List<int> f = PastureRules.Fill(w, h, (x, y) => blocked[y * w + x], ox, oy, 20000);
                if (f != null && (best == null || f.Count < best.Count)) { best = f; bestSign = sign; }
            }
        }

        /// <summary>The rooms marked as removed from this pasture, as points on the ground.</summary>
        public List<Vector3> RemovedRooms
        {
            get
            {
                // Entries are "x,z" pairs split by ';'. An entry whose first number does not
                // parse, or that has no comma or more than one, is skipped.
                return (Zdo?.GetString(KeyNoRooms, "") ?? "").Split(';')
                    .Select(e => e.Split(','))
                    .Where(a => { float b; return a.Length == 2 && float.TryParse(a[0], NumberStyles.Float, CultureInfo.InvariantCulture, out b); })
                    .Select(a => new Vector3(float.Parse(a[0], CultureInfo.InvariantCulture), 0f, float.Parse(a[1], CultureInfo.InvariantCulture)))
                    .ToList();
            }
        }

        public void RequestRoom(Vector3 at, bool removed)
        {
            if (!IsValid) return;
            // Points are written with one decimal in the invariant culture; the owner removes an
            // entry only on an exact text match, so the same spot must round to the same text both
            // times.
            _nview.InvokeRPC(RpcNoRoom, string.Format(CultureInfo.InvariantCulture, "{0:0.0},{1:0.0}", at.x, at.z), removed);
            // Only this client's cached shape is cleared here; the owner clears its own when the
            // RPC arrives.
            _shape = null;
        }

        public int FetchAsked { get { return Zdo?.GetInt(KeyFetch, 0) ?? 0; } }

        public void RequestFetch(int delta) { if (IsValid) _nview.InvokeRPC(RpcFetch, delta); }

        public static int Today { get { return (int)(VillageHome.Now / VillageHome.DayLength); } }

        /// <summary>
        /// Only the last 3 days, counted from Today, are read back.
        /// </summary>
        public Dictionary<string, int> CollectedLately { get { return PastureRules.Collected(Zdo?.GetString(KeyGot, "") ?? "", Today, 3); } }

        /// <summary>
        /// A count of zero or below is never sent.
        /// </summary>
        public void ReportCollected(string prefab, int n) { if (IsValid && n > 0) _nview.InvokeRPC(RpcGot, prefab, n); }

        /// <summary>The tamed animals of the right kind inside.</summary>
        public List<Character> Herd(Shape s, Animals.Kind k)
        {
            if (k == null || s == null || !s.Closed) return new List<Character>();
            return Character.GetAllCharacters()
                .Where(c => c != null && !c.IsDead() && c.IsTamed() && k.Counts(Utils.GetPrefabName(c.gameObject)) && s.Contains(c.transform.position))
                .ToList();
        }

        public List<Character> Wild(Shape s, Animals.Kind k)
        {
            if (k == null || s == null || !s.Closed) return new List<Character>();
            return Character.GetAllCharacters()
                .Where(c => c != null && !c.IsDead() && !c.IsTamed() && c.GetComponent<Tameable>() != null
                    && Utils.GetPrefabName(c.gameObject) == k.Key && s.Contains(c.transform.position) && !AnimalLead.IsLed(c))
                .ToList();
        }

        public List<ItemDrop> Loose(Shape s)
        {
            if (s == null || !s.Closed) return new List<ItemDrop>();
            // Items with a parent are left out, so only loose drops lying free in the world are
            // counted.
            return SceneCache.All<ItemDrop>(1f).Where(d => d != null && d.transform.parent == null && s.Contains(d.transform.position)).ToList();
        }

        /// <summary>The pasture that would take herding work - the one whose gate you are standing at.</summary>
        public static Pasture Nearest(Vector3 p, float max = 6f)
        {
            // Of the pastures within max metres of p, the closest is returned, or null if there is
            // none.
            return All.Where(x => x != null && x.IsValid).OrderBy(x => Vector3.Distance(x.transform.position, p)).FirstOrDefault(x => Vector3.Distance(x.transform.position, p) <= max);
        }

        /// <summary>the pastures in use within a village's reach</summary>
        public static List<Pasture> In(VillageBanner v)
        {
            if (v == null) return new List<Pasture>();
            // The distance is measured on the ground plane, so height does not count against the
            // village's radius.
            return All.Where(x => x != null && x.IsValid && !x.Off && Core.VillageRules.DistanceXZ(x.Position.x, x.Position.z, v.Position.x, v.Position.z) <= v.Radius).ToList();
        }

        /// <summary>
        /// the shape of one fence. The map is coarse on purpose - 0.5 m is all the accuracy a pen needs.
        /// </summary>
        public class Shape
        {
            public bool Closed;
            public float Area;
            public Vector3 Origin;
            public int W, H;
            public bool[] Cells;
            public Vector3 Centre, Normal, Inside, Outside, Middle;
            public float At;

            public bool Contains(Vector3 p)
            {
                if (!Closed) return false;
                int i = Mathf.FloorToInt((p.x - Origin.x) / CellSize), j = Mathf.FloorToInt((p.z - Origin.z) / CellSize);
                // A point off the grid or in a cell that was not filled is outside; an open shape
                // contains nothing.
                return i >= 0 && j >= 0 && i < W && j < H && Cells[j * W + i];
            }

            public Vector3 CellCentre(int i) { return new Vector3(Origin.x + (i % W + 0.5f) * CellSize, 0, Origin.z + (i / W + 0.5f) * CellSize); }
            public string Problem = "";
            /// <summary>room id -> a point of the pasture inside that room</summary>
            public Dictionary<int, Vector3> Rooms = new Dictionary<int, Vector3>();
        }

        public string KindKey { get { return Zdo?.GetString(KeyKind, "") ?? ""; } }

        /// <summary>
        /// A pasture that is off has no kind, though the kind key stays stored so it comes back
        /// unchanged when turned on again.
        /// </summary>
        public Animals.Kind Kind { get { return Off ? null : Animals.Of(KindKey); } }

        /// <summary>a gate that was a pasture and is not any more - the fence is untouched, only the job has stopped</summary>
        public bool Off { get { return Zdo != null && Zdo.GetBool(KeyOff); } }

        public void RequestOff(bool off) { if (IsValid) _nview.InvokeRPC(RpcOff, off); }

        /// <summary>
        /// An empty string or doubled commas give no empty keeper ids.
        /// </summary>
        public List<string> Keepers { get { return (Zdo?.GetString(KeyKeepers, "") ?? "").Split(',').Where(x => x.Length > 0).ToList(); } }

        public void RequestKind(string key) { if (IsValid) _nview.InvokeRPC(RpcKind, key ?? ""); }
        public void RequestKeeper(string id, bool on) { if (IsValid) _nview.InvokeRPC(RpcKeeper, id ?? "", on); }

        public const string KeyFoods = "txcv_pfoods";
        private const string RpcFoods = "TXCV_PastureFoods";
        private string _pendingFoods; private float _pendingAt;

        /// <summary>
        /// Every food the animal eats, in the order it should be tried, and whether each one is switched on.
        ///
        /// While the owner's answer takes a moment, the order just chosen is shown as it was chosen
        /// rather than as it will be, so there is no window where the buttons jump back.
        /// </summary>
        public List<KeyValuePair<string, bool>> FoodOrder(Animals.Kind k)
        {
            List<KeyValuePair<string, bool>> r = new List<KeyValuePair<string, bool>>();
            if (k == null) return r;
            // what was chosen first, in that order, switched off or on
            foreach (string part in FoodsRaw.Split(','))
            {
                string f = part.TrimStart('-');
                // Names with a leading '-' are switched off. Foods the kind no longer eats, and
                // repeats, are dropped, so an old list cannot put back a food that is gone.
                if (f.Length == 0 || !k.Foods.Contains(f) || r.Any(x => x.Key == f)) continue;
                r.Add(new KeyValuePair<string, bool>(f, !part.StartsWith("-")));
            }
            // then anything the animal eats that was never put in the list, switched on at the end
            foreach (string f in k.Foods) if (!r.Any(x => x.Key == f)) r.Add(new KeyValuePair<string, bool>(f, true));
            return r;
        }

        public List<string> FoodsToGive(Animals.Kind k) { return FoodOrder(k).Where(x => x.Value).Select(x => x.Key).ToList(); }

        public void RequestFoods(List<KeyValuePair<string, bool>> order)
        {
            if (!IsValid) return;
            // The form must stay the one FoodOrder reads: a comma list with '-' in front of foods
            // switched off.
            string s = string.Join(",", order.Select(x => (x.Value ? "" : "-") + x.Key).ToArray());
            _pendingFoods = s; _pendingAt = Time.time;
            _nview.InvokeRPC(RpcFoods, s);
        }

        private string FoodsRaw
        {
            get
            {
                string z = Zdo?.GetString(KeyFoods, "") ?? "";
                if (_pendingFoods == null) return z;
                // The pending order is dropped once the owner's value matches it, or after 5
                // seconds, so a request that never lands cannot hide the stored order for good.
                if (z == _pendingFoods || Time.time - _pendingAt > 5f) { _pendingFoods = null; return z; }
                return _pendingFoods;
            }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            Door = GetComponent<Door>();
            // A gate with no network object is not added to All, and no RPCs are registered for
            // it.
            if (_nview == null || _nview.GetZDO() == null) return;
            All.Add(this);
            // Every handler writes only on the owner, so all changes go through the ZDO owner and
            // other clients only send requests.
            _nview.Register<string>(RpcFoods, (s, order) => { if (_nview.IsOwner()) Zdo.Set(KeyFoods, order ?? ""); });
            _nview.Register<bool>(RpcOff, (s, off) => { if (_nview.IsOwner()) Zdo.Set(KeyOff, off); });
            _nview.Register<string>(RpcKind, (s, key) => { if (_nview.IsOwner()) Zdo.Set(KeyKind, key); });
            _nview.Register<string, bool>(RpcNoRoom, (s, at, removed) =>
            {
                if (!_nview.IsOwner()) return;
                // An existing entry for the same point is always taken out first, so adding a
                // point twice keeps it once and removing takes away every copy.
                List<string> list = (Zdo.GetString(KeyNoRooms, "") ?? "").Split(';').Where(e => e.Length > 0 && e != at).ToList();
                if (removed) list.Add(at);
                Zdo.Set(KeyNoRooms, string.Join(";", list.ToArray()));
                _shape = null;
            });
            // The fetch count is kept between 0 and 10 whatever delta is sent.
            _nview.Register<int>(RpcFetch, (s, d) => { if (_nview.IsOwner()) Zdo.Set(KeyFetch, Mathf.Clamp(Zdo.GetInt(KeyFetch, 0) + d, 0, 10)); });
            _nview.Register<string, int>(RpcGot, (s, item, n) => { if (_nview.IsOwner()) Zdo.Set(KeyGot, PastureRules.AddCollected(Zdo.GetString(KeyGot, ""), Today, item, n, 3)); });
            _nview.Register<string, bool>(RpcKeeper, (s, id, on) =>
            {
                if (!_nview.IsOwner() || id.Length == 0) return;
                // The id is taken out before it is added, so turning on a keeper already listed
                // does not list it twice.
                List<string> list = Keepers; list.Remove(id); if (on) list.Add(id);
                Zdo.Set(KeyKeepers, string.Join(",", list.ToArray()));
            });
        }
        private void OnDestroy() { All.Remove(this); }

        /// <summary>every gate that carries a pasture</summary>
        public static readonly List<Pasture> All = new List<Pasture>();

        // ====================================================================================
        // Where the gate is
        // ====================================================================================

        /// <summary>
        /// The gateway of this fence - the opening a villager walks through. It is measured from the
        /// gate's colliders while the gate is shut, and written to the gate so it is not measured again.
        /// </summary>
        public bool Gateway(out Vector3 centre, out Vector3 normal, out float width)
        {
            centre = Vector3.zero; normal = Vector3.forward; width = 2f;
            ZDO z = Zdo;
            if (z == null) return false;
            // A stored width above zero marks a gateway already measured; from then on the gate is
            // never measured again, even if it is moved.
            if (z.GetFloat(KeyGateWidth, 0f) > 0f)
            {
                centre = z.GetVec3(KeyGateCentre, transform.position);
                normal = z.GetVec3(KeyGateNormal, Vector3.forward);
                width = z.GetFloat(KeyGateWidth, 2f);
                return true;
            }
            // An open gate swings its colliders out of line, so it is measured only while shut.
            if (VillagerDoors.IsOpen(Door)) return false;

            Bounds b = new Bounds(transform.position, Vector3.zero); bool any = false;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger) continue;
                if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
            }
            if (!any) return false;
            // as laid: the gateway is across the gate's own depth, which is the short way the gate spans
            Vector3 fwd = transform.forward; fwd.y = 0; fwd.Normalize();
            Vector3 right = transform.right; right.y = 0; right.Normalize();
            // These are the half extents of the box measured along the gate's forward and right on
            // the ground. A shut gate is thin, so the shorter of the two is the way through.
            float depth = Mathf.Abs(b.extents.x * fwd.x) + Mathf.Abs(b.extents.z * fwd.z);
            float across = Mathf.Abs(b.extents.x * right.x) + Mathf.Abs(b.extents.z * right.z);
            normal = depth <= across ? fwd : right;
            // With half extents of 0.1 m and 1.5 m, the width is 3 m and the normal lies along the
            // 0.1 m axis.
            width = 2f * Mathf.Max(depth, across);
            centre = new Vector3(b.center.x, transform.position.y, b.center.z);
            // Only the owner writes the measurement; other clients measure again until the stored
            // values reach them.
            if (_nview.IsOwner()) { z.Set(KeyGateCentre, centre); z.Set(KeyGateNormal, normal); z.Set(KeyGateWidth, width); }
            return true;
        }

        public ZDO Zdo { get { return _nview != null && _nview.IsValid() ? _nview.GetZDO() : null; } }
        public Door Door { get; private set; }
        public bool IsValid { get { return Zdo != null && Door != null; } }
        public Vector3 Position { get { return transform.position; } }
        public VillageBanner Village { get { return VillageBanner.FindAt(transform.position); } }

        // ====================================================================================
        // A door that is really a gate
        // ====================================================================================

        /// <summary>A door with no key whose prefab name contains "gate".</summary>
        public static bool IsGate(Door d)
        {
            if (d == null || d.m_keyItem != null) return false;
            // Any door without a key whose prefab name contains "gate", in any case, is taken as a
            // gate.
            string n = Utils.GetPrefabName(d.gameObject).ToLowerInvariant();
            return n.Contains("gate");
        }

        /// <summary>Every gate gets a pasture component when it wakes.</summary>
        [HarmonyPatch(typeof(Door), "Awake")]
        private static class GateAwake
        {
            private static void Postfix(Door __instance)
            {
                if (!IsGate(__instance) || __instance.GetComponent<Pasture>() != null) return;
                __instance.gameObject.AddComponent<Pasture>();
            }
        }

        /// <summary>
        /// A gate inside a village shows how to open its pasture panel, or how to make it a pasture again.
        /// </summary>
        [HarmonyPatch(typeof(Door), "GetHoverText")]
        private static class GateHover
        {
            private static void Postfix(Door __instance, ref string __result)
            {
                Pasture p = __instance.GetComponent<Pasture>();
                if (p == null || !p.IsValid || p.Village == null) return;
                Animals.Kind k = p.Kind;
                __result += Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + (p.Off ? "Make it a pasture" : "Pasture" + (k != null ? " (" + k.Name + ")" : "")));
            }
        }

        /// <summary>
        /// Alt and Use on a gate inside a village opens its panel instead of the gate itself.
        /// Any other use opens and closes the gate exactly as it did.
        /// </summary>
        [HarmonyPatch(typeof(Door), "Interact")]
        private static class GateInteract
        {
            private static bool Prefix(Door __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                // Only the local player's alt press, not held, is taken; anything else falls
                // through to the door's own Interact.
                if (!alt || hold || character != Player.m_localPlayer) return true;
                Pasture p = __instance.GetComponent<Pasture>();
                if (p == null || !p.IsValid || p.Village == null) return true;
                // a gate that was a pasture and is not any more - the same gesture puts it back,
                // with the same animals and the same pieces, so nothing has to be unmade
                if (p.Off) { p.RequestOff(false); VillageNet.NoticeSmall("This gate is a pasture again. Choose its animals in the banner book, Work.", p.Position); __result = true; return false; }
                // The panel opens on its own only when the banner book's work page cannot be
                // opened for this pasture.
                if (!Pages.Open(p.Village, "work", p))
                {
                    PasturePanel.Open(p);
                }
                // Returning false skips the door's own Interact, so the gate does not open or shut
                // on this press.
                __result = true; return false;
            }
        }
    }
}
