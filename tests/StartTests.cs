/*
 * Checks that the plugin starts fully and that its settings migrate correctly. The start log must
 * report its patches all applied, the prefabs must be registered, the banner must be on the
 * hammer, every public VillageConfig entry must be written to the config file, and the info
 * command must report the plugin. A second test writes small config files to a temporary folder to
 * check the recruit cost migration, then binds the real config again.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using Xunit;

namespace MELVINEX.Village.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsWithItsPatchesPrefabsSettingsAndCommand()
        {
            var world = Play.World;
            // At least one patch must apply and none may fail.
            Assert.Matches(@"Patches: [1-9]\d* applied, 0 failed\.", Play.StartLog);
            foreach (string name in new[] { "MELVINEX_VillageBanner", "MELVINEX_VillageCamp", "MELVINEX_Villager", "MELVINEX_RecruitContract", "MELVINEX_ExpeditionBoard", Farming.FieldMarker.PrefabName })
                Assert.NotNull(PrefabManager.Instance.GetPrefab(name));
            // The hammer's build list must offer the banner.
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Contains(hammer.m_pieces, p => p.name == "MELVINEX_VillageBanner");

            string file = File.ReadAllText(world.ConfigFile);
            // Every public static ConfigEntryBase field on VillageConfig is gathered, and each
            // must appear as "key = " in the written file.
            var entries = typeof(VillageConfig).GetFields(BindingFlags.Static | BindingFlags.Public)
                .Select(f => f.GetValue(null)).OfType<ConfigEntryBase>().ToList();
            Assert.True(entries.Count > 10);
            foreach (var e in entries) Assert.Contains(e.Definition.Key + " = ", file);

            Assert.Contains("MELVINEX Village 0.12.6", Play.Do("melvinex_village info"));
        }

        [Fact]
        public void OldRecruitDefaultIsMigratedOnlyWhenStillTheOldDefault()
        {
            var world = Play.World;
            // A fresh folder per run keeps the generated files from clashing.
            string dir = Path.Combine(Path.GetTempPath(), "hv-cfg-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string Cfg(string def, string value)
            {
                string path = Path.Combine(dir, def + value + ".cfg");
                // Writes a one-setting file whose recorded default and value can differ.
                File.WriteAllText(path, "[2 - Villagers]\n\n# Setting type: Int32\n# Default value: " + def + "\nRecruit base cost = " + value + "\n");
                return path;
            }
            try
            {
                // Default and value are both 10, the old default, so the value moves to 20.
                VillageConfig.Bind(new ConfigFile(Cfg("10", "10"), true, null));
                Assert.Equal(20, VillageConfig.RecruitBaseCost.Value);
                // The recorded default is already 20, so the 10 is taken as the user's choice and
                // kept.
                VillageConfig.Bind(new ConfigFile(Cfg("20", "10"), true, null));
                Assert.Equal(10, VillageConfig.RecruitBaseCost.Value);
            }
            finally
            {
                // Binds the plugin's own config again so other tests see the real settings.
                VillageConfig.Bind(world.Plugin.Config);
            }
        }
    }
}
