// Stand-in for Valheim: Character, a creature or player with health, a faction and straight-line movement.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        TrainingDummy
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public System.Action m_onDeath;

    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    private bool m_isDead;
    private bool m_blocking;
    private HitData m_lastHit;
    private Vector3 m_moveDir = Vector3.zero;
    private Vector3 m_lookDir = Vector3.forward;
    private Vector3 m_currentVel = Vector3.zero;
    private bool m_walk;
    private bool m_run;
    private bool m_tamed;
    private int m_level = 1;
    private float m_healthNow = -1f;
    private float m_maxHealth = -1f;
    private float m_attackUntil;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    protected virtual void Start()
    {
        if (m_nview == null)
        {
            m_nview = GetComponent<ZNetView>();
        }
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void FixedUpdate()
    {
        float dt = Time.deltaTime;
        if (m_isDead || dt <= 0f)
        {
            m_currentVel = Vector3.zero;
            return;
        }
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        float speed = m_walk ? m_walkSpeed : m_run ? m_runSpeed : m_speed;
        Vector3 step = dir * speed * dt;
        if (step.sqrMagnitude > 0f)
        {
            // No collision, but no walking under the ground either: up a bank it climbs onto the ground.
            Vector3 p = transform.position + step;
            if (ZoneSystem.instance != null) p.y = Mathf.Max(p.y, ZoneSystem.instance.GetGroundHeight(p));
            transform.position = p;
        }
        m_currentVel = step / dt;
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    private ZDO Zdo()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    }

    public BaseAI GetBaseAI()
    {
        if (m_baseAI == null)
        {
            m_baseAI = GetComponent<BaseAI>();
        }
        return m_baseAI;
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public Faction GetFaction()
    {
        return m_faction;
    }

    public bool IsTamed()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetBool("tamed", false) : m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set("tamed", tamed);
        }
    }

    public int GetLevel()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetInt("level", m_level) : m_level;
    }

    public void SetLevel(int level)
    {
        m_level = level;
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set("level", level);
        }
    }

    public float GetMaxHealth()
    {
        ZDO zdo = Zdo();
        float max = m_maxHealth > 0f ? m_maxHealth : m_health;
        return zdo != null ? zdo.GetFloat("max_health", max) : max;
    }

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set("max_health", health);
        }
        if (GetHealth() > health)
        {
            SetHealth(health);
        }
    }

    public float GetHealth()
    {
        ZDO zdo = Zdo();
        float now = m_healthNow >= 0f ? m_healthNow : GetMaxHealth();
        return zdo != null ? zdo.GetFloat("health", now) : now;
    }

    public void SetHealth(float health)
    {
        health = Mathf.Max(0f, Mathf.Min(health, GetMaxHealth()));
        m_healthNow = health;
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set("health", health);
        }
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f && !IsDead())
        {
            SetHealth(GetHealth() + hp);
        }
    }

    public bool IsDead()
    {
        return m_isDead;
    }

    public ZDOID GetZDOID()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.m_uid : ZDOID.None;
    }

    public Vector3 GetCenterPoint()
    {
        CapsuleCollider col = GetComponent<CapsuleCollider>();
        float height = col != null ? col.height : 1.8f;
        return transform.position + Vector3.up * (height * 0.5f);
    }

    public float GetRadius()
    {
        CapsuleCollider col = GetComponent<CapsuleCollider>();
        return col != null ? col.radius : 0.5f;
    }

    public void SetWalk(bool walk)
    {
        m_walk = walk;
    }

    public bool GetWalk()
    {
        return m_walk;
    }

    public void SetRun(bool run)
    {
        m_run = run;
    }

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir.sqrMagnitude > 1f ? dir.normalized : dir;
    }

    public Vector3 GetMoveDir()
    {
        return m_moveDir;
    }

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f)
        {
            return;
        }
        m_lookDir = dir.normalized;
        transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(m_lookDir.x, m_lookDir.z) * Mathf.Rad2Deg, 0f);
    }

    public Vector3 GetVelocity()
    {
        return m_currentVel;
    }

    public bool IsOnGround()
    {
        return !IsFlying();
    }

    public bool IsFlying()
    {
        // Always false here, so no creature is ever airborne in this stub; in Valheim, creatures
        // set to fly report true.
        return false;
    }

    public bool IsSwimming()
    {
        return InWater();
    }

    public bool InWater()
    {
        return ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel - 0.5f;
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    public bool IsStaggering()
    {
        // Always false: creatures never stagger in this stub, unlike Valheim, where hits can
        // stagger them.
        return false;
    }

    public bool InAttack()
    {
        return Time.time < m_attackUntil;
    }

    protected void MarkAttack(float seconds)
    {
        m_attackUntil = Time.time + seconds;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText()
    {
        return "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && !m_nview.IsValid())
        {
            return;
        }
        // Runs the damage handler locally instead of sending it as an RPC to the owner as Valheim
        // does, so on a peer that does not own this character the owner check in RPC_Damage drops
        // the hit.
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead() || GetHealth() <= 0f)
        {
            return;
        }
        if (m_nview != null && !m_nview.IsOwner())
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        if (m_blocking)
        {
            BlockAttack(hit, attacker);
        }
        ApplyDamage(hit, true, true);
    }

    protected virtual bool BlockAttack(HitData hit, Character attacker)
    {
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || (this is Player p && p.InGodMode()))
        {
            return;
        }
        float total = hit.GetTotalDamage();
        if (total <= 0f)
        {
            return;
        }
        m_lastHit = hit;
        if (GetBaseAI() != null)
        {
            m_baseAI.OnDamaged(total, hit.GetAttacker());
        }
        SetHealth(GetHealth() - total);
        if (GetHealth() <= 0f)
        {
            m_isDead = true;
            OnDeath();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_onDeath?.Invoke();
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetSkillLevel(Skills.SkillType skill)
    {
        return 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetSkillFactor(Skills.SkillType skill)
    {
        return Mathf.Clamp01(GetSkillLevel(skill) / 100f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRandomSkillFactor(Skills.SkillType skill)
    {
        float f = GetSkillFactor(skill);
        return Mathf.Clamp01(Mathf.Lerp(0.4f, 1f, f) + Random.Range(-0.1f, 0.1f));
    }
}
