using System.Collections.Generic;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// Swing animations for what a villager holds.
    /// </summary>
    internal static class VillagerAnim
    {
        /// <summary>
        /// Plays the held item's own attack animation, following its combo chain or
        /// picking one of its random variants.
        /// </summary>
        public static void Swing(Humanoid me, ItemDrop.ItemData held)
        {
            // Items without an attack or an animation name do nothing.
            if (me == null || held == null || held.m_shared.m_attack == null) return;
            Attack atk = held.m_shared.m_attack;
            string anim = atk.m_attackAnimation;
            if (string.IsNullOrEmpty(anim)) return;
            ZSyncAnimation za = me.GetComponent<ZSyncAnimation>();
            if (za == null) return;
            // Chained weapons and random variants play their own next swing, as the game
            // itself does. The chain is held per person in a plain dictionary.
            if (atk.m_attackChainLevels > 1)
            {
                // The chain step is kept per instance id, so each person swings through their own
                // combo.
                int id = me.GetInstanceID();
                int cur = Chain.TryGetValue(id, out int c) ? c : 0;
                // The step wraps, e.g. three levels play suffixes 0, 1, 2, 0.
                Chain[id] = (cur + 1) % atk.m_attackChainLevels;
                // Past 500 people everyone restarts at step 0, so the dictionary cannot grow
                // forever.
                if (Chain.Count > 500) Chain.Clear();
                // The step played is the one before the increment, so the first swing uses suffix
                // 0.
                anim += cur.ToString();
            }
            else if (atk.m_attackRandomAnimations >= 2)
                anim += Random.Range(0, atk.m_attackRandomAnimations).ToString();
            // Only the animation is triggered; no attack is made.
            za.SetTrigger(anim);
        }

        static readonly Dictionary<int, int> Chain = new Dictionary<int, int>();
    }
}
