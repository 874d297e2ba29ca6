/*
 * Shows a radial overlay wheel that lets the local player pick a soldier formation or toggle
 * holding position. Tick is polled every frame: it opens the wheel on the configured key when no
 * other UI has focus, then animates it, maps the mouse bearing to a segment and commits through
 * Pick on a click, a second key press or key release. Open fills _options before Build draws one
 * segment per option, so Point, Pick and Build all index the same list. Sector images are
 * generated in code and cached. Close gives input back and restores the HUD hover name and
 * crosshair.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using MELVINEX.Village.Core;
using MELVINEX.Village.Villagers;
using UnityEngine;
using UnityEngine.UI;

namespace MELVINEX.Village.Gui
{
    internal static class FormationWheel
    {
        /// <summary>
        /// Size is the wheel's square side in layout units, Outer and Inner are the ring radii, and
        /// Gap is the angle in degrees left empty between neighbouring segments.
        /// </summary>
        private const float Size = 600f;
        private const float Outer = 250f;
        private const float Inner = 112f;
        private const float Gap = 2.5f;

        private static readonly Color SegFill = new Color(0.02f, 0.018f, 0.015f, 0.9f);
        private static readonly Color SegHot = new Color(0.2f, 0.14f, 0.07f, 0.95f);
        private static readonly Color Orange = new Color(0.91f, 0.64f, 0.24f, 1f);
        private static readonly Color Icon = new Color(0.95f, 0.93f, 0.88f, 1f);

        private static GameObject _root;
        private static RectTransform _wheel;
        private static CanvasGroup _group;
        private static Text _title;
        private static Text _name;
        /// <summary>
        /// Fills, Outline and Segs are parallel lists indexed like _options; Build clears and
        /// refills all three together.
        /// </summary>
        private static readonly List<Image> Fills = new List<Image>();
        private static readonly List<Image> Outline = new List<Image>();
        private static readonly List<RectTransform> Segs = new List<RectTransform>();
        /// <summary>
        /// -1 means no segment is hovered; _forced, set by OpenForTest, overrides the mouse in
        /// Point until Close resets it.
        /// </summary>
        private static int _hover = -1;
        private static int _forced = -1;
        private static List<Option> _options;
        private static float _openedAt;
        /// <summary>
        /// When true, releasing the key leaves the wheel open, and a click or a second key press
        /// picks instead.
        /// </summary>
        private static bool _sticky;
        /// <summary>
        /// Sector sprites keyed by "count:index:outline"; the angles are derived from count and
        /// index, so the key identifies the shape.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Sectors = new Dictionary<string, Sprite>();

        /// <summary>
        /// An option either carries a formation in F or has Hold set, which toggles hold instead of
        /// changing formation.
        /// </summary>
        private class Option
        {
            public string Name;
            public Formation? F;
            public bool Hold;
        }

        public static bool IsOpen => _root != null && _root.activeSelf;

        /// <summary>
        /// An unset key (MainKey None) disables the wheel entirely, including closing it.
        /// </summary>
        public static void Tick()
        {
            ConfigEntry<KeyboardShortcut> open = VillageConfig.FormationKey;
            if (open == null || open.Value.MainKey == KeyCode.None)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (!IsOpen)
            {
                if (player != null && open.Value.IsDown() && !Blocked())
                {
                    Open();
                }
                return;
            }
            // The wheel cannot outlive the player or coexist with the game menu, so it is
            // dismissed without a pick.
            if (player == null || player.IsDead() || Menu.IsVisible())
            {
                Close();
                return;
            }

            Animate();
            Point();
            // The release state is read up front because the branches below are exclusive and only
            // the last one uses it.
            bool released = open.Value.IsUp();

            // Order gives priority: Escape always cancels, then a left click picks, then the
            // sticky or release rules apply.
            if (ZInput.GetKeyDown(KeyCode.Escape, false))
            {
                Close();
            }
            else if (Input.GetMouseButtonDown(0))
            {
                Pick();
            }
            else if (_sticky)
            {
                if (open.Value.IsDown())
                {
                    Pick();
                }
            }
            else if (released)
            {
                // On release, a hovered segment is picked. A quick tap (released within 0.35 s,
                // e.g. at 0.2 s) makes the wheel sticky. A slower release with the pointer in the
                // dead zone closes it with no change.
                if (_hover >= 0)
                {
                    Pick();
                }
                else if (Time.unscaledTime - _openedAt < 0.35f)
                {
                    _sticky = true;
                }
                else
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// The wheel refuses to open while chat, console, text input, menu, inventory, store, book
        /// or the large map is showing.
        /// </summary>
        private static bool Blocked()
        {
            return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible()
                || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible()
                || Book.IsOpen || (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large);
        }

        /// <summary>
        /// The hold label reflects the current state, so the option reads "Follow me" while
        /// soldiers are holding. Build needs _options, so the list is made first. The final Animate
        /// runs with zero elapsed time, so the wheel starts fully transparent at 82% scale.
        /// </summary>
        private static void Open()
        {
            Kit.LoadFonts();
            _options = new List<Option>
            {
                new Option { Name = FormationRules.Name(Formation.Free), F = Formation.Free },
                new Option { Name = FormationRules.Name(Formation.Column), F = Formation.Column },
                new Option { Name = FormationRules.Name(Formation.ShieldWall), F = Formation.ShieldWall },
                new Option { Name = FormationRules.Name(Formation.Ring), F = Formation.Ring },
                new Option { Name = SoldierFormation.Holding ? "Follow me" : "Hold here", Hold = true }
            };
            Build();
            _root.SetActive(true);
            GUIManager.BlockInput(true);
            HoverText(false);
            _openedAt = Time.unscaledTime;
            _sticky = false;
            _hover = -1;
            Animate();
        }

        /// <summary>
        /// Sticky mode keeps the wheel open regardless of key state, and the forced index replaces
        /// mouse hovering.
        /// </summary>
        public static void OpenForTest(int hover)
        {
            if (!IsOpen)
            {
                Open();
            }
            _sticky = true;
            _forced = hover;
        }

        /// <summary>
        /// Safe to call when already closed; the early return keeps input blocking and HUD toggles
        /// balanced.
        /// </summary>
        public static void Close()
        {
            if (!IsOpen)
            {
                return;
            }
            _forced = -1;
            _root.SetActive(false);
            GUIManager.BlockInput(false);
            HoverText(true);
        }

        public static void PickForTest()
        {
            if (IsOpen)
            {
                Pick();
            }
        }

        private static void HoverText(bool on)
        {
            Hud hud = Hud.instance;
            if (hud != null && hud.m_hoverName != null)
            {
                hud.m_hoverName.gameObject.SetActive(on);
            }
            if (hud != null && hud.m_crosshair != null)
            {
                hud.m_crosshair.gameObject.SetActive(on);
            }
        }

        /// <summary>
        /// The hovered index is captured, and the wheel closes whatever follows, so clicking with
        /// nothing hovered only dismisses it. An out-of-range index is ignored.
        /// </summary>
        private static void Pick()
        {
            int pick = _hover;
            Close();
            if (pick < 0 || _options == null || pick >= _options.Count)
            {
                return;
            }
            Option chosen = _options[pick];
            if (chosen.Hold)
            {
                SoldierFormation.SetHold(!SoldierFormation.Holding);
            }
            else if (chosen.F != null)
            {
                SoldierFormation.Set(chosen.F.Value);
            }
        }

        /// <summary>
        /// Works in screen pixels from the screen centre, with a 40-pixel dead zone scaled against
        /// a 1080-pixel reference height.
        /// </summary>
        private static void Point()
        {
            Vector2 delta = (Vector2)Input.mousePosition - new Vector2(Screen.width / 2f, Screen.height / 2f);
            float scale = Screen.height / 1080f;
            int pick = -1;
            if (_forced >= 0 && IsOpen)
            {
                pick = _forced;
            }
            else if (delta.magnitude > 40f * scale)
            {
                // Atan2(x, y) measures clockwise from straight up, and segment i is centred at
                // i*each degrees. With 5 options (each = 72), pointing right gives 90/72 = 1.25,
                // so segment 1. Pointing at -10 degrees wraps to 350, and 350/72 = 4.86 rounds to
                // 5, which the modulo turns back into segment 0.
                float bearing = Mathf.Atan2(delta.x, delta.y) * Mathf.Rad2Deg;
                float each = 360f / _options.Count;
                pick = Mathf.RoundToInt(Mathf.Repeat(bearing, 360f) / each) % _options.Count;
            }
            // Styles are touched only when the hovered index changes.
            if (pick == _hover)
            {
                return;
            }
            _hover = pick;

            for (int i = 0; i < Segs.Count; i++)
            {
                bool on = i == _hover;
                Fills[i].color = on ? SegHot : SegFill;
                Outline[i].enabled = on;
                Segs[i].localScale = on ? new Vector3(1.04f, 1.04f, 1f) : Vector3.one;
            }
            // With nothing hovered, the centre label falls back to the current formation, with a
            // holding suffix.
            _name.text = _hover >= 0 ? _options[_hover].Name : FormationRules.Name(SoldierFormation.Mine) + (SoldierFormation.Holding ? " · holding" : "");
        }

        /// <summary>
        /// Ease-out over 0.14 s of unscaled time, so it runs while the game is paused. At t = 0.5,
        /// e = 0.75, giving alpha 0.75 and a scale factor of lerp(0.82, 1, 0.75) = 0.955. That
        /// factor is multiplied by root height / 1080 so the 600-unit wheel keeps its proportion on
        /// any resolution.
        /// </summary>
        private static void Animate()
        {
            float t = Mathf.Clamp01((Time.unscaledTime - _openedAt) / 0.14f);
            float e = 1f - (1f - t) * (1f - t);
            _group.alpha = e;
            float height = ((RectTransform)_root.transform).rect.height;
            float s = (height > 0 ? height / 1080f : 1f) * Mathf.Lerp(0.82f, 1f, e);
            _wheel.localScale = new Vector3(s, s, 1f);
        }

        /// <summary>
        /// The root canvas is created once and reused. Its children are rebuilt on every open
        /// because the hold label, icons and current-state marker depend on soldier state at that
        /// moment.
        /// </summary>
        private static void Build()
        {
            if (_root == null)
            {
                _root = new GameObject("TXCV_FormationWheel", typeof(RectTransform));
                _root.layer = GUIManager.CustomGUIFront.layer;
                RectTransform rt = (RectTransform)_root.transform;
                rt.SetParent(GUIManager.CustomGUIFront.transform, false);
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                Canvas canvas = _root.AddComponent<Canvas>();
                // The canvas sorts on its own at order 30001. blocksRaycasts is off because
                // selection comes from mouse geometry, not UI hits.
                canvas.overrideSorting = true;
                canvas.sortingOrder = 30001;
                _group = _root.AddComponent<CanvasGroup>();
                _group.blocksRaycasts = false;
            }

            for (int i = _root.transform.childCount - 1; i >= 0; i--)
            {
                Object.Destroy(_root.transform.GetChild(i).gameObject);
            }
            Fills.Clear();
            Outline.Clear();
            Segs.Clear();

            GameObject wg = new GameObject("wheel", typeof(RectTransform));
            wg.layer = _root.layer;
            _wheel = (RectTransform)wg.transform;
            _wheel.SetParent(_root.transform, false);
            _wheel.anchorMin = _wheel.anchorMax = _wheel.pivot = new Vector2(0.5f, 0.5f);
            _wheel.sizeDelta = new Vector2(Size, Size);

            int n = _options.Count;
            float each = 360f / n;
            // Holding suppresses the formation marker so only the hold option gets it. Otherwise
            // the formation's integer value is compared with each option's.
            int currentIndex = SoldierFormation.Holding ? -1 : (int)SoldierFormation.Mine;
            for (int i = 0; i < n; i++)
            {
                // Segment i spans its centre angle plus or minus half a share, trimmed by half the
                // gap on each side. With 5 options, i = 1 spans 37.25 to 106.75 degrees.
                float start = i * each - each / 2f + Gap / 2f;
                float end = i * each + each / 2f - Gap / 2f;
                RectTransform seg = Kit.Rect(_wheel, "seg" + i, 0f, 0f, Size, Size);
                seg.pivot = new Vector2(0.5f, 0.5f);
                seg.anchoredPosition = new Vector2(Size / 2f, -Size / 2f);
                // The fill and edge use the same sector shape. The edge stays hidden until Point
                // enables it for the hovered segment.
                Image fill = Kit.Img(seg, "fill", 0f, 0f, Size, Size, Sector(n, i, start, end, false), SegFill);
                Image edge = Kit.Img(seg, "edge", 0f, 0f, Size, Size, Sector(n, i, start, end, true), Orange);
                edge.enabled = false;
                Fills.Add(fill);
                Outline.Add(edge);
                Segs.Add(seg);

                // Icons sit on the mid-radius (250+112)/2 = 181, at the same angle as the segment
                // centre.
                float a = i * each * Mathf.Deg2Rad;
                float r = (Outer + Inner) / 2f;
                float cx = Size / 2f + Mathf.Sin(a) * r;
                float cy = Size / 2f - Mathf.Cos(a) * r;
                RectTransform icon = Kit.Rect(seg, "icon", cx - 36f, cy - 36f, 72f, 72f);
                Option opt = _options[i];
                if (opt.Hold)
                {
                    DrawHold(icon, SoldierFormation.Holding);
                }
                else
                {
                    DrawFormation(icon, opt.F.Value);
                }

                // && binds tighter than ||, so this reads as (formation matches current) or (hold
                // option while holding).
                bool isCurrent = opt.F != null && (int)opt.F == currentIndex || opt.Hold && SoldierFormation.Holding;
                if (isCurrent)
                {
                    Kit.Img(seg, "cur", cx - 4f, cy + 42f, 8f, 8f, Kit.Dot(8), Orange);
                }
            }

            // A dark disc behind the centre title and label.
            Kit.Img(_wheel, "hub", Size / 2f - 100f, Size / 2f - 100f, 200f, 200f, Kit.Dot(200), new Color(0.02f, 0.018f, 0.015f, 0.92f));
            _title = Kit.Text(_wheel, "title", "Soldiers", Size / 2f - 100f, Size / 2f - 40f, 200f, 30f, 20, Orange, Kit.Bold, TextAnchor.MiddleCenter);
            _name = Kit.Text(_wheel, "name", "", Size / 2f - 100f, Size / 2f - 8f, 200f, 50f, 24, Icon, Kit.Bold, TextAnchor.MiddleCenter, true);
            _name.text = FormationRules.Name(SoldierFormation.Mine) + (SoldierFormation.Holding ? " · holding" : "");
        }

        /// <summary>
        /// Centres a circle of diameter d on (x, y) in the parent's coordinates.
        /// </summary>
        private static void Dot(RectTransform p, float x, float y, float d, Color c)
        {
            Kit.Img(p, "d", x - d / 2f, y - d / 2f, d, d, Kit.Dot(d), c);
        }

        /// <summary>
        /// Each glyph is laid out inside the 72x72 icon box, with one larger orange dot among
        /// smaller icon-coloured ones or shield boxes.
        /// </summary>
        private static void DrawFormation(RectTransform p, Formation f)
        {
            switch (f)
            {
                case Formation.Free:
                    Dot(p, 36, 40, 12, Orange);
                    foreach (Vector2 o in new[] { new Vector2(14, 22), new Vector2(56, 16), new Vector2(60, 50), new Vector2(18, 60), new Vector2(38, 8) })
                    {
                        Dot(p, o.x, o.y, 9, Icon);
                    }
                    break;
                case Formation.Column:
                    Dot(p, 36, 8, 12, Orange);
                    for (int i = 0; i < 4; i++)
                    {
                        Dot(p, 36, 24 + i * 14, 9, Icon);
                    }
                    break;
                case Formation.ShieldWall:
                    for (int i = 0; i < 4; i++)
                    {
                        Kit.Img(p, "s", 4 + i * 17, 14, 13, 16, Kit.Box(Icon, Icon, 0f, 3f), Color.white);
                    }
                    Dot(p, 36, 52, 12, Orange);
                    break;
                case Formation.Ring:
                    Dot(p, 36, 36, 12, Orange);
                    for (int i = 0; i < 8; i++)
                    {
                        // Eight dots at 45-degree steps on a radius of 26 around the box centre
                        // (36, 36).
                        float a = i * Mathf.PI / 4f;
                        Dot(p, 36 + Mathf.Sin(a) * 26, 36 - Mathf.Cos(a) * 26, 9, Icon);
                    }
                    break;
            }
        }

        /// <summary>
        /// The glyph mirrors the option label: the first shape appears while not holding ("Hold
        /// here"), the rotated-bar shape while holding ("Follow me").
        /// </summary>
        private static void DrawHold(RectTransform p, bool holding)
        {
            if (!holding)
            {
                Kit.Img(p, "pole", 22, 6, 4, 60, null, Icon);
                Kit.Img(p, "flag", 26, 8, 28, 20, Kit.Box(Orange, Orange, 0f, 2f), Color.white);
                Kit.Img(p, "base", 12, 62, 24, 4, null, Icon);
                return;
            }
            Kit.Img(p, "shaft", 32, 26, 8, 40, null, Icon);
            for (int i = 0; i < 2; i++)
            {
                RectTransform bar = Kit.Rect(p, "h" + i, 0f, 0f, 30f, 8f);
                bar.pivot = new Vector2(0.5f, 0.5f);
                bar.anchoredPosition = new Vector2(36 + (i == 0 ? -9 : 9), -20f);
                bar.localRotation = Quaternion.Euler(0f, 0f, i == 0 ? 45 : -45);
                bar.gameObject.AddComponent<Image>().color = Icon;
            }
        }

        /// <summary>
        /// Rasterises a ring sector at half scale into a 300-pixel texture, so the radii become 125
        /// and 56 pixels. The texture is stretched over the 600-unit image.
        /// </summary>
        private static Sprite Sector(int n, int i, float a0, float a1, bool outline)
        {
            string key = n + ":" + i + ":" + outline;
            if (Sectors.TryGetValue(key, out Sprite hit))
            {
                return hit;
            }
            float scale = 0.5f;
            float outer = Outer * scale;
            float inner = Inner * scale;
            float half = 150f;
            int size = 300;
            float width = 3f * scale * 1.5f;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            Color[] pix = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - half;
                    float dy = y + 0.5f - half;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Texture row 0 is the bottom, so Atan2(dx, dy) gives the same
                    // clockwise-from-up bearing as Point.
                    float b = Mathf.Repeat(Mathf.Atan2(dx, dy) * Mathf.Rad2Deg, 360f);
                    float mid = (a0 + a1) / 2f;
                    float halfSpan = (a1 - a0) / 2f;
                    float da = Mathf.Abs(Mathf.DeltaAngle(b, mid));
                    // edge is the distance in pixels to the nearer straight side: the angular
                    // margin turned into an arc length at radius d. cap is the distance to the
                    // nearer circle, and raw, the smaller of the two, is positive inside the
                    // shape.
                    float edge = (halfSpan - da) * Mathf.Deg2Rad * d;
                    float cap = Mathf.Min(d - inner, outer - d);
                    float raw = Mathf.Min(edge, cap);
                    // Adding 0.5 before clamping gives about a one-pixel soft edge. For example,
                    // raw = 34 yields alpha 1, and raw = -0.5 yields 0.
                    float alpha = Mathf.Clamp01(raw + 0.5f);
                    if (outline)
                    {
                        // The outline keeps only a band about 2.25 pixels wide just inside the
                        // boundary. At raw = 34 this factor is clamp(2.25 - 34 + 0.5) = 0, so deep
                        // interior pixels vanish.
                        alpha *= Mathf.Clamp01(width - raw + 0.5f);
                    }
                    pix[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            tex.SetPixels(pix);
            tex.Apply();
            // Sprites and textures stay in the static cache for reuse on later opens.
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            Sectors[key] = sprite;
            return sprite;
        }
    }
}
