using System;
using System.IO;
using Example;
using MELVINEX.Village.Village;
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
            string F(float v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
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
