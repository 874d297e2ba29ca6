using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MELVINEX.Village.Core
{
    public class SagaEntry { public double At; public string Kind = ""; public string Text = ""; }

    /// <summary>
    /// The saga as one string, one entry a line. Newest entries are kept last and the
    /// list is capped at Max.
    /// </summary>
    public static class SagaRules
    {
        public const int Max = 300; // entries kept

        /// <summary>
        /// '%' is escaped first and unescaped last, so a literal "%7C" in text survives the round
        /// trip.
        /// </summary>
        static string Esc(string s) => (s ?? "").Replace("%", "%25").Replace("\n", "%0A").Replace("|", "%7C");
        static string Unesc(string s) => (s ?? "").Replace("%7C", "|").Replace("%0A", "\n").Replace("%25", "%");

        public static string Append(string saga, double at, string kind, string text)
        {
            var list = Decode(saga);
            list.Add(new SagaEntry { At = at, Kind = kind, Text = text });
            // The oldest entries at the front are dropped to keep Max.
            if (list.Count > Max) list.RemoveRange(0, list.Count - Max);
            return Encode(list);
        }

        public static string Encode(List<SagaEntry> list)
        {
            var sb = new StringBuilder();
            foreach (var e in list)
                sb.Append(e.At.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append(Esc(e.Kind)).Append('|').Append(Esc(e.Text)).Append('\n');
            return sb.ToString();
        }

        public static List<SagaEntry> Decode(string s)
        {
            var list = new List<SagaEntry>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (string line in s.Split('\n'))
            {
                var p = line.Split('|');
                // Lines with fewer than three fields, including the trailing empty one, are
                // skipped.
                if (p.Length >= 3 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double at))
                    list.Add(new SagaEntry { At = at, Kind = Unesc(p[1]), Text = Unesc(p[2]) });
            }
            return list;
        }

        /// <summary>
        /// World days since the start, counting from 1; 1 when the day length is not positive.
        /// </summary>
        public static int Day(double at, double dayLength) =>
            dayLength > 0 ? (int)Math.Floor(at / dayLength) + 1 : 1;
    }
}
