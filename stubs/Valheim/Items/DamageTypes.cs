// Stand-in for Valheim: DamageTypes, the per-kind damage amounts of a hit or a weapon.
using System;

[Serializable]
public struct DamageTypes
{
    public float m_damage;
    public float m_blunt;
    public float m_slash;
    public float m_pierce;
    public float m_chop;
    public float m_pickaxe;
    public float m_fire;
    public float m_frost;
    public float m_lightning;
    public float m_poison;
    public float m_spirit;

    public float GetTotalDamage()
    {
        return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public void Modify(float multiplier)
    {
        m_damage *= multiplier;
        m_blunt *= multiplier;
        m_slash *= multiplier;
        m_pierce *= multiplier;
        m_chop *= multiplier;
        m_pickaxe *= multiplier;
        m_fire *= multiplier;
        m_frost *= multiplier;
        m_lightning *= multiplier;
        m_poison *= multiplier;
        m_spirit *= multiplier;
    }

    public DamageTypes Clone()
    {
        return (DamageTypes)MemberwiseClone();
    }
}
