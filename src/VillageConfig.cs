/*
 * Declares the mod's settings as BepInEx config entries and binds them all in one pass from Bind,
 * which the plugin calls once at startup. Most entries go through Entry, which marks them
 * admin-only and gives them the next display order. Local and the console setting leave out the
 * admin flag, so each player keeps their own value. Before binding, two raw scans of the config
 * file find settings still holding an earlier shipped default, so Bind can move them to the new
 * one. Apply copies three entries into static rule flags and runs again whenever one of those
 * entries changes.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using Jotunn.Configs;
using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village;

internal static class VillageConfig
{
    public static ConfigEntry<float> VillageRadius;
    public static ConfigEntry<float> MinDistanceBetweenVillages;
    public static ConfigEntry<bool> BedsNeedFire;
    public static ConfigEntry<bool> DebugLogging;
    public static ConfigEntry<string> HealingStaffs;
    public static ConfigEntry<KeyboardShortcut> FormationKey;
    public static ConfigEntry<KeyboardShortcut> HoldKey;
    public static ConfigEntry<int> RecruitBaseCost;
    public static ConfigEntry<float> WandererDays;
    public static ConfigEntry<int> WanderersAtStart;
    public static ConfigEntry<int> WanderersPerBoss;
    public static ConfigEntry<bool> Permadeath;
    public static ConfigEntry<float> InjuryDaysMultiplier;
    public static ConfigEntry<bool> Ageing;
    public static ConfigEntry<bool> OldAgeDeath;
    public static ConfigEntry<bool> MoodEffects;
    public static ConfigEntry<bool> EveningGathering;
    public static ConfigEntry<bool> Births;
    public static ConfigEntry<bool> ShowBubbles;
    public static ConfigEntry<bool> KeepAlive;
    public static ConfigEntry<float> KeepAliveCheckMinutes;
    public static ConfigEntry<float> KeepAliveMinFps;
    public static ConfigEntry<float> KeepAliveMaxDrop;
    public static ConfigEntry<float> KeepAliveRestMinutes;
    public static ConfigEntry<float> ServerStatsLogMinutes;
    public static ConfigEntry<bool> ShowMapPins;
    public static ConfigEntry<bool> ShowAreaWithHammer;
    public static ConfigEntry<bool> EnableConsole;
    /// <summary>
    /// Shared counter that each bind decrements, so entries get orders -1, -2, -3 and so on in the
    /// order they are bound here; a settings manager that sorts higher orders first then lists them
    /// in this same order.
    /// </summary>
    private static int _order;

    public static void Bind(ConfigFile config)
    {
        // New-default migration: capture whether these settings still hold their old
        // shipped defaults BEFORE Bind, because Bind writes "# Default value:" into the
        // file.
        bool oldRecruitDefault = OldRecruitDefault(config);
        // The key is matched as a prefix of a line in the file, and both the recorded default and
        // the current value must equal "false", ignoring case.
        bool oldKeepAliveDefault = OldDefault(config, "Run villages while players are away", "false");

        // AcceptableValueRange limits the entry to 10..100; BepInEx clamps values outside the
        // range when the entry is set.
        VillageRadius = Entry(config, "1 - Village", "Village base radius", 40f,
            "How far (metres, measured flat from the Village Banner) a hamlet reaches; a village adds 15 m, a town 35 m (40 / 55 / 75 by default). Only beds inside count as villager beds. Banners already built show the new size after the area is reloaded.",
            new AcceptableValueRange<float>(10f, 100f));
        MinDistanceBetweenVillages = Entry(config, "1 - Village", "Minimum distance between village banners", 150f,
            "A new Village Banner can't be placed closer than this to another one (metres), so villages never overlap. 150 m leaves room for both to grow into towns (75 m each); closer ones can stay smaller.",
            new AcceptableValueRange<float>(20f, 1000f));
        BedsNeedFire = Entry(config, "1 - Village", "Villager beds need a fire", false,
            "If on, a villager bed must also be warmed by a fire (like sleeping in a player bed). The roof rule always applies.");

        RecruitBaseCost = Entry(config, "2 - Villagers", "Recruit base cost", 20,
            "Coins for the first recruit at the banner. Later ones cost more (x1, x2, x3, x5, x7, x9, x12, x15, then +4 each).",
            new AcceptableValueRange<int>(0, 1000));
        // Migrates only when the file showed default 10 and value 10 before Bind, and the bound
        // value is still 10. A player who had chosen any other cost keeps it.
        if (oldRecruitDefault && RecruitBaseCost.Value == 10)
        {
            RecruitBaseCost.Value = 20;
            VillagePlugin.Log?.LogInfo("Recruit base cost was the old default 10. Set to the new default 20 (0.11.4 cost curve).");
        }
        WandererDays = Entry(config, "2 - Villagers", "Wanderer every N days", 1.5f,
            "In-game days between wanderers who come by themselves to a village with a free villager bed. 0 = no wanderers.",
            new AcceptableValueRange<float>(0f, 30f));
        WanderersAtStart = Entry(config, "2 - Villagers", "Wanderers before any boss", 2,
            "How many wanderers come by themselves to each village before any boss is defeated. Recruiting and expedition finds don't count.",
            new AcceptableValueRange<int>(0, 20));
        WanderersPerBoss = Entry(config, "2 - Villagers", "Extra wanderers per boss", 2,
            "Each boss defeated in the world lets this many more wanderers come to each village (Eikthyr, the Elder, Bonemass, Moder, Yagluth, the Queen, Fader).",
            new AcceptableValueRange<int>(0, 20));
        Permadeath = Entry(config, "2 - Villagers", "Permadeath", false,
            "Off. A villager who falls is badly hurt and recovers in bed for 1-3 in-game days. On. A villager who falls is dead for good.");
        InjuryDaysMultiplier = Entry(config, "2 - Villagers", "Injury time multiplier", 1f,
            "Scales how long injured villagers stay in bed (1 = 1-3 in-game days).",
            new AcceptableValueRange<float>(0.05f, 10f));
        Ageing = Entry(config, "2 - Villagers", "Ageing", true,
            "Villagers grow old. Elders (from 160 days) work a little slower, are frailer, leave heavy work and teach those under their roof. Off. Everyone stays as they are.");
        OldAgeDeath = Entry(config, "2 - Villagers", "Death of old age", true,
            "With ageing on, each villager dies peacefully in bed at their own age (200 to 260 days, at most one a night per village). Off. Elders live on.");
        MoodEffects = Entry(config, "2 - Villagers", "Mood changes work", true,
            "Mood speeds up or slows down work, below 10 villagers stop working, and an unhappy village draws no wanderers or children. Off. Mood is only shown.");
        EveningGathering = Entry(config, "2 - Villagers", "Evening by the fire", true,
            "In the evening villagers gather by a fire in the village before bed.");
        Births = Entry(config, "2 - Villagers", "Children", true,
            "Couples who share a house may have children.");

        // No acceptable-value range is given, so any comma-separated text is stored as written.
        HealingStaffs = Entry(config, "4 - Jobs", "Healing staffs", "BDS_DvergerStaffHeal",
            "Item names (comma separated) of staves that make a soldier a healer, besides any staff with \"Heal\" in its name (e.g. other mods' healing staves).");

        KeepAlive = Entry(config, "5 - Server", "Run villages while players are away", true,
            "Dedicated servers only. While anyone is online, the server runs villages that no player is near, one at a time, so their work goes on. Off. A village only lives while a player is near it.");
        // Same migration for a bool: it is turned on only if the file's default and value were
        // both false before Bind and the bound value is still off.
        if (oldKeepAliveDefault && !KeepAlive.Value)
        {
            KeepAlive.Value = true;
            VillagePlugin.Log?.LogInfo("Run villages while players are away was the old default (off). Turned on, the new default (0.12.1).");
        }
        KeepAliveCheckMinutes = Entry(config, "5 - Server", "Check idle villages every", 15f,
            "Minutes between short visits to a village that had nothing to do, to see whether work has come up.",
            new AcceptableValueRange<float>(3f, 600f));
        // 0 lies inside the range and, per the description, removes the FPS limit.
        KeepAliveMinFps = Entry(config, "5 - Server", "Lowest server FPS while running a village", 15f,
            "If the server's frame rate (15 s average) stays under this, or drops more than the share below, for 30 s while it runs a village, it leaves that village and lets it rest. If the server is already this slow with no village, it runs none. 0 = no limit.",
            new AcceptableValueRange<float>(0f, 120f));
        KeepAliveMaxDrop = Entry(config, "5 - Server", "Largest frame rate drop from a village (%)", 30f,
            "A running village may cost at most this share of the server's frame rate with no village (dedicated servers often run at about 30 FPS). 0 = only the lowest FPS counts.",
            new AcceptableValueRange<float>(0f, 90f));
        KeepAliveRestMinutes = Entry(config, "5 - Server", "Rest after a heavy village (minutes)", 30f,
            "How long a village the server found too heavy waits before the server runs it again. Too heavy again within 2 hours doubles the rest (at most 4 hours).",
            new AcceptableValueRange<float>(1f, 240f));
        ServerStatsLogMinutes = Entry(config, "5 - Server", "Log server stats every (minutes)", 0f,
            "Writes the server's frame rate, the mod's time per frame, the objects loaded and what the keep-alive runs to the server log this often (the same as melvinex_village serverstat). 0 = off.",
            new AcceptableValueRange<float>(0f, 1440f));

        // "3 - This PC" holds what each player sets for themselves: the keys, the bubbles over a
        // villager's head, the map pins and the village area. These are not admin-only.
        FormationKey = Local(config, "3 - This PC", "Soldier formation key", new KeyboardShortcut(KeyCode.K),
            "Hold it to open the formation wheel (Free, Column, Shield wall, Ring, Hold / Follow me). Point at one and let go, or click it.");
        HoldKey = Local(config, "3 - This PC", "Soldier hold key", new KeyboardShortcut(KeyCode.L),
            "Soldiers out with you hold their position here (in their formation, facing your way) or follow you again.");
        ShowBubbles = Local(config, "3 - This PC", "Speech bubbles", true,
            "Villagers say what they need (and when they are unhappy) in a bubble over their heads.");
        ShowMapPins = Local(config, "3 - This PC", "Show villages on the map", true,
            "Shows every village as a pin with its name on the map and minimap.");
        ShowAreaWithHammer = Local(config, "3 - This PC", "Show village area with the hammer", true,
            "Draws the village circle on the ground while you hold the hammer near a Village Banner (and while placing one).");

        DebugLogging = Entry(config, "9 - Debug", "Debug logging", false,
            "Writes extra lines about villages and beds to the BepInEx log.");
        // Bound directly rather than through Local, but with the same shared order counter and
        // likewise without the admin flag.
        EnableConsole = config.Bind("9 - Debug", "Enable console (this PC only)", false,
            new ConfigDescription(
                "Turns on the F5 console without the -console launch option. For testing; not synced.",
                null, new ConfigurationManagerAttributes { Order = --_order }));

        // Any change to these three entries reruns Apply, so a new value reaches the rule flags
        // without a restart. The final Apply call sets the flags once from the loaded values.
        Ageing.SettingChanged += (a, b) => Apply();
        OldAgeDeath.SettingChanged += (a, b) => Apply();
        MoodEffects.SettingChanged += (a, b) => Apply();
        Apply();
    }

    /// <summary>
    /// Pushes the current values into the AgeRules and MoodRules static flags. It needs Bind to
    /// have created the entries first, otherwise reading Value hits a null entry and throws.
    /// </summary>
    public static void Apply()
    {
        AgeRules.Enabled = Ageing.Value;
        AgeRules.DeathOn = OldAgeDeath.Value;
        MoodRules.Effects = MoodEffects.Value;
    }

    // True if the first line starting with key holds oldValue both as its default
    // ("# Default value:") and as its actual value. Returns false on any error.
    private static bool OldDefault(ConfigFile config, string key, string oldValue)
    {
        try
        {
            // Reads the file as it is on disk, before Bind rewrites it, which is why the caller
            // runs this scan first.
            string path = config.ConfigFilePath;
            // With no file yet, as on a first run, there is nothing to migrate.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            string defValue = "";
            // Scans lines top to bottom and remembers the most recent "# Default value:" comment.
            // A section header clears it, so a default from an earlier section is never paired
            // with this key. For example, "# Default value: false" followed by "Run villages while
            // players are away = false" returns true; the same line with "= true" returns false.
            foreach (string line in File.ReadAllLines(path))
            {
                string t = line.Trim();
                if (t.StartsWith("# Default value:"))
                    defValue = t.Substring("# Default value:".Length).Trim();
                else if (t.StartsWith("["))
                    defValue = "";
                else if (t.StartsWith(key) && t.Contains("="))
                {
                    // The value is everything after the first '=' with surrounding spaces removed.
                    string cur = t.Substring(t.IndexOf('=') + 1).Trim();
                    return string.Equals(defValue, oldValue, StringComparison.OrdinalIgnoreCase)
                           && string.Equals(cur, oldValue, StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        catch { }
        // Reached when the key never appears or reading the file throws; both cases mean no
        // migration.
        return false;
    }

    /// <summary>
    /// Runs the same scan as OldDefault, fixed to the recruit key, but compares the text exactly
    /// and case-sensitively with "10".
    /// </summary>
    private static bool OldRecruitDefault(ConfigFile config)
    {
        try
        {
            string path = config.ConfigFilePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            string defValue = "";
            foreach (string line in File.ReadAllLines(path))
            {
                string t = line.Trim();
                if (t.StartsWith("# Default value:"))
                    defValue = t.Substring("# Default value:".Length).Trim();
                else if (t.StartsWith("["))
                    defValue = "";
                else if (t.StartsWith("Recruit base cost") && t.Contains("="))
                {
                    string cur = t.Substring(t.IndexOf('=') + 1).Trim();
                    // For example, "# Default value: 10" followed by "Recruit base cost = 10"
                    // gives true; "= 15" or a default of "20" gives false.
                    return defValue == "10" && cur == "10";
                }
            }
        }
        catch { }
        return false;
    }

    // A setting each player keeps for themselves (not admin-only).
    private static ConfigEntry<T> Local<T>(ConfigFile config, string section, string key, T value, string description)
        => config.Bind(section, key, value,
            new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = --_order }));

    /// <summary>
    /// Binds an admin-only entry with the next display order and attaches the optional value range
    /// to its description. When acceptable is null, the entry takes any value of its type.
    /// </summary>
    private static ConfigEntry<T> Entry<T>(ConfigFile config, string section, string key, T value,
        string description, AcceptableValueBase acceptable = null)
    {
        ConfigurationManagerAttributes a = new ConfigurationManagerAttributes { IsAdminOnly = true, Order = --_order };
        return config.Bind(section, key, value, new ConfigDescription(description, acceptable, a));
    }
}
