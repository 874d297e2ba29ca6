using System;

namespace MELVINEX.Village.Core
{
    // Whether a villager's status line is a problem worth showing.
    public static class ProblemRules
    {
        /// <summary>
        /// Lowercase prefixes that mark a status as a problem.
        /// </summary>
        static readonly string[] Starts = new[] { "no ", "i need", "i have no", "my pack is full", "the chests are full", "my axe is worn", "my rod is worn", "hungry", "nothing to eat", "not working. too unhappy" };
        /// <summary>
        /// Lowercase phrases that clear a status anywhere in it. They are checked before the
        /// prefixes, so "no fish here" is not a problem even though it starts with "no ".
        /// </summary>
        static readonly string[] Fine = new[] { "has no orders", "no station has an order", "no fishing order", "trying again", "nothing to cook", "nothing to brew", "orders are met", "everything is in its place", "waiting for", "on their way", "no fish here", "nothing bites", "no fish near", "no grown trees", "no shore near you", "no empty hoed ground" };

        /// <summary>
        /// Case-insensitive. Null or empty is never a problem.
        /// </summary>
        public static bool IsProblem(string status)
        {
            if (string.IsNullOrEmpty(status)) return false;
            var s = status.ToLowerInvariant();
            foreach (var f in Fine)
                if (s.Contains(f)) return false;
            foreach (var p in Starts)
                if (s.StartsWith(p)) return true;
            return false;
        }

        // What a villager says out loud about what it is doing: One line,
        // without the part in brackets, and not too long to read.
        public static string Bubble(string status)
        {
            if (string.IsNullOrEmpty(status)) return "";
            // Only the first character is capitalised. The rest stays as it is.
            var s = char.ToUpperInvariant(status[0]) + status.Substring(1);
            int cut = s.IndexOf(" (", StringComparison.Ordinal);
            // The bracket part is cut only when it starts after the 8th character, so a short
            // status keeps it.
            if (cut > 8) s = s.Substring(0, cut);
            // Longer than 70 characters becomes 67 characters plus "...", which makes 70.
            return s.Length <= 70 ? s : s.Substring(0, 67) + "...";
        }
    }
}
