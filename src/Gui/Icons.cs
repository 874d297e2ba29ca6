using UnityEngine;

namespace MELVINEX.Village.Gui
{
    // The Book's glyphs. The project has no art for them yet, so every name draws the same plain
    // mark: a stitched rounded square with the name's first letter in it.
    internal static class Icons
    {
        /// <summary>A size x size glyph placed like Kit.Rect (top-left, y down), tinted color.
        /// Any name draws, an unknown or empty one too.</summary>
        public static void Draw(Transform parent, string name, float x, float y, float size, Color color)
        {
            if (parent == null) return;
            string letter = string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();
            // A white frame tinted by the image colour, so one sprite serves every colour.
            var frame = Kit.Img(parent, "glyph_" + name, x, y, size, size, Kit.Box(Kit.Clear, Color.white, 1.5f, 3f), color);
            Kit.Text(frame.transform, "letter", letter, 0f, 0f, size, size, Mathf.Max(8, Mathf.RoundToInt(size * 0.55f)),
                color, Kit.Bold, TextAnchor.MiddleCenter);
        }

        /// <summary>The glyph name for a villager's role.</summary>
        public static string ForJob(string role)
        {
            switch (role)
            {
                case "tender": return "smelter";
                case "farmer": return "carrot";
                case "lumberjack": return "axe";
                case "fisher": return "fish";
                case "keeper": return "boar";
                case "cook": return "bowl";
                case "alchemist": return "bottle";
                case "soldier": return "wolf";
                case "child": return "hen";
                // idle (and the sorter, passed in as idle) tidies the chests.
                default: return "chest";
            }
        }
    }
}
