// Stand-in for Valheim: WearNTear, a piece's health kept in its ZDO, damaged, repaired and destroyed.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public float m_health = 100f;
    public Action m_onDestroyed;

    private ZNetView m_nview;

    private void Awake()
    {
        s_allInstances.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register("RPC_Repair", RPC_Repair);
        UpdateVisual();
    }

    private void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    private float Health()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    }

    public float GetHealthPercentage()
    {
        return m_health > 0f ? Mathf.Clamp01(Health() / m_health) : 0f;
    }

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || hit == null)
        {
            return;
        }
        float health = Health();
        if (health <= 0f)
        {
            return;
        }
        // The full damage is taken here with no resistances and no structural support, while
        // Valheim's WearNTear applies its damage modifiers first.
        health -= hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
        {
            Destroy();
            return;
        }
        UpdateVisual();
    }

    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || Health() >= m_health)
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_Repair");
        return true;
    }

    private void RPC_Repair(long sender)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        UpdateVisual();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_health, 0f);
        m_onDestroyed?.Invoke();
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    private void UpdateVisual()
    {
        float p = GetHealthPercentage();
        if (m_new != null)
        {
            m_new.SetActive(p > 0.75f);
        }
        if (m_worn != null && m_worn != m_new)
        {
            m_worn.SetActive(p > 0.25f && p <= 0.75f);
        }
        if (m_broken != null && m_broken != m_new)
        {
            m_broken.SetActive(p <= 0.25f);
        }
    }
}
