/*
 * Writes a list of expeditions as text and reads it back into Expedition objects. The text has a
 * "v1" header, then one line per expedition with twelve '|'-separated fields. Numbers use the
 * invariant culture, with doubles and floats in round-trip "R" form, so saved values parse back
 * unchanged whatever the machine's locale. Members share one ','-separated field, and each member
 * can carry its own gear and food figures after ':'. Decode accepts lines with only ten fields and
 * drops any line whose numbers fail to parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MELVINEX.Village.Core
{
    // -------------------------------------------------------------- expeditions

    public static class ExpeditionCodec
    {
        private static string Esc(string s)
        {
            // '|', ',' and ':' are each a separator at some level of the line, so all three are
            // escaped. '%' goes first so later escapes are not doubled.
            return (s ?? "").Replace("%", "%25").Replace("|", "%7C")
                .Replace("\n", "%0A").Replace(",", "%2C").Replace(":", "%3A");
        }

        private static string Unesc(string s)
        {
            return (s ?? "").Replace("%3A", ":").Replace("%2C", ",")
                .Replace("%0A", "\n").Replace("%7C", "|").Replace("%25", "%");
        }

        private static string F(double d)
        {
            return d.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string F(float d)
        {
            return d.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string I(int i)
        {
            return i.ToString(CultureInfo.InvariantCulture);
        }

        public static string Encode(IList<Expedition> list)
        {
            StringBuilder sb = new StringBuilder("v1\n");
            foreach (Expedition e in list)
            {
                List<string> members = new List<string>();
                foreach (string id in e.Members)
                {
                    // A member gets ":gear:food" only when it has an entry in MemberGear or
                    // MemberFood; otherwise the bare id is written.
                    members.Add(e.MemberGear.ContainsKey(id) || e.MemberFood.ContainsKey(id)
                        ? Esc(id) + ":" + F(e.GearOf(id)) + ":" + F(e.FoodOf(id))
                        : Esc(id));
                }
                // This field order fixes the indexes Decode reads: 0 id, 1 biome, 2 length as an
                // int, 3 members, 4 start, 5 until, 6 gear tier, 7 food ratio, 8 seed, 9 board, 10
                // kit, 11 boat.
                sb.Append(string.Join("|", new string[]
                {
                    Esc(e.Id), Esc(e.Biome), I((int)e.Length), string.Join(",", members.ToArray()),
                    F(e.StartedAt), F(e.Until), F(e.GearTier), F(e.FoodRatio), I(e.Seed),
                    Esc(e.Board), Esc(e.Kit), Esc(e.Boat)
                })).Append('\n');
            }
            return sb.ToString();
        }

        public static List<Expedition> Decode(string text)
        {
            List<Expedition> list = new List<Expedition>();
            if (string.IsNullOrEmpty(text) || !text.StartsWith("v"))
            {
                return list;
            }

            string[] lines = text.Split('\n');
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length == 0)
                {
                    continue;
                }

                string[] f = lines[i].Split('|');
                // Ten fields are required; kit and boat, at indexes 10 and 11, fall back to empty
                // when absent.
                if (f.Length < 10)
                {
                    continue;
                }

                // A FormatException or OverflowException from any Parse skips only this line, and
                // the other expeditions still load.
                try
                {
                    Expedition e = new Expedition
                    {
                        Id = Unesc(f[0]),
                        Biome = Unesc(f[1]),
                        Length = (ExpeditionLength)int.Parse(f[2], CultureInfo.InvariantCulture),
                        StartedAt = double.Parse(f[4], CultureInfo.InvariantCulture),
                        Until = double.Parse(f[5], CultureInfo.InvariantCulture),
                        GearTier = float.Parse(f[6], CultureInfo.InvariantCulture),
                        FoodRatio = float.Parse(f[7], CultureInfo.InvariantCulture),
                        Seed = int.Parse(f[8], CultureInfo.InvariantCulture),
                        Board = Unesc(f[9]),
                        Kit = f.Length > 10 ? Unesc(f[10]) : "",
                        Boat = f.Length > 11 ? Unesc(f[11]) : ""
                    };
                    foreach (string m in f[3].Split(','))
                    {
                        if (m.Length == 0)
                        {
                            continue;
                        }

                        string[] gf = m.Split(':');
                        string id = Unesc(gf[0]);
                        e.Members.Add(id);
                        float g, fd;
                        // Gear and food are stored only if both parse; otherwise the member is
                        // kept without them.
                        if (gf.Length >= 3
                            && float.TryParse(gf[1], System.Globalization.NumberStyles.Float,
                                CultureInfo.InvariantCulture, out g)
                            && float.TryParse(gf[2], System.Globalization.NumberStyles.Float,
                                CultureInfo.InvariantCulture, out fd))
                        {
                            e.MemberGear[id] = g;
                            e.MemberFood[id] = fd;
                        }
                    }

                    list.Add(e);
                }
                catch (FormatException)
                {
                }
                catch (OverflowException)
                {
                }
            }

            return list;
        }
    }
}
