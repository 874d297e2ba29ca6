// Stand-in for Valheim: MineRock and MineRock5, ore rocks with health in their ZDO that drop their items when mined out.
using System.Runtime.CompilerServices;
using UnityEngine;

public class MineRock : MonoBehaviour, IDestructible
{
    public string m_name = "";
    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData>("RPC_Hit", RPC_Hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Hit", hit);
        }
    }

    private void RPC_Hit(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || hit == null || hit.m_toolTier < m_minToolTier)
        {
            return;
        }
        float health = Breakage.Health(m_nview, m_health) - hit.m_damage.m_pickaxe - hit.m_damage.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
        {
            Breakage.DropAll(m_dropItems, transform.position + Vector3.up);
            Breakage.Remove(gameObject);
        }
    }
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public string m_name = "";
    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();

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
        // The whole rock shares one health value in this stub, while the game's MineRock5 keeps
        // separate health for each of its hit areas.
        float health = Breakage.Health(m_nview, m_health) - hit.m_damage.m_pickaxe - hit.m_damage.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
        {
            Breakage.DropAll(m_dropItems, hit.m_point);
            Breakage.Remove(gameObject);
        }
    }
}
