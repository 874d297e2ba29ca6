// Stand-in for Valheim: BaseAI, the creature brain: alert state, factions, straight-line walking, wandering.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_avoidWater = true;
    public bool m_aggravatable;
    public string m_spawnMessage = "";
    public string m_deathMessage = "";
    public string m_alertedMessage = "";

    protected Character m_character;
    protected ZNetView m_nview;
    protected bool m_alerted;
    private Vector3 m_spawnPoint;
    private List<Vector3> m_path = new List<Vector3>();
    private bool m_lastFindPathResult;
    private float m_randomMoveUpdateTimer;
    private bool m_haveRandomTarget;
    private Vector3 m_randomMoveTarget;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
    }

    protected virtual void Start()
    {
        if (m_character == null)
        {
            m_character = GetComponent<Character>();
        }
        if (m_nview == null)
        {
            m_nview = GetComponent<ZNetView>();
        }
    }

    protected virtual void FixedUpdate()
    {
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner()))
        {
            return;
        }
        UpdateAI(Time.deltaTime);
    }

    protected virtual bool UpdateAI(float dt)
    {
        return m_character != null && !m_character.IsDead() && dt > 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        if (fa == fb || fa == Character.Faction.Dverger || fb == Character.Faction.Dverger)
        {
            return false;
        }
        if (fa == Character.Faction.TrainingDummy || fb == Character.Faction.TrainingDummy)
        {
            return fa == Character.Faction.Players || fb == Character.Faction.Players;
        }
        return fa == Character.Faction.Players || fb == Character.Faction.Players
            || fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg;
    }

    public bool IsAlerted()
    {
        return m_alerted;
    }

    protected virtual void SetAlerted(bool alert)
    {
        m_alerted = alert;
    }

    internal virtual void OnDamaged(float damage, Character attacker)
    {
        SetAlerted(true);
    }

    public virtual Character GetTargetCreature()
    {
        return null;
    }

    public void StopMoving()
    {
        if (m_character != null)
        {
            m_character.SetMoveDir(Vector3.zero);
        }
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        if (m_character == null)
        {
            return;
        }
        dir.y = 0f;
        m_character.SetRun(run);
        m_character.SetMoveDir(dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.zero);
        m_character.SetLookDir(dir);
    }

    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (m_character == null)
        {
            return false;
        }
        Vector3 d = point - transform.position;
        d.y = 0f;
        float left = d.magnitude - Mathf.Max(dist, 0.05f);
        // A last step that lands on the stop distance counts as arrived, float error and all.
        if (left <= 0.01f)
        {
            StopMoving();
            return true;
        }
        // The path here is only the target point itself, walked in a straight line; Valheim's
        // BaseAI asks its pathfinder for a route around obstacles.
        m_path.Clear();
        m_path.Add(point);
        m_lastFindPathResult = true;
        MoveTowards(d, run);
        float speed = m_character.GetWalk() ? m_character.m_walkSpeed : run ? m_character.m_runSpeed : m_character.m_speed;
        if (speed * dt > left)
        {
            m_character.SetMoveDir(d.normalized * (left / (speed * dt)));
        }
        return false;
    }

    protected bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        if (away.sqrMagnitude < 0.0001f)
        {
            away = transform.forward;
        }
        MoveTowards(away, true);
        return true;
    }

    protected void Follow(GameObject go, float dt)
    {
        float dist = Vector3.Distance(go.transform.position, transform.position);
        if (dist > 3f)
        {
            MoveTo(dt, go.transform.position, 3f, dist > 10f);
        }
        else
        {
            StopMoving();
        }
    }

    protected void IdleMovement(float dt)
    {
        RandomMovement(dt, m_spawnPoint);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void RandomMovement(float dt, Vector3 centerPoint)
    {
        m_randomMoveUpdateTimer += dt;
        if (m_randomMoveUpdateTimer > m_randomMoveInterval)
        {
            m_randomMoveUpdateTimer = 0f;
            Vector2 r = Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = centerPoint + new Vector3(r.x, 0f, r.y);
            m_haveRandomTarget = true;
        }
        if (!m_haveRandomTarget)
        {
            StopMoving();
            return;
        }
        if (MoveTo(dt, m_randomMoveTarget, 0.2f, false))
        {
            m_haveRandomTarget = false;
        }
    }
}
