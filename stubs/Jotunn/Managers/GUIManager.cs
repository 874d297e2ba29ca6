// Stand-in for Jotunn (Managers): GUIManager, the custom GUI layer, input blocking, the game's fonts by name and plain UI builders.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private const int UILayer = 5;

        private static GUIManager _instance;
        private static GameObject _customGUIFront;
        private static int _blockCount;

        public static GUIManager Instance => _instance ?? (_instance = new GUIManager());

        // A screen-covering canvas that mod windows are parented to; made on first use.
        public static GameObject CustomGUIFront
        {
            get
            {
                if (_customGUIFront == null)
                {
                    _customGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
                    _customGUIFront.layer = UILayer;
                    Canvas canvas = _customGUIFront.AddComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    canvas.sortingOrder = 2;
                    _customGUIFront.AddComponent<GraphicRaycaster>();
                    UnityEngine.Object.DontDestroyOnLoad(_customGUIFront);
                }
                return _customGUIFront;
            }
        }

        /// <summary>
        /// Here BlockInput only keeps a count and nothing in this stub reads it; Jotunn's
        /// BlockInput(true) stops player and camera input until a matching BlockInput(false).
        /// </summary>
        public static void BlockInput(bool block)
        {
            _blockCount = Math.Max(0, _blockCount + (block ? 1 : -1));
        }

        public Font AveriaSerif { get; } = new Font("AveriaSerifLibre-Regular");

        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");

        public Font Norse { get; } = new Font("Norse");

        public Font NorseBold { get; } = new Font("Norsebold");

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            // The draggable argument is ignored here; Jotunn makes the panel draggable when it is
            // true.
            GameObject panel = Element("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            // No sprite is set on this Image, while Jotunn gives the panel the game's wood panel
            // sprite.
            Image image = panel.AddComponent<Image>();
            image.type = Image.Type.Sliced;
            return panel;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height,
            bool addContentSizeFitter)
        {
            GameObject go = Element("Text", parent, anchorMin, anchorMax, position, width, height);
            // The outline, outlineColor and addContentSizeFitter arguments are ignored here;
            // Jotunn adds an Outline and a ContentSizeFitter when asked.
            Text t = go.AddComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            GameObject go = Element("Button", parent, anchorMin, anchorMax, position, width, height);
            Image image = go.AddComponent<Image>();
            image.type = Image.Type.Sliced;
            Button button = go.AddComponent<Button>();
            button.targetGraphic = image;
            Text label = Stretched("Text", go.transform).AddComponent<Text>();
            label.text = text;
            label.font = AveriaSerifBold;
            label.fontSize = 16;
            label.alignment = TextAnchor.MiddleCenter;
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = "",
            int fontSize = 16, float width = 0f, float height = 0f)
        {
            GameObject go = Element("InputField", parent, anchorMin, anchorMax, position, width, height);
            Image image = go.AddComponent<Image>();
            image.type = Image.Type.Sliced;
            // This Text is never assigned as the field's placeholder here, while Jotunn links it
            // to the InputField.
            Text placeholder = Stretched("Placeholder", go.transform).AddComponent<Text>();
            placeholder.text = placeholderText;
            placeholder.font = AveriaSerifBold;
            placeholder.fontSize = fontSize;
            Text shown = Stretched("Text", go.transform).AddComponent<Text>();
            shown.font = AveriaSerifBold;
            shown.fontSize = fontSize;
            InputField field = go.AddComponent<InputField>();
            field.targetGraphic = image;
            field.textComponent = shown;
            field.contentType = contentType;
            return go;
        }

        private static GameObject Element(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, float width, float height)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = UILayer;
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return go;
        }

        private static GameObject Stretched(string name, Transform parent)
        {
            GameObject go = Element(name, parent, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            return go;
        }
    }
}
