using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;
using Xunit;
using static MELVINEX.Village.Tests.Play;

namespace MELVINEX.Village.Tests
{
    /// <summary>
    /// What villagers keep: skills grown by work, the pack over a world save and load, one body each, and the rosters in
    /// the save. Played in the shared game (villages in z 20000..21900); a load is the saved world started again as the
    /// example's own process.
    /// </summary>
    public class SaveTests
    {
        /// <summary>The shared game's world, saved by the console's "save" and started again as the example's own process
        /// (its own folder, the world file copied in), these lines done in it; what it printed.</summary>
        private static string SaveAndLoad(params string[] lines)
        {
            Play.Do("save");
            string root = Path.Combine(Path.GetTempPath(), "hv-save-" + Guid.NewGuid().ToString("N"));
            string worlds = Path.Combine(root, "hearth-and-village", "worlds_local");
            Directory.CreateDirectory(worlds);
            File.Copy(ZNet.WorldFile, Path.Combine(worlds, Path.GetFileName(ZNet.WorldFile)));
            return Play.Run(root, new string[0], lines);
        }

        [Fact]
        public void SkillGrowsWithTheTendersWorkAndTheSmelterSheTendsRunsFasterForIt()
        {
            const float z = 20000f;
            VillagerBody body = Body(Villager(0f, z, "Station tender"));
            Play.Do("build piece_chest_wood 4 " + F(z + 8), "give CopperOre 10", "give Coal 30", "at 4 " + F(z + 7), "look chest", "use", "put CopperOre 10", "put Coal 30", "key Escape",
                "build smelter -6 " + F(z + 10), "at -6 " + F(z + 8), "look add_ore", "altuse", "click ADD ORDER", "key Escape", "at 2 " + F(z + 2));
            Assert.DoesNotContain("Smelting", Play.Do("melvinex_village skills"));
            float f = EnvMan.instance.GetDayFraction();
            if (f < 0.26f || f > 0.35f) Play.Do("wait " + F((0.26f - f + 1f) % 1f * EnvMan.instance.m_dayLengthSec + 1f));

            // Loading the smelter is practice: the skill shows in the list, and the smelter carries the level she has.
            string grown = Play.Do("wait 200", "melvinex_village skills");
            float level = body.SkillLevel("Smelting");
            Assert.True(level >= 1f, grown);
            Assert.Contains(body.VillagerName + ": Smelting " + F(level), grown);
            Smelter smelter = UnityEngine.Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None).Single(s => Mathf.Abs(s.transform.position.z - (z + 10f)) < 1f);
            ZDO zdo = smelter.GetComponent<ZNetView>().GetZDO();
            Assert.Equal(level, zdo.GetFloat(SmelterSkill.Key), 1);

            // Its clock runs that much faster: 10 s of the world are 10 × (1 + level / 100) s of smelting.
            zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks - TimeSpan.FromSeconds(10).Ticks);
            double step = (double)AccessTools.Method(typeof(Smelter), "GetDeltaTime").Invoke(smelter, null);
            Assert.Equal(10.0 * (1.0 + zdo.GetFloat(SmelterSkill.Key) / 100.0), step, 3);
        }

        [Fact]
        public void PackWithWornGearAndFoodSurvivesTheWorldSaveAndLoad()
        {
            const float z = 20400f;
            VillagerBody body = Body(Villager(0f, z));
            string name = body.VillagerName;
            Assert.Contains("Put 1 ArmorRagsChest into " + name + "'s pack.", IntoPack(body, "ArmorRagsChest", 1));
            Assert.Contains("Put 5 Raspberry into " + name + "'s pack.", IntoPack(body, "Raspberry", 5));
            Humanoid h = body.GetComponent<Humanoid>();
            Assert.Contains(h.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "ArmorRagsChest" && h.IsItemEquiped(i));

            // Started again from the saved world: the same one body, with the same pack on it, the gear worn.
            string loaded = SaveAndLoad("at 2 " + F(z + 2), "wait 90", "melvinex_village villagers", "melvinex_village wear " + name, "melvinex_village skills");
            Assert.True(loaded.Contains("World loaded."), loaded);
            Assert.True(loaded.Contains(name + ", Caretaker, Home, "), loaded);
            Assert.True(loaded.Contains("pack 1 ArmorRagsChest, 5 Raspberry"), loaded);
            Assert.True(loaded.Contains(name + " wears ArmorRagsChest."), loaded);
            Assert.Single(loaded.Split('\n'), l => l.StartsWith(name + ": "));
            Play.Do("at 2 " + F(z + 2));
        }

        [Fact]
        public void AVillagerLeftFarAwayIsBroughtHomeAsTheOneBodyTheyHave()
        {
            const float z = 20800f;
            VillagerBody body = Body(Villager(0f, z));
            string id = body.VillagerId, name = body.VillagerName;

            // She follows the player far away; the player goes straight back and gives her another job in the Book,
            // which ends her following: her stored body, out there beyond every loaded area, is the one brought home.
            Vector3 at = body.transform.position;
            string follows = Play.Do("at " + F(at.x + 1f) + " " + F(at.z), "look " + name, "altuse", "click Follow", "key Escape");
            Assert.True(follows.Contains(name + " follows you"), follows);
            ZDO Stored() => ZDOMan.instance.GetAllZDOs().Single(d => d.GetString("txcv_vid") == id);
            for (float d = 20f; d <= 400f; d += 20f)
            {
                Play.Do("at 0 " + F(z + d));
                for (int i = 0; i < 10 && Stored().GetPosition().z < z + d - 30f; i++) Play.Do("wait 5");
            }
            Play.Do("at 2 " + F(z + 2));
            Assert.True(Stored().GetPosition().z > z + 300f);
            string shown = Play.Do("wait 3", "look banner", "use", "click Caretaker", "click Farmer", "key Escape", "wait 3");
            VillageBanner b = VillageBanner.FindAt(new Vector3(0f, 0f, z));
            for (int i = 0; i < 30 && !VillagerBody.All.Any(v => v != null && v.VillagerId == id); i++) shown += Play.Do("wait 10");

            // Home: the one body she has, brought back; none was made beside it.
            Assert.Contains("[body] " + name + " was left ", shown);
            Assert.Single(ZDOMan.instance.GetAllZDOs(), d => d.GetString("txcv_vid") == id);
            Assert.Single(BodyIndex.Of(id));
            Play.Do("wait 30");
            VillagerBody home = VillagerBody.All.Single(v => v != null && v.VillagerId == id);
            Assert.True(Vector3.Distance(home.transform.position, b.Position) < 40f);
        }

        [Fact]
        public void RostersAreWrittenBeforeTheWorldIsSaved()
        {
            const float z = 21200f;
            VillagerBody body = Body(Villager(0f, z));
            VillageBanner b = VillageBanner.FindAt(new Vector3(0f, 0f, z));
            string id = body.VillagerId;

            // Practice sends her skills to the roster, which keeps the change a while before writing it (a minor one):
            // caught in that while, the console's save writes it first.
            bool pending = false;
            for (int tries = 0; tries < 3 && !pending; tries++)
            {
                Play.Do("melvinex_village skills " + body.VillagerName + " Farming 20");
                for (int i = 0; i < 400 && !pending; i++)
                {
                    Example.World.Frames(1);
                    pending = VillageHome.LoadWork(b).Single(v => v.Id == id).Skills.Contains("Farming")
                        && !VillageHome.Load(b).Single(v => v.Id == id).Skills.Contains("Farming");
                }
            }
            Assert.True(pending);
            Play.Capture(() => global::Console.instance.TryRunCommand("save"));
            Assert.Contains("Farming", VillageHome.Load(b).Single(v => v.Id == id).Skills);
            string roster = b.Zdo.GetString(VillageHome.KeyVillagers);
            byte[] file = File.ReadAllBytes(ZNet.WorldFile);
            byte[] text = System.Text.Encoding.UTF8.GetBytes(roster);
            Assert.True(file.AsSpan().IndexOf(text) >= 0);
        }
    }
}
