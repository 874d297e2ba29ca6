using System;
using System.Collections.Generic;
using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village.Village
{
    // The map pins: every known village gets one at its position with the banner icon and
    // a color from its palette. Client-only: the list from VillageNet is read.
    internal static class VillageMap
    {
        private class PinEntry
        {
            public Minimap.PinData Pin;
            public string Name;
            public Vector3 Pos;
            public int Color;
        }

        private static readonly Dictionary<string, PinEntry> Pins = new Dictionary<string, PinEntry>();
        private static Minimap _minimap;
        private static float _timer;

        // Once a second: adds, updates and removes pins to match the known villages.
        public static void Tick()
        {
            Minimap map = Minimap.instance;
            // A different Minimap instance means the old PinData now belong to a destroyed map, so
            // the entries are forgotten rather than removed.
            if (map != _minimap)
            {
                // A new map (new save): the pins are gone.
                Pins.Clear();
                _minimap = map;
            }
            if (map == null) return;
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = 1f;

            // With pins turned off or no list yet, nothing is wanted, so every existing pin is
            // removed below.
            bool show = VillageConfig.ShowMapPins.Value && VillageNet.HaveList;
            var wanted = new HashSet<string>();
            if (show)
            {
                foreach (VillageInfo v in VillageNet.Known)
                {
                    wanted.Add(v.Id);
                    if (Pins.TryGetValue(v.Id, out PinEntry e))
                    {
                        // A move of less than 1 m (squared distance under 1) keeps the pin and
                        // only tints it again, which avoids rebuilding it on tiny position
                        // changes.
                        if (e.Name == v.Name && (e.Pos - v.Pos).sqrMagnitude < 1f && e.Color == v.Color1)
                        {
                            Tint(e);
                            continue;
                        }
                        // A changed name, position or color is handled by replacing the pin, since
                        // its label is set only when the pin is added.
                        map.RemovePin(e.Pin);
                        Pins.Remove(v.Id);
                    }
                    Minimap.PinData p = map.AddPin(v.Pos, Minimap.PinType.Icon3, v.Name, false, false);
                    if (BannerPrefab.Icon != null) p.m_icon = BannerPrefab.Icon;
                    PinEntry pe = new PinEntry { Pin = p, Name = v.Name, Pos = v.Pos, Color = v.Color1 };
                    Pins[v.Id] = pe;
                    Tint(pe);
                }
            }
            // Removals are collected first because the dictionary cannot be changed while it is
            // being enumerated.
            var gone = new List<string>();
            foreach (KeyValuePair<string, PinEntry> kv in Pins)
            {
                if (!wanted.Contains(kv.Key)) gone.Add(kv.Key);
            }
            foreach (string id in gone)
            {
                map.RemovePin(Pins[id].Pin);
                Pins.Remove(id);
            }
        }

        // Debug readout: are the pins in place, and do they have a UI element?
        public static string DebugState()
        {
            int withUi = 0;
            foreach (PinEntry e in Pins.Values)
            {
                if (e.Pin != null && e.Pin.m_uiElement != null) withUi++;
            }
            return $"minimap={Minimap.instance != null} pins={Pins.Count} withIcon={withUi} " +
                   $"showPins={VillageConfig.ShowMapPins.Value} names=[{string.Join(", ", PinNames())}]";
        }

        private static IEnumerable<string> PinNames()
        {
            foreach (PinEntry e in Pins.Values)
            {
                yield return e.Name;
            }
        }

        // The pin icon is tinted with the village's palette color — gently, so the banner
        // icon stays readable.
        private static void Tint(PinEntry e)
        {
            // The icon element can be missing until the map has drawn the pin; the tint is then
            // applied again on a later tick.
            if (e.Pin?.m_iconElement == null) return;
            // The color index is wrapped into the palette's range so any stored value maps to one
            // of its entries.
            PaletteColor pc = VillageRules.Palette[VillageRules.WrapColor(e.Color)];
            // 0.6 of the way from white to the palette color keeps the icon lighter than the raw
            // color.
            e.Pin.m_iconElement.color = Color.Lerp(Color.white, new Color(pc.R, pc.G, pc.B), 0.6f);
            // Every client switches its own pin over to the banner icon.
            if (BannerPrefab.Icon != null && e.Pin.m_iconElement.sprite != BannerPrefab.Icon)
            {
                e.Pin.m_iconElement.sprite = BannerPrefab.Icon;
            }
        }
    }
}
