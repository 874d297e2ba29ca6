// Stand-in for Jotunn (Main): the library's plugin GUID that mods depend on.
namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}
