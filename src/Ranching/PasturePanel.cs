/*
 * One window is built on first use and reused for every pasture gate, with static fields holding
 * the labels, the keeper buttons and the pasture now shown (Current). Open shows it for a pasture
 * and redraws it at once. Tick, when called, closes it once the pasture is gone or Ui.ShouldClose
 * says so, and otherwise redraws it every half second. The kind arrows and keeper buttons only
 * send requests to the pasture and shorten the countdown, so the next Tick shows the result.
 * Refresh reads the pasture's shape, herd and keepers, and the village's living keeper records,
 * into the labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using MELVINEX.Village.Villagers;
using MELVINEX.Village.Village;
using UnityEngine;
using UnityEngine.UI;

namespace MELVINEX.Village.Ranching
{
    /// <summary>
    /// The window a player opens at a pasture gate: which animals it holds, whether its walls close, the herd it has now,
    /// and which keepers work it.
    /// </summary>
    internal static class PasturePanel
    {
        private const float W = 560f;
        private const float H = 520f;
        /// <summary>
        /// Only the first six living keepers of the village get a button; any more are not shown.
        /// </summary>
        private const int Keepers = 6;
        private static GameObject _root;
        private static Text _title, _kind, _state, _herd, _who;
        private static readonly GameObject[] _keeperBtn = new GameObject[Keepers];
        /// <summary>
        /// Refresh fills this, so each button slot maps to a villager id; a hidden slot holds null,
        /// and ToggleKeeper ignores it.
        /// </summary>
        private static readonly string[] _keeperId = new string[Keepers];
        /// <summary>
        /// Seconds left until Tick redraws the window.
        /// </summary>
        private static float _refresh;

        public static Pasture Current { get; private set; }

        public static void Open(Pasture p)
        {
            if (p == null || GUIManager.CustomGUIFront == null) return;
            if (_root == null) Build();
            // Input is blocked only when no pasture was open, so moving from one gate to another
            // does not block it twice; Close releases it once.
            if (Current == null) GUIManager.BlockInput(true);
            Current = p;
            p.Forget();
            _root.SetActive(true);
            Refresh();
        }

        public static void Close()
        {
            if (_root != null) _root.SetActive(false);
            // When nothing is open, Close returns before releasing input, so calling it twice does
            // not release input twice.
            if (Current == null) return;
            Current = null;
            GUIManager.BlockInput(false);
        }

        public static void Tick()
        {
            if (Current == null) return;
            if (_root == null || !Current.IsValid || Village.Ui.ShouldClose(Current.Position, 12))
            {
                Close();
                return;
            }
            _refresh -= Time.deltaTime;
            if (_refresh > 0) return;
            _refresh = 0.5f;
            Refresh();
        }

        private static void Build()
        {
            _root = Village.Ui.Panel("TXCV_PasturePanel", W, H);
            Transform t = _root.transform;
            _title = Village.Ui.Label(t, "", 0, 225, 500, 36, 26, Village.Ui.Orange, TextAnchor.MiddleCenter);
            Village.Ui.Label(t, "Animals", -205, 180, 100, 30, 18, Color.white, TextAnchor.MiddleLeft);
            Village.Ui.Button(t, "Kind <", -110, 180, 44, () => CycleKind(-1), "<");
            _kind = Village.Ui.Label(t, "", 40, 180, 240, 30, 18, Village.Ui.Orange, TextAnchor.MiddleCenter);
            Village.Ui.Button(t, "Kind >", 190, 180, 44, () => CycleKind(1), ">");
            _state = Village.Ui.Label(t, "", 0, 128, 500, 60, 15, Village.Ui.Soft, TextAnchor.UpperLeft);
            _herd = Village.Ui.Label(t, "", 0, 70, 500, 50, 15, Color.white, TextAnchor.UpperLeft);
            Village.Ui.Label(t, "Keepers (none ticked. Every animal keeper)", 0, 30, 500, 26, 17, Village.Ui.Orange, TextAnchor.MiddleLeft);
            for (int i = 0; i < Keepers; i++)
            {
                int idx = i;
                // The buttons form two columns, paired by row through integer division: slots 0
                // and 1 sit at -8, slots 2 and 3 at -46, and slots 4 and 5 at -84.
                _keeperBtn[i] = Village.Ui.Button(t, "Keeper " + (i + 1), i % 2 == 0 ? -125f : 125f, -8 - i / 2 * 38, 240, () => ToggleKeeper(idx), "");
            }
            _who = Village.Ui.Label(t, "", 0, -150, 500, 60, 14, Village.Ui.Soft, TextAnchor.UpperLeft);
            Village.Ui.Button(t, "Close", 0, -225, 140, Close, "Close");
            _root.SetActive(false);
        }

        private static void CycleKind(int step)
        {
            if (Current == null) return;
            // The leading "" stands for no kind, which the label shows as "(none)". An unknown
            // current key gives IndexOf -1, which is clamped to the first entry.
            var keys = new List<string> { "" }.Concat(Animals.All.Select(k => k.Key)).ToList();
            int i = Mathf.Max(0, keys.IndexOf(Current.KindKey));
            int n = keys.Count;
            // Wraps both ways, because C# % keeps the sign. With n = 4, i = 0 and step = -1: (-1 %
            // 4 + 4) % 4 = 3, the last kind.
            Current.RequestKind(keys[((i + step) % n + n) % n]);
            // The kind is only requested, so the window redraws soon after to show what the
            // pasture took.
            _refresh = 0.2f;
        }

        private static void ToggleKeeper(int i)
        {
            if (Current == null || string.IsNullOrEmpty(_keeperId[i])) return;
            // Asks to add the keeper when they are not listed and to remove them when they are.
            Current.RequestKeeper(_keeperId[i], !Current.Keepers.Contains(_keeperId[i]));
            _refresh = 0.2f;
        }

        private static void Refresh()
        {
            Pasture p = Current;
            if (p == null) return;
            VillageBanner v = p.Village;
            _title.text = "Pasture" + (v != null ? " · " + v.VillageName : "");

            Animals.Kind kind = p.Kind;
            _kind.text = kind != null ? kind.Label : "(none)";
            Pasture.Shape shape = p.Current;
            string shapeText;
            if (!shape.Closed)
            {
                // The problem text gets a capital first letter; an empty problem adds nothing
                // before the full stop.
                shapeText = "<color=#ff8060>Not a pasture yet. " + (shape.Problem.Length > 0 ? char.ToUpperInvariant(shape.Problem[0]) + shape.Problem.Substring(1) : "") + ".</color> Build a closed fence or wall round the ground with this gate in it.";
            }
            else
            {
                string room = kind != null
                    ? string.Format(" Room for {0} {1} (the game lets {2} breed within {3:0} m; young and eggs count). The keeper keeps the best pair to breed and culls the young once grown.",
                        Core.PastureRules.Capacity(kind.MaxCreatures, kind.Range, shape.Area), kind.Name.ToLowerInvariant(), kind.MaxCreatures, kind.Range)
                    : " Choose the animals it holds.";
                shapeText = string.Format("Closed, with {0:0} m² of ground.{1}", shape.Area, room);
            }
            _state.text = shapeText;

            if (kind != null && shape.Closed)
            {
                List<Character> herd = p.Herd(shape, kind);
                // Any animal without a Growup component counts as an adult; the rest count as
                // young.
                int adults = herd.Count(c => c.GetComponent<Growup>() == null);
                int young = herd.Count - adults;
                // Eggs are loose items whose prefab name matches the kind's egg. A kind with no
                // egg gives 0, and the egg count is left out of the text.
                int eggs = kind.Egg.Length > 0 ? p.Loose(shape).Count(d => Utils.GetPrefabName(d.gameObject) == kind.Egg) : 0;
                int hungry = herd.Count(c => { Tameable t = c.GetComponent<Tameable>(); return t != null && t.IsHungry(); });
                // At most six foods are listed, by their item names.
                string food = string.Join(", ", kind.Foods.Take(6).Select(Jobs.Stations.ItemName).ToArray());
                _herd.text = string.Format("Now {0} adult{1}, {2} young{3}; {4} hungry. Eats {5}.",
                    adults, adults == 1 ? "" : "s", young, kind.Egg.Length > 0 ? string.Format(", {0} egg{1}", eggs, eggs == 1 ? "" : "s") : "", hungry, food);
            }
            else _herd.text = "";

            List<Core.VillagerRecord> people = v != null ? VillageHome.Load(v).Where(x => x.IsAlive && x.Role == "keeper").ToList() : new List<Core.VillagerRecord>();
            List<string> keepers = p.Keepers;
            for (int i = 0; i < Keepers; i++)
            {
                // Slots past the number of keepers are hidden and their ids cleared, so a stale id
                // is never toggled.
                bool on = i < people.Count;
                _keeperBtn[i].SetActive(on);
                _keeperId[i] = on ? people[i].Id : null;
                if (on) Village.Ui.SetText(_keeperBtn[i], keepers.Contains(people[i].Id) ? "<color=#9fdf7f>[x] " + people[i].Name + "</color>" : "[ ] " + people[i].Name);
            }

            // Only keepers whose current KeeperJob is at this pasture and who report a status are
            // listed.
            List<string> doing = VillagerBody.All.Where(b => b != null && b.Role == "keeper" && b.Job is KeeperJob kj && kj.Pasture == p && b.Job.Status.Length > 0)
                .Select(b => b.VillagerName + " · " + b.Job.Status).ToList();
            _who.text = people.Count == 0 ? "No animal keeper in this village yet. Give a villager the job."
                : doing.Count > 0 ? string.Join("\n", doing.ToArray()) : "";
        }
    }
}
