using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MELVINEX.Village.Farming
{
    // Places a field or a forest zone around the world.
    //
    // At a field the player says what grows there and how many; farmers
    // only work fields inside their village.
    //
    // A forest zone takes no crop list. The player marks the zone, picks
    // which trees are cut and what is planted, and the lumberjacks of the
    // owning village do the work.
    public class FieldMarker : MonoBehaviour, Hoverable, Interactable
    {
        public const string PrefabName = "MELVINEX_FieldMarker";
        public const string KeyOrders = "txcv_orders";
        public const string KeyRadius = "txcv_fradius";
        public const string MarkerName = "TXCV_FieldArea";
        // Which section this is: field or forest.
        public const string KeyKind = "txcv_fkind";
        // Trees to leave standing in a forest zone.
        public const string KeySkipTrees = "txcv_notrees";
        public const string KeyReplant = "txcv_replant";
        public const string KeyWorkers = "txcv_workers";
        public const string KeySpots = "txcv_felled";
        public const string KeyPlantTrees = "txcv_plant";
        public const string KeyVillage = "txcv_fvillage";
        public const float OwnerRange = 250f;
        private const string RpcSet = "TXCV_OrderSet";
        private const string RpcMove = "TXCV_OrderMove";
        private const string RpcMade = "TXCV_Made";
        private const string RpcRadius = "TXCV_FieldRadius";
        private const string RpcKind = "TXCV_FieldKind";
        private const string RpcTree = "TXCV_ForestTree";
        private const string RpcReplant = "TXCV_ForestReplant";
        private const string RpcWorker = "TXCV_ForestWorker";
        private const string RpcPlant = "TXCV_ForestPlant";
        private const string RpcSpot = "TXCV_ForestSpot";
        private const string RpcVillage = "TXCV_ForestVillage";
        public const float MinRadius = 2f;
        public const float MaxRadius = 12f;
        public const float DefaultRadius = 4f;
        public const float MaxForestRadius = 30f;
        public const float DefaultForestRadius = 12f;

        public static readonly List<FieldMarker> All = new List<FieldMarker>();

        private ZNetView _nview;
        private GameObject _area;
        private CircleProjector _projector;
        private bool _ghost;

        public ZDO Zdo
        {
            get
            {
                if (_nview == null || !_nview.IsValid())
                {
                    return null;
                }
                return _nview.GetZDO();
            }
        }

        public bool IsValid
        {
            get { return Zdo != null; }
        }

        public Vector3 Position
        {
            get { return transform.position; }
        }

        // Field radius runs 2 to 12 m, forest up to 30 m.
        public float Radius
        {
            get
            {
                var max = IsForest ? FieldMarker.MaxForestRadius : FieldMarker.MaxRadius;
                // With no ZDO the default here is the forest one, 12 m, matching IsForest's
                // fallback; a stored 20 m on a field reads back as 12 m.
                return Mathf.Clamp(Zdo?.GetFloat(FieldMarker.KeyRadius,
                    IsForest ? FieldMarker.DefaultForestRadius : FieldMarker.DefaultRadius) ?? FieldMarker.DefaultForestRadius, FieldMarker.MinRadius, max);
            }
        }

        // Field or forest; 1 is forest, and a new marker starts as a forest.
        public bool IsForest
        {
            // A missing key reads as 1, so a marker that never had its kind set counts as a
            // forest.
            get { return (Zdo?.GetInt(FieldMarker.KeyKind, 1) ?? 1) == 1; }
        }

        // Trees a lumberjack leaves standing.
        public List<string> SkipTrees
        {
            get { return ForestRules.Decode(Zdo?.GetString(FieldMarker.KeySkipTrees, "") ?? ""); }
        }

        // Whether felled trees are replanted.
        public bool Replant
        {
            get { return Zdo != null && Zdo.GetBool(FieldMarker.KeyReplant); }
        }

        // Which villagers this forest is worked by.
        public List<string> Workers
        {
            get { return ForestRules.Decode(Zdo?.GetString(FieldMarker.KeyWorkers, "") ?? ""); }
        }

        // What gets planted in the clearings.
        public List<string> PlantTrees
        {
            get { return ForestRules.Decode(Zdo?.GetString(FieldMarker.KeyPlantTrees, "") ?? ""); }
        }

        // Spots where trees were felled in this zone.
        public List<string> Spots
        {
            get { return ForestRules.Decode(Zdo?.GetString(FieldMarker.KeySpots, "") ?? ""); }
        }

        public List<StationOrder> Orders
        {
            get { return StationOrderList.Decode(Zdo?.GetString(FieldMarker.KeyOrders, "") ?? ""); }
        }

        // Which village works it. A field is inside one village, so that's
        // it. A forest can reach into the next one, so it keeps its own
        // pick, saved on the marker, and falls back to the nearest
        // village while nobody has chosen.
        public VillageBanner Village
        {
            get { return IsForest ? ForestVillage() : VillageBanner.FindAt(transform.position); }
        }

        /// <summary>
        /// A stored pick that no longer resolves to a valid banner is ignored rather than cleared,
        /// and the nearest candidate stands in.
        /// </summary>
        VillageBanner ForestVillage()
        {
            var picked = Zdo?.GetString(FieldMarker.KeyVillage, "") ?? "";
            if (picked.Length > 0)
            {
                var village = VillageBanner.ById(picked);
                if (village != null && village.IsValid)
                {
                    return village;
                }
            }
            // Null when no valid banner lies within OwnerRange.
            return Candidates().FirstOrDefault();
        }

        // The villages within reach, nearest first. Usually one; two
        // where the ranges overlap, so the player picks which village owns
        // the forest there.
        public List<VillageBanner> Candidates()
        {
            var p = transform.position;
            // Distance is measured on the ground plane only, so height differences never push a
            // village out of reach.
            return VillageBanner.All
                .Where(b => b != null && b.IsValid
                    && VillageRules.DistanceXZ(p.x, p.z, b.Position.x, b.Position.z) <= FieldMarker.OwnerRange)
                .OrderBy(b => VillageRules.DistanceXZ(p.x, p.z, b.Position.x, b.Position.z))
                .ToList();
        }

        /// <summary>
        /// True once any id was stored, even if that village has since gone.
        /// </summary>
        public bool VillageChosen
        {
            get { return (Zdo?.GetString(FieldMarker.KeyVillage, "") ?? "").Length > 0; }
        }

        public void RequestVillage(string id)
        {
            if (IsValid)
            {
                // An empty id clears the pick, so the forest falls back to the nearest village
                // again.
                _nview.InvokeRPC(RpcVillage, id ?? "");
            }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();

            var area = transform.Find(FieldMarker.MarkerName);
            if (area != null)
            {
                _area = area.gameObject;
                _projector = _area.GetComponent<CircleProjector>();
            }

            // The build menu shows the piece without a ZNetView.
            if (_nview == null || _nview.GetZDO() == null)
            {
                _ghost = true;
                return;
            }

            // Added here and removed in OnDestroy; ghosts never enter the list.
            FieldMarker.All.Add(this);

            _nview.Register<int, int, string>(FieldMarker.RpcSet, (sender, mode, target, item) =>
            {
                if (!_nview.IsOwner() || string.IsNullOrEmpty(item))
                {
                    return; // Only the owner writes, so two writes never race.
                }
                var list = Orders;
                // The mode is clamped to 0..2 so a bad value from another client still maps to an
                // OrderMode.
                if (!StationOrderList.Set(list, (OrderMode) Mathf.Clamp(mode, 0, 2), target, item))
                {
                    // A false return is reported as a full list; the 8 here is only the number
                    // shown to the player.
                    VillageNet.Notice(string.Format("This field already has {0} crops on its list.", 8), Position);
                    return;
                }
                Zdo.Set(FieldMarker.KeyOrders, StationOrderList.Encode(list));
            });
            _nview.Register<string, int>(FieldMarker.RpcMove, (sender, item, delta) =>
            {
                if (!_nview.IsOwner())
                {
                    return;
                }
                var list = Orders;
                // The delta is reduced to its sign, so any request moves an item at most one
                // place.
                if (StationOrderList.Move(list, item, delta < 0 ? -1 : 1))
                {
                    Zdo.Set(FieldMarker.KeyOrders, StationOrderList.Encode(list));
                }
            });
            // Credits finished items to the order for them.
            _nview.Register<string, int>(FieldMarker.RpcMade, (sender, item, n) =>
            {
                if (!_nview.IsOwner())
                {
                    return;
                }
                var list = Orders;
                var done = StationOrderList.AddMade(list, item, n);
                // Written back even when nothing finished, since AddMade may have changed the
                // count.
                Zdo.Set(FieldMarker.KeyOrders, StationOrderList.Encode(list));
                if (done != null)
                {
                    VillageNet.NoticeSmall(string.Format("Field order done. {0} {1} harvested.", done.Made, Jobs.Stations.ItemName(done.Output)), Position);
                }
            });
            _nview.Register<float>(FieldMarker.RpcRadius, (sender, r) =>
            {
                if (!_nview.IsOwner())
                {
                    return;
                }
                // The ceiling follows the kind at the time of the call; RpcKind re-clamps when the
                // kind changes.
                Zdo.Set(FieldMarker.KeyRadius, Mathf.Clamp(r, FieldMarker.MinRadius, IsForest ? FieldMarker.MaxForestRadius : FieldMarker.MaxRadius));
            });
            _nview.Register<int>(FieldMarker.RpcKind, (sender, k) =>
            {
                if (!_nview.IsOwner())
                {
                    return;
                }
                // Anything other than 0 or 1 is pinned to the nearer end.
                Zdo.Set(FieldMarker.KeyKind, Mathf.Clamp(k, 0, 1));
                // The crop list is cleared on a change of kind. The radius is
                // clamped into the new kind's ceiling, or flipping a 20 m
                // zone into a field would show stale ground.
                Zdo.Set(FieldMarker.KeyOrders, "");
                // The ceiling comes from the requested k, not the clamped value, so a k of 2 still
                // gets the forest ceiling though the stored kind is 1. A 20 m radius turned into a
                // field becomes 12 m.
                Zdo.Set(FieldMarker.KeyRadius, Mathf.Clamp(Zdo.GetFloat(FieldMarker.KeyRadius, FieldMarker.DefaultRadius), FieldMarker.MinRadius, k == 1 ? FieldMarker.MaxForestRadius : FieldMarker.MaxRadius));
            });
            _nview.Register<string, bool>(FieldMarker.RpcPlant, (sender, kind, on) =>
            {
                if (!_nview.IsOwner())
                {
                    return;
                }
                Zdo.Set(FieldMarker.KeyPlantTrees, ForestRules.Toggle(Zdo.GetString(FieldMarker.KeyPlantTrees, ""), kind, on));
            });
            _nview.Register<string, bool>(FieldMarker.RpcTree, (sender, kind, cut) =>
            {
                if (!_nview.IsOwner())
                {
                    return;
                }
                // The list is what is left standing.
                Zdo.Set(FieldMarker.KeySkipTrees, ForestRules.Toggle(Zdo.GetString(FieldMarker.KeySkipTrees, ""), kind, !cut));
            });
            _nview.Register<string>(FieldMarker.RpcVillage, (sender, id) =>
            {
                if (!_nview.IsOwner())
                {
                    return;
                }
                Zdo.Set(FieldMarker.KeyVillage, id ?? "");
            });
            _nview.Register<bool>(FieldMarker.RpcReplant, (sender, on) =>
            {
                if (!_nview.IsOwner())
                {
                    return;
                }
                Zdo.Set(FieldMarker.KeyReplant, on);
            });
            _nview.Register<string, bool>(FieldMarker.RpcWorker, (sender, id, on) =>
            {
                if (!_nview.IsOwner())
                {
                    return;
                }
                Zdo.Set(FieldMarker.KeyWorkers, ForestRules.Toggle(Zdo.GetString(FieldMarker.KeyWorkers, ""), id, on));
            });
            _nview.Register<string, bool>(FieldMarker.RpcSpot, (sender, entry, add) =>
            {
                if (!_nview.IsOwner())
                {
                    return;
                }
                // Only the owner writes, so two lumberjacks reporting in the
                // same zone never race.
                var encoded = Zdo.GetString(FieldMarker.KeySpots, "");
                // The incoming entry is parsed back into kind and coordinates and re-added against
                // the stored list, so a malformed entry is dropped silently.
                if (add)
                {
                    string kind;
                    float x, z;
                    if (ForestRules.ParseSpot(entry, out kind, out x, out z))
                    {
                        Zdo.Set(FieldMarker.KeySpots,
                            ForestRules.AddSpot(encoded, kind, x, z, 30));
                    }
                }
                else
                {
                    Zdo.Set(FieldMarker.KeySpots, ForestRules.RemoveSpot(encoded, entry));
                }
            });
        }

        private void OnDestroy()
        {
            FieldMarker.All.Remove(this);
        }

        // The ground circle shows on the build ghost, while this marker's
        // panel is open, and near the player in build mode.
        private void Update()
        {
            if (_area == null)
            {
                return;
            }
            var player = Player.m_localPlayer;
            // Shown on a ghost, while this marker's forest panel is open, or in build mode when
            // the player is within the radius plus 15 m.
            var show = _ghost ||
                       Forestry.ForestPanel.Current == this ||
                       player != null && Vector3.Distance(player.transform.position, Position) < Radius + 15f && player.InPlaceMode();
            if (_area.activeSelf != show)
            {
                _area.SetActive(show);
            }
            if (show && _projector != null)
            {
                // A ghost has no ZDO, so it always previews the 12 m forest default.
                var radius = _ghost ? FieldMarker.DefaultForestRadius : Radius;
                // The projector is rebuilt only on a real change; 0.01 m absorbs float noise from
                // the clamped reads.
                if (Mathf.Abs(_projector.m_radius - radius) > 0.01f)
                {
                    _projector.m_radius = radius;
                    // About five segments per metre, kept between 12 and 80: a 4 m field gets 20,
                    // a 30 m forest 80 instead of 150.
                    _projector.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(radius * 5f), 12, 80);
                }
            }
        }

        // Client to owner. Everyone asks the one who owns the marker.
        public void RequestOrder(OrderMode mode, int target, string item)
        {
            if (IsValid)
            {
                _nview.InvokeRPC(RpcSet, (int) mode, target, item ?? "");
            }
        }

        public void RequestMove(string item, int delta)
        {
            if (IsValid)
            {
                _nview.InvokeRPC(RpcMove, item ?? "", delta);
            }
        }

        // A worker reports `n` items made; the owner credits the order.
        public void ReportMade(string item, int n)
        {
            // Zero or negative counts never reach the owner.
            if (IsValid && n > 0)
            {
                _nview.InvokeRPC(RpcMade, item, n);
            }
        }

        public void RequestRadius(float r)
        {
            if (IsValid)
            {
                _nview.InvokeRPC(RpcRadius, r);
            }
        }

        public void RequestKind(bool forest)
        {
            if (IsValid)
            {
                _nview.InvokeRPC(RpcKind, forest ? 1 : 0);
            }
        }

        public void RequestTree(string kind, bool cut)
        {
            if (IsValid)
            {
                _nview.InvokeRPC(RpcTree, kind, cut);
            }
        }

        public void RequestPlant(string kind, bool on)
        {
            if (IsValid)
            {
                _nview.InvokeRPC(RpcPlant, kind, on);
            }
        }

        public void RequestReplant(bool on)
        {
            if (IsValid)
            {
                _nview.InvokeRPC(RpcReplant, on);
            }
        }

        public void RequestWorker(string villagerId, bool on)
        {
            if (IsValid)
            {
                _nview.InvokeRPC(RpcWorker, villagerId, on);
            }
        }

        // A lumberjack reports a felled tree, at the tree's own spot.
        // Only the owner writes the list.
        public void ReportFelled(string kind, Vector3 at)
        {
            if (IsValid)
            {
                // The felled spot is encoded here with the same helper the owner uses, so
                // ParseSpot on the owner can read it back.
                _nview.InvokeRPC(RpcSpot, ForestRules.AddSpot("", kind, at.x, at.z, 30), true);
            }
        }

        // A replanted spot comes off the list.
        public void ReportReplanted(string entry)
        {
            if (IsValid)
            {
                // The entry must match the stored form exactly for RemoveSpot to take it off.
                _nview.InvokeRPC(RpcSpot, entry, false);
            }
        }

        // Is this point inside the field.
        public bool Contains(Vector3 p)
        {
            // Ground-plane distance; the boundary itself counts as inside.
            return VillageRules.DistanceXZ(p.x, p.z, Position.x, Position.z) <= Radius;
        }

        /// <summary>
        /// Only fields count, never forests; where fields overlap the one whose centre is nearest
        /// wins. Null when none holds the point.
        /// </summary>
        public static FieldMarker At(Vector3 p)
        {
            return FieldMarker.All
                .Where(f => f != null && f.IsValid && !f.IsForest && f.Contains(p))
                .OrderBy(f => VillageRules.DistanceXZ(p.x, p.z, f.Position.x, f.Position.z))
                .FirstOrDefault();
        }

        public string GetHoverText()
        {
            if (!IsValid)
            {
                return "";
            }

            if (IsForest)
            {
                var scan = Forestry.Trees.ScanOf(this);
                var trees = string.Format("{0} trees", scan.Trees.Count);
                var owner = Village;
                var noOwner = owner == null ? string.Format("\n<color=#ffb060>No village within {0:0} m. No lumberjack works here.</color>", FieldMarker.OwnerRange) : "";
                return Localization.instance.Localize("<b>Forest</b>" + (owner != null ? " of " + owner.VillageName : "")
                    + $" ({Radius:0} m) · {trees}{(Replant ? " · replanting" : "")}{noOwner}\n"
                    + "[<color=yellow><b>$KEY_Use</b></color>] Trees and wood\n"
                    + "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Make it a field");
            }

            var orders = Orders;
            var grows = orders.Count == 0
                ? "nothing to grow yet"
                : string.Join(", ", orders.Select(o => StationOrderList.Describe(o,
                    Jobs.Stations.ItemName)).ToArray());
            var noVillage = Village == null ? "\n<color=#ffb060>Not inside a village. Farmers only work fields in their village.</color>" : "";
            return Localization.instance.Localize($"<b>Field</b> ({Radius:0} m) · {grows}{noVillage}\n"
                + "[<color=yellow><b>$KEY_Use</b></color>] What to grow\n"
                + "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Make it a forest");
        }

        public string GetHoverName()
        {
            if (!IsForest)
            {
                return "Field";
            }
            return "Forest";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        // No permission check: opening locally is enough.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key, or another humanoid using it, does nothing so the panel only opens
            // for the local player.
            if (hold || !IsValid || user != Player.m_localPlayer)
            {
                return false;
            }
            // Alt-use turns a forest into a field and back.
            if (alt)
            {
                RequestKind(!IsForest);
                return true;
            }
            if (IsForest)
            {
                // The owning village works the forest, so its screen is the
                // one that edits it. No owner means no lumberjack, and the
                // player is told so.
                if (Village == null)
                {
                    user.Message(MessageHud.MessageType.Center, string.Format("No village within {0:0} m. No lumberjack works here.", FieldMarker.OwnerRange));
                }
                else
                {
                    // Village is read twice; it can resolve differently between calls only if
                    // banners change in between.
                    Gui.Pages.Open(Village, "work", this);
                }
            }
            else
            {
                var village = Village;
                if (village != null)
                {
                    // Pages are registered before the book opens on the farm page.
                    Gui.Pages.RegisterAll();
                    Gui.Book.Open(village, "work", "farm");
                }
            }
            // Returns true even when a field has no village and nothing opens.
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
