/*
 * Harmony postfix on BaseAI.IsEnemy that can only turn a true result into false, never the
 * reverse. It first clears enmity between a villager body and any non-player that CanAttack judges
 * unable to fight, in either argument order. Then, when one side is an AnimalsVeg creature and the
 * other a villager, enmity stays only while that creature's MonsterAI already targets a player or
 * a villager and the creature can fight.
 */
namespace MELVINEX.Village.Villagers;

using HarmonyLib;

// Villagers are Player-faction bodies. This narrows BaseAI.IsEnemy() in two
// ways. A villager and a creature that cannot fight are never enemies. An
// animal counts a villager as an enemy only while it is already after a
// player or a villager and can fight.

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy),
    new[] { typeof(Character), typeof(Character) })]
internal static class VillagerIgnoreHarmlessAnimals
{
    private static void Postfix(Character a, Character b, ref bool __result)
    {
        // A false result is kept as it is, so this patch never creates enmity.
        if (!__result || a == null || b == null) return;

        // A villager and a non-player that cannot fight, either way round.
        if (VillagerBody.Of(a) != null && !b.IsPlayer() && !CanAttack(b))
        {
            __result = false;
            return;
        }
        if (VillagerBody.Of(b) != null && !a.IsPlayer() && !CanAttack(a))
        {
            __result = false;
            return;
        }

        // When both sides are AnimalsVeg, a is taken as the monster.
        Character monster = a.GetFaction() == Character.Faction.AnimalsVeg ? a
                          : b.GetFaction() == Character.Faction.AnimalsVeg ? b : null;
        if (monster == null) return;
        Character target = (monster == a ? b : a);
        if (VillagerBody.Of(target) == null) return;

        BaseAI ai = monster.GetBaseAI();
        // Only a MonsterAI is asked for its target. Any other BaseAI counts as having none, so the
        // pair ends up not enemies.
        Character currentTarget = ai is MonsterAI ? ai.GetTargetCreature() : null;
        if (currentTarget != null && (currentTarget.IsPlayer() || VillagerBody.Of(currentTarget) != null)
            && CanAttack(monster))
            return;

        __result = false;
    }

    // A humanoid that carries, or can be given, any gear is able to fight.
    internal static bool CanAttack(Character c)
    {
        // A non-humanoid always counts as unable to fight. Random armour and shields are not
        // checked, so a humanoid with only those counts as empty.
        Humanoid h = c as Humanoid;
        if (h == null) return false;
        bool empty = (h.m_defaultItems == null || h.m_defaultItems.Length == 0)
                  && (h.m_randomWeapon == null || h.m_randomWeapon.Length == 0)
                  && (h.m_randomSets == null || h.m_randomSets.Length == 0)
                  && (h.m_randomItems == null || h.m_randomItems.Length == 0);
        return !empty;
    }
}
