/*
 * BepInEx plugin that starts the mod and drives it every frame. Awake binds the config, hooks the
 * prefabs and the console command, then applies each Harmony patch class on its own, counting how
 * many succeed and how many fail. Update times every subsystem's tick under a "tick …" key in Perf
 * and sends exceptions to Fault, so one failing tick does not stop the rest. It also turns the
 * console on for the session when the setting asks for it. OnDestroy removes this mod's patches.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using MELVINEX.Village.Commands;
using MELVINEX.Village.Expeditions;
using MELVINEX.Village.Farming;
using MELVINEX.Village.Gui;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;

namespace MELVINEX.Village;

[BepInPlugin(ModGuid, ModName, ModVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class VillagePlugin : BaseUnityPlugin
{
    public const string ModGuid = "melvinex.village";
    public const string ModName = "Hearth and Village";
    public const string ModVersion = "0.12.6";

    internal static VillagePlugin Instance { get; private set; }
    internal static ManualLogSource Log { get; private set; }

    private Harmony _harmony;
    private bool _consoleEnabled;

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        // Bound first, because Update reads VillageConfig.EnableConsole.Value on every frame.
        VillageConfig.Bind(Config);

        BannerPrefab.Hook();
        VillageCamp.Hook();
        VillagerPrefab.Hook();
        ContractItem.Hook();
        ExpeditionBoardPrefab.Hook();
        FieldMarkerPrefab.Hook();

        CommandManager.Instance.AddConsoleCommand(new VillageCommand());

        _harmony = new Harmony(ModGuid);
        int patched = 0;
        int failed = 0;
        // Patching type by type, instead of in one call for the whole assembly, lets a broken
        // patch class fail on its own while the rest still apply.
        foreach (System.Type type in AccessTools.GetTypesFromAssembly(typeof(VillagePlugin).Assembly))
        {
            if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
            try
            {
                _harmony.CreateClassProcessor(type).Patch();
                patched++;
            }
            catch (System.Exception e)
            {
                failed++;
                // GetBaseException reports the innermost exception's message instead of an outer
                // wrapper's.
                Log.LogError("Patch " + type.FullName + " failed: " + e.GetBaseException().Message);
            }
        }
        Log.LogInfo(string.Format("Patches: {0} applied, {1} failed.", patched, failed));

        Log.LogInfo(ModName + " " + ModVersion + " loaded.");
    }

    // Each tick is charged to Perf under its key; Fault logs what throws.
    private void Update()
    {
        // Frame time uses the unscaled delta, so Perf's frame statistics are not changed by the
        // time scale, while VillageNet gets the scaled delta.
        Perf.Frame(UnityEngine.Time.unscaledDeltaTime);
        // None of these keys contains a "/", so Perf counts every one of them in the mod's total.
        Tick("tick VillageNet.Tick", () => VillageNet.Tick(UnityEngine.Time.deltaTime));
        Tick("tick VillageMap.Tick", VillageMap.Tick);
        Tick("tick VillagePanel.Tick", VillagePanel.Tick);
        Tick("tick Gui.Book.Tick", Book.Tick);
        Tick("tick VillageLevels.Tick", VillageLevels.Tick);
        Tick("tick Villagers.VillagerFeelings.Tick", VillagerFeelings.Tick);
        Tick("tick Villagers.VillageSocial.FeastVisuals", VillageSocial.FeastVisuals);
        Tick("tick Expeditions.ExpeditionPanel.Tick", ExpeditionPanel.Tick);
        Tick("tick Villagers.VillagerPanel.Tick", VillagerPanel.Tick);
        Tick("tick Village.BedPanel.Tick", BedPanel.Tick);
        Tick("tick Jobs.StationPanel.Tick", StationPanel.Tick);
        Tick("tick Food.PantryPanel.Tick", Food.PantryPanel.Tick);
        Tick("tick Villagers.SoldierFormation.Tick", Villagers.SoldierFormation.Tick);
        Tick("tick Gui.FormationWheel.Tick", FormationWheel.Tick);
        Tick("tick Forestry.ForestPanel.Tick", Forestry.ForestPanel.Tick);
        Tick("tick Ranching.PasturePanel.Tick", Ranching.PasturePanel.Tick);
        Tick("tick StaticSweep.Tick", StaticSweep.Tick);
        Tick("tick VillageKeepAlive.Tick", VillageKeepAlive.Tick);
        Tick("tick Villagers.BodyIndex.Tick", BodyIndex.Tick);

        // Session-only console enable (no launch arg, no file edit): ON as soon as the
        // F5 console exists. Unticking afterwards keeps it on - that's the point.
        if (!_consoleEnabled && VillageConfig.EnableConsole.Value && Console.instance != null)
        {
            Console.SetConsoleEnabledForThisSession();
            _consoleEnabled = true;
        }
    }

    // A tick that throws still has its time recorded.
    private static void Tick(string name, System.Action tick)
    {
        long start = Perf.Now;
        try { tick(); }
        catch (System.Exception e) { Fault.Log(name, e); }
        Perf.Add(name, start);
    }

    private void OnDestroy()
    {
        // Removes only the patches registered under this mod's id and leaves other mods' patches
        // in place.
        _harmony?.UnpatchAll(ModGuid);
    }

    internal static void Debug(string msg)
    {
        // DebugLogging is null until Bind has run, so an early Debug call stays silent instead of
        // throwing.
        if (VillageConfig.DebugLogging != null && VillageConfig.DebugLogging.Value)
            Log.LogInfo(msg);
    }
}
