// Stand-in for Valheim (world start-up, stand-in only class): makes the world's managers on one GameObject, in the order the game has them.
using UnityEngine;

public static class StandInWorld
{
    // Call once before the first frame; Game.Start (which the plugin patches) runs on that frame.
    public static GameObject Create(bool dedicated)
    {
        ZNet.Dedicated = dedicated;
        GameObject main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<EnvMan>();
        main.AddComponent<Pathfinding>();
        main.AddComponent<RandEventSystem>();
        main.AddComponent<MessageHud>();
        main.AddComponent<Hud>();
        main.AddComponent<Chat>();
        main.AddComponent<Console>();
        main.AddComponent<Minimap>();
        main.AddComponent<Menu>();
        main.AddComponent<InventoryGui>();
        main.AddComponent<TextInput>();
        main.AddComponent<StoreGui>();
        main.AddComponent<Game>();
        return main;
    }
}
