using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using MELVINEX.Village;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// The host's part, on the stand-ins: the world with the vanilla prefabs the mod asks for, the
    /// plugin added the way BepInEx adds it, the events Jotunn raises, the game started, a local
    /// player, and what that player does, one line at a time.
    /// </summary>
    public sealed partial class World
    {
        public const float Step = 0.1f;

        public readonly VillagePlugin Plugin;
        public readonly string ConfigFile;
        private readonly GameObject _prefabs;

        public Player Player => Player.m_localPlayer;

        /// <param name="root">The folder the game runs in; BepInEx/config goes under it.</param>
        /// <param name="dedicated">Start as a dedicated server with no local player.</param>
        public World(string root, bool dedicated = false)
        {
            Paths.SetRoot(Path.Combine(root, "BepInEx"));
            ConfigFile = Path.Combine(Paths.ConfigPath, VillagePlugin.ModGuid + ".cfg");
            // One seed for the stand-in engine's random; the mod's own unseeded sources (VillageHome, VillageSocial,
            // VillageFamily, ExpeditionHome) still make two runs with the same input play differently.
            UnityEngine.Random.InitState(1);
            StandInWorld.Create(dedicated);
            _prefabs = new GameObject("_VanillaPrefabs");
            _prefabs.SetActive(false);
            Vanilla();

            // BepInEx: the plugin on its own object (Awake binds the settings and applies the patches).
            Plugin = new GameObject("BepInEx_Manager").AddComponent<VillagePlugin>();
            // Jotunn, once ZNetScene and ObjectDB hold the vanilla prefabs.
            PrefabManager.RaiseVanillaPrefabsAvailable();
            if (!dedicated)
            {
                GameObject body = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity);
                Player p = body.GetComponent<Player>();
                p.SetPlayerID(1L, "Player");
                p.SetLocalPlayer();
                p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
                p.EquipItem(p.GetInventory().GetAllItems()[0]);
            }
            // The first frame starts the game (Game.Start, which the mod patches).
            Frames(1);
        }

        public static void Frames(int n, float dt = Step)
        {
            for (int i = 0; i < n; i++) Runner.Frame(dt);
        }

        /// <summary>Lets seconds of game time pass, in frames of at most half a second.</summary>
        public static void Wait(float seconds)
        {
            float dt = seconds > 60f ? 0.5f : Step;
            Frames(Mathf.Max(1, Mathf.CeilToInt(seconds / dt)), dt);
        }

        /// <summary>
        /// One line: a verb the player does, or else a line typed into the game console; what the
        /// game shows goes to the console.
        /// </summary>
        public void Do(string line)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            string rest = string.Join(" ", w.Skip(1));
            switch (w[0].ToLowerInvariant())
            {
                case "build":
                    Say(Build(w[1], new Vector3(F(w[2]), w.Length > 4 ? F(w[4]) : 0f, F(w[3])), w.Length > 5 ? F(w[5]) : 0f)
                        ? "Built " + w[1] + "." : "Could not build " + w[1] + ".");
                    break;
                case "at": MoveTo(new Vector3(F(w[1]), 0f, F(w[2]))); Say("You stand at " + F(w[1]) + ", " + F(w[2]) + "."); break;
                case "look": Say(Look(rest)); break;
                case "use": Say(Use(false) ? "Used." : "Nothing to use."); break;
                case "altuse": Say(Use(true) ? "Used (alt)." : "Nothing to use."); break;
                case "useitem": Say(UseItem(rest) ? "Used " + rest + " on it." : "Could not use " + rest + "."); break;
                case "hit": Say(Hit() ? "You hit it." : "Nothing to hit."); break;
                case "give": Give(w[1], w.Length > 2 ? (int)F(w[2]) : 1); break;
                case "equip": Say(Player.EquipItem(Player.GetInventory().GetAllItems().FirstOrDefault(d => d.m_dropPrefab != null && d.m_dropPrefab.name.Equals(rest, StringComparison.OrdinalIgnoreCase))) ? "You hold " + rest + "." : "You have no " + rest + " to hold."); break;
                case "drop": Drop(w[1], w.Length > 2 ? (int)F(w[2]) : 1); break;
                case "put": Put(w[1], w.Length > 2 ? (int)F(w[2]) : 1); break;
                case "type": Say(Type(rest) ? "Typed." : "No text input is open."); break;
                case "key": Key(w[1], true, true); break;
                case "hold": Key(w[1], true, false); break;
                case "release": Key(w[1], false, true); break;
                case "click": Say(Click(rest) ? "Clicked " + rest + "." : "No button '" + rest + "'."); break;
                case "screen": foreach (string s in Screen()) Say(s); break;
                case "wait": Wait(F(w[1])); break;
                case "connect": ZNet.instance.AddPeer(new ZNetPeer(2000000L + w[1].GetStableHashCode() % 1000, w[1], w.Length > 3 ? new Vector3(F(w[2]), 0f, F(w[3])) : new Vector3(5000f, 0f, 5000f), w[1])); Say(w[1] + " joined."); break;
                default: global::Console.instance.TryRunCommand(line); break;
            }
            Frames(5);
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static void Say(string s) => global::Console.instance.Print(s);

        // ---- the player's verbs ----

        /// <summary>Places a hammer piece (or a piece of another building tool the player carries) through the game's placement path, paying its cost as the game does.</summary>
        public bool Build(string name, Vector3 at, float yaw = 0f)
        {
            // The hammer's pieces, or those of another building tool the player carries (the cultivator's crops and hoeing).
            GameObject prefab = new[] { ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData }.Concat(Player != null ? Player.GetInventory().GetAllItems() : new List<ItemDrop.ItemData>())
                .Where(i => i.m_shared.m_buildPieces != null).SelectMany(i => i.m_shared.m_buildPieces.m_pieces).FirstOrDefault(g => g.name.Equals(name, StringComparison.OrdinalIgnoreCase)
                || g.GetComponent<Piece>().m_name.Replace(" ", "").Equals(name, StringComparison.OrdinalIgnoreCase));
            if (prefab == null) return false;
            Piece piece = prefab.GetComponent<Piece>();
            // A dedicated server has no player of its own: the piece a connected player placed arrives as an object.
            if (Player == null) { Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f)); return true; }
            Inventory inv = Player.GetInventory();
            foreach (Piece.Requirement r in piece.m_resources)
                if (inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount)
                {
                    Player.Message(MessageHud.MessageType.Center, "Missing " + r.m_amount + " " + r.m_resItem.name);
                    return false;
                }
            Player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            if (!Player.PlaceAt(piece, at)) return false;
            foreach (Piece.Requirement r in piece.m_resources) inv.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
            return true;
        }

        /// <summary>Walks the player there at once, its stored place with it.</summary>
        public void MoveTo(Vector3 at)
        {
            Player.transform.position = at;
            Player.GetComponent<ZNetView>().GetZDO().SetPosition(at);
        }

        /// <summary>Looks at the nearest thing that can be hovered or used (its name containing text, when given) and shows its hover text.</summary>
        public string Look(string text)
        {
            Vector3 me = Player.transform.position;
            MonoBehaviour best = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                .Where(m => (m is Hoverable || m is Interactable) && m.gameObject != Player.gameObject
                    && (text.Length == 0 || m.gameObject.name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                        || (m is Hoverable h && h.GetHoverName().IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)))
                // A thing so named before one whose name only holds the text (villager Bjorn, not the village Bjornsby's banner).
                .OrderBy(m => m is Hoverable h && string.Equals(h.GetHoverName(), text, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(m => Vector3.Distance(me, m.transform.position)).FirstOrDefault();
            // Else, as the crosshair falls on any object, the nearest named one that can be struck (a tree, a rock).
            if (best == null && text.Length > 0) best = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).Where(m => m is IDestructible
                && m.gameObject != Player.gameObject && m.gameObject.name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(m => Vector3.Distance(me, m.transform.position)).FirstOrDefault();
            Player.SetHoverObject(best != null ? best.gameObject : null);
            if (best == null) return "Nothing there.";
            Hoverable hover = best.GetComponentInParent<Hoverable>() ?? best as Hoverable;
            return hover != null ? hover.GetHoverName() + ": " + hover.GetHoverText() : best.gameObject.name;
        }

        private Interactable Target()
        {
            GameObject go = Player.GetHoverObject();
            return go != null ? go.GetComponentInParent<Interactable>() : null;
        }

        public bool Use(bool alt)
        {
            Interactable i = Target();
            return i != null && i.Interact(Player, false, alt);
        }

        public bool UseItem(string item)
        {
            Interactable i = Target();
            ItemDrop.ItemData data = Player.GetInventory().GetAllItems().FirstOrDefault(d => d.m_dropPrefab != null && d.m_dropPrefab.name.Equals(item, StringComparison.OrdinalIgnoreCase));
            return i != null && data != null && i.UseItem(Player, data);
        }

        public void Give(string item, int amount)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            if (prefab == null) { Say("No item " + item + "."); return; }
            Player.GetInventory().AddItem(prefab, amount);
            Say("You have " + Player.GetInventory().CountItems(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) + " " + item + ".");
        }

        /// <summary>Types into the game's text box, or else into the focused (or only) input field on screen.</summary>
        public bool Type(string text)
        {
            if (TextInput.IsVisible()) { TextInput.instance.Submit(text); return true; }
            InputField field = Object.FindObjectsByType<InputField>(FindObjectsSortMode.None).Where(f => f.gameObject.activeInHierarchy)
                .OrderByDescending(f => f.isFocused).FirstOrDefault();
            if (field == null) return false;
            field.text = text;
            field.onEndEdit.Invoke(text);
            return true;
        }

        public static void Key(string name, bool press, bool release)
        {
            KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
            if (press) { Input.Press(key); Frames(1); }
            if (release) { Input.Release(key); Frames(1); }
        }

        /// <summary>Clicks the first button on screen whose label is, or else contains, the text (letter spacing aside), or else, for a
        /// button drawn without a label (a seal, a quill), whose name does.</summary>
        public static bool Click(string label)
        {
            List<Button> open = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Where(x => x.gameObject.activeInHierarchy).ToList();
            // Villager Ulf's row, not the village Ulfheim's name.
            Button b = open.FirstOrDefault(x => x.GetComponentsInChildren<Text>().Any(t => string.Equals(t.text.Replace("\u200A", ""), label, StringComparison.OrdinalIgnoreCase)))
                ?? open.FirstOrDefault(x => x.GetComponentsInChildren<Text>().Any(t => t.text.Replace("\u200A", "").IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0))
                ?? open.FirstOrDefault(x => x.gameObject.name.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0);
            b?.onClick.Invoke();
            return b != null;
        }

        /// <summary>The texts of the open screens, in the order they were made.</summary>
        public static List<string> Screen()
        {
            return Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Where(t => t.gameObject.activeInHierarchy && t.GetComponentInParent<Canvas>() != null
                && !string.IsNullOrWhiteSpace(t.text)).Select(t => t.text.Replace("\u200A", "")).ToList();
        }

        // ---- the vanilla prefabs the mod names ----

        private void Vanilla()
        {
            PieceTable hammerTable = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
            Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1).m_buildPieces = hammerTable;
            foreach (string m in new[] { "Wood", "Stone", "Resin", "LeatherScraps", "FineWood", "RoundLog", "Bronze", "Iron", "Silver", "Coins" })
                Item(m, ItemDrop.ItemData.ItemType.Material, m == "Coins" ? 999 : 50);
            Item("ArmorRagsChest", ItemDrop.ItemData.ItemType.Chest, 1);
            Item("ArmorRagsLegs", ItemDrop.ItemData.ItemType.Legs, 1);
            for (int i = 1; i <= 3; i++)
            {
                Item("Hair" + i, ItemDrop.ItemData.ItemType.Customization, 1);
                Item("Beard" + i, ItemDrop.ItemData.ItemType.Customization, 1);
            }

            GameObject player = Prefab("Player", typeof(ZNetView), typeof(CapsuleCollider), typeof(Player), typeof(PlayerController),
                typeof(Talker), typeof(Skills), typeof(VisEquipment), typeof(ZSyncAnimation));
            player.GetComponent<Player>().m_name = "Player";
            player.layer = LayerMask.NameToLayer("character");
            Prefab("Dverger", typeof(ZNetView), typeof(CapsuleCollider), typeof(Humanoid), typeof(MonsterAI));

            Piece("piece_workbench", typeof(CraftingStation)).GetComponent<CraftingStation>().m_name = "$piece_workbench";
            // The hammer's own pieces for a house: 2 m walls and floors (a floor at y 2 is a roof),
            // a door, a bed, a fire and a chest.
            hammerTable.m_pieces.Add(Piece("woodwall", new Vector3(2f, 2f, 0.2f), new Vector3(0f, 1f, 0f)));
            hammerTable.m_pieces.Add(Piece("wood_floor", new Vector3(2f, 0.2f, 2f), Vector3.zero));
            // The door's leaf swings on a hinge at its edge, as the game's does (away from who opens it), so the placed door keeps its own yaw.
            GameObject door = Piece("wood_door", new Vector3(0.2f, 2f, 0.2f), new Vector3(1f, 1f, 0f), typeof(Door));
            GameObject doorHinge = new GameObject("door");
            doorHinge.transform.SetParent(door.transform, false);
            doorHinge.transform.localPosition = new Vector3(1f, 0f, 0f);
            GameObject leaf = new GameObject("leaf");
            leaf.transform.SetParent(doorHinge.transform, false);
            leaf.transform.localPosition = new Vector3(-1f, 0f, 0f);
            leaf.layer = door.layer;
            leaf.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
            leaf.GetComponent<BoxCollider>().center = new Vector3(0f, 1f, 0f);
            door.GetComponent<Door>().m_doorObject = doorHinge;
            hammerTable.m_pieces.Add(door);
            GameObject bed = Piece("bed", new Vector3(1f, 0.5f, 2f), new Vector3(0f, 0.25f, 0f), typeof(Bed));
            GameObject spawn = new GameObject("spawnpoint");
            spawn.transform.SetParent(bed.transform, false);
            spawn.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            bed.GetComponent<Bed>().m_spawnPoint = spawn.transform;
            hammerTable.m_pieces.Add(Comfort(bed, global::Piece.ComfortGroup.Bed));
            GameObject fire = Piece("fire_pit", new Vector3(1f, 0.3f, 1f), Vector3.zero, typeof(Fireplace));
            GameObject heat = new GameObject("heat");
            heat.transform.SetParent(fire.transform, false);
            heat.AddComponent<SphereCollider>().radius = 3f;
            heat.GetComponent<SphereCollider>().isTrigger = true;
            heat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
            fire.GetComponent<Fireplace>().m_infiniteFuel = true;
            hammerTable.m_pieces.Add(Comfort(fire, global::Piece.ComfortGroup.Fire));
            hammerTable.m_pieces.Add(Piece("piece_chest_wood", new Vector3(1.5f, 1f, 1f), new Vector3(0f, 0.5f, 0f), typeof(Container)));
            // Furnishings with the game's comfort, a group counting once by its best piece (SE_Rested): with the bed and the fire
            // a home reaches 8, the comfort a child needs.
            hammerTable.m_pieces.Add(Comfort(Piece("piece_chair", new Vector3(0.6f, 1f, 0.6f), new Vector3(0f, 0.5f, 0f)), global::Piece.ComfortGroup.Chair));
            hammerTable.m_pieces.Add(Comfort(Piece("piece_table", new Vector3(1.5f, 0.8f, 1f), new Vector3(0f, 0.4f, 0f)), global::Piece.ComfortGroup.Table));
            hammerTable.m_pieces.Add(Comfort(Piece("rug_deer", new Vector3(1.5f, 0.05f, 2f), new Vector3(0f, 0.025f, 0f)), global::Piece.ComfortGroup.Carpet));
            hammerTable.m_pieces.Add(Comfort(Piece("piece_banner01"), global::Piece.ComfortGroup.Banner));
            hammerTable.m_pieces.Add(Comfort(Piece("piece_maypole"), global::Piece.ComfortGroup.None));
            static GameObject Comfort(GameObject piece, global::Piece.ComfortGroup group)
            {
                piece.GetComponent<Piece>().m_comfort = 1;
                piece.GetComponent<Piece>().m_comfortGroup = group;
                return piece;
            }
            // What each part of the mod needs besides, in World.<part>.cs.
            VanillaFounding(hammerTable);
            VanillaLife(hammerTable);
            VanillaWork(hammerTable);
            VanillaDefence(hammerTable);
            VanillaExpeditions(hammerTable);
            VanillaServer(hammerTable);
            Piece("piece_scarecrow");
            GameObject guard = Piece("guard_stone", typeof(PrivateArea));
            GameObject marker = new GameObject("AreaMarker");
            marker.transform.SetParent(guard.transform, false);
            guard.GetComponent<PrivateArea>().m_areaMarker = marker.AddComponent<CircleProjector>();
        }

        partial void VanillaFounding(PieceTable hammer);
        partial void VanillaLife(PieceTable hammer);
        partial void VanillaWork(PieceTable hammer);
        partial void VanillaDefence(PieceTable hammer);
        partial void VanillaExpeditions(PieceTable hammer);
        partial void VanillaServer(PieceTable hammer);

        private GameObject Prefab(string name, params Type[] components)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_prefabs.transform, false);
            foreach (Type t in components) go.AddComponent(t);
            ZNetScene.instance.m_prefabs.Add(go);
            return go;
        }

        private GameObject Piece(string name, params Type[] components)
        {
            return Piece(name, Vector3.one, new Vector3(0f, 0.5f, 0f), components);
        }

        private GameObject Piece(string name, Vector3 size, Vector3 centre, params Type[] components)
        {
            GameObject go = Prefab(name, new[] { typeof(ZNetView), typeof(BoxCollider), typeof(Piece), typeof(WearNTear) }.Concat(components).ToArray());
            go.GetComponent<Piece>().m_name = "$" + name;
            go.GetComponent<ZNetView>().m_persistent = true;
            go.GetComponent<BoxCollider>().size = size;
            go.GetComponent<BoxCollider>().center = centre;
            go.layer = LayerMask.NameToLayer("piece");
            return go;
        }

        private ItemDrop.ItemData.SharedData Item(string name, ItemDrop.ItemData.ItemType type, int stack)
        {
            // A drop lies in the world with a small collider on the game's item layer.
            GameObject go = Prefab(name, typeof(ZNetView), typeof(ItemDrop), typeof(BoxCollider));
            go.GetComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            go.layer = LayerMask.NameToLayer("item");
            ItemDrop drop = go.GetComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = go;
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_maxStackSize = stack };
            ObjectDB.instance.m_items.Add(go);
            return drop.m_itemData.m_shared;
        }
    }
}
