// Stand-in for Valheim: Plant, a sapling or seedling that grows into one of its grown prefabs after its grow time.
using System;
using UnityEngine;

public class Plant : MonoBehaviour, Hoverable
{
    public enum Status
    {
        Healthy,
        NoSun,
        NotEnoughSpace,
        WrongBiome,
        NotCultivated
    }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public bool m_needCultivatedGround;
    public Heightmap.Biome m_biome;

    private ZNetView m_nview;
    private Status m_status;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong("plantTime", 0L) == 0L && ZNet.instance != null)
        {
            m_nview.GetZDO().Set("plantTime", ZNet.instance.GetTime().Ticks);
        }
        InvokeRepeating("SUpdate", UnityEngine.Random.Range(1f, 2f), 1f);
    }

    public Status GetStatus()
    {
        return m_status;
    }

    private double TimeSincePlanted()
    {
        long planted = m_nview.GetZDO().GetLong("plantTime", 0L);
        return planted == 0L ? 0.0 : (ZNet.instance.GetTime() - new DateTime(planted)).TotalSeconds;
    }

    private float GetGrowTime()
    {
        System.Random rng = new System.Random(m_nview.GetZDO().m_uid.GetHashCode());
        return Mathf.Lerp(m_growTime, m_growTimeMax, (float)rng.NextDouble());
    }

    /// <summary>
    /// NoSun is never returned in this stub, while the game also checks for a roof above the plant.
    /// </summary>
    private Status CheckHealth()
    {
        Vector3 p = transform.position;
        Heightmap hm = Heightmap.FindHeightmap(p);
        if (m_biome != Heightmap.Biome.None && hm != null && (hm.GetBiome(p) & m_biome) == 0)
        {
            return Status.WrongBiome;
        }
        if (m_needCultivatedGround && (hm == null || !hm.IsCultivated(p)))
        {
            return Status.NotCultivated;
        }
        foreach (Collider c in Physics.OverlapSphere(p, m_growRadius))
        {
            Plant other = c != null ? c.GetComponentInParent<Plant>() : null;
            if (other != null && other != this)
            {
                return Status.NotEnoughSpace;
            }
        }
        return Status.Healthy;
    }

    private void SUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null)
        {
            return;
        }
        m_status = CheckHealth();
        if (m_nview.IsOwner() && m_status == Status.Healthy && TimeSincePlanted() > GetGrowTime())
        {
            Grow();
        }
    }

    public void Grow()
    {
        if (m_grownPrefabs == null || m_grownPrefabs.Length == 0)
        {
            return;
        }
        GameObject prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        if (prefab != null)
        {
            GameObject grown = UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation);
            float scale = UnityEngine.Random.Range(m_minScale, m_maxScale);
            grown.transform.localScale = new Vector3(scale, scale, scale);
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public string GetHoverText()
    {
        // The status shows as the bare enum name, such as "Plant ( NotCultivated )", where the
        // game shows a localized text for each status.
        string text = m_name + " ( " + m_status + " )";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return m_name;
    }
}
