using System.Collections.Generic;

namespace MELVINEX.Village.Core
{
    // The persistent things a villager might mention. Gathered on demand and handed to the model as context.
    public class ChatterFacts
    {
        /// <summary>
        /// Empty strings and lists mean there is nothing to mention on that point.
        /// </summary>
        public string Role = "";
        public List<string> Traits = new List<string>();
        public bool Elder;
        public bool Child;
        /// <summary>
        /// Defaults to 50, a neutral mood, when no mood is known.
        /// </summary>
        public int Mood = 50;
        public string Doing = "";
        public string TimeOfDay = "";
        public string Partner = "";
        public List<string> Kids = new List<string>();
        public string LastFeast = "";
        public string LastRaid = "";
        public bool Raining;
    }
}
