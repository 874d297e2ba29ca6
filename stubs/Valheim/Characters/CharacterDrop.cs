// Stand-in for Valheim: CharacterDrop, what a creature leaves on the ground when it dies.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Rolls each drop's chance and count on death; unlike Valheim, counts never scale with creature
/// level.
/// </summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    private void Start()
    {
        Character character = GetComponent<Character>();
        if (character != null)
        {
            character.m_onDeath += OnDeath;
        }
    }

    private void OnDeath()
    {
        Vector3 at = transform.position + Vector3.up * 0.75f;
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance)
            {
                continue;
            }
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            for (int i = 0; i < amount; i++)
            {
                Vector2 spread = UnityEngine.Random.insideUnitCircle * 0.5f;
                UnityEngine.Object.Instantiate(d.m_prefab, at + new Vector3(spread.x, 0f, spread.y), Quaternion.identity);
            }
        }
    }
}
