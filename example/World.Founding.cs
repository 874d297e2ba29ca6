using UnityEngine;

namespace Example
{
    // Founding and running a village needs no vanilla prefab beyond the house pieces and items in
    // World.cs; only the game's own devcommands for the world's boss keys (setkey, removekey), which
    // raise the wanderer limit per boss defeated, and the player's blow (the verb hit).
    public sealed partial class World
    {
        partial void VanillaFounding(PieceTable hammer)
        {
            new Terminal.ConsoleCommand("setkey", "set a global key", a =>
            {
                if (a.Args.Length < 2) return;
                ZoneSystem.instance.SetGlobalKey(a.Args[1]);
                a.Context.AddString("Setting global key " + a.Args[1]);
            }, isCheat: true);
            new Terminal.ConsoleCommand("removekey", "remove a global key", a =>
            {
                if (a.Args.Length < 2) return;
                ZoneSystem.instance.RemoveGlobalKey(a.Args[1]);
                a.Context.AddString("Removing global key " + a.Args[1]);
            }, isCheat: true);
        }

        /// <summary>Strikes what the player looks at with the weapon in hand (bare hands: 2 blunt), as the player's blow does.</summary>
        public bool Hit()
        {
            GameObject go = Player.GetHoverObject();
            IDestructible d = go != null ? go.GetComponentInParent<IDestructible>() : null;
            if (d == null) return false;
            ItemDrop.ItemData weapon = Player.GetCurrentWeapon();
            HitData hit = new HitData { m_attacker = Player.GetZDOID(), m_hitType = HitData.HitType.PlayerHit, m_point = go.transform.position };
            if (weapon != null) hit.m_damage = weapon.GetDamage(); else hit.m_damage.m_blunt = 2f;
            d.Damage(hit);
            return true;
        }
    }
}
