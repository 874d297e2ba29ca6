// Stand-in for Valheim: Tameable, an animal that is tamed by staying fed while the taming time runs down.
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;

    private Character m_character;
    private ZNetView m_nview;
    private float m_lastFed = -1f;
    private float m_updateTimer;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 3f)
        {
            return;
        }
        float dt = m_updateTimer;
        m_updateTimer = 0f;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsTamed() || IsHungry())
        {
            return;
        }
        BaseAI ai = m_character.GetBaseAI();
        if (ai != null && ai.IsAlerted())
        {
            return;
        }
        DecreaseRemainingTime(dt);
        if (GetRemainingTime() <= 0f)
        {
            Tame();
        }
    }

    public bool IsHungry()
    {
        return m_lastFed < 0f || Time.time - m_lastFed > m_fedDuration;
    }

    internal void OnConsumedItem(ItemDrop item)
    {
        // The feeding time is kept only in this field, unlike Valheim, which stores it in the ZDO
        // so that peers share it.
        m_lastFed = Time.time;
    }

    public static void TameAllInArea(Vector3 point, float radius)
    {
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            Tameable t = c != null && Vector3.Distance(c.transform.position, point) <= radius ? c.GetComponent<Tameable>() : null;
            if (t != null)
            {
                t.Tame();
            }
        }
    }

    private void Tame()
    {
        if (m_character == null || m_character.IsTamed())
        {
            return;
        }
        if (m_character.GetBaseAI() is MonsterAI ai)
        {
            ai.MakeTame();
        }
        else
        {
            m_character.SetTamed(true);
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, 0f);
        }
    }

    private void DecreaseRemainingTime(float time)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, Mathf.Max(0f, GetRemainingTime() - time));
    }

    private float GetRemainingTime()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return m_tamingTime;
        }
        return m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime);
    }
}
