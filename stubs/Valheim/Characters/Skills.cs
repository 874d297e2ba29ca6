// Stand-in for Valheim: Skills, a player's skill levels that rise with use.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Fishing = 104,
        Cooking = 105,
        Farming = 106,
        Crafting = 107,
        Ride = 110,
        All = 999
    }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    private readonly Dictionary<SkillType, float> m_accumulators = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skillType)
    {
        return m_levels.TryGetValue(skillType, out float level) ? level : 0f;
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None || skillType == SkillType.All)
        {
            return;
        }
        float level = GetSkillLevel(skillType);
        if (level >= 100f)
        {
            return;
        }
        float acc = (m_accumulators.TryGetValue(skillType, out float a) ? a : 0f) + factor;
        // This linear requirement (level 10 needs 1 + 10 * 0.5 = 6 points) is the stub's own, and
        // Valheim's level curve differs.
        float need = 1f + level * 0.5f;
        if (acc >= need)
        {
            acc -= need;
            level = Mathf.Min(100f, level + 1f);
        }
        m_levels[skillType] = level;
        m_accumulators[skillType] = acc;
    }
}
