/*
 * Turns a villager's state into one short speech-bubble line. Problem tests a trimmed status
 * against regular expressions and prefixes in a fixed order and builds a pool of candidate lines
 * from the matched item names, traits and mood. Everyday builds a pool from a ChatterFacts. Each
 * draws one line with a Random seeded by the caller, so the same inputs and seed always give the
 * same line. Every line that is returned passes through Clean, and NotAgain wraps either picker to
 * redraw when it repeats the previous line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MELVINEX.Village.Core
{
    /// The words villagers say.
    public static class ChatterRules
    {
        public const float Gap = 240f;

        public const float Near = 15f;

        // Names that keep their capital letter when a line lowers an item.
        static readonly string[] Proper =
            { "Yggdrasil", "Eikthyr", "Elder", "Bonemass", "Moder",
              "Yagluth", "Fader", "Odin", "Haldor", "Hildir", "Bog", "Surtling" };

        /// A bubble for a villager's problem status. seed picks the line.
        public static string Problem(string status, List<string> traits, int mood, int seed)
        {
            if (string.IsNullOrEmpty(status)) return "";
            // All draws below come from this one generator, so any extra draw changes which line
            // is picked.
            var rng = new Random(seed);
            // Null traits become an empty list, so the Contains checks below need no null test.
            traits = traits ?? new List<string>();
            var plain = ProblemRules.Bubble(status);
            // The status is trimmed so the ^-anchored patterns still match when it has leading
            // spaces.
            var s = status.Trim();

            var say = new List<string>();

            // This match is made early but is read only after the job and station cases, and it is
            // reused at the end.
            var no = NoItem.Match(s);
            var noFor = NoItemFor.Match(s);
            // NoItemFor must be tried before NoItem, because NoItem also matches the start of "no
            // X in the chests for Y" and would drop the job.
            if (noFor.Success)
            {
                // Example: "No Wood in the chests for Bread" gives item "wood" and job "bread".
                var item = Low(noFor.Groups[1].Value.Trim());
                var job = Low(noFor.Groups[2].Value.Trim());
                say.AddRange(new[]
                {
                    $"I can't make {job}. There's no {item} in the chests.",
                    $"We need {item} for the {job}.",
                    $"No {item}, so no {job}.",
                    $"Bring me {item} and I'll make {job}.",
                });
                if (mood < 35) say.Add($"No {item} again. How am I to make {job}?");
                // This case returns directly, so the plain status is never added to its pool.
                return Clean(say[rng.Next(say.Count)]);
            }

            var noStation = NoStation.Match(s);
            if (noStation.Success)
            {
                // Example: "No Oven in the village takes Dough" gives station "oven" and item
                // "dough".
                var station = Low(noStation.Groups[1].Value.Trim());
                var item = Low(noStation.Groups[2].Value.Trim());
                say.AddRange(new[]
                {
                    $"I've nowhere to cook the {item}. We need a {station}.",
                    $"Build a {station} and I'll cook the {item}.",
                    $"The {item} is wasted without a {station}.",
                    $"Where's the {station}? I can't cook the {item}.",
                });
                return Clean(say[rng.Next(say.Count)]);
            }
// The six base lines grow by one for each listed trait present and by one for a mood below 35.
if (no.Success)
            {
                var item = Low(no.Groups[1].Value.Trim());
                say.AddRange(new[]
                {
                    $"We're out of {item}.",
                    $"Not a scrap of {item} left.",
                    $"Someone bring {item}, please.",
                    $"No {item}. How am I meant to work?",
                    $"Still no {item}...",
                    $"Has anyone seen any {item}?",
                });
                if (traits.Contains("Lazy")) say.Add($"No {item}? Fine by me. I'll sit a while.");
                if (traits.Contains("Cheerful")) say.Add($"No {item} yet, but it'll turn up!");
                if (traits.Contains("Brave")) say.Add($"I'd go and find {item} myself if they let me.");
                if (mood < 35) say.Add($"No {item} again. Nothing works here.");
            }
            else if ((no = Need.Match(s)).Success)
            {
                // Unlike the other cases, the needed item is not passed through Low and keeps its
                // case.
                var item = no.Groups[2].Value.Trim();
                var article = no.Groups[1].Value.Length > 0 ? no.Groups[1].Value : "";
                say.AddRange(new[]
                {
                    $"I need {article}{item}.",
                    $"Can't work without {article}{item}.",
                    $"Has anyone got {article}{item} for me?",
                    $"Still waiting for {article}{item}...",
                });
                if (mood < 35) say.Add($"Nobody listens. I need {article}{item}!");
            }
            else if (s.StartsWith("hungry", StringComparison.OrdinalIgnoreCase)
                  || s.IndexOf("pantry", StringComparison.OrdinalIgnoreCase) >= 0
                  || s.StartsWith("nothing to eat", StringComparison.OrdinalIgnoreCase))
            {
                say.AddRange(new[]
                {
                    "I'm starving.", "My belly's growling.", "Is there nothing to eat?",
                    "The pantry's no use to me.",
                });
                if (traits.Contains("Glutton"))
                    say.AddRange(new[] { "I could eat a whole boar. Raw.", "Food. Please. Anything." });
            }
            else if (s.StartsWith("the chests are full", StringComparison.OrdinalIgnoreCase)
                  || s.StartsWith("my pack is full", StringComparison.OrdinalIgnoreCase))
            {
                say.AddRange(new[] { plain, "Nowhere to put anything!", "We need another chest.", "Everything's full to the brim." });
            }
            else if (s.StartsWith("no crops picked", StringComparison.OrdinalIgnoreCase))
            {
                say.AddRange(new[] { "Nobody's told me what to plant.", "What should I grow? Pick the crops in the banner book.", "No crops chosen. The fields stay bare." });
            }
            else if (s.StartsWith("not working. too unhappy", StringComparison.OrdinalIgnoreCase))
            {
                say.AddRange(new[] { "I won't lift a finger.", "Why should I bother?", "Leave me be." });
            }

            if (say.Count == 0) return Clean(plain); // unlisted status passes through
            // A missing-item line keeps to its own pool; every other kind may also show the plain status.
            bool missingItemLine = no.Success && NoItem.IsMatch(s);
            if (!missingItemLine) say.Add(plain);
            return Clean(say[rng.Next(say.Count)]);
        }
        /// <summary>
        /// The pattern is anchored at the start only, so trailing text is allowed, and the item is
        /// the shortest text before one of the four phrases.
        /// </summary>
        static readonly Regex NoItem = new Regex(
            @"^no (.+?) (in the village chests|in the chests|to plant|to replant)",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// The word "village" is optional, and the job runs to the end of the status without
        /// trailing whitespace.
        /// </summary>
        static readonly Regex NoItemFor = new Regex(
            @"^no (.+?) in the (?:village )?chests for (.+?)\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Group 1 is read as the station and group 2 as the item it would take.
        /// </summary>
        static readonly Regex NoStation = new Regex(
            @"^no (.+?) in the village takes (.+?)\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Group 1 is an optional "a ", "an " or "some ", and group 2 stops at the first period,
        /// bracket or semicolon.
        /// </summary>
        static readonly Regex Need = new Regex(
            @"^i need (an? |some )?([^.(;]+)", RegexOptions.IgnoreCase);

        /// What is said of the day.
        public static string Everyday(ChatterFacts f, int seed)
        {
            var rng = new Random(seed);
            var say = new List<string>();

            // A line about the work is most true when it names the work.
            var doing = (f.Doing ?? "").Trim().TrimEnd('.');
            // A blank task, one that starts with "Nothing", or one of 60 or more characters is not
            // quoted.
            if (doing.Length > 0 && !doing.StartsWith("Nothing", StringComparison.OrdinalIgnoreCase) && doing.Length < 60)
                say.AddRange(new[] { $"{doing}. Again.", $"{doing}. Someone has to.", $"Off I go. {doing}." });

            // Only these four exact lowercase values add lines, and any other time adds none.
            switch (f.TimeOfDay)
            {
                case "morning":
                    say.AddRange(new[] { "Morning already?", "Early start today.", "The sun's barely up." }); break;
                case "midday":
                    say.AddRange(new[] { "Half the day gone.", "Is it time to eat yet?" }); break;
                case "afternoon":
                    say.AddRange(new[] { "Long afternoon.", "Not long till supper." }); break;
                case "evening":
                    say.AddRange(new[] { "Nearly done for today.", "The fire will be warm tonight." }); break;
            }

            // One branch or the other always adds lines, so the pool is never empty when the final
            // draw is made.
            if (f.Raining) say.AddRange(new[] { "Wet again.", "This rain never stops.", "My boots are soaked." });
            else say.AddRange(new[] { "Fine weather.", "Hardly a cloud." });

            switch (f.Role)
            {
                case "farmer": say.AddRange(new[] { "The fields look good.", "Weeds everywhere." }); break;
                case "lumberjack": say.AddRange(new[] { "Timber!", "Good wood in these trees." }); break;
                case "cook": say.AddRange(new[] { "Needs more salt.", "Who's hungry?" }); break;
                case "soldier": say.AddRange(new[] { "All quiet.", "I'll keep watch.", "Stay close to the walls." }); break;
                case "keeper": say.AddRange(new[] { "Easy now, piggy.", "Fed and watered." }); break;
                case "fisher": say.AddRange(new[] { "The fish are biting today.", "Smells of the sea." }); break;
                case "tender": say.AddRange(new[] { "Hot work, this.", "Keep the fire going." }); break;
                case "alchemist": say.AddRange(new[] { "Smells about right.", "Just a little longer." }); break;
            }

            if (f.Partner.Length > 0)
                say.AddRange(new[] { $"I wonder what {f.Partner} is up to.", $"{f.Partner} will be waiting for me." });
            // Naming a child uses a draw from the same generator, so it shifts the final pick.
            if (f.Kids.Count > 0)
                say.Add($"Where's {f.Kids[rng.Next(f.Kids.Count)]} got to now?");

            if (f.LastFeast.Length > 0) say.Add("That feast... I'm still full.");
            if (f.LastRaid.Length > 0) say.AddRange(new[] { "I keep hearing that raid in my sleep.", "We held them off. We will again." });
            if (f.Elder) say.AddRange(new[] { "My old bones ache.", "In my day we had no walls." });
            if (f.Child) say.AddRange(new[] { "Can I go and play?", "I'm bored!" });

            if (f.Traits.Contains("Lazy")) say.Add("A little nap would be nice.");
            if (f.Traits.Contains("Glutton")) say.Add("I smell food somewhere.");
            if (f.Traits.Contains("Cheerful")) say.Add("What a day to be alive!");
            if (f.Traits.Contains("Brave")) say.Add("Let them come. I'm ready.");

            // A mood from 35 to 69 adds no mood lines.
            if (f.Mood < 35) say.AddRange(new[] { "Nothing goes right.", "Why do I bother?" });
            else if (f.Mood >= 70) say.AddRange(new[] { "Life is good.", "I like it here." });

            return Clean(say[rng.Next(say.Count)]);
        }

        /// Redraws, at most four times, while the pick repeats the last line.
        public static string NotAgain(Func<int, string> pick, string last, int seed)
        {
            var line = pick(seed);
            // The redraw seeds step by 7919 (seed+7919, seed+15838, and so on), and after the
            // fourth redraw the line is returned even if it still equals last.
            for (var i = 1; i < 5 && line == last; i++) line = pick(seed + i * 7919);
            return line;
        }

        /// A bubble is one breath. Brackets cannot be said aloud, and colons
        /// and semicolons become the break they are.
        public static string Clean(string s)
        {
            // A bracketed aside and the whitespace before it are dropped, so "Wood (x3) please"
            // becomes "Wood please".
            s = Regex.Replace(s ?? "", @"\s*\([^)]*\)", "");
            // Unpaired brackets are removed, so "Wait: now" becomes "Wait. now".
            s = s.Replace("(", "").Replace(")", "").Replace(':', '.').Replace(';', ',');
            // Runs of whitespace collapse to one space, and spaces left before a period or comma
            // are removed.
            s = Regex.Replace(s, @"\s{2,}", " ").Replace(" .", ".").Replace(" ,", ",").Trim();
            // An exact double period becomes one, while a three-dot ellipsis is left as it is.
            return Regex.Replace(s, @"(?<!\.)\.\.(?!\.)", ".");
        }

        /// Lowers the first letter of each capitalised word, but not of
        /// proper names or of words written in capitals.
        static string Low(string item) => string.Join(" ", (item ?? "").Split(' ')
            .Select(w => w.Length > 1 && char.IsUpper(w[0]) && !char.IsUpper(w[1])
                      && !Proper.Contains(w)
                    ? char.ToLowerInvariant(w[0]) + w.Substring(1) : w).ToArray());
    }
}
