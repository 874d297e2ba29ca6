/*
 * Drives one placed village banner: it reads the village's identity, paint, level and alarm state
 * from the banner's ZDO and keeps a static list of every loaded, networked banner for lookups by
 * id or position. Clients change the village by sending named RPCs through the banner's ZNetView,
 * and every handler applies the change only on the owning client, which then writes the ZDO. Awake
 * registers those handlers and gives a new banner an id, name and colours. Each frame the marker
 * circle is sized and shown or hidden, the owner ticks the village every 2 seconds, and once a
 * second the cloth tint is refreshed if Color1 changed. Placement ghosts get the marker but skip
 * registration, ticking and the list.
 */
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Villagers;
using UnityEngine;

namespace MELVINEX.Village.Village
{
    /// <summary>
    /// The village banner piece. Its paint defines the village (colours, name).
    /// Its area marker shows while you hold the hammer near it.
    /// </summary>
    public class VillageBanner : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        /// <summary>
        /// Child object searched for in Awake; when absent the banner runs without any area marker.
        /// </summary>
        public const string MarkerName = "TXCV_AreaMarker";

        /// <summary>
        /// Filled only by banners that have a ZDO, in Awake, and emptied in OnDestroy; ById and
        /// FindAt scan it.
        /// </summary>
        public static readonly List<VillageBanner> All = new List<VillageBanner>();

        /// <summary>
        /// ZDO keys holding the village state that every client reads.
        /// </summary>
        public const string KeyId = "txcv_id";
        public const string KeyName = "txcv_name";
        public const string KeyColor1 = "txcv_c1";
        public const string KeyColor2 = "txcv_c2";
        public const string KeyAlarm = "txcv_alarm";
        public const string KeyRally = "txcv_rally";
        private const string RpcRally = "TXCV_Rally";
        public const string KeyRaid = "txcv_raid";
        private const string RpcAlarm = "TXCV_Alarm";

        private const string RpcRename = "TXCV_Rename";
        private const string RpcColors = "TXCV_Colors";
        private const string RpcRecruit = "TXCV_Recruit";

        private ZNetView _nview;
        private GameObject _marker;
        private CircleProjector _projector;

        /// <summary>
        /// False for ghosts and for banners whose view has lost its ZDO; every public request
        /// checks it before sending an RPC.
        /// </summary>
        public bool IsValid => _nview != null && _nview.IsValid();
        public ZDO Zdo => IsValid ? _nview.GetZDO() : null;

        /// <summary>
        /// Yields an empty string when there is no ZDO or no id has been written yet.
        /// </summary>
        public string Id => Zdo?.GetString(KeyId) ?? "";
        /// <summary>
        /// Falls back to "Village" when the stored name is missing or empty.
        /// </summary>
        public string VillageName => Zdo?.GetString(KeyName) is { Length: > 0 } n ? n : "Village";
        /// <summary>
        /// Unset colours default to 0 and 4, and stored values are passed through WrapColor so they
        /// can safely index the palette.
        /// </summary>
        public int Color1 => VillageRules.WrapColor(Zdo?.GetInt(KeyColor1, 0) ?? 0);
        public int Color2 => VillageRules.WrapColor(Zdo?.GetInt(KeyColor2, 4) ?? 4);
        public Vector3 Position => transform.position;

        public const string KeyLevel = "txcv_level";

        /// <summary>Upgrade level from the ZDO. Default 1 so a village without the key plays as today.</summary>
        public int Level => Mathf.Clamp(Zdo?.GetInt(KeyLevel, 1) ?? 1, 1, VillageTiers.MaxLevel);
        /// <summary>
        /// Limits such as MaxVillagers, which UseItem checks, come from the tier of the clamped
        /// level.
        /// </summary>
        public VillageTier Tier => VillageTiers.Of(Level);
        /// <summary>
        /// A ghost always previews the level 1 radius, because it has no ZDO to read a level from.
        /// </summary>
        public float Radius => VillageTiers.Radius(_isGhost ? 1 : Level, VillageConfig.VillageRadius.Value);

        private float _lookTimer;
        private bool _isGhost;

        private void Awake()
        {
            // May be null or have no ZDO while this is a placement preview.
            _nview = GetComponent<ZNetView>();

            Transform marker = transform.Find(MarkerName);
            if (marker != null)
            {
                _marker = marker.gameObject;
                _projector = _marker.GetComponent<CircleProjector>();
                // Build it at the configured size right away.
                if (_projector != null) SizeMarker(VillageConfig.VillageRadius.Value);
            }

            // A ghost has no ZNetView or a view with no ZDO.
            // Keep the marker sizing above (a ghost shows the radius too) and go no further.
            if (_nview == null || _nview.GetZDO() == null) { _isGhost = true; return; }

            // Only networked banners reach this point, so ghosts never show up in All.
            All.Add(this);
            _nview.Register<string>(RpcRename, RPC_Rename);
            Farming.Farm.Register(_nview, this);
            _nview.Register<int, int>(RpcColors, RPC_Colors);
            // On failure the owner sends a notice at the banner instead of silently dropping the
            // request.
            _nview.Register<string>(RpcRecruit, (sender, how) =>
            {
                if (_nview.IsOwner() && VillageHome.AddVillager(this, how) == null)
                    VillageNet.Notice("No one could come to " + VillageName + ". No free villager bed or no room.", Position);
            });

            _nview.Register<string>(RpcFell, (sender, vid) => { if (_nview.IsOwner()) VillageHome.Fell(this, vid); });
            _nview.Register<Vector3>(RpcRally, (sender, at) => { if (_nview.IsOwner()) Zdo.Set(KeyRally, at); });
            _nview.Register<bool>(RpcAlarm, (sender, on) => { if (_nview.IsOwner()) VillageDefense.SetByHand(this, on); });
            Expeditions.ExpeditionHome.Register(_nview, this);
            VillageLevels.Register(_nview, this);
            // Villager changes; only the owner applies them.
            _nview.Register<string, string>("TXCV_VName", (sender, vid, name) => { if (_nview.IsOwner()) VillageHome.SetName(this, vid, name); });
            _nview.Register<string, string>("TXCV_Bed",   (sender, vid, bed)  => { if (_nview.IsOwner()) VillageHome.ChooseBed(this, vid, bed); });
            _nview.Register<string, string>("TXCV_Role",  (sender, vid, role) => { if (_nview.IsOwner()) VillageHome.SetRole(this, vid, role); });
            // Operator commands, applied and logged on the owning client.
            _nview.Register<string, string>(RpcAdmin, (sender, cmd, arg) =>
            {
                if (!_nview.IsOwner()) return;
                string report = VillageHome.Admin(this, cmd, arg);
                VillagePlugin.Log.LogInfo("[admin] " + VillageName + ": " + cmd + " " + arg + " -> " + report);
            });

            // Identity is created once, on the owner, and only while the id key is still empty.
            if (_nview.IsOwner() && string.IsNullOrEmpty(Zdo.GetString(KeyId)))
            {
                // A banner without an id first tries to adopt a nearby village's identity.
                if (VillageCamp.Adopt(this)) { VillageNet.RequestNow(); return; }

                string id = System.Guid.NewGuid().ToString("N");
                // A single seed from the new id sets the default name and both colours; every
                // value is stored in the ZDO, so other clients read it and never recompute it.
                int seed = id.GetHashCode();
                Zdo.Set(KeyId, id);
                Zdo.Set(KeyName, VillageRules.DefaultName(seed));
                // Different bit shifts of the same seed give the two colours, and SecondColor gets
                // the first colour so it can choose relative to it.
                int c1 = VillageRules.WrapColor(seed >> 4);
                Zdo.Set(KeyColor1, c1);
                Zdo.Set(KeyColor2, VillageRules.SecondColor(c1, seed >> 8));
                VillagePlugin.Debug($"New village '{VillageName}' ({id}) at {Position}.");
                VillageNet.RequestNow();
            }
        }

        private void OnDestroy()
        {
            // Not for a placement ghost.
            if (!_isGhost) VillageHome.Flush(this);
            // Harmless for a ghost, which was never added.
            All.Remove(this);
            // Materials this banner created for its paint.
            foreach (Material m in _tinted) if (m != null) Destroy(m);
            _tinted.Clear();
        }

        /// <summary>
        /// Holds -1 until the first look pass has run.
        /// </summary>
        private int _appliedColor = -1;
        private readonly List<Material> _tinted = new List<Material>();

        private void Update()
        {
            long t0 = Perf.Now;
            // The finally block records the timing sample even when the update throws.
            try { UpdateBanner(); }
            finally { Perf.Add("banner update", t0); }
        }

        private float _homeTimer;
        /// <summary>
        /// Holds -1 while this client does not own the banner; the first owned frame sets the start
        /// time, so a new owner's tick age begins at zero.
        /// </summary>
        private float _ownedSince = -1f;

        private void UpdateBanner()
        {
            long t0 = Perf.Now;
            UpdateMarker();
            Perf.Add("banner/marker", t0);
            if (_isGhost || !IsValid) return;

            // The owner ticks the village every 2 s.
            if (_nview.IsOwner())
            {
                if (_ownedSince < 0) _ownedSince = Time.time;
                _homeTimer -= Time.deltaTime;
                if (_homeTimer <= 0)
                {
                    _homeTimer = 2f;
                    long v0 = Perf.Now;
                    // An exception is logged and swallowed, so one failing tick leaves later ticks
                    // and the rest of Update running.
                    try { VillageHome.Tick(this, Time.time - _ownedSince); }
                    catch (System.Exception e) { VillagePlugin.Log.LogError($"Village tick ({VillageName}): {e}"); }
                    Perf.Add("banner/village tick (2 s)", v0);
                }
            }
            else _ownedSince = -1;

            // The colour check runs at most once a second, not every frame.
            _lookTimer -= Time.deltaTime;
            if (_lookTimer > 0f) return;
            _lookTimer = 1f;
            if (_appliedColor != Color1) ApplyLook();
        }

        private float _markerRadius;

        /// <summary>Rebuild the projected circle only when the radius actually changes.</summary>
        private void SizeMarker(float r)
        {
            // Changes smaller than 0.01 leave the projector as it is, so the per-frame call costs
            // almost nothing when nothing changes.
            if (_projector == null || Mathf.Abs(_markerRadius - r) < 0.01f) return;
            _markerRadius = r;
            _projector.m_radius = r;
            // Segment count grows with size: r = 30 gives 72, r = 5 gives 12 raised to 24, r = 100
            // gives 240 capped at 200.
            _projector.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(r * 2.4f), 24, 200);
        }

        private void UpdateMarker()
        {
            // Nothing is drawn on a headless instance, so the marker is left as it is.
            if (VillageKeepAlive.Headless) return;
            if (!_isGhost && IsValid) SizeMarker(Radius);
            if (_marker == null) return;

            bool show = false;
            if (_isGhost) show = true;
            else if (VillageConfig.ShowAreaWithHammer.Value)
            {
                // Shown in place mode near the banner.
                Player p = Player.m_localPlayer;
                // The circle appears up to 40 m outside the village edge, so a player building
                // just outside can see the boundary.
                if (p != null && p.InPlaceMode() && Vector3.Distance(p.transform.position, Position) < Radius + 40f) show = true;
                // And while this village's panel is open.
                if (VillagePanel.Current == this) show = true;
            }
            // Changing the active state only when it differs avoids calling SetActive every frame.
            if (_marker.activeSelf != show) _marker.SetActive(show);
        }

        /// <summary>
        /// Tints the banner's own cloth pieces.
        /// </summary>
        private void ApplyLook()
        {
            // Recorded before the headless return, so a headless instance does not retry every
            // second.
            _appliedColor = Color1;
            if (VillageKeepAlive.Headless) return;
            PaletteColor pc = VillageRules.Palette[Color1];
            Color c = new Color(pc.R, pc.G, pc.B);

            // Materials we made on a previous pass follow the colour the same way.
            foreach (Material m in _tinted) if (m != null) m.color = c;
            // Once copies exist, recolouring them is enough; the renderer scan below runs only on
            // the first successful pass.
            if (_tinted.Count > 0) return;

            List<string> names = new List<string>();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                // Renderers under the marker are skipped so the area circle is not tinted.
                if (_marker != null && r.transform.IsChildOf(_marker.transform)) continue;
                Material[] mats = r.sharedMaterials;
                bool dirty = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    string n = mats[i].name.ToLowerInvariant();
                    names.Add(mats[i].name);
                    // Cloth is picked by a case-insensitive substring of the material name, for
                    // example "Banner_Cloth" matches both "banner" and "cloth".
                    if (n.Contains("cloth") || n.Contains("banner") || n.Contains("flag") || n.Contains("ribbon") || n.Contains("fabric"))
                    {
                        // A copy, never mats[i] in place: that instance is shared with
                        // every banner of this model and every preview.
                        Material tinted = new Material(mats[i]) { color = c };
                        _tinted.Add(tinted);
                        mats[i] = tinted;
                        dirty = true;
                    }
                }
                // The array is written back only when a slot changed, because changes to the
                // sharedMaterials copy do not apply until it is assigned.
                if (dirty) r.sharedMaterials = mats;
            }
            // Lists the material names seen when none matched.
            if (_tinted.Count == 0)
                VillagePlugin.Debug("Banner stand-in has no cloth material to tint (materials: " + string.Join(", ", names) + ").");
        }

        // --- Named actions ------------------------------------------------

        public void RequestRename(string name)
        {
            // SanitizeName returns null for a name it rejects, and the request is then dropped
            // before anything is sent.
            string clean = VillageRules.SanitizeName(name);
            if (clean == null || !IsValid) return;
            _nview.InvokeRPC(RpcRename, clean);
            // Asks for an immediate world-list refresh instead of waiting for the next one.
            VillageNet.RequestNow(); // the world list gets the new name now
        }

        public void RequestColors(int c1, int c2)
        {
            if (!IsValid) return;
            _nview.InvokeRPC(RpcColors, VillageRules.WrapColor(c1), VillageRules.WrapColor(c2));
            VillageNet.RequestNow();
        }

        private void RPC_Rename(long sender, string name)
        {
            if (!_nview.IsOwner()) return;
            // The owner sanitizes again, because the RPC argument can come from any sender.
            string clean = VillageRules.SanitizeName(name);
            if (clean == null) return;
            VillagePlugin.Debug($"Village '{VillageName}' renamed to '{clean}'.");
            Zdo.Set(KeyName, clean);
        }

        private void RPC_Colors(long sender, int c1, int c2)
        {
            if (!_nview.IsOwner()) return;
            // Both colours are wrapped again on the owner, whatever the sender passed.
            Zdo.Set(KeyColor1, VillageRules.WrapColor(c1));
            Zdo.Set(KeyColor2, VillageRules.WrapColor(c2));
        }

        public void RequestRecruit(string how)
        {
            if (!IsValid) return;
            _nview.InvokeRPC(RpcRecruit, how);
        }

        public bool Alarm => Zdo != null && Zdo.GetBool(KeyAlarm, false);
        /// <summary>True while the alarm is a raid.</summary>
        public bool Raid => Alarm && Zdo.GetBool(KeyRaid, false);
        /// <summary>The rally point; defaults to the village centre.</summary>
        public Vector3 Rally { get { Vector3 r = Zdo != null ? Zdo.GetVec3(KeyRally, Vector3.zero) : Vector3.zero; return r == Vector3.zero ? Position : r; } }
        public bool HasRally => Zdo != null && Zdo.GetVec3(KeyRally, Vector3.zero) != Vector3.zero;

        public void RequestRally(Vector3 at) { if (IsValid) _nview.InvokeRPC(RpcRally, at); }

        public void RequestAlarm(bool on)
        {
            if (!IsValid) return;
            _nview.InvokeRPC(RpcAlarm, on);
        }

        /// <summary>
        /// Its handler, registered in Awake, hands the villager id to VillageHome.Fell on the
        /// owner.
        /// </summary>
        private const string RpcFell = "TXCV_Fell";
        /// <summary>
        /// A villager under this banner has died.
        /// </summary>
        public void ReportFell(string villagerId) { if (IsValid) _nview.InvokeRPC(RpcFell, villagerId); }

        /// <summary>Runs any of this banner's own RPCs (mayor changes from the town page).</summary>
        public void InvokeBannerRpc(string name, params object[] args)
        {
            // The args array is passed on as the RPC's parameters, so its types must match the
            // handler registered under that name.
            if (IsValid) _nview.InvokeRPC(name, args);
        }

        private const string RpcAdmin = "TXCV_Admin";

        /// <summary>Operator command with a free-text argument (add, bed, stay, fire, ...).</summary>
        public void RequestAdmin(string cmd, string arg) { if (IsValid) _nview.InvokeRPC(RpcAdmin, new object[] { cmd, arg ?? "" }); }

        /// <summary>The loaded banner with this village id, i.e. the live village a roster entry belongs to.</summary>
        public static VillageBanner ById(string id)
        {
            // Linear scan that returns the first match, or null when no loaded banner has this id.
            foreach (VillageBanner b in All)
                if (b.Id == id) return b;
            return null;
        }

        // --- What the banner offers on hover/interact ----------------------

        /// <summary>A living villager assigned the cook role.</summary>
        public bool HasCook => VillageHome.Peek(this).Any(v => v.IsAlive && v.Role == "cook");
        public Food.Pantry Pantry => GetComponentInChildren<Food.Pantry>();

        public string GetHoverText()
        {
            if (!IsValid) return "";
            VillageBeds.Summary beds = VillageBeds.Summarize(this);
            int alive = VillageHome.Alive(VillageHome.Peek(this));
            // Gives "1 villager", "3 villagers" for three, or "nobody lives here yet" for zero.
            string people = alive == 1 ? "1 villager" : alive != 0 ? $"{alive} villagers" : "nobody lives here yet";
            // The bed-marking hint, and the hammer hint when that setting is on, appear only while
            // the village has no villager beds.
            string hint = beds.VillagerBeds == 0 ? "\nMark a bed in a closed house with Shift + E." + (VillageConfig.ShowAreaWithHammer.Value ? "\nHold the hammer to see the village circle." : "") : "";
            string text = $"<b>{VillageName}</b> · {people}\n{VillageRules.BedSummary(beds.Ready, beds.VillagerBeds)}{hint}\n[<color=yellow><b>$KEY_Use</b></color>] Open village"
                        + (Player.m_localPlayer != null && Player.m_localPlayer.GetInventory().HaveItem("Recruitment contract") ? "\n[<color=yellow><b>1-8</b></color>] Use a recruitment contract" : "");
            // Localize fills in the $KEY_Use key name inside the text.
            return Localization.instance.Localize(text);
        }

        public string GetHoverName() => VillageName;
        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key, an invalid banner or a user who is not the local player does
            // nothing.
            if (hold || !IsValid || user != Player.m_localPlayer) return false;
            // Alt-use opens the text input at the stand (the TextReceiver below), as a sign does.
            if (alt) { TextInput.instance.RequestText(this, "$piece_sign_input", VillageRules.MaxNameLength); return true; }
            // The panel is opened directly only when the page system does not open the village
            // page.
            if (!Gui.Pages.Open(this, "village"))
                VillagePanel.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Only the recruitment contract prefab is accepted; any other item returns false.
            if (!IsValid || item?.m_dropPrefab == null || item.m_dropPrefab.name != "MELVINEX_RecruitContract") return false;
            List<VillagerRecord> roster = VillageHome.Load(this);
            // The full-village and no-free-bed refusals still return true, so the item is treated
            // as handled but kept.
            if (VillageHome.Alive(roster) >= Tier.MaxVillagers)
            { user.Message(MessageHud.MessageType.Center, VillageName + " is full. Upgrade the village first."); return true; }
            if (VillageHome.FreeBeds(this, roster).Count == 0)
            { user.Message(MessageHud.MessageType.Center, "No free villager bed. Mark a bed in a closed house with Shift + E."); return true; }
            // One contract is removed here, and the owner then tries to add the villager when the
            // recruit RPC arrives.
            user.GetInventory().RemoveItem(item, 1);
            RequestRecruit("contract");
            return true;
        }

        // TextReceiver: a banner can be renamed by hand at its stand.
        public string GetText() => VillageName;
        /// <summary>
        /// Text typed at the stand goes through the same sanitize-and-RPC path as RequestRename.
        /// </summary>
        public void SetText(string text) => RequestRename(text);

        // --- Lookup ---------------------------------------------------------

        /// <summary>Closest banner whose area contains the point, if any.</summary>
        public static VillageBanner FindAt(Vector3 pos)
        {
            VillageBanner best = null;
            float bestDist = float.MaxValue;
            foreach (VillageBanner b in All)
            {
                if (b == null || !b.IsValid) continue;
                // Only horizontal distance counts, so height has no effect on membership.
                float d = VillageRules.DistanceXZ(pos.x, pos.z, b.Position.x, b.Position.z);
                // A point inside several overlapping areas goes to the nearest banner; null means
                // the point is in no village.
                if (d <= b.Radius && d < bestDist)
                {
                    bestDist = d;
                    best = b;
                }
            }
            return best;
        }
    }
}
