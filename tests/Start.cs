using System;
using System.IO;
using Example;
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
