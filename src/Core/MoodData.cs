using System.Collections.Generic;

namespace MELVINEX.Village.Core
{
    // A line a villager told the player, that still changes what he feels for a while.
    public class MoodMemory
    {
        /// <summary>
        /// Each memory changes the mood by Points until the game time Until has passed.
        /// </summary>
        public string Subject = "";   // "item:Honey", "friendliness", "villager:Randolf"
        public string Kind = "";      // "gift" | "refused" | "shock" | "chat" | "score"
        /// <summary>
        /// A signed change to the score: positive raises it, negative lowers it.
        /// </summary>
        public int Points;
        public double Until;          // game time in seconds
        public string Text = "";
    }

    public class MoodInputs
    {
        public bool HasBed;
        /// <summary>
        /// Only counted near a bed; see HasBed.
        /// </summary>
        public int Comfort;           // Valheim's, near a bed
        public int Decor;             // sum of obtained customisation points
        public bool Hungry;
        public string HungryWhy = ""; // "none", "thirsty", "awake for over 24 hours", "missing dish"
        public bool Glutton;          // talent 0
        public bool Child;
        public int FamilyAtHome;      // in the player's house, out of the weather, not sleeping
        public bool HasFamily;
        public bool Cheerful;         // talent 8
        public int CheerfulOthers;    // other villagers at home, out of the weather, awake
        public bool WiseElder;        // talent 9, an adult
        public int VillageLevel = 1;
        public int Strangers;         // foreigners out: a threat
        public bool Soldier;          // talent 4
        /// <summary>
        /// Friendliness counts toward the score only for the people he would meet outside.
        /// </summary>
        public int Friends;           // friendliness of the people he'd meet if he stepped out
        public string Married = "";
        public string Courting = "";
        public List<MoodMemory> Memories = new List<MoodMemory>();
    }

    public class MoodResult
    {
        public int Score;
        // Every signed effect on it, the villager's right-click Mood section's lines.
        public readonly List<KeyValuePair<int, string>> Reasons = new List<KeyValuePair<int, string>>();
    }
}
