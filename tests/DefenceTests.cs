using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;
using Xunit;
using static MELVINEX.Village.Tests.Play;

namespace MELVINEX.Village.Tests
{
    /// <summary>The village's defence and its soldiers (villages at z 8000 to 9900).</summary>
    public class DefenceTests : System.IDisposable
    {
        // The player is in god mode only for these tests.
        public void Dispose()
        {
            if (Play.World.Player.InGodMode()) Play.Do("god");
        }

        /// <summary>A village at x z with <paramref name="n"/> marked beds (the house holds up to three) and a villager in each; the player stands by the banner in god mode, so the raiders cannot kill them.</summary>
        private static (VillageBanner, List<VillagerBody>) Settled(float x, float z, int n)
        {
            VillageBanner b = Play.Village(x, z);
            if (!Play.World.Player.InGodMode()) Play.Do("god");
            foreach (float bx in new[] { 8.7f, 11.3f }.Take(n - 1))
                Play.Do("give Wood 10", "build bed " + F(x + bx) + " " + F(z), "at " + F(x + bx) + " " + F(z), "look bed", "altuse");
            Play.Do("at " + F(x + 1) + " " + F(z + 1));
            for (int i = 0; i < n; i++) Play.Do("melvinex_village arrive", "wait 2");
            Play.Do("wait 10");
            List<VillagerBody> all = VillagerBody.All.Where(v => v.VillageId == b.Id).ToList();
            Assert.Equal(n, all.Count);
            return (b, all);
        }

        private static string Soldier(VillagerBody v, params string[] kit)
        {
            string said = Play.Do("melvinex_village role " + v.VillagerName + " soldier");
            foreach (string item in kit) said += Play.Do("give " + item, "melvinex_village give " + v.VillagerName + " " + item);
            return said + Play.Do("wait 3");
        }

        private static List<Character> Alive(string name, VillageBanner near) =>
            Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && c.m_name == name
                && Vector3.Distance(c.transform.position, near.Position) < 60f).ToList();

        [Fact]
        public void RaidRingsTheBellTheOthersHideTheSoldierKillsTheRaidersFallsBackWoundedAndTheAllClearSounds()
        {
            var (b, vs) = Settled(0f, 8000f, 2);
            VillagerBody soldier = vs[0], other = vs[1];
            Soldier(soldier, "SwordBronze");

            string raid = Play.Do("event army_eikthyr", "spawn Greyling 3", "wait 1");
            Assert.Contains("Raid on " + b.VillageName + "!", raid);
            Assert.True(b.Alarm && b.Raid);
            Assert.True(soldier.IsFighter);
            Assert.True(other.Hiding);

            // The soldier in the line kills the raiders (the player, in god mode, strikes no blow; he keeps beside the soldier, so
            // the raiders that go for him come within the reach of the soldier's place in the line).
            for (int k = 0; k < 30 && Alive("$enemy_greyling", b).Count > 0; k++)
                Play.Do("at " + F(soldier.transform.position.x + 1.5f) + " " + F(soldier.transform.position.z), "wait 1");
            Assert.True(Alive("$enemy_greyling", b).Count == 0, soldier.VillagerName + ": " + soldier.Diag());

            // Badly hurt while the bell still rings, he falls back to heal.
            soldier.Humanoid.SetHealth(soldier.Humanoid.GetMaxHealth() * 0.1f);
            string hurt = "";
            for (int k = 0; k < 10 && !hurt.Contains(soldier.VillagerName + " falls back to heal"); k++) hurt += Play.Do("wait 0.5");
            Assert.Contains(soldier.VillagerName + " falls back to heal", hurt);
            Assert.True(soldier.Retreating && soldier.Hiding);

            // One strolling far off when the bell rang may still be on the way to the door: give him up to 10 s more.
            for (int k = 0; k < 20 && !VillagerDoors.Indoors(other.transform.position); k++) Play.Do("wait 0.5");
            Assert.True(VillagerDoors.Indoors(other.transform.position), "the one who does not fight hides in the house, not at " + other.transform.position);

            // The all clear sounds once the area has stayed clear for half a minute.
            string clear = "";
            for (int k = 0; k < 45 && b.Alarm; k++) clear += Play.Do("wait 1");
            Assert.Contains("All clear in " + b.VillageName, clear);
            Assert.False(b.Alarm);
        }

        [Fact]
        public void ARaidAlarmRingsOnWhileRaidersStayInTheVillageFartherThan25MFromTheBanner()
        {
            VillageBanner b = Play.Village(0f, 9800f);
            if (!Play.World.Player.InGodMode()) Play.Do("god");
            Assert.Contains("Raid on " + b.VillageName + "!", Play.Do("event army_eikthyr", "spawn Greyling 3", "wait 1"));
            // The raiders go after the player 35 m from the banner: inside the village's 40 m, past the 25 m that rang the bell.
            string after = Play.Do("at 35 9800", "wait 45");
            Assert.DoesNotContain("All clear in " + b.VillageName, after);
            Assert.True(b.Alarm && Alive("$enemy_greyling", b).Count == 3);
            Play.Do("melvinex_village clearmonsters", "stopevent", "melvinex_village alarm off");
        }

        [Fact]
        public void TheBellRungByHandFromTheBookKeepsARaidFromRingingAgainForAMinute()
        {
            var (b, _) = Settled(0f, 8300f, 1);
            string rung = Play.Do("look banner", "use", "click RING THE BELL");
            Assert.Contains("The alarm bell rings in " + b.VillageName, rung);
            Assert.True(b.Alarm);
            Assert.False(b.Raid);
            Assert.Contains("ALL CLEAR", string.Join("\n", Example.World.Screen()));
            Assert.Contains("All clear in " + b.VillageName, Play.Do("click ALL CLEAR", "key Escape"));

            // Monsters come within the minute after the all-clear by hand: no new alarm.
            Play.Do("event army_eikthyr", "spawn Greyling 3", "wait 5");
            Assert.False(b.Alarm);
            Play.Do("melvinex_village clearmonsters", "stopevent");
        }

        [Fact]
        public void SoldierTakesKitFromTheArmoryItsRoleFollowsItsGearAndTheTankBlocks()
        {
            var (_, vs) = Settled(0f, 8600f, 1);
            VillagerBody v = vs[0];
            Play.Do("give Wood 10", "build piece_chest_wood 4 8595", "at 4 8596", "look chest", "altuse", "use");
            foreach (string item in new[] { "SwordBronze", "ArmorBronzeChest", "HelmetLeather", "ShieldWood" })
                Play.Do("give " + item, "put " + item);
            Play.Do("key Escape", "at 1 8601");

            // Villagers fetch gear by day only: start with two minutes of daylight left for the minute given.
            while (EnvMan.IsNight() || EnvMan.instance.GetDayFraction() > 0.65f) Play.Do("wait 30");
            string took = Soldier(v);
            for (int i = 0; i < 60 && !took.Contains("[armory] " + v.VillagerName + ": took"); i++) took += Play.Do("wait 1");
            Assert.Contains("[armory] " + v.VillagerName + ": took SwordBronze, ArmorBronzeChest, HelmetLeather.", took);
            for (int i = 0; i < 10 && v.Humanoid.GetCurrentWeapon() == null; i++) Play.Do("wait 1");
            Assert.Equal(SoldierRole.Fighter, v.SoldierRole);   // a fighter leaves the shield: it is a tank's
            Assert.Equal("$item_swordbronze", v.Humanoid.GetCurrentWeapon()?.m_shared.m_name);

            Play.Do("give ShieldWood", "melvinex_village give " + v.VillagerName + " ShieldWood");
            for (int i = 0; i < 10 && v.SoldierRole != SoldierRole.Tank; i++) Play.Do("wait 1");
            Assert.Contains("Soldier (Tank)", Play.Do("look " + v.VillagerName));

            // With the bell rung the tank stands in the line; two skeletons come up in front of him,
            // nearer him than the player, and go for him.
            Play.Do("melvinex_village alarm", "wait 5", "melvinex_village debug on");
            string fight = Play.Do("at " + F(v.transform.position.x) + " " + F(v.transform.position.z - 3), "spawn Skeleton 2");
            for (int i = 0; i < 30 && !fight.Contains("blocked a hit with the shield"); i++) fight += Play.Do("wait 1");
            Play.Do("melvinex_village debug off", "melvinex_village clearmonsters", "melvinex_village alarm off");
            Assert.Contains("blocked a hit with the shield", fight);
        }

        [Fact]
        public void HealerHealsTheMostHurtNearAndARangerShootsWithTheBowProxy()
        {
            var (_, vs) = Settled(0f, 8900f, 3);
            Soldier(vs[0], "SwordBronze");
            string ranger = Soldier(vs[1], "Bow");
            string healer = Soldier(vs[2], "DvergerStaffHeal");
            Assert.Contains(vs[1].VillagerName + ": Ranger", ranger);
            Assert.Equal("$item_draugr_bow", vs[1].Humanoid.GetCurrentWeapon()?.m_shared.m_name);
            Assert.Contains(vs[2].VillagerName + ": Healer", healer);

            // Out with the player, the healer keeps the hurt fighter on his feet.
            Play.Do("melvinex_village follow " + vs[0].VillagerName, "melvinex_village follow " + vs[2].VillagerName, "wait 5");
            Humanoid hurt = vs[0].Humanoid;
            hurt.SetHealth(hurt.GetMaxHealth() * 0.4f);
            for (int i = 0; i < 30 && hurt.GetHealth() <= hurt.GetMaxHealth() * 0.5f; i++) Play.Do("wait 1");
            Assert.True(hurt.GetHealth() > hurt.GetMaxHealth() * 0.5f, vs[2].VillagerName + ": " + vs[2].Diag());
            Play.Do("melvinex_village follow " + vs[0].VillagerName, "melvinex_village follow " + vs[2].VillagerName);
        }

        [Fact]
        public void GuardsAtARallyPointAwayFromTheHousesStayInTheLineWhileTheBellRings()
        {
            var (b, vs) = Settled(0f, 9500f, 2);
            foreach (VillagerBody v in vs) Soldier(v, "SwordBronze");
            Assert.Contains("Rally point set", Play.Do("at -20 9520", "melvinex_village rally"));
            Vector3 rally = new Vector3(-20f, 0f, 9520f);

            Assert.Contains("The alarm bell rings in " + b.VillageName, Play.Do("at 2 9502", "look banner", "use", "click RING THE BELL", "key Escape"));
            // The guards run the 30 m to the line and stand there, still on purpose, while the bell rings.
            string rung = Play.Do("wait 40");
            foreach (VillagerBody v in vs)
            {
                Assert.DoesNotContain("[unstuck] " + v.VillagerName, rung);
                Assert.True(Vector3.Distance(rally, v.transform.position) < 5f, v.VillagerName + " at " + v.transform.position);
            }
            Play.Do("melvinex_village alarm off");
        }

        [Fact]
        public void FormationWheelPlacesFollowersInSlotsHoldKeepsThemAndTheBellSendsThemToTheRallyPoint()
        {
            var (b, vs) = Settled(0f, 9200f, 2);
            foreach (VillagerBody v in vs) Soldier(v, "SwordBronze");
            foreach (VillagerBody v in vs) Assert.Contains(v.VillagerName + " follows you.", Play.Do("melvinex_village follow " + v.VillagerName));

            Assert.Contains("Soldiers", Play.Do("hold K", "screen"));
            string picked = Play.Do("melvinex_village formation 2", "release K", "melvinex_village formation pick");
            for (int i = 0; i < 20 && !vs.All(v => SoldierFormation.SlotOf(v, out _) is Vector3 s && Vector3.Distance(s, v.transform.position) < SoldierFormation.LeaveAt); i++) Play.Do("wait 1");
            Assert.Contains("Shield wall formation", picked);
            Assert.Equal(Formation.ShieldWall, SoldierFormation.Mine);
            foreach (VillagerBody v in vs)
            {
                Vector3? slot = SoldierFormation.SlotOf(v, out _);
                Assert.True(slot.HasValue && Vector3.Distance(slot.Value, v.transform.position) < SoldierFormation.LeaveAt);
                Assert.True(slot.Value.z < Play.World.Player.transform.position.z, "fighters stand behind the player in a shield wall");
            }

            Assert.Contains("Hold this position", Play.Do("key L"));
            Vector3 held = vs[0].transform.position;
            Play.Do("at 20 9230", "wait 5");
            Assert.True(Vector3.Distance(held, vs[0].transform.position) < SoldierFormation.LeaveAt);
            Play.Do("key L", "at 1 9201", "melvinex_village formation 0", "melvinex_village formation pick");
            foreach (VillagerBody v in vs) Play.Do("melvinex_village follow " + v.VillagerName);

            // The rally point from the banner's panel: the line forms there when the bell rings.
            Assert.Contains("Soldiers form up here", Play.Do("at 6 9204", "melvinex_village panel", "click Rally point here", "click Close"));
            Assert.Equal(new Vector3(6f, 0f, 9204f), b.Rally);
            Play.Do("at 1 9201", "melvinex_village alarm");
            for (int i = 0; i < 20 && !vs.All(v => Vector3.Distance(b.Rally, v.transform.position) < 5f); i++) Play.Do("wait 1");
            foreach (VillagerBody v in vs) Assert.True(Vector3.Distance(b.Rally, v.transform.position) < 5f, v.VillagerName + " at " + v.transform.position);
            Play.Do("melvinex_village alarm off");
        }
    }
}
