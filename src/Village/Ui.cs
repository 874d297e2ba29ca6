using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MELVINEX.Village.Village
{
    /// <summary>
    /// Small builders for the mod's own screens: panels as a child of Jotunn's HUD layer, and
    /// labels and buttons made by Jotunn's GUIManager.
    /// </summary>
    internal static class Ui
    {
        /// <summary>The accent orange used for titles and highlighted text.</summary>
        public static readonly Color Orange = new Color(1f, 0.63f, 0.24f);

        public static readonly Color Soft = new Color(0.85f, 0.85f, 0.85f);

        /// <summary>A themed window - Jotunn's own Woodpanel, not draggable - on the HUD's
        /// custom-GUI layer, centred.</summary>
        public static GameObject Panel(string name, float w, float h)
        {
            // Both anchors at the centre with a zero offset centre the panel on the HUD layer; the
            // final false makes it not draggable.
            var panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, w, h, false);
            panel.name = name;
            return panel;
        }

        /// <summary>A text inside a panel (Valheim's own serif face with an outline).</summary>
        public static Text Label(Transform parent, string text, float x, float y, float w, float h,
            int size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            GameObject go = GUIManager.Instance.CreateText(text, parent,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(x, y),
                GUIManager.Instance.AveriaSerifBold, size, color, true, Color.black, w, h, false);
            Text t = go.GetComponent<Text>();
            t.alignment = anchor;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Long text wraps horizontally but is cut at the bottom rather than spilling out of
            // the label.
            t.verticalOverflow = VerticalWrapMode.Truncate;
            return t;
        }

        /// <summary>
        /// The name gets a TXCV_ prefix for the GameObject; `shown` is the visible label, and the
        /// height is always 34.
        /// </summary>
        public static GameObject Button(Transform parent, string name, float x, float y, float w,
            UnityEngine.Events.UnityAction onClick, string shown)
        {
            GameObject go = GUIManager.Instance.CreateButton(shown, parent,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(x, y), w, 34f);
            go.name = "TXCV_" + name;
            go.GetComponent<Button>().onClick.AddListener(onClick);
            return go;
        }

        /// <summary>Changes a live button's label.</summary>
        public static void SetText(GameObject? button, string text)
        {
            // The label is found on a child of the button.
            Text? t = button != null ? button.GetComponentInChildren<Text>() : null;
            if (t != null)
            {
                t.supportRichText = true;
                t.text = text;
            }
        }

        /// <summary>True when a panel open on this location should close (the player walked away,
        /// died, hit Escape, or a menu took over the screen).</summary>
        public static bool ShouldClose(Vector3 pos, float maxDist = 8f)
        {
            Player? player = Player.m_localPlayer;
            // The default distance is 8 m, measured in 3D from the player to the given position.
            return player == null
                   || player.IsDead()
                   || Vector3.Distance(player.transform.position, pos) > maxDist
                   || ZInput.GetKeyDown(KeyCode.Escape, false)
                   || Menu.IsVisible();
        }
    }
}
