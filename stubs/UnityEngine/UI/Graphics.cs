// Stand-in for Unity UI (Graphic, Image, Text, RectMask2D): what each graphic shows, held as data; no renderer.
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        private Color u_color = Color.white;

        public virtual Color color
        {
            get { return u_color; }
            set { u_color = value; }
        }

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        // Unity requires a RectTransform under every graphic.
        private void Awake()
        {
            if (!(transform is RectTransform))
            {
                gameObject.AddComponent<RectTransform>();
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
    }

    public class Text : MaskableGraphic
    {
        private string u_text = "";

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        public float lineSpacing { get; set; } = 1f;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        public virtual string text
        {
            get { return u_text; }
            set { u_text = value ?? ""; }
        }

        // Height of the laid-out text: lines (wrapped at the rect's width when wrapping) times
        // the line height.
        public float preferredHeight
        {
            get
            {
                RectTransform rt = rectTransform;
                float width = rt != null ? rt.rect.width : float.MaxValue;
                int lines = horizontalOverflow == HorizontalWrapMode.Wrap
                    ? TextGenerator.u_Lines(u_text, fontSize, supportRichText, width)
                    : TextGenerator.u_Plain(u_text, supportRichText).Split('\n').Length;
                // Each line counts as 1.15 times fontSize, whatever the font; Unity measures lines
                // with the font's own metrics.
                return lines * fontSize * 1.15f * lineSpacing;
            }
        }
    }

    /// <summary>
    /// This does no clipping, unlike Unity's RectMask2D, which hides child graphics that lie
    /// outside its rect.
    /// </summary>
    public class RectMask2D : MonoBehaviour
    {
    }
}
