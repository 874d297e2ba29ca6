using System.Globalization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    // The vanilla things the village's defence and its soldiers need: weapons, shields, arrows and
    // armour; the monster weapons the soldiers' proxies copy; hostile creatures and a nest; and the
    // game's own devcommands a player uses to bring them (spawn, event, stopevent, god).
    public sealed partial class World
    {
        partial void VanillaDefence(PieceTable hammer)
        {
            Weapon("SwordBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, slash: 35f);
            ItemDrop.ItemData.SharedData shield = Item("ShieldWood", ItemDrop.ItemData.ItemType.Shield, 1);
            shield.m_skillType = Skills.SkillType.Blocking;
            shield.m_blockPower = 10f;
            ItemDrop.ItemData.SharedData bow = Weapon("Bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, pierce: 22f);
            // Bow and arrow carry the same ammo-type string, and that shared string is what pairs
            // this arrow with this bow.
            bow.m_ammoType = "$ammo_arrows";
            bow.m_aiAttackRange = 30f;
            ItemDrop.ItemData.SharedData arrow = Item("ArrowWood", ItemDrop.ItemData.ItemType.Ammo, 100);
            arrow.m_ammoType = "$ammo_arrows";
            arrow.m_damages.m_pierce = 22f;
            Item("HelmetLeather", ItemDrop.ItemData.ItemType.Helmet, 1).m_armor = 2f;
            Item("ArmorBronzeChest", ItemDrop.ItemData.ItemType.Chest, 1).m_armor = 8f;

            // The monsters' own weapons, which a soldier's kit copies (SoldierKit's proxies).
            Weapon("draugr_bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, pierce: 30f).m_aiAttackRange = 30f;
            Weapon("DvergerArbalest", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Crossbows, pierce: 60f).m_aiAttackRange = 30f;
            Weapon("DvergerStaffFire", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic, fire: 40f).m_aiAttackRange = 20f;
            Weapon("DvergerStaffIce", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic, frost: 40f).m_aiAttackRange = 20f;
            // The heal staff gets no damage arguments, so Weapon sets all four of its damage types
            // to 0. Only its skill and its AI attack range of 10 set it apart.
            Weapon("DvergerStaffHeal", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.BloodMagic).m_aiAttackRange = 10f;

            // Hostile creatures: each carries its attack, so it can fight.
            Weapon("Greyling_attack", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, slash: 4f);
            Creature("Greyling", "$enemy_greyling", Character.Faction.ForestMonsters, 20f, "Greyling_attack");
            Weapon("skeleton_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, slash: 12f);
            Creature("Skeleton", "$enemy_skeleton", Character.Faction.Undead, 40f, "skeleton_sword");
            // The greydwarf nest, one of the game's SpawnAreas, which `melvinex_village clearnests`
            // removes; here it only stands where it is put.
            Prefab("Spawner_GreydwarfNest", typeof(ZNetView), typeof(SpawnArea)).GetComponent<ZNetView>().m_persistent = true;
            // Adding the event to RandEventSystem's list lets the event command below start it by
            // this name. It lasts 90 seconds and shows the start and end message keys.
            RandEventSystem.instance.m_events.Add(new RandomEvent { m_name = "army_eikthyr", m_duration = 90f,
                m_startMessage = "$event_eikthyr_start", m_endMessage = "$event_eikthyr_end" });

            // Valheim's devcommands: spawn <prefab> [amount] near the player, event <name> where
            // the player stands, stopevent, god.
            new Terminal.ConsoleCommand("spawn", "spawn a prefab near you", a =>
            {
                // With no prefab name, or a name ZNetScene does not know, prefab stays null and
                // the command only prints the missing-object message.
                GameObject prefab = a.Args.Length > 1 ? ZNetScene.instance.GetPrefab(a.Args[1]) : null;
                if (prefab == null) { a.Context.AddString("Missing object " + (a.Args.Length > 1 ? a.Args[1] : "")); return; }
                // The optional count goes through int.Parse, so a count that is not a number
                // throws. A count of 0 or below spawns nothing but still prints the spawning line.
                int n = a.Args.Length > 2 ? int.Parse(a.Args[2], CultureInfo.InvariantCulture) : 1;
                Transform me = Player.m_localPlayer.transform;
                for (int i = 0; i < n; i++)
                    Object.Instantiate(prefab, me.position + me.forward * 2f + Vector3.right * i, Quaternion.identity);
                a.Context.AddString("Spawning object " + a.Args[1]);
            }, isCheat: true);
            new Terminal.ConsoleCommand("event", "start an event where you stand", a =>
            {
                // Without an event name the command returns silently, printing nothing.
                if (a.Args.Length < 2) return;
                RandEventSystem.instance.SetRandomEventByName(a.Args[1], Player.m_localPlayer.transform.position);
            }, isCheat: true);
            new Terminal.ConsoleCommand("stopevent", "stop the current event", a => RandEventSystem.instance.ResetRandomEvent(), isCheat: true);
            new Terminal.ConsoleCommand("god", "god mode", a =>
            {
                // The command toggles from the current state and then reads it back, so the
                // printed value is the new state.
                Player.m_localPlayer.SetGodMode(!Player.m_localPlayer.InGodMode());
                a.Context.AddString("God mode:" + Player.m_localPlayer.InGodMode());
            }, isCheat: true);
        }

        /// <summary>
        /// Every call assigns all four damage types, so a type that is not passed is set to 0
        /// rather than kept. For example, the Bow call with pierce: 22f leaves slash, fire and
        /// frost at 0. The shared data is returned so callers can set more on it, such as
        /// m_aiAttackRange.
        /// </summary>
        private ItemDrop.ItemData.SharedData Weapon(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill,
            float slash = 0f, float pierce = 0f, float fire = 0f, float frost = 0f)
        {
            ItemDrop.ItemData.SharedData s = Item(name, type, 1);
            s.m_skillType = skill;
            s.m_damages.m_slash = slash;
            s.m_damages.m_pierce = pierce;
            s.m_damages.m_fire = fire;
            s.m_damages.m_frost = frost;
            return s;
        }

        /// <summary>
        /// Builds the creature prefab with a network view, a collider, Humanoid and MonsterAI, then
        /// sets its display key, faction and health (20 for the Greyling, 40 for the Skeleton). The
        /// weapon is fetched from ObjectDB.instance by name right now. A name not found there
        /// leaves m_defaultItems with one null entry.
        /// </summary>
        private void Creature(string name, string label, Character.Faction faction, float health, string weapon)
        {
            GameObject go = Prefab(name, typeof(ZNetView), typeof(CapsuleCollider), typeof(Humanoid), typeof(MonsterAI));
            Humanoid h = go.GetComponent<Humanoid>();
            h.m_name = label;
            h.m_faction = faction;
            h.m_health = health;
            h.m_defaultItems = new[] { ObjectDB.instance.GetItemPrefab(weapon) };
        }
    }
}
