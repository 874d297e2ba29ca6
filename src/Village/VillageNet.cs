/*
 * Keeps one list of villages in step between the server and its clients, and sends village notices
 * to players. The server searches the world objects for village banners a little each frame,
 * builds the sorted list `Known`, and broadcasts it when its content changes or at least once a
 * minute. Clients keep asking the server for the list until one arrives. The `Game.Start` patch
 * resets all static state and registers the RPC handlers. `Tick` must then be called every frame
 * for scanning, sending and requesting to happen.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using MELVINEX.Village.Villagers;
using UnityEngine;

namespace MELVINEX.Village.Village
{
    internal static class VillageNet
    {
        /// <summary>
        /// RPC names are matched by string on every peer, so renaming one breaks compatibility with
        /// peers that still use the old name.
        /// </summary>
        private const string RpcList         = "TXCV_Villages";
        private const string RpcRequest      = "TXCV_RequestVillages";
        private const string RpcNotice       = "TXCV_Notice";
        private const string RpcNoticeSmall  = "TXCV_NoticeSmall";
        private const string RpcNoticeAll    = "TXCV_NoticeAll";

        /// <summary>
        /// Intervals are in seconds and count down by the `dt` passed to `Tick`.
        /// </summary>
        private const float ScanInterval = 10f;
        private const float ResendInterval = 60f;
        private const float RequestInterval = 10f;

        /// <summary>
        /// Signature of the list last broadcast; resetting it to empty forces the next completed
        /// scan to broadcast.
        /// </summary>
        private static string _lastSignature = "";
        /// <summary>
        /// Cursor for the iterative search, advanced by reference so a scan can resume where it
        /// stopped on the next frame.
        /// </summary>
        private static int _scanIndex;
        /// <summary>
        /// While true the scan timer is paused and each server tick continues the same search.
        /// </summary>
        private static bool _scanning;

        private static float _scanTimer, _sendTimer, _requestTimer;
        /// <summary>
        /// Collects banner objects across the frames of one scan; it is cleared when a scan starts
        /// and after it is processed.
        /// </summary>
        private static readonly List<ZDO> ScanBuffer = new List<ZDO>();

        [HarmonyPatch(typeof(Game), "Start")]
        private static class GameStart
        {
            /// <summary>
            /// Static fields outlive a world session, so everything is reset on each game start
            /// before the handlers are registered; if there is no RPC instance yet, the state is
            /// still reset but no handlers are registered.
            /// </summary>
            private static void Postfix()
            {
                Known.Clear();
                HaveList = false;
                _scanning = false;
                _scanIndex = 0;
                ScanBuffer.Clear();
                // First scan 2 seconds after start.
                _scanTimer = 2f;   // shortly after the world has loaded
                _sendTimer = 0f;
                // Clients send their first request 3 seconds after start.
                _requestTimer = 3f;
                _lastSignature = "";

                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc == null) return;
                rpc.Register<ZPackage>(RpcList, OnList);
                rpc.Register(RpcRequest, OnRequest);
                rpc.Register<string, Vector3>(RpcNotice, OnNotice);
                rpc.Register<string, Vector3>(RpcNoticeSmall, OnNoticeSmall);
                rpc.Register<string, Vector3>(RpcNoticeAll, OnNoticeAll);
                rpc.Register<string>("TXCV_Talk2", VillageSocial.OnTalk);
                VillageLevels.RegisterRouted(rpc);
            }
        }

        /// <summary>
        /// Set once the server finishes a scan or a client receives a list; a client stops polling
        /// once it is set.
        /// </summary>
        public static bool HaveList { get; private set; }

        // -------------------------------------------------------------- loop

        public static void Tick(float dt)
        {
            // Does nothing until both networking singletons exist.
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;

            if (ZNet.instance.IsServer())
            {
                ServerTick(dt);
            }
            else
            {
                ClientTick(dt);
            }
        }

        // -------------------------------------------------------------- outbound

        public static void Notice(string text, Vector3 where)
        {
            // The text is logged even when it cannot be sent.
            VillagePlugin.Log.LogInfo("[notice] " + text);
            if (ZRoutedRpc.instance == null) return;
            // If no peer is within 100 units, the notice is shown only locally with sender 0.
            // Otherwise it is broadcast and each receiver checks its own distance in `OnNotice`.
            if (VillageKeepAlive.NoPeerNear(where, 100f))
            {
                OnNotice(0L, text, where);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcNotice, text, where);
        }

        public static void NoticeSmall(string text, Vector3 where)
        {
            VillagePlugin.Log.LogInfo("[notice] " + text);
            if (ZRoutedRpc.instance == null) return;
            if (VillageKeepAlive.NoPeerNear(where, 100f))
            {
                OnNoticeSmall(0L, text, where);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcNoticeSmall, text, where);
        }

        public static void NoticeImportant(string text, Vector3 where)
        {
            VillagePlugin.Log.LogInfo("[notice] " + text);
            if (ZRoutedRpc.instance == null) return;
            // Important notices skip the nearby-peer check and always go out to everyone.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcNoticeAll, text, where);
        }

        /// <summary>
        /// Every player receives this notice: in the centre of the screen within 80 units of
        /// `where`, otherwise at the top left. At 120 units away it appears at the top left.
        /// </summary>
        private static void OnNoticeAll(long sender, string text, Vector3 where)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            float distance = Vector3.Distance(player.transform.position, where);
            player.Message(distance < 80f
                ? MessageHud.MessageType.Center
                : MessageHud.MessageType.TopLeft, text);
        }

        // -------------------------------------------------------------- notices

        private static void OnNoticeSmall(long sender, string text, Vector3 where)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Players 80 units or more away get nothing.
            if (Vector3.Distance(player.transform.position, where) >= 80f) return;
            player.Message(MessageHud.MessageType.TopLeft, text);
        }

        private static void OnNotice(long sender, string text, Vector3 where)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Only bother people close to the village.
            if (Vector3.Distance(player.transform.position, where) >= 80f) return;
            player.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// On the server this schedules a rescan and a forced broadcast instead of sending a
        /// request. On a client it asks the server, and the reply arrives in `OnList`.
        /// </summary>
        public static void RequestNow()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;

            if (ZNet.instance.IsServer())
            {
                // If a scan is already running this zero is overwritten when it finishes, but the
                // cleared signature still forces that scan's result to be broadcast.
                _scanTimer = 0f;       // rescan and resend on the next tick
                _lastSignature = "";
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(RpcRequest);
        }

        /// <summary>
        /// The timer is reset before the player check, so a client without a local player waits a
        /// full 10 seconds before trying again.
        /// </summary>
        private static void ClientTick(float dt)
        {
            if (HaveList) return;
            _requestTimer -= dt;
            if (_requestTimer > 0f) return;
            _requestTimer = RequestInterval;
            if (Player.m_localPlayer == null) return;   // not loaded yet
            RequestNow();
        }

        private static void ServerTick(float dt)
        {
            if (ZDOMan.instance == null) return;

            // Runs even during a multi-frame scan, so a resend can become due while the scan is
            // still running.
            _sendTimer -= dt;

            if (!_scanning)
            {
                _scanTimer -= dt;
                if (_scanTimer > 0f) return;
                _scanning = true;
                _scanIndex = 0;
                ScanBuffer.Clear();
            }

            // Spread the search out so it never eats a whole frame.
            if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("MELVINEX_VillageBanner", ScanBuffer, ref _scanIndex))
            {
                // The search is not finished yet; it resumes from `_scanIndex` on the next tick.
                return;
            }

            _scanning = false;
            _scanTimer = ScanInterval;

            // The list is rebuilt from scratch, so banners no longer found drop out.
            Known.Clear();
            HashSet<string> seen = new HashSet<string>();
            foreach (ZDO zdo in ScanBuffer)
            {
                if (zdo == null) continue;
                string id = zdo.GetString("txcv_id", "");
                // Banners without an id are skipped, and for a duplicate id only the first object
                // found is kept.
                if (id.Length == 0 || !seen.Add(id)) continue;

                Known.Add(new VillageInfo
                {
                    Id = id,
                    Name = zdo.GetString("txcv_name", "Village"),
                    Pos = zdo.GetPosition(),
                    Color1 = MELVINEX.Village.Core.VillageRules.WrapColor(zdo.GetInt("txcv_c1", 0)),
                    Color2 = MELVINEX.Village.Core.VillageRules.WrapColor(zdo.GetInt("txcv_c2", 4)),
                    Zid = zdo.m_uid,
                    Level = zdo.GetInt("txcv_level", 1)
                });
            }
            // Ordinal sort by id makes the signature independent of the order in which objects
            // were found.
            Known.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            HaveList = true;
            ScanBuffer.Clear();

            string signature = Signature();
            // Broadcast when the content changed or when the 60-second resend has run out.
            if (signature != _lastSignature || _sendTimer <= 0f)
            {
                if (signature != _lastSignature)
                {
                    VillagePlugin.Debug($"Villages in the world: {Known.Count} ({string.Join(", ", Known.ConvertAll(k => k.Name))}).");
                }
                _lastSignature = signature;
                _sendTimer = ResendInterval;
                // Target 0 broadcasts the list to all peers, including clients that are still
                // polling.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcList, Pack());
            }
        }

        /// <summary>
        /// Builds a text key of the fields that are sent, with the position rounded to whole units
        /// on x and z only. Example: id "a", name "Oak", colours 1 and 2, level 3, position (10.4,
        /// 0, -5.6) gives "a|Oak|123|10,-6;".
        /// </summary>
        private static string Signature()
        {
            StringBuilder sb = new StringBuilder();
            foreach (VillageInfo info in Known)
            {
                sb.Append(info.Id).Append('|').Append(info.Name).Append('|').Append(info.Color1).Append(info.Color2).Append(info.Level)
                    .Append('|').Append(Mathf.RoundToInt(info.Pos.x)).Append(',').Append(Mathf.RoundToInt(info.Pos.z)).Append(';');
            }
            return sb.ToString();
        }

        /// <summary>
        /// On the server this is built from the scan and includes `Zid`; on a client it is replaced
        /// by each received list, and `Zid` stays at its default.
        /// </summary>
        public static readonly List<VillageInfo> Known = new List<VillageInfo>();

        private static ZPackage Pack()
        {
            ZPackage pkg = new ZPackage();
            // Format version 2, then the count, then for each village id, name, position, colour
            // 1, colour 2 and level; `OnList` reads these in the same order.
            pkg.Write(2);
            pkg.Write(Known.Count);
            foreach (VillageInfo info in Known)
            {
                pkg.Write(info.Id);
                pkg.Write(info.Name);
                pkg.Write(info.Pos);
                pkg.Write(info.Color1);
                pkg.Write(info.Color2);
                pkg.Write(info.Level);
            }
            return pkg;
        }

        /// <summary>
        /// Replies only to the requester, and only if a scan has finished. It also brings the next
        /// scan forward to at most 1 second away unless a scan is already running.
        /// </summary>
        private static void OnRequest(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (HaveList)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcList, Pack());
            }
            // Either way, look again soon -- cheap, and it keeps late arrivals in the loop.
            if (!_scanning) _scanTimer = Mathf.Min(_scanTimer, 1f);
        }

        /// <summary>
        /// One-line summary of the sync state for debugging.
        /// </summary>
        public static string DebugState()
        {
            return
                $"server={ZNet.instance?.IsServer()} haveList={HaveList} known={Known.Count} scanning={_scanning} " +
                $"index={_scanIndex} nextScan={_scanTimer:0.0}s resend={_sendTimer:0}s";
        }

        private static void OnList(long sender, ZPackage pkg)
        {
            // The server ignores list broadcasts because it builds its own list. A packet with any
            // other version is dropped before `Known` is touched.
            if (ZNet.instance != null && ZNet.instance.IsServer()) return;
            if (pkg.ReadInt() != 2) return;

            int count = pkg.ReadInt();
            Known.Clear();
            for (int i = 0; i < count; i++)
            {
                Known.Add(new VillageInfo
                {
                    Id = pkg.ReadString(),
                    Name = pkg.ReadString(),
                    Pos = pkg.ReadVector3(),
                    Color1 = pkg.ReadInt(),
                    Color2 = pkg.ReadInt(),
                    Level = pkg.ReadInt()
                });
            }
            HaveList = true;
            VillagePlugin.Debug($"Received {count} villages from the server.");
        }

        /// <summary>
        /// Returns x,z centres and, at the same indices, village names. Banners currently loaded
        /// come first. Then come `Known` entries whose id does not match a loaded banner. Loaded
        /// banners with an empty id are still included but cannot hide a `Known` entry.
        /// </summary>
        public static List<float[]> AllCentres(out List<string> names)
        {
            List<float[]> all = new List<float[]>();
            names = new List<string>();

            HashSet<string> seen = new HashSet<string>();
            foreach (VillageBanner banner in VillageBanner.All)
            {
                all.Add(new[] { banner.Position.x, banner.Position.z });
                names.Add(banner.VillageName);
                if (banner.Id.Length > 0) seen.Add(banner.Id);
            }
            foreach (VillageInfo info in Known)
            {
                if (seen.Contains(info.Id)) continue;
                all.Add(new[] { info.Pos.x, info.Pos.z });
                names.Add(info.Name);
            }
            return all;
        }
    }
}
