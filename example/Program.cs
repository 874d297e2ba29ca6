using System;
using System.IO;

namespace Example
{
    /// <summary>
    /// The game with the mod installed: starts the world (add --server for a dedicated server with
    /// no local player), then reads lines from standard input, one thing the player does or one
    /// line typed into the game console each, running frames between them; when the input ends, the world unloads.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool server = Array.IndexOf(args, "--server") >= 0;
            string root = Path.Combine(Path.GetTempPath(), "hearth-and-village");
            var world = new World(root, server);
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                if (line.TrimStart().StartsWith("#")) continue;
                System.Console.WriteLine("$ " + line);
                try { world.Do(line); }
                catch (Exception e) { System.Console.WriteLine("! " + e.GetBaseException().Message); }
            }
            // The input is over: the game is left and the world unloads.
            UnityEngine.Object.Destroy(ZNetScene.instance.gameObject);
            World.Frames(1);
            return 0;
        }
    }
}
