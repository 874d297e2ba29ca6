using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Example
{
    /// <summary>What the villagers' life needs: the foods they eat from the pantry (with the game's health and stamina), what a follower helps with (a pickaxe, a copper deposit, a lake), and the player putting items into the chest they opened.</summary>
    public sealed partial class World
    {
        partial void VanillaLife(PieceTable hammer)
        {
            // The game's console "save": the world is written to its file (which the next start on this root loads).
            new Terminal.ConsoleCommand("save", "force saving of player profile and world", a => ZNet.instance.Save(false, true), onlyServer: true);

            // name, health, stamina, eitr
            (string, float, float, float)[] foods =
            {
                ("Raspberry", 7f, 20f, 0f), ("Blueberries", 8f, 25f, 0f), ("Honey", 8f, 35f, 0f), ("Mushroom", 15f, 15f, 0f),
                ("CookedMeat", 30f, 10f, 0f), ("NeckTailGrilled", 25f, 8f, 0f), ("QueensJam", 14f, 40f, 0f), ("Bread", 23f, 70f, 0f),
            };
            foreach ((string name, float hp, float st, float ei) in foods)
            {
                if (ObjectDB.instance.GetItemPrefab(name) != null) continue;
                ItemDrop.ItemData.SharedData s = Item(name, ItemDrop.ItemData.ItemType.Consumable, name == "CookedMeat" ? 20 : 50);
                s.m_food = hp;
                s.m_foodStamina = st;
                s.m_foodEitr = ei;
            }

            // A harmless animal: a deer, which flees rather than fights.
            if (ZNetScene.instance.GetPrefab("Deer") == null)
            {
                Character deer = Prefab("Deer", typeof(ZNetView), typeof(CapsuleCollider), typeof(Character), typeof(AnimalAI)).GetComponent<Character>();
                deer.m_name = "$enemy_deer";
                deer.m_faction = Character.Faction.AnimalsVeg;
                deer.m_health = 10f;
            }

            // A follower's help with mining: an antler pickaxe and a copper deposit that breaks into copper ore.
            ItemDrop.ItemData.SharedData pick = Item("PickaxeAntler", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1);
            pick.m_skillType = Skills.SkillType.Pickaxes;
            pick.m_damages.m_pickaxe = 20f;
            if (ObjectDB.instance.GetItemPrefab("CopperOre") == null) Item("CopperOre", ItemDrop.ItemData.ItemType.Material, 50);
            MineRock5 copper = Solid("rock4_copper", new Vector3(3f, 2f, 3f), typeof(MineRock5)).GetComponent<MineRock5>();
            copper.m_name = "$piece_deposit_copper";
            copper.m_health = 150f;
            copper.m_dropItems = Drops(ObjectDB.instance.GetItemPrefab("CopperOre"), 2);
            // And with fishing: a second lake as World.Work's, north of (0, 24400).
            foreach ((float radius, float height) in new[] { (14f, -29f), (10f, -32f) })
            {
                TerrainOp lake = new GameObject("lake").AddComponent<TerrainOp>();
                lake.transform.position = new Vector3(0f, height, 24435f);
                lake.m_settings.m_level = true;
                lake.m_settings.m_levelRadius = radius;
                lake.m_settings.m_paintCleared = false;
            }
        }

        private static readonly AccessTools.FieldRef<InventoryGui, Container> OpenContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        /// <summary>Moves items from the player's inventory into the chest they opened, as dragging them over does.</summary>
        public void Put(string item, int amount)
        {
            Container open = InventoryGui.IsVisible() ? OpenContainer(InventoryGui.instance) : null;
            ItemDrop.ItemData data = Player.GetInventory().GetAllItems().FirstOrDefault(d => d.m_dropPrefab != null && d.m_dropPrefab.name == item);
            if (open == null) { Say("No chest is open."); return; }
            if (data == null) { Say("You have no " + item + "."); return; }
            int n = Mathf.Min(amount, data.m_stack);
            ItemDrop.ItemData moved = data.Clone();
            moved.m_stack = n;
            if (!open.GetInventory().AddItem(moved)) { Say("The chest is full."); return; }
            Player.GetInventory().RemoveItem(data, n);
            Say("Put " + n + " " + item + " into " + open.m_name + ".");
        }
    }
}
