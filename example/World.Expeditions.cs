/*
 * Fills in the food, a flint knife, a leather chest, a Karve boat and a long list of loot
 * materials and trophies. Each item is guarded by an ObjectDB lookup, so a name already present
 * keeps its existing prefab and values. The local Food function applies that check to consumables,
 * while the loot list applies it through a LINQ filter. The Karve gets no such check.
 */
using System.Linq;
using UnityEngine;

namespace Example
{
    public sealed partial class World
    {
        // What expeditions use: food and gear for the members' packs, a boat for sea trips, and
        // the items the trips bring home (the loot tables' prefabs), each added once.
        partial void VanillaExpeditions(PieceTable hammer)
        {
            // Adds a consumable with the given food value only when ObjectDB has no prefab of that
            // name. An item that already exists is never overwritten here.
            void Food(string name, float food)
            {
                if (ObjectDB.instance.GetItemPrefab(name) == null)
                    Item(name, ItemDrop.ItemData.ItemType.Consumable, 50).m_food = food;
            }
            // Berries and mushrooms all get food 10, while cooked meat below gets 30.
            foreach (string f in new[] { "Raspberry", "Blueberries", "Mushroom", "Honey", "Cloudberry", "MushroomJotunPuffs", "MushroomMagecap", "Vineberry" })
                Food(f, 10f);
            Food("CookedMeat", 30f);

            if (ObjectDB.instance.GetItemPrefab("KnifeFlint") == null)
            {
                ItemDrop.ItemData.SharedData knife = Item("KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
                knife.m_skillType = Skills.SkillType.Knives;
                knife.m_damages.m_slash = 10f;
                // m_useDurability makes the knife wear down as it is used.
                knife.m_useDurability = true;
            }
            if (ObjectDB.instance.GetItemPrefab("ArmorLeatherChest") == null)
                Item("ArmorLeatherChest", ItemDrop.ItemData.ItemType.Chest, 1).m_armor = 6f;

            // Unlike the items, the Karve is not looked up first. Every call builds it through
            // Piece and adds the result to the hammer's m_pieces, which holds what that table can
            // build.
            GameObject karve = Piece("Karve", new Vector3(3f, 1f, 8f), new Vector3(0f, 0.5f, 0f), typeof(Ship));
            karve.GetComponent<Piece>().m_name = "$ship_karve";
            hammer.m_pieces.Add(karve);

            string[] loot =
            {
                "Wood", "Stone", "Flint", "LeatherScraps", "DeerHide", "Feathers", "Resin", "Fish1", "RawMeat", "DeerMeat", "NeckTail", "QueenBee",
                "RoundLog", "CopperOre", "TinOre", "Thistle", "CarrotSeeds", "BoneFragments", "TrollHide", "Coins", "GreydwarfEye", "Fish5",
                "SurtlingCore", "AmberPearl", "Ruby", "IronScrap", "ElderBark", "Guck", "Bloodbag", "Entrails", "Ooze", "TurnipSeeds",
                "WitheredBone", "Chain", "SilverOre", "WolfPelt", "WolfFang", "Obsidian", "Crystal", "FreezeGland", "WolfMeat", "OnionSeeds",
                "Fish4_cave", "SilverNecklace", "BlackMetalScrap", "Barley", "Flax", "Needle", "LoxPelt", "LoxMeat", "Tar", "Fish7",
                "GoblinTotem", "YggdrasilWood", "Softtissue", "Carapace", "Mandible", "BlackMarble", "ScaleHide", "HareMeat", "ChickenMeat",
                "Fish12", "BlackCore", "DvergrKeyFragment", "Blackwood", "Grausten", "FlametalOreNew", "CharredBone", "AskHide", "AsksvinMeat",
                "MushroomSmokePuff", "Fish11", "MoltenCore", "CelestialFeather", "SerpentMeat", "SerpentScale", "Chitin", "Fish3", "Fish6", "Fish8"
            };
            // Where runs lazily, so each name is checked against ObjectDB just before its own Item
            // call.
            foreach (string name in loot.Where(n => ObjectDB.instance.GetItemPrefab(n) == null))
                Item(name, ItemDrop.ItemData.ItemType.Material, 50);
            // Trophies go through the same existence check, added as the Trophy item type.
            foreach (string trophy in new[] { "TrophyFenring", "TrophySerpent" })
                if (ObjectDB.instance.GetItemPrefab(trophy) == null) Item(trophy, ItemDrop.ItemData.ItemType.Trophy, 20);
        }
    }
}
