// Stand-in for Valheim: Fish, a fish in the water with the baits it takes and the item it gives when caught.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fish : MonoBehaviour, Hoverable
{
    [Serializable]
    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance;
    }

    public static List<Fish> Instances { get; } = new List<Fish>();

    public string m_name = "Fish";
    public List<BaitSetting> m_baits = new List<BaitSetting>();
    public GameObject m_pickupItem;
    public int m_pickupItemStackSize = 1;

    private bool m_hooked;

    private void OnEnable()
    {
        if (!Instances.Contains(this))
        {
            Instances.Add(this);
        }
    }

    private void OnDisable()
    {
        Instances.Remove(this);
    }

    // Where the water is deep enough, a fish swims just under its surface.
    private void Update()
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null)
        {
            return;
        }
        Vector3 p = transform.position;
        float swim = zones.m_waterLevel - 0.5f;
        if (p.y > swim && zones.GetGroundHeight(p) < swim)
        {
            transform.position = new Vector3(p.x, swim, p.z);
        }
    }

    public bool IsHooked()
    {
        return m_hooked;
    }

    public bool IsOutOfWater()
    {
        return ZoneSystem.instance != null && transform.position.y > ZoneSystem.instance.m_waterLevel + 0.5f;
    }

    public string GetHoverText()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    public string GetHoverName()
    {
        return m_name;
    }
}
