// Stand-in for Valheim: MonsterAI, a creature that picks targets, chases and attacks, follows, sleeps and eats.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    /// <summary>
    /// m_fleeIfHurtWhenTargetCantBeReached, m_fleeIfNotAlerted, m_enableHuntPlayer,
    /// m_attackPlayerObjects and m_fallAsleepDistance are never read in this stub, whereas
    /// Valheim's MonsterAI acts on each of them.
    /// </summary>
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public float m_minAttackInterval;
    public bool m_sleeping;
    public float m_wakeupRange = 5f;
    public float m_fallAsleepDistance;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;

    private Character m_targetCreature;
    /// <summary>
    /// m_targetStatic is only ever cleared here, so this stub never targets structures, unlike
    /// Valheim, where monsters can go for player buildings.
    /// </summary>
    private StaticTarget m_targetStatic;
    private GameObject m_follow;
    private float m_lastAttackTime = -9999f;
    private float m_lastTargetTime;
    private float m_updateTargetTimer;
    private float m_consumeSearchTimer;
    private ItemDrop m_consumeTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        if (m_sleeping)
        {
            UpdateSleep(dt);
            return true;
        }
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt);
        if (m_targetCreature != null)
        {
            if (m_fleeIfLowHealth > 0f && m_character.GetHealth() < m_character.GetMaxHealth() * m_fleeIfLowHealth)
            {
                Flee(dt, m_targetCreature.transform.position);
                return true;
            }
            ChaseAndAttack(humanoid, dt);
            return true;
        }
        if (m_follow != null)
        {
            Follow(m_follow, dt);
            return true;
        }
        if (UpdateConsumeItem(dt))
        {
            return true;
        }
        IdleMovement(dt);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(Humanoid humanoid, float dt)
    {
        if (m_targetCreature != null && (m_targetCreature.IsDead()
            || Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 2f))
        {
            m_targetCreature = null;
        }
        if (m_targetCreature != null)
        {
            m_lastTargetTime = Time.time;
            return;
        }
        if (m_alerted && Time.time - m_lastTargetTime > 10f)
        {
            SetAlerted(false);
        }
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer > 0f)
        {
            return;
        }
        m_updateTargetTimer = 1f;
        float best = Mathf.Min(m_viewRange, m_alertRange);
        Character found = null;
        // Picks the nearest living enemy by distance alone, with no sight or hearing check, unlike
        // Valheim, which only takes enemies it can sense.
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsEnemy(m_character, c))
            {
                continue;
            }
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < best)
            {
                best = d;
                found = c;
            }
        }
        if (found != null)
        {
            m_targetCreature = found;
            m_lastTargetTime = Time.time;
            SetAlerted(true);
        }
    }

    private void ChaseAndAttack(Humanoid humanoid, float dt)
    {
        ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        float reach = (weapon != null ? weapon.m_shared.m_aiAttackRange : 2f) + m_targetCreature.GetRadius();
        Vector3 at = m_targetCreature.transform.position;
        if (!MoveTo(dt, at, reach * 0.9f, true))
        {
            return;
        }
        m_character.SetLookDir(at - transform.position);
        float interval = Mathf.Max(m_minAttackInterval, weapon != null ? weapon.m_shared.m_aiAttackInterval : 2f);
        if (humanoid != null && Time.time - m_lastAttackTime >= interval && humanoid.StartAttack(m_targetCreature, false))
        {
            m_lastAttackTime = Time.time;
        }
    }

    private bool UpdateConsumeItem(float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0)
        {
            return false;
        }
        Tameable tameable = GetComponent<Tameable>();
        if (tameable != null && !tameable.IsHungry())
        {
            return false;
        }
        m_consumeSearchTimer -= dt;
        if (m_consumeTarget == null && m_consumeSearchTimer <= 0f)
        {
            m_consumeSearchTimer = 1f;
            m_consumeTarget = FindFood();
        }
        if (m_consumeTarget == null)
        {
            return false;
        }
        if (!MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange * 0.5f, false))
        {
            return true;
        }
        if (tameable != null)
        {
            tameable.OnConsumedItem(m_consumeTarget);
        }
        if (m_consumeTarget.m_itemData.m_stack > 1)
        {
            m_consumeTarget.m_itemData.m_stack--;
        }
        else if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(m_consumeTarget.gameObject);
        }
        else
        {
            Object.Destroy(m_consumeTarget.gameObject);
        }
        m_consumeTarget = null;
        return true;
    }

    private ItemDrop FindFood()
    {
        ItemDrop best = null;
        float bestDist = m_consumeSearchRange;
        foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            float d = Vector3.Distance(drop.transform.position, transform.position);
            if (d >= bestDist)
            {
                continue;
            }
            string name = Utils.GetPrefabName(drop.gameObject);
            foreach (ItemDrop food in m_consumeItems)
            {
                if (food != null && food.gameObject.name == name)
                {
                    best = drop;
                    bestDist = d;
                    break;
                }
            }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSleep(float dt)
    {
        // Only an enemy inside m_wakeupRange wakes this stub's sleeper, whereas Valheim's
        // MonsterAI can also be woken by noise.
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c != null && c != m_character && !c.IsDead() && IsEnemy(m_character, c)
                && Vector3.Distance(c.transform.position, transform.position) < m_wakeupRange)
            {
                Wakeup();
                return;
            }
        }
    }

    private void Wakeup()
    {
        m_sleeping = false;
    }

    public bool IsSleeping()
    {
        return m_sleeping;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void SetAlerted(bool alert)
    {
        base.SetAlerted(alert);
    }

    internal override void OnDamaged(float damage, Character attacker)
    {
        if (m_sleeping)
        {
            Wakeup();
        }
        base.OnDamaged(damage, attacker);
        if (attacker != null && m_targetCreature == null && IsEnemy(m_character, attacker))
        {
            m_targetCreature = attacker;
            m_lastTargetTime = Time.time;
        }
    }

    public override Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    public void MakeTame()
    {
        m_character.SetTamed(true);
        SetAlerted(false);
        m_targetCreature = null;
        m_targetStatic = null;
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }
}
