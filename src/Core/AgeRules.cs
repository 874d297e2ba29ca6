/*
 * Turns a villager's id and a stored start time into an age, elder status, a death age, a photo
 * greying stage and a teaching bonus. A salted hash of the id gives each villager fixed death and
 * arrival ages, so the same id always yields the same values. Age feeds IsElder, DiesNow and Grey,
 * while Teaches packs an elder's levels into a string that Learn reads back for a learner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MELVINEX.Village.Core
{
    // The record stores the game time a villager's age counts from, so reload and
    // travel do not restart it.

    public static class AgeRules
    {
        /// <summary>
        /// Mutable switches: with Enabled off Age returns -1 for everyone, and with DeathOn off
        /// DiesNow is always false.
        /// </summary>
        public static bool Enabled = true;
        public static bool DeathOn = true;

        public const double ElderAt = 160;   // they slow down a little
        public const double DeathMin = 200;
        public const double DeathSpread = 60;
        public const double ArriveMin = 30;
        public const double ArriveSpread = 40;
        public const float ElderWork = 0.85f;
        public const float ElderHealth = 0.75f;
        public const float TeachFactor = 1.5f;
        public const int TeachFrom = 20;

        public static int Hash(string s)
        {
            // Overflow from the multiply-and-add wraps in the default unchecked context, and
            // masking with int.MaxValue clears the sign bit so the modulo in callers is never
            // negative.
            int h = 23;
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                h = h * 31 + t[i];
            }
            return h & int.MaxValue;
        }

        // Each villager has an age they die at, stable for their id.
        public static double DeathAge(string id)
        {
            // The modulo by DeathSpread + 1 keeps the offset in 0..60, so the death age lies
            // between 200 and 260.
            return DeathMin + Hash(id + "|death") % ((int)DeathSpread + 1);
        }

        public static double ArrivalAge(string id)
        {
            // Same scheme with its own suffix, giving 30 plus 0..40.
            return ArriveMin + Hash(id + "|age") % ((int)ArriveSpread + 1);
        }

        public static double Age(double ageFrom, double now, double day)
        {
            // Days since ageFrom, never negative; -1 means no age at all: ageing off, ageFrom
            // still 0, or a non-positive day length.
            return Enabled && ageFrom != 0 && day > 0 ? Math.Max(0, (now - ageFrom) / day) : -1;
        }

        public static bool IsElder(double age)
        {
            return age >= ElderAt;
        }

        public static bool DiesNow(double age, string id)
        {
            // The age >= 0 test keeps the -1 "no age" value from counting as dead.
            return DeathOn && age >= 0 && age >= DeathAge(id);
        }

        // A card's photograph: clear, a little grey, grey.
        public static int Grey(double age, string id)
        {
            if (age < ElderAt)
            {
                return 0;
            }
            // The split falls halfway between elder age and this villager's death age. With a
            // death age of 220 it is 190, so age 170 gives 1 and age 195 gives 2.
            return age < (ElderAt + DeathAge(id)) / 2 ? 1 : 2;
        }

        public static bool Heavy(string role)
        {
            return role == "lumberjack" || role == "soldier";
        }

        // Elders pass on their own trained levels.
        public static string Teaches(Dictionary<string, double> levels)
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, double> kv in levels)
            {
                if (kv.Value >= TeachFrom)
                {
                    // The level is truncated, so 25.7 is written as 25; the ordinal sort makes the
                    // string independent of dictionary order.
                    parts.Add(kv.Key + "=" + ((int)kv.Value).ToString(CultureInfo.InvariantCulture));
                }
            }
            parts.Sort(StringComparer.Ordinal);
            return string.Join(";", parts.ToArray());
        }

        public static float Learn(string teaching, string skill, double myLevel)
        {
            if (string.IsNullOrEmpty(teaching) || string.IsNullOrEmpty(skill))
            {
                return 1;
            }
            // Gives 1.5 only when the teacher lists this skill above the learner's level. With
            // "fishing=25", a learner at 18 gets 1.5 and one at 25 gets 1.
            foreach (string kv in teaching.Split(';'))
            {
                string[] p = kv.Split('=');
                int at;
                if (p.Length == 2 && p[0] == skill
                    && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out at) && at > myLevel)
                {
                    return TeachFactor;
                }
            }
            return 1;
        }
    }
}
