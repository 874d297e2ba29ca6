// Stand-in for Valheim: ZSyncAnimation, the synced animator parameters of a character.
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    private readonly List<string> m_triggers = new List<string>();

    public void SetBool(string name, bool value)
    {
        m_bools[name] = value;
    }

    public void SetTrigger(string name)
    {
        // Only records the name, unlike Valheim, which triggers the character's animator.
        m_triggers.Add(name);
    }
}
