/*
 * Builds a list of animal kinds from the scene's prefabs and caches it. Each adult prefab with
 * Tameable, Procreation, MonsterAI and Character, and without Growup, becomes a Kind holding its
 * foods, its breeding limits and the chain of young it turns into. All builds the list on first
 * access once ZNetScene exists. Of finds a kind by prefab name, and Counts matches either the
 * adult or one of its young stages.
 */
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village.Ranching
{
    /// <summary>Read from every tameable, breeding prefab on first use once the scene exists, so other mods' animals qualify too.</summary>
    internal static class Animals
    {
        public class Kind
        {
            public string Key = "", Name = "", Biome = "", Egg = "";
            public readonly List<string> Foods = new List<string>();
            public readonly HashSet<string> Young = new HashSet<string>(); // everything it may grow into, chain included
            public int MaxCreatures;
            public float Range;

            public string Label => PastureRules.KindLabel(Name, Biome);
            /// <summary>
            /// True for the adult prefab itself or for any egg or young stage in its chain.
            /// </summary>
            public bool Counts(string prefab) => prefab == Key || Young.Contains(prefab);
        }

        private static List<Kind> _all;
        public static List<Kind> All
        {
            get
            {
                // Nothing is cached while the scene is missing, so each call returns a new empty
                // list and a later call tries again.
                if (_all == null && ZNetScene.instance != null) { _all = Build(); }
                return _all ?? new List<Kind>();
            }
        }

        /// <summary>
        /// Null when no kind has this key.
        /// </summary>
        public static Kind Of(string key) => All.FirstOrDefault(k => k.Key == key);

        private static List<Kind> Build()
        {
            var list = new List<Kind>();
            foreach (GameObject g in ZNetScene.instance.m_prefabs)
            {
                // Prefabs with Growup are young stages, so they are skipped and only adults become
                // kinds.
                if (g == null || g.GetComponent<Tameable>() == null || g.GetComponent<Growup>() != null) { continue; }
                Procreation breed = g.GetComponent<Procreation>();
                MonsterAI ai = g.GetComponent<MonsterAI>();
                Character ch = g.GetComponent<Character>();
                if (breed == null || ai == null || ch == null) { continue; }

                var k = new Kind
                {
                    Key = g.name,
                    Biome = PastureRules.BiomeOf(g.name),
                    Name = Localization.instance != null ? Localization.instance.Localize(ch.m_name) : g.name,
                    MaxCreatures = breed.m_maxCreatures,
                    Range = breed.m_totalCheckRange,
                };
                foreach (ItemDrop d in ai.m_consumeItems)
                {
                    if (d != null) { k.Foods.Add(d.name); }
                }

                GameObject child = breed.m_offspring;
                // Walks the offspring chain through egg and grow-up stages. The guard stops it
                // after 4 steps, or when the chain leads back to the adult, so a cycle cannot loop
                // forever.
                for (int guard = 0; child != null && guard < 4 && child.name != g.name; guard++)
                {
                    k.Young.Add(child.name);
                    var eg = child.GetComponent<EggGrow>();
                    var gu = child.GetComponent<Growup>();
                    if (eg != null)
                    {
                        // Only the first egg stage found is kept as Egg.
                        if (k.Egg.Length == 0) { k.Egg = child.name; }
                        child = eg.m_grownPrefab;
                    }
                    else if (gu != null) { child = gu.m_grownPrefab; }
                    else { break; }
                }

                // An empty name, or one still starting with "$" (not localized), leaves the kind
                // out.
                if (k.Name.Length > 0 && !k.Name.StartsWith("$"))
                {
                    list.Add(k);
                    VillagePlugin.Log.LogInfo($"[keeper] Kind {k.Key} ({k.Name}): breeds up to {k.MaxCreatures} within {k.Range:0} m; eats {string.Join(",", k.Foods)}; young {string.Join(",", k.Young.ToArray())}.");
                }
            }

            // Drop a kind whose young grow into another listed kind.
            list.RemoveAll(k => list.Any(o => o != k && k.Young.Contains(o.Key)));
            // Kinds are sorted by this biome order and then by name. A biome missing from the list
            // gets -1 and sorts first, while an empty biome gets 99 and sorts last.
            string[] order = { "Meadows", "Mountains", "Plains", "Mistlands", "Ashlands" };
            return list
                .OrderBy(k => k.Biome.Length == 0 ? 99 : System.Array.IndexOf(order, k.Biome))
                .ThenBy(k => k.Name)
                .ToList();
        }
    }
}
