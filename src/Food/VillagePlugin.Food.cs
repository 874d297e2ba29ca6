/*
 * Builds, on first use, a cached list of dishes from the loaded game's prefabs and recipes, then
 * answers queries about it. Build reads cooking stations, then fermenters when Meads is set, then
 * cauldron recipes. The cauldron pass looks at the oven and fermenter inputs found by the first
 * two passes, so that order matters. All caches the list only after a successful build; until the
 * scene and ObjectDB are ready it returns a fresh empty list. Outputs, StepFor, How and
 * ForAlchemist all read All.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Object = UnityEngine.Object;
using UnityEngine;

namespace MELVINEX.Village.Food
{
/// <summary>Everything the village cooks, taken from the game's own recipes so a modded fish or
/// berry is cooked too: what goes in, what comes out, and where.</summary>
internal static class Cooking
{
    /// <summary>
    /// Read only inside Build, so changing it after All has cached the list changes nothing until
    /// the cache is cleared.
    /// </summary>
    public static bool Meads = true;
    /// <summary>
    /// One conversion or recipe: station and fermenter dishes get exactly one input with count 1,
    /// while cauldron dishes get every valid recipe requirement.
    /// </summary>
    public class Dish
    {
        /// <summary>
        /// Intermediate marks a cauldron recipe kept only because its non-food output feeds an oven
        /// or fermenter; Roast is set for Fire dishes.
        /// </summary>
        public bool Intermediate, Roast;
        public float CookTime;
        public CookKind Kind = CookKind.Cauldron;
        public string Output = "";
        /// <summary>
        /// Items per batch, at least 1: a fermenter's produced count or a cauldron recipe's amount.
        /// </summary>
        public int Amount = 1;
        /// <summary>
        /// Crafting station name token, filled only for cauldron dishes and localized by
        /// StationName.
        /// </summary>
        public string Station = "";
        public int StationLevel = 1;
        public List<KeyValuePair<string, int>> Inputs = new List<KeyValuePair<string, int>>();
    }
    private static List<Dish> _all;
    /// <summary>
    /// An empty ObjectDB item list means the game data has not loaded, so the empty result is not
    /// cached and a later call retries the build.
    /// </summary>
    public static List<Dish> All
    {get{if (_all != null) return _all; if (ZNetScene.instance == null || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return new List<Dish>(); _all = Build(); return _all;}}

    /// <summary>Edible outputs, best food value first.</summary>
    public static List<string> Outputs
    {get{return All.Where(d => !d.Intermediate).Select(d => d.Output).Distinct()
        .OrderByDescending(o => {ItemDrop.ItemData x = Foods.DataOf(o) ?? new ItemDrop.ItemData {m_shared = new ItemDrop.ItemData.SharedData()}; return Foods.Value(x);}).ToList();}}

    /// <summary>The cauldron recipe whose output is this item.</summary>
    public static Dish StepFor(string input)
    { return All.FirstOrDefault(d => d.Kind == CookKind.Cauldron && d.Output == input); }
    /// <summary>
    /// An empty Station gives the plain word "cauldron"; otherwise the token is localized when a
    /// Localization instance exists.
    /// </summary>
    private static string StationName(Dish d)
    { return !string.IsNullOrEmpty(d.Station) ? (Localization.instance != null ? Localization.instance.Localize(d.Station) : d.Station) : "cauldron"; }
    public static string How(Dish d)
    {
        // Each input becomes "count name", and the pairs are joined with " + ".
        string inp = string.Join(" + ", d.Inputs.Select(x => x.Value + " " + Jobs.Stations.ItemName(x.Key)).ToArray());
        string how;
        switch (d.Kind)
        {
            case CookKind.Fire:      how = "Roasted on a cooking station from " + inp + "."; break;
            case CookKind.Oven:      how = "Baked in an oven (fuelled with wood by the cook) from " + inp + "."; break;
            case CookKind.Fermenter: how = $"Fermented in a fermenter (under a roof) from {inp}; {d.Amount} per barrel. The alchemist makes them; meads go to the village chests."; break;
            default:                 how = "Made at the " + StationName(d) + " from " + inp + "."; break;
        }
        // Build gives oven and fermenter dishes a single input, so Inputs[0] is it; the extra
        // sentence appears only if some cauldron recipe produces that input.
        if (d.Kind == CookKind.Oven || d.Kind == CookKind.Fermenter)
        {   // the input of an oven or fermenter may itself come from a cauldron recipe.
            Dish step = StepFor(d.Inputs[0].Key);
            if (step != null) how += " The " + (d.Kind == CookKind.Fermenter ? "alchemist" : "cook") + " makes the " + Jobs.Stations.ItemName(step.Output)
                + " at the " + StationName(step) + " when the chests have none.";
        }
        return how;
    }
    /// <summary>Is this item the output or input of a fermenter recipe - the alchemist's
    /// business rather than the cook's?</summary>
    public static bool ForAlchemist(string output)
    { return All.Any(d => d.Kind == CookKind.Fermenter && (d.Output == output || d.Inputs[0].Key == output)); }
    /// <summary>Cooking and fermenting recipes, straight from the game's recipe lists.</summary>
    private static List<Dish> Build()
    {
        List<Dish> list = new List<Dish>();
        // 1) grills, ovens and smoke flags: their conversions.
        foreach (GameObject go in ZNetScene.instance.m_prefabs)
        {
            CookingStation st = go != null? go.GetComponent<CookingStation>() : null;
            if (st == null || st.m_conversion == null) continue;
            // A station that burns fuel without needing fire counts as an oven; every other
            // station, including one needing both fire and fuel, counts as a fire.
            CookKind kind = st.m_useFuel && !st.m_requireFire ? CookKind.Oven : CookKind.Fire;
            foreach (var c in st.m_conversion)
            {
                if (c == null || c.m_from == null || c.m_to == null) continue;
                // Station dishes are kept only when their output is food; fermenter conversions
                // below have no such filter.
                if (!Food.Foods.IsFood(c.m_to.m_itemData)) continue;
                // The same conversion found on several station prefabs yields one dish per kind,
                // output and input.
                if (list.Any(d => d.Kind == kind && d.Output == c.m_to.name && d.Inputs[0].Key == c.m_from.name)) continue;
                Dish d = new Dish {Output = c.m_to.name, Kind = kind, Roast = kind == CookKind.Fire, CookTime = c.m_cookTime};
                d.Inputs.Add(new KeyValuePair<string, int>(c.m_from.name, 1));
                list.Add(d);
            }
        }
        // 2) fermenters: their conversions, when meads are on.
        if (Meads)
        foreach (GameObject go in ZNetScene.instance.m_prefabs)
        {
            Fermenter f = go != null? go.GetComponent<Fermenter>() : null;
            if (f == null || f.m_conversion == null) continue;
            foreach (var c in f.m_conversion)
            {
                if (c == null || c.m_from == null || c.m_to == null) continue;
                if (list.Any(d => d.Kind == CookKind.Fermenter && d.Output == c.m_to.name && d.Inputs[0].Key == c.m_from.name)) continue;
                // Cook time is the fermenter's single duration, not per conversion; a produced
                // count of 0 becomes Amount 1.
                Dish d = new Dish {Output = c.m_to.name, Kind = CookKind.Fermenter, Amount = Mathf.Max(1, c.m_producedItems), CookTime = f.m_fermentationDuration};
                d.Inputs.Add(new KeyValuePair<string, int>(c.m_from.name, 1));
                list.Add(d);
            }
        }
        // 3) cauldron recipes whose output is edible, or food the oven/smoke flag needs.
        HashSet<string> cooked = new HashSet<string>(list.Where(d => d.Kind == CookKind.Oven || d.Kind == CookKind.Fermenter).Select(d => d.Inputs[0].Key));
        // The set holds every oven and fermenter input, letting a non-food cauldron recipe through
        // when another station consumes its output.
        foreach (Recipe r in ObjectDB.instance.m_recipes)
        {
            if (r == null || !r.m_enabled || r.m_item == null || r.m_craftingStation == null) continue;
            // The station is matched by a case-sensitive substring of its name token.
            if (!r.m_craftingStation.m_name.Contains("cauldron")) continue;
            bool eatable = Food.Foods.IsFood(r.m_item.m_itemData);
            bool used = cooked.Contains(r.m_item.name);
            if (!eatable && !used) continue;        // neither food nor a step another station needs
            if (r.m_requireOnlyOneIngredient) continue;                                 // pick-one-of-many: not this village's kettle
            // Only the first enabled cauldron recipe found for an output is kept.
            if (list.Any(d => d.Kind == CookKind.Cauldron && d.Output == r.m_item.name)) continue;
            Dish d = new Dish {Output = r.m_item.name, Kind = CookKind.Cauldron, Intermediate = !eatable,
                Amount = Mathf.Max(1, r.m_amount), Station = r.m_craftingStation.m_name, StationLevel = Mathf.Max(1, r.m_minStationLevel)};
            foreach (Piece.Requirement req in r.m_resources)
                if (req != null && req.m_resItem != null && req.m_amount > 0) d.Inputs.Add(new KeyValuePair<string, int>(req.m_resItem.name, req.m_amount));
            // Recipes with no requirement naming an item and a positive amount are dropped, so
            // every kept dish has at least one input.
            if (d.Inputs.Count > 0) list.Add(d);
        }
        VillagePlugin.Log.LogInfo($"Cook dishes found: {list.Count(d => d.Kind == CookKind.Fire)} to roast, {list.Count(d => d.Kind == CookKind.Oven)} to bake, "
            + $"{list.Count(d => d.Kind == CookKind.Cauldron && !d.Intermediate)} at the cauldron (+{list.Count(d => d.Intermediate)} steps), {list.Count(d => d.Kind == CookKind.Fermenter)} meads.");
        return list;
    }
}

/// <summary>
/// Cauldron is first and so is the default of Dish.Kind.
/// </summary>
internal enum CookKind { Cauldron, Fire, Oven, Fermenter }
}
