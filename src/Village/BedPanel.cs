using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using MELVINEX.Village.Villagers;
using MELVINEX.Village.Core;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MELVINEX.Village.Village
{
    /// <summary>
    /// The small panel that opens when a player interacts with a villager bed: who sleeps here,
    /// with buttons to cycle through the villagers and give this bed to the one shown.
    ///
    /// It asks the Jotunn GUIManager for a child of the HUD's custom-GUI layer and builds its own
    /// controls there. Only one panel is open at a time; opening it on another bed retargets it.
    /// </summary>
    internal static class BedPanel
    {
        private const float W = 520f;
        private const float H = 300f;

        private static GameObject? _root;
        private static Text? _title;
        private static Text? _who;
        private static Text? _info;

        private static VillageBanner? _village;
        /// <summary>
        /// The position in the sorted Candidates list, not a villager id; it is clamped again
        /// whenever the list is read.
        /// </summary>
        private static int _index;
        /// <summary>
        /// Seconds left until the next refresh; Tick counts it down by frame time.
        /// </summary>
        private static float _refresh;

        /// <summary>The bed behind the open panel, or null.</summary>
        public static Bed? Current { get; private set; }

        /// <summary>Opens the panel's controls (built once, reused) on this bed.</summary>
        public static void Open(Bed bed, VillageBanner village)
        {
            if (bed == null || village == null || GUIManager.CustomGUIFront == null) return;
            if (_root == null) Build();

            // Input is blocked while the panel is up.
            if (Current == null) GUIManager.BlockInput(true);

            Current = bed;
            _village = village;
            // _bedId must be set before Candidates is called, because the sort puts this bed's
            // sleeper first.
            _bedId = VillageHome.IdOf(bed);

            var candidates = Candidates();
            // FindIndex returns -1 when nobody sleeps here; the Max turns that into the first
            // entry.
            _index = System.Math.Max(0, candidates.FindIndex(x => x.BedId == _bedId));
            _root.SetActive(true);
            Refresh();
        }

        /// <summary>Closes the panel.</summary>
        public static void Close()
        {
            if (_root != null) _root.SetActive(false);
            // Guards against unblocking input a second time when the panel is already closed.
            if (Current == null) return;
            Current = null;
            GUIManager.BlockInput(false);
        }

        /// <summary>Called each Village tick: closes the panel when the player walks away or the
        /// village is gone, and refreshes the displayed villager's record twice a second.</summary>
        public static void Tick()
        {
            if (Current == null) return;

            // Also closes when the root or the village reference is gone, so Refresh never runs
            // against a missing panel.
            if (_root == null || _village == null || Ui.ShouldClose(Current.transform.position)) { Close(); return; }

            _refresh -= Time.deltaTime;
            if (_refresh <= 0f)
            {
                _refresh = 0.5f;
                Refresh();
            }
        }

        /// <summary>Every living adult of the village: the one in this bed first, then those
        /// without a bed, then the rest, each group by name.</summary>
        internal static List<VillagerRecord> Candidates()
        {
            if (_village == null) return new List<VillagerRecord>();
            double now = VillageHome.Now;
            double day = VillageHome.DayLength;
            return VillageHome.Peek(_village)
                .Where(v => v.IsAlive && !FamilyRules.IsChild(v, now, day))
                .OrderBy(v => v.BedId == _bedId ? 0 : v.BedId.Length == 0 ? 1 : 2)
                .ThenBy(v => v.Name)
                .ToList();
        }

        private static void Build()
        {
            _root = Ui.Panel("TXCV_BedPanel", W, H);
            Transform t = _root.transform;

            _title = Ui.Label(t, "", 0f, 100f, 460f, 40f, 24, Ui.Orange, TextAnchor.MiddleCenter);

            Ui.Button(t, "Bed <", -190f, 40f, 44f, () => Cycle(-1), "<");
            // H is used here as the label width, 300.
            _who = Ui.Label(t, "", 0f, 40f, H, 30f, 20, Ui.Orange, TextAnchor.MiddleCenter);
            Ui.Button(t, "Bed >", 190f, 40f, 44f, () => Cycle(1), ">");

            _info = Ui.Label(t, "", 0f, -20f, 460f, 60f, 15, Ui.Soft, TextAnchor.UpperCenter);

            Ui.Button(t, "Bed give", -90f, -100f, 200f, Give, "Sleeps here");
            Ui.Button(t, "Close bed", 110f, -100f, 140f, Close, "Close");

            _root.SetActive(false);
        }

        private static void Cycle(int step)
        {
            int n = Candidates().Count;
            if (n == 0) return;
            // The double modulo keeps the result non-negative: with n = 3, stepping back from 0
            // gives ((0 - 1) % 3 + 3) % 3 = 2.
            _index = ((_index + step) % n + n) % n;
            Refresh();
        }

        private static void Give()
        {
            List<VillagerRecord> candidates = Candidates();
            if (Current == null || candidates.Count == 0) return;

            // The list may have shrunk since the last refresh, so the index is clamped before use.
            VillagerRecord chosen = candidates[Mathf.Clamp(_index, 0, candidates.Count - 1)];
            // Giving the bed to its own sleeper changes nothing and only closes the panel.
            if (chosen.BedId == _bedId) { Close(); return; }

            // The change goes out as an RPC on the banner with the villager's id and this bed's
            // id.
            _village!.InvokeBannerRpc("TXCV_Bed", chosen.Id, _bedId);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"{chosen.Name} sleeps here now.", 0);
            Close();
        }

        /// <summary>Refills the panel's text from the village's records.</summary>
        private static void Refresh()
        {
            if (Current == null || _village == null) return;

            List<VillagerRecord> candidates = Candidates();
            VillagerRecord? here = candidates.FirstOrDefault(x => x.BedId == _bedId);

            _title!.text = here != null ? $"{here.Name}'s bed" : "Free villager bed";

            if (candidates.Count == 0)
            {
                _who!.text = "No one";
                _info!.text = "Nobody lives in this village yet.";
                return;
            }

            // The clamp keeps the index valid after villagers die or grow up between refreshes.
            _index = Mathf.Clamp(_index, 0, candidates.Count - 1);
            VillagerRecord v = candidates[_index];
            _who!.text = v.Name;

            IReadOnlyList<VillagerRecord> villagers = VillageHome.Peek(_village);
            string where = v.BedId == _bedId
                ? "Sleeps here."
                : v.BedId.Length == 0
                    ? "Has no bed."
                    : VillageHome.TryBedPos(v.BedId, out Vector3 bed)
                        ? $"Sleeps in a bed {VillageRules.DistanceXZ(Current.transform.position.x, Current.transform.position.z, bed.x, bed.z):0} m away."
                        : "Has a bed.";

            VillagerRecord? spouse = v.PartnerState == SocialRules.StateMarried
                ? villagers.FirstOrDefault(x => x.Id == v.Partner && x.IsAlive) : null;
            string who = (v.Female ? "A woman" : "A man")
                         + (spouse != null ? $", married to {spouse.Name.Split(' ')[0]} (comes along if there is a free bed in this room)" : "")
                         + ".";

            if (here != null && here != v)
            {
                // Describes who is displaced: the current sleeper either swaps into the shown
                // villager's bed or, when that villager has none, has to find another.
                who += $" {here.Name.Split(' ')[0]} {(v.BedId.Length > 0 ? $"takes {v.Name.Split(' ')[0]}'s bed" : "looks for another bed")}.";
            }

            _info!.text = $"{where} {who}  ({_index + 1} of {candidates.Count})";
        }

        /// <summary>
        /// Empty until Open sets it; the sorting and the labels compare against it.
        /// </summary>
        private static string _bedId = "";
    }
}
