// Stand-in for Valheim: HitData, one blow with its damage, point, direction and attacker.
using UnityEngine;

public class HitData
{
    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune
    }

    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit
    }

    public struct DamageModifiers
    {
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
    }

    public DamageTypes m_damage;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public float m_radius;
    public short m_toolTier;
    public HitType m_hitType = HitType.Undefined;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public Character GetAttacker()
    {
        if (m_attacker.Equals(ZDOID.None))
        {
            return null;
        }
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c != null && c.GetZDOID().Equals(m_attacker))
            {
                return c;
            }
        }
        return null;
    }
}
