// Stand-in for Unity (Font, TextAnchor, wrap modes, TextGenerator): fonts are named handles; text is measured by a plain estimate from font size and character count.
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1
    }

    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1
    }

    public sealed class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public TextAnchor textAnchor;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;
        public bool updateBounds;
    }

    public sealed class TextGenerator
    {
        private static readonly Regex u_tags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.Compiled);

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            // The font in the settings is never read, so every font measures alike; Unity measures
            // with the font's own glyph metrics.
            float scale = settings.scaleFactor > 0f ? settings.scaleFactor : 1f;
            float widest = 0f;
            foreach (string line in (str ?? "").Split('\n'))
            {
                widest = Mathf.Max(widest, u_Width(line, settings.fontSize, settings.richText));
            }
            return widest * scale;
        }

        internal static string u_Plain(string text, bool richText) => richText ? u_tags.Replace(text ?? "", "") : text ?? "";

        // Average glyph widths as a share of the font size: letters half an em, spaces less,
        // hair spaces almost nothing.
        internal static float u_Width(string text, int fontSize, bool richText)
        {
            float w = 0f;
            foreach (char c in u_Plain(text, richText))
            {
                w += c == '\u200A' ? 0.1f : c == ' ' ? 0.28f : 0.5f;
            }
            return w * fontSize;
        }

        // Lines the text takes when wrapped by words at the given width.
        internal static int u_Lines(string text, int fontSize, bool richText, float width)
        {
            int lines = 0;
            float space = u_Width(" ", fontSize, false);
            foreach (string paragraph in u_Plain(text, richText).Split('\n'))
            {
                lines++;
                float x = 0f;
                foreach (string word in paragraph.Split(' '))
                {
                    float ww = u_Width(word, fontSize, false);
                    if (x > 0f && x + space + ww > width)
                    {
                        lines++;
                        x = ww;
                    }
                    else
                    {
                        x += (x > 0f ? space : 0f) + ww;
                    }
                }
            }
            return lines;
        }
    }
}
