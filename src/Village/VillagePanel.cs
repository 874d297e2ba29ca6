/*
 * Builds and drives the village menu for one banner at a time. Open builds the widgets on first
 * use, records the banner in Current and blocks game input. Tick, called every frame, closes the
 * panel when the player moves away, dies, presses Escape or opens the game menu, and otherwise
 * runs Refresh every half second. Refresh reads the banner, its beds and its villagers and
 * rewrites every text, swatch and changing button label. The button handlers send requests through
 * the banner or remote calls, then reset the refresh countdown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using MELVINEX.Village.Core;
using MELVINEX.Village.Villagers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MELVINEX.Village.Village
{
    /// <summary>
    /// The village menu, opened on a banner. Everything the
    /// owner needs happens here: the name, the two colours, and the beds.
    /// </summary>
    internal static class VillagePanel
    {
        /// <summary>
        /// Panel size in pixels. Every element below is placed relative to the panel's centre, with
        /// positive y going up.
        /// </summary>
        private const float W = 560f;
        private const float H = 720f;

        private static readonly Color Orange = new Color(1f, 0.63f, 0.24f);

        /// <summary>
        /// Replaced as a whole on each Refresh with the beds found inside the current banner's
        /// circle.
        /// </summary>
        private static List<VillageBeds.BedInfo> _beds = new List<VillageBeds.BedInfo>();

        /// <summary>
        /// Created once by Build and afterwards only shown or hidden. Null means it has not been
        /// built yet.
        /// </summary>
        private static GameObject _root;
        private static InputField _name;
        private static Text _title;
        private static Text _c1Name, _c2Name;
        private static Text _area, _level;
        private static Text _bedSummary;
        private static Text _bedList;
        private static Text _villagerList;
        private static Text _recruitLabel;
        private static Text _alarmLabel, _callLabel;
        private static GameObject _call;
        private static Image _c1Swatch, _c2Swatch;
        /// <summary>
        /// Seconds until the next Refresh. Tick counts it down, and the button handlers reset it
        /// after sending a request.
        /// </summary>
        private static float _refresh;

        /// <summary>
        /// Non-null from Open until Close, which is exactly the span during which this panel holds
        /// the input block.
        /// </summary>
        public static VillageBanner Current { get; private set; }

        public static void Open(VillageBanner banner)
        {
            // A banner and Jotunn's front canvas are both needed, because Build parents the panel
            // to that canvas.
            if (banner == null || GUIManager.CustomGUIFront == null) return;
            if (_root == null) Build();
            // If Build left no panel, opening does nothing and input stays unblocked.
            if (_root == null) return;

            // Input is blocked only when going from closed to open. Switching straight to another
            // banner therefore does not block a second time, and the single unblock in Close
            // matches it.
            if (Current == null) GUIManager.BlockInput(true);
            Current = banner;
            _name.text = banner.VillageName;
            // With the countdown at zero, the first Tick refreshes again at once, on top of the
            // Refresh below.
            _refresh = 0f;
            _root.SetActive(true);
            Refresh();
        }

        public static void Close()
        {
            if (_root != null) _root.SetActive(false);
            // The panel is hidden even without a banner, but the unblock is skipped so it is never
            // released without a matching block.
            if (Current == null) return;
            Current = null;
            GUIManager.BlockInput(false);
        }

        /// <summary>Driven from Update, so it works in every mode.</summary>
        public static void Tick()
        {
            if (Current == null) return;
            var player = Player.m_localPlayer;
            // The 8 m limit is a straight 3D distance to the banner, unlike the flat XZ distance
            // that SetRally uses.
            if (_root == null || !Current.IsValid || player == null || player.IsDead()
                || Vector3.Distance(player.transform.position, Current.Position) > 8f
                || ZInput.GetKeyDown(KeyCode.Escape) || global::Menu.IsVisible())
            {
                Close();
                return;
            }

            _refresh -= Time.deltaTime;
            if (_refresh <= 0f)
            {
                // At 60 frames per second the countdown runs out after about 30 frames, so the
                // texts update twice a second.
                _refresh = 0.5f;
                Refresh();
            }
        }

        // -----------------------------------------------------------------

        private static void Build()
        {
            var gui = GUIManager.Instance;
            var parent = GUIManager.CustomGUIFront.transform;

            _root = gui.CreateWoodpanel(parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, W, H, false);
            _root.name = "TXCV_VillagePanel";
            var t = _root.transform;

            // The "Village" caption only lasts until the first Refresh replaces it with the
            // village name.
            _title = Label(t, "Village", -70f, 280f, 360f, 40f, 28, Orange, TextAnchor.MiddleCenter);
            Button(t, "Food & cook >", 185f, 280f, 150f, OpenFood);

            // ---------------------------------------------------- Name
            Label(t, "Name", -205f, 225f, 100f, 30f, 18, Color.white, TextAnchor.MiddleLeft);
            _name = gui.CreateInputField(t, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(10f, 225f), InputField.ContentType.Standard, "Village name", 18, 250f, 34f)
                .GetComponent<InputField>();
            // Typing is capped at VillageRules.MaxNameLength.
            _name.characterLimit = VillageRules.MaxNameLength;
            // Sends whatever is in the field. The title changes only when a later Refresh reads
            // the name back from the banner.
            Button(t, "Rename", 200f, 225f, 110f, () => Current?.RequestRename(_name.text));

            // ---------------------------------------------------- Colours
            ColorRow(t, "Main colour", 170f, out _c1Swatch, out _c1Name,
                d => Current?.RequestColors(Current.Color1 + d, Current.Color2));

            // Each arrow adds -1 or +1 to the stored index without wrapping it. SetColor runs the
            // index through VillageRules.WrapColor before indexing the palette.
            ColorRow(t, "Second colour", 120f, out _c2Swatch, out _c2Name,
                d => Current?.RequestColors(Current.Color1, Current.Color2 + d));

            // ---------------------------------------------------- Growth
            _level = Label(t, "", -70f, 78f, 370f, 46f, 12, Ui.Soft,
                anchor: TextAnchor.MiddleLeft);
            // The request is sent even when the level text lists blockers.
            // VillageLevels.RequestUpgrade makes the decision.
            Button(t, "Upgrade", 190f, 80f, 130f, () =>
            {
                if (Current != null) VillageLevels.RequestUpgrade(Current);
            });

            _area = Label(t, "", 0f, 42f, 500f, 26f, 16, Color.white);
            _bedSummary = Label(t, "", 0f, 12f, 500f, 26f, 17, Orange);

            Label(t, "Mark a free bed inside the circle with Shift + E. Each villager needs one ready bed.",
                0f, -20f, 500f, 36f, 14, Ui.Soft);

            // Anchored to the upper left and truncated at the bottom, so a long bed list shows
            // only the lines that fit in the 90-pixel box.
            _bedList = Label(t, "", 0f, -85f, 500f, 90f, 14, Color.white,
                anchor: TextAnchor.UpperLeft);

            // ---------------------------------------------------- Villagers
            Label(t, "Villagers", 0f, -140f, 500f, 24f, 17, Orange);
            _villagerList = Label(t, "", 0f, -200f, 500f, 95f, 14, Color.white,
                anchor: TextAnchor.UpperLeft);

            // ---------------------------------------------------- The village can defend itself
            Button(t, "Alarm", -120f, -280f, 220f, ToggleAlarm);
            // Find works because Button names every button "TXCV_" plus its caption. Changing a
            // caption here breaks the lookup.
            _alarmLabel = _root.transform.Find("TXCV_Alarm").GetComponentInChildren<Text>();

            Button(t, "Call soldiers home", 125f, -280f, 220f, CallHome);
            // Kept as a GameObject so Refresh can hide the whole button while no villager is
            // following anyone.
            _call = _root.transform.Find("TXCV_Call soldiers home").gameObject;
            _callLabel = _call.GetComponentInChildren<Text>();

            Button(t, "Recruit", -150f, -325f, 220f, Recruit);
            _recruitLabel = _root.transform.Find("TXCV_Recruit").GetComponentInChildren<Text>();
            Button(t, "Rally point here", 50f, -325f, 170f, SetRally);
            Button(t, "Close", 205f, -325f, 120f, Close);

            // Built hidden. Open shows it.
            _root.SetActive(false);
        }

        /// <summary>Switch over to the pantry panel of this village.</summary>
        private static void OpenFood()
        {
            var pantry = Current != null ? Current.Pantry : null;
            // Without a valid pantry nothing happens and this panel stays open.
            if (pantry == null || !pantry.IsValid) return;
            // Closing first clears Current and releases this panel's input block before the pantry
            // panel opens.
            Close();
            Food.PantryPanel.Open(pantry);
        }

        // -----------------------------------------------------------------

        private static Text Label(Transform parent, string text, float x, float y, float w, float h,
            int size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            // Centre anchors make x and y offsets from the parent's centre. Width and height come
            // from w and h.
            var t = GUIManager.Instance.CreateText(text, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(x, y), GUIManager.Instance.AveriaSerifBold, size, color, true, Color.black, w, h, false)
                .GetComponent<Text>();
            t.alignment = anchor;
            // Rich text must be on because Refresh colours parts of these strings with color and b
            // tags.
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            return t;
        }

        private static void Button(Transform parent, string text, float x, float y, float w, UnityAction onClick)
        {
            var b = GUIManager.Instance.CreateButton(text, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(x, y), w, 34f);
            // This name is what Build's Find calls search for, so captions must stay unique.
            b.name = "TXCV_" + text;
            b.GetComponent<Button>().onClick.AddListener(onClick);
        }

        /// <summary>One colour row: a name above a swatch with arrows either side.</summary>
        private static void ColorRow(Transform parent, string label, float y, out Image swatch, out Text name, Action<int> change)
        {
            // The row's parts are laid out left to right: caption, left arrow, swatch, colour
            // name, right arrow.
            Label(parent, label, -175f, y, 160f, 30f, 18, Color.white);

            Button(parent, label + " <", -40f, y, 44f, () => change(-1));

            var sw = new GameObject("Swatch", typeof(RectTransform), typeof(Image));
            sw.transform.SetParent(parent, false);
            var rt = (RectTransform)sw.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(25f, y);
            rt.sizeDelta = new Vector2(60f, 28f);
            swatch = sw.GetComponent<Image>();

            name = Label(parent, "", 115f, y, 100f, 30f, 17, Color.white);

            Button(parent, label + " >", 195f, y, 44f, () => change(1));

            // The children added here are, in order, the caption, the "<" button, the swatch, the
            // name label and the ">" button. The last child is therefore the right arrow and the
            // fourth from the end is the left arrow. Their captions become bare arrows, while
            // their object names keep the row label, so the two rows never share a name.
            foreach (var text in parent.GetChild(parent.childCount - 1).GetComponentsInChildren<Text>()) text.text = ">";
            foreach (var text in parent.GetChild(parent.childCount - 4).GetComponentsInChildren<Text>()) text.text = "<";
        }

        private static void Refresh()
        {
            if (Current == null || _root == null) return;

            // Taken fresh on every call, so beds marked or removed show up within half a second.
            _beds = VillageBeds.BedsIn(Current);

            _title.text = Current.VillageName;
            SetColor(_c1Swatch, _c1Name, Current.Color1);
            SetColor(_c2Swatch, _c2Name, Current.Color2);

            // A missing ZDO counts as zero wanderers.
            var wanderers = Current.Zdo?.GetInt("txcv_wanderers", 0) ?? 0;
            int limit = VillageHome.WandererLimit(Current);
            var alive = VillageHome.Alive(VillageHome.Load(Current));

            var blocked = VillageLevels.Check(Current);
            // When Check returns an empty string the next step is shown green as "(ready)";
            // otherwise the returned text is shown in red. At the top level only the final
            // sentence appears.
            _level.text = $"<color=#ffa040>{Current.Tier.Name}</color>. {alive} of {Current.Tier.MaxVillagers} villagers. "
                + (Current.Level >= VillageTiers.MaxLevel
                    ? "The biggest a village gets."
                    : "Next, " + VillageLevels.NextText(Current)
                      + (blocked.Length > 0 ? $" <color=#ff8060>({blocked})</color>" : " <color=#9fdf7f>(ready)</color>"));

            // The boss note is added only when the WanderersPerBoss setting is above zero.
            _area.text = $"Area {Current.Radius:0} m.   Wanderers {wanderers} of {limit} so far"
                + (VillageConfig.WanderersPerBoss.Value > 0 ? " (each boss defeated lets more come)." : ".");

            // ---------------------------------------------------- Beds
            int free = 0, total = 0;
            var sb = new StringBuilder();
            foreach (var bed in _beds)
            {
                // Ready beds count toward both free and total. Player-owned and invalid beds count
                // toward neither. Every other status counts toward total only. For example, two
                // ready beds, one claimed bed and one player bed give 2 ready of 3.
                if (bed.Status == BedStatus.Ready) { free++; total++; }
                else if (bed.Status != BedStatus.PlayerOwned && bed.Status != BedStatus.Invalid) total++;

                var owner = bed.Status == BedStatus.PlayerOwned && !string.IsNullOrEmpty(bed.OwnerName)
                    ? " (" + bed.OwnerName + ")" : "";
                // Green for ready, grey for beds that don't count, orange for counted beds that
                // are not ready.
                var colour = bed.Status == BedStatus.Ready ? "#9fdf7f"
                    : bed.Status == BedStatus.PlayerOwned || bed.Status == BedStatus.Invalid ? "#b0b0b0" : "#ffb060";

                // Each line shows the distance rounded to whole metres, the direction, and the
                // status text with its first letter raised to upper case, plus the owner's name on
                // player beds.
                sb.Append($"<color={colour}>Bed {bed.Distance:0} m {bed.Direction}. "
                    + $"{char.ToUpperInvariant(VillageRules.Describe(bed.Status)[0])}{VillageRules.Describe(bed.Status).Substring(1)}{owner}.</color>\n");
            }
            if (_beds.Count == 0) sb.Append("No beds inside the village yet.");

            // ---------------------------------------------------- Villagers
            var villagers = VillageHome.Load(Current);
            int aliveNow = VillageHome.Alive(villagers);

            // The villager count is set against ready beds, not the tier limit that the level text
            // shows.
            _bedSummary.text = $"Villager beds {free} ready of {total}   ·   Villagers {aliveNow} / {free}";
            _bedList.text = sb.ToString();

            var vs = new StringBuilder();
            foreach (var v in villagers)
            {
                // Remaining time is (StateUntil − Now) / DayLength, clamped at zero and shown with
                // one decimal. Half a day left shows "0.5 days", and an overdue return shows
                // "0.0".
                var state = v.State == VillagerState.Injured
                    ? $"<color=#ffb060>injured, {Mathf.Max(0f, (float)((v.StateUntil - VillageHome.Now) / VillageHome.DayLength)):0.0} days</color>"
                    : v.State == VillagerState.Dead ? "<color=#c06060>dead</color>"
                    : v.State == VillagerState.Arriving ? "on the way"
                    : v.State == VillagerState.Away ? $"<color=#8fc0ff>on an expedition, back in {Mathf.Max(0f, (float)((v.StateUntil - VillageHome.Now) / VillageHome.DayLength)):0.0} days</color>"
                    : v.State == VillagerState.Travelling ? $"<color=#8fc0ff>walking home, back in {Mathf.Max(0f, (float)((v.StateUntil - VillageHome.Now) / VillageHome.DayLength)):0.0} days</color>"
                    : v.Following != 0 ? $"<color=#8fc0ff>out with {PlayerName(v.Following)}</color>" : "at home";

                // What the villager is doing about food
                if (v.IsAlive && (v.State == VillagerState.Home || v.State == VillagerState.Arriving))
                    state += " · " + Food.MealTask.Describe(FoodRules.Level(VillageHome.Now, v.LastMeal, v.MealValue,
                        VillageHome.DayLength, v.Traits.Contains("Glutton")));

                // The "no bed" warning appears only for living villagers whose BedId is empty.
                vs.Append($"<b>{v.Name}</b> ({string.Join(", ", v.Traits)}) · health {v.MaxHealth} · strength {v.Strength} · {state}"
                    + (v.BedId.Length == 0 && v.IsAlive ? " · <color=#ffb060>no bed</color>" : "") + "\n");
            }
            if (villagers.Count == 0) vs.Append("Nobody lives here yet. Wanderers come to free villager beds, or recruit someone.");
            _villagerList.text = vs.ToString();

            // The price comes from the same RecruitCost call and inputs that Recruit uses to
            // charge, so the label matches what is taken.
            _recruitLabel.text = $"Recruit ({VillagerGen.RecruitCost(aliveNow, VillageConfig.RecruitBaseCost.Value)} coins)";
            _alarmLabel.text = Current.Alarm ? "<color=#ff9060>Sound the all-clear</color>" : "Ring the alarm bell";

            int following = 0;
            foreach (var v in villagers) if (v.Following != 0) following++;
            // Hidden entirely while no villager is following a player.
            _call.SetActive(following > 0);
            _callLabel.text = $"Call soldiers home ({following})";
        }

        private static void ToggleAlarm()
        {
            if (Current == null) return;
            Current.RequestAlarm(!Current.Alarm);
            // The next Refresh comes 0.3 s after the toggle, so the alarm label catches up
            // quickly.
            _refresh = 0.3f;
        }

        /// <summary>Rally the soldiers where the owner is standing. Standing at the banner returns to it.</summary>
        private static void SetRally()
        {
            var player = Player.m_localPlayer;
            if (Current == null || player == null) return;

            var pos = player.transform.position;
            // The distance is measured only in the horizontal plane, so standing on a floor or
            // slope above the ground still counts as inside.
            float dist = VillageRules.DistanceXZ(pos.x, pos.z, Current.Position.x, Current.Position.z);
            if (dist > Current.Radius)
            {
                player.Message(MessageHud.MessageType.Center, "The rally point must be inside the village.");
                return;
            }

            // Within 4 m of the banner, Vector3.zero is sent in place of a position, and the
            // message matches that with forming up at the banner.
            bool atBanner = dist < 4f;
            Current.RequestRally(atBanner ? Vector3.zero : pos);
            player.Message(MessageHud.MessageType.Center,
                atBanner ? "Soldiers form up at the banner when the bell rings." : "Soldiers form up here when the bell rings.");
        }

        private static void CallHome()
        {
            if (Current == null) return;
            int n = 0;
            foreach (var v in VillageHome.Load(Current))
            {
                if (v.Following == 0) continue;
                // Each following villager gets its own "follow" message with "0" as the value,
                // addressed by village and villager ID.
                VillagerRemote.Send(Current.Id, v.Id, "follow", "0", Current.Position);
                n++;
            }
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                n == 1 ? "A soldier is called home." : $"{n} soldiers are called home.");
            // When nobody was following, the message reads "0 soldiers are called home."
            _refresh = 0.5f;
        }

        private static void Recruit()
        {
            var player = Player.m_localPlayer;
            if (Current == null || player == null) return;

            var villagers = VillageHome.Load(Current);
            // The tier's limit and a free bed are checked before any coins are taken, so a
            // refusal costs nothing.
            if (VillageHome.Alive(villagers) >= Current.Tier.MaxVillagers)
            {
                player.Message(MessageHud.MessageType.Center, Current.VillageName + " is full. Upgrade the village first.");
                return;
            }
            if (VillageHome.FreeBeds(Current, villagers).Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "No free villager bed. Mark a bed with a roof first.");
                return;
            }

            // Computed only after both free checks pass. A cost of zero takes no coins but still
            // requires the inventory check below to pass.
            int cost = VillagerGen.RecruitCost(VillageHome.Alive(villagers), VillageConfig.RecruitBaseCost.Value);
            var inv = player.GetInventory();
            if (inv.CountItems("$item_coins") < cost)
            {
                player.Message(MessageHud.MessageType.Center, $"Recruiting costs {cost} coins.");
                return;
            }
            // Coins leave the inventory before the request is sent, and they are not returned
            // here.
            if (cost > 0) inv.RemoveItem("$item_coins", cost);

            Current.RequestRecruit("recruited");
            _refresh = 0.5f;
        }

        private static string PlayerName(long id)
        {
            // Only players returned by Player.GetAllPlayers can be named. Anyone else shows as "a
            // player".
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id) return p.GetPlayerName();
            return "a player";
        }

        private static void SetColor(Image swatch, Text name, int index)
        {
            // The palette entry supplies both the swatch colour and the name shown beside it.
            var c = VillageRules.Palette[VillageRules.WrapColor(index)];
            swatch.color = new Color(c.R, c.G, c.B);
            name.text = c.Name;
        }
    }
}
