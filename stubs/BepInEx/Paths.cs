// Stand-in for BepInEx (Paths): the BepInEx folder and its config and plugin folders.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        // Stand-in only: points BepInEx at a folder (the BepInEx root itself); call before adding a plugin.
        public static void SetRoot(string dir)
        {
            BepInExRootPath = Path.GetFullPath(dir);
        }
    }
}
