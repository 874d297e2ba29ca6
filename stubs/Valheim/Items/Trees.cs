// Stand-in for Valheim: TreeBase, TreeLog and Destructible, things with health in their ZDO that break into logs and drops.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

internal static class Breakage
{
    public static float Health(ZNetView nview, float max)
    {
        return nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(ZDOVars.s_health, max) : max;
    }

    public static void DropAll(DropTable table, Vector3 at)
    {
        if (table == null)
        {
            return;
        }
        foreach (GameObject go in table.GetDropList())
        {
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = go;
            ItemDrop.DropItem(item, 1, at + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
        }
    }

    public static void Remove(GameObject go)
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(go);
        }
        else
        {
            UnityEngine.Object.Destroy(go);
        }
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public GameObject m_stubPrefab;
    public GameObject m_logPrefab;
    public Transform m_logSpawnPoint;
    public DropTable m_dropWhenDestroyed = new DropTable();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
        }
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        // A tool tier that is too low is ignored silently here, while Valheim's TreeBase tells the
        // player the tree is too hard.
        if (!m_nview.IsValid() || !m_nview.IsOwner() || hit == null || hit.m_toolTier < m_minToolTier)
        {
            return;
        }
        // Only chop damage counts in this stub, while Valheim's TreeBase applies its damage
        // modifiers and subtracts the total damage.
        float health = Breakage.Health(m_nview, m_health) - hit.m_damage.m_chop;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
        {
            Fall();
        }
    }

    private void Fall()
    {
        Breakage.DropAll(m_dropWhenDestroyed, transform.position + Vector3.up);
        if (m_logPrefab != null)
        {
            Transform at = m_logSpawnPoint != null ? m_logSpawnPoint : transform;
            UnityEngine.Object.Instantiate(m_logPrefab, at.position, at.rotation);
        }
        if (m_stubPrefab != null)
        {
            UnityEngine.Object.Instantiate(m_stubPrefab, transform.position, transform.rotation);
        }
        Breakage.Remove(gameObject);
    }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
        }
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || hit == null || hit.m_toolTier < m_minToolTier)
        {
            return;
        }
        // As in TreeBase, only chop damage counts here, with no damage modifiers and no too-hard
        // message for a low tool tier.
        float health = Breakage.Health(m_nview, m_health) - hit.m_damage.m_chop;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
        {
            Breakage.DropAll(m_dropWhenDestroyed, transform.position + Vector3.up);
            if (m_subLogPrefab != null)
            {
                foreach (Transform p in m_subLogPoints)
                {
                    if (p != null)
                    {
                        UnityEngine.Object.Instantiate(m_subLogPrefab, p.position, p.rotation);
                    }
                }
            }
            Breakage.Remove(gameObject);
        }
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
        }
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || hit == null || hit.m_toolTier < m_minToolTier)
        {
            return;
        }
        float damage = hit.m_damage.GetTotalDamage();
        if (m_damages.m_chop != HitData.DamageModifier.Immune)
        {
            damage += hit.m_damage.m_chop;
        }
        if (m_damages.m_pickaxe != HitData.DamageModifier.Immune)
        {
            damage += hit.m_damage.m_pickaxe;
        }
        float health = Breakage.Health(m_nview, m_health) - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
        {
            DropOnDestroyed drops = GetComponent<DropOnDestroyed>();
            if (drops != null)
            {
                Breakage.DropAll(drops.m_dropWhenDestroyed, transform.position + Vector3.up * 0.5f);
            }
            if (m_spawnWhenDestroyed != null)
            {
                UnityEngine.Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
            }
            Breakage.Remove(gameObject);
        }
    }
}
