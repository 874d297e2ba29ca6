using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MELVINEX.Village.Gui
{
    // A chest lit by a pulsing warm light for a number of seconds.
    internal class Glow : MonoBehaviour
    {
        /// <summary>
        /// One glow per chest, so showing it again extends the timer instead of adding a second
        /// light.
        /// </summary>
        private static readonly Dictionary<Component, Glow> On = new Dictionary<Component, Glow>();
        private float _until;
        private Light _light;

        // Seconds of glow this referent still has. Zero when there is none.
        public static float Left(Component c)
        {
            return c != null && On.TryGetValue(c, out var g) && g != null
                ? Mathf.Max(0, g._until - Time.time) : 0;
        }

        /// <summary>
        /// Made as a child of the chest, so the light moves with it and goes when the chest is
        /// destroyed.
        /// </summary>
        public static void Show(Component c, float secs, float height = 1.4f)
        {
            if (c == null) return;
            if (!On.TryGetValue(c, out var g) || g == null)
            {
                var go = new GameObject("TXCV_Glow");
                go.transform.SetParent(c.transform, false);
                go.transform.localPosition = Vector3.up * height;
                g = go.AddComponent<Glow>();
                g._light = go.AddComponent<Light>();
                g._light.type = LightType.Point;
                g._light.color = new Color(1f, 0.78f, 0.35f);
                g._light.range = 5f;
                g._light.shadows = LightShadows.None;
                On[c] = g;
            }
            // A repeated call sets the end time afresh and may shorten a longer glow.
            g._until = Time.time + secs;
        }

        private void Update()
        {
            if (_until - Time.time <= 0f) { Destroy(gameObject); return; }
            // Pulses between 0.9 and 3.5, about 0.64 cycles per second.
            _light.intensity = 2.2f + 1.3f * Mathf.Sin(Time.time * 4f);
        }

        /// <summary>
        /// Runs on timeout and when the chest goes, so no stale entry lingers.
        /// </summary>
        private void OnDestroy()
        {
            // Drop every entry that points at this glow.
            foreach (var x in On.Where(x => x.Value == this).ToList()) On.Remove(x.Key);
        }
    }
}
