/*
 * Builds the villager body prefab once, when Jotunn reports that vanilla prefabs are available.
 * Build unsubscribes itself first and catches any exception, so a failure only logs an error.
 * BuildInner clones the Player prefab and copies its serialised Character and Humanoid values onto
 * a new Humanoid. It then adds a MonsterAI copied from the Dverger, strips the player-only
 * components, adds a VillagerBody and a pack Container, and registers the result with the
 * PrefabManager. HairCount and BeardCount are set last by counting the numbered Hair and Beard
 * prefabs.
 */
namespace MELVINEX.Village.Villagers;

using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

/// <summary>The body a villager is when a player is not there to see them.</summary>
/// <remarks>
/// It is a clone of the player prefab. A Humanoid that carries the player's
/// own values replaces the Player component. A MonsterAI copied from the
/// Dverger drives the body, which also gets a pack to carry.
/// </remarks>
internal static class VillagerPrefab
{
    /// <summary>
    /// Registered prefab name. VillagerRemote finds a villager's body ZDOs by this name.
    /// </summary>
    public const string Name = "MELVINEX_Villager";

    /// <summary>
    /// Both counts stay zero until BuildInner reaches its end. A missing prefab or an exception on
    /// the way leaves them at zero.
    /// </summary>
    public static int HairCount { get; private set; }
    public static int BeardCount { get; private set; }

    public static void Hook()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Build;
    }

    private static void Build()
    {
        // Unsubscribing before the work starts means the build runs at most once, even if the
        // event fires again or the build fails.
        PrefabManager.OnVanillaPrefabsAvailable -= Build;
        try
        {
            BuildInner();
        }
        catch (Exception e)
        {
            VillagePlugin.Log.LogError("Villager body could not be built: " + e);
        }
    }

    private static void BuildInner()
    {
        GameObject playerPrefab = PrefabManager.Instance.GetPrefab("Player");
        GameObject dverger = PrefabManager.Instance.GetPrefab("Dverger");
        if (playerPrefab == null || dverger == null)
        {
            VillagePlugin.Log.LogError("Player or Dverger prefab missing; no villager body.");
            return;
        }
        GameObject go = PrefabManager.Instance.CreateClonedPrefab(Name, playerPrefab);
        go.tag = "Untagged";
        Player player = go.GetComponent<Player>();
        CapsuleCollider col = go.GetComponent<CapsuleCollider>();
        if (col != null)
        {
            VillagePlugin.Log.LogInfo("Villager body: capsule radius " + col.radius.ToString("0.00")
                + " -> " + Mathf.Min(col.radius, 0.3f).ToString("0.00")
                + ", height " + col.height.ToString("0.00") + ".");
            // The radius is capped, never raised: 0.4 becomes 0.3, while 0.25 stays 0.25. The
            // height is only logged.
            col.radius = Mathf.Min(col.radius, 0.3f);
        }

        // The clone's Player values carry over onto a plain Humanoid.
        Humanoid h = go.AddComponent<Humanoid>();
        // Each call copies only the fields its type declares, so both calls are needed. The
        // assignments after them override the copied name, faction, group, health and boss flag.
        CopyFields(player, h, typeof(Character));
        CopyFields(player, h, typeof(Humanoid));
        h.m_name = "Villager";
        h.m_faction = Character.Faction.Players;
        h.m_group = "MELVINEX_Villagers";
        h.m_health = 100f;
        h.m_boss = false;

        // Only the rag armour is kept as default gear. Items drops any name that does not resolve,
        // so the array holds no nulls.
        h.m_defaultItems = Items("ArmorRagsChest", "ArmorRagsLegs");
        h.m_randomWeapon = new GameObject[0];
        h.m_randomArmor = new GameObject[0];
        h.m_randomShield = new GameObject[0];
        h.m_randomSets = new Humanoid.ItemSet[0];
        h.m_randomItems = new Humanoid.RandomItem[0];

        // A MonsterAI with aggro shut off, copied from the Dverger's: the
        // BaseAI fields first, then MonsterAI's own.
        MonsterAI mai = go.AddComponent<MonsterAI>();
        MonsterAI source = dverger.GetComponent<MonsterAI>();
        CopyFields(source, mai, typeof(BaseAI));
        CopyFields(source, mai, typeof(MonsterAI));
        // These assignments come after the copy, so they override the Dverger's values. The
        // consume list is a new object, because the copy shares the source's list reference.
        mai.m_attackPlayerObjects = false;
        mai.m_aggravatable = false;
        mai.m_enableHuntPlayer = false;
        mai.m_sleeping = false;
        mai.m_fallAsleepDistance = 0f;
        mai.m_wakeupRange = 0f;
        mai.m_consumeItems = new System.Collections.Generic.List<ItemDrop>();
        mai.m_randomMoveRange = 6f;
        mai.m_randomMoveInterval = 9f;
        mai.m_viewRange = 25f;
        mai.m_alertRange = 12f;
        mai.m_fleeIfLowHealth = 0.25f;
        mai.m_avoidWater = true;
        mai.m_avoidFire = false;
        mai.m_spawnMessage = "";
        mai.m_deathMessage = "";
        mai.m_alertedMessage = "";

        // The player's own parts go; the villager is not a Player.
        foreach (Type t in new Type[] { typeof(PlayerController), typeof(Talker), typeof(Skills) })
        {
            Component c = go.GetComponent(t);
            if (c != null) UnityEngine.Object.DestroyImmediate(c);
        }
        // Player is destroyed only after its fields were copied onto the Humanoid. Copying later
        // would read from a destroyed component.
        UnityEngine.Object.DestroyImmediate(player);

        // Still dressed like a player, with no Player behind it.
        VisEquipment ve = go.GetComponent<VisEquipment>();
        if (ve != null) { ve.m_isPlayer = true; ve.m_playerComponent = null; }

        // Marking the ZNetView persistent keeps the body's ZDO in the world save.
        go.GetComponent<ZNetView>().m_persistent = true;

        go.AddComponent<VillagerBody>();

        // A backpack container, based on the wooden chest.
        GameObject chest = PrefabManager.Instance.GetPrefab("piece_chest_wood");
        Container src = chest != null ? chest.GetComponent<Container>() : null;
        Container cont = go.AddComponent<Container>();
        // Without the chest prefab or its Container, the pack keeps the new component's own
        // defaults, and the settings below apply either way. Sounds, wagon, root override and loot
        // prefab taken from the chest are cleared, and a new DropTable replaces the shared one.
        if (src != null) CopyFields(src, cont, typeof(Container));
        cont.m_name = "Pack";
        cont.m_width = VillagerPack.Width;
        cont.m_height = VillagerPack.Height;
        cont.m_privacy = Container.PrivacySetting.Public;
        cont.m_checkGuardStone = false;
        cont.m_autoDestroyEmpty = false;
        cont.m_defaultItems = new DropTable();
        cont.m_open = null;
        cont.m_closed = null;
        cont.m_rootObjectOverride = null;
        cont.m_wagon = null;
        cont.m_destroyedLootPrefab = null;

        PrefabManager.Instance.AddPrefab(new CustomPrefab(go, fixReference: false));
        HairCount = CountItems("Hair");
        BeardCount = CountItems("Beard");
        VillagePlugin.Log.LogInfo("Villager body built (player rig, "
            + HairCount + " hair styles, " + BeardCount + " beards).");
    }

    /// <summary>
    /// Resolves prefab names in order and skips any that are missing, so the result can be shorter
    /// than the input or empty.
    /// </summary>
    private static GameObject[] Items(params string[] names)
    {
        List<GameObject> list = new List<GameObject>();
        foreach (string name in names)
        {
            GameObject p = PrefabManager.Instance.GetPrefab(name);
            if (p != null) list.Add(p);
        }
        return list.ToArray();
    }

    /// <summary>Counts the prefabs named prefix1, prefix2, ... up to the first gap, at most 200.</summary>
    private static int CountItems(string prefix)
    {
        int count = 0;
        // Example: Hair1 to Hair3 exist and Hair4 is missing. The loop stops at 3, even if Hair5
        // exists.
        while (count < 200 && PrefabManager.Instance.GetPrefab(prefix + (count + 1)) != null)
            count++;
        return count;
    }

    /// <summary>
    /// Copies the serialised instance fields that one type declares from one
    /// object to another.
    /// </summary>
    private static void CopyFields(object from, object to, Type declaring)
    {
        // DeclaredOnly limits the walk to one type, so a subclass needs one call per ancestor to
        // copy everything.
        foreach (FieldInfo fi in declaring.GetFields(BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            if (fi.IsStatic || fi.IsNotSerialized) continue;
            // Follows Unity's serialisation rule: public fields, or non-public ones marked
            // SerializeField.
            if (!fi.IsPublic && fi.GetCustomAttributes(typeof(SerializeField), true).Length == 0) continue;
            // Reference-typed values are assigned, not cloned, so arrays and lists end up shared
            // with the source. A field that fails to set is skipped silently and the rest still
            // copy.
            try { fi.SetValue(to, fi.GetValue(from)); } catch { }
        }
    }
}
