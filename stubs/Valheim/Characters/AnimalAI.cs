// Stand-in for Valheim: AnimalAI, a creature that wanders and runs from whoever hurts it.
using UnityEngine;

public class AnimalAI : BaseAI
{
    private Character m_fleeFrom;
    private float m_calmAt;

    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        if (m_alerted && Time.time > m_calmAt)
        {
            SetAlerted(false);
            m_fleeFrom = null;
        }
        if (m_alerted && m_fleeFrom != null)
        {
            Flee(dt, m_fleeFrom.transform.position);
            return true;
        }
        IdleMovement(dt);
        return true;
    }

    internal override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        m_fleeFrom = attacker;
        m_calmAt = Time.time + 10f;
    }
}
