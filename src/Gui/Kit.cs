using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MELVINEX.Village.Gui
{
    // =========================================================================================
    // Kit.cs — the small UI toolkit the Books are built from.
    //
    // Unity's uGUI has no shapes, no gradients and no rotation on panels, so every surface on
    // this book is a hand-made sprite. They are generated once, cached and shared — one border
    // for every panel, one rod texture for every token.
    // =========================================================================================
    internal static class Kit
    {
        // --- palette ----------------------------------------------------------------------
        public static readonly Color Ink = Hex("2a1d14");
        public static readonly Color Brown = Hex("5a4128");
        public static readonly Color BrownMid = Hex("5a3a22");
        public static readonly Color Muted = Hex("8a7356");
        public static readonly Color Faint = Hex("b59a6c");
        public static readonly Color Line = Hex("c9b08a");
        public static readonly Color Vellum = Hex("ece0c0");
        public static readonly Color VellumEdge = Hex("e2d1aa");
        public static readonly Color Paper = Hex("f6eed8");
        public static readonly Color PaperLight = Hex("fbf5e4");
        public static readonly Color Cream = Hex("fbf1dc");
        public static readonly Color Red = Hex("8e2418");
        public static readonly Color RedHover = Hex("a32b1d");
        public static readonly Color RedDark = Hex("5e150c");
        public static readonly Color RedBright = Hex("c23a26");
        public static readonly Color Green = Hex("4a5e2a");
        public static readonly Color Blue = Hex("2f4f6a");
        public static readonly Color Navy = Hex("3d4a7a");
        public static readonly Color Orange = Hex("b0581f");
        public static readonly Color Tab = Hex("cdb68a");
        public static readonly Color GoldBorder = Hex("b9791f");
        public static readonly Color GoldFill = Hex("f3dca0");
        public static readonly Color GoldText = Hex("5a3a0a");
        public static readonly Color Clear = new Color(0, 0, 0, 0);

        public static Color Hex(string h, float a = 1f)
        {
            // Parses a six-digit RRGGBB string; alpha never comes from the string, only from the
            // argument. "2a1d14" gives r = 0x2a/255 ≈ 0.165.
            int v = Convert.ToInt32(h, 16);
            return new Color(((v >> 16) & 0xff) / 255f, ((v >> 8) & 0xff) / 255f, (v & 0xff) / 255f, a);
        }

        /// <summary>
        /// Color is a struct, so this changes a copy and the caller's colour stays as it was.
        /// </summary>
        public static Color A(Color c, float a) { c.a = a; return c; }

        /// <summary>Formats a number with the invariant culture.</summary>
        public static string F(double x, string fmt) => x.ToString(fmt, CultureInfo.InvariantCulture);

        /// <summary>A colour as a rich-text hex value, e.g. for a &lt;color=...&gt; tag.</summary>
        public static string Rich(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);

        // --- fonts: AveriaSerif is the body face; Norse is the runic face ------------------
        public static Font Regular, Medium, Bold, Uncial;
        private static bool _fontsTried;

        /// <summary>
        /// Load the game's own fonts after GUIManager is up. Done lazily because the first book
        /// can be opened well after mods load.
        /// </summary>
        public static void LoadFonts()
        {
            // Retries on every call until Regular is set, so an open before GUIManager has fonts
            // is tried again on the next open.
            if (_fontsTried && Regular != null) return;
            _fontsTried = true;
            GUIManager gui = GUIManager.Instance; if (gui == null) return;
            // Each face falls back to a neighbour, so Bold and Uncial are only null when both
            // Averia faces are null.
            Regular = gui.AveriaSerif ?? gui.AveriaSerifBold;
            Medium = Regular;          // One regular and its bold carry the whole book.
            Bold = gui.AveriaSerifBold ?? Regular;
            Uncial = gui.NorseBold ?? gui.Norse ?? Bold;
        }

        // --- generated sprites: the whole book is these plus text ------------------------

        // Sprites are drawn at twice their logical size.
        private const int S = 2;

        static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        /// <summary>
        /// A panel sprite: filled, bordered, corners rounded to radius, 9-sliced so the mesh
        /// stays tiny whatever size it is stretched to. Cached per fill, border, width and radius.
        /// </summary>
        public static Sprite Box(Color fill, Color border, float bw = 1.5f, float radius = 3f)
        {
            // Key colours are stored as Color32, so two fills that differ by less than one byte
            // step share a sprite.
            BoxKey key = new BoxKey(fill, border, bw, radius);
            if (BoxSprites.TryGetValue(key, out Sprite hit)) return hit;

            // A ring border needs the sprite to be more than two corners wide, whatever
            // radius was asked for — otherwise the 9-slice seams show through.
            float s = Mathf.Max(radius, bw) * S;
            // Border width is doubled for the same 2x drawing scale as s.
            float bwPx = bw * S;
            // Slice edge sits two pixels past the corner curve. For s = 6, edge = 8 and px = 18,
            // leaving a 2 px middle strip to stretch.
            int edge = Mathf.CeilToInt(s) + 2;
            int px = edge * 2 + 2;

            Texture2D tex = NewTex(px, px);
            Color[] cols = new Color[px * px];
            for (int y = 0; y < px; y++)
            for (int x = 0; x < px; x++)
            {
                float cx = x + 0.5f, cy = y + 0.5f;
                // Distance to the nearest rounded corner — rounded-rect SDF, positive inside.
                float dx = Mathf.Max(s - cx, cx - (px - s), 0f);
                float dy = Mathf.Max(s - cy, cy - (px - s), 0f);
                // Outside the corners the signed distance is the distance to the nearest texture
                // edge.
                float sd = dx > 0f && dy > 0f ? s - Mathf.Sqrt(dx * dx + dy * dy) : Mathf.Min(Mathf.Min(cx, px - cx), Mathf.Min(cy, px - cy));
                // The +0.5 puts the half-alpha point on the pixel centre, giving a one-pixel soft
                // edge.
                float a = Mathf.Clamp01(sd + 0.5f);                 // antialias the outer edge
                float inner = Mathf.Clamp01(sd - bwPx + 0.5f);      // and the fill/border seam
                // With no border the seam blend is skipped entirely, so the border colour never
                // shows.
                Color c = bwPx > 0f ? Color.Lerp(border, fill, inner) : fill;
                c.a *= a;
                cols[y * px + x] = c;
            }
            tex.SetPixels(cols); tex.Apply();

            // 200 pixels per unit against the 2x drawing gives 100 per logical unit, the same as
            // HGradient.
            Sprite sp = Sprite.Create(tex, new Rect(0, 0, px, px), new Vector2(0.5f, 0.5f), 200f, 0u,
                SpriteMeshType.FullRect, new Vector4(edge, edge, edge, edge));
            BoxSprites[key] = sp;
            return sp;
        }

        static readonly Dictionary<BoxKey, Sprite> BoxSprites = new Dictionary<BoxKey, Sprite>();
        private struct BoxKey : IEquatable<BoxKey>
        {
            public readonly Color32 F, B; public readonly float W, R;
            public BoxKey(Color32 f, Color32 b, float w, float r) { F = f; B = b; W = w; R = r; }
            public bool Equals(BoxKey o) => F.r == o.F.r && F.g == o.F.g && F.b == o.F.b && F.a == o.F.a
                && B.r == o.B.r && B.g == o.B.g && B.b == o.B.b && B.a == o.B.a && W == o.W && R == o.R;
            public override bool Equals(object o) => o is BoxKey k && Equals(k);
            public override int GetHashCode() => (F.r | F.g << 8 | F.b << 16 | F.a << 24) * 397
                ^ (B.r | B.g << 8 | B.b << 16 | B.a << 24) ^ W.GetHashCode() * 31 ^ R.GetHashCode() * 7;
        }

        /// <summary>
        /// A rod of leather with rounded end caps: a vertical ramp from a light tone through a
        /// middle brown to a dark one, edged with a darker rim. 9-sliced horizontally.
        /// </summary>
        public static Sprite Rod(float h)
        {
            // Cached by height only; every rod of one height shares a texture.
            string key = "rod" + h;
            if (Sprites.TryGetValue(key, out Sprite hit)) return hit;

            // h = 10 gives dia = 20, radius = 10, px = 42: two full caps plus a 2 px stretchable
            // middle.
            int dia = Mathf.RoundToInt(h * S), radius = dia / 2, px = dia * 2 + 2;
            Texture2D tex = NewTex(px, dia);
            Color hi = Hex("8a6040"), mid = Hex("4a2f1b"), lo = Hex("2e1c10"), rim = Hex("1e120a");

            for (int y = 0; y < dia; y++)
            {
                // 0 at the top row and near 1 at the bottom, because texture rows count upward
                // from the bottom.
                float depth = 1f - (y + 0.5f) / dia;
                // The first 60% blends light to middle, the rest middle to dark.
                Color unlit = depth < 0.6f ? Color.Lerp(hi, mid, depth / 0.6f) : Color.Lerp(mid, lo, (depth - 0.6f) / 0.4f);

                for (int x = 0; x < px; x++)
                {
                    float cx = x + 0.5f, cy = y + 0.5f;
                    // Nearest point on the axis between the two end caps.
                    float capped = Mathf.Max(radius - cx, cx - (px - radius), 0f);
                    float yc = cy - radius;
                    float d = radius - (float)Math.Sqrt(capped * capped + yc * yc);   // >0 inside

                    // The outer two pixels fade into the dark rim colour before the ramp shows.
                    Color c = Color.Lerp(rim, unlit, Mathf.Clamp01(d - 2f + 0.5f));
                    c.a = Mathf.Clamp01(d + 0.5f);
                    tex.SetPixel(x, y, c);
                }
            }
            tex.Apply();
            Sprite sp = Sprite.Create(tex, new Rect(0, 0, px, dia), new Vector2(0.5f, 0.5f), 200f, 0u,
                SpriteMeshType.FullRect, new Vector4(radius + 1, 0, radius + 1, 0));
            Sprites[key] = sp; return sp;
        }

        /// <summary>
        /// A horizontal two-colour ramp for the level bar — <paramref name="startAt"/> pins
        /// where the blend begins, so the same sprite serves a gradient (0) and one that starts
        /// solid (>0).
        /// </summary>
        public static Sprite HGradient(Color a, Color b, float startAt)
        {
            // Key uses Color.ToString, which rounds to a few decimals, so very close colours share
            // one sprite.
            string key = $"hg{a}{b}{startAt}";
            if (Sprites.TryGetValue(key, out Sprite hit)) return hit;
            const int n = 256;
            Texture2D tex = NewTex(n, 2);
            for (int x = 0; x < n; x++)
            {
                float t = (x + 0.5f) / n;
                // startAt of 1 or more makes every texel colour a; below that the division never
                // reaches zero.
                Color c = t <= startAt ? a : Color.Lerp(a, b, (t - startAt) / (1f - startAt));
                tex.SetPixel(x, 0, c); tex.SetPixel(x, 1, c);
            }
            tex.Apply();
            Sprite sp = Sprite.Create(tex, new Rect(0, 0, n, 2), new Vector2(0.5f, 0.5f), 100f);
            Sprites[key] = sp; return sp;
        }

        /// <summary>
        /// The saga's wax seal: circle, light-to-dark fill and a thin dashed cream ring
        /// inside its edge.
        /// </summary>
        public static Sprite Seal(Color light, Color dark, float d)
        {
            string key = $"seal{light}{dark}{d}";
            if (Sprites.TryGetValue(key, out Sprite hit)) return hit;
            // Diameter d in logical px, drawn at 2x like the other sprites.
            int px = Mathf.RoundToInt(d * S);
            Texture2D tex = NewTex(px, px);
            float r = px / 2f;
            Vector2 lightAt = new Vector2(px * 0.38f, px * 0.65f);
            Color cream = A(Cream, 0.55f);
            for (int y = 0; y < px; y++)
            for (int x = 0; x < px; x++)
            {
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                float dist = Vector2.Distance(p, new Vector2(r, r));
                // Light falls off from a point up and left of centre; t reaches 1 at about 0.56 of
                // the width away.
                float t = Mathf.Clamp01(Vector2.Distance(p, lightAt) / (px * 0.75f) / 0.75f);
                Color col = Color.Lerp(light, dark, t);
                // The ring sits 13 texture px inside the edge whatever the size, so small seals
                // get a relatively wide inset.
                float ring = r - 12f - 1f;
                if (Mathf.Abs(dist - ring) < 1.5f)
                {
                    // Angle shifted to 0..360 and divided into 40 steps; even steps are drawn,
                    // giving 20 dashes.
                    float ang = (Mathf.Atan2(p.y - r, p.x - r) * Mathf.Rad2Deg + 180f) / 9f; // one dash per 9°
                    bool on = ((int)ang) % 2 == 0;
                    col = Color.Lerp(col, new Color(cream.r, cream.g, cream.b), on ? cream.a : 0f);
                }
                col.a = Mathf.Clamp01(r - dist + 0.5f); // antialiased outer edge
                tex.SetPixel(x, y, col);
            }
            tex.Apply();
            Sprite sp = Sprite.Create(tex, new Rect(0, 0, px, px), new Vector2(0.5f, 0.5f), 200f);
            Sprites[key] = sp; return sp;
        }

        /// <summary>
        /// A tiny solid circle for the level nodes. Only ever tinted by whoever owns the
        /// child, hence plain white.
        /// </summary>
        public static Sprite Dot(float d)
        {
            string key = "dot" + d;
            if (Sprites.TryGetValue(key, out Sprite hit)) return hit;
            // Drawn at 4x (d * 2 * 2), with a 4 px floor so tiny dots still come out round. The
            // 400 px-per-unit below keeps its logical size at d.
            int px = Mathf.Max(4, Mathf.RoundToInt(d * 2f * 2f));
            Texture2D tex = NewTex(px, px); float r = px / 2f;
            for (int y = 0; y < px; y++)
            for (int x = 0; x < px; x++)
            {
                float dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(r, r));
                tex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(r - dist + 0.5f)));
            }
            tex.Apply();
            Sprite sp = Sprite.Create(tex, new Rect(0, 0, px, px), new Vector2(0.5f, 0.5f), 400f);
            Sprites[key] = sp; return sp;
        }

        private static Texture2D NewTex(int w, int h)
        {
            // No mipmaps. Clamp wrap stops sliced edges sampling the opposite side.
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }

        // --- layout primitives ------------------------------------------------------------

        /// <summary>
        /// A child placed by a TOP-LEFT corner, with y growing downward, so every page can be
        /// laid out in the same page coordinates.
        /// </summary>
        public static RectTransform Rect(Transform parent, string name, float x, float y, float w, float h)
        {
            // Takes the parent's layer so the new object renders with the rest of the book.
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            var rt = (RectTransform)go.transform;
            // Anchor and pivot at top-left, so (x, y) is the corner and a positive y moves down.
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            // worldPositionStays false keeps the anchored values as they were set instead of
            // converting them.
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>
        /// Stretches to the parent, shrunk by inset on all four sides.
        /// </summary>
        public static RectTransform Fill(Transform parent, string name, float inset = 0f)
        {
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            var rt = (RectTransform)go.transform; rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset); rt.offsetMax = new Vector2(-inset, -inset);
            return rt;
        }

        public static Image Img(Transform parent, string name, float x, float y, float w, float h,
            Sprite sprite, Color? color = null, bool raycast = false)
        {
            Image im = Rect(parent, name, x, y, w, h).gameObject.AddComponent<Image>();
            im.sprite = sprite; im.color = color ?? Color.white; im.raycastTarget = raycast;
            // Any sprite with a border is sliced; one without keeps the simple type.
            if (sprite != null && sprite.border != Vector4.zero) im.type = Image.Type.Sliced;
            return im;
        }

        /// <summary>
        /// A bordered panel. Border and radius are in logical px.
        /// </summary>
        public static Image Panel(Transform parent, string name, float x, float y, float w, float h,
            Color fill, Color border, float bw = 1.5f, float radius = 3f, bool raycast = false)
            => Img(parent, name, x, y, w, h, Box(fill, border, bw, radius), Color.white, raycast);

        // --- text --------------------------------------------------------------------------

        /// <summary>
        /// A text box placed like <see cref="Rect"/>, aligned within it by
        /// <paramref name="anchor"/> (middle-left by default), optionally wrapping.
        /// </summary>
        public static Text Text(Transform parent, string name, string text, float x, float y,
            float w, float h, int size, Color color, Font font = null, TextAnchor anchor = TextAnchor.MiddleLeft, bool wrap = false)
        {
            Text t = Rect(parent, name, x, y, w, h).gameObject.AddComponent<Text>();
            // Falls back to Regular, which is null until LoadFonts has found the game fonts.
            t.font = font ?? Regular; t.fontSize = size; t.color = color; t.alignment = anchor;
            // Without wrap, text overflows its box sideways rather than breaking lines.
            t.supportRichText = true; t.horizontalOverflow = wrap ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow; t.raycastTarget = false;
            t.lineSpacing = 1.0f; t.text = text;
            return t;
        }

        /// <summary>
        /// Text that fits its width: the size is shrunk step by step down to
        /// <paramref name="minSize"/>, and if it still does not fit, the text is cut short
        /// and ends in "...".
        /// </summary>
        public static Text TextFit(Transform parent, string name, string text, float x, float y,
            float w, float h, int size, int minSize, Color color, Font font = null, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            Font f = font ?? Regular;
            int s = size;
            while (s > minSize && Measure(text, f, s) > w) s--;
            string shown = text ?? "";
            // Only if the text is still too wide at the smallest size is it cut.
            if (Measure(shown, f, s) > w)
            {
                while (shown.Length > 1 && Measure(shown + "...", f, s) > w) shown = shown.Substring(0, shown.Length - 1);
                shown = shown.TrimEnd() + "...";
            }
            return Text(parent, name, shown, x, y, w, h, s, color, f, anchor);
        }

        private static TextGenerator _gen;

        /// <summary>
        /// The preferred single-line width of a string. The generator is shared and the widths
        /// are memoised by (string, font, size) — a pure function of those three inputs.
        /// </summary>
        public static float Measure(string text, Font font, int size)
        {
            // Empty text or a missing font measures 0, so TextFit never cuts it.
            if (string.IsNullOrEmpty(text) || font == null) return 0f;
            MeasureKey key = new MeasureKey(text, font, size);
            if (Measured.TryGetValue(key, out float hit)) return hit;
            TextGenerationSettings gs = new TextGenerationSettings
            {
                font = font, fontSize = size, scaleFactor = 1f, richText = true,
                textAnchor = TextAnchor.UpperLeft, color = Color.white,
                generationExtents = new Vector2(4000f, 200f), pivot = Vector2.zero,
                horizontalOverflow = HorizontalWrapMode.Overflow, verticalOverflow = VerticalWrapMode.Overflow,
                lineSpacing = 1f, generateOutOfBounds = true, updateBounds = true,
            };
            if (_gen == null) _gen = new TextGenerator();
            float w = _gen.GetPreferredWidth(text, gs);
            // Crude bound on memory: once past 4000 entries the whole cache is dropped and
            // refilled.
            if (Measured.Count > 4000) Measured.Clear();
            Measured[key] = w;
            return w;
        }

        private static readonly Dictionary<MeasureKey, float> Measured = new Dictionary<MeasureKey, float>();
        private struct MeasureKey : IEquatable<MeasureKey>
        {
            public readonly string Text; public readonly Font Font; public readonly int Size;
            public MeasureKey(string t, Font f, int s) { Text = t; Font = f; Size = s; }
            /// <summary>
            /// Fonts match by reference, so two font objects with the same face are cached apart.
            /// </summary>
            public bool Equals(MeasureKey o) => Size == o.Size && ReferenceEquals(Font, o.Font) && Text == o.Text;
            public override bool Equals(object o) => o is MeasureKey k && Equals(k);
            public override int GetHashCode() => ((Text.GetHashCode() * 31 + Size) * 31) + (Font != null ? Font.GetInstanceID() : 0);
        }

        /// <summary>
        /// A heading: uppercase, letter-spaced, with a 2px rule under it. A hair space is put
        /// between neighbouring non-space letters, which spaces the letters without a width
        /// measurement loop on every heading that is rebuilt on every refresh.
        /// </summary>
        public static float Heading(Transform parent, string text, float x, float y, float w, Color? color = null, string right = null)
        {
            // Text is uppercased before spacing. The object name uses the raw text.
            Text(parent, "H_" + text, Spaced(text.ToUpperInvariant()), x, y, w, 18, 12, color ?? Ink, Bold);
            if (right != null) Text(parent, "HR", Spaced(right.ToUpperInvariant()), x, y, w, 18, 11, Muted, Bold, TextAnchor.MiddleRight);
            Img(parent, "rule", x, y + 21, w, 2, null, Brown);
            // Returns the y just below the heading: 21 to the rule, 1 for its visible part, 8 of
            // gap.
            return y + 21f + 8f + 1f;
        }

        public static string Spaced(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length * 2);
            for (int i = 0; i < s.Length; i++)
            {
                sb.Append(s[i]);
                // Hair spaces only go between two non-space characters, so spaces between words
                // are left alone.
                if (i < s.Length - 1 && s[i] != ' ' && s[i + 1] != ' ') sb.Append('\u200A');
            }
            return sb.ToString();
        }

        // --- interaction ------------------------------------------------------------------

        /// <summary>
        /// Give a graphic a Button and hand it a callback. Navigation is killed because a cursor
        /// pad moving through the pills is fiddly and a tooltip firing off a keyboard focus is
        /// a surprise, not a feature.
        /// </summary>
        public static Button Clickable(GameObject go, Action onClick, Graphic target = null)
        {
            // Reuses an existing Button, so repeated calls add listeners and a click runs every
            // callback added.
            Button b = go.GetComponent<Button>() ?? go.AddComponent<Button>();
            // No built-in state tint; colour changes come from Hover alone.
            b.transition = Selectable.Transition.None;
            b.navigation = new Navigation { mode = Navigation.Mode.None };
            // A Graphic with raycasting off never takes clicks, so the target is switched on.
            if (target != null) { b.targetGraphic = target; target.raycastTarget = true; }
            b.onClick.AddListener(() =>
            {
                // Exceptions are logged rather than thrown, so a failing callback does not break
                // the event system for the next click.
                try { onClick(); }
                catch (Exception e) { VillagePlugin.Log.LogError("[ui] click: " + e); }
            });
            return b;
        }

        /// <summary>
        /// Hover tint: the graphic shows <paramref name="normal"/> and switches to
        /// <paramref name="hover"/> while the pointer is over it.
        /// </summary>
        public static void Hover(Graphic g, Color normal, Color hover)
        {
            // A second call reuses the component and only replaces its colours.
            HoverTint h = g.gameObject.GetComponent<HoverTint>() ?? g.gameObject.AddComponent<HoverTint>();
            h.Target = g; h.Normal = normal; h.Over = hover;
            g.color = normal;
        }
    }

    internal class HoverTint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Graphic Target;
        public Color Normal, Over;
        /// <summary>
        /// Colours are set on enter and exit only; a graphic whose pointer is over it when rebuilt
        /// starts at Normal.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { if (Target != null) Target.color = Over; }
        public void OnPointerExit(PointerEventData e) { if (Target != null) Target.color = Normal; }
    }
}
