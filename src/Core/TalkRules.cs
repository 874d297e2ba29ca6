/*
 * Builds villager dialogue from a TalkFacts snapshot and a seed. Topics collects deferred topic
 * builders, each returning an opening line and a reply. They cover recent news, the speaker's
 * memories and problem, role, traits, age, gossip, small talk and a question. Lines plays one
 * topic chosen at random. Conversation alternates topics between the two villagers' facts and tags
 * who says each line. Every choice draws from a single Random seeded by the caller, so the same
 * facts and seed give the same lines, with colons turned into full stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELVINEX.Village.Core
{
    /// <summary>
    /// What two villagers say when they stand together: small talk, the local news, the trouble of the
    /// day and what their traits say. Nothing up here talks to Unity.
    /// </summary>
    public static class TalkRules
    {
        /// <summary>
        /// Memory kinds that MemoryTalk matches against a memory's Kind, alongside the plain
        /// literals it also checks.
        /// </summary>
        public const string Feast = "feast";
        public const string FeastSpecial = "feast-special";

        private static readonly string[] Questions = {
            "How's the work going?", "Sleep well last night?",
            "Any news from the other villages?", "How do you like the village these days?",
            "Think it'll rain?", "Seen any trolls lately?", "What's cooking tonight?",
            "Heard any good stories?"
        };

        /// <summary>What a listener answers to a question, by their mood.</summary>
        private static string[] Answers(TalkFacts f)
        {
            // Listener mood picks one of three tiers: 60 or more gets the cheerful set, 35 to 59
            // the middling one (mood 50 lands here), below 35 the gloomy one.
            if (f.ListenerMood >= 60) return new[] { "Can't complain.", "Better than ever.", "Slept like a log.", "All good here.", "Ha! You'd never believe it." };
            if (f.ListenerMood >= 35) return new[] { "Well enough.", "Could be worse.", "Not much to tell.", "We'll see." };
            return new[] { "Don't ask.", "Badly.", "Same as always. Bad.", "Leave me be." };
        }

        public static List<string> Lines(TalkFacts f, int seed)
        {
            var rng = new Random(seed);
            var topics = Topics(f, rng);
            // Topics always adds at least three unconditional entries (role, small talk,
            // question), so the list is never empty and Next(topics.Count) is valid; only the
            // chosen lambda runs, so only its Pick calls draw from rng.
            var list = new List<string>(topics[rng.Next(topics.Count)]());
            // A close bond (60 or more) gives a 40% chance of a friendly closing line.
            if (f.Bond >= 60 && rng.NextDouble() < 0.4)
                list.Add(Pick(rng, new[] { "Good to talk, friend.", "Come by the fire tonight.", "See you at supper." }));
            return list.Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Replace(':', '.')).ToList();
        }

        /// <summary>A few topics strung together into a back and forth, each line tagged with whether the
        /// first villager says it. No topic opens twice in one talk.</summary>
        public static List<KeyValuePair<bool, string>> Conversation(TalkFacts ab, TalkFacts ba, int seed, int topicCount)
        {
            var rng = new Random(seed);
            var spoken = new List<KeyValuePair<bool, string>>();
            var used = new HashSet<string>();
            var n = Math.Max(1, topicCount);
            for (int topic = 0; topic < n; topic++)
            {
                // Even rounds use the first villager's facts and odd rounds the second's, so the
                // two take turns opening a topic.
                bool first = topic % 2 == 0;
                var topics = Topics(first ? ab : ba, rng);
                List<string> lines = null;
                // Up to six draws look for a topic whose opener has not been spoken yet; a topic
                // can be drawn again, since nothing is removed from the list.
                for (int tries = 0; tries < 6; tries++)
                {
                    var candidate = topics[rng.Next(topics.Count)]();
                    if (candidate.Count == 0) continue;
                    if (used.Contains(candidate[0])) continue;   // the same opener twice in one talk
                    lines = candidate;
                    break;
                }
                // If all six draws hit used or empty topics, the round is skipped, so fewer than
                // topicCount topics may be spoken.
                if (lines == null) continue;                     // nothing new to say this round
                used.Add(lines[0]);
                for (int j = 0; j < lines.Count; j++)
                    if (!string.IsNullOrEmpty(lines[j]))
                        spoken.Add(new KeyValuePair<bool, string>((j % 2 == 0) == first, lines[j].Replace(':', '.')));
            }
            // The closing line goes to whoever did not speak last, and only ab.Bond decides
            // whether there is one.
            if (ab.Bond >= 60 && rng.NextDouble() < 0.5 && spoken.Count > 0)
                spoken.Add(new KeyValuePair<bool, string>(
                    !spoken[spoken.Count - 1].Key,
                    Pick(rng, new[] { "Good to talk, friend.", "Come by the fire tonight.", "See you at supper.", "Well, back to it." })));
            return spoken;
        }

        private static List<Func<List<string>>> Topics(TalkFacts f, Random rng)
        {
            // Both reply sets are keyed on the listener's mood; positive draws from ListenerHappy,
            // otherwise from ListenerSad.
            string Reply(bool positive) => positive ? Pick(rng, ListenerHappy(f)) : Pick(rng, ListenerSad(f));

            var topics = new List<Func<List<string>>>();

            // What happened lately, when it happened to someone else.
            foreach (var h in f.RecentSaga.Take(3))
            {
                // News that names either villager is left out; only the first three entries of
                // RecentSaga are looked at.
                if (Names(h, f.Speaker) || Names(h, f.Listener)) continue;
                var news = h.TrimEnd('.');
                // Case-sensitive substring tests on the raw entry decide whether the reply is a
                // sad one.
                bool sad = h.Contains(" died") || h.Contains("raid") || h.Contains("fell") || h.Contains(" hurt");
                topics.Add(() => new List<string> { "Did you hear? " + news + ".",
                    sad ? Pick(rng, new[] { "Hard times.", "The gods are cruel.", "I heard. Sad news." }) : Reply(true) });
            }

            // What the speaker remembers.
            foreach (var m in f.SpeakerMemories.Where(x => x.Points != 0).Take(3))
            {
                var mm = m;
                // The lambda captures this memory; only the first three memories with nonzero
                // Points become topics.
                topics.Add(() => MemoryTalk(rng, mm, f));
            }

            // SpeakerProblem must not be null here; an empty one adds no topic, and a non-empty
            // one is capitalised and followed by "Again."
            if (f.SpeakerProblem.Length > 0)
                topics.Add(() => new List<string> { Cap(f.SpeakerProblem) + ". Again.",
                    Pick(rng, new[] { "Tell the chieftain.", "Someone should see to that.", "Ask the players, they always have something." }) });

            topics.Add(() => new List<string> { Pick(rng, RoleLines(f.SpeakerRole)), Reply(f.ListenerMood >= 40) });

            if (f.SpeakerTraits.Contains("Glutton")) topics.Add(() => new List<string> {
                Pick(rng, new[] { "I could eat a whole boar.", "What's for supper, I wonder.", "The cook's stew. That's the life." }), "You and your belly." });
            if (f.SpeakerTraits.Contains("Lazy")) topics.Add(() => new List<string> {
                Pick(rng, new[] { "Work, work, work. Let's sit a while.", "My back hurts just thinking about it." }), "You were born tired." });
            if (f.SpeakerTraits.Contains("Brave")) topics.Add(() => new List<string> {
                Pick(rng, new[] { "Let the trolls come. I'm ready.", "I'm not afraid of the dark." }), "Mind you don't get yourself killed." });
            if (f.SpeakerTraits.Contains("Cheerful")) topics.Add(() => new List<string> {
                Pick(rng, new[] { "What a fine day!", "Smile, friend. We're alive!" }), Reply(true) });
            if (f.SpeakerElder) topics.Add(() => new List<string> {
                Pick(rng, new[] { "My knees aren't what they were.", "When I was young, we had no walls at all.", "I've seen more winters than I can count." }),
                Pick(rng, new[] { "Tell me again how it was.", "You'll outlive us all.", "Rest, old friend." }) });
            if (f.Gossip.Length > 0) topics.Add(() => new List<string> {
                "Have you seen " + f.Gossip + "? Always together by the fire.",
                Pick(rng, new[] { "A wedding soon, I'd say.", "About time!", "Good for them." }) });

            topics.Add(() => new List<string> { Pick(rng, SmallTalk(f)), Reply(f.ListenerMood >= 40) });
            topics.Add(() => new List<string> { Pick(rng, Questions), Pick(rng, Answers(f)) });

            return topics;
        }

        /// <summary>
        /// The part of Subject before the first '/' names the occasion or the person, and a null
        /// Subject gives "". A Subject of "wedding/…" with kind feast opens with the wedding line.
        /// Points thresholds choose the wording: -20 or lower for death, 10 or more for birth.
        /// </summary>
        private static List<string> MemoryTalk(Random rng, MoodMemory m, TalkFacts f)
        {
            var what = (m.Subject ?? "").Split('/')[0];
            switch (m.Kind)
            {
                case Feast:
                    return new List<string> {
                        what == "wedding" ? "What a wedding that was!" : what == "boss" ? "What a night. The whole village singing." : what == "birth" ? "Did you hear the toasts for the little one?" : "That was a fine feast.",
                        Pick(rng, new[] { "My head still hurts.", "I danced till my feet ached.", "We should feast more often." }) };
                case FeastSpecial:
                    return new List<string> {
                        what == "wedding" ? "Best day of my life, our wedding." : "The whole village came for our little one.",
                        Pick(rng, new[] { "You deserved it.", "May the gods keep you all.", "I'm glad for you." }) };
                case "death":
                    return new List<string> {
                        m.Points <= -20 ? "I still miss them every day." : "I keep thinking of the one we lost.",
                        Pick(rng, new[] { "They're feasting in Valhalla now.", "We all miss them.", "Time heals. Slowly." }) };
                case "birth":
                    return new List<string> { m.Points >= 10 ? "The little one kept us up all night!" : "A child in the village again!",
                        "That's the sound of a village growing." };
                case "gift": return new List<string> { what + " gave me something. Kind of them.", "They look after us." };
                case "hit":  return new List<string> { what + " hit me. I won't forget it.", "Keep away from them for a while." };
                case "raid": return new List<string> { "That raid... I barely slept since.", "We held. We'll hold again." };
                case "fire": return new List<string> { "Last night by the fire was good.", "We should do it again tonight." };
                case "down": return new List<string> { "My family got hurt. I'm worried.", "They'll be on their feet soon." };
                default:     return new List<string> { m.Points > 0 ? "Things are going well for me." : "I've had better days.",
                    m.Points > 0 ? "Glad to hear it." : "Chin up." };
            }
        }

        /// <summary>
        /// The full name is tried first as a plain substring. Otherwise the first word of the name
        /// must appear as a whole word, checked by lookarounds, with Regex.Escape keeping any
        /// special characters literal.
        /// </summary>
        public static bool Names(string line, string name)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(line)) return false;
            if (line.Contains(name)) return true;
            var first = name.Trim().Split(' ')[0];
            // alone, not inside another word: "worn" is not "Orn"
            return first.Length > 0 && System.Text.RegularExpressions.Regex.IsMatch(line, "(?<!\\w)" + System.Text.RegularExpressions.Regex.Escape(first) + "(?!\\w)");
        }

        /// <summary>
        /// Any role not listed, including null, falls through to the tidying lines.
        /// </summary>
        private static string[] RoleLines(string role) => role switch
        {
            "farmer" => new[] { "The carrots are coming up nicely.", "Rain would do the fields good.", "Crows again in the barley." },
            "lumberjack" => new[] { "Felled a big one today.", "My axe needs a whetstone.", "The forest grows back faster than I think." },
            "cook" => new[] { "Stew tonight. Don't be late.", "Who keeps eating the raspberries?", "The pantry won't fill itself." },
            "alchemist" => new[] { "The mead needs a few more days.", "Don't touch my fermenter." },
            "tender" => new[] { "The smelter's hungry for coal.", "Bars, bars and more bars." },
            "fisher" => new[] { "Nothing bit all morning.", "Caught one this big!" },
            "keeper" => new[] { "The boars are fat and happy.", "Someone left the gate open again." },
            "soldier" => new[] { "Quiet night on watch.", "I saw eyes in the trees last night.", "My shield arm is sore." },
            "child" => new[] { "Can I go with the soldiers?", "I found a big stick!" },
            _ => new[] { "So much to tidy.", "Who leaves stones lying about?" },
        };

        /// <summary>
        /// The speaker's own mood picks the tier, at the same 60 and 35 thresholds that Answers
        /// uses for the listener.
        /// </summary>
        private static string[] SmallTalk(TalkFacts f)
        {
            if (f.SpeakerMood >= 60) return new[] { "Good day, isn't it?", "I like it here.", "The gods are kind to us.", "Smells like supper." };
            if (f.SpeakerMood >= 35) return new[] { "Wind's changing.", "Busy day.", "Have you eaten?" };
            return new[] { "Another grey day.", "Nothing goes right.", "I'm tired of all this." };
        }

        /// <summary>
        /// Below listener mood 35, even a positive reply comes out grudging.
        /// </summary>
        private static string[] ListenerHappy(TalkFacts f)
            => f.ListenerMood >= 35 ? new[] { "Aye, true.", "Good to hear.", "Skål to that!", "Odin smiles on us." }
                                    : new[] { "If you say so.", "Hm.", "Easy for you to say." };

        /// <summary>
        /// At listener mood 60 or more, a sad reply turns into encouragement.
        /// </summary>
        private static string[] ListenerSad(TalkFacts f)
            => f.ListenerMood < 60 ? new[] { "As if things weren't bad enough.", "Tell me about it.", "Hm." }
                                   : new[] { "It'll get better, you'll see.", "Chin up, friend." };

        /// <summary>
        /// An empty array yields "", which Lines and Conversation drop from their output.
        /// </summary>
        private static string Pick(Random rng, string[] a) => a.Length == 0 ? "" : a[rng.Next(a.Length)];
        private static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }
}
