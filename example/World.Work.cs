using System.Linq;
using UnityEngine;

namespace Example
{
    /// <summary>The vanilla prefabs the villagers' work needs (trees, crops, stations, smelter and kiln, animals, tools), and the player dropping an item.</summary>
    public sealed partial class World
    {
        partial void VanillaWork(PieceTable hammer)
        {
            // The lumberjack's: a stone axe, beech trees that fall into a log and a stump, and the beech sapling grown from seeds.
            ItemDrop.ItemData.SharedData axe = Item("AxeStone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
            axe.m_skillType = Skills.SkillType.Axes;
            axe.m_damages.m_chop = 20f;
            axe.m_useDurability = true;
            axe.m_maxDurability = 100f;
            Item("BeechSeeds", ItemDrop.ItemData.ItemType.Material, 100);
            GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
            GameObject log = Solid("beech_log", new Vector3(0.5f, 0.5f, 4f), typeof(TreeLog));
            log.GetComponent<TreeLog>().m_dropWhenDestroyed = Drops(wood, 4);
            GameObject stub = Solid("Beech_Stub", new Vector3(0.6f, 0.5f, 0.6f), typeof(Destructible), typeof(DropOnDestroyed));
            stub.GetComponent<Destructible>().m_health = 20f;
            stub.GetComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops(wood, 1);
            GameObject tree = Solid("Beech1", new Vector3(0.6f, 8f, 0.6f), typeof(TreeBase));
            TreeBase tb = tree.GetComponent<TreeBase>();
            tb.m_health = 40f;
            tb.m_logPrefab = log;
            tb.m_stubPrefab = stub;
            tb.m_dropWhenDestroyed = Drops(ObjectDB.instance.GetItemPrefab("BeechSeeds"), 1);
            GameObject sapling = Piece("Beech_Sapling", new Vector3(0.3f, 0.5f, 0.3f), new Vector3(0f, 0.25f, 0f), typeof(Plant));
            sapling.GetComponent<Plant>().m_grownPrefabs = new[] { tree };
            sapling.GetComponent<Plant>().m_growTime = sapling.GetComponent<Plant>().m_growTimeMax = 3000f;
            sapling.GetComponent<Piece>().m_resources = Cost("BeechSeeds");

            // The farmer's: the cultivator, whose table hoes the ground and plants carrots from carrot seeds.
            Item("CarrotSeeds", ItemDrop.ItemData.ItemType.Material, 100);
            if (ObjectDB.instance.GetItemPrefab("Carrot") == null) Item("Carrot", ItemDrop.ItemData.ItemType.Consumable, 50).m_food = 10f;
            GameObject carrot = Solid("Pickable_Carrot", new Vector3(0.3f, 0.4f, 0.3f), typeof(Pickable));
            carrot.GetComponent<Pickable>().m_itemPrefab = ObjectDB.instance.GetItemPrefab("Carrot");
            GameObject seedling = Piece("sapling_carrot", new Vector3(0.3f, 0.3f, 0.3f), new Vector3(0f, 0.15f, 0f), typeof(Plant));
            Plant plant = seedling.GetComponent<Plant>();
            plant.m_grownPrefabs = new[] { carrot };
            plant.m_growTime = plant.m_growTimeMax = 120f;
            plant.m_growRadius = 0.5f;
            plant.m_needCultivatedGround = true;
            seedling.GetComponent<Piece>().m_cultivatedGroundOnly = true;
            seedling.GetComponent<Piece>().m_resources = Cost("CarrotSeeds");
            // Turnips from turnip seeds, and the seed turnip sown from a turnip that yields three seeds, as the game's (grown in 120 s and 600 s).
            if (ObjectDB.instance.GetItemPrefab("TurnipSeeds") == null) Item("TurnipSeeds", ItemDrop.ItemData.ItemType.Material, 100);
            Item("Turnip", ItemDrop.ItemData.ItemType.Material, 50);
            GameObject turnip = Sown("sapling_turnip", "Pickable_Turnip", "Turnip", 1, "TurnipSeeds", 120f);
            GameObject seedTurnip = Sown("sapling_seedturnip", "Pickable_SeedTurnip", "TurnipSeeds", 3, "Turnip", 600f);
            GameObject hoe = Prefab("cultivate", typeof(ZNetView), typeof(Piece), typeof(TerrainOp));
            hoe.GetComponent<Piece>().m_name = "$piece_cultivate";
            TerrainOp.Settings paint = hoe.GetComponent<TerrainOp>().m_settings;
            paint.m_paintType = TerrainModifier.PaintType.Cultivate;
            paint.m_paintRadius = 2f;
            PieceTable cultivator = Prefab("_CultivatorPieceTable").AddComponent<PieceTable>();
            cultivator.m_pieces.AddRange(new[] { hoe, seedling, sapling, turnip, seedTurnip });
            ItemDrop.ItemData.SharedData tool = Item("Cultivator", ItemDrop.ItemData.ItemType.Tool, 1);
            tool.m_name = "$item_cultivator";
            tool.m_buildPieces = cultivator;
            tool.m_useDurability = true;

            VanillaKitchen(hammer);
            VanillaRanch(hammer);
            VanillaFishing();
            VanillaSmeltery(hammer);
            VanillaMending(hammer);
        }

        /// <summary>The mender's: the workbench in the hammer, and the stone axe's recipe, which names the workbench where it is made and repaired.</summary>
        private void VanillaMending(PieceTable hammer)
        {
            GameObject bench = ZNetScene.instance.GetPrefab("piece_workbench");
            hammer.m_pieces.Add(bench);
            Localization.instance.AddWord("piece_workbench", "Workbench");
            ObjectDB.instance.m_recipes.Add(new Recipe { name = "Recipe_AxeStone", m_item = ObjectDB.instance.GetItemPrefab("AxeStone").GetComponent<ItemDrop>(),
                m_craftingStation = bench.GetComponent<CraftingStation>(), m_resources = Cost("Wood") });
        }

        /// <summary>The tender's, with the game's values: a smelter that turns copper ore into copper, 30 s a bar burning two coal,
        /// its ore and fuel switches and output point; and a charcoal kiln that turns wood into coal, 15 s a piece, with no fuel.</summary>
        private void VanillaSmeltery(PieceTable hammer)
        {
            foreach (string m in new[] { "CopperOre", "Copper" })
                if (ObjectDB.instance.GetItemPrefab(m) == null) Item(m, ItemDrop.ItemData.ItemType.Material, 50);
            GameObject smelter = Piece("smelter", new Vector3(2f, 3f, 2f), new Vector3(0f, 1.5f, 0f), typeof(Smelter));
            Smelter s = smelter.GetComponent<Smelter>();
            s.m_name = "$piece_smelter";
            s.m_fuelItem = ObjectDB.instance.GetItemPrefab("Coal").GetComponent<ItemDrop>();
            (s.m_maxOre, s.m_maxFuel, s.m_fuelPerProduct, s.m_secPerProduct) = (10, 20, 2, 30f);
            s.m_conversion.Add(new Smelter.ItemConversion { m_from = ObjectDB.instance.GetItemPrefab("CopperOre").GetComponent<ItemDrop>(),
                m_to = ObjectDB.instance.GetItemPrefab("Copper").GetComponent<ItemDrop>() });
            s.m_addOreSwitch = BookPart(smelter, "add_ore", new Vector3(1f, 1f, 0f)).AddComponent<Switch>();
            s.m_addWoodSwitch = BookPart(smelter, "add_wood", new Vector3(-1f, 0.5f, 0f)).AddComponent<Switch>();
            s.m_outputPoint = BookPart(smelter, "output", new Vector3(0f, 0.5f, 1.5f)).transform;
            hammer.m_pieces.Add(smelter);
            GameObject kiln = Piece("charcoal_kiln", new Vector3(2f, 2.5f, 2f), new Vector3(0f, 1.25f, 0f), typeof(Smelter));
            Smelter k = kiln.GetComponent<Smelter>();
            k.m_name = "$piece_charcoalkiln";
            (k.m_maxOre, k.m_maxFuel, k.m_secPerProduct) = (25, 0, 15f);
            k.m_conversion.Add(new Smelter.ItemConversion { m_from = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(),
                m_to = ObjectDB.instance.GetItemPrefab("Coal").GetComponent<ItemDrop>() });
            k.m_addOreSwitch = BookPart(kiln, "add_wood", new Vector3(1f, 1f, 0f)).AddComponent<Switch>();
            k.m_outputPoint = BookPart(kiln, "output", new Vector3(0f, 0.5f, 1.5f)).transform;
            hammer.m_pieces.Add(kiln);
        }

        private static GameObject BookPart(GameObject owner, string name, Vector3 at)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(owner.transform, false);
            go.transform.localPosition = at;
            go.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);
            return go;
        }

        /// <summary>The cook's: raw meat roasted on a cooking station over a fire pit (whose flames burn, as the game's do), or burnt to coal.</summary>
        private void VanillaKitchen(PieceTable hammer)
        {
            if (ObjectDB.instance.GetItemPrefab("Coal") == null) Item("Coal", ItemDrop.ItemData.ItemType.Material, 50);
            Item("RawMeat", ItemDrop.ItemData.ItemType.Material, 20);
            if (ObjectDB.instance.GetItemPrefab("CookedMeat") == null) Item("CookedMeat", ItemDrop.ItemData.ItemType.Consumable, 20).m_food = 30f;
            GameObject flames = new GameObject("burning");
            flames.transform.SetParent(ZNetScene.instance.GetPrefab("fire_pit").transform, false);
            flames.AddComponent<SphereCollider>().radius = 0.5f;
            flames.GetComponent<SphereCollider>().isTrigger = true;
            flames.AddComponent<EffectArea>().m_type = EffectArea.Type.Burning;
            GameObject grill = Piece("piece_cookingstation", new Vector3(1.5f, 0.2f, 0.4f), new Vector3(0f, 1f, 0f), typeof(CookingStation));
            CookingStation cs = grill.GetComponent<CookingStation>();
            cs.m_name = "$piece_cookingstation";
            cs.m_conversion.Add(new CookingStation.ItemConversion { m_from = ObjectDB.instance.GetItemPrefab("RawMeat").GetComponent<ItemDrop>(),
                m_to = ObjectDB.instance.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>(), m_cookTime = 25f });
            cs.m_overCookedItem = ObjectDB.instance.GetItemPrefab("Coal").GetComponent<ItemDrop>();
            cs.m_slots = new[] { -0.4f, 0f, 0.4f }.Select(x =>
            {
                GameObject slot = new GameObject("slot");
                slot.transform.SetParent(grill.transform, false);
                slot.transform.localPosition = new Vector3(x, 1f, 0f);
                return slot.transform;
            }).ToArray();
            hammer.m_pieces.Add(grill);

            // The alchemist's: a fermenter that turns a tasty mead base into six tasty meads in 2400 s, under a roof.
            Item("MeadBaseTasty", ItemDrop.ItemData.ItemType.Material, 10);
            Item("MeadTasty", ItemDrop.ItemData.ItemType.Consumable, 10);
            GameObject barrel = Piece("fermenter", new Vector3(1f, 1.5f, 1f), new Vector3(0f, 0.75f, 0f), typeof(Fermenter));
            Fermenter f = barrel.GetComponent<Fermenter>();
            f.m_name = "$piece_fermenter";
            f.m_fermentationDuration = 2400f;
            f.m_conversion.Add(new Fermenter.ItemConversion { m_from = ObjectDB.instance.GetItemPrefab("MeadBaseTasty").GetComponent<ItemDrop>(),
                m_to = ObjectDB.instance.GetItemPrefab("MeadTasty").GetComponent<ItemDrop>(), m_producedItems = 6 });
            hammer.m_pieces.Add(barrel);
            VanillaBakery(hammer);
        }

        /// <summary>The cook's other stations: an oven that bakes bread dough into bread in 50 s (burnt to coal past twice that), burning
        /// wood, not a fire; and a cauldron, over a fire, where bread dough (10 barley flour make 4), queens jam (8 raspberries and
        /// 6 blueberries make 4) and the tasty mead base (10 honey and 10 raspberries) are made. And the cart the lumberjack and a
        /// follower pull: an 18-slot box on wheels, hitched at its shafts in front.</summary>
        private void VanillaBakery(PieceTable hammer)
        {
            Item("BarleyFlour", ItemDrop.ItemData.ItemType.Material, 20);
            Item("BreadDough", ItemDrop.ItemData.ItemType.Material, 20);
            GameObject oven = Piece("piece_oven", new Vector3(2f, 2f, 2f), new Vector3(0f, 1f, 0f), typeof(CookingStation));
            CookingStation o = oven.GetComponent<CookingStation>();
            o.m_name = "$piece_oven";
            (o.m_useFuel, o.m_requireFire, o.m_maxFuel, o.m_secPerFuel) = (true, false, 10, 5000);
            o.m_fuelItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
            o.m_conversion.Add(new CookingStation.ItemConversion { m_from = ObjectDB.instance.GetItemPrefab("BreadDough").GetComponent<ItemDrop>(),
                m_to = ObjectDB.instance.GetItemPrefab("Bread").GetComponent<ItemDrop>(), m_cookTime = 50f });
            o.m_overCookedItem = ObjectDB.instance.GetItemPrefab("Coal").GetComponent<ItemDrop>();
            o.m_slots = new[] { -0.6f, -0.2f, 0.2f, 0.6f }.Select(x =>
            {
                GameObject slot = new GameObject("slot");
                slot.transform.SetParent(oven.transform, false);
                slot.transform.localPosition = new Vector3(x, 1f, 0.5f);
                return slot.transform;
            }).ToArray();
            hammer.m_pieces.Add(oven);

            GameObject kettle = Piece("piece_cauldron", new Vector3(1f, 1f, 1f), new Vector3(0f, 0.5f, 0f), typeof(CraftingStation));
            CraftingStation cauldron = kettle.GetComponent<CraftingStation>();
            cauldron.m_name = "$piece_cauldron";
            cauldron.m_craftRequireFire = true;
            hammer.m_pieces.Add(kettle);
            Piece.Requirement Need(string item, int n) => new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = n };
            ObjectDB.instance.m_recipes.Add(new Recipe { name = "Recipe_BreadDough", m_item = ObjectDB.instance.GetItemPrefab("BreadDough").GetComponent<ItemDrop>(),
                m_amount = 4, m_craftingStation = cauldron, m_resources = new[] { Need("BarleyFlour", 10) } });
            ObjectDB.instance.m_recipes.Add(new Recipe { name = "Recipe_QueensJam", m_item = ObjectDB.instance.GetItemPrefab("QueensJam").GetComponent<ItemDrop>(),
                m_amount = 4, m_craftingStation = cauldron, m_resources = new[] { Need("Raspberry", 8), Need("Blueberries", 6) } });
            ObjectDB.instance.m_recipes.Add(new Recipe { name = "Recipe_MeadBaseTasty", m_item = ObjectDB.instance.GetItemPrefab("MeadBaseTasty").GetComponent<ItemDrop>(),
                m_craftingStation = cauldron, m_resources = new[] { Need("Honey", 10), Need("Raspberry", 10) } });

            GameObject cart = Piece("Cart", new Vector3(1.6f, 1f, 2.4f), new Vector3(0f, 0.5f, 0f), typeof(Vagon));
            Vagon wagon = cart.GetComponent<Vagon>();
            wagon.m_name = "$piece_cart";
            GameObject shafts = new GameObject("AttachPoint");
            shafts.transform.SetParent(cart.transform, false);
            shafts.transform.localPosition = new Vector3(0f, 0.8f, 2.2f);
            wagon.m_attachPoint = shafts.transform;
            // The box sits in the cart's bed, behind the middle where it is hitched from.
            GameObject box = new GameObject("Container");
            box.transform.SetParent(cart.transform, false);
            box.transform.localPosition = new Vector3(0f, 0.5f, -0.6f);
            wagon.m_container = box.AddComponent<Container>();
            (wagon.m_container.m_name, wagon.m_container.m_width, wagon.m_container.m_height) = ("$piece_cart", 6, 3);
            wagon.m_container.m_rootObjectOverride = cart.GetComponent<ZNetView>();
            wagon.m_container.m_wagon = wagon;
            hammer.m_pieces.Add(cart);
        }

        /// <summary>The keeper's: boars that eat berries and carrots and breed (tamed by staying fed), and a beehive that makes honey.</summary>
        private void VanillaRanch(PieceTable hammer)
        {
            GameObject boar = Prefab("Boar", typeof(ZNetView), typeof(CapsuleCollider), typeof(Character), typeof(MonsterAI), typeof(Tameable), typeof(Procreation));
            boar.layer = LayerMask.NameToLayer("character");
            boar.GetComponent<Character>().m_name = "$enemy_boar";
            boar.GetComponent<Character>().m_faction = Character.Faction.AnimalsVeg;
            Localization.instance.AddWord("enemy_boar", "Boar");
            boar.GetComponent<Procreation>().m_maxCreatures = 8;
            boar.GetComponent<Procreation>().m_totalCheckRange = 10f;
            // A killed boar leaves meat and leather; the devcommand "tame" tames the creatures around you.
            boar.AddComponent<CharacterDrop>().m_drops.AddRange(new[] { new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab("RawMeat"), m_amountMax = 2 },
                new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab("LeatherScraps"), m_amountMax = 2 } });
            new Terminal.ConsoleCommand("tame", "tame the creatures around you", a => Tameable.TameAllInArea(Player.m_localPlayer.transform.position, 20f), isCheat: true);
            foreach (string food in new[] { "Raspberry", "Blueberries", "Carrot" })
                if (ObjectDB.instance.GetItemPrefab(food) != null) boar.GetComponent<MonsterAI>().m_consumeItems.Add(ObjectDB.instance.GetItemPrefab(food).GetComponent<ItemDrop>());
            // A 4 m gate that swings on a hinge at its end, as the game's does.
            GameObject gate = Piece("wood_gate", new Vector3(0.2f, 2f, 0.2f), new Vector3(-2f, 1f, 0f), typeof(Door));
            GameObject hinge = new GameObject("door");
            hinge.transform.SetParent(gate.transform, false);
            hinge.transform.localPosition = new Vector3(-2f, 0f, 0f);
            GameObject panel = new GameObject("panel");
            panel.transform.SetParent(hinge.transform, false);
            panel.transform.localPosition = new Vector3(2f, 0f, 0f);
            panel.layer = gate.layer;
            panel.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 0.2f);
            panel.GetComponent<BoxCollider>().center = new Vector3(0f, 1f, 0f);
            gate.GetComponent<Door>().m_doorObject = hinge;
            hammer.m_pieces.Add(gate);
            if (ObjectDB.instance.GetItemPrefab("Honey") == null) Item("Honey", ItemDrop.ItemData.ItemType.Consumable, 50).m_food = 8f;
            GameObject hive = Piece("piece_beehive", new Vector3(1f, 1.5f, 1f), new Vector3(0f, 0.75f, 0f), typeof(Beehive));
            Beehive bees = hive.GetComponent<Beehive>();
            bees.m_name = "$piece_beehive";
            bees.m_secPerUnit = 1200f;
            bees.m_honeyItem = ObjectDB.instance.GetItemPrefab("Honey").GetComponent<ItemDrop>();
            hammer.m_pieces.Add(hive);
        }

        /// <summary>The fisher's: a rod, bait, the perch that takes it, and a lake north of (0, 7200): a shelf 1 m above the water
        /// (the world's water level is -30) round a pool 2 m deep.</summary>
        private void VanillaFishing()
        {
            ItemDrop.ItemData.SharedData rod = Item("FishingRod", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1);
            rod.m_skillType = Skills.SkillType.Fishing;
            rod.m_useDurability = true;
            Item("FishingBait", ItemDrop.ItemData.ItemType.Ammo, 100);
            Item("Fish1", ItemDrop.ItemData.ItemType.Fish, 20);
            Fish perch = ObjectDB.instance.GetItemPrefab("Fish1").AddComponent<Fish>();
            perch.m_name = "$animal_fish1";
            perch.m_baits.Add(new Fish.BaitSetting { m_bait = ObjectDB.instance.GetItemPrefab("FishingBait").GetComponent<ItemDrop>(), m_chance = 1f });
            foreach ((float radius, float height) in new[] { (14f, -29f), (10f, -32f) })
            {
                TerrainOp lake = new GameObject("lake").AddComponent<TerrainOp>();
                lake.transform.position = new Vector3(0f, height, 7235f);
                lake.m_settings.m_level = true;
                lake.m_settings.m_levelRadius = radius;
                lake.m_settings.m_paintCleared = false;
            }
        }

        /// <summary>A seedling sown on hoed ground from one of an item, grown in the given seconds into a pickable that yields n of a product.</summary>
        private GameObject Sown(string name, string pickable, string product, int n, string seed, float grow)
        {
            GameObject ripe = Solid(pickable, new Vector3(0.3f, 0.4f, 0.3f), typeof(Pickable));
            ripe.GetComponent<Pickable>().m_itemPrefab = ObjectDB.instance.GetItemPrefab(product);
            ripe.GetComponent<Pickable>().m_amount = n;
            GameObject go = Piece(name, new Vector3(0.3f, 0.3f, 0.3f), new Vector3(0f, 0.15f, 0f), typeof(Plant));
            Plant plant = go.GetComponent<Plant>();
            plant.m_grownPrefabs = new[] { ripe };
            plant.m_growTime = plant.m_growTimeMax = grow;
            plant.m_growRadius = 0.5f;
            plant.m_needCultivatedGround = true;
            go.GetComponent<Piece>().m_cultivatedGroundOnly = true;
            go.GetComponent<Piece>().m_resources = Cost(seed);
            return go;
        }

        private static Piece.Requirement[] Cost(string item)
        {
            return new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = 1 } };
        }

        /// <summary>A world object with a box collider standing on the ground.</summary>
        private GameObject Solid(string name, Vector3 size, params System.Type[] components)
        {
            GameObject go = Prefab(name, new[] { typeof(ZNetView), typeof(BoxCollider) }.Concat(components).ToArray());
            go.GetComponent<BoxCollider>().size = size;
            go.GetComponent<BoxCollider>().center = new Vector3(0f, size.y / 2f, 0f);
            return go;
        }

        private static DropTable Drops(GameObject item, int n)
        {
            return new DropTable { m_drops = { new DropTable.DropData { m_item = item, m_stackMin = n, m_stackMax = n, m_weight = 1f } } };
        }

        /// <summary>Drops items from the player's inventory at the feet, as the game's drop does.</summary>
        public void Drop(string item, int amount)
        {
            ItemDrop.ItemData data = Player.GetInventory().GetAllItems().FirstOrDefault(d => d.m_dropPrefab != null && d.m_dropPrefab.name == item);
            if (data == null) { Say("You have no " + item + "."); return; }
            int n = Mathf.Min(amount, data.m_stack);
            ItemDrop.DropItem(data, n, Player.transform.position + Player.transform.forward + Vector3.up * 0.5f, Quaternion.identity);
            Player.GetInventory().RemoveItem(data, n);
            Say("Dropped " + n + " " + item + ".");
        }
    }
}
