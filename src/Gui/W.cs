/*
 * Builds parchment-styled UI widgets from Kit primitives and supplies a scroll container for them.
 * Each static method in W creates child objects under the given parent at top-left-relative
 * coordinates and wires any callbacks through Kit.Clickable and Kit.Hover. Many methods return a
 * width or the next Y so callers can chain widgets along a row or column. Widgets keep no state: a
 * click reports a value worked out from what the widget was built with, so repeated clicks before
 * the caller rebuilds send the same value. ScrollArea keeps its offset outside itself through a
 * getter and setter. Drag, wheel and Reveal each clamp that offset and call Apply to move the
 * content and thumb.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MELVINEX.Village.Gui
{
    // ============================================================
    // Widgets built on [Kit]: buttons, tags, bars, pickers, fields and switches.
    // ============================================================
    internal static class W
    {
        /// <summary>
        /// Paper falls to Button's default branch, and Button is also the only one that leaves
        /// Paper labels in their original case.
        /// </summary>
        public enum Style { Paper, Red, Outline, Dark, Gold, Green }

        /// <summary>A parchment-and-ink button. [Style] decides the palette.</summary>
        public static RectTransform Button(Transform parent, string name, string label,
            float x, float y, float w, float h, Style style, Action onClick, int size = 15,
            bool upper = true, bool enabled = true)
        {
            // Button sets these four together: body tint, border, label colour and the tint shown
            // on hover.
            Color fill, edge, text, hover;
            switch (style)
            {
                case Style.Red:
                    fill = Kit.Red; edge = Kit.RedDark; text = Kit.Cream; hover = Kit.RedHover;
                    break;
                case Style.Outline:
                    fill = Kit.Clear; edge = Kit.Red; text = Kit.Red; hover = Kit.A(Kit.Red, 0.08f);
                    break;
                case Style.Dark:
                    fill = Kit.Ink; edge = Kit.Ink; text = Kit.Paper; hover = Kit.BrownMid;
                    break;
                case Style.Gold:
                    fill = Kit.GoldFill; edge = Kit.GoldBorder; text = Kit.GoldText; hover = Kit.GoldFill;
                    break;
                case Style.Green:
                    fill = Kit.Green; edge = Kit.Ink; text = Kit.Cream; hover = Kit.A(Kit.Green, 0.85f);
                    break;
                default:
                    fill = Kit.Paper; edge = Kit.Brown; text = Kit.Ink; hover = Kit.PaperLight;
                    break;
            }
            // A disabled button ignores its style and uses a half-transparent paper fill with
            // faint edge and text. Hover equals fill, and no click handler is attached below.
            if (!enabled) { fill = Kit.A(Kit.Paper, 0.5f); edge = Kit.Faint; text = Kit.Faint; hover = fill; }

            // The body is a white sprite tinted by fill, with the border as a separate child
            // sprite. Tinting the body therefore leaves the border colour as it is.
            var r = Kit.Img(parent, "TXCV_" + name, x, y, w, h, Kit.Box(Color.white, Color.white, 0f, 3f), fill, true);
            Kit.Img(r.transform, "edge", 0f, 0f, w, h, Kit.Box(Kit.Clear, edge, 1.5f, 3f), Color.white, false);
            // Paper labels are never upper-cased or spaced, even with upper set. For example,
            // "Save" in Style.Red becomes Kit.Spaced("SAVE").
            var cap = upper && style != Style.Paper ? Kit.Spaced(label.ToUpperInvariant()) : label;
            Kit.Text(r.transform, "label", cap, 0f, 0f, w, h, size, text, Kit.Bold, TextAnchor.MiddleCenter);

            if (enabled && onClick != null)
            {
                Kit.Clickable(r.gameObject, onClick, r);
                // An outline button's body gets a near-zero-alpha white tint instead of its clear
                // fill. The hover swaps between that tint and an 8% red wash.
                if (style == Style.Outline) { r.color = new Color(1, 1, 1, 0.001f); Kit.Hover(r, new Color(1, 1, 1, 0.001f), Kit.A(Kit.Red, 0.08f)); }
                else Kit.Hover(r, fill, hover);
            }
            // Returns the body's RectTransform so the caller can move or resize the finished
            // button.
            return (RectTransform)r.transform;
        }

        /// <summary>A framed label on an opaque chip. Width measured from the text.</summary>
        public static float Tag(Transform parent, string text, float x, float y, Color color, bool filled)
        {
            // Tag text is always upper-cased and spaced, whatever case the caller passes.
            var cap = Kit.Spaced(text.ToUpperInvariant());
            // Width is the measured text at size 12 plus 12 px, which leaves 6 px on each side.
            // The value is returned so the caller can advance x past the tag.
            var w = Kit.Measure(cap, Kit.Bold, 12) + 12f;
            // A filled tag uses the colour for fill and edge with no border width. An outlined tag
            // uses an 8% tint with a 1 px edge.
            if (filled) Kit.Panel(parent, "tag", x, y, w, 18f, color, color, 0f);
            else Kit.Panel(parent, "tag", x, y, w, 18f, Kit.A(color, 0.08f), color, 1f);
            Kit.Text(parent, "tagt", cap, x, y, w, 18f, 12, filled ? Kit.Cream : color, Kit.Bold, TextAnchor.MiddleCenter);
            return w;
        }

        /// <summary>
        /// Cache of generated strip sprites, keyed by on * 100 + period. For example, Dotted's (1,
        /// 3) is key 103 and Dashed's (3, 6) is key 306.
        /// </summary>
        private static readonly Dictionary<int, Sprite> Patterns = new Dictionary<int, Sprite>();

        /// <summary>A framed status label on a faint tint. Width measured from the text.</summary>
        public static float StateTag(Transform parent, string text, float x, float y, Color color)
        {
            var cap = Kit.Spaced(text.ToUpperInvariant());
            // Same measuring as Tag, but with 11 px text, 14 px of padding and a 20 px height.
            var w = Kit.Measure(cap, Kit.Bold, 11) + 14f;
            Kit.Panel(parent, "state", x, y, w, 20f, Kit.A(color, 0.10f), color, 1f);
            Kit.Text(parent, "statet", cap, x, y, w, 20f, 11, color, Kit.Bold, TextAnchor.MiddleCenter);
            return w;
        }

        /// <summary>A V lying on its side. (cx,cy) is the point it points at.</summary>
        public static void Chevron(Transform parent, float cx, float cy, Color c, bool up = false)
        {
            // The 7×7 square is re-pivoted to its centre so the rotation below turns it in place
            // around (cx, cy).
            var g = Kit.Rect(parent, "chev", cx, cy, 7f, 7f);
            // Shifts the centre 2 px up in the normal case and 1 px down when up is set, relative
            // to -cy.
            g.pivot = new Vector2(0.5f, 0.5f); g.anchoredPosition = new Vector2(cx, -cy + (up ? -1 : 2));
            g.localRotation = Quaternion.Euler(0f, 0f, -45f);
            // Bar a runs along the square's bottom edge and bar b along its right edge, forming an
            // L. The -45° turn makes that corner the tip.
            var a = Kit.Img(g, "a", 0f, 5.5f, 7f, 1.5f, null, c);
            var b = Kit.Img(g, "b", 5.5f, 0f, 1.5f, 7f, null, c);
            // With up set, both bars are moved to the square's origin, so the L sits at the
            // opposite corner and the tip points the other way.
            if (up) { a.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, 0f);
                      b.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, 0f); }
        }

        /// <summary>A framed drop-down showing one line of the selected value.</summary>
        public static void Select(Transform parent, string name, string value, float x, float y, float w, float h,
            Action onClick, int size = 15)
        {
            var box = Kit.Img(parent, "TXCV_" + name, x, y, w, h, Kit.Box(Kit.Paper, Kit.Brown, 1.5f, 3f), Color.white, true);
            // The value text is clipped to w - 34, which leaves room for the chevron drawn 16 px
            // in from the right edge.
            Kit.Text(box.transform, "v", value, 12f, 0f, w - 34f, h, size, Kit.Ink, Kit.Bold, TextAnchor.MiddleLeft);
            Chevron(box.transform, w - 16f, h / 2f - 2f, Kit.Ink);
            if (onClick != null) { Kit.Clickable(box.gameObject, onClick, box); Kit.Hover(box, Color.white, new Color(1.02f, 1.02f, 1.02f)); }
        }

        /// <summary>A filled bar in a parchment gauge, with the label on the left and the value on the
        /// right above it. [dashed] draws an empty outlined gauge. Returns the next baseline.</summary>
        public static float Bar(Transform parent, string label, string value, float frac,
            float x, float y, float w, Color barColor, Color valueColor, bool dashed = false)
        {
            // The label and the value share the same 20 px row, one aligned left and the other
            // aligned right.
            Kit.Text(parent, "bl", Kit.Spaced(label.ToUpperInvariant()), x, y, w, 20f, 13,
                     dashed ? Kit.Muted : Kit.BrownMid, Kit.Bold, TextAnchor.MiddleLeft);
            Kit.Text(parent, "bv", value, x, y, w, 20f, dashed ? 15 : 16,
                     valueColor, dashed ? Kit.Medium : Kit.Bold, TextAnchor.MiddleRight);
            // The dashed gauge is only an outline and never draws a fill, whatever frac is.
            if (dashed) Kit.Panel(parent, "bar", x, y + 24f, w, 9f, Kit.Clear, Kit.Faint, 1f, 5f);
            else
            {
                Kit.Panel(parent, "bar", x, y + 24f, w, 9f, Kit.A(Kit.Brown, 0.14f), Kit.Hex("8a6a48"), 1f, 5f);
                // The fill sits 1 px inside the gauge and is (w - 2) × frac wide, never less than
                // 4 px. For example, w = 200 gives 99 at frac 0.5, 4 at frac 0.01 and the full 198
                // at frac 1.5.
                if (frac > 0f) Kit.Panel(parent, "fill", x + 1f, y + 25f,
                    Mathf.Max(4f, (w - 2f) * Mathf.Clamp01(frac)), 7f, barColor, barColor, 0f, 4f);
            }
            // 37 px is the 24 px label row and gap, the 9 px gauge, and 4 px of spacing.
            return y + 37f;
        }

        /// <summary>A thin gauge that fills from the left.</summary>
        public static void Progress(Transform parent, float x, float y, float w, float frac, Color color)
        {
            Kit.Panel(parent, "pg", x, y, w, 8f, Kit.A(Kit.Brown, 0.14f), Kit.Hex("8a6a48"), 1f, 4f);
            // Fractions at or below 0.001 draw no fill. Anything above draws at least 4 px. For
            // example, w = 100 and frac 0.02 give 4 px instead of 1.96.
            if (frac > 0.001f)
                Kit.Panel(parent, "pgf", x + 1f, y + 1f, Mathf.Max(4f, (w - 2f) * Mathf.Clamp01(frac)), 6f, color, color, 0f, 3f);
        }

        /// <summary>"Status ........ Acquaintance". The name is left-aligned, the value right-aligned
        /// with an optional note after it, and a dotted line runs underneath.</summary>
        public static float StatRow(Transform parent, string name, string value,
            float x, float y, float w, string note = null, Color? noteColor = null)
        {
            Kit.Text(parent, "sn", name, x, y, w, 26f, 16, Kit.Ink, Kit.Medium, TextAnchor.MiddleLeft);
            var right = x + w;
            // The note is placed flush right, and the value's box then shrinks by the note's width
            // plus a 6 px gap. For example, x = 0, w = 300 and a 40 px note put the note at
            // 260–300 and the value box at 0–254.
            if (note != null)
            {
                var nw = Kit.Measure(note, Kit.Medium, 13);
                Kit.Text(parent, "snn", note, right - nw, y, nw, 26f, 13, noteColor ?? Kit.Red, Kit.Medium, TextAnchor.MiddleRight);
                right -= nw + 6f;
            }
            Kit.Text(parent, "sv", value, x, y, right - x, 26f, 16, Kit.Ink, Kit.Bold, TextAnchor.MiddleRight);
            // The dotted rule sits on the last pixel of the 26 px row, and the row's height is
            // returned as the next baseline.
            Dotted(parent, x, y + 25f, w, Kit.Hex("a88d60"));
            return y + 26f;
        }

        public static void Dotted(Transform parent, float x, float y, float w, Color c)
        {
            // One lit pixel in every three.
            Line(parent, "dot", x, y, w, c, 1, 3);
        }

        public static void Dashed(Transform parent, float x, float y, float w, Color c)
        {
            // Three lit pixels in every six.
            Line(parent, "dash", x, y, w, c, 3, 6);
        }

        private static void Line(Transform parent, string name, float x, float y, float w, Color c, int on, int period)
        {
            // The 1 px-tall strip is tiled across the whole width w, repeating the pattern sprite.
            Kit.Img(parent, name, x, y, w, 1f, Pattern(on, period), c).type = Image.Type.Tiled;
        }

        /// <summary>A 1px tileable strip: [on] white then transparent, repeated. Graphic.color
        /// multiplies the texture, so only white with alpha works; coloured patterns would be muddy.</summary>
        private static Sprite Pattern(int on, int period)
        {
            var key = on * 100 + period;
            // The s != null check uses Unity's object equality, so a sprite destroyed since it was
            // cached is rebuilt.
            if (Patterns.TryGetValue(key, out var s) && s != null) return s;
            var tex = new Texture2D(period, 1, TextureFormat.RGBA32, false);
            // Point filtering keeps the dash edges hard, and Repeat wrapping lets the strip tile
            // seamlessly.
            tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Repeat;
            // The first on pixels are opaque white and the rest fully transparent. The Image tint
            // then supplies the colour.
            for (var i = 0; i < period; i++) tex.SetPixel(i, 0, i < on ? Color.white : new Color(1, 1, 1, 0f));
            tex.Apply();
            // The pivot is the top-left corner, at 100 pixels per unit.
            s = Sprite.Create(tex, new Rect(0, 0, period, 1), new Vector2(0f, 1f), 100f);
            Patterns[key] = s;
            return s;
        }

        /// <summary>A real text field on our box. [onEnd] runs when editing ends.</summary>
        public static InputField Input(Transform parent, string name, string value,
            float x, float y, float w, float h, int size, Font font, Action<string> onEnd,
            Color? border = null, int limit = 0, bool numbers = false, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            var box = Kit.Img(parent, "TXCV_" + name, x, y, w, h,
                Kit.Box(Kit.PaperLight, border ?? Kit.Brown, 1.5f, 3f), Color.white, true);
            // The text is inset 10 px on each side, and rich text is turned off so typed angle
            // brackets show as typed.
            var text = Kit.Text(box.transform, "text", "", 10f, 0f, w - 20f, h, size, Kit.Ink, font, anchor);
            text.supportRichText = false;
            var input = box.gameObject.AddComponent<InputField>();
            input.textComponent = text; input.targetGraphic = box;
            // A characterLimit of 0 means no length limit.
            input.transition = Selectable.Transition.None; input.characterLimit = limit;
            input.contentType = numbers ? InputField.ContentType.IntegerNumber : InputField.ContentType.Standard;
            input.lineType = InputField.LineType.SingleLine;
            input.caretColor = Kit.Ink; input.selectionColor = Kit.A(Kit.Red, 0.25f);
            input.text = value ?? "";
            // Exceptions from the caller's handler are logged here and do not propagate into the
            // event system's dispatch.
            input.onEndEdit.AddListener(s => { try { onEnd?.Invoke(s); } catch (Exception e) { VillagePlugin.Log.LogError("[ui] input: " + e); } });
            return input;
        }

        /// <summary>An amount in three joined parts, − nnn +.</summary>
        public static void Amount(Transform parent, string name, float x, float y, int value, Action<int> set, float h = 40f)
        {
            // The strip is 132 px wide: a 40 px minus button, a 52 px middle holding the field,
            // and a 40 px plus button starting at x + 92.
            Kit.Panel(parent, name + "_box", x, y, 132f, h, Kit.Paper, Kit.Brown, 1.5f, 3f);
            var dec = Kit.Img(parent, "TXCV_" + name + "_minus", x, y, 40f, h, null, Kit.Clear, true);
            Kit.Text(dec.transform, "m", "−", 0f, 0f, 40f, h, 20, Kit.Ink, Kit.Bold, TextAnchor.MiddleCenter);
            // Minus never goes below 1, so a value of 1 sends 1 again.
            Kit.Clickable(dec.gameObject, () => set(Mathf.Max(1, value - 1)), dec);
            Kit.Img(parent, "sep1", x + 40f, y + 1f, 1.5f, h - 2f, null, Kit.Brown);

            // A typed value is clamped to 1–99999 and capped at 5 characters. Empty or unparsable
            // text calls nothing.
            Input(parent, name + "_field", value.ToString(),
                  x + 46f, y + 5f, 40f, h - 10f, 17, Kit.Bold,
                  s => { if (int.TryParse(s, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var v)) set(Mathf.Clamp(v, 1, 99999)); },
                  Kit.Red, 5, true, TextAnchor.MiddleCenter);

            Kit.Img(parent, "sep2", x + 91f, y + 1f, 1.5f, h - 2f, null, Kit.Brown);
            var inc = Kit.Img(parent, "TXCV_" + name + "_plus", x + 92f, y, 40f, h, null, Kit.Clear, true);
            Kit.Text(inc.transform, "p", "+", 0f, 0f, 40f, h, 20, Kit.Ink, Kit.Bold, TextAnchor.MiddleCenter);
            // Plus adds one with no upper clamp, so 99999 becomes 100000.
            Kit.Clickable(inc.gameObject, () => set(value + 1), inc);
        }

        /// <summary>Mutually exclusive choices in one bordered strip. Returns total width.</summary>
        public static float Segments(Transform parent, string name, string[] items, int selected,
            float x, float y, float h, Action<int> pick, int size = 15, float pad = 18f)
        {
            var widths = new float[items.Length];
            var total = 0f;
            // Each segment is its text width plus pad on both sides. For example, text measuring
            // 30 px at pad 18 gives a 66 px segment.
            for (var i = 0; i < items.Length; i++) { widths[i] = Kit.Measure(items[i], Kit.Bold, size) + pad * 2f; total += widths[i]; }
            Kit.Panel(parent, name + "_box", x, y, total, h, Kit.Paper, Kit.Brown, 1.5f, 3f);
            var cx = x;
            for (var i = 0; i < items.Length; i++)
            {
                // idx is copied per iteration so each click lambda captures its own index instead
                // of the shared loop variable.
                var on = i == selected; var idx = i;
                var c = Kit.Img(parent, "TXCV_" + name + "_" + items[i], cx + 1f, y + 1f, widths[i] - 2f, h - 2f,
                    on ? Kit.Box(Kit.Red, Kit.Red, 0f, 2f) : null, on ? Color.white : Kit.Clear, true);
                Kit.Text(c.transform, "t", items[i], 0f, 0f, widths[i] - 2f, h - 2f, size, on ? Kit.Cream : Kit.Ink,
                         Kit.Bold, TextAnchor.MiddleCenter);
                // The selected segment has no click handler, so picking it again does nothing.
                if (!on && pick != null) Kit.Clickable(c.gameObject, () => pick(idx), c);
                // From the second segment on, a separator is drawn on the segment's left edge,
                // after the segment, so it renders above it.
                if (i > 0) Kit.Img(parent, "sep", cx, y + 1f, 1.5f, h - 2f, null, Kit.Brown);
                cx += widths[i];
            }
            return total;
        }

        /// <summary>A pill switch, red with a cream knob when on, parchment when off, with an
        /// optional label beside it.</summary>
        public static void Switch(Transform parent, string name, bool on, float x, float y, Action<bool> set,
            string label = null)
        {
            var track = Kit.Img(parent, "TXCV_" + name, x, y, 26f, 14f,
                Kit.Box(on ? Kit.Red : Kit.Hex("e9dcc0"), on ? Kit.RedDark : Kit.Faint, 1f, 7f), Color.white, true);
            // The knob sits at x 2 when off and x 13 when on.
            Kit.Img(track.transform, "knob", on ? 13 : 2, 2f, 10f, 10f,
                    Kit.Dot(10), on ? Kit.Cream : Kit.Paper);
            if (label != null)
                Kit.Text(parent, "swl", label, x + 32f, y - 3f, 60f, 20f, 13, on ? Kit.Red : Kit.Muted, Kit.Bold, TextAnchor.MiddleLeft);
            // The click reports the opposite of the state the switch was built with.
            if (set != null) Kit.Clickable(track.gameObject, () => set(!on), track);
        }

        /// <summary>A 38px round chevron button. Reports the toggle; who expands what is the
        /// caller's business.</summary>
        public static void Expander(Transform parent, string name, float x, float y, bool expanded, Action toggle)
        {
            var c = Kit.Img(parent, "TXCV_" + name, x, y, 38f, 38f,
                Kit.Box(expanded ? Kit.Ink : Kit.Paper, expanded ? Kit.Ink : Kit.Brown, 1.5f, 19f), Color.white, true);
            Chevron(c.transform, 19f, 19f, expanded ? Kit.Paper : Kit.Ink, expanded);
            Kit.Clickable(c.gameObject, toggle, c);
        }

        /// <summary>A sealing-wax seal with text upright on it.</summary>
        public static void Seal(Transform parent, string text, float x, float y, float d, int size)
        {
            // The seal sprite is generated for diameter d, and the text shares the same d-sized
            // square, centred on it.
            Kit.Img(parent, "seal", x, y, d, d, Kit.Seal(Kit.RedBright, Kit.Hex("7a1a10"), d), Color.white);
            Kit.Text(parent, "sealt", text, x, y, d, d, size, Kit.Cream, Kit.Bold, TextAnchor.MiddleCenter);
        }

        /// <summary>A small drawn quill: a rotated red nib above a short line. Clickable when
        /// [onClick] is given.</summary>
        public static void Quill(Transform parent, string name, float x, float y, float s, Action onClick)
        {
            var r = Kit.Rect(parent, "TXCV_" + name, x, y, s, s);
            // The transparent Image is the hit target passed to Clickable. The nib and line only
            // draw on top of it.
            var btn = r.gameObject.AddComponent<Image>(); btn.color = Kit.Clear;
            // The nib is 22% × 78% of s, re-centred at (0.5s, 0.42s down) and tilted -40°. For
            // example, s = 20 gives a 4.4 × 15.6 nib centred at (10, -8.4).
            var nib = Kit.Rect(r, "nib", s * 0.4f, 0f, s * 0.22f, s * 0.78f);
            nib.pivot = new Vector2(0.5f, 0.5f); nib.anchoredPosition = new Vector2(s * 0.5f, -s * 0.42f);
            nib.localRotation = Quaternion.Euler(0f, 0f, -40f);
            nib.gameObject.AddComponent<Image>().color = Kit.Red;
            // The underline sits 86% of the way down and spans 45% of s.
            Kit.Img(r, "line", 0f, s * 0.86f, s * 0.45f, 1.5f, null, Kit.Red);
            if (onClick != null) Kit.Clickable(r.gameObject, onClick, btn);
        }

        /// <summary>A sprite icon, or a stitched glyph when there is none, on a bordered square.</summary>
        public static Image Slot(Transform parent, string name, float x, float y, float size,
            Sprite icon, string stitch, Color? stitchColor = null, bool selected = false, bool faded = false)
        {
            var cell = Kit.Img(parent, "TXCV_" + name, x, y, size, size,
                Kit.Box(Kit.Paper, selected ? Kit.Red : Kit.Brown, selected ? 2f : 1.5f, 3f), Color.white, true);
            // Padding is 14% of the cell on each side. For example, size 50 gives a 7 px pad and a
            // 36 px icon.
            var pad = size * 0.14f;
            // A sprite wins over a stitch glyph. With neither, the cell is left empty. Faded
            // content is drawn at 35% alpha.
            if (icon != null)
                Kit.Img(cell.transform, "icon", pad, pad, size - pad * 2f, size - pad * 2f, icon,
                        faded ? new Color(1, 1, 1, 0.35f) : Color.white).preserveAspect = true;
            else if (stitch != null)
                Icons.Draw(cell.transform, stitch, pad, pad, size - pad * 2f, faded ? Kit.A(stitchColor ?? Kit.Ink, 0.35f) : stitchColor ?? Kit.Ink);
            return cell;
        }

        /// <summary>A small diamond, drawn as a rotated square.</summary>
        public static void Lozenge(Transform parent, float x, float y, Color c)
        {
            // The 8×8 square is re-pivoted to its centre at (x + 4, y + 4), so (x, y) is the
            // top-left of the square before it is rotated.
            var r = Kit.Rect(parent, "loz", x, y, 8f, 8f);
            r.pivot = new Vector2(0.5f, 0.5f); r.anchoredPosition = new Vector2(x + 4f, -(y + 4f));
            r.localRotation = Quaternion.Euler(0f, 0f, 45f);
            r.gameObject.AddComponent<Image>().color = c;
        }
    }

    // ============================================================
    // Scrolling by dragging and by the wheel. Unity's ScrollRect expects its own scrollbar kit,
    // so this container scrolls a child whose height it is told, and owns a thumb beside it.
    // ============================================================
    internal class ScrollArea : MonoBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Content is moved by Apply. Its anchoredPosition.y equals the offset, so a larger offset
        /// slides it further up.
        /// </summary>
        public RectTransform Content;
        /// <summary>
        /// Together these set the largest offset, max(0, ContentHeight - ViewHeight).
        /// </summary>
        public float ContentHeight, ViewHeight;
        /// <summary>
        /// The offset lives with the caller and is read and written only through these two
        /// delegates.
        /// </summary>
        public Func<float> GetOffset;
        public Action<float> SetOffset;
        /// <summary>
        /// Thumb is null until the content overflows the view by more than 1 px. TrackTop and
        /// TrackHeight give the parent-space Y range it travels over.
        /// </summary>
        public RectTransform Thumb;
        public float TrackTop, TrackHeight;

        private float _dragStartY, _dragStartOff;
        private bool _dragging;

        /// <summary>The pointer's Y in this area's local space.</summary>
        private float ViewY(PointerEventData e)
        {
            // Local Y grows upward in Unity, so moving the pointer up increases this value.
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform, e.position, e.pressEventCamera, out var l);
            return l.y;
        }

        public void OnBeginDrag(PointerEventData e)
        {
            // Only left-button drags over content that overflows by more than 1 px start a drag.
            // Otherwise _dragging stays false and OnDrag ignores the events.
            if (e.button != PointerEventData.InputButton.Left || ContentHeight <= ViewHeight + 1f) return;
            _dragging = true; _dragStartY = ViewY(e); _dragStartOff = GetOffset();
        }

        public void OnDrag(PointerEventData e)
        {
            if (!_dragging) return;
            // The content follows the pointer. For example, a start offset of 100 and a pointer
            // raised 30 px give 130 before clamping.
            var offset = _dragStartOff + (ViewY(e) - _dragStartY);
            var f = Mathf.Clamp(offset, 0f, Mathf.Max(0f, ContentHeight - ViewHeight));
            SetOffset(f); Apply();
        }

        public void OnEndDrag(PointerEventData e) { _dragging = false; }

        /// <summary>Builds the area and, when the content overflows, the track and thumb. [get]/[set]
        /// store the offset outside so it persists across rebuilds.</summary>
        public static ScrollArea Make(Transform parent, string name, float x, float y, float w, float h,
            float contentHeight, Func<float> get, Action<float> set, bool thumbRed = false)
        {
            var rt = Kit.Rect(parent, name, x, y, w, h);
            // RectMask2D clips the content to the view. The clear image is a raycast target so
            // drag and wheel events reach this area over empty space too.
            rt.gameObject.AddComponent<RectMask2D>();
            var img = rt.gameObject.AddComponent<Image>(); img.color = Kit.Clear; img.raycastTarget = true;
            // The content starts at the given height. Fit can resize it later from its children.
            var content = Kit.Rect(rt, "content", 0f, 0f, w, contentHeight);
            var area = rt.gameObject.AddComponent<ScrollArea>();
            area.Content = content; area.ContentHeight = contentHeight; area.ViewHeight = h;
            area.GetOffset = get; area.SetOffset = set;
            if (contentHeight > h + 1f)
            {
                // The track and thumb are children of the parent, 4 px right of the view, so the
                // mask does not clip them.
                Kit.Img(parent, "track", x + w + 4f, y, 4f, h, Kit.Box(Kit.A(Kit.Brown, 0.2f), Kit.Clear, 0f, 2f), Color.white);
                // The thumb height is proportional to the visible share, with a 30 px minimum. For
                // example, h = 300 with content 900 gives 100, while content 6000 gives 15, raised
                // to 30.
                var thumbH = Mathf.Max(30f, h * h / contentHeight);
                area.Thumb = Kit.Img(parent, "thumb", x + w + 3f, y, 6f, thumbH,
                    Kit.Box(thumbRed ? Kit.Red : Kit.Hex("8a6a48"), Kit.Clear, 0f, 3f), Color.white).rectTransform;
                area.TrackTop = y; area.TrackHeight = h;
                area.Grips(parent, x + w - 4f, y, h);
            }
            // Apply(false) places the content and thumb from the stored offset without writing a
            // clamped value back during construction.
            area.Apply(false);
            return area;
        }

        /// <summary>Sizes the content to its children once they are in place, and adds the track and
        /// thumb if it now overflows.</summary>
        public void Fit(Transform parent, float x, float y, float w)
        {
            var bottom = 0f;
            for (var i = 0; i < Content.childCount; i++)
            {
                if (!(Content.GetChild(i) is RectTransform rt)) continue;
                // A child's bottom is its downward distance (-anchoredPosition.y) plus its height.
                // For example, a child at -400 that is 30 tall reaches 430.
                bottom = Mathf.Max(bottom, -rt.anchoredPosition.y + rt.sizeDelta.y);
            }
            // An 8 px margin is added, and the content is never shorter than the view. In the
            // example above, that gives 438.
            ContentHeight = Mathf.Max(ViewHeight, bottom + 8f);
            Content.sizeDelta = new Vector2(Content.sizeDelta.x, ContentHeight);
            // A track and thumb are added only once. A thumb that already exists keeps the height
            // it was given earlier.
            if (ContentHeight > ViewHeight + 1f && Thumb == null)
            {
                Kit.Img(parent, "track", x + w + 4f, y, 4f, ViewHeight, Kit.Box(Kit.A(Kit.Brown, 0.2f), Kit.Clear, 0f, 2f), Color.white);
                var thumbH = Mathf.Max(30f, ViewHeight * ViewHeight / ContentHeight);
                Thumb = Kit.Img(parent, "thumb", x + w + 3f, y, 6f, thumbH,
                    Kit.Box(Kit.Hex("8a6a48"), Kit.Clear, 0f, 3f), Color.white).rectTransform;
                TrackTop = y; TrackHeight = ViewHeight;
                Grips(parent, x + w - 4f, y, ViewHeight);
            }
            Apply();
        }

        /// <summary>Wide invisible hit areas over the thin track and the thumb, handled by [ThumbDrag],
        /// so the bar is easy to grab.</summary>
        private void Grips(Transform parent, float x, float y, float h)
        {
            // The 20 px hit strip starts 4 px left of the view's right edge and covers the 4 px
            // track at x + w + 4.
            var track = Kit.Img(parent, "trackhit", x, y, 20f, h, null, Kit.Clear, true);
            var tg = track.gameObject.AddComponent<ThumbDrag>(); tg.Area = this; tg.IsTrack = true;

            // The grip spans -7 to 13 on the 6 px thumb, which centres it on the thumb's middle at
            // 3.
            var grip = Kit.Img(Thumb, "grip", -7f, 0f, 20f, Thumb.sizeDelta.y, null, Kit.Clear, true);
            grip.gameObject.AddComponent<ThumbDrag>().Area = this;
            // Moving the thumb last makes it draw and receive raycasts above the track hit strip
            // created just before it.
            Thumb.SetAsLastSibling();
        }

        public void OnScroll(PointerEventData e)
        {
            // Each wheel notch moves 60 px, and wheeling up lowers the offset toward the top. For
            // example, an offset of 100 and a delta of 1 give 40.
            var f = Mathf.Clamp(GetOffset() - e.scrollDelta.y * 60f, 0f, Mathf.Max(0f, ContentHeight - ViewHeight));
            SetOffset(f); Apply();
        }

        /// <summary>Scrolls just enough to show the Y rows [top, bottom] (in this area's space), so a
        /// focused input or an expanded section never lands below the edge. No-op if already visible.</summary>
        public void Reveal(float top, float bottom)
        {
            var o = GetOffset();
            // Example with a 300 px view at offset 100: rows 420–450 give 150, and rows 50–80 give
            // 50.
            if (top < o) o = top; else if (bottom > o + ViewHeight) o = bottom - ViewHeight;
            SetOffset(Mathf.Clamp(o, 0f, Mathf.Max(0f, ContentHeight - ViewHeight))); Apply();
        }
        /// <summary>
        /// Public calls write the clamped offset back to the caller's store.
        /// </summary>
        public void Apply() { Apply(true); }
        public void Apply(bool writeBack)
        {
            var max = Mathf.Max(0f, ContentHeight - ViewHeight);
            var off = Mathf.Clamp(GetOffset(), 0f, max);
            // Only the write-back path writes the clamped value back, so the stored offset always
            // ends up within [0, max].
            if (writeBack && off != GetOffset()) SetOffset(off);
            // This applies the same offset-to-position mapping described above for Content.
            Content.anchoredPosition = new Vector2(0f, off);
            if (Thumb != null)
            {
                // t runs from 0 at the top to 1 at the bottom. The thumb travels TrackHeight - th
                // and is negated because layout Y runs downward. For example, a 300 px track, a
                // 100 px thumb and an offset of 300 out of 600 put it 100 px below TrackTop.
                var th = Thumb.sizeDelta.y; var t = max > 0f ? off / max : 0f;
                Thumb.anchoredPosition = new Vector2(Thumb.anchoredPosition.x, -(TrackTop + (TrackHeight - th) * t));
            }
        }
    }
}
