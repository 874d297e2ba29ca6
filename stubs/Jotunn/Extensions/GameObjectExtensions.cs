// Stand-in for Jotunn (Extensions): the namespace src imports; src calls none of its extension methods.
namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
    }
}
