using System;
using System.IO;
using System.Linq;
using Example;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELVINEX.Village.Tests
{
    /// <summary>One game for the whole run, started as the example starts it; lines are done through it and what the game shows is returned.</summary>
    internal static class Play
    {
        private static World _world;
        public static string StartLog = "";

        public static World World
        {
            get
            {
                if (_world == null)
                {
                    string root = Path.Combine(Path.GetTempPath(), "hv-tests-" + Guid.NewGuid().ToString("N"));
                    StartLog = Capture(() => _world = new World(root));
                }
                return _world;
            }
        }

        public static string Do(string line)
        {
            World w = World;
            return Capture(() => w.Do(line));
        }

        /// <summary>Lines, done one after the other; what they showed, together.</summary>
        public static string Do(params string[] lines)
        {
            var all = new System.Text.StringBuilder();
            foreach (string line in lines) all.Append(Do(line));
            return all.ToString();
        }

        /// <summary>A banner at x z, and east of it a closed 4 m house with a door and a bed marked for villagers; the player stands by the banner.</summary>
        public static VillageBanner Village(float x, float z)
        {
            float hx = x + 10f;
            Do("at " + F(x + 2) + " " + F(z + 2), "give Wood 10", "give LeatherScraps 4", "give Resin 2", "build MELVINEX_VillageBanner " + F(x) + " " + F(z));
            Do("build woodwall " + F(hx - 1) + " " + F(z - 2), "build woodwall " + F(hx + 1) + " " + F(z - 2),
               "build woodwall " + F(hx - 1) + " " + F(z + 2), "build woodwall " + F(hx + 1) + " " + F(z + 2),
               "build woodwall " + F(hx + 2) + " " + F(z - 1) + " 0 90", "build woodwall " + F(hx + 2) + " " + F(z + 1) + " 0 90",
               "build woodwall " + F(hx - 2) + " " + F(z - 1) + " 0 90", "build wood_door " + F(hx - 2) + " " + F(z + 1) + " 0 90");
            foreach (float dx in new[] { -1f, 1f })
                foreach (float dz in new[] { -1f, 1f })
                    Do("build wood_floor " + F(hx + dx) + " " + F(z + dz) + " 2");
            Do("build bed " + F(hx) + " " + F(z), "at " + F(hx) + " " + F(z), "look bed", "altuse", "at " + F(x + 2) + " " + F(z + 2));
            return VillageBanner.FindAt(new UnityEngine.Vector3(x, 0f, z));
        }

        public static string F(float v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Play.Village with one villager who has arrived and is home, given the job through the Book's job picker.</summary>
        public static VillageBanner Villager(float x, float z, string job = null)
        {
            VillageBanner b = Village(x, z);
            Do("wait 25", "melvinex_village arrive", "wait 5");
            // The newcomer walks in from a random spot on the village edge; the Book offers their job only once they are home.
            for (int i = 0; i < 30 && !VillageHome.Peek(b).Any(v => v.State == Core.VillagerState.Home); i++) Do("wait 5");
            if (job != null)
            {
                Do("at " + F(x + 2) + " " + F(z + 2), "look banner", "use", "click Caretaker", "click " + job, "key Escape");
                Assert.Contains(VillagerBody.All, v => v.VillageId == b.Id && Core.Roles.Name(v.Role) == job);
            }
            return b;
        }

        /// <summary>Lets the game run on to the morning (6:15 to 8:30), so a day's work fits before the evening.</summary>
        public static void Morning()
        {
            float f = EnvMan.instance.GetDayFraction();
            if (f < 0.26f || f > 0.35f) Do("wait " + F((0.26f - f + 1f) % 1f * EnvMan.instance.m_dayLengthSec + 1f));
        }

        public static Container Chest(float x, float z) => UnityEngine.Object.FindObjectsByType<Container>(UnityEngine.FindObjectsSortMode.None)
            .Single(c => UnityEngine.Vector3.Distance(c.transform.position, new UnityEngine.Vector3(x, 0f, z)) < 0.1f);

        public static int Count(Inventory inv, string prefab) =>
            inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>Lets the game run (15 s at most) until the villager stands still, so one walked up to is still there a moment later.</summary>
        public static void Still(VillagerBody body)
        {
            for (int s = 0; s < 15; s++) { UnityEngine.Vector3 was = body.transform.position; Do("wait 1"); if (UnityEngine.Vector3.Distance(was, body.transform.position) < 0.3f) break; }
        }

        /// <summary>The player walks up to the villager and looks at them.</summary>
        public static string Near(VillagerBody body)
        {
            UnityEngine.Vector3 p = body.transform.position;
            return Do("at " + F(p.x + 1f) + " " + F(p.z), "look " + body.VillagerName);
        }

        /// <summary>The player gives himself the items, walks up to the villager once they stand still, opens the pack and puts the
        /// items in, again (six tries at most) while the villager walked off and the pack closed 4 m off; what the last try and the pack's closing showed.</summary>
        public static string IntoPack(VillagerBody body, string item, int n)
        {
            string shown = Do("give " + item + " " + n);
            for (int t = 0; t < 6 && !shown.Contains("Put " + n + " " + item + " into"); t++)
            {
                Still(body);
                shown = Near(body) + Do("use", "put " + item + " " + n);
            }
            // A pack the villager walked off with has closed by itself; Escape then would open the pause menu.
            if (InventoryGui.IsVisible()) shown += Do("key Escape");
            return shown;
        }

        public static VillagerBody Body(VillageBanner b) => VillagerBody.All.Single(v => v != null && v.VillageId == b.Id);

        /// <summary>The example started as its own process in root (its temp folder), with these arguments and lines; what it printed.</summary>
        public static string Run(string root, string[] args, params string[] lines)
        {
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(typeof(World).Assembly.Location);
            foreach (string a in args) start.ArgumentList.Add(a);
            foreach (string v in new[] { "TMPDIR", "TMP", "TEMP" }) start.Environment[v] = root;
            using var p = System.Diagnostics.Process.Start(start);
            var output = p.StandardOutput.ReadToEndAsync();
            var errors = p.StandardError.ReadToEndAsync();
            foreach (string line in lines) p.StandardInput.WriteLine(line);
            p.StandardInput.Close();
            if (!p.WaitForExit(120000)) { p.Kill(true); throw new TimeoutException("The game did not end: " + output.Result); }
            return output.Result + errors.Result;
        }

        public static string Capture(Action a)
        {
            TextWriter old = System.Console.Out;
            var sw = new StringWriter();
            System.Console.SetOut(sw);
            try { a(); }
            finally { System.Console.SetOut(old); }
            return sw.ToString();
        }
    }
}
